/*
 * Shows the form for a new CR. The form is either blank for the logged-in user or prefilled from
 * an existing CR whose id arrives in Tag, and saving writes the CR to the database. Init first
 * trims Providers and then fills the provider select from it. For a source CR with no parent, only
 * that CR's own provider is removed. For a source that has a parent, every provider with an open
 * request under that parent is removed. Add inserts the CR, links a clone into the source's group
 * and writes a first history row, all in one transaction, and SaveAction reaches Add only after
 * GetValidCR succeeds.
 */
using BrivoVel.Custom;
using System;
using System.Data.SQLite;

namespace BrivoVel.Core.Views
{
    class CRAddView : CRFormView
    {
        /// <summary>
        /// Set only when Init receives a source id in Tag, and null for a blank form. Add checks it
        /// to choose between the cloning insert, which writes parent_id, and the plain insert,
        /// which leaves that column out.
        /// </summary>
        private Classes.CR ClonedCR;

        public CRAddView()
        {
            Id = 18;
            Name = CRAddName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "cr_form");
        }

        public override void Init()
        {
            base.Init();
            
            HTMLView.Document.GetElementById("title").InnerText = "Add CR";
            // The comment row is hidden for every new CR, whether cloned or blank.
            HTMLView.Document.GetElementById("comment_row").Hide();

            // Tag carries the id of the CR to clone, and the cast to long throws if Tag holds a
            // boxed value of another type.
            if (Tag != null)
            {
                ClonedCR = new Classes.CR();
                ClonedCR.Id = (long)Tag;
                if (!LoadCR(ClonedCR))
                {
                    // The source could not be read, so the view goes back instead of cloning it.
                    RedirectAction();
                    return;
                }
                FillFields(ClonedCR);
                // A source with no parent loses only its own provider from the choice. If that
                // provider is not in the list, Find returns null and Remove leaves the list
                // unchanged.
                if (ClonedCR.Parent == null)
                {
                    Providers.Remove(Providers.Find(x => x.Id == ClonedCR.Provider.Id));
                }
                else
                {
                    ExcludeProvidersForClone();
                }
                // Config receives the source's employee for a clone and the logged-in user for a
                // blank form.
                Config(ClonedCR.Employee);
            }
            else
            {
                Config(LayoutView.LoggedUser);
            }

            // Each option's value is the provider's index in the already trimmed Providers list,
            // not its database id.
            System.Windows.Forms.HtmlElement selectBox = HTMLView.Document.GetElementById("provider");
            for (int i = 0; i < Providers.Count; i++)
            {
                AppendOption(selectBox, Providers[i].Name, i.ToString());
            }
        }

        protected override bool SaveAction()
        {
            // Add runs only when validation passes, and any failure in either step returns false.
            if (GetValidCR(out Classes.CR cr) && Add(cr))
            {
                return true;
            }

            return false;
        }

        protected override void RedirectAction()
        {
            OnChangeView(CRListName);
        }

