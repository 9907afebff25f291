/*
 * Base class for pages that create or edit a CR inside a hosted HTML document. Init hooks the
 * page's save and cancel links and calls LoadProviders. A subclass then calls Config to set the
 * employee and CR id, which GetValidCR later reads. It can read a stored request with LoadCR and
 * show it with FillFields. Clicking save runs the subclass's SaveAction and redirects only if that
 * returns true, while cancel always redirects. Release detaches both handlers again.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SQLite;

namespace BrivoVel.Core.Views
{
    /// <summary>
    /// Subclasses supply the save and redirect behaviour; this class owns the link wiring, the
    /// form-to-CR mapping with validation, and the database read.
    /// </summary>
    public abstract class CRFormView : CRBasicView
    {
        /// <summary>
        /// Set in Init and used again in Release, so Release must not run before Init has assigned
        /// both links.
        /// </summary>
        protected HtmlElement CancelLink;
        protected HtmlElement SaveLink;

        /// <summary>
        /// Set only through Config; GetValidCR copies it into every CR it builds, so Config has to
        /// run first.
        /// </summary>
        private User Employee;
        /// <summary>
        /// Copied into cr.Id by GetValidCR; the one-argument Config overload leaves it at 0.
        /// </summary>
        private long CrId;
        
        /**
         * Implementation should return false if form validation fail 
         * and true if form is saved successfully
         * */
        protected abstract bool SaveAction();
        /**
         * Implementation should redirect to any menu on next Init() call   
         * */
        protected abstract void RedirectAction();

        /// <summary>
        /// base.Init runs first, so the hosted document is ready before the elements are looked up.
        /// GetElementById returns null for an absent id, which would make the Click subscription
        /// throw.
        /// </summary>
        public override void Init()
        {
            base.Init();
            CancelLink = HTMLView.Document.GetElementById("cancel");
            CancelLink.Click += CancelLink_Click;

            SaveLink = HTMLView.Document.GetElementById("save");
            SaveLink.Click += SaveLink_Click;

            LoadProviders();
        }

        /// <summary>
        /// Copies the six text fields into their inputs; the provider selection and the "end"
        /// checkbox are not set here.
        /// </summary>
        protected void FillFields(CR cr)
        {
            SetInputValueById("number", cr.Number);
            SetInputValueById("name", cr.Name);
            SetInputValueById("description", cr.Description);
            SetInputValueById("reason", cr.Reason);
            SetInputValueById("financial_sources", cr.FinancialSources);
            SetInputValueById("risk", cr.Risk);
        }

        /// <summary>
        /// Shorthand for Config(employee, 0).
        /// </summary>
        protected void Config(User employee)
        {
            Config(employee, 0);
        }
        protected void Config(User employee, long crId)
        {
            this.CrId = crId;
            this.Employee = employee;
            // Shows the employee details as read-only text; Employee.Unit must be non-null or this
            // last line throws.
            HTMLView.Document.GetElementById("user_name").InnerText = Employee.ToString();
            HTMLView.Document.GetElementById("email").InnerText = Employee.Email;
            HTMLView.Document.GetElementById("phone_number").InnerText = Employee.PhoneNumber;
            HTMLView.Document.GetElementById("unit").InnerText = Employee.Unit.Name;
        }

        /// <summary>
        /// Unsubscribing the same handler instances that Init added keeps repeated Init/Release
        /// cycles from stacking duplicate click handlers.
        /// </summary>
        public override void Release()
        {
            base.Release();

            CancelLink.Click -= CancelLink_Click;
            SaveLink.Click -= SaveLink_Click;
        }

        private void SaveLink_Click(object sender, HtmlElementEventArgs e)
        {
            // Setting ReturnValue to false cancels the link's default navigation, so only the code
            // below acts on the click.
            e.ReturnValue = false;
            // A false result leaves the page in place, so any error text written during validation
            // stays visible.
            if(SaveAction())
            {
                RedirectAction();
            }
        }

        private void CancelLink_Click(object sender, HtmlElementEventArgs e)
        {
            // Cancel redirects without saving or validating anything.
            e.ReturnValue = false;
            RedirectAction();
        }
        
        /// <summary>
        /// Builds a CR from the form and validates it. It returns true only if every check passes.
        /// cr is always filled, even when invalid, so callers must test the return value before
        /// using it.
        /// </summary>
        protected bool GetValidCR(out CR cr)
        {
            bool isValid = true;
            cr = new CR();
            cr.Employee = Employee;
            cr.Id = CrId;
            // bool.Parse accepts only "true" or "false" in any letter case and throws
            // FormatException otherwise. A checked box gives the New status, an unchecked one
            // Draft.
            if (bool.Parse(HTMLView.Document.GetElementById("end").GetAttribute("checked")))
            {
                cr.Status = CRStatus.New;
            }
            else
            {
                cr.Status = CRStatus.Draft;
            }
            
            // Every text value is trimmed, so input made only of spaces counts as empty below.
            // Risk is copied with no checks.
            cr.Number = GetInputValueById("number").Trim();
            cr.Name = GetInputValueById("name").Trim();
            cr.Description = GetInputValueById("description").Trim();
            cr.Reason = GetInputValueById("reason").Trim();
            cr.FinancialSources = GetInputValueById("financial_sources").Trim();
            cr.Risk = GetInputValueById("risk").Trim();

            HtmlElement number = HTMLView.Document.GetElementById("number");
            HtmlElement numberError = HTMLView.Document.GetElementById("number_error");

            HtmlElement name = HTMLView.Document.GetElementById("name");
            HtmlElement nameError = HTMLView.Document.GetElementById("name_error");

            HtmlElement description = HTMLView.Document.GetElementById("description");
            HtmlElement descriptionError = HTMLView.Document.GetElementById("description_error");

            HtmlElement reason = HTMLView.Document.GetElementById("reason");
            HtmlElement reasonError = HTMLView.Document.GetElementById("reason_error");

            HtmlElement financialSources = HTMLView.Document.GetElementById("financial_sources");
            HtmlElement financialSourcesError = HTMLView.Document.GetElementById("financial_sources_error");

            HtmlElement provider = HTMLView.Document.GetElementById("provider");
            HtmlElement providerError = HTMLView.Document.GetElementById("provider_error");

            // Each field is checked independently and isValid is only ever set to false, so all
            // failing fields are flagged in one pass instead of stopping at the first.
            if (cr.Number.Length == 0)
            {
                HtmlElementExtension.AddClass(number, "is-invalid");
                numberError.InnerText = View.ResourceManager.GetString("requiredError");
                isValid = false;
            }
            else if (cr.Number.Length > 10)
            {
                HtmlElementExtension.AddClass(number, "is-invalid");
                numberError.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 10);
                isValid = false;
            }
            else if (Validator.IsCRNumberExists(View.Connection, cr))
            {
                HtmlElementExtension.AddClass(number, "is-invalid");
                numberError.InnerText = View.ResourceManager.GetString("numberExistsError");
                isValid = false;
            }
            else
            {
                // Only the invalid class is removed; the error element's text is left as it was.
                HtmlElementExtension.RemoveClass(number, "is-invalid");
            }

            if (cr.Name.Length == 0)
            {
                HtmlElementExtension.AddClass(name, "is-invalid");
                nameError.InnerText = View.ResourceManager.GetString("requiredError");
                isValid = false;
            }
            else if (cr.Name.Length > 40)
            {
                HtmlElementExtension.AddClass(name, "is-invalid");
                nameError.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 40);
                isValid = false;
            }
            else if(!Validator.IsValidName(cr.Name))
            {
                HtmlElementExtension.AddClass(name, "is-invalid");
                nameError.InnerText = View.ResourceManager.GetString("invalidNameError");
                isValid = false;
            }
            else
            {
                HtmlElementExtension.RemoveClass(name, "is-invalid");
            }

            // Description, reason and financial sources share the same rule: 1 to 255 characters
            // after trimming.
            if (cr.Description.Length == 0)
            {
                HtmlElementExtension.AddClass(description, "is-invalid");
                descriptionError.InnerText = View.ResourceManager.GetString("requiredError");
                isValid = false;
            }
            else if (cr.Description.Length > 255)
            {
                HtmlElementExtension.AddClass(description, "is-invalid");
                descriptionError.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 255);
                isValid = false;
            }
            else
            {
                HtmlElementExtension.RemoveClass(description, "is-invalid");
            }

            if (cr.Reason.Length == 0)
            {
                HtmlElementExtension.AddClass(reason, "is-invalid");
                reasonError.InnerText = View.ResourceManager.GetString("requiredError");
                isValid = false;
            }
            else if (cr.Reason.Length > 255)
            {
                HtmlElementExtension.AddClass(reason, "is-invalid");
                reasonError.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 255);
                isValid = false;
            }
            else
            {
                HtmlElementExtension.RemoveClass(reason, "is-invalid");
            }

            if (cr.FinancialSources.Length == 0)
            {
                HtmlElementExtension.AddClass(financialSources, "is-invalid");
                financialSourcesError.InnerText = View.ResourceManager.GetString("requiredError");
                isValid = false;
            }
            else if (cr.FinancialSources.Length > 255)
            {
                HtmlElementExtension.AddClass(financialSources, "is-invalid");
                financialSourcesError.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 255);
                isValid = false;
            }
            else
            {
                HtmlElementExtension.RemoveClass(financialSources, "is-invalid");
            }

            // providerIndex starts at -1 so that it is out of range if parsing is skipped.
            string providerText = GetInputValueById("provider").Trim();
            Int32 providerIndex = -1;

            // The input holds a position in Providers, not a provider id. With three providers,
            // "2" picks the third one, while "3", "-1", "abc" or an empty value fail. The || chain
            // stops at the first failing test, so the range checks never see a value from a failed
            // parse.
            if (providerText.Length == 0
                || !Int32.TryParse(providerText, out providerIndex)
                || providerIndex < 0
                || providerIndex >= Providers.Count)
            {
                HtmlElementExtension.AddClass(provider, "is-invalid");
                providerError.InnerText = View.ResourceManager.GetString("noSelectionError");
                isValid = false;
            }
            else
            {
                // cr.Provider is assigned only on this branch, so an invalid selection leaves it
                // at its default.
                cr.Provider = Providers[providerIndex];
                HtmlElementExtension.RemoveClass(provider, "is-invalid");
            }

            return isValid;
        }

        /// <summary>
        /// Fills the given cr in place from the row whose id equals cr.Id and reports whether a row
        /// was read. Lookup errors and a missing row both return false.
        /// </summary>
        protected bool LoadCR(CR cr)
        {
            bool loaded = false;
            // Open is outside the try, so a failure here goes to the caller unlogged, and the
            // finally does not run. The connection must be closed on entry.
            View.Connection.Open();
            try
            {
                using (SQLiteCommand comm = new SQLiteCommand(View.Connection))
                {
                    comm.CommandText = 
                            "SELECT cr.status_id, cr.parent_id, cr.provider_id, cr.create_date, cr.modify_date, cr.number, cr.name, cr.description, cr.reason, cr.financial_sources, cr.risk, u.id, u.first_name, u.last_name, u.email, u.phone_number, uu.id, uu.name " +
                             "FROM cr " +
                             "INNER JOIN user AS u ON u.id = cr.employee_id " +
                             "INNER JOIN unit AS uu ON uu.id = u.unit_id " +
                             "WHERE cr.id = @id";
                    // The id is passed as a parameter, not spliced into the SQL text.
                    comm.Parameters.AddWithValue("id", cr.Id);
                    using (SQLiteDataReader reader = comm.ExecuteReader())
                    {
                        // At most one row is read, since cr.id selects a single request; with no
                        // row, loaded stays false and cr is left unchanged.
                        if (reader.Read())
                        {
                            cr.Status = (CRStatus)reader.GetInt32(0);
                            if (!reader.IsDBNull(1))
                            {
                                // Parent is a stub CR carrying only its id; none of its other
                                // fields are loaded.
                                cr.Parent = new CR { Id = reader.GetInt32(1) };
                            }
                            // Providers must already hold the stored provider_id, or First throws
                            // InvalidOperationException, which the catch below logs; loaded then
                            // stays false.
                            cr.Provider = Providers.First(x => x.Id == reader.GetInt32(2));
                            // If a later read throws, the fields assigned before it keep their new
                            // values even though the method returns false.
                            cr.CreateDate = reader.GetDateTime(3);
                            cr.ModifyDate = reader.GetDateTime(4);
                            cr.Number = reader.GetString(5);
                            cr.Name = reader.GetString(6);
                            cr.Description = reader.GetString(7);
                            cr.Reason = reader.GetString(8);
                            cr.FinancialSources = reader.GetString(9);
                            cr.Risk = reader.GetString(10);
                            // Employee and Unit are built fresh from the joined user and unit
                            // rows, so the form's own Employee field is not changed.
                            cr.Employee = new User();
                            cr.Employee.Id = reader.GetInt32(11);
                            cr.Employee.FirstName = reader.GetString(12);
                            cr.Employee.LastName = reader.GetString(13);
                            cr.Employee.Email = reader.GetString(14);
                            cr.Employee.PhoneNumber = reader.GetString(15);
                            cr.Employee.Unit = new Unit();
                            cr.Employee.Unit.Id = reader.GetInt32(16);
                            cr.Employee.Unit.Name = reader.GetString(17);
                            loaded = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try is logged and swallowed, so the caller sees only
                // false.
                LogFile.Write(ex);
            }
            finally
            {
                // Closing in finally returns the connection to its closed state whether or not the
                // read succeeded, which the next LoadCR call depends on.
                View.Connection.Close();
            }
            return loaded;
        }
    }
}
