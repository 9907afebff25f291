/*
 * Drives the request pages of the app through its browser control, signed in as each role, and
 * checks both the page text and the database rows after each step. Seed puts the users and one
 * request into the database, while AddCR and raw SQL add or change rows. SignInAs, OpenCR and Step
 * do what a user would do. Step checks the status both as the shown text and as status_id. OpenCR
 * fails a test when the view does not offer the link asked for. Exports are answered through
 * PickFolderWhenAsked, which must be called before the click that opens the folder dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using BrivoVel.Core.Views.Classes;
using BrivoVel.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivoVel.Tests
{
    public class CRWorkflowTests
    {
        /// <summary>
        /// Password of every user these tests add, and the one SignInAs always signs in with.
        /// </summary>
        private const string Password = "Secret1!";

        [Fact]
        public void RequestGoesThroughItsWorkflowAsTheViewOffersEachRole()
        {
            var app = new App().SignInAsFirstAdmin();
            // Seed inserts into cr only, so the request starts in New with no history rows; each
            // step below taken through the view adds one.
            long id = Seed(app, CRStatus.New);

            Step(app, id, "approve", CRStatus.Approved);
            SignInAs(app, "prov");
            Step(app, id, "forward", CRStatus.Forwarded);
            OpenCR(app, id, "valuation");
            app.Open("valuation", "man_days");
            // Valuing 2.5 man-days at the provider's price of 100 gives the amount checked below:
            // 2.5 × 100 = €250.00, and the request becomes priced (crStatus8).
            app.Type("man_days", "2.5");
            app.Open("save", "status");
            Assert.Equal(Resources.crStatus8, app.Text("status"));
            Assert.Equal("€250.00", app.Text("amount"));
            SignInAs(app, "admin");
            Step(app, id, "to_order", CRStatus.ToOrder);
            SignInAs(app, "prov");
            Step(app, id, "process", CRStatus.Process);
            Step(app, id, "finish", CRStatus.Finished);
            SignInAs(app, "admin");
            Step(app, id, "receive", CRStatus.Received);
            Step(app, id, "archive", CRStatus.Archived);
            // Eight steps were taken through the view (approve, forward, valuation, to_order,
            // process, finish, receive, archive), one history row each.
            Assert.Equal(8L, app.Scalar("SELECT COUNT(*) FROM cr_history WHERE cr_id = @p0", id));
        }

        [Fact]
        public void AdminSendsARequestBackForCompletionAndRejectsItWithAReason()
        {
            var app = new App().SignInAsFirstAdmin();
            long id = Seed(app, CRStatus.New);

            // Both to_complete and reject open a comment form before the status changes.
            OpenCR(app, id, "to_complete");
            app.Open("to_complete", "comment");
            Assert.Equal("Change status to " + Resources.crStatus5, app.Text("title"));
            app.Click("save");
            // Saving without a comment leaves the request where it was and shows the required
            // error.
            Assert.Equal(Resources.requiredError, app.Text("comment_error"));
            app.Type("comment", "Which reports?");
            app.Open("save", "status");
            Assert.Equal(Resources.crStatus5, app.Text("status"));
            Assert.Contains("Which reports?", app.Text("comment_data"));

            app.Open("reject", "comment");
            app.Type("comment", "Not this year.");
            app.Open("save", "status");
            Assert.Equal(Resources.crStatus4, app.Text("status"));
            Assert.Equal(4L, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", id));
            // Both comments are listed in order of id: the one sent back for completion has type
            // 3, the rejection type 2, and neither can be deleted (0).
            Assert.Equal("3,0;2,0", app.Scalar("SELECT group_concat(type_id || ',' || can_delete, ';') FROM (SELECT * FROM cr_comment WHERE cr_id = @p0 ORDER BY id)", id));
        }

        [Fact]
        public void ValuationTakesManDaysOnlyInTheirFormatAndRange()
        {
            var app = new App().SignInAsFirstAdmin();
            long id = Seed(app, CRStatus.Forwarded);
            SignInAs(app, "prov");
            OpenCR(app, id, "valuation");
            app.Open("valuation", "man_days");
            // The form shows the provider's price per man-day, 100 for the provider Seed adds.
            Assert.Equal("100", app.Text("provider_price"));

            app.Type("man_days", " ");
            app.Click("save");
            Assert.Equal(Resources.requiredError, app.Text("man_days_error"));
            app.Type("man_days", "12345");
            app.Click("save");
            // Five digits before the point exceed the format's 4 integer digits (with 2 decimals).
            Assert.Equal(string.Format(Resources.incorrectDecimalFormatError, 4, 2), app.Text("man_days_error"));
            app.Type("man_days", "0.05");
            app.Click("save");
            // 0.05 is below the lower bound 0.1 and 1000.01 below is above 1000.0; both bounds
            // give the same message.
            Assert.Equal(string.Format(Resources.rangeOfNumbersError, "0.1", "1000.0"), app.Text("man_days_error"));
            app.Type("man_days", "1000.01");
            app.Click("save");
            Assert.Equal(string.Format(Resources.rangeOfNumbersError, "0.1", "1000.0"), app.Text("man_days_error"));
            // None of the refused inputs changed the request.
            Assert.Equal((long)CRStatus.Forwarded, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", id));

            app.Type("man_days", "1000");
            app.Open("save", "status");
            // 1000 is the upper bound itself and is accepted; the row keeps the man-days, the
            // price per man-day rather than the total, and status 8.
            Assert.Equal("1000 100 8", app.Scalar("SELECT man_days || ' ' || price || ' ' || status_id FROM cr WHERE id = @p0", id));

            // A request removed from the database while its view is open: following valuation then
            // lands on the list page (data) instead of the form.
            long gone = AddCR(app, CRStatus.Forwarded, DateTime.Now);
            OpenCR(app, gone, "valuation");
            app.Scalar("DELETE FROM cr WHERE id = @p0", gone);
            app.Open("valuation", "data");
        }

        [Fact]
        public void OrderWaitsForAllRelatedRequestsToBePricedAndMovesThemTogether()
        {
            var app = new App().SignInAsFirstAdmin();
            long root = Seed(app, CRStatus.Priced);
            long clone = AddCR(app, CRStatus.Forwarded, DateTime.Now);
            // With no WHERE clause every request, the root as well, gets the root as parent, which
            // is what ties the clone to it.
            app.Scalar("UPDATE cr SET parent_id = @p0", root);

            OpenCR(app, root, "reject");
            // The clone is still Forwarded, so the root, though priced, is not offered to order.
            Assert.False(Shown(app, "to_order"));

            // Status 8 is priced, the status the valuation step sets.
            app.Scalar("UPDATE cr SET status_id = 8 WHERE id = @p0", clone);
            Step(app, root, "to_order", CRStatus.ToOrder);
            Assert.Equal((long)CRStatus.ToOrder, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", clone));
            // The clone got its own history row for status 9 (ToOrder) without being opened.
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM cr_history WHERE cr_id = @p0 AND status_id = 9", clone));
        }

        [Fact]
        public void ApprovedRequestGoesStraightToProcessForAProviderWhoProcessedItBefore()
        {
            var app = new App().SignInAsFirstAdmin();
            long id = Seed(app, CRStatus.Approved);
            // A history row of status 10 (Process) by user 3, the provider user Seed adds after
            // the admin and the employee, marks the provider as having processed this request
            // before.
            app.Scalar("INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (10, @p0, 3, @p1)", id, DateTime.Now.AddDays(-1));
            SignInAs(app, "emp");
            OpenCR(app, id, "edit");
            // The employee is offered none of these steps.
            Assert.False(Shown(app, "forward") || Shown(app, "process") || Shown(app, "approve"));

            SignInAs(app, "prov");
            OpenCR(app, id, "process");
            // For that provider the approved request skips forward and goes straight to process.
            Assert.False(Shown(app, "forward"));
            Step(app, id, "process", CRStatus.Process);
        }

        [Fact]
        public void ArchivingTimesAreSavedInRangeAndTheTimerArchivesOlderRequests()
        {
            var app = new App().SignInAsFirstAdmin();
            long draft = Seed(app, CRStatus.Draft);
            app.Open("menu_cr_archiving", "status_draw");
            // The form starts with 0 for rejected requests.
            Assert.Equal("0", app.Value("status_rejected"));

            app.Type("status_draw", "");
            app.Type("status_rejected", "61");
            // A non-number gets the same range message as a number out of range.
            app.Type("status_received", "x");
            app.Click("save");
            Assert.Equal(Resources.requiredError, app.Text("status_draw_error"));
            Assert.Equal(string.Format(Resources.rangeOfNumbersError, 0, 60), app.Text("status_rejected_error"));
            Assert.Equal(string.Format(Resources.rangeOfNumbersError, 0, 60), app.Text("status_received_error"));

            app.Type("status_draw", "0");
            app.Type("status_rejected", "5");
            app.Type("status_received", "60");
            // Saving goes back to a page with menu_logout on it.
            app.Open("save", "menu_logout");
            // Times are stored per status id: draft 1, rejected 4 and received 14.
            Assert.Equal("1:0;4:5;14:60", app.Scalar("SELECT group_concat(status_id || ':' || time, ';') FROM (SELECT * FROM cr_archiving ORDER BY status_id)"));

            // With a time of 5 for rejected requests, the one modified 6 minutes ago is due and
            // the one modified 4 minutes ago is not.
            long old = AddCR(app, CRStatus.Rejected, DateTime.Now.AddMinutes(-6));
            long recent = AddCR(app, CRStatus.Rejected, DateTime.Now.AddMinutes(-4));
            // Waits up to 12 seconds, pumping messages, for the timer to move the older request to
            // status 12.
            Assert.True(Pump.Until(() => (long)app.Scalar("SELECT status_id FROM cr WHERE id = @p0", old) == 12L, 12000), "The timer archived nothing.");
            Assert.Equal(4L, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", recent));
            // The draft, saved with a time of 0, is still a draft after the timer's pass.
            Assert.Equal(1L, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", draft));
            // The archiving history row written by the timer has no user.
            Assert.Equal(DBNull.Value, app.Scalar("SELECT user_id FROM cr_history WHERE cr_id = @p0 AND status_id = 12", old));
        }

        [Fact]
        public void AdminExportsTheListedRequestsToAJsonFileForEachProvider()
        {
            var app = new App().SignInAsFirstAdmin();
            Seed(app, CRStatus.Approved);
            AddCR(app, CRStatus.New, DateTime.Now);
            // Providers get ids in insertion order: the one Seed adds is 1, then 2 and 3 here, and
            // 3 is added with status 2.
            app.Scalar("INSERT INTO provider (status_id, name, price) VALUES (1, 'Beta Ltd', 50)");
            app.Scalar("INSERT INTO provider (status_id, name, price) VALUES (2, 'Gone', 70)");
            app.Scalar("UPDATE cr SET provider_id = 3 WHERE id = @p0", AddCR(app, CRStatus.Approved, DateTime.Now));
            long ordered = AddCR(app, CRStatus.ToOrder, DateTime.Now);
            // The ordered request is priced for provider 2: 2 man-days at 50 gives €100.00 in the
            // export, and its risk text holds a backslash and a tab that must come back unchanged
            // as RelatedProductionErrors.
            app.Scalar("UPDATE cr SET provider_id = 2, man_days = 2, price = 50, risk = @p1 WHERE id = @p0", ordered, "C:\\temp\tnew");
            app.Open("menu_crs", "data");
            // item_1 is the first request in the list.
            Assert.True(app.Has("item_1"));
            app.Open("export_json", "statuses");

            // An empty selected value clears each option, so both lists report that nothing is
            // selected.
            SelectAll(app, "statuses", "");
            SelectAll(app, "providers", "");
            app.Click("export");
            Assert.Equal(Resources.noSelectionMultipleError, app.Text("statuses_error"));
            Assert.Equal(Resources.noSelectionMultipleError, app.Text("providers_error"));

            SelectAll(app, "statuses", "selected");
            SelectAll(app, "providers", "selected");
            // Called before the click so that its timer is already running when the modal dialog
            // opens.
            string folder = PickFolderWhenAsked();
            try
            {
                app.Open("export", "data");
                // There is one file per provider, named after it with the space turned into an
                // underscore; of the first provider's two requests only the approved one is in its
                // file.
                var acme = JArray.Parse(File.ReadAllText(Directory.GetFiles(folder, "*_Acme.json").Single()));
                var beta = JArray.Parse(File.ReadAllText(Directory.GetFiles(folder, "*_Beta_Ltd.json").Single()));
                Assert.Equal("Faster reports", (string)acme.Single()["Name"]);
                Assert.Equal(Resources.crStatus3, (string)acme.Single()["Status"]);
                Assert.Equal("Beta Ltd", (string)beta.Single()["Provider"]);
                Assert.Equal("€100.00", (string)beta.Single()["Amount"]);
                // AddUser sets each user's first name to the username, so the employee shows as
                // emp.
                Assert.Equal("emp", (string)beta.Single()["Employee"]["FirstName"]);
                Assert.Equal("C:\\temp\tnew", (string)beta.Single()["RelatedProductionErrors"]);

                app.Open("export_json", "statuses");
                // Unselects the first status option; with it off, the first provider's file comes
                // out as an empty array.
                app["statuses"].Children[0].SetAttribute("selected", "");
                // A new folder is picked so that the glob finds only the second export's file.
                Directory.Delete(folder, true);
                folder = PickFolderWhenAsked();
                app.Open("export", "data");
                Assert.Empty(JArray.Parse(File.ReadAllText(Directory.GetFiles(folder, "*_Acme.json").Single())));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ProviderExportsItsListedRequestsToAnXmlFile()
        {
            var app = new App().SignInAsFirstAdmin();
            Seed(app, CRStatus.ToOrder);
            app.Scalar("INSERT INTO provider (status_id, name, price) VALUES (1, 'Beta Ltd', 50)");
            long other = AddCR(app, CRStatus.Approved, DateTime.Now);
            app.Scalar("UPDATE cr SET provider_id = 2 WHERE id = @p0", other);
            SignInAs(app, "prov");
            app.Open("menu_crs", "data");
            app.Open("export_xml", "statuses");
            // A provider is not offered the provider filter.
            Assert.False(Shown(app, "providers_row"));

            string folder = PickFolderWhenAsked();
            try
            {
                app.Open("export", "data");
                // The provider's export holds only its own request, the one Seed adds in ToOrder
                // (crStatus9), and leaves out the provider element.
                var crs = XDocument.Load(Directory.GetFiles(folder, "*.xml").Single()).Root.Elements("CR").ToList();
                Assert.Equal("CR/1", crs.Single().Element("Number").Value);
                Assert.Equal(Resources.crStatus9, crs.Single().Element("Status").Value);
                Assert.Null(crs.Single().Element("Provider"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Sets one value on the selected attribute of every option of a list; the tests pass an
        /// empty value to clear the selection.
        /// </summary>
        private static void SelectAll(App app, string id, string selected)
        {
            foreach (HtmlElement option in app[id].Children)
                option.SetAttribute("selected", selected);
        }

        // The export asks for its folder with a modal FolderBrowserDialog. A timer on the test's
        // thread, which the dialog's loop pumps, answers it as a user would: it picks a new folder
        // in the dialog's tree and clicks OK. Mono's tree reaches folders under the home folder.
        private static string PickFolderWhenAsked()
        {
            // A new folder under the home folder for each call, so each export's file is the only
            // one in it.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "brivovel-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The dialog is found by its window title; until it opens, each tick does nothing.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Browse For Folder");
                if (dialog == null)
                    return;
                // Disposed on the first match so that the dialog is answered only once.
                timer.Dispose();
                TreeView tree = dialog.Controls.OfType<TreeView>().Single();
                // SelectedPath is set by reflection on the tree's own runtime type.
                tree.GetType().GetProperty("SelectedPath").SetValue(tree, folder);
                dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            };
            timer.Start();
            // Returns at once; the folder is picked later, once the dialog opens.
            return folder;
        }

        // Puts a unit, the provider "Acme" (100 a man-day), the employee "emp" and the provider
        // user "prov" into the database with one request of the employee in the given status.
        private static long Seed(App app, CRStatus status)
        {
            // Ids follow insertion order: unit 1 and provider 1 here, then the users after the
            // first admin, with emp as 2 and prov as 3. AddCR's employee_id 2 and provider_id 1
            // depend on this.
            app.Scalar("INSERT INTO unit (status_id, name) VALUES (1, 'Sales')");
            app.Scalar("INSERT INTO provider (status_id, name, price) VALUES (1, 'Acme', 100)");
            AddUser(app, "emp", UserRole.Employee, null);
            AddUser(app, "prov", UserRole.Provider, 1L);
            return AddCR(app, status, DateTime.Now);
        }

        private static void AddUser(App app, string username, UserRole role, long? providerId)
        {
            // The salt is fixed per username and the stored password is the hash of Password with
            // it, so SignIn with Password matches.
            var user = new User { Salt = "salt" + username };
            app.Scalar("INSERT INTO user (status_id, role_id, unit_id, provider_id, username, password, salt, first_name, last_name, phone_number, email) VALUES (1, @p0, 1, @p1, @p2, @p3, @p4, @p2, 'Test', '123456789', @p2 || '@example.com')",
                (int)role, (object)providerId ?? DBNull.Value, username, user.GetHashedPassword(Password), user.Salt);
        }

        private static long AddCR(App app, CRStatus status, DateTime modified)
        {
            // Both dates take the given time, and the new row's id comes back through SQLite's
            // last_insert_rowid as a long.
            return (long)app.Scalar("INSERT INTO cr (status_id, employee_id, provider_id, create_date, modify_date, number, name, description, reason, financial_sources, risk) VALUES (@p0, 2, 1, @p1, @p1, 'CR/1', 'Faster reports', 'Cache the reports', 'Saves time', 'IT budget', 'None'); SELECT last_insert_rowid();",
                (int)status, modified);
        }

        private static void SignInAs(App app, string username)
        {
            // Signs out first and waits for the login page before signing in.
            app.Open("menu_logout", "login");
            app.SignIn(username, Password);
        }

        private static void OpenCR(App app, long id, string link)
        {
            app.Open("menu_crs", "data");
            // Opens the request from the list and waits for the view's status field.
            app.Open("view_" + id, "status");
            Assert.True(Shown(app, link), "'" + link + "' is not offered.");
        }

        // Opens the request from the list, takes the step the view offers and checks the status.
        private static void Step(App app, long id, string link, CRStatus expected)
        {
            OpenCR(app, id, link);
            app.Open(link, "status");
            // The status text is looked up as crStatus plus the status number, e.g. ToOrder (9)
            // gives crStatus9.
            Assert.Equal(Resources.ResourceManager.GetString("crStatus" + (int)expected), app.Text("status"));
            Assert.Equal((long)expected, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", id));
        }

        /// <summary>
        /// An element counts as shown unless its inline style mentions display at all; an element
        /// with no style is shown.
        /// </summary>
        private static bool Shown(App app, string id) => !(app[id].Style ?? string.Empty).Contains("display");
    }
}
