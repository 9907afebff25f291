/*
 * Builds the start page from counts for the logged-in user's role: a request total and per-status
 * counts. Admins also get provider, unit and user totals plus a per-role user breakdown. Init runs
 * the count queries, writes the results into page elements, shows the rows meant for the role and
 * hooks the navigation links. Release unhooks those links under the same role test. Each query
 * method opens the shared View.Connection, logs and swallows any exception, closes the connection
 * in finally and falls back to zero. The two status lists built in the constructor are spliced
 * into the employee and provider queries.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Forms;
using BrivoVel.Custom;

namespace BrivoVel.Core.Views
{
    public class DashboardView : LayoutMainView
    {
        private HtmlElement CRsLink;

        private HtmlElement ProvidersLink;

        private HtmlElement UnitsLink;

        private HtmlElement UsersLink;

        /// <summary>
        /// Comma-separated status ids left out of an employee's counts, spliced after NOT IN.
        /// </summary>
        private string EmployeeCRNoStatuses;

        /// <summary>
        /// Comma-separated status ids that a provider's counts are limited to, spliced after IN.
        /// </summary>
        private string ProviderCRStatuses;

        public DashboardView() : base()
        {
            Id = 6;
            Name = DashboardName;
            // Status ids are joined into SQL lists once. They come from enum values, not user
            // input, so they are concatenated into the queries. Employees see everything except
            // archived requests.
            EmployeeCRNoStatuses = ((int)Classes.CRStatus.Archived) + ", " + ((int)Classes.CRStatus.Archived);
            // Providers see only approved, to order, forwarded, in process and priced requests.
            ProviderCRStatuses = ((int)Classes.CRStatus.Approved) + ", " + ((int)Classes.CRStatus.ToOrder) + ", "
                + ((int)Classes.CRStatus.Forwarded) + ", " + ((int)Classes.CRStatus.Process) + ", "
                + ((int)Classes.CRStatus.Priced);
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent());
        }

        public override void Init()
        {
            base.Init();
            CRsLink = HTMLView.Document.GetElementById("crs");
            CRsLink.Click += CRs_Click;

            // CountCRs returns 0 on any error, so a failed query shows as zero, not as a message.
            HTMLView.Document.GetElementById("crs_count").InnerText = CountCRs().ToString();

            // Keys come from GetStatusIdsByUser for this user. The dictionary indexer throws on a
            // missing key, so each status id read here must be in that list for every role that
            // reaches the line.
            Dictionary<int, int> statusCounts = GetCRStatusesStatistics();
            HTMLView.Document.GetElementById("cr_approved").InnerText = statusCounts[(int)Classes.CRStatus.Approved].ToString();
            HTMLView.Document.GetElementById("cr_forwarded").InnerText = statusCounts[(int)Classes.CRStatus.Forwarded].ToString();
            HTMLView.Document.GetElementById("cr_priced").InnerText = statusCounts[(int)Classes.CRStatus.Priced].ToString();
            HTMLView.Document.GetElementById("cr_to_order").InnerText = statusCounts[(int)Classes.CRStatus.ToOrder].ToString();
            HTMLView.Document.GetElementById("cr_process").InnerText = statusCounts[(int)Classes.CRStatus.Process].ToString();

            // Only employees and admins get the draft, new, rejected and late-stage counts; their
            // rows are shown only in this branch.
            if (LayoutView.LoggedUser.Role == Classes.UserRole.Employee
                || LayoutView.LoggedUser.Role == Classes.UserRole.Admin
            )
            {
                HTMLView.Document.GetElementById("cr_draft").InnerText = statusCounts[(int)Classes.CRStatus.Draft].ToString();
                HTMLView.Document.GetElementById("cr_new").InnerText = statusCounts[(int)Classes.CRStatus.New].ToString();
                HTMLView.Document.GetElementById("cr_rejected").InnerText = statusCounts[(int)Classes.CRStatus.Rejected].ToString();
                HTMLView.Document.GetElementById("cr_to_complete").InnerText = statusCounts[(int)Classes.CRStatus.ToComplete].ToString();
                HTMLView.Document.GetElementById("cr_completed").InnerText = statusCounts[(int)Classes.CRStatus.Completed].ToString();
                HTMLView.Document.GetElementById("cr_finished").InnerText = statusCounts[(int)Classes.CRStatus.Finished].ToString();
                HTMLView.Document.GetElementById("cr_received").InnerText = statusCounts[(int)Classes.CRStatus.Received].ToString();
                HTMLView.Document.GetElementById("cr_draft_row").Show();
                HTMLView.Document.GetElementById("cr_new_row").Show();
                HTMLView.Document.GetElementById("cr_rejected_row").Show();
                HTMLView.Document.GetElementById("cr_to_complete_row").Show();
                HTMLView.Document.GetElementById("cr_completed_row").Show();
                HTMLView.Document.GetElementById("cr_finished_row").Show();
                HTMLView.Document.GetElementById("cr_received_row").Show();
                // Admins additionally get the provider, unit and user links and totals; these
                // links are hooked only here, which Release mirrors.
                if (LayoutView.LoggedUser.Role == Classes.UserRole.Admin)
                {
                    ProvidersLink = HTMLView.Document.GetElementById("providers");
                    ProvidersLink.Click += Providers_Click;
                    UnitsLink = HTMLView.Document.GetElementById("units");
                    UnitsLink.Click += Units_Click;
                    UsersLink = HTMLView.Document.GetElementById("users");
                    UsersLink.Click += Users_Click;

                    HTMLView.Document.GetElementById("providers_count").InnerText = CountProviders().ToString();
                    HTMLView.Document.GetElementById("units_count").InnerText = CountUnits().ToString();
                    HTMLView.Document.GetElementById("users_count").InnerText = CountUsers().ToString();

                    // All three roles are seeded with 0, so these lookups cannot miss even when a
                    // role has no users.
                    Dictionary<int, int> roleCounts = GetUserRolesStatistics();
                    HTMLView.Document.GetElementById("role_admin").InnerText = roleCounts[(int)Classes.UserRole.Admin].ToString();
                    HTMLView.Document.GetElementById("role_employe").InnerText = roleCounts[(int)Classes.UserRole.Employee].ToString();
                    HTMLView.Document.GetElementById("role_provider").InnerText = roleCounts[(int)Classes.UserRole.Provider].ToString();

                    HTMLView.Document.GetElementById("providers_row").Show();
                    HTMLView.Document.GetElementById("units_row").Show();
                    HTMLView.Document.GetElementById("users_row").Show();
                    HTMLView.Document.GetElementById("users_title_row").Show();
                    HTMLView.Document.GetElementById("users_details_row").Show();

                    // Archived is the status hidden from employees, so its count is shown only to
                    // admins.
                    HTMLView.Document.GetElementById("cr_archive").InnerText = statusCounts[(int)Classes.CRStatus.Archived].ToString();
                    HTMLView.Document.GetElementById("cr_archive_row").Show();
                }
            }
        }

        public override void Release()
        {
            base.Release();
            CRsLink.Click -= CRs_Click;
            // Only admins had these three links hooked in Init, so the same role test picks what
            // to unhook; this assumes the role has not changed since Init.
            if (LayoutView.LoggedUser.Role == Classes.UserRole.Admin)
            {
                ProvidersLink.Click -= Providers_Click;
                UnitsLink.Click -= Units_Click;
                UsersLink.Click -= Users_Click;
            }
        }

        private void CRs_Click(object sender, HtmlElementEventArgs e)
        {
            // Setting ReturnValue to false stops the link's own navigation; the same is done in
            // each click handler below.
            e.ReturnValue = false;
            OnChangeView(CRListName);
        }

        private void Providers_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(ProviderListName);
        }

        private void Units_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(UnitListName);
        }

        private void Users_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(UserListName);
        }

        /// <summary>
        /// Counts requests visible to the current role: an employee's own requests, a provider's
        /// requests in the provider statuses, or all non-archived requests for everyone else.
        /// Returns 0 on any error.
        /// </summary>
        private int CountCRs()
        {
            int result = 0;

            View.Connection.Open();

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    if (LayoutView.LoggedUser.Role == Classes.UserRole.Employee)
                    {
                        cmd.CommandText = "" +
                        "SELECT COUNT(*) FROM cr WHERE employee_id=@employee_id AND status_id NOT IN(" + EmployeeCRNoStatuses + ")";
                        cmd.Parameters.AddWithValue("employee_id", LayoutView.LoggedUser.Id);
                    }
                    else if (LayoutView.LoggedUser.Role == Classes.UserRole.Provider)
                    {
                        cmd.CommandText = "" +
                        "SELECT COUNT(*) FROM cr WHERE provider_id=@provider_id AND status_id IN(" + ProviderCRStatuses + ")";
                        // The provider branch reads LoggedUser.Provider.Id, so a provider user
                        // must have Provider set.
                        cmd.Parameters.AddWithValue("provider_id", LayoutView.LoggedUser.Provider.Id);
                    }
                    else
                    {
                        cmd.CommandText = "" +
                        "SELECT COUNT(*) FROM cr WHERE status_id!=@status_id";
                        cmd.Parameters.AddWithValue("status_id", (int)Classes.CRStatus.Archived);
                    }

                    // COUNT(*) comes back boxed; parsing its text yields an int regardless of the
                    // boxed numeric type.
                    object objCount = cmd.ExecuteScalar();
                    if (objCount != null)
                    {
                        result = int.Parse(objCount.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write(ex);
            }
            finally
            {
                View.Connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Counts requests per status under the same role scopes as CountCRs. Every status id for
        /// the user starts at 0 so statuses without rows still display. Query rows overwrite those
        /// entries through the indexer, which also adds any id that was not seeded. Example: rows
        /// (3, 5) and (7, 2) set result[3] to 5 and result[7] to 2, and every other key stays 0.
        /// </summary>
        private Dictionary<int, int> GetCRStatusesStatistics()
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            foreach (int key in Classes.CR.GetStatusIdsByUser(LayoutView.LoggedUser))
            {
                result.Add(key, 0);
            }

            View.Connection.Open();

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    if (LayoutView.LoggedUser.Role == Classes.UserRole.Employee)
                    {
                        cmd.CommandText = "" +
                        "SELECT status_id, COUNT(*) FROM cr " +
                        "WHERE employee_id=@employee_id " +
                        "AND status_id NOT IN(" + EmployeeCRNoStatuses + ") " +
                        "GROUP BY status_id";
                        cmd.Parameters.AddWithValue("employee_id", LayoutView.LoggedUser.Id);
                    }
                    else if (LayoutView.LoggedUser.Role == Classes.UserRole.Provider)
                    {
                        cmd.CommandText = "" +
                        "SELECT status_id, COUNT(*) FROM cr " +
                        "WHERE provider_id=@provider_id " +
                        "AND status_id IN(" + ProviderCRStatuses + ") " +
                        "GROUP BY status_id";
                        cmd.Parameters.AddWithValue("provider_id", LayoutView.LoggedUser.Provider.Id);
                    }
                    else
                    {
                        cmd.CommandText = "" +
                        "SELECT status_id, COUNT(*) FROM cr WHERE status_id!=@status_id GROUP BY status_id";
                        cmd.Parameters.AddWithValue("status_id", (int)Classes.CRStatus.Archived);
                    }

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Statuses missing from the result set keep their seeded 0.
                            result[reader.GetInt32(0)] = reader.GetInt32(1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write(ex);
            }
            finally
            {
                View.Connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Counts providers whose status is not Deleted; returns 0 on any error.
        /// </summary>
        private int CountProviders()
        {
            int result = 0;

            View.Connection.Open();

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.CommandText = "" +
                    "SELECT COUNT(*) FROM provider WHERE status_id != @status_id";
                    cmd.Parameters.AddWithValue("status_id", (int)Classes.ProviderStatus.Deleted);

                    object objCount = cmd.ExecuteScalar();
                    if (objCount != null)
                    {
                        result = int.Parse(objCount.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write(ex);
            }
            finally
            {
                View.Connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Counts units whose status is not Deleted; returns 0 on any error.
        /// </summary>
        private int CountUnits()
        {
            int result = 0;

            View.Connection.Open();

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.CommandText = "" +
                    "SELECT COUNT(*) FROM unit WHERE status_id != @status_id";
                    cmd.Parameters.AddWithValue("status_id", (int)Classes.UnitStatus.Deleted);

                    object objCount = cmd.ExecuteScalar();
                    if (objCount != null)
                    {
                        result = int.Parse(objCount.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write(ex);
            }
            finally
            {
                View.Connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Counts users whose status is not Deleted, across all roles; returns 0 on any error.
        /// </summary>
        private int CountUsers()
        {
            int result = 0;

            View.Connection.Open();

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.CommandText = "" +
                    "SELECT COUNT(*) FROM user WHERE status_id != @status_id";
                    cmd.Parameters.AddWithValue("status_id", (int)Classes.UserStatus.Deleted);

                    object objCount = cmd.ExecuteScalar();
                    if (objCount != null)
                    {
                        result = int.Parse(objCount.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write(ex);
            }
            finally
            {
                View.Connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Counts non-deleted users per role, starting from 0 for admin, employee and provider so
        /// Init can index each of them.
        /// </summary>
        private Dictionary<int, int> GetUserRolesStatistics()
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            result.Add((int)Classes.UserRole.Admin, 0);
            result.Add((int)Classes.UserRole.Employee, 0);
            result.Add((int)Classes.UserRole.Provider, 0);

            View.Connection.Open();

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.CommandText = "" +
                    "SELECT role_id, COUNT(*) FROM user WHERE status_id!=@status_id GROUP BY role_id";
                    cmd.Parameters.AddWithValue("status_id", (int)Classes.UserStatus.Deleted);

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A role_id outside the three seeded ones gets its own entry instead
                            // of raising an error.
                            result[reader.GetInt32(0)] = reader.GetInt32(1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write(ex);
            }
            finally
            {
                View.Connection.Close();
            }

            return result;
        }
    }
}
