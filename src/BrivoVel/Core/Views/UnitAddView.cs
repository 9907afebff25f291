/*
 * Shows the unit form in add mode. Once GetValidUnit accepts the input, the unit is inserted with
 * Active status inside its own transaction on the shared connection. SaveAction returns the
 * insert's outcome, so a failure in validation or in the insert gives false. RedirectAction goes
 * to the unit list.
 */
using System;
using System.Data.SQLite;

namespace BrivoVel.Core.Views
{
    class UnitAddView : UnitFormView
    {
        public UnitAddView()
        {
            Id = 12;
            Name = UnitAddName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "unit_form");
        }

        public override void Init()
        {
            base.Init();
            HTMLView.Document.GetElementById("title").InnerText = "Add unit";
        }

        protected override bool SaveAction()
        {
            // Add runs only when validation succeeds, and invalid input returns false without
            // touching the database.
            if (GetValidUnit(out Classes.Unit unit))
            {
                return Add(unit);
            }

            return false;
        }

        protected override void RedirectAction()
        {
            OnChangeView(UnitListName);
        }

        private bool Add(Classes.Unit unit)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    statement.Transaction = transaction;
                    statement.CommandText = "INSERT INTO unit (" +
                                                "status_id, " +
                                                "name" +
                                            ") VALUES (" +
                                                "@status_id, " +
                                                "@name" +
                                            ")";

                    // The status is always written as Active, since the form has no status field.
                    statement.Parameters.AddWithValue("status_id", (int)Classes.UnitStatus.Active);
                    statement.Parameters.AddWithValue("name", unit.Name);
                    statement.ExecuteNonQuery();
                    // The new row id is stored on the unit object that was passed in.
                    unit.Id = View.Connection.LastInsertRowId;
                }

                transaction.Commit();
            }
            catch (Exception e)
            {
                // The insert is rolled back and the error logged, and false is returned to
                // SaveAction.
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
