/*
 * Checks the first pages a user meets: the first-run form that creates the admin, sign-in and its
 * refusals, the profile and its edit, the dashboard counts per role, and the reset of data and F5
 * rebuild. Each test starts its own App, checks the page text and reads the database through raw
 * SQL.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using BrivoVel.Core.Views.Classes;
using BrivoVel.Properties;
using Xunit;

namespace BrivoVel.Tests
{
    public class FirstPagesTests
    {
        [Fact]
        public void FirstRunCreatesAnAdminOnlyFromValidFieldsThenOpensTheLogin()
        {
            var app = new App();

            app.Click("save");
            // An empty form fails on both required fields.
            Assert.Equal(Resources.requiredError, app.Text("username_error"));
            Assert.Equal(Resources.requiredError, app.Text("password_error"));

            app.Type("username", "admin");
            app.Type("password", "secret");
            app.Click("save");
            // The password "secret" fails the password rule and gets its own message.
            Assert.Equal(Resources.passwordIncorrectError, app.Text("password_error"));

            app.Type("password", "Secret1!");
            app.Type("confirm_password", "Secret2!");
            app.Click("save");
            Assert.Equal(Resources.differentRepeatedPasswordError, app.Text("confirm_password_error"));
            // No user is written while any field fails.
            Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM user"));

            app.Type("confirm_password", "Secret1!");
            app.Open("save", "login");
            // After saving, the login page opens with the new admin's username filled in.
            Assert.Equal("admin", app.Value("username"));
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM user WHERE role_id = 1"));
        }

        [Fact]
        public void SignInRefusesWrongPasswordsAndBlockedUsersAndSignsOut()
        {
            var app = new App();
            app.SignInAsFirstAdmin();
            app.Open("menu_logout", "login");

            app.Type("username", "admin");
            app.Type("password", "Wrong1!");
            app.Click("login");
            // A wrong password and an unknown username get the same message, and nobody is signed
            // in.
            Assert.Equal(Resources.loginError, app.Text("form_error"));
            app.Type("username", "nobody");
            app.Type("password", "Secret1!");
            app.Click("login");
            Assert.Equal(Resources.loginError, app.Text("form_error"));
            Assert.False(app.Has("menu_logout"));

            // Blocks every user, the admin included; the right password then gets the blocked
            // message.
            app.Scalar("UPDATE user SET status_id = 2");
            app.Type("username", "admin");
            app.Type("password", "Secret1!");
            app.Click("login");
            Assert.Equal(Resources.userBlockedError, app.Text("form_error"));
            Assert.False(app.Has("menu_logout"));
        }

        [Fact]
        public void ProfileShowsTheUserAndItsEditKeepsTheNewPassword()
        {
            var app = new App().SignInAsFirstAdmin();
            app.Open("menu_profile", "edit");
            // The profile page shows the values the first admin was created with.
            Assert.Equal("admin", app.Text("username"));
            Assert.Equal("First", app.Text("first_name"));

            app.Open("edit", "save");
            Assert.Equal("Admin", app.Value("last_name"));
            app.Type("first_name", "");
            app.Type("email", "not an address");
            app.Click("save");
            Assert.Equal(Resources.requiredError, app.Text("first_name_error"));
            Assert.Equal(Resources.emailError, app.Text("email_error"));

            app.Type("first_name", "Ann");
            app.Type("email", "ann@example.com");
            app.Type("phone_number", "123456789");
            app.Type("password", "Other2?");
            app.Type("confirm_password", "Other2?");
            // Saving returns to the profile page, which shows the new name.
            app.Open("save", "edit");
            Assert.Equal("Ann", app.Text("first_name"));

            app.Open("menu_logout", "login");
            // Signing in with the new password shows it was kept.
            app.SignIn("admin", "Other2?");
        }

        [Fact]
        public void DashboardCountsTheRequestsEachRoleSees()
        {
            var app = new App();
            app.Scalar("INSERT INTO unit (status_id, name) VALUES (1, 'IT')");
            app.Scalar("INSERT INTO provider (status_id, name, price) VALUES (1, 'Acme', 100)");
            // Inserted before the admin, so the employee gets user id 1 and owns the requests
            // below, whose employee_id is 1.
            AddUser(app, UserRole.Employee, "employee", "unit_id", 1);
            AddUser(app, UserRole.Provider, "provider", "provider_id", 1);
            // Eight requests, two of them in process; the archived one is not counted, so the
            // totals below are 7.
            foreach (var status in new[] { CRStatus.Draft, CRStatus.New, CRStatus.Approved, CRStatus.Process, CRStatus.Process, CRStatus.Finished, CRStatus.Received, CRStatus.Archived })
                app.Scalar("INSERT INTO cr (status_id, employee_id, provider_id, create_date, modify_date, number, name, description, reason, financial_sources, risk) " +
                    "VALUES (@p0, 1, 1, @p1, @p1, 'N', 'CR', '', '', '', '')", (int)status, DateTime.Now);

            app.SignInAsFirstAdmin();
            Assert.Equal("7", app.Text("crs_count"));
            Assert.Equal(new[] { "1", "1", "1", "2", "1", "1" }, new[] { app.Text("cr_draft"), app.Text("cr_new"), app.Text("cr_approved"), app.Text("cr_process"), app.Text("cr_finished"), app.Text("cr_received") });
            // Three users: the employee, the provider and the admin.
            Assert.Equal("3", app.Text("users_count"));
            Assert.Equal("1", app.Text("role_provider"));

            app.Open("menu_logout", "login");
            app.SignIn("employee", "Secret1!");
            Assert.Equal("7", app.Text("crs_count"));
            Assert.Equal("2", app.Text("cr_process"));
            Assert.DoesNotContain("none", app["cr_received_row"].Style ?? "");
            // The employee sees the received row but not the users row.
            Assert.Contains("none", app["users_row"].Style);

            app.Open("menu_logout", "login");
            app.SignIn("provider", "Secret1!");
            // The provider counts 3: the approved request and the two in process.
            Assert.Equal("3", app.Text("crs_count"));
            Assert.Equal("2", app.Text("cr_process"));
            Assert.Equal("1", app.Text("cr_approved"));
        }

        [Fact]
        public void ResetDataMakesTheDatabaseAnewAndF5RebuildsThePage()
        {
            var app = new App().SignInAsFirstAdmin();
            app.Open("menu_profile", "edit");
            // Changes only the page, not the database, so a rebuild must bring back the stored
            // username.
            app["username"].InnerText = "changed";
            // F5 reaches the browser control through its protected OnPreviewKeyDown, invoked by
            // reflection.
            app.Load(() => typeof(Control).GetMethod("OnPreviewKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(app.Browser, new object[] { new PreviewKeyDownEventArgs(Keys.F5) }), "edit");
            Assert.Equal("admin", app.Text("username"));

            // After a reset the first-run form is back and the user table is empty, so a new first
            // admin can be created.
            app.Load(app.Manager.ResetData, "confirm_password");
            Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM user"));
            app.SignInAsFirstAdmin("second", "Secret2!");
        }

        private static void AddUser(App app, UserRole role, string username, string column, long id)
        {
            // SetPassword fills Password and Salt; column picks unit_id for the employee and
            // provider_id for the provider.
            var user = new User();
            user.SetPassword("Secret1!");
            app.Scalar("INSERT INTO user (status_id, role_id, " + column + ", username, password, salt, first_name, last_name, phone_number, email) " +
                "VALUES (1, @p0, @p1, @p2, @p3, @p4, 'F', 'L', '', '')", (int)role, id, username, user.Password, user.Salt);
        }
    }
}
