/*
 * Database helpers shared by the change-request views: loading the non-deleted providers for
 * selection lists, and changing the status of one request or of all requests under a parent, with
 * status changes paired with cr_history rows. Each method opens View.Connection itself and closes
 * it in finally, so none may be called while the connection is already open. The writing methods
 * run in one transaction; on any exception they roll back, log it and return false. Delete is
 * ChangeStatus with the Deleted status.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using BrivoVel.Core.Views.Classes;

namespace BrivoVel.Core.Views
{
    public abstract class CRBasicView : LayoutMainView
    {
        /// <summary>
        /// Cleared at every LoadProviders call and refilled in name order; after a failed load it
        /// keeps only the rows read before the error.
        /// </summary>
        protected List<Provider> Providers = new List<Provider>();

        protected bool LoadProviders()
        {
            this.Providers.Clear();
            // load providers
            View.Connection.Open();
            // Open is called before try, so a failure to open reaches the caller instead of
            // returning false.
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    // Rows whose status is Deleted are left out; all others are listed, sorted by
                    // name, with their price.
                    command.CommandText = "SELECT id, name, price FROM provider WHERE status_id != @status_id ORDER BY name";
                    command.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Provider provider = new Provider();
                            provider.Id = reader.GetInt32(0);
                            provider.Name = reader.GetString(1);
                            provider.Price = reader.GetDecimal(2);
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
        /// Both statements share one transaction and one timestamp, so the request's modify_date
        /// equals the history date. Returns true even when no row changed.
        /// </summary>
        protected bool ChangeStatus(CR cr)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            DateTime date = DateTime.Now;
            try
            {
                bool changedStatus = false;
                // set status
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    // The status_id guard makes a repeat a no-op: setting Completed on a request
                    // already Completed matches zero rows, changedStatus stays false and no
                    // history row is written.
                    command.CommandText = "UPDATE cr SET status_id=@status_id, modify_date=@modify_date WHERE id = @id AND status_id != @status_id";
                    command.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command.Parameters.AddWithValue("modify_date", date);
                    command.Parameters.AddWithValue("id", cr.Id);

                    // check updated status
                    changedStatus = (command.ExecuteNonQuery() > 0);
                }

                // add status in history
                if (changedStatus && cr.Status != CRStatus.Deleted)
                {
                    // A move to Deleted updates the row but adds no history entry; any other real
                    // change adds exactly one, recorded for LayoutView.LoggedUser.
                    using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                    {
                        command.Transaction = transaction;
                        command.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                        command.Parameters.AddWithValue("status_id", (int)cr.Status);
                        command.Parameters.AddWithValue("cr_id", cr.Id);
                        command.Parameters.AddWithValue("user_id", LayoutView.LoggedUser.Id);
                        command.Parameters.AddWithValue("date", date);
                        command.ExecuteNonQuery();
                    }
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
        /// Sets cr.Status on every non-deleted request whose parent_id equals cr.Parent.Id and
        /// writes one history row per such id, in one transaction with one timestamp. A null
        /// cr.Parent throws inside try, so the call is rolled back, logged and reported as false.
        /// </summary>
        protected bool ChangeStatusForRelated(CR cr)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            DateTime date = DateTime.Now;
            try
            {
                // get related CR ids
                List<long> ids = new List<long>();
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    // The ids are collected first so the same set drives both the bulk update and
                    // the history inserts.
                    command.CommandText = "SELECT id FROM cr WHERE parent_id = @parent_id AND status_id != @status_id";
                    command.Parameters.AddWithValue("parent_id", cr.Parent.Id);
                    command.Parameters.AddWithValue("status_id", (int)CRStatus.Deleted);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ids.Add(reader.GetInt32(0));
                        }
                    }
                }

                // With no matching requests nothing is written; the empty transaction still
                // commits and the call returns true.
                if (ids.Count > 0)
                {
                    // set status
                    using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                    {
                        command.Transaction = transaction;
                        // The collected ids are joined into the statement text, for example
                        // IN(4,7,9) for three requests.
                        command.CommandText = "UPDATE cr SET status_id=@status_id, modify_date=@modify_date WHERE id IN(" + String.Join(",", ids) + ")";
                        command.Parameters.AddWithValue("status_id", (int)cr.Status);
                        command.Parameters.AddWithValue("modify_date", date);
                        command.ExecuteNonQuery();
                    }

                    // add status in history
                    foreach (long id in ids)
                    {
                        // Here a history row is written for each id whatever the new status,
                        // Deleted included, without checking whether that row already had it.
                        using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                        {
                            command.Transaction = transaction;
                            command.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                            command.Parameters.AddWithValue("status_id", (int)cr.Status);
                            command.Parameters.AddWithValue("cr_id", id);
                            command.Parameters.AddWithValue("user_id", LayoutView.LoggedUser.Id);
                            command.Parameters.AddWithValue("date", date);
                            command.ExecuteNonQuery();
                        }
                    }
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
        /// Soft delete: the request keeps its row in cr and only gets the Deleted status and a new
        /// modify_date, with no history row.
        /// </summary>
        protected bool Delete(long id)
        {
            CR cr = new CR();
            cr.Id = id;
            cr.Status = CRStatus.Deleted;

            // change status
            return this.ChangeStatus(cr);
        }
    }
}
