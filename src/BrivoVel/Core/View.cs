/*
 * Base for all views, holding the shared resource manager, the SQLite connection and one static
 * timer that archives rows of the cr table. Init must supply the connection before any view is
 * created. Every constructor enables the timer, which reloads the per-status archiving delays and
 * runs one archiving pass at once. That pass, and each later 10-second tick, selects rows that
 * stayed in a configured status past its delay and moves them to Archived in a single transaction.
 * The class also formats numbers and euro amounts with fixed separators.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Resources;
using System.Windows.Forms;

namespace BrivoVel.Core
{
    public abstract class View
    {
        protected static ResourceManager ResourceManager;
        protected static SQLiteConnection Connection;

        public uint Id { get; protected set; }
        public string Name { get; protected set; }

        /// <summary>
        /// Only the currency symbol and separators are set. Other members keep the defaults of a
        /// new NumberFormatInfo, so "F" formats also use '.'.
        /// </summary>
        private NumberFormatInfo NumberFormat = new NumberFormatInfo()
        {
            CurrencySymbol = "€",
            CurrencyGroupSeparator = ",",
            CurrencyDecimalSeparator = "."
        };

        public View()
        {
            EnableCron(true);
        }

        public static void Init(ResourceManager resourceManager, SQLiteConnection connection)
        {
            ResourceManager = resourceManager;
            Connection = connection;
        }

        protected string ToNumber(decimal value)
        {
            return ToNumber(value, 1);
        }

        /// <summary>
        /// For example, ToNumber(3.456m) gives "3.5" with the default of one digit.
        /// </summary>
        protected string ToNumber(decimal value, int decimalDigits)
        {
            return value.ToString("F" + decimalDigits, NumberFormat);
        }

        protected string ToCurrency(decimal value)
        {
            return ToCurrency(value, 2);
        }

        /// <summary>
        /// Uses the default positive pattern, which puts the symbol first, so ToCurrency(1234.5m)
        /// gives "€1,234.50".
        /// </summary>
        protected string ToCurrency(decimal value, int decimalDigits)
        {
            return value.ToString("C" + decimalDigits, NumberFormat);
        }

        protected void EnableCron(bool enabled)
        {
            // The timer is static and created only once, so every view shares it; later calls just
            // reload settings and toggle it.
            if (Cron == null)
            {
                Cron = new Timer();
                Cron.Enabled = false;
                Cron.Interval = 10000; //10 second
                Cron.Tick += Cron_Tick;
            }

            if (enabled)
            {
                // Delays are reloaded first so that the immediate pass below uses current settings
                // instead of waiting 10 seconds.
                LoadCRArchiving();
                Cron_Tick(null, null);
                Cron.Enabled = true;
            }
            else
            {
                Cron.Enabled = false;
            }
        }

        private static void Cron_Tick(object sender, EventArgs e)
        {
            // The id list is rebuilt before each pass. When no ids are selected, nothing is
            // updated and no history rows are written.
            LoadCRsForArchiving();

            if (CRIdsForArchiving.Count > 0)
            {
                Connection.Open();

                // The status update and the history rows share one transaction. A failure rolls
                // back both, so those rows stay eligible on the next tick.
                SQLiteTransaction transaction = Connection.BeginTransaction();
                DateTime now = DateTime.Now;

                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(Connection))
                    {
                        command.Transaction = transaction;
                        // The ids are joined into the IN list directly as numbers, for example
                        // 4,9,15, while the status and date go in as parameters.
                        command.CommandText = "UPDATE cr " +
                            "SET status_id=@status_id, modify_date=@modify_date " +
                            "WHERE id IN (" + String.Join(",", CRIdsForArchiving) + ")";

                        command.Parameters.AddWithValue("status_id", (int)Views.Classes.CRStatus.Archived);
                        command.Parameters.AddWithValue("modify_date", now);

                        command.ExecuteNonQuery();
                    }

                    // Writes one history row per archived id, each stamped with the same time
                    // written to modify_date.
                    foreach (long id in CRIdsForArchiving)
                    {
                        using (SQLiteCommand command = new SQLiteCommand(Connection))
                        {
                            command.Transaction = transaction;
                            command.CommandText = "INSERT INTO cr_history (status_id, cr_id, date) VALUES (@status_id, @cr_id, @date)";
                            command.Parameters.AddWithValue("status_id", (int)Views.Classes.CRStatus.Archived);
                            command.Parameters.AddWithValue("cr_id", id);
                            command.Parameters.AddWithValue("date", now);

                            command.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
                catch (Exception exception)
                {
                    transaction.Rollback();
                    LogFile.Write(exception);
                }
                finally
                {
                    Connection.Close();
                }
            }
        }

        private static Timer Cron = null;
        private static List<long> CRIdsForArchiving = new List<long>();
        /// <summary>
        /// Maps a status to its archiving delay in minutes, as read from cr_archiving. A zero or
        /// negative delay turns off archiving for that status.
        /// </summary>
        protected static Dictionary<Views.Classes.CRStatus, int> CrArchiving = new Dictionary<Views.Classes.CRStatus, int>();

        protected static bool LoadCRArchiving()
        {
            bool result = false;

            Connection.Open();

            // Cleared before reading so that a reload replaces the map. A second row for the same
            // status makes Add throw; the exception is logged and the rows read so far are kept.
            CrArchiving.Clear();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(Connection))
                {
                    command.CommandText = "SELECT status_id, time FROM cr_archiving";

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result = true;
                            CrArchiving.Add((Views.Classes.CRStatus)reader.GetInt32(0), reader.GetInt32(1));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogFile.Write(exception);
            }
            finally
            {
                Connection.Close();
            }

            return result;
        }

        private static bool LoadCRsForArchiving()
        {
            bool result = false;

            CRIdsForArchiving.Clear();

            Connection.Open();

            try
            {
                foreach (var item in CrArchiving)
                {
                    // The delay is in minutes. With 60 at 12:00 the cutoff is 11:00, so a row in
                    // that status last modified at 10:55 is selected.
                    if (item.Value > 0)
                    {
                        DateTime minimumDate = DateTime.Now.Subtract(new TimeSpan(0, item.Value, 0));

                        using (SQLiteCommand command = new SQLiteCommand(Connection))
                        {
                            command.CommandText = "SELECT id FROM cr WHERE status_id = @status_id AND modify_date <= @modify_date";
                            command.Parameters.AddWithValue("status_id", (int)item.Key);
                            command.Parameters.AddWithValue("modify_date", minimumDate);

                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    result = true;
                                    CRIdsForArchiving.Add(reader.GetInt32(0));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogFile.Write(exception);
            }
            finally
            {
                Connection.Close();
            }

            return result;
        }
    }
}
