/*
 * Shows users in a filterable HTML table and drives the row actions. Init wires the buttons, fills
 * the role and status selects with index-valued options, loads users and renders them. Every
 * filter change goes through FilterData, which reads the three filters, reloads Users from SQLite
 * with LoadUsers and rebuilds the table with ShowList. Row links carry ids of the form kind_id,
 * which the click handlers split to get the user id before navigating, changing status or opening
 * the delete popup. Deletion finishes only in Yes_Click, which relies on the link that
 * Delete_Click stored in RowToDelete.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public class UserListView : UserBasicView
    {
        private HtmlElement NewAdminLink = null;
        private HtmlElement NewEmployeeLink = null;
        private HtmlElement NewProviderLink = null;
        private HtmlElement ClearButton = null;
        private HtmlElement YesButton = null;
        private HtmlElement Filter = null;
        private HtmlElement List = null;
        private HtmlElement Data = null;
        private HtmlElement FilterPhraseInput = null;
        private HtmlElement FilterRoleSelect = null;
        private HtmlElement FilterStatusSelect = null;
        /// <summary>
        /// Holds the clicked delete link between Delete_Click and Yes_Click, and is cleared after a
        /// successful delete.
        /// </summary>
        private HtmlElement RowToDelete = null;

        /// <summary>
        /// The current query result. Each LoadUsers call clears and refills it, and ShowList
        /// renders it.
        /// </summary>
        private List<User> Users = new List<User>();

        /// <summary>
        /// While set, FilterData does nothing. Clear_Click sets it while resetting the three
        /// controls, then calls FilterData once itself.
        /// </summary>
        private bool FilterLock = false;

        public UserListView()
        {
            Id = 7;
            Name = UserListName;
        }

        public override string GetContent()
        {
            // Delete_Click and Yes_Click later invoke the page scripts showPopup and hidePopup.
            return PrepareContentWithPopup(base.GetContent());
        }

        public override void Init()
        {
            base.Init();
            NewAdminLink = HTMLView.Document.GetElementById("new_admin");
            NewAdminLink.Click += NewAdmin_Click;

            NewEmployeeLink = HTMLView.Document.GetElementById("new_employee");
            NewEmployeeLink.Click += NewEmployee_Click;

            NewProviderLink = HTMLView.Document.GetElementById("new_provider");
            NewProviderLink.Click += NewProvider_Click;

            ClearButton = HTMLView.Document.GetElementById("clear");
            ClearButton.Click += Clear_Click;

            YesButton = HTMLView.Document.GetElementById("yes");
            YesButton.Click += Yes_Click;

            Filter = HTMLView.Document.GetElementById("filter");
            Data = HTMLView.Document.GetElementById("data");
            List = HTMLView.Document.GetElementById("list");

            FilterPhraseInput = HTMLView.Document.GetElementById("filter_phrase");
            // Every key release reloads from the database. These anonymous delegates are not
            // detached in Release.
            FilterPhraseInput.AttachEventHandler("onkeyup", delegate (object e, EventArgs p) { FilterData(FilterPhraseInput, EventArgs.Empty); });

            FilterRoleSelect = HTMLView.Document.GetElementById("filter_role");
            FilterRoleSelect.AttachEventHandler("onchange", delegate (object e, EventArgs p) { FilterData(FilterRoleSelect, EventArgs.Empty); });
            // The option value is the array position i, not the role id. FilterData maps it back,
            // e.g. "0" becomes User.RoleIds[0].
            for (int i = 0; i < User.RoleIds.Length; i++)
            {
                AppendOption(FilterRoleSelect, View.ResourceManager.GetString("userRole" + User.RoleIds[i]), i.ToString());
            }

            FilterStatusSelect = HTMLView.Document.GetElementById("filter_status");
            FilterStatusSelect.AttachEventHandler("onchange", delegate (object e, EventArgs p) { FilterData(FilterStatusSelect, EventArgs.Empty); });
            for (int i = 0; i < User.StatusIds.Length; i++)
            {
                AppendOption(FilterStatusSelect, View.ResourceManager.GetString("userStatus" + User.StatusIds[i]), i.ToString());
            }

            // Starts unfiltered, which LoadUsers still limits to users whose status is not
            // Deleted.
            LoadUsers();
            ShowList();
        }

        private void ShowList()
        {
            // With no users the list is only hidden. Rows from an earlier render stay in Data,
            // hidden.
            if (Users.Count > 0)
            {
                // The old rows are dropped with their links, so the links' handlers go first.
                foreach (HtmlElement link in Data.GetElementsByTagName("a"))
                {
                    link.Click -= View_Click;
                    link.Click -= Edit_Click;
                    link.Click -= Block_Click;
                    link.Click -= Active_Click;
                    link.Click -= Delete_Click;
                }
                Data.InnerHtml = string.Empty;
                foreach (User user in Users)
                {
                    HtmlElement row = HTMLView.Document.CreateElement("tr");
                    // Every id here and on the links below ends in "_" plus the user id, which the
                    // click handlers parse back out.
                    row.SetAttribute("id", "item_" + user.Id);

                    AppendCell(row, user.Username, "view_" + user.Id, "view", View_Click);
                    AppendCell(row, user.FirstName  + " " + user.LastName);
                    AppendCell(row, View.ResourceManager.GetString("userRole" + (int)user.Role));
                    AppendCell(row, View.ResourceManager.GetString("userStatus" + (int)user.Status));

                    HtmlElement cell = HTMLView.Document.CreateElement("td");
                    // The logged-in user's own row gets an empty action cell, so no edit, status
                    // or delete action is offered for that account.
                    if (user.Id != LayoutView.LoggedUser.Id)
                    {
                        AppendActionButton(cell, "Edit", "edit_" + user.Id, "edit", Edit_Click);
                        // One status toggle per row: active users get Block, every other status
                        // gets Active.
                        if (user.Status == UserStatus.Active)
                        {
                            AppendActionButton(cell, "Block", "block_" + user.Id, "block", Block_Click);
                        }
                        else
                        {
                            AppendActionButton(cell, "Active", "active_" + user.Id, "active", Active_Click);
                        }
                        // NumberOfCRs counts the user's non-archived cr rows as an employee, so
                        // Delete appears only when that count is zero.
                        if (user.NumberOfCRs == 0)
                        {
                            AppendActionButton(cell, "Delete", "delete_" + user.Id, "delete", Delete_Click);
                        }
                    }
                    row.AppendChild(cell);

                    Data.AppendChild(row);
                }

                List.Show();
            }
            else
            {
                List.Hide();
            }
        }

        private void Clear_Click(object sender, HtmlElementEventArgs e)
        {
            FilterLock = true;
            // Empty values map to no filter in FilterData.
            FilterPhraseInput.SetAttribute("value", string.Empty);
            FilterRoleSelect.SetAttribute("value", string.Empty);
            FilterStatusSelect.SetAttribute("value", string.Empty);
            FilterLock = false;

            FilterData(sender, EventArgs.Empty);
        }

        private void FilterData(object sender, EventArgs e)
        {
            if (!FilterLock)
            {
                // An empty value means no filter. Any other value must parse as an int index, e.g.
                // "1" becomes User.StatusIds[1]; a non-numeric value would make int.Parse throw.
                string txt = FilterStatusSelect.GetAttribute("value").Trim();
                UserStatus status = txt.Length > 0 ? (UserStatus)User.StatusIds[int.Parse(txt)] : UserStatus.None;
                txt = FilterRoleSelect.GetAttribute("value").Trim();
                UserRole role = txt.Length > 0 ? (UserRole)User.RoleIds[int.Parse(txt)] : UserRole.None;

                // The phrase is lowercased to match the LOWER() comparison in LoadUsers.
                LoadUsers(FilterPhraseInput.GetAttribute("value").ToLower().Trim(), status, role);

                ShowList();
            }
        }

        public override void Release()
        {
            base.Release();
            NewAdminLink.Click -= NewAdmin_Click;
            NewEmployeeLink.Click -= NewEmployee_Click;
            NewProviderLink.Click -= NewProvider_Click;
            ClearButton.Click -= Clear_Click;
            YesButton.Click -= Yes_Click;
            // Scans every link in the whole document and detaches the handler that matches its
            // class. Classes are tested in the order view, edit, delete, block, active, and the
            // first match wins.
            foreach (HtmlElement row in HTMLView.Document.GetElementsByTagName("a"))
            {
                if (row.GetAttribute("class").Contains("view"))
                {
                    row.Click -= View_Click;
                }
                else if (row.GetAttribute("class").Contains("edit"))
                {
                    row.Click -= Edit_Click;
                }
                else if (row.GetAttribute("class").Contains("delete"))
                {
                    row.Click -= Delete_Click;
                }
                else if (row.GetAttribute("class").Contains("block"))
                {
                    row.Click -= Block_Click;
                }
                else if (row.GetAttribute("class").Contains("active"))
                {
                    row.Click -= Active_Click;
                }
            }
        }

        private void NewAdmin_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Each "new" link opens the add view with the role passed along.
            OnChangeView(UserAddName, UserRole.Admin);
        }

        private void NewEmployee_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(UserAddName, UserRole.Employee);
        }

        private void NewProvider_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(UserAddName, UserRole.Provider);
        }

        private void View_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // An id such as "view_42" splits into "view" and "42", giving userId 42.
            long userId = long.Parse((sender as HtmlElement).GetAttribute("id").Split('_')[1]);
            OnChangeView(UserName, userId);
        }

        private void Edit_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            long userId = long.Parse((sender as HtmlElement).GetAttribute("id").Split('_')[1]);
            OnChangeView(UserEditName, userId);
        }

        private void Block_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Only Id and Status are filled before the User goes to ChangeStatus. The list view is
            // then requested again.
            User user = new User();
            user.Id = long.Parse((sender as HtmlElement).GetAttribute("id").Split('_')[1]);
            user.Status = UserStatus.Blocked;
            ChangeStatus(user);
            OnChangeView(UserListName);
        }

        private void Active_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            User user = new User();
            user.Id = long.Parse((sender as HtmlElement).GetAttribute("id").Split('_')[1]);
            user.Status = UserStatus.Active;
            ChangeStatus(user);
            OnChangeView(UserListName);
        }

        /// <summary>
        /// No deletion happens here; it waits for the popup's Yes button.
        /// </summary>
        private void Delete_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            RowToDelete = sender as HtmlElement;
            HTMLView.Document.InvokeScript("showPopup");
        }

        private void Yes_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // RowToDelete is set in Delete_Click before the popup opens; Yes without it would
            // throw.
            long id = long.Parse(RowToDelete.Id.Split('_')[1]);
            // On success the user leaves Users, the stored link is detached and removed, and
            // FilterData reloads and rebuilds the table with the current filters. On failure only
            // the popup is closed.
            if (Delete(id))
            {
                // First throws if no loaded user has this id.
                User user = Users.First(x => x.Id == id);
                Users.Remove(user);
                RowToDelete.Click -= Delete_Click;
                RowToDelete.Remove();
                RowToDelete = null;
                FilterData(sender, EventArgs.Empty);
                if (Users.Count == 0)
                {
                    List.Hide();
                }
            }
            HTMLView.Document.InvokeScript("hidePopup");
        }

        private bool LoadUsers()
        {
            // Empty phrase and None for both filters, so only the not-Deleted condition applies.
            return LoadUsers(string.Empty, UserStatus.None, UserRole.None);
        }

        private bool LoadUsers(string phrase, UserStatus status, UserRole role)
        {
            // Cleared before the query, so a failed load leaves the list empty.
            Users.Clear();
            View.Connection.Open();
            try
            {
                using (System.Data.SQLite.SQLiteCommand cm = new System.Data.SQLite.SQLiteCommand(View.Connection))
                {
                    // Conditions are joined with AND. The status branch always adds one, so the
                    // WHERE clause below is never empty.
                    List<string> conditions = new List<string>();
                    if (phrase.Length > 0)
                    {
                        // The phrase is matched against the three fields joined without
                        // separators. For example, username "jo" with first name "hn" matches
                        // "john".
                        conditions.Add("LOWER(u.username || u.first_name || u.last_name) LIKE @phrase");
                        cm.Parameters.AddWithValue("phrase", "%" + phrase + "%");
                    }
                    if (status != UserStatus.None)
                    {
                        conditions.Add("u.status_id = @status_id");
                        cm.Parameters.AddWithValue("status_id", (int)status);
                    }
                    else
                    {
                        // With no status chosen, every user except Deleted ones is listed.
                        conditions.Add("u.status_id != @status_id");
                        cm.Parameters.AddWithValue("status_id", (int)UserStatus.Deleted);
                    }
                    if (role != UserRole.None)
                    {
                        conditions.Add("u.role_id = @role_id");
                        cm.Parameters.AddWithValue("role_id", (int)role);
                    }

                    // Gives each user a count of cr rows where they are the employee and the
                    // status is not Archived. ShowList uses this count to decide whether Delete is
                    // offered.
                    string crCountQuery = "SELECT COUNT(*) FROM cr AS c WHERE c.employee_id = u.id AND c.status_id != @c_status_id";
                    cm.CommandText = "SELECT u.id, u.status_id, u.role_id, u.username, u.first_name, u.last_name, (" + crCountQuery + ") FROM user AS u";
                    cm.CommandText += " WHERE " + string.Join(" AND ", conditions);
                    // Sorts by descending id.
                    cm.CommandText += " GROUP BY u.id ORDER BY u.id DESC";
                    cm.Parameters.AddWithValue("c_status_id", (int)CRStatus.Archived);

                    using (System.Data.SQLite.SQLiteDataReader dr = cm.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            User user = new User();
                            user.Id = dr.GetInt32(0);
                            user.Status = (UserStatus)dr.GetInt32(1);
                            user.Role = (UserRole)dr.GetInt32(2);
                            user.Username = dr.GetString(3);
                            user.FirstName = dr.GetString(4);
                            user.LastName = dr.GetString(5);
                            user.NumberOfCRs = dr.GetInt32(6);
                            Users.Add(user);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and reported as false. Neither caller in this view checks the
                // result.
                LogFile.Write(e);
                return false;
            }
            finally
            {
                // The connection opened above is closed whether the query succeeded or failed.
                View.Connection.Close();
            }
            return true;
        }
    }
}
