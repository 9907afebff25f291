/*
 * Shows the change requests the logged-in user may see as an HTML table inside a hosted browser
 * document, with filters and per-row action links that depend on the user's role and on each
 * request's status. Init finds the page elements, fills the filter selects from Providers,
 * Employees and the role's status ids, then calls LoadCRs and ShowList. Every filter change goes
 * through FilterData, which turns the select positions back into objects, reruns the SQLite query
 * in LoadCRs and rebuilds the rows. Action links either set a new status directly and reopen this
 * list through OnChangeView, or open another view with the request id. Release detaches the link,
 * button and row click handlers.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;

namespace BrivoVel.Core.Views
{
    /// <summary>
    /// Role-dependent list view over the cr table. Init must run before any handler or FilterData,
    /// since they use the element fields it assigns.
    /// </summary>
    public class CRListView : CRBasicView
    {
        // Links
        private HtmlElement NewLink, ExportJsonLink, ExportXmlLink;

        // Buttons
        private HtmlElement ClearButton, YesButton;

        /// <summary>
        /// RowToDelete holds the delete link clicked last. It is kept between Delete_Click, which
        /// opens the confirmation popup, and Yes_Click, which acts on it. It is the link, not the
        /// table row.
        /// </summary>
        private HtmlElement Filter, List, Data, FilterPhraseInput, FilterProviderSelect,
            FilterEmployeeSelect, FilterStatusSelect, RowToDelete;

        /// <summary>
        /// In-memory copy of the current query result. Row handlers look requests up here by id, so
        /// it has to match the rows shown.
        /// </summary>
        private List<CR> CRs = new List<CR>();
        /// <summary>
        /// Filled by LoadEmployees in first and last name order. The employee select stores each
        /// user's position in this list, not the user id, so the order must stay the same between
        /// Init and filtering.
        /// </summary>
        private List<User> Employees = new List<User>();
        
        /// <summary>
        /// Set by Clear_Click while it resets the four filter fields. If a reset raises a change
        /// handler, FilterData then does nothing, so the list is reloaded only once at the end.
        /// </summary>
        private bool FilterLock;
        
        public CRListView()
        {
            Id = 17;
            Name = CRListName;
        }

        public override string GetContent()
        {
            // Prepares the content and shows it
            return PrepareContentWithPopup(base.GetContent());
        }

        public override void Init()
        {
            base.Init();

            // Providers has to be loaded before the provider select is filled and before LoadCRs,
            // because each loaded row looks its provider up in Providers.
            LoadProviders();

            // Links
            NewLink = HTMLView.Document.GetElementById("new");
            NewLink.Click += New_Click;

            ExportJsonLink = HTMLView.Document.GetElementById("export_json");
            ExportJsonLink.Click += ExportJson_Click;

            ExportXmlLink = HTMLView.Document.GetElementById("export_xml");
            ExportXmlLink.Click += ExportXml_Click;

            // Buttons
            ClearButton = HTMLView.Document.GetElementById("clear");
            ClearButton.Click += Clear_Click;

            YesButton = HTMLView.Document.GetElementById("yes");
            YesButton.Click += Yes_Click;

            // Main elements
            Filter = HTMLView.Document.GetElementById("filter");
            Data = HTMLView.Document.GetElementById("data");
            List = HTMLView.Document.GetElementById("list");

            // Filter field for the request number
            FilterPhraseInput = HTMLView.Document.GetElementById("filter_phrase");
            // The phrase filter reloads on every key release, so each keystroke runs a new query.
            FilterPhraseInput.AttachEventHandler("onkeyup", (e, p) =>
            {
                FilterData(FilterPhraseInput, EventArgs.Empty);
            });

            // Provider filter
            FilterProviderSelect = HTMLView.Document.GetElementById("filter_provider");
            FilterProviderSelect.AttachEventHandler("onchange", (e, p) =>
            {
                FilterData(FilterProviderSelect, EventArgs.Empty);
            });

            // Option values are positions in Providers, not provider ids, and FilterData indexes
            // Providers with them. With Providers [A, B], choosing B sends the value "1".
            for (var i = 0; i < Providers.Count; i++)
            {
                AppendOption(FilterProviderSelect, Providers[i].Name, Convert.ToString(i));
            }

            // Employee filter
            FilterEmployeeSelect = HTMLView.Document.GetElementById("filter_employee");
            FilterEmployeeSelect.AttachEventHandler("onchange", (e, p) =>
            {
                FilterData(FilterEmployeeSelect, EventArgs.Empty);
            });

            // Loaded just before the loop that needs it. If the query fails, the error is logged
            // and the select only gets the users read before the failure.
            LoadEmployees();

            for (var i = 0; i < Employees.Count; i++)
            {
                AppendOption(FilterEmployeeSelect, Employees[i].ToString(), Convert.ToString(i));
            }

            // Status list
            FilterStatusSelect = HTMLView.Document.GetElementById("filter_status");
            FilterStatusSelect.AttachEventHandler("onchange", (e, p) =>
            {
                FilterData(FilterStatusSelect, EventArgs.Empty);
            });

            // Status options follow the same scheme. Each value is an index into this array, and
            // FilterData reads the array again from CR.GetStatusIdsByUser. For an array [1, 4, 6],
            // option "2" means status id 6. The visible text comes from the resource named
            // crStatus plus the id.
            var statusIds = CR.GetStatusIdsByUser(LayoutView.LoggedUser);
            for (var i = 0; i < statusIds.Length; i++)
            {
                AppendOption(FilterStatusSelect, View.ResourceManager.GetString("crStatus" + statusIds[i]), Convert.ToString(i));
            }

            // For every role but Employee, the New link is hidden and both export links are shown.
            // Employees keep whatever the markup sets.
            if (LayoutView.LoggedUser.Role != UserRole.Employee)
            {
                HTMLView.Document.GetElementById("new").Hide();
                HTMLView.Document.GetElementById("export_json").Show();
                HTMLView.Document.GetElementById("export_xml").Show();

            }

            // LoadCRs forces a provider user's own provider id, so the provider filter row is
            // shown only to the other roles. The employee row below follows the same pattern for
            // every role but Employee.
            if (LayoutView.LoggedUser.Role != UserRole.Provider)
            {
                HTMLView.Document.GetElementById("filter_provider_row").Show();
            }

            if (LayoutView.LoggedUser.Role != UserRole.Employee)
            {
                HTMLView.Document.GetElementById("filter_employee_row").Show();
            }

            // Loads the requests
            LoadCRs();
            // LoadCRs with no arguments loads every request the role may see, with no filter.
            ShowList();
        }

        /// <summary>
        /// Rebuilds the table body from CRs. Each request becomes a row with id item_ plus its id,
        /// holding cells for number, name, provider, status text and comment count. The last cell
        /// holds action links chosen by role and status. Each action link id is the action prefix
        /// plus the request id, and the click handlers parse it back.
        /// </summary>
        private void ShowList()
        {
            // When CRs is empty, the old rows in Data are not cleared. Only the list element is
            // hidden, so those rows stay in the document while hidden.
            if (CRs.Count > 0)
            {
                // Clears the list
                Data.InnerHtml = string.Empty;

                foreach (var cr in CRs)
                {
                    // Employees see requests that are to complete or priced in bold
                    var style = LayoutView.LoggedUser.Role == UserRole.Employee
                                && (cr.Status == CRStatus.ToComplete || cr.Status == CRStatus.Priced)
                        ? "font-weight:bold;"
                        : string.Empty;

                    var newRow = HTMLView.Document.CreateElement("tr");
                    newRow.SetAttribute("id", "item_" + cr.Id);

                    AppendCell(newRow, cr.Number, style);

                    // The name links to the detail view only when the request's status is one the
                    // logged-in role may see. Other names are plain text.
                    if (CR.GetStatusIdsByUser(LayoutView.LoggedUser).Contains((int)cr.Status))
                    {
                        AppendCell(newRow, cr.Name, "view_" + cr.Id, "view", View_Click, style);
                    }
                    else
                    {
                        AppendCell(newRow, cr.Name, style);
                    }

                    AppendCell(newRow, cr.Provider.Name, style);
                    AppendCell(newRow, View.ResourceManager.GetString("crStatus" + (int)cr.Status), style);
                    AppendCell(newRow, cr.NumberOfComments.ToString(), style);

                    // The action cell is appended even when no case adds a link, so every row has
                    // the same number of cells.
                    var actionColumn = HTMLView.Document.CreateElement("td");

                    // Admin and Employee links are chosen in this switch and Provider links in the
                    // second switch below. A role found in neither switch gets an empty action
                    // cell.
                    switch (LayoutView.LoggedUser.Role)
                    {
                        // Role: admin
                        case UserRole.Admin:
                            switch (cr.Status)
                            {
                                case CRStatus.Draft:

                                    AppendActionButton(actionColumn, "Edit", "edit_" + cr.Id, "edit", Edit_Click);
                                    AppendActionButton(actionColumn, "Delete", "delete_" + cr.Id, "delete", Delete_Click);
                                    AppendActionButton(actionColumn, "Archive", "archive_" + cr.Id, "archive", Archive_Click);

                                    break;

                                case CRStatus.New:

                                    AppendActionButton(actionColumn, "Edit", "edit_" + cr.Id, "edit", Edit_Click);
                                    AppendActionButton(actionColumn, "Delete", "delete_" + cr.Id, "delete", Delete_Click);
                                    AppendActionButton(actionColumn, "Clone", "clone_" + cr.Id, "clone", Clone_Click);
                                    AppendActionButton(actionColumn, "Approve", "approve_" + cr.Id, "approve", Approve_Click);
                                    AppendActionButton(actionColumn, "Reject", "reject_" + cr.Id, "reject", Reject_Click);
                                    AppendActionButton(actionColumn, "To clarify", "to_complete_" + cr.Id, "to_complete", ToComplete_Click);

                                    break;

                                case CRStatus.Approved:

                                    AppendActionButton(actionColumn, "Edit", "edit_" + cr.Id, "edit", Edit_Click);
                                    AppendActionButton(actionColumn, "Delete", "delete_" + cr.Id, "delete", Delete_Click);
                                    AppendActionButton(actionColumn, "Clone", "clone_" + cr.Id, "clone", Clone_Click);

                                    break;

                                case CRStatus.Rejected:
                                case CRStatus.Received:

                                    AppendActionButton(actionColumn, "Archive", "archive_" + cr.Id, "archive", Archive_Click);

                                    break;

                                case CRStatus.ToComplete:

                                    AppendActionButton(actionColumn, "To complete", "completed_" + cr.Id, "completed", Completed_Click);
                                    AppendActionButton(actionColumn, "Reject", "reject_" + cr.Id, "reject", Reject_Click);

                                    break;

                                case CRStatus.Completed:

                                    AppendActionButton(actionColumn, "Approve", "approve_" + cr.Id, "approve", Approve_Click);
                                    AppendActionButton(actionColumn, "To clarify", "to_complete_" + cr.Id, "to_complete", ToComplete_Click);

                                    break;

                                case CRStatus.Priced:

                                    AppendActionButton(actionColumn, "Reject", "reject_" + cr.Id, "reject", Reject_Click);
                                    AppendActionButton(actionColumn, "To clarify", "to_complete_" + cr.Id, "to_complete", ToComplete_Click);

                                    // Compares two counts from LoadCRs over requests with the same
                                    // parent. The first counts siblings that are not rejected,
                                    // archived or deleted; the second counts siblings with this
                                    // request's status. With siblings Priced (this one), Priced
                                    // and Rejected, it is 2 == 2 and To order shows. With Priced
                                    // and New, it is 2 vs 1 and the link is left out.
                                    if (cr.RelatedStatusesAreTheSame)
                                    {
                                        AppendActionButton(actionColumn, "To order", "to_order_" + cr.Id, "to_order", ToOrder_Click);
                                    }

                                    break;

                                case CRStatus.Finished:

                                    // Receive is offered under the same sibling rule as To order
                                    // above.
                                    if (cr.RelatedStatusesAreTheSame)
                                    {
                                        AppendActionButton(actionColumn, "Receive", "receive_" + cr.Id, "receive", Receive_Click);
                                    }

                                    break;
                            }

                            break;

                        // Role: employee
                        case UserRole.Employee:
                            switch (cr.Status)
                            {
                                // Employees may edit or delete a request only while it is Draft,
                                // New or Approved. Other statuses give an employee no links.
                                case CRStatus.Draft:
                                case CRStatus.New:
                                case CRStatus.Approved:

                                    AppendActionButton(actionColumn, "Edit", "edit_" + cr.Id, "edit", Edit_Click);
                                    AppendActionButton(actionColumn, "Delete", "delete_" + cr.Id, "delete", Delete_Click);

                                    break;
                            }

                            break;
                    }

                    switch (LayoutView.LoggedUser.Role)
                    {
                        // Role: provider
                        case UserRole.Provider:
                            switch (cr.Status)
                            {
                                case CRStatus.Approved:

                                    // AlreadyProcess is true when cr_history has a Process entry
                                    // for this request. An approved request that was processed
                                    // before then offers Process instead of Forward.
                                    if (cr.AlreadyProcess)
                                    {
                                        AppendActionButton(actionColumn, "Process", "process_" + cr.Id, "process", Process_Click);
                                    }
                                    else
                                    {
                                        AppendActionButton(actionColumn, "Forward", "forward_" + cr.Id, "forward", Forward_Click);
                                    }

                                    break;

                                case CRStatus.ToOrder:

                                    AppendActionButton(actionColumn, "Process", "process_" + cr.Id, "process", Process_Click);

                                    break;

                                case CRStatus.Forwarded:

                                    AppendActionButton(actionColumn, "To clarify", "to_complete_" + cr.Id, "to_complete", ToComplete_Click);
                                    AppendActionButton(actionColumn, "Valuation", "valuation_" + cr.Id, "valuation", Valuation_Click);

                                    break;

                                case CRStatus.Process:

                                    AppendActionButton(actionColumn, "To clarify", "to_complete_" + cr.Id, "to_complete", ToComplete_Click);
                                    AppendActionButton(actionColumn, "Finish", "finish_" + cr.Id, "finish", Finish_Click);
                                    
                                    break;
                            }

                            break;
                    }

                    // Adds the new row to the table
                    newRow.AppendChild(actionColumn);
                    Data.AppendChild(newRow);
                }

                // Shows the list
                List.Show();

                // Returning here skips the hide below, which is only for an empty list.
                return;
            }

            // Hides the list
            List.Hide();
        }

        /// <summary>
        /// Empties all four filter fields and reloads once with no filters. An empty select value
        /// turns that filter off in FilterData.
        /// </summary>
        private void Clear_Click(object sender, HtmlElementEventArgs e)
        {
            FilterLock = true;
            FilterPhraseInput.SetAttribute("value", string.Empty);
            FilterProviderSelect.SetAttribute("value", string.Empty);
            FilterEmployeeSelect.SetAttribute("value", string.Empty);
            FilterStatusSelect.SetAttribute("value", string.Empty);
            FilterLock = false;
            // sender is the Clear button; FilterData does not use its arguments.
            FilterData(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the four filter fields, turns each non-empty select value back into a status,
        /// provider or employee by position, then reruns LoadCRs and ShowList. int.Parse expects
        /// the numeric option values Init wrote.
        /// </summary>
        private void FilterData(object sender, EventArgs e)
        {
            if (!FilterLock)
            {
                var statusSelectValue = FilterStatusSelect.GetAttribute("value").Trim();
                // The index is looked up in the role's status array again, so the array must be in
                // the same order as in Init. With array [1, 4, 6] and value "1", the filter is
                // status 4. CRStatus.None means no single-status filter, and LoadCRs then falls
                // back to all of the role's statuses.
                var filterStatus = statusSelectValue.Length > 0 ? (CRStatus)CR.GetStatusIdsByUser(LayoutView.LoggedUser)[int.Parse(statusSelectValue)] : CRStatus.None;

                var providerSelectValue = FilterProviderSelect.GetAttribute("value").Trim();
                // Providers work the same way: value "0" means Providers[0], and an empty value
                // gives null, which turns the provider filter off.
                var filterProvider = providerSelectValue.Length > 0 ? Providers[int.Parse(providerSelectValue)] : null;

                var employeeSelectValue = FilterEmployeeSelect.GetAttribute("value").Trim();
                // Employee option values are positions in Employees in the first_name, last_name
                // order of LoadEmployees. An empty value gives null and disables the employee
                // filter.
                var filterEmployee = employeeSelectValue.Length > 0 ? Employees[int.Parse(employeeSelectValue)] : null;

                // The phrase is lowercased to match the LOWER(...) in the query and trimmed, so
                // surrounding spaces do not reach the LIKE pattern. An empty phrase turns that
                // filter off.
                LoadCRs(FilterPhraseInput.GetAttribute("value").ToLower().Trim(), filterStatus, filterProvider, filterEmployee);
                ShowList();
            }
        }

        /// <summary>
        /// Detaches the handlers Init attached to the links and buttons. It then walks every anchor
        /// in the document and detaches the row handler that matches the anchor's class. The
        /// else-if chain stops at the first matching class substring, so each anchor loses at most
        /// one handler. The partial word approv matches the approve class.
        /// </summary>
        public override void Release()
        {
            base.Release();

            // Links
            NewLink.Click -= New_Click;
            ExportJsonLink.Click -= ExportJson_Click;
            ExportXmlLink.Click -= ExportXml_Click;


            // Buttons
            ClearButton.Click -= Clear_Click;
            YesButton.Click -= Yes_Click;

            // Rows
            foreach (HtmlElement link in HTMLView.Document.GetElementsByTagName("a"))
            {
                // Handlers are detached according to the class names that AppendActionButton set.
                if (link.GetAttribute("class").Contains("view"))
                {
                    link.Click -= View_Click;
                }
                else if (link.GetAttribute("class").Contains("edit"))
                {
                    link.Click -= Edit_Click;
                }
                else if (link.GetAttribute("class").Contains("clone"))
                {
                    link.Click -= Clone_Click;
                }
                else if (link.GetAttribute("class").Contains("delete"))
                {
                    link.Click -= Delete_Click;
                }
                else if (link.GetAttribute("class").Contains("approv"))
                {
                    link.Click -= Approve_Click;
                }
                else if (link.GetAttribute("class").Contains("reject"))
                {
                    link.Click -= Reject_Click;
                }
                else if (link.GetAttribute("class").Contains("to_complete"))
                {
                    link.Click -= ToComplete_Click;
                }
                else if (link.GetAttribute("class").Contains("completed"))
                {
                    link.Click -= Completed_Click;
                }
                else if (link.GetAttribute("class").Contains("valuation"))
                {
                    link.Click -= Valuation_Click;
                }
                else if (link.GetAttribute("class").Contains("to_order"))
                {
                    link.Click -= ToOrder_Click;
                }
                else if (link.GetAttribute("class").Contains("process"))
                {
                    link.Click -= Process_Click;
                }
                else if (link.GetAttribute("class").Contains("forward"))
                {
                    link.Click -= Forward_Click;
                }
                else if (link.GetAttribute("class").Contains("finish"))
                {
                    link.Click -= Finish_Click;
                }
                else if (link.GetAttribute("class").Contains("receive"))
                {
                    link.Click -= Receive_Click;
                }
                else if (link.GetAttribute("class").Contains("archive"))
                {
                    link.Click -= Archive_Click;
                }
            }
        }

        /// <summary>
        /// Setting ReturnValue to false cancels the link's default navigation in the browser
        /// control, so only OnChangeView switches the view. Every click handler below starts the
        /// same way.
        /// </summary>
        private void New_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(CRAddName);
        }

        private void ExportJson_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // The export format is passed to the export view as the string json or xml.
            OnChangeView(CRExportName, "json");
        }

        private void ExportXml_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            OnChangeView(CRExportName, "xml");
        }

        private void View_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // GetRowId is given the clicked link, whose id ShowList built as view_ plus the
            // request id.
            OnChangeView(CRName, GetRowId(sender));
        }

        private void Edit_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            OnChangeView(CREditName, GetRowId(sender));
        }

        private void Clone_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // First throws if the id is not in CRs. Otherwise the add view is opened with the
            // source request's id.
            OnChangeView(CRAddName, CRs.First(x => x.Id == GetRowId(sender)).Id);
        }

        /// <summary>
        /// Changes the status directly: the in-memory request gets the new status, ChangeStatus
        /// stores it, and OnChangeView reopens this list, which loads it again from the database.
        /// Process, Forward, Finish and Archive work the same way.
        /// </summary>
        private void Approve_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Finds the request
            var cr = CRs.First(x => x.Id == GetRowId(sender));

            // Changes the status
            cr.Status = CRStatus.Approved;
            ChangeStatus(cr);

            OnChangeView(CRListName);
        }

        private void Reject_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Rejecting goes through the status-change view with the target status instead of
            // changing the status here.
            OnChangeView(CRChangeStatusName, GetRowId(sender), CRStatus.Rejected);
        }

        private void ToComplete_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // The link id to_complete_ plus the request id has one more underscore than the other
            // ids, so GetRowId is called with 3 here. ToOrder_Click does the same for to_order_
            // ids.
            OnChangeView(CRChangeStatusName, GetRowId(sender, 3), CRStatus.ToComplete);
        }

        private void Completed_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // This link, labelled To complete, opens the edit view in Answer mode rather than
            // changing the status here.
            OnChangeView(CREditName, GetRowId(sender), CREditMode.Answer);
        }

        private void Valuation_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            OnChangeView(CRValuationName, GetRowId(sender));
        }

        private void ToOrder_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Finds the request
            var cr = CRs.First(x => x.Id == GetRowId(sender, 3));

            // Changes the status
            cr.Status = CRStatus.ToOrder;
            // A request with a parent goes through ChangeStatusForRelated instead of ChangeStatus.
            // The link was only offered when all active siblings shared its status.
            if (cr.Parent == null)
            {
                ChangeStatus(cr);
            }
            else
            {
                ChangeStatusForRelated(cr);
            }

            OnChangeView(CRListName);
        }

        private void Process_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Finds the request
            var cr = CRs.First(x => x.Id == GetRowId(sender));

            // Changes the status
            cr.Status = CRStatus.Process;
            ChangeStatus(cr);

            OnChangeView(CRListName);
        }

        private void Forward_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Finds the request
            var cr = CRs.First(x => x.Id == GetRowId(sender));

            // Changes the status
            cr.Status = CRStatus.Forwarded;
            ChangeStatus(cr);
            
            OnChangeView(CRListName);
        }

        private void Finish_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Finds the request
            var cr = CRs.First(x => x.Id == GetRowId(sender));

            // Changes the status
            cr.Status = CRStatus.Finished;
            ChangeStatus(cr);

            OnChangeView(CRListName);
        }

        private void Receive_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Finds the request
            var cr = CRs.First(x => x.Id == GetRowId(sender));

            // Changes the status
            cr.Status = CRStatus.Received;
            // Uses the same parent rule as ToOrder_Click.
            if (cr.Parent == null)
            {
                ChangeStatus(cr);
            }
            else
            {
                ChangeStatusForRelated(cr);
            }

            OnChangeView(CRListName);
        }

        private void Archive_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Finds the request
            var cr = CRs.First(x => x.Id == GetRowId(sender));

            // Changes the status
            cr.Status = CRStatus.Archived;
            ChangeStatus(cr);

            OnChangeView(CRListName);
        }

        private void Delete_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // The link is kept until the user confirms in the popup; nothing is deleted yet.
            RowToDelete = sender as HtmlElement;

            HTMLView.Document.InvokeScript("showPopup");
        }

        private void Yes_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Finds the row
            var id = long.Parse(RowToDelete.Id.Split('_')[1]);

            // The id parsed above is the part of the link id after the first underscore, so
            // delete_42 gives 42. Delete(id) returns whether the request was removed. Only then is
            // it dropped from CRs and its link removed from the document.
            if (Delete(id))
            {
                // First throws if the id is no longer in CRs.
                CRs.Remove(CRs.First(x => x.Id == id));

                RowToDelete.Remove();
                RowToDelete = null;

                // FilterData reloads from the database with the current filters and rebuilds all
                // rows, so the table shows the list after the deletion.
                FilterData(sender, EventArgs.Empty);

                // Hides the list when no rows are left
                if (CRs.Count == 0)
                {
                    List.Hide();
                }
            }

            // The popup is hidden whether or not the deletion succeeded. After a failure,
            // RowToDelete still holds the link.
            HTMLView.Document.InvokeScript("hidePopup");

        }

        /// <summary>
        /// Reloads Employees with every user in the Employee role whose status is not Deleted,
        /// ordered by first and then last name. It opens View.Connection itself and closes it in
        /// finally. On failure it logs the exception and returns false.
        /// </summary>
        private bool LoadEmployees()
        {
            Employees.Clear();
            View.Connection.Open();

            try
            {
                using (var dbCommand = new SQLiteCommand(View.Connection))
                {
                    dbCommand.CommandText = "SELECT id, first_name, last_name" +
                                            " FROM user" +
                                            " WHERE role_id = @role_id AND status_id != @status_id" +
                                            " ORDER BY first_name, last_name";

                    // Only employees that are not deleted are listed.
                    dbCommand.Parameters.AddWithValue("role_id", (int)UserRole.Employee);
                    dbCommand.Parameters.AddWithValue("status_id", (int)UserStatus.Deleted);

                    using (var reader = dbCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only the id and names are filled; the other User fields keep their
                            // defaults.
                            Employees.Add(new User
                            {
                                Id = reader.GetInt32(0),
                                FirstName = reader.GetString(1),
                                LastName = reader.GetString(2)
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);

                return false;
            }
            finally
            {
                View.Connection.Close();
            }

            return true;
        }

        /// <summary>
        /// Loads with no phrase, no single status, and no provider or employee filter, which gives
        /// every request the role may see.
        /// </summary>
        private bool LoadCRs()
        {
            return LoadCRs(string.Empty, CRStatus.None, null, null);
        }

        /// <summary>
        /// Builds one SELECT whose WHERE list joins conditions with AND, taken from the arguments
        /// and the logged-in role. Four correlated subqueries run per row: live comment count,
        /// Process history count, active sibling count and same-status sibling count. CRs is
        /// cleared first, so after a failure it holds only the rows read before it. The exception
        /// is logged and false returned, and neither Init nor FilterData checks the result.
        /// </summary>
        private bool LoadCRs(string phrase, CRStatus status, Provider provider, User employee)
        {
            CRs.Clear();
            View.Connection.Open();

            try
            {
                using (var dbCommand = new SQLiteCommand(View.Connection))
                {
                    var where = new List<string>();

                    // Statuses that do not count as active siblings in relatedCountQuery. They are
                    // integers, so they go into the SQL text directly.
                    string relatedStatusIds = string.Join(",", (int)CRStatus.Rejected, (int)CRStatus.Archived, (int)CRStatus.Deleted);

                    string commentsCountQuery = "SELECT COUNT(*) FROM cr_comment AS c" +
                                                " WHERE c.cr_id = cr.id AND c.status_id != @c_status_id";

                    string processCrQuery = "SELECT COUNT(*) FROM cr_history AS ch" +
                                            " WHERE ch.cr_id = cr.id AND ch.status_id = @ch_status_id";

                    // Both sibling counts include this request itself. For a request whose
                    // parent_id is NULL, = never matches in SQL, so both counts are 0 and
                    // RelatedStatusesAreTheSame is true.
                    string relatedCountQuery = "SELECT COUNT(*) FROM cr AS r" +
                                               " WHERE r.parent_id = cr.parent_id"
                                               + $" AND r.status_id NOT IN({relatedStatusIds})";

                    string sameStatusCountQuery = "SELECT COUNT(*) FROM cr AS p" +
                                                  " WHERE p.parent_id = cr.parent_id AND p.status_id = cr.status_id";


                    // cr.number and cr.name are joined before matching, so a phrase can span the
                    // end of the number and the start of the name. Number A1 with name Box matches
                    // the phrase 1bo.
                    if (phrase.Length > 0)
                    {
                        // Filter by the search phrase
                        where.Add("LOWER(cr.number || cr.name) LIKE @phrase");
                        dbCommand.Parameters.AddWithValue("phrase", "%" + phrase + "%");
                    }

                    // Without a single status, the else branch still limits the query to the
                    // role's statuses. Those ids are integers joined into the SQL text.
                    if (status != CRStatus.None)
                    {
                        // Filter by status
                        where.Add("cr.status_id = @status_id");
                        dbCommand.Parameters.AddWithValue("status_id", (int)status);
                    }
                    else
                    {
                        // Filter by the statuses the role may see
                        where.Add("cr.status_id IN(" + string.Join(", ", CR.GetStatusIdsByUser(LayoutView.LoggedUser)) + ")");
                    }

                    // The provider and employee arguments are ignored for the role whose own id is
                    // forced below, so @provider_id and @employee_id are each added at most once.
                    if (LayoutView.LoggedUser.Role != UserRole.Provider && provider != null)
                    {
                        // Filter by provider (for an employee or admin)
                        where.Add("cr.provider_id = @provider_id");
                        dbCommand.Parameters.AddWithValue("provider_id", provider.Id);
                    }

                    if (LayoutView.LoggedUser.Role != UserRole.Employee && employee != null)
                    {
                        // Filter by employee (for a provider or admin)
                        where.Add("cr.employee_id = @employee_id");
                        dbCommand.Parameters.AddWithValue("employee_id", employee.Id);
                    }

                    if (LayoutView.LoggedUser.Role == UserRole.Employee)
                    {
                        // Filter by employee (for an employee)
                        where.Add("cr.employee_id = @employee_id");
                        dbCommand.Parameters.AddWithValue("employee_id", LayoutView.LoggedUser.Id);

                        // For employees, the comment count leaves out private comments, in addition
                        // to the status filter that applies to every role.
                        commentsCountQuery += " AND c.type_id != @c_type_id";
                        dbCommand.Parameters.AddWithValue("c_type_id", (int)CRCommentType.Private);
                    }
                    else if (LayoutView.LoggedUser.Role == UserRole.Provider)
                    {
                        // Filter by provider (for a provider)
                        where.Add("cr.provider_id = @provider_id");
                        dbCommand.Parameters.AddWithValue("provider_id", LayoutView.LoggedUser.Provider.Id);
                    }

                    // Each row's provider is looked up in Providers, which leaves out deleted
                    // providers, so their requests are left out here as well.
                    where.Add("cr.provider_id IN (SELECT id FROM provider WHERE status_id != @p_status_id)");
                    dbCommand.Parameters.AddWithValue("p_status_id", (int)ProviderStatus.Deleted);

                    // GROUP BY cr.id gives one row per request, and ORDER BY cr.id DESC lists the
                    // highest ids first. Reader columns 6 to 9 are the four subqueries in this
                    // order.
                    dbCommand.CommandText = "SELECT cr.id, cr.parent_id, cr.status_id, cr.provider_id, cr.number, cr.name, " +
                                            $"({commentsCountQuery}), " +
                                            $"({processCrQuery}), " +
                                            $"({relatedCountQuery}), " +
                                            $"({sameStatusCountQuery}) " +
                                            "FROM cr WHERE " + string.Join(" AND ", where) + " GROUP BY cr.id ORDER BY cr.id DESC";

                    // These two parameters belong to the subqueries and are added after the text
                    // is built. SQLite binds them by name when the command runs, so the order of
                    // adding does not matter.
                    dbCommand.Parameters.AddWithValue("c_status_id", (int)CRCommentStatus.Deleted);
                    dbCommand.Parameters.AddWithValue("ch_status_id", (int)CRStatus.Process);

                    using (var reader = dbCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL parent_id gives no Parent, which ToOrder_Click and
                            // Receive_Click use to choose ChangeStatus over
                            // ChangeStatusForRelated.
                            var parent = reader.IsDBNull(1) ? null : new CR { Id = reader.GetInt32(1) };

                            // AlreadyProcess is true when the history count is above 0.
                            // RelatedStatusesAreTheSame is true when the active sibling count
                            // equals the same-status count, for example 2 and 2.
                            var newOne = new CR
                            {
                                Id = reader.GetInt32(0),
                                Parent = parent,
                                Status = (CRStatus)reader.GetInt32(2),
                                Provider = Providers.First(x => x.Id == reader.GetInt32(3)),
                                Number = reader.GetString(4),
                                Name = reader.GetString(5),
                                NumberOfComments = reader.GetInt32(6),
                                AlreadyProcess = reader.GetInt32(7) > 0,
                                RelatedStatusesAreTheSame = reader.GetInt32(8) == reader.GetInt32(9)
                            };

                            CRs.Add(newOne);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);

                return false;
            }
            finally
            {
                View.Connection.Close();
            }

            return true;
        }
    }
}
