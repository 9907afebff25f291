/*
 * Shows one change request in an embedded HTML page and lets the logged user act on it according
 * to role and status. Init hooks click handlers on fixed element ids, loads the providers and then
 * the request whose id arrives in Tag, and fills the detail fields. It then shows only the action
 * links that fit the role and status, and renders the related requests, comments and status
 * history. Each database helper opens the shared Connection, runs one SQLite command, logs any
 * exception and closes the connection in finally, so callers get false or a list of the rows read
 * so far instead of an exception. Action handlers either set a new status, save it and reload this
 * view for the same id, or switch to another view with the id and an extra argument; Release
 * removes the handlers Init added.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    /// <summary>
    /// Holds the page elements it hooks and the loaded request for the span between Init and
    /// Release.
    /// </summary>
    public class CRView : CRBasicView
    {
        /// <summary>
        /// Element references looked up by id in Init and unhooked in Release. GetElementById
        /// returns null for an id that is not in the document, so each of these ids must exist in
        /// the page content or the Click subscription in Init throws a NullReferenceException.
        /// </summary>
        private HtmlElement BackLink, EditLink, CloneLink, DeleteLink, YesButton;
        /// <summary>
        /// Unlike the buttons, CommentData is looked up again each time ShowComments runs.
        /// </summary>
        private HtmlElement SendCommentButton, CommentData;
        private HtmlElement ApproveLink, RejectLink, ToCompleteLink, CompletedLink;
        private HtmlElement ValuationLink, ToOrderLink, ProcessLink, ForwardLink, FinishLink;
        private HtmlElement ReceiveLink, ArchiveLink;
        /// <summary>
        /// The request being shown. Init takes its Id from Tag and LoadCR fills the rest. The
        /// action handlers change its Status in memory before saving it, so the object always holds
        /// the target status when ChangeStatus sees it.
        /// </summary>
        private CR cr;

        /// <summary>
        /// Sets the identity used by the base view; Name equals CRName, which the handlers below
        /// pass to OnChangeView to reload this view.
        /// </summary>
        public CRView()
        {
            Id = 20;
            Name = CRName;
        }

        public override string GetContent()
        {
            // Passes the base page markup through PrepareContentWithPopup; Delete_Click and
            // Yes_Click later call the showPopup and hidePopup scripts in that page.
            return PrepareContentWithPopup(base.GetContent());
        }

        public override void Init()
        {
            base.Init();
            BackLink = HTMLView.Document.GetElementById("back");
            // Every link hooked here is unhooked in Release. Adding a link means touching both
            // places, and the element id must be present in the page.
            BackLink.Click += Back_Click;
            EditLink = HTMLView.Document.GetElementById("edit");
            EditLink.Click += Edit_Click;
            CloneLink = HTMLView.Document.GetElementById("clone");
            CloneLink.Click += Clone_Click;
            DeleteLink = HTMLView.Document.GetElementById("delete");
            DeleteLink.Click += Delete_Click;
            YesButton = HTMLView.Document.GetElementById("yes");
            YesButton.Click += Yes_Click;
            SendCommentButton = HTMLView.Document.GetElementById("send_comment");
            SendCommentButton.Click += SendComment_Click;
            ApproveLink = HTMLView.Document.GetElementById("approve");
            ApproveLink.Click += Approve_Click;
            RejectLink = HTMLView.Document.GetElementById("reject");
            RejectLink.Click += Reject_Click;
            ToCompleteLink = HTMLView.Document.GetElementById("to_complete");
            ToCompleteLink.Click += ToComplete_Click;
            CompletedLink = HTMLView.Document.GetElementById("completed");
            CompletedLink.Click += Completed_Click;
            ValuationLink = HTMLView.Document.GetElementById("valuation");
            ValuationLink.Click += Valuation_Click;
            ToOrderLink = HTMLView.Document.GetElementById("to_order");
            ToOrderLink.Click += ToOrder_Click;
            ProcessLink = HTMLView.Document.GetElementById("process");
            ProcessLink.Click += Process_Click;
            ForwardLink = HTMLView.Document.GetElementById("forward");
            ForwardLink.Click += Forward_Click;
            FinishLink = HTMLView.Document.GetElementById("finish");
            FinishLink.Click += Finish_Click;
            ReceiveLink = HTMLView.Document.GetElementById("receive");
            ReceiveLink.Click += Receive_Click;
            ArchiveLink = HTMLView.Document.GetElementById("archive");
            ArchiveLink.Click += Archive_Click;
            // Providers must be loaded before LoadCR, because LoadCR picks cr.Provider out of that
            // list by id.
            LoadProviders();
            cr = new CR();
            // Tag must hold a boxed long; unboxing any other type, a boxed int included, throws
            // InvalidCastException.
            cr.Id = (long)Tag;
            // If the read fails, Employee and Provider stay unset, so the list opens again instead
            // of this view.
            if (!LoadCR(cr))
            {
                OnChangeView(CRListName);
                return;
            }
            // LoadCR returns true only after Employee, its Unit and Provider are set, so the
            // dereferences below find them filled.
            HTMLView.Document.GetElementById("user_name").InnerText = cr.Employee.ToString();
            HTMLView.Document.GetElementById("email").InnerText = cr.Employee.Email;
            HTMLView.Document.GetElementById("phone_number").InnerText = cr.Employee.PhoneNumber;
            HTMLView.Document.GetElementById("unit").InnerText = cr.Employee.Unit.Name;
            // The status label comes from the resource key "crStatus" plus the status's integer
            // value, so a status whose value is 5 reads the key crStatus5. ShowRelated and
            // ShowHistory use the same scheme.
            HTMLView.Document.GetElementById("status").InnerText = ResourceManager.GetString("crStatus" + (int)cr.Status);
            HTMLView.Document.GetElementById("number").InnerText = cr.Number;
            HTMLView.Document.GetElementById("name").InnerText = cr.Name;
            HTMLView.Document.GetElementById("description").InnerText = cr.Description;
            HTMLView.Document.GetElementById("reason").InnerText = cr.Reason;
            HTMLView.Document.GetElementById("financial_sources").InnerText = cr.FinancialSources;
            HTMLView.Document.GetElementById("risk").InnerText = cr.Risk;
            HTMLView.Document.GetElementById("provider").InnerText = cr.Provider.Name;
            // The man days, price and amount rows are shown only for a positive man-days value. A
            // NULL man_days column leaves ManDays unset in LoadCR, so those rows are not shown
            // either.
            if (cr.ManDays > 0)
            {
                HTMLView.Document.GetElementById("man_days").InnerText = ToNumber(cr.ManDays);
                HTMLView.Document.GetElementById("price").InnerText = ToCurrency(cr.Price);
                HTMLView.Document.GetElementById("amount").InnerText = ToCurrency(cr.Amount);
                HTMLView.Document.GetElementById("man_days_row").Show();
                HTMLView.Document.GetElementById("price_row").Show();
                HTMLView.Document.GetElementById("amount_row").Show();
            }            
            // Commenting is offered in every status except Archived, Draft and New. The
            // private-comment checkbox row is shown only to Admin and Provider, which matches
            // GetValidCRComment ignoring that checkbox for employees.
            if (cr.Status != CRStatus.Archived && cr.Status != CRStatus.Draft && cr.Status != CRStatus.New)
            {
                HTMLView.Document.GetElementById("comment_content_row").Show();
                HTMLView.Document.GetElementById("comment_button_row").Show();
                if (LoggedUser.Role == UserRole.Admin || LoggedUser.Role == UserRole.Provider)
                {
                    HTMLView.Document.GetElementById("private_comment_row").Show();
                }
            }
            // This block only calls Show on the links that fit the role and status; nothing here
            // hides the others. For example, an Admin on a New request gets Edit, Delete, Clone,
            // Approve, Reject and To complete, while an Employee gets only Edit and Delete, and
            // only in Draft, New or Approved.
            if (LoggedUser.Role == UserRole.Admin)
            {
                if (cr.Status == CRStatus.Draft)
                {
                    EditLink.Show();
                    DeleteLink.Show();
                    ArchiveLink.Show();
                }
                else if (cr.Status == CRStatus.New)
                {
                    EditLink.Show();
                    DeleteLink.Show();
                    CloneLink.Show();
                    ApproveLink.Show();
                    RejectLink.Show();
                    ToCompleteLink.Show();
                }
                else if (cr.Status == CRStatus.Approved)
                {
                    EditLink.Show();
                    DeleteLink.Show();
                    CloneLink.Show();
                }
                else if (cr.Status == CRStatus.Rejected || cr.Status == CRStatus.Received)
                {
                    ArchiveLink.Show();
                }
                else if (cr.Status == CRStatus.ToComplete)
                {
                    RejectLink.Show();
                    CompletedLink.Show();
                }
                else if (cr.Status == CRStatus.Completed)
                {
                    ApproveLink.Show();
                    ToCompleteLink.Show();
                }
                else if (cr.Status == CRStatus.Priced)
                {
                    RejectLink.Show();
                    ToCompleteLink.Show();
                    // To order is offered only when RelatedStatusesAreTheSame holds: every sibling
                    // outside Rejected, Archived and Deleted is in this request's status. The
                    // count comparison in LoadCR decides this.
                    if (cr.RelatedStatusesAreTheSame)
                    {
                        ToOrderLink.Show();
                    }
                }
                else if (cr.Status == CRStatus.Finished)
                {
                    // Receive uses the same sibling agreement check as To order, here for Finished
                    // requests.
                    if (cr.RelatedStatusesAreTheSame)
                    {
                        ReceiveLink.Show();
                    }
                }
            }
            else if (LoggedUser.Role == UserRole.Employee)
            {
                if (cr.Status == CRStatus.Draft || cr.Status == CRStatus.New || cr.Status == CRStatus.Approved)
                {
                    EditLink.Show();
                    DeleteLink.Show();
                }
            }
            else if (LoggedUser.Role == UserRole.Provider)
            {
                if (cr.Status == CRStatus.Approved)
                {
                    // AlreadyProcess is true when the history holds any Process entry. A request
                    // that has been in Process before therefore offers Process again instead of
                    // Forward.
                    if (cr.AlreadyProcess)
                    {
                        ProcessLink.Show();
                    }
                    else
                    {
                        ForwardLink.Show();
                    }
                }
                else if (cr.Status == CRStatus.ToOrder)
                {
                    ProcessLink.Show();
                }
                else if (cr.Status == CRStatus.Forwarded)
                {
                    ToCompleteLink.Show();
                    ValuationLink.Show();
                }
                else if (cr.Status == CRStatus.Process)
                {
                    ToCompleteLink.Show();
                    FinishLink.Show();
                }
            }
            // All three sections are rebuilt from fresh queries and read the loaded cr, so they
            // run after LoadCR has succeeded.
            ShowRelated();
            ShowComments();
            ShowHistory();            
        }

        private void ShowRelated()
        {
            HtmlElement relatedData = HTMLView.Document.GetElementById("related_data");
            // Clearing the body first keeps rows from piling up if this runs again on the same
            // document.
            relatedData.InnerHtml = string.Empty;
            // Related requests are the siblings under the same parent. A request with no parent,
            // or a Provider user, gets the section hidden without a query.
            if (cr.Parent != null && LoggedUser.Role != UserRole.Provider)
            {
                List<CR> crs = GetRelated();
                if (crs.Count > 0)
                {                    
                    foreach (CR relatedCR in crs)
                    {
                        HtmlElement tr = HTMLView.Document.CreateElement("tr");
                        // Each row and view link carries the sibling's id in its element id;
                        // View_Click recovers it through GetRowId.
                        tr.SetAttribute("id", "item_" + relatedCR.Id);
                        AppendCell(tr, relatedCR.Number);
                        // The name becomes a clickable view link only when the sibling's status is
                        // among the ids CR.GetStatusIdsByUser gives for the logged user. Otherwise
                        // it is plain text, so the user cannot open siblings in statuses outside
                        // that set.
                        if (CR.GetStatusIdsByUser(LoggedUser).Contains((int)relatedCR.Status))
                        {
                            AppendCell(tr, relatedCR.Name, "view_" + relatedCR.Id, "view", View_Click);
                        }
                        else
                        {
                            AppendCell(tr, relatedCR.Name);
                        }
                        AppendCell(tr, relatedCR.Provider.Name);
                        AppendCell(tr, ResourceManager.GetString("crStatus" + (int)relatedCR.Status));
                        // Man days and price here are the values GetRelated already defaulted: 0
                        // for missing man days and the provider price for a missing price.
                        AppendCell(tr, ToNumber(relatedCR.ManDays));
                        AppendCell(tr, ToCurrency(relatedCR.Price));
                        AppendCell(tr, ToCurrency(relatedCR.Amount));
                        relatedData.AppendChild(tr);
                    }
                    // The section row is shown only when at least one sibling came back. An empty
                    // list, which also results when the query failed and was logged, hides it.
                    HTMLView.Document.GetElementById("related_row").Show();
                }
                else
                {
                    HTMLView.Document.GetElementById("related_row").Hide();
                }
            }
            else
            {
                HTMLView.Document.GetElementById("related_row").Hide();
            }
        }

        private void ShowComments()
        {
            // The container is looked up again and cleared, so a repeated call does not duplicate
            // comment rows.
            CommentData = HTMLView.Document.GetElementById("comment_data");
            CommentData.InnerHtml = string.Empty;            
            foreach (CRComment c in GetComments())
            {
                HtmlElement commentRow = HTMLView.Document.CreateElement("div");
                commentRow.Style = "border-top: 1px solid silver;margin-bottom:4px;";
                commentRow.SetAttribute("id", "comment_" + c.Id);
                HtmlElement commentContent = HTMLView.Document.CreateElement("div");
                commentContent.AddClass("text-truncate");
                commentContent.SetAttribute("id", "comment_content_" + c.Id);
                // The full text also goes into the title attribute, since the text-truncate class
                // can cut the visible line short.
                commentContent.SetAttribute("title", c.Content);
                // InnerText puts the comment in as text, so markup typed into a comment is shown
                // rather than parsed.
                commentContent.InnerText = c.Content;
                commentRow.AppendChild(commentContent);
                HtmlElement div = HTMLView.Document.CreateElement("div");
                div.Style = "font-size:small;font-weight:bold;";
                div.InnerText = c.User.ToString();
                commentRow.AppendChild(div);
                div = HTMLView.Document.CreateElement("div");
                div.Style = "font-size:small;";
                div.SetAttribute("id", "comment_date_" + c.Id);
                // Edited comments show the yyyy-MM-dd HH:mm:ss timestamp followed by the word
                // edited; published ones show the timestamp alone.
                if (c.Status == CRCommentStatus.Edited)
                {
                    div.InnerText = c.Date.ToString("yyyy-MM-dd HH:mm:ss") + " edited";
                }
                else
                {
                    div.InnerText = c.Date.ToString("yyyy-MM-dd HH:mm:ss");
                }
                commentRow.AppendChild(div);
                CommentData.AppendChild(commentRow);
            }
        }

        private void ShowHistory()
        {
            HtmlElement historyData = HTMLView.Document.GetElementById("history_data");
            historyData.InnerHtml = string.Empty;            
            foreach (var h in GetHistory(cr))
            {
                HtmlElement historyRow = HTMLView.Document.CreateElement("div");
                historyRow.Style = "border-top: 1px solid silver;margin-bottom:4px;";
                HtmlElement div = HTMLView.Document.CreateElement("div");
                // A history entry without a user comes from the LEFT JOIN in GetHistory leaving
                // the user columns NULL, and it is labelled CRON.
                string user = h.User == null ? "CRON" : h.User.ToString();
                // The user name is HTML-encoded because this line is built as markup through
                // InnerHtml, unlike the comment rows, which use InnerText.
                div.InnerHtml = "<b>" + WebUtility.HtmlEncode(user) + "</b> change status to " + ResourceManager.GetString("crStatus" + (int)h.Status);
                historyRow.AppendChild(div);
                div = HTMLView.Document.CreateElement("div");
                div.Style = "font-size:small;";
                div.InnerText = h.Date.ToString("yyyy-MM-dd HH:mm:ss");
                historyRow.AppendChild(div);
                historyData.AppendChild(historyRow);
            }
        }

        /// <summary>
        /// Mirrors Init by unhooking each handler it attached, and then the View_Click handlers
        /// that ShowRelated attached to the related-request links.
        /// </summary>
        public override void Release()
        {
            base.Release();
            BackLink.Click -= Back_Click;
            EditLink.Click -= Edit_Click;
            CloneLink.Click -= Clone_Click;
            DeleteLink.Click -= Delete_Click;
            YesButton.Click -= Yes_Click;
            SendCommentButton.Click -= SendComment_Click;
            ApproveLink.Click -= Approve_Click;
            RejectLink.Click -= Reject_Click;
            ToCompleteLink.Click -= ToComplete_Click;
            CompletedLink.Click -= Completed_Click;
            ValuationLink.Click -= Valuation_Click;
            ToOrderLink.Click -= ToOrder_Click;
            ProcessLink.Click -= Process_Click;
            ForwardLink.Click -= Forward_Click;
            FinishLink.Click -= Finish_Click;
            ReceiveLink.Click -= Receive_Click;
            ArchiveLink.Click -= Archive_Click;
            // The related-request links are not kept in fields, so they are found again by
            // scanning every anchor whose class attribute contains view.
            foreach (HtmlElement element in HTMLView.Document.GetElementsByTagName("a"))
            {
                if (element.GetAttribute("class").Contains("view"))
                {
                    element.Click -= View_Click;
                }
            }
        }

        private void Back_Click(object sender, HtmlElementEventArgs e)
        {
            // Setting ReturnValue to false cancels the link's default navigation in the browser
            // control, so only the view switch happens. Every handler below starts the same way.
            e.ReturnValue = false;
            OnChangeView(CRListName);
        }

        private void Edit_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(CREditName, cr.Id);
        }

        private void Clone_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Clone opens the add view seeded with this request's id rather than the edit view.
            OnChangeView(CRAddName, cr.Id);
        }

        private void Delete_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Delete only asks for confirmation here; the actual delete runs in Yes_Click when the
            // popup's yes button is clicked.
            HTMLView.Document.InvokeScript("showPopup");
        }

        private void Yes_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // On a successful delete the list opens; on failure the view stays. In both cases the
            // popup is hidden afterwards.
            if (Delete(cr.Id))
            {
                OnChangeView(CRListName);
            }
            HTMLView.Document.InvokeScript("hidePopup");
        }

        private void SendComment_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            CRComment comment;
            // Invalid input leaves the error that GetValidCRComment displayed and saves nothing.
            if (GetValidCRComment(out comment))
            {
                comment.CR = cr;
                comment.User = LoggedUser;
                // New comments are saved as Published and deletable. The type was already chosen
                // from the checkbox during validation.
                comment.CanDelete = true;
                comment.Status = CRCommentStatus.Published;
                if (AddComment(comment))
                {
                    // Reopening this view for the same id reruns ShowComments, so the new entry
                    // appears in the list.
                    OnChangeView(CRName, cr.Id);
                }
            }
        }

        protected bool GetValidCRComment(out CRComment comment)
        {
            bool valid = true;
            comment = new CRComment();
            // Trim makes whitespace-only input count as empty, so it fails the required check.
            comment.Content = GetInputValueById("comment_content").Trim();
            HtmlElement element = HTMLView.Document.GetElementById("comment_content");
            HtmlElement error = HTMLView.Document.GetElementById("comment_content_error");
            if (comment.Content.Length == 0)
            {
                element.AddClass("is-invalid");
                error.InnerText = ResourceManager.GetString("requiredError");
                valid = false;
            }
            else
            {
                element.RemoveClass("is-invalid");
            }                          
            // Employees short-circuit this test and always post Public, and the checkbox is never
            // read for them. For other roles the checked attribute goes through bool.Parse, which
            // accepts only true or false ignoring case and throws on any other text.
            if (LoggedUser.Role != UserRole.Employee && bool.Parse(HTMLView.Document.GetElementById("private_comment").GetAttribute("checked")))
            {
                comment.Type = CRCommentType.Private;
            }
            else
            {
                comment.Type = CRCommentType.Public;
            }
            return valid;
        }

        private void View_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // The clicked sibling's id, taken from the sender by GetRowId, reopens this same view
            // on that request.
            OnChangeView(CRName, GetRowId(sender));
        }

        private void Approve_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Approve saves directly, with no reason form, and the view is reloaded right after
            // ChangeStatus so the links match the new status.
            cr.Status = CRStatus.Approved;
            ChangeStatus(cr);
            OnChangeView(CRName, cr.Id);
        }

        private void Reject_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Reject and To complete do not save here; they open the change-status view with the
            // request id and the target status as an extra argument.
            OnChangeView(CRChangeStatusName, cr.Id, CRStatus.Rejected);
        }

        private void ToComplete_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(CRChangeStatusName, cr.Id, CRStatus.ToComplete);
        }

        private void Completed_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Completed opens the edit view in Answer mode instead of setting a status here.
            OnChangeView(CREditName, cr.Id, CREditMode.Answer);
        }

        private void Valuation_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Valuation opens its own view for this request; the status is not changed here.
            OnChangeView(CRValuationName, cr.Id);
        }

        private void ToOrder_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            cr.Status = CRStatus.ToOrder;
            // A request without a parent changes on its own, while one with a parent is handed
            // with its new status to ChangeStatusForRelated. Init shows this link only when the
            // sibling statuses agree.
            if (cr.Parent == null)
            {
                ChangeStatus(cr);
            }
            else
            {
                ChangeStatusForRelated(cr);
            }
            OnChangeView(CRName, cr.Id);
        }

        private void Process_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Process, Forward, Finish and Archive all follow the same pattern as Approve: set the
            // status on the loaded object, save it and reload this view.
            cr.Status = CRStatus.Process;
            ChangeStatus(cr);
            OnChangeView(CRName, cr.Id);
        }

        private void Forward_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            cr.Status = CRStatus.Forwarded;
            ChangeStatus(cr);
            OnChangeView(CRName, cr.Id);
        }

        private void Finish_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            cr.Status = CRStatus.Finished;
            ChangeStatus(cr);
            OnChangeView(CRName, cr.Id);
        }

        private void Receive_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            cr.Status = CRStatus.Received;
            // Receive splits on Parent the same way To order does: alone without a parent, through
            // ChangeStatusForRelated with one.
            if (cr.Parent == null)
            {
                ChangeStatus(cr);
            }
            else
            {
                ChangeStatusForRelated(cr);
            }
            OnChangeView(CRName, cr.Id);
        }

        private void Archive_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            cr.Status = CRStatus.Archived;
            ChangeStatus(cr);
            OnChangeView(CRName, cr.Id);
        }

        /// <summary>
        /// Returns true only when a row was found and every column mapped. Any exception, such as
        /// First finding no provider, is logged and leaves the result false. The parameter shadows
        /// the field, and Init passes the field itself, so the loaded values land on the shown
        /// request.
        /// </summary>
        private bool LoadCR(CR cr)
        {
            bool loaded = false;
            Connection.Open();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(Connection))
                {
                    // The excluded status ids go into the SQL text as a comma-separated list of
                    // their integer values.
                    string relatedStatusIds = string.Join(",", (int)CRStatus.Rejected, (int)CRStatus.Archived, (int)CRStatus.Deleted);
                    string sqlAlreadyProcess = "SELECT COUNT(*) FROM cr_history AS ch WHERE ch.cr_id = cr.id AND ch.status_id = @ch_status_id";
                    string sqlRelatedStatusesAreTheSame = "SELECT COUNT(*) FROM cr AS r WHERE r.parent_id = cr.parent_id AND r.status_id NOT IN(" + relatedStatusIds + ")";
                    string sqlRelatedApprovedStatuses = "SELECT COUNT(*) FROM cr AS p WHERE p.parent_id = cr.parent_id AND p.status_id = cr.status_id";
                    // GROUP BY cr.id keeps this to one row per request. The three subqueries feed
                    // AlreadyProcess (history entries with the Process status) and
                    // RelatedStatusesAreTheSame (siblings outside the Rejected, Archived and Deleted
                    // statuses compared with siblings in the same status as this one).
                    command.CommandText = "SELECT cr.status_id, cr.parent_id, cr.provider_id, cr.create_date, cr.modify_date, cr.number, cr.name, cr.description, cr.reason, cr.financial_sources, cr.risk, cr.man_days, cr.price, u.id, u.first_name, u.last_name, u.email, u.phone_number, uu.id, uu.name, (" + sqlAlreadyProcess + "), (" + sqlRelatedStatusesAreTheSame + "), (" + sqlRelatedApprovedStatuses + ") FROM cr INNER JOIN user AS u ON u.id = cr.employee_id INNER JOIN unit AS uu ON uu.id = u.unit_id WHERE cr.id = @id GROUP BY cr.id";
                    command.Parameters.AddWithValue("id", cr.Id);
                    // The Process status id is bound as a parameter for the history subquery that
                    // feeds AlreadyProcess.
                    command.Parameters.AddWithValue("ch_status_id", (int)CRStatus.Process);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {                        
                        if (reader.Read())
                        {
                            // The integer column is cast straight to CRStatus, so an unknown value
                            // becomes an unnamed enum value instead of failing.
                            cr.Status = (CRStatus)reader.GetInt32(0);
                            if (!reader.IsDBNull(1))
                            {
                                // Parent carries only its Id, which is all that ShowRelated,
                                // GetRelated and the ToOrder and Receive handlers read from it.
                                cr.Parent = new CR() { Id = reader.GetInt32(1) };
                            }                            
                            // First throws if no loaded provider has this id; the catch below logs
                            // it and loaded stays false.
                            cr.Provider = Providers.First(x => x.Id == reader.GetInt32(2));
                            cr.CreateDate = reader.GetDateTime(3);
                            cr.ModifyDate = reader.GetDateTime(4);
                            cr.Number = reader.GetString(5);
                            cr.Name = reader.GetString(6);
                            cr.Description = reader.GetString(7);
                            cr.Reason = reader.GetString(8);
                            cr.FinancialSources = reader.GetString(9);
                            cr.Risk = reader.GetString(10);
                            // NULL man days or price leave the property at its prior value, which
                            // for a new CR is its default.
                            if (!reader.IsDBNull(11))
                            {
                                cr.ManDays = reader.GetDecimal(11);
                            }
                            if (!reader.IsDBNull(12))
                            {
                                cr.Price = reader.GetDecimal(12);
                            }
                            cr.Employee = new User();
                            cr.Employee.Id = reader.GetInt32(13);
                            cr.Employee.FirstName = reader.GetString(14);
                            cr.Employee.LastName = reader.GetString(15);
                            cr.Employee.Email = reader.GetString(16);
                            cr.Employee.PhoneNumber = reader.GetString(17);
                            cr.Employee.Unit = new Unit();
                            cr.Employee.Unit.Id = reader.GetInt32(18);
                            cr.Employee.Unit.Name = reader.GetString(19);
                            cr.AlreadyProcess = reader.GetInt32(20) > 0;
                            // Both counts include this request itself. For example, with this
                            // request and one sibling in Priced and a third sibling Rejected, two
                            // rows lie outside the excluded statuses and two share the status, so
                            // the flag is true. With no parent, parent_id = NULL matches no row in
                            // SQL, both counts are 0, and the flag is true.
                            cr.RelatedStatusesAreTheSame = reader.GetInt32(21) == reader.GetInt32(22);
                            loaded = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                // The connection is closed in finally even when the reader throws, so the next
                // helper's Open does not meet a connection that is already open.
                Connection.Close();
            }
            return loaded;
        }

        /// <summary>
        /// Reads siblings through the field cr, so cr.Parent must be non-null; ShowRelated checks
        /// this before calling. A failure part way through returns the rows added so far.
        /// </summary>
        protected List<CR> GetRelated()
        {
            List<CR> crs = new List<CR>();
            Connection.Open();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(Connection))
                {
                    // Lists the siblings under the same parent, newest first, leaving out this
                    // request and any deleted ones.
                    command.CommandText = "SELECT cr.id, cr.status_id, cr.number, cr.name, cr.man_days, cr.price, p.id, p.name, p.price FROM cr INNER JOIN provider AS p ON p.id = cr.provider_id WHERE cr.parent_id = @parent_id AND cr.status_id != @status_id AND cr.id != @id ORDER BY cr.id DESC";
                    command.Parameters.AddWithValue("parent_id", cr.Parent.Id);
                    command.Parameters.AddWithValue("status_id", (int)CRStatus.Deleted);
                    command.Parameters.AddWithValue("id", cr.Id);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {                            
                            CR relatedCR = new CR();
                            relatedCR.Id = reader.GetInt32(0);
                            relatedCR.Status = (CRStatus)reader.GetInt32(1);
                            relatedCR.Number = reader.GetString(2);
                            relatedCR.Name = reader.GetString(3);
                            // A NULL man_days becomes 0, and a NULL price falls back to the
                            // provider's price in column 8. For example, a sibling with no price
                            // of its own and a provider price of 100 shows 100.
                            relatedCR.ManDays = reader.IsDBNull(4) ? 0 : reader.GetDecimal(4);
                            relatedCR.Price = reader.IsDBNull(5) ? reader.GetDecimal(8) : reader.GetDecimal(5);
                            relatedCR.Provider = new Provider();
                            relatedCR.Provider.Id = reader.GetInt32(6);
                            relatedCR.Provider.Name = reader.GetString(7);
                            relatedCR.Provider.Price = reader.GetDecimal(8);
                            crs.Add(relatedCR);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                Connection.Close();
            }
            return crs;
        }

        /// <summary>
        /// Comments come back newest first. A failure returns whatever was read before it, possibly
        /// nothing.
        /// </summary>
        protected List<CRComment> GetComments()
        {
            List<CRComment> comments = new List<CRComment>();
            Connection.Open();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(Connection))
                {
                    // Employees never get private comments; this filters them out on the database
                    // side.
                    if (LoggedUser.Role == UserRole.Employee)
                    {
                        command.CommandText = "SELECT c.id, c.parent_id, c.status_id, c.type_id, c.can_delete, c.date, c.content, u.id, u.first_name, u.last_name FROM cr_comment AS c INNER JOIN user AS u ON u.id = c.user_id WHERE c.status_id != @status_id AND c.cr_id = @cr_id AND c.type_id != @type_id ORDER BY c.date DESC";
                        command.Parameters.AddWithValue("type_id", (int)CRCommentType.Private);
                    }
                    else
                    {
                        command.CommandText = "SELECT c.id, c.parent_id, c.status_id, c.type_id, c.can_delete, c.date, c.content, u.id, u.first_name, u.last_name FROM cr_comment AS c INNER JOIN user AS u ON u.id = c.user_id WHERE c.status_id != @status_id AND c.cr_id = @cr_id ORDER BY c.date DESC";
                    }
                    // Deleted comments are left out for every role.
                    command.Parameters.AddWithValue("status_id", (int)CRCommentStatus.Deleted);
                    command.Parameters.AddWithValue("cr_id", cr.Id);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            CRComment comment = new CRComment();
                            comment.Id = reader.GetInt32(0);
                            comment.Status = (CRCommentStatus)reader.GetInt32(2);
                            comment.Type = (CRCommentType)reader.GetInt32(3);
                            comment.CanDelete = reader.GetBoolean(4);
                            comment.Date = reader.GetDateTime(5);
                            comment.Content = reader.GetString(6);
                            comment.User = new User();
                            comment.User.Id = reader.GetInt32(7);
                            comment.User.FirstName = reader.GetString(8);
                            comment.User.LastName = reader.GetString(9);
                            if (!reader.IsDBNull(1))
                            {
                                // Parent carries only the id of the comment being replied to; it
                                // is not rendered in ShowComments.
                                comment.Parent = new CRComment() { Id = reader.GetInt32(1) };
                            }
                            comments.Add(comment);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                Connection.Close();
            }
            return comments;
        }

        /// <summary>
        /// Takes the request as a parameter; Init passes the field, so it reads the history of the
        /// shown request, newest first.
        /// </summary>
        protected List<CRHistory> GetHistory(CR cr)
        {
            List<CRHistory> histories = new List<CRHistory>();
            Connection.Open();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(Connection))
                {
                    // The LEFT JOIN keeps entries with no matching user; their user columns come
                    // back NULL, which the check on column 3 detects.
                    command.CommandText = "SELECT h.id, h.status_id, h.date, u.id, u.first_name, u.last_name FROM cr_history AS h LEFT JOIN user AS u ON u.id = h.user_id WHERE h.cr_id = @cr_id ORDER BY h.date DESC";
                    command.Parameters.AddWithValue("cr_id", cr.Id);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {                        
                        while (reader.Read())
                        {
                            CRHistory history = new CRHistory();
                            history.Id = reader.GetInt32(0);
                            history.Status = (CRStatus)reader.GetInt32(1);
                            history.Date = reader.GetDateTime(2);
                            if (!reader.IsDBNull(3))
                            {
                                history.User = new User();
                                history.User.Id = reader.GetInt32(3);
                                history.User.FirstName = reader.GetString(4);
                                history.User.LastName = reader.GetString(5);
                            }
                            histories.Add(history);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                Connection.Close();
            }
            return histories;
        }

        /// <summary>
        /// Inserts one comment row. Returns true only when the insert ran without an exception.
        /// </summary>
        private bool AddComment(CRComment comment)
        {
            Connection.Open();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(Connection))
                {
                    command.CommandText = "INSERT INTO cr_comment (cr_id, user_id, status_id, type_id, can_delete, date, content) VALUES (@cr_id, @user_id, @status_id, @type_id, @can_delete, @date, @content)";
                    command.Parameters.AddWithValue("cr_id", comment.CR.Id);
                    command.Parameters.AddWithValue("user_id", comment.User.Id);
                    command.Parameters.AddWithValue("status_id", (int)comment.Status);
                    command.Parameters.AddWithValue("type_id", (int)comment.Type);
                    command.Parameters.AddWithValue("can_delete", comment.CanDelete);
                    // The timestamp is the local time at insert, not a value taken from the
                    // comment object.
                    command.Parameters.AddWithValue("date", DateTime.Now);
                    command.Parameters.AddWithValue("content", comment.Content);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
                // Failure returns false after logging, and finally still closes the connection
                // before the caller sees the result.
                return false;
            }
            finally
            {
                Connection.Close();
            }
            return true;
        }
    }
}
