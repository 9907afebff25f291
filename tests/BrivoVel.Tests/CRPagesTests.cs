/*
 * Runs the change-request pages end to end through App. Each test builds a new database with Start
 * and adds rows by SQL through Insert and the Add helpers. It then signs in as one role, types and
 * clicks on the pages, and checks both the page text and the database rows. Ids are fixed
 * constants because Start inserts in a known order into an empty database. Choose, Filter,
 * Options, Selected and Shown read and set select lists and list rows by element id.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BrivoVel.Core.Views.Classes;
using BrivoVel.Properties;
using Xunit;

namespace BrivoVel.Tests
{
    public class CRPagesTests
    {
        [Fact]
        public void EmployeeAddsADraftAndASentRequestOnlyFromValidFields()
        {
            var app = Start();
            app.SignIn("emp", "Secret1!");
            app.Open("menu_crs", "filter");
            app.Open("new", "save");
            // The new form takes the user name and unit from the signed-in employee, not from
            // input.
            Assert.Equal("Emma Tester", app.Text("user_name"));
            Assert.Equal("Sales", app.Text("unit"));

            // Click, not Open: a rejected save stays on the same page, so there is no page load to
            // wait for. All five text fields report requiredError and the provider list reports
            // noSelectionError.
            app.Click("save");
            foreach (var id in new[] { "number", "name", "description", "reason", "financial_sources" })
                Assert.Equal(Resources.requiredError, app.Text(id + "_error"));
            Assert.Equal(Resources.noSelectionError, app.Text("provider_error"));

            Fill(app, "CR-1", "Acme");
            // "CR-12345678" has 11 characters, one past the limit of 10 that the error message is
            // formatted with.
            app.Type("number", "CR-12345678");
            app.Click("save");
            Assert.Equal(string.Format(Resources.tooLongTextError, 10), app.Text("number_error"));
            // A rejected save writes nothing, so the table is still empty.
            Assert.Equal(0L, app.Scalar("SELECT COUNT(*) FROM cr"));

            app.Type("number", "CR-1");
            app.Open("save", "filter");
            // Saved without "end" checked, the request gets status id 1 and keeps the chosen
            // provider.
            Assert.Equal("1 Acme", app.Scalar("SELECT cr.status_id || ' ' || p.name FROM cr JOIN provider p ON p.id = cr.provider_id WHERE number = 'CR-1'"));

            app.Open("new", "save");
            // "cr-1" differs from the stored "CR-1" only in case, and is still reported as an
            // existing number.
            Fill(app, "cr-1", "Bolt");
            app.Click("save");
            Assert.Equal(Resources.numberExistsError, app.Text("number_error"));
            app.Type("number", "CR-2");
            // Checking "end" sends the request instead of keeping a draft. Both the row and its
            // history entry then carry CRStatus.New.
            app["end"].SetAttribute("checked", "checked");
            app.Open("save", "filter");
            Assert.Equal((long)CRStatus.New, app.Scalar("SELECT status_id FROM cr WHERE number = 'CR-2'"));
            Assert.Equal((long)CRStatus.New, app.Scalar("SELECT h.status_id FROM cr_history h JOIN cr ON cr.id = h.cr_id WHERE cr.number = 'CR-2'"));
            Assert.Contains("CR-2", app.Text("data"));
        }

        [Fact]
        public void AdminClonesARequestOnlyForProvidersWithoutAnActiveCopy()
        {
            var app = Start();
            long first = AddCR(app, "CR-1", CRStatus.New, Acme);
            app.SignIn("admin", "Secret1!");
            app.Open("menu_crs", "filter");

            // The clone form copies the original's name and shows its employee. Acme, the
            // original's own provider, is left out of the provider choices.
            app.Open("clone_" + first, "save");
            Assert.Equal("Faster login", app.Value("name"));
            Assert.Equal("Emma Tester", app.Text("user_name"));
            Assert.Equal(new[] { "Select a provider", "Bolt", "Core" }, Options(app, "provider"));
            app.Type("number", "CR-1B");
            Choose(app, "provider", "Bolt");
            app.Open("save", "filter");
            // The copy points to the original. The second check shows that the original's
            // parent_id is set to its own id as well.
            Assert.Equal(first, app.Scalar("SELECT parent_id FROM cr WHERE number = 'CR-1B'"));
            Assert.Equal(first, app.Scalar("SELECT parent_id FROM cr WHERE id = @p0", first));
            // The copy keeps the original's employee, not the admin who cloned it.
            Assert.Equal(Employee, app.Scalar("SELECT employee_id FROM cr WHERE number = 'CR-1B'"));

            app.Open("clone_" + first, "save");
            // Bolt now has the active copy CR-1B, so only Core is offered.
            Assert.Equal(new[] { "Select a provider", "Core" }, Options(app, "provider"));
            // Setting the copy's status id to 4 makes Bolt available again, as the next clone
            // shows.
            app.Scalar("UPDATE cr SET status_id = 4 WHERE number = 'CR-1B'");
            app.Open("cancel", "filter");
            app.Open("clone_" + first, "save");
            Assert.Equal(new[] { "Select a provider", "Bolt", "Core" }, Options(app, "provider"));
            app.Open("cancel", "filter");
            // Once the original's provider has status id 2, the clone link no longer opens the
            // form. The list page loads again instead.
            app.Scalar("UPDATE provider SET status_id = 2 WHERE id = @p0", Acme);
            app.Open("clone_" + first, "filter");
        }

        [Fact]
        public void AdminFiltersTheListOpensARequestAndDeletesOneAfterYes()
        {
            var app = Start();
            // Eva is put in unit id 1, the Sales unit made by Start, so only the employee filter
            // tells her requests apart.
            long eva = AddUser(app, UserRole.Employee, "eva", "Eva", 1L, DBNull.Value);
            long login = AddCR(app, "CR-1", CRStatus.New, Acme);
            long export = AddCR(app, "CR-2", CRStatus.Approved, Bolt, "Export");
            long draft = AddCR(app, "CR-3", CRStatus.Draft, Bolt, "Reports");
            long other = AddCR(app, "CR-4", CRStatus.Approved, Core, "Printing", eva);
            app.SignIn("admin", "Secret1!");
            app.Open("menu_crs", "filter");
            // The admin sees every request, including the draft and another employee's.
            Assert.Equal(new[] { login, export, draft, other }, Shown(app, login, export, draft, other));

            Filter(app, "filter_status", Resources.crStatus3);
            // The crStatus3 label matches the two Approved requests.
            Assert.Equal(new[] { export, other }, Shown(app, login, export, draft, other));
            Filter(app, "filter_provider", "Bolt");
            // Filters combine: status and provider together leave only CR-2.
            Assert.Equal(new[] { export }, Shown(app, login, export, draft, other));
            app.Click("clear");
            // Clear resets the earlier filters before the employee filter is applied.
            Filter(app, "filter_employee", "Eva Tester");
            Assert.Equal(new[] { other }, Shown(app, login, export, draft, other));
            app.Click("clear");
            app.Type("filter_phrase", "LOGIN");
            // Type only sets the value, so keyup is raised to make the list filter. The upper-case
            // phrase still matches "Faster login".
            app["filter_phrase"].RaiseEvent("onkeyup");
            Assert.Equal(new[] { login }, Shown(app, login, export, draft, other));

            app.Open("view_" + login, "history_data");
            Assert.Equal("CR-1", app.Text("number"));
            app.Open("back", "filter");

            app.Click("delete_" + draft);
            // Clicking delete only asks for confirmation; the status is unchanged until "yes" is
            // clicked.
            Assert.Equal((long)CRStatus.Draft, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", draft));
            app.Click("yes");
            Assert.Equal((long)CRStatus.Deleted, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", draft));
            // A request marked Deleted drops out of the list.
            Assert.Equal(new[] { login, export, other }, Shown(app, login, export, draft, other));
        }

        [Fact]
        public void EmployeesListOnlyTheirOwnRequestsAndProvidersOnlyTheirsInTheStatusesTheyWorkOn()
        {
            var app = Start();
            long eva = AddUser(app, UserRole.Employee, "eva", "Eva", 1L, DBNull.Value);
            long draft = AddCR(app, "CR-1", CRStatus.Draft, Acme);
            long approved = AddCR(app, "CR-2", CRStatus.Approved, Acme);
            long bolts = AddCR(app, "CR-3", CRStatus.Approved, Bolt);
            long evas = AddCR(app, "CR-4", CRStatus.Approved, Acme, "Printing", eva);
            AddComment(app, approved, ProviderUser, CRCommentType.Private, "Internal note");
            AddComment(app, approved, ProviderUser, CRCommentType.Public, "Starting soon");

            app.SignIn("emp", "Secret1!");
            app.Open("menu_crs", "filter");
            // The employee sees their own requests, the draft included, but not Eva's.
            Assert.Equal(new[] { draft, approved, bolts }, Shown(app, draft, approved, bolts, evas));
            // The fifth cell shows 1 for the employee and 2 for the provider user, so the private
            // comment is counted only for the provider.
            Assert.Equal("1", app["item_" + approved].GetElementsByTagName("td")[4].InnerText);
            Assert.Contains("display:none", app["filter_employee_row"].Style);
            Assert.Null(app["new"].Style);
            // Priced is set by SQL to see how the list marks it; the status is set back to Draft
            // afterwards so the provider part starts from the same data.
            app.Scalar("UPDATE cr SET status_id = @p0 WHERE id = @p1", (int)CRStatus.Priced, draft);
            app.Open("menu_crs", "filter");
            // For the employee, a Priced request's second cell is drawn bold.
            Assert.Contains("bold", app["item_" + draft].GetElementsByTagName("td")[1].Style);
            app.Scalar("UPDATE cr SET status_id = @p0 WHERE id = @p1", (int)CRStatus.Draft, draft);

            app.Open("menu_logout", "login");
            app.SignIn("acme", "Secret1!");
            app.Open("menu_crs", "filter");
            // The Acme user sees only Acme's requests, from both employees, and not the draft.
            Assert.Equal(new[] { approved, evas }, Shown(app, draft, approved, bolts, evas));
            Assert.Equal("2", app["item_" + approved].GetElementsByTagName("td")[4].InnerText);
            Assert.Contains("display:none", app["filter_provider_row"].Style);
            Assert.Contains("display:none", app["new"].Style);
        }

        [Fact]
        public void EmployeeEditsARequestAndSendsIt()
        {
            var app = Start();
            long id = AddCR(app, "CR-1", CRStatus.Draft, Acme);
            app.SignIn("emp", "Secret1!");
            app.Open("menu_crs", "filter");
            app.Open("edit_" + id, "save");
            Assert.Equal("Edit CR", app.Text("title"));
            Assert.Equal("CR-1", app.Value("number"));
            Assert.Equal("Acme", Selected(app, "provider"));
            // When a draft is edited, the comment row is hidden.
            Assert.Equal("display:none !important", app["comment_row"].Style);

            app.Type("name", "");
            app.Click("save");
            Assert.Equal(Resources.requiredError, app.Text("name_error"));
            app.Type("name", "Quicker login");
            Choose(app, "provider", "Core");
            app["end"].SetAttribute("checked", "checked");
            app.Open("save", "filter");
            // Only one request exists, so the scalar reads the edited row: status 2, the new name
            // and the new provider.
            Assert.Equal("2 Quicker login Core", app.Scalar("SELECT cr.status_id || ' ' || cr.name || ' ' || p.name FROM cr JOIN provider p ON p.id = cr.provider_id"));
            // Sending from the edit form records CRStatus.New in the history, as it does for a new
            // request.
            Assert.Equal((long)CRStatus.New, app.Scalar("SELECT status_id FROM cr_history WHERE cr_id = @p0", id));

            app.Scalar("UPDATE provider SET status_id = 2 WHERE id = @p0", Core);
            // With the chosen provider no longer at status id 1, the edit link returns to the list
            // instead of the form.
            app.Open("edit_" + id, "filter");
        }

        [Fact]
        public void AdminAnswersAProvidersQuestionAndCompletesTheRequest()
        {
            var app = Start();
            long id = AddCR(app, "CR-1", CRStatus.ToComplete, Acme);
            long question = AddComment(app, id, ProviderUser, CRCommentType.Question, "Which browsers?");
            app.SignIn("admin", "Secret1!");
            app.Open("menu_crs", "filter");
            app.Open("completed_" + id, "save");
            // The completing form hides the "end" checkbox.
            Assert.Equal("display:none !important", app["end_row"].Style);

            app.Click("save");
            Assert.Equal(Resources.requiredError, app.Text("comment_error"));
            app.Type("comment", "All of them");
            app.Open("save", "filter");
            Assert.Equal((long)CRStatus.Completed, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", id));
            // The answer is stored as a comment under the provider's question, with type id 4.
            Assert.Equal("4 All of them", app.Scalar("SELECT type_id || ' ' || content FROM cr_comment WHERE parent_id = @p0", question));
        }

        [Fact]
        public void ViewShowsDataRelatedRequestsCommentsAndHistoryWithPrivateCommentsHiddenFromTheEmployee()
        {
            var app = Start();
            long id = AddCR(app, "CR-1", CRStatus.Approved, Acme);
            // The UPDATE has no WHERE clause, but only CR-1 exists at this point, so it alone
            // becomes its own parent.
            app.Scalar("UPDATE cr SET parent_id = @p0", id);
            // Sharing parent id with CR-1 makes CR-1B a related request of CR-1.
            long sibling = AddCR(app, "CR-1B", CRStatus.Priced, Bolt, "Faster login", Employee, id);
            // 2.5 man-days at price 150 gives the €375.00 checked below. Bolt's provider price of
            // 200 does not enter into it.
            app.Scalar("UPDATE cr SET man_days = 2.5, price = 150 WHERE id = @p0", sibling);
            // This history row is dated a minute back and has status 2. It shows up as the
            // employee changing the status to the crStatus2 label.
            app.Scalar("INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (2, @p0, @p1, @p2)", id, Employee, DateTime.Now.AddMinutes(-1));
            AddComment(app, id, ProviderUser, CRCommentType.Question, "Which browsers?");
            app.SignIn("admin", "Secret1!");
            app.Open("menu_crs", "filter");
            app.Open("view_" + id, "history_data");
            Assert.Equal("Emma Tester", app.Text("user_name"));
            Assert.Equal("Sales", app.Text("unit"));
            Assert.Equal(Resources.crStatus3, app.Text("status"));
            Assert.Equal("Acme", app.Text("provider"));
            Assert.Contains("CR-1B", app.Text("related_data"));
            Assert.Contains("€375.00", app.Text("related_data"));
            Assert.Contains("Emma Tester change status to " + Resources.crStatus2, app.Text("history_data"));

            app.Click("send_comment");
            Assert.Equal(Resources.requiredError, app.Text("comment_content_error"));
            app.Type("comment_content", "Looks good");
            app.Open("send_comment", "history_data");
            app.Type("comment_content", "Check the budget");
            app["private_comment"].SetAttribute("checked", "checked");
            // The second comment is sent with the private checkbox set; both sends reload the view
            // page.
            app.Open("send_comment", "history_data");
            Assert.Contains("Looks good", app.Text("comment_data"));
            Assert.Contains("Check the budget", app.Text("comment_data"));
            Assert.Contains("Which browsers?", app.Text("comment_data"));
            // Of the three comments, exactly one is stored with type id 1.
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM cr_comment WHERE type_id = 1"));

            app.Open("menu_logout", "login");
            app.SignIn("emp", "Secret1!");
            app.Open("menu_crs", "filter");
            app.Open("view_" + id, "history_data");
            Assert.Contains("Looks good", app.Text("comment_data"));
            Assert.Contains("Which browsers?", app.Text("comment_data"));
            // The employee's view hides the private comment and the private checkbox row, but
            // shows the public comment and the provider's question.
            Assert.DoesNotContain("Check the budget", app.Text("comment_data"));
            Assert.Contains("display:none", app["private_comment_row"].Style);

            app.Open("menu_crs", "filter");
            app.Scalar("UPDATE provider SET status_id = 2 WHERE id = @p0", Acme);
            // Once Acme has status id 2, opening its request's view returns to the list.
            app.Open("view_" + id, "filter");
        }

        /// <summary>
        /// A new database with the first admin (admin), a unit, providers Acme, Bolt and Core, an
        /// employee (emp) and a user of provider Acme (acme), all with password Secret1!; ends on the
        /// login page.
        /// </summary>
        private static App Start()
        {
            // The admin is made through the first-run page, so it is user 1. emp and acme are the
            // next two users inserted.
            var app = new App();
            app.Type("username", "admin");
            app.Type("password", "Secret1!");
            app.Type("confirm_password", "Secret1!");
            app.Open("save", "login");
            long unit = Insert(app, "INSERT INTO unit (status_id, name) VALUES (1, 'Sales')");
            long acme = Insert(app, "INSERT INTO provider (status_id, name, price) VALUES (1, 'Acme', 100)");
            Insert(app, "INSERT INTO provider (status_id, name, price) VALUES (1, 'Bolt', 200)");
            Insert(app, "INSERT INTO provider (status_id, name, price) VALUES (1, 'Core', 300)");
            AddUser(app, UserRole.Employee, "emp", "Emma", unit, DBNull.Value);
            AddUser(app, UserRole.Provider, "acme", "Adam", DBNull.Value, acme);
            return app;
        }

        // Ids in Start's new database.
        private const long Acme = 1, Bolt = 2, Core = 3, Employee = 2, ProviderUser = 3;

        private static long AddCR(App app, string number, CRStatus status, long provider, string name = "Faster login", long employee = Employee, object parent = null)
        {
            return Insert(app, "INSERT INTO cr (status_id, parent_id, employee_id, provider_id, create_date, modify_date, number, name, description, reason, financial_sources, risk)"
                + " VALUES (@p0, @p1, @p2, @p3, @p4, @p4, @p5, @p6, 'Cache the session', 'Users wait', 'IT budget', '')",
                (int)status, parent ?? DBNull.Value, employee, provider, DateTime.Now, number, name);
        }

        /// <summary>
        /// Comments are dated a minute back, so they sort before any comment sent during the test.
        /// </summary>
        private static long AddComment(App app, long cr, long user, CRCommentType type, string content)
        {
            return Insert(app, "INSERT INTO cr_comment (cr_id, user_id, status_id, type_id, can_delete, date, content) VALUES (@p0, @p1, 1, @p2, 1, @p3, @p4)",
                cr, user, (int)type, DateTime.Now.AddMinutes(-1), content);
        }

        /// <summary>
        /// unitId and providerId are objects so that DBNull can be passed for the one a role lacks.
        /// The hash and the salt come from the same User, so the stored pair matches. The email is
        /// built in SQL from the username.
        /// </summary>
        private static long AddUser(App app, UserRole role, string username, string firstName, object unitId, object providerId)
        {
            var user = new User();
            return Insert(app, "INSERT INTO user (status_id, role_id, unit_id, provider_id, username, password, salt, first_name, last_name, phone_number, email)"
                + " VALUES (1, @p0, @p1, @p2, @p3, @p4, @p5, @p6, 'Tester', '123456789', @p3 || '@example.com')",
                (int)role, unitId, providerId, username, user.GetHashedPassword("Secret1!"), user.Salt, firstName);
        }

        /// <summary>
        /// Scalar opens a new connection for each call. last_insert_rowid is therefore read in the
        /// same command as the INSERT, and it comes back as a long.
        /// </summary>
        private static long Insert(App app, string sql, params object[] values)
        {
            return (long)app.Scalar(sql + "; SELECT last_insert_rowid()", values);
        }

        private static void Fill(App app, string number, string provider)
        {
            app.Type("number", number);
            app.Type("name", "Faster login");
            app.Type("description", "Cache the session");
            app.Type("reason", "Users wait");
            app.Type("financial_sources", "IT budget");
            Choose(app, "provider", provider);
        }

        private static string[] Options(App app, string selectId)
        {
            // Option texts in document order, including the placeholder that comes first.
            return app[selectId].GetElementsByTagName("option").Cast<HtmlElement>().Select(x => x.InnerText).ToArray();
        }

        private static string Selected(App app, string selectId)
        {
            // Single fails the test unless exactly one option reports its selected attribute as
            // "True".
            return app[selectId].GetElementsByTagName("option").Cast<HtmlElement>().Single(x => x.GetAttribute("selected") == "True").InnerText;
        }

        private static void Filter(App app, string selectId, string text)
        {
            Choose(app, selectId, text);
            // Choose only sets the value, so onchange is raised for the list to refresh.
            app[selectId].RaiseEvent("onchange");
        }

        /// <summary>
        /// Which of these requests have a row in the list.
        /// </summary>
        private static long[] Shown(App app, params long[] ids)
        {
            // The result keeps the order of the ids given, not the order of the rows on the page,
            // and leaves out ids with no row.
            return ids.Where(x => app.Has("item_" + x)).ToArray();
        }

        /// <summary>
        /// Selects the option with this text, as a user picks it in the list.
        /// </summary>
        private static void Choose(App app, string selectId, string text)
        {
            // The first option with this text wins. Its value attribute, not its text, becomes the
            // select's value.
            foreach (HtmlElement option in app[selectId].GetElementsByTagName("option"))
            {
                if (option.InnerText == text)
                {
                    app.Type(selectId, option.GetAttribute("value"));
                    return;
                }
            }
            // Reached only when no option has this text, so a missing choice fails the test by
            // name.
            Assert.True(false, "No option '" + text + "' in '" + selectId + "'.");
        }
    }
}
