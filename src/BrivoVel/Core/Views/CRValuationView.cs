/*
 * Shows one change request with its employee, unit and provider details, lets the user enter the
 * man-days, and saves the request as priced. Init reads the request id from Tag and loads the row
 * through LoadCR into the CR field. It then fills the page and hooks the save and cancel links,
 * which Release unhooks. On save, GetValidCR checks the man_days input and builds a fresh CR
 * holding only the fields Save writes. Save updates the request and adds a history row, then
 * Redirect leaves the view. Each database method opens the shared View.Connection itself and
 * closes it in finally.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.Windows.Forms;
using BrivoVel.Custom;

namespace BrivoVel.Core.Views
{
    internal class CRValuationView : LayoutMainView
    {
        protected HtmlElement CancelLink;

        protected HtmlElement SaveLink;

        /// <summary>
        /// The request as loaded in Init; GetValidCR copies its Id and its provider's price, so it
        /// must be loaded before any save can run.
        /// </summary>
        private Classes.CR CR;

        public CRValuationView() : base()
        {
            Id = 22;
            Name = CRValuationName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "cr_valuation_form");
        }

        public override void Init()
        {
            base.Init();
            // Both links are hooked before the load is tried, so Release can still unhook them
            // when Init redirects early.
            CancelLink = HTMLView.Document.GetElementById("cancel");
            CancelLink.Click += CancelLink_Click;
            SaveLink = HTMLView.Document.GetElementById("save");
            SaveLink.Click += SaveLink_Click;
            CR = new Classes.CR();
            // Tag must hold a boxed long; a boxed int or any other type makes this unboxing cast
            // throw.
            CR.Id = (long)Tag;
            // If no row matches or the query fails, Employee and Provider stay unset, so the view
            // goes back instead of filling the form.
            if (!LoadCR(CR))
            {
                Redirect();
                return;
            }
            // Employee and Provider are set only by a successful LoadCR, so these lines rely on
            // the early return above.
            HTMLView.Document.GetElementById("user_name").InnerText = CR.Employee.ToString();
            HTMLView.Document.GetElementById("email").InnerText = CR.Employee.Email;
            HTMLView.Document.GetElementById("phone_number").InnerText = CR.Employee.PhoneNumber;
            HTMLView.Document.GetElementById("unit").InnerText = CR.Employee.Unit.Name;
            HTMLView.Document.GetElementById("cr_name").InnerText = CR.Number + " " + CR.Name;
            HTMLView.Document.GetElementById("cr_description").InnerText = CR.Description;
            HTMLView.Document.GetElementById("cr_reason").InnerText = CR.Reason;
            HTMLView.Document.GetElementById("cr_financial_sources").InnerText = CR.FinancialSources;
            HTMLView.Document.GetElementById("cr_risk").InnerText = CR.Risk;
            HTMLView.Document.GetElementById("provider_name").InnerText = CR.Provider.Name;
            HTMLView.Document.GetElementById("provider_price").InnerText = CR.Provider.Price.ToString();
            // When the stored man_days is NULL, LoadCR leaves ManDays as a new CR has it, and that
            // value fills the input.
            SetInputValueById("man_days", CR.ManDays);
        }

        public override void Release()
        {
            base.Release();
            CancelLink.Click -= CancelLink_Click;
            SaveLink.Click -= SaveLink_Click;
        }

        private void SaveLink_Click(object sender, HtmlElementEventArgs e)
        {
            // Setting ReturnValue to false stops the browser from following the link, so only the
            // view change happens.
            e.ReturnValue = false;

            // Save is tried only after validation passes; on either failure the view stays open
            // with its error marks or a logged error, so the user can correct and retry.
            if (GetValidCR(out Classes.CR cr)
                && Save(cr))
            {
                Redirect();
            }
        }

        private void CancelLink_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            Redirect();
        }

        private void Redirect()
        {
            // When a previous view is recorded, the view passes itself to OnChangeView; otherwise
            // it opens the request list by name.
            if (this.PrevName != null)
            {
                OnChangeView(this);
                return;
            }
            OnChangeView(CRListName);
        }

        protected bool GetValidCR(out Classes.CR cr)
        {
            bool isValid = true;

            // The new CR carries only what Save writes: the same id, the Priced status, the price
            // taken from the loaded provider and, if valid, the entered man-days.
            cr = new Classes.CR();
            cr.Id = CR.Id;
            cr.Status = Classes.CRStatus.Priced;
            cr.Price = CR.Provider.Price;

            HtmlElement manDaysEl = HTMLView.Document.GetElementById("man_days");
            HtmlElement manDaysErrorEl = HTMLView.Document.GetElementById("man_days_error");
            // Trimming makes input of only spaces count as empty and take the required-field
            // branch.
            string manDaysString = GetInputValueById("man_days").Trim();
            // Placeholder until parsing succeeds; cr.ManDays is assigned only in the final valid
            // branch.
            decimal manDaysNumber = decimal.MinusOne;
            if (manDaysString.Length == 0)
            {
                manDaysEl.AddClass("is-invalid");
                manDaysErrorEl.InnerText = View.ResourceManager.GetString("requiredError");
                isValid = false;
            }
            else if (!Classes.Validator.IsValidDecimal(manDaysString, 4, 2))
            {
                manDaysEl.AddClass("is-invalid");
                // The same 4 and 2 passed to IsValidDecimal fill the message, so both must change
                // together.
                manDaysErrorEl.InnerText = string.Format(View.ResourceManager.GetString("incorrectDecimalFormatError"), 4, 2);
                isValid = false;
            }
            else if (!decimal.TryParse(manDaysString.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out manDaysNumber)
                || manDaysNumber.CompareTo(0.1m) < 0
                || manDaysNumber.CompareTo(1000.00m) > 0
            )
            {
                // Reached when the text does not parse or falls outside 0.1 to 1000.00 inclusive.
                // A dot is first swapped for the culture's decimal separator so "12.5" parses
                // under a comma culture. Example: "0.05" parses to 0.05, which is below 0.1, so it
                // lands here; "1000" passes.
                manDaysEl.AddClass("is-invalid");
                manDaysErrorEl.InnerText = string.Format(
                    View.ResourceManager.GetString("rangeOfNumbersError"),
                    ToNumber(0.1m),
                    ToNumber(1000.00m)
                );
                isValid = false;
            }
            else
            {
                cr.ManDays = manDaysNumber;
                // Removing is-invalid clears the mark left by an earlier failed attempt.
                manDaysEl.RemoveClass("is-invalid");
            }

            return isValid;
        }

        private bool LoadCR(Classes.CR cr)
        {
            bool result = false;
            // The connection is opened here and closed in finally, as in every database method of
            // this view.
            View.Connection.Open();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.CommandText = "" +
                    "SELECT cr.status_id, cr.create_date, cr.modify_date, cr.number, cr.name, cr.description, " +
                    "cr.reason, cr.financial_sources, cr.risk, cr.man_days, u.id, u.first_name, u.last_name, u.email, u.phone_number, uu.id, uu.name, p.id, p.name, p.price " +
                    "FROM cr " +
                    "INNER JOIN user AS u ON u.id = cr.employee_id " +
                    "INNER JOIN unit AS uu ON uu.id = u.unit_id " +
                    "INNER JOIN provider AS p ON p.id = cr.provider_id " +
                    "WHERE cr.id = @id " +
                    "GROUP BY cr.id";
                    // The id is bound as a parameter and not built into the SQL text.
                    cmd.Parameters.AddWithValue("id", cr.Id);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first row is read; when no row matches, result stays false and
                        // nothing on cr beyond its Id is set.
                        if (reader.Read())
                        {
                            cr.Status = (Classes.CRStatus)reader.GetInt32(0);
                            cr.CreateDate = reader.GetDateTime(1);
                            cr.ModifyDate = reader.GetDateTime(2);
                            cr.Number = reader.GetString(3);
                            cr.Name = reader.GetString(4);
                            cr.Description = reader.GetString(5);
                            cr.Reason = reader.GetString(6);
                            cr.FinancialSources = reader.GetString(7);
                            cr.Risk = reader.GetString(8);
                            // man_days may be NULL, so it is read only when present.
                            if (!reader.IsDBNull(9))
                            {
                                cr.ManDays = reader.GetDecimal(9);
                            }
                            cr.Employee = new Classes.User();
                            cr.Employee.Id = reader.GetInt32(10);
                            cr.Employee.FirstName = reader.GetString(11);
                            cr.Employee.LastName = reader.GetString(12);
                            cr.Employee.Email = reader.GetString(13);
                            cr.Employee.PhoneNumber = reader.GetString(14);
                            cr.Employee.Unit = new Classes.Unit();
                            cr.Employee.Unit.Id = reader.GetInt32(15);
                            cr.Employee.Unit.Name = reader.GetString(16);
                            cr.Provider = new Classes.Provider();
                            cr.Provider.Id = reader.GetInt32(17);
                            cr.Provider.Name = reader.GetString(18);
                            cr.Provider.Price = reader.GetDecimal(19);
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the false result makes Init redirect instead of
                // filling the form.
                LogFile.Write(ex);
            }
            finally
            {
                View.Connection.Close();
            }
            return result;
        }

        private bool Save(Classes.CR cr)
        {
            View.Connection.Open();
            // The update and the history insert are meant to succeed or fail as a pair, committed
            // together below.
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                // One timestamp is stored as the request's modify date and as the history row's
                // date, so the two match.
                cr.ModifyDate = DateTime.Now;
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.CommandText = "UPDATE cr SET status_id=@status_id, man_days=@man_days, price=@price, modify_date=@modify_date WHERE id = @id";
                    cmd.Parameters.AddWithValue("status_id", (int)cr.Status);
                    cmd.Parameters.AddWithValue("man_days", cr.ManDays);
                    cmd.Parameters.AddWithValue("price", cr.Price);
                    cmd.Parameters.AddWithValue("modify_date", cr.ModifyDate);
                    cmd.Parameters.AddWithValue("id", cr.Id);
                    cmd.ExecuteNonQuery();
                }

                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                    cmd.Parameters.AddWithValue("status_id", (int)cr.Status);
                    cmd.Parameters.AddWithValue("cr_id", cr.Id);
                    // The history row records who priced the request, taken from the logged-in
                    // user.
                    cmd.Parameters.AddWithValue("user_id", LayoutView.LoggedUser.Id);
                    cmd.Parameters.AddWithValue("date", cr.ModifyDate);
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Rolling back discards the pending transaction work; returning false keeps the
                // view open instead of redirecting.
                transaction.Rollback();
                LogFile.Write(ex);
                return false;
            }
            finally
            {
                View.Connection.Close();
            }
            // Reached only after Commit succeeds.
            return true;
        }
    }
}