        /// <summary>
        /// Removes from Providers every non-deleted provider that already has a request under
        /// ClonedCR.Parent in a status other than Archived, Rejected or Deleted. Requires
        /// ClonedCR.Parent to be set.
        /// </summary>
        private bool ExcludeProvidersForClone()
        {
            View.Connection.Open();

            try
            {
                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    // Requests in these three statuses count as closed. Any other status counts as
                    // open and keeps the provider out of the list.
                    int[] targetNoActiveCRStatuses = { (int)Classes.CRStatus.Archived,
                                               (int)Classes.CRStatus.Rejected,
                                               (int)Classes.CRStatus.Deleted };

                    string noActiveCRStatuses = string.Join(",", targetNoActiveCRStatuses);

                    // Correlated subquery that counts the open requests of the outer provider p
                    // inside the parent's group. Only integer enum values are joined into the SQL
                    // text.
                    string cCountQuery = "SELECT COUNT(*) FROM cr WHERE " +
                                                "cr.parent_id = @parent_id AND " +
                                                "cr.provider_id = p.id AND " +
                                                "cr.status_id NOT IN(" + noActiveCRStatuses + ")";

                    // HAVING crCount > 0 returns only providers that have at least one open
                    // request. For example, a provider with a Draft request under the parent is
                    // returned and removed, while one with only Archived requests stays
                    // selectable.
                    statement.CommandText = "SELECT p.id, (" + cCountQuery + ") AS crCount " +
                                            "FROM provider AS p " +
                                            "WHERE p.status_id != @status_id " +
                                            "GROUP BY p.id HAVING crCount > 0";

                    statement.Parameters.AddWithValue("status_id", (int)Classes.ProviderStatus.Deleted);
                    statement.Parameters.AddWithValue("parent_id", ClonedCR.Parent.Id);

                    using (SQLiteDataReader reader = statement.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A returned provider that is not in the list gives a null Find
                            // result, and Remove ignores it.
                            Providers.Remove(Providers.Find(x => x.Id == reader.GetInt32(0)));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On a query error the error is only logged, and the list may already be partly
                // trimmed. The connection is closed in finally either way.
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
        /// Inserts the CR, places a clone in its group, and records the first history entry. All
        /// statements share one transaction, so a failure in any of them leaves no partial CR
        /// behind.
        /// </summary>
        private bool Add(Classes.CR cr)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    // One timestamp is reused for create_date and modify_date so the two match
                    // exactly.
                    DateTime date = DateTime.Now;
                    statement.Transaction = transaction;

                    if (ClonedCR != null)
                    {
                        statement.CommandText = "INSERT INTO cr (" +
                                                    "status_id, " +
                                                    "parent_id, " +
                                                    "employee_id, " +
                                                    "provider_id, " +
                                                    "create_date, " +
                                                    "modify_date, " +
                                                    "number, " +
                                                    "name, " +
                                                    "description, " +
                                                    "reason, " +
                                                    "financial_sources, " +
                                                    "risk" +
                                                ") VALUES (" +
                                                    "@status_id, " +
                                                    "@parent_id, " +
                                                    "@employee_id, " +
                                                    "@provider_id, " +
                                                    "@create_date, " +
                                                    "@modify_date, " +
                                                    "@number, " +
                                                    "@name, " +
                                                    "@description, " +
                                                    "@reason, " +
                                                    "@financial_sources, " +
                                                    "@risk" +
                                                ")";

                        // The clone joins the source's group, using the source's parent when it
                        // has one and otherwise the source itself. For example, cloning CR 5 with
                        // no parent gives parent_id 5, and cloning CR 9 whose parent is 5 also
                        // gives 5.
                        statement.Parameters.AddWithValue("parent_id", ClonedCR.Parent != null ? ClonedCR.Parent.Id : ClonedCR.Id);
                    }
                    else
                    {
                        statement.CommandText = "INSERT INTO cr (" +
                                                    "status_id, " +
                                                    "employee_id, " +
                                                    "provider_id, " +
                                                    "create_date, " +
                                                    "modify_date, " +
                                                    "number, " +
                                                    "name, " +
                                                    "description, " +
                                                    "reason, " +
                                                    "financial_sources, " +
                                                    "risk" +
                                                ") VALUES (" +
                                                    "@status_id, " +
                                                    "@employee_id, " +
                                                    "@provider_id, " +
                                                    "@create_date, " +
                                                    "@modify_date, " +
                                                    "@number, " +
                                                    "@name, " +
                                                    "@description, " +
                                                    "@reason, " +
                                                    "@financial_sources, " +
                                                    "@risk" +
                                                ")";
                    }

                    statement.Parameters.AddWithValue("status_id", (int)cr.Status);
                    statement.Parameters.AddWithValue("employee_id", cr.Employee.Id);
                    statement.Parameters.AddWithValue("provider_id", cr.Provider.Id);
                    statement.Parameters.AddWithValue("create_date", date);
                    statement.Parameters.AddWithValue("modify_date", date);
                    statement.Parameters.AddWithValue("number", cr.Number);
                    statement.Parameters.AddWithValue("name", cr.Name);
                    statement.Parameters.AddWithValue("description", cr.Description);
                    statement.Parameters.AddWithValue("reason", cr.Reason);
                    statement.Parameters.AddWithValue("financial_sources", cr.FinancialSources);
                    statement.Parameters.AddWithValue("risk", cr.Risk);
                    statement.ExecuteNonQuery();
                    // The new row's id is needed as cr_id for the history insert below.
                    cr.Id = View.Connection.LastInsertRowId;
                }

                if (ClonedCR != null)
                {
                    // A source that had no parent is updated to point at itself, so the root and
                    // its clones all carry the same parent_id.
                    if (ClonedCR.Parent == null)
                    {
                        using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                        {
                            statement.Transaction = transaction;
                            statement.CommandText = "UPDATE cr SET " +
                                                        "parent_id = @id " +
                                                    "WHERE id = @id";

                            statement.Parameters.AddWithValue("id", ClonedCR.Id);
                            statement.ExecuteNonQuery();
                        }
                    }
                }

                // The history row records the initial status of the new CR. Its user is the
                // logged-in user, which can differ from cr.Employee when a CR is cloned.
                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    statement.Transaction = transaction;
                    statement.CommandText = "INSERT INTO cr_history (" +
                                                    "status_id, " +
                                                    "cr_id, " +
                                                    "user_id, " +
                                                    "date" +
                                                ") VALUES (" +
                                                    "@status_id, " +
                                                    "@cr_id, " +
                                                    "@user_id, " +
                                                    "@date" +
                                                ")";

                    statement.Parameters.AddWithValue("status_id", (int)cr.Status);
                    statement.Parameters.AddWithValue("cr_id", cr.Id);
                    statement.Parameters.AddWithValue("user_id", LayoutView.LoggedUser.Id);
                    // This date is read again rather than reusing the insert timestamp, so it can
                    // be slightly later than create_date.
                    statement.Parameters.AddWithValue("date", DateTime.Now);
                    statement.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (Exception e)
            {
                // Rolling back undoes the CR insert and the parent update when any later statement
                // fails.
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
