/*
 * Lists the units that are not deleted, each with its count of users that are not deleted. The
 * list can be filtered by a name phrase, and units with no users can be deleted by status. Init
 * looks up the page elements, hooks the new, clear and yes buttons and the filter's keyup, then
 * loads and renders. Each filter change reloads Units from SQLite and rebuilds the table rows with
 * fresh edit and delete handlers. A delete link stores itself in RowToDelete and opens a popup.
 * The popup's yes button then marks the unit deleted and refilters.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public class UnitListView : LayoutMainView
    {
        private HtmlElement NewLink;
        private HtmlElement ClearButton;
        private HtmlElement YesButton;
        private HtmlElement Filter;
        private HtmlElement List;
        private HtmlElement Data;
        private HtmlElement FilterPhraseInput;
        private HtmlElement RowToDelete;

        /// <summary>
        /// Holds the rows of the last query. LoadUnits clears and refills it, and ShowList renders
        /// it.
        /// </summary>
        private List<Unit> Units = new List<Unit>();

        /// <summary>
        /// Set while Clear_Click writes the input's value so that FilterData does nothing during
        /// the write. Clear_Click then calls FilterData itself once.
        /// </summary>
        private bool FilterLock;

        public UnitListView()
        {
            Id = 11;
            Name = UnitListName;
        }

        public override string GetContent()
        {
            return PrepareContentWithPopup(base.GetContent());
        }

        public override void Init()
        {
            base.Init();

            NewLink = HTMLView.Document.GetElementById("new");
            NewLink.Click += new HtmlElementEventHandler(New_Click);

            ClearButton = HTMLView.Document.GetElementById("clear");
            ClearButton.Click += new HtmlElementEventHandler(Clear_Click);

            YesButton = HTMLView.Document.GetElementById("yes");
            YesButton.Click += new HtmlElementEventHandler(Yes_Click);

            Filter = HTMLView.Document.GetElementById("filter");
            Data = HTMLView.Document.GetElementById("data");
            List = HTMLView.Document.GetElementById("list");
            FilterPhraseInput = HTMLView.Document.GetElementById("filter_phrase");
            // Each key release reloads, so every keystroke runs a query. The lambda ignores the
            // browser's event arguments.
            FilterPhraseInput.AttachEventHandler("onkeyup", (e, p) => FilterData(FilterPhraseInput, EventArgs.Empty));

            LoadUnits();
            ShowList();
        }

        private void ShowList()
        {
            // When the query returns nothing, only the list is hidden. Data keeps its previous
            // rows until a nonempty result replaces them.
            if (Units.Count > 0)
            {
                // The old rows are dropped with their links, so the links' handlers go first.
                foreach (HtmlElement item in Data.GetElementsByTagName("a"))
                {
                    item.Click -= new HtmlElementEventHandler(Edit_Click);
                    item.Click -= new HtmlElementEventHandler(Delete_Click);
                }
                Data.InnerHtml = string.Empty;

                foreach (var unit in Units)
                {
                    var tr = HTMLView.Document.CreateElement("tr");
                    tr.SetAttribute("id", "item_" + unit.Id);

                    // The name cell links to edit with id "edit_<id>". Edit_Click splits this id
                    // on '_', so "edit_42" gives 42.
                    AppendCell(tr, unit.Name, "edit_" + unit.Id, "edit", new HtmlElementEventHandler(Edit_Click));                    
                    AppendCell(tr, unit.NumberOfUsers.ToString());

                    var td = HTMLView.Document.CreateElement("td");
                    // Only units with no counted users get a delete button, so a unit still in use
                    // cannot be deleted from this list.
                    if (unit.NumberOfUsers == 0)
                        AppendActionButton(td, "Delete", "delete_" + unit.Id, "delete", new HtmlElementEventHandler(Delete_Click));
                    tr.AppendChild(td);

                    Data.AppendChild(tr);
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
            FilterPhraseInput.SetAttribute("value", string.Empty);
            FilterLock = false;

            FilterData(sender, EventArgs.Empty);
        }

        private void FilterData(object sender, EventArgs e)
        {
            if (!FilterLock)
            {
                // The phrase is lowercased and trimmed so that it can be matched against
                // LOWER(u.name) in the query.
                LoadUnits(FilterPhraseInput.GetAttribute("value").ToLower().Trim());
                ShowList();
            }
        }

        public override void Release()
        {
            base.Release();

            NewLink.Click -= new HtmlElementEventHandler(New_Click);
            ClearButton.Click -= new HtmlElementEventHandler(Clear_Click);
            YesButton.Click -= new HtmlElementEventHandler(Yes_Click);

            // Scans every anchor in the document and picks the handler by its class attribute. The
            // class values are compared with the "edit" and "delete" values passed when the rows
            // were built.
            foreach (HtmlElement item in HTMLView.Document.GetElementsByTagName("a"))
            {
                if (item.GetAttribute("class").Contains("edit"))
                {
                    item.Click -= new HtmlElementEventHandler(Edit_Click);
                }
                else if (item.GetAttribute("class").Contains("delete"))
                {
                    item.Click -= new HtmlElementEventHandler(Delete_Click);
                }
            }
        }

        private void New_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(UnitAddName);
        }

        private void Edit_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Takes the part after the first '_' in the link's id, for example "edit_7" gives 7.
            // An id without '_' would throw here.
            var id = long.Parse((sender as HtmlElement).GetAttribute("id").Split('_')[1]);
            OnChangeView(UnitEditName, id);
        }

        private void Delete_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Stores the clicked link until the popup's yes button acts on it. The unit id is read
            // from it only then.
            RowToDelete = sender as HtmlElement;
            HTMLView.Document.InvokeScript("showPopup");
        }

        private void Yes_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;

            // Needs RowToDelete set by Delete_Click; Yes without a pending delete would throw
            // here.
            var id = long.Parse(RowToDelete.Id.Split('_')[1]);

            // On success the unit leaves Units and the delete link is unhooked and removed. The
            // rest of the row goes when FilterData reloads and rebuilds the table.
            if (Delete(id))
            {
                var unit = Units.First(x => x.Id == id);
                Units.Remove(unit);

                RowToDelete.Click -= new HtmlElementEventHandler(Delete_Click);
                RowToDelete.Remove();
                RowToDelete = null;

                FilterData(sender, EventArgs.Empty);

                // Units now holds the reloaded result for the current phrase, so the list hides
                // when nothing matches it.
                if (Units.Count == 0)
                {
                    List.Hide();
                }
            }

            // The popup is closed whether or not the delete succeeded.
            HTMLView.Document.InvokeScript("hidePopup");
        }

        private bool LoadUnits()
        {
            return LoadUnits(string.Empty);
        }

        /// <summary>
        /// Rebuilds Units from the database. On any error it logs and returns false, leaving in
        /// Units whatever rows were read before the failure.
        /// </summary>
        private bool LoadUnits(string phrase)
        {
            Units.Clear();

            View.Connection.Open();

            try
            {
                using var command = new SQLiteCommand(View.Connection);

                var filter = new List<string>();

                if (phrase.Length > 0)
                {
                    filter.Add("LOWER(u.name) LIKE @phrase");
                    // The phrase is wrapped in wildcards for a substring match, so "ab" becomes
                    // "%ab%" and matches "Lab" or "about".
                    command.Parameters.AddWithValue("phrase", $"%{phrase}%");
                }

                // Correlated subquery that counts, for each unit row u, the users in that unit
                // whose status is not Deleted.
                var commandNumberOfUsers = "SELECT COUNT(*) FROM user WHERE user.unit_id = u.id AND user.status_id != @u_status_id";

                command.CommandText = $"SELECT u.id, u.name, ({commandNumberOfUsers}) FROM unit AS u WHERE u.status_id!=@status_id";
                command.Parameters.AddWithValue("status_id", (int)UnitStatus.Deleted);
                command.Parameters.AddWithValue("u_status_id", (int)UserStatus.Deleted);

                if (filter.Count > 0)
                {
                    command.CommandText += " AND " + string.Join(" AND ", filter);
                }

                // GROUP BY u.id keeps one row per unit, and the rows arrive sorted by name.
                command.CommandText += " GROUP BY u.id ORDER BY u.name";

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var unit = new Unit();
                    // The id is read as a 32-bit integer and stored in the long Id.
                    unit.Id = reader.GetInt32(0);
                    unit.Name = reader.GetString(1);
                    unit.NumberOfUsers = reader.GetInt32(2);
                    Units.Add(unit);
                }
            }
            catch (Exception exception)
            {
                LogFile.Write(exception);
                return false;
            }
            finally
            {
                View.Connection.Close();
            }

            return true;
        }

        /// <summary>
        /// Deletes by status only: it sets the unit's status_id to Deleted inside a transaction, so
        /// the row stays and LoadUnits skips it. On error it rolls back, logs and returns false.
        /// </summary>
        protected bool Delete(long id)
        {
            View.Connection.Open();

            var sqlTransaction = View.Connection.BeginTransaction();

            try
            {
                using var command = new SQLiteCommand(View.Connection) { Transaction = sqlTransaction };

                command.CommandText = $"UPDATE unit SET status_id=@status_id WHERE id = @id";
                command.Parameters.AddWithValue("status_id", (int)UnitStatus.Deleted);
                command.Parameters.AddWithValue("id", id);

                command.ExecuteNonQuery();

                sqlTransaction.Commit();
            }
            catch (Exception exception)
            {
                sqlTransaction.Rollback();
                LogFile.Write(exception);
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
