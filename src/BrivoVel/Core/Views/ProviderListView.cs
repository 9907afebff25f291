/*
 * Lists non-deleted providers with their price and their counts of non-deleted users and CRs. The
 * list is filtered by name as the user types, and a provider is soft-deleted after a confirmation
 * popup. LoadProviders refills the shared Providers list from the database, and ShowList rebuilds
 * the table rows from it, binding the edit and delete handlers again each time. Delete_Click
 * stores the clicked link in RowToDelete and Yes_Click reads it, so a confirm must follow a delete
 * click.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.SQLite;

using BrivoVel.Custom;

namespace BrivoVel.Core.Views
{
    public class ProviderListView : LayoutMainView
    {
        private System.Windows.Forms.HtmlElement NewLink;
        private System.Windows.Forms.HtmlElement ClearButton;
        private System.Windows.Forms.HtmlElement YesButton;
        private System.Windows.Forms.HtmlElement Filter;
        private System.Windows.Forms.HtmlElement List;
        private System.Windows.Forms.HtmlElement Data;
        private System.Windows.Forms.HtmlElement FilterPhraseInput;
        private System.Windows.Forms.HtmlElement RowToDelete;
        /// <summary>
        /// Holds the rows currently shown on the page. LoadProviders clears and refills it, and
        /// Yes_Click removes the deleted entry from it.
        /// </summary>
        private List<Classes.Provider> Providers = new List<Classes.Provider>();
        /// <summary>
        /// Set while Clear_Click resets the input, so that FilterData does nothing during that
        /// reset.
        /// </summary>
        private bool FilterLock;

        public ProviderListView()
        {
            Id = 14;
            Name = ProviderListName;
        }

        public override string GetContent()
        {
            return PrepareContentWithPopup(base.GetContent());
        }

        public override void Init()
        {
            base.Init();
            NewLink = HTMLView.Document.GetElementById("new");
            NewLink.Click += New_Click;
            ClearButton = HTMLView.Document.GetElementById("clear");
            ClearButton.Click += Clear_Click;
            YesButton = HTMLView.Document.GetElementById("yes");
            YesButton.Click += Yes_Click;
            Filter = HTMLView.Document.GetElementById("filter");
            Data = HTMLView.Document.GetElementById("data");
            List = HTMLView.Document.GetElementById("list");
            FilterPhraseInput = HTMLView.Document.GetElementById("filter_phrase");
            // Every key release reloads the list from the database with the current phrase, rather
            // than filtering the list in memory.
            FilterPhraseInput.AttachEventHandler("onkeyup", (object sender, EventArgs e) => {
                FilterData(FilterPhraseInput, EventArgs.Empty);
            });
            LoadProviders();
            ShowList();
        }

        private void ShowList()
        {
            // With no providers, the old rows are left in the table and only the list is hidden.
            if (Providers.Count > 0)
            {
                // The old rows are dropped with their links, so the links' handlers go first.
                foreach (System.Windows.Forms.HtmlElement link in Data.GetElementsByTagName("a"))
                {
                    link.Click -= Edit_Click;
                    link.Click -= Delete_Click;
                }
                Data.InnerHtml = string.Empty;

                foreach (Classes.Provider provider in Providers)
                {
                    System.Windows.Forms.HtmlElement row = HTMLView.Document.CreateElement("tr");
                    // The row id and the link ids all end in the provider id after an underscore,
                    // and Edit_Click and Yes_Click parse that id back out.
                    row.SetAttribute("id", "item_" + provider.Id);
                    AppendCell(row, provider.Name, "edit_" + provider.Id, "edit", Edit_Click);
                    AppendCell(row, ToCurrency(provider.Price));
                    AppendCell(row, provider.NumberOfUsers.ToString());
                    AppendCell(row, provider.NumberOfCRs.ToString());
                    System.Windows.Forms.HtmlElement actionCell = HTMLView.Document.CreateElement("td");
                    // Delete is offered only for providers with no users and no CRs. For example,
                    // a provider with 0 users and 2 CRs gets no delete button.
                    if (provider.NumberOfUsers == 0 && provider.NumberOfCRs == 0)
                    {
                        AppendActionButton(actionCell, "Delete", "delete_" + provider.Id, "delete", Delete_Click);
                    }
                    row.AppendChild(actionCell);
                    Data.AppendChild(row);
                }

                List.Show();
            }
            else
            {
                List.Hide();
            }
        }

        private void Clear_Click(object sender, System.Windows.Forms.HtmlElementEventArgs e)
        {
            FilterLock = true;
            // After the value is cleared, FilterData runs once with an empty phrase, which reloads
            // every provider.
            FilterPhraseInput.SetAttribute("value", string.Empty);
            FilterLock = false;
            FilterData(sender, EventArgs.Empty);
        }

        private void FilterData(object sender, EventArgs e)
        {
            if (FilterLock == false)
            {
                // The phrase is lowercased to match LOWER(p.name) in the query. For example, "Abc"
                // becomes "abc" and matches a name stored as "ABC Store".
                LoadProviders(FilterPhraseInput.GetAttribute("value").ToLower().Trim());
                ShowList();
            }
        }

        public override void Release()
        {
            base.Release();
            NewLink.Click -= New_Click;
            ClearButton.Click -= Clear_Click;
            YesButton.Click -= Yes_Click;

            // Handlers are removed according to the link's class, edit or delete, which matches
            // the classes given when the rows were built.
            foreach (System.Windows.Forms.HtmlElement link in HTMLView.Document.GetElementsByTagName("a"))
            {
                if (link.GetAttribute("class").Contains("edit"))
                {
                    link.Click -= Edit_Click;
                }
                else if (link.GetAttribute("class").Contains("delete"))
                {
                    link.Click -= Delete_Click;
                }
            }

        }

        private void New_Click(object sender, System.Windows.Forms.HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(ProviderAddName);
        }

        private void Edit_Click(object sender, System.Windows.Forms.HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // The link id has the form edit_<id>, so the part after the underscore is the provider
            // id that is passed along to the edit view.
            long id = long.Parse((sender as System.Windows.Forms.HtmlElement).GetAttribute("id").Split('_')[1]);
            OnChangeView(ProviderEditName, id);
        }

        private void Delete_Click(object sender, System.Windows.Forms.HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            RowToDelete = sender as System.Windows.Forms.HtmlElement;
            // The confirmation popup is opened by page script, and Yes_Click runs only if the user
            // confirms there.
            HTMLView.Document.InvokeScript("showPopup");
        }

        private void Yes_Click(object sender, System.Windows.Forms.HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // RowToDelete holds the delete link saved by Delete_Click, and its id looks like
            // "delete_<id>".
            long id = long.Parse(RowToDelete.Id.Split('_')[1]);
            // When the delete fails, the list and row stay as they were, but the popup is still
            // hidden.
            if (Delete(id))
            {
                // First throws if no entry matches, and the id here comes from a row that was
                // built from Providers.
                Classes.Provider toDelete = Providers.First(x => x.Id == id);
                Providers.Remove(toDelete);
                RowToDelete.Click -= Delete_Click;
                RowToDelete.Remove();
                RowToDelete = null;
                // The list is reloaded from the database with the current phrase, so the deleted
                // provider drops out of it.
                FilterData(sender, EventArgs.Empty);
                if (Providers.Count == 0)
                {
                    List.Hide();
                }
            }

            HTMLView.Document.InvokeScript("hidePopup");
        }

        private bool LoadProviders()
        {
            return LoadProviders(string.Empty);
        }

        /// <summary>
        /// Providers is cleared before the query runs, so a failed query leaves the list empty and
        /// returns false.
        /// </summary>
        private bool LoadProviders(string phrase)
        {
            Providers.Clear();
            View.Connection.Open();

            try
            {
                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    List<string> conditions = new List<string>();

                    // An empty phrase adds no condition and returns every non-deleted provider.
                    if (phrase.Length > 0)
                    {
                        conditions.Add("LOWER(p.name) LIKE @phrase");
                        // The phrase is bound as a parameter wrapped in %, so "ab" becomes "%ab%".
                        // Any % or _ that the user types still acts as a LIKE wildcard.
                        statement.Parameters.AddWithValue("phrase", "%" + phrase + "%");
                    }

                    // Both subqueries leave out rows with a Deleted status, and those counts
                    // decide whether a delete button appears.
                    string numberOfUsersQuery = "SELECT COUNT(*) " +
                                            "FROM user AS u " +
                                            "WHERE u.provider_id = p.id " +
                                            "AND u.status_id != @u_status_id";

                    string numberOfCRsQuery = "SELECT COUNT(*) " +
                                            "FROM cr " +
                                            "WHERE cr.provider_id = p.id " +
                                            "AND cr.status_id != @cr_status_id";

                    statement.CommandText = "SELECT " +
                                                "p.id, " +
                                                "p.name, " +
                                                "p.price, " +
                                                "(" + numberOfUsersQuery + "), " +
                                                "(" + numberOfCRsQuery + ") " +
                                            "FROM provider AS p " +
                                            "WHERE status_id!=@status_id";

                    statement.Parameters.AddWithValue("status_id", (int)Classes.ProviderStatus.Deleted);
                    statement.Parameters.AddWithValue("u_status_id", (int)Classes.UserStatus.Deleted);
                    statement.Parameters.AddWithValue("cr_status_id", (int)Classes.CRStatus.Deleted);

                    if (conditions.Count > 0)
                    {
                        statement.CommandText += " AND " + string.Join(" AND ", conditions);
                    }

                    // GROUP BY p.id yields one row per provider, and the rows are sorted by name.
                    statement.CommandText += " GROUP BY p.id ORDER BY p.name";

                    using (SQLiteDataReader reader = statement.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Classes.Provider provider = new Classes.Provider();
                            provider.Id = reader.GetInt32(0);
                            provider.Name = reader.GetString(1);
                            provider.Price = reader.GetDecimal(2);
                            provider.NumberOfUsers = reader.GetInt32(3);
                            provider.NumberOfCRs = reader.GetInt32(4);
                            Providers.Add(provider);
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
        /// Performs a soft delete: the row stays in the table, and only its status becomes Deleted,
        /// which LoadProviders filters out.
        /// </summary>
        protected bool Delete(long id)
        {

            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    statement.Transaction = transaction;
                    statement.CommandText = "UPDATE provider SET " +
                                                "status_id=@status_id " +
                                            "WHERE id = @id";

                    statement.Parameters.AddWithValue("status_id", (int)Classes.ProviderStatus.Deleted);
                    statement.Parameters.AddWithValue("id", id);
                    statement.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (System.Exception e)
            {
                transaction.Rollback();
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
