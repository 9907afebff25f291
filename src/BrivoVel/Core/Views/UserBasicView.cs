/*
 * Database helpers shared by the user views: loading the non-deleted units and providers used to
 * fill selection lists, and changing or soft-deleting a user's status. Each method opens
 * View.Connection itself and closes it in finally, logs any exception and returns false. Failures
 * to open the connection or to begin the transaction happen outside try and reach the caller.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public abstract class UserBasicView : LayoutMainView
    {
        /// <summary>
        /// Both lists are cleared at the start of their loader, ordered by name and hold only id
        /// and name; after a failed load a list keeps just the rows read before the error.
        /// </summary>
        protected List<Unit> Units = new List<Unit>();
        protected List<Provider> Providers = new List<Provider>();

        protected bool LoadUnits()
        {
            this.Units.Clear();
            // load units
            View.Connection.Open();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    // Units whose status is Deleted are left out, so they never appear in the
                    // lists built from Units.
                    command.CommandText = "SELECT id, name FROM unit WHERE status_id != @status_id ORDER BY name";
                    command.Parameters.AddWithValue("status_id", (int)UnitStatus.Deleted);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Unit unit = new Unit();
                            unit.Id = reader.GetInt32(0);
                            unit.Name = reader.GetString(1);
                            this.Units.Add(unit);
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

        protected bool LoadProviders()
        {
            this.Providers.Clear();
            // load providers
            View.Connection.Open();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    // Only id and name are read, so each Provider here keeps its default Price.
                    command.CommandText = "SELECT id, name FROM provider WHERE status_id != @status_id ORDER BY name";
                    command.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Provider provider = new Provider();
                            provider.Id = reader.GetInt32(0);
                            provider.Name = reader.GetString(1);
                            this.Providers.Add(provider);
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
        /// Writes user.Status to the row user.Id in one transaction; no history row or modify date
        /// is written, and a missing id updates nothing but still returns true.
        /// </summary>
        protected bool ChangeStatus(User user)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                // set status
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE user SET status_id=@status_id WHERE id = @id";
                    command.Parameters.AddWithValue("status_id", (int)user.Status);
                    command.Parameters.AddWithValue("id", user.Id);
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

        /// <summary>
        /// Soft delete: the user row stays and only its status becomes Deleted, through
        /// ChangeStatus.
        /// </summary>
        protected bool Delete(long id)
        {
            User user = new User();
            user.Id = id;
            user.Status = UserStatus.Deleted;

            // change status
            return this.ChangeStatus(user);
        }
    }
}
