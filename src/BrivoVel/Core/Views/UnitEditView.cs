/*
 * Edits the name of an existing unit on the shared unit_form page. Init loads the unit whose id is
 * in Tag and goes to the unit list if it cannot be found or read; SaveAction validates the form
 * and updates only the name column, then RedirectAction returns to the list.
 */
using BrivoVel.Core.Views.Classes;
using System;
using System.Data.SQLite;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    internal class UnitEditView : UnitFormView
    {
        public UnitEditView()
        {
            this.Id = 13;
            this.Name = UnitEditName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "unit_form");
        }

        public override void Init()
        {
            base.Init();

            // set empty unit
            Unit unit = new Unit();
            // Tag must hold the id boxed as a long; a boxed int makes this unboxing throw.
            unit.Id = (long)this.Tag;

            // get unit; one that cannot be read is not offered for editing
            if (!this.LoadUnit(unit))
            {
                // A missing id and a read error both land here, since LoadUnit gives false for
                // each.
                this.RedirectAction();
                return;
            }

            // setup fields
            HTMLView.Document.GetElementById("title").InnerText = "Edit unit";
            this.SetInputValueById("name", unit.Name);           
        }

        protected override bool SaveAction()
        {
            Unit unit;
            if (this.GetValidUnit(out unit) && this.Save(unit))
            {
                return true;
            }
            return false;
        }

        protected override void RedirectAction()
        {
            this.OnChangeView(UnitListName);
        }

        /// <summary>
        /// Fills the passed unit in place and returns whether a row with its id exists. Status and
        /// name are read; a missing id and a read error both give false, with the error logged.
        /// </summary>
        private bool LoadUnit(Unit unit)
        {
            bool found = false;
            View.Connection.Open();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.CommandText = "SELECT status_id, name FROM unit WHERE id = @id";
                    command.Parameters.AddWithValue("id", unit.Id);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            found = true;
                            unit.Status = (UnitStatus)reader.GetInt32(0);
                            unit.Name = reader.GetString(1);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
                // An error thrown after found was set, such as a failing name read, still reports
                // the load as failed.
                found = false;
            }
            finally
            {
                View.Connection.Close();
            }
            return found;
        }

        /// <summary>
        /// Only the name is written; status and all other columns stay as they are. The single
        /// update runs in a transaction, so a failure is rolled back, logged and reported as false.
        /// </summary>
        private bool Save(Unit unit)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                // set name
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE unit SET name=@name WHERE id = @id";
                    command.Parameters.AddWithValue("name", unit.Name);
                    command.Parameters.AddWithValue("id", unit.Id);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch (Exception e)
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
