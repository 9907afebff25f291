/*
 * Drives the user pages through App, signed in as the first administrator, whose row has id 1.
 * Users, units, providers and requests are inserted with SQL, and each insert returns its id from
 * last_insert_rowid. Those ids then name list elements such as item_, edit_, view_ and delete_.
 * The tests fill forms by element id and check the messages from Resources shown in the *_error
 * elements. They also read the database back to check what was saved or that nothing was. Select
 * fields are set by typing a value and, for the list filters, raising onchange.
 */
using BrivoVel.Properties;
using Xunit;

namespace BrivoVel.Tests
{
    public class UserPagesTests
    {
        [Fact]
        public void ListFiltersByStatusRoleAndPhraseAndOpensAUser()
        {
            var app = SignedInOnUserList();
            // AddUser takes role before status: Ann is role 3 with status 1, and Bob is role 2
            // with status 2 and tied to provider 1. Gone, with status 3, is left out of the list.
            long ann = AddUser(app, "annjones", 3, 1, "Ann", "Jones");
            app.Scalar("INSERT INTO provider (status_id, name, price) VALUES (1, 'Acme', 10)");
            long bob = AddUser(app, "bobsmith", 2, 2, "Bob", "Smith", null, 1);
            long gone = AddUser(app, "goneuser", 3, 3, "Gone", "User");
            app.Open("menu_users", "filter_phrase");
            Assert.True(app.Has("item_" + ann) && app.Has("item_" + bob) && app.Has("item_1"));
            Assert.False(app.Has("item_" + gone));
            // The signed-in administrator is listed as item_1 but has no edit link.
            Assert.False(app.Has("edit_1"));

            // Status option "1" keeps only Bob, whose status_id is 2, and role option "0" keeps
            // only Ann, whose role_id is 3. So the options are positions in the list, not ids.
            Choose(app, "filter_status", "1");
            Assert.Equal(new[] { bob }, Rows(app, ann, bob, 1));
            app.Click("clear");
            Choose(app, "filter_role", "0");
            Assert.Equal(new[] { ann }, Rows(app, ann, bob, 1));
            app.Click("clear");
            app.Type("filter_phrase", "SMITH");
            app["filter_phrase"].RaiseEvent("onkeyup");
            Assert.Equal(new[] { bob }, Rows(app, ann, bob, 1));

            // The view page shows the provider's name, Acme, looked up from Bob's provider_id.
            app.Open("view_" + bob, "back");
            Assert.Equal("bobsmith", app.Text("username"));
            Assert.Equal("Bob Smith", app.Text("name"));
            Assert.Equal("Acme", app.Text("provider"));
        }

        [Fact]
        public void AddsAUserOfEachRoleWithItsUnitOrProvider()
        {
            var app = SignedInOnUserList();
            long unit = (long)app.Scalar("INSERT INTO unit (status_id, name) VALUES (1, 'Sales'); SELECT last_insert_rowid()");
            long provider = (long)app.Scalar("INSERT INTO provider (status_id, name, price) VALUES (1, 'Acme', 10); SELECT last_insert_rowid()");

            app.Open("new_employee", "save");
            Fill(app, "employee1");
            // Typing "0" picks the first unit in the select, here Sales, and the same goes for the
            // provider. An administrator needs neither.
            app.Type("unit", "0");
            app.Open("save", "filter_phrase");
            app.Open("new_provider", "save");
            Fill(app, "provider1");
            app.Type("provider", "0");
            app.Open("save", "filter_phrase");
            app.Open("new_admin", "save");
            Fill(app, "admin2");
            app.Open("save", "filter_phrase");

            // Fill's status "0" saves as status_id 1, and each role is stored with its unit or
            // provider.
            Assert.Equal(unit, app.Scalar("SELECT unit_id FROM user WHERE username = 'employee1' AND role_id = 3 AND status_id = 1"));
            Assert.Equal(provider, app.Scalar("SELECT provider_id FROM user WHERE username = 'provider1' AND role_id = 2"));
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM user WHERE username = 'admin2' AND role_id = 1"));
            app.Open("menu_logout", "login");
            // Signing in as the new employee with Fill's password shows the password was stored so
            // that it can be checked.
            app.SignIn("employee1", "Secret1!");
        }

        [Fact]
        public void AddShowsRequiredInvalidAndUsedValuesAndSavesNothing()
        {
            var app = SignedInOnUserList();
            app.Open("new_employee", "save");
            // Saving an empty form marks every required text field, and the unit select has its
            // own no-selection message.
            app.Click("save");
            foreach (var id in new[] { "username", "first_name", "last_name", "email", "phone_number", "password" })
                Assert.Equal(Resources.requiredError, app.Text(id + "_error"));
            Assert.Equal(Resources.noSelectionError, app.Text("unit_error"));

            // A space in the username, a digit in the first name, an e-mail with no domain,
            // letters in the phone number and a password with no upper-case letter or symbol each
            // give their own message.
            Fill(app, "bad name");
            app.Type("first_name", "Ann1");
            app.Type("email", "ann@");
            app.Type("phone_number", "12ab");
            app.Type("password", "secret1");
            app.Click("save");
            Assert.Equal(Resources.invalidUsernameError, app.Text("username_error"));
            Assert.Equal(Resources.invalidFirstNameError, app.Text("first_name_error"));
            Assert.Equal(Resources.emailError, app.Text("email_error"));
            Assert.Equal(Resources.invalidPhoneNumberError, app.Text("phone_number_error"));
            Assert.Equal(Resources.passwordIncorrectError, app.Text("password_error"));

            // "ADMIN" clashes with the existing administrator, and a mismatched confirm gets its
            // own error.
            Fill(app, "ADMIN");
            app.Type("confirm_password", "Other1!");
            app.Click("save");
            Assert.Equal(Resources.usernameExistsError, app.Text("username_error"));
            Assert.Equal(Resources.differentRepeatedPasswordError, app.Text("confirm_password_error"));
            // "abc" is below 5 characters and "S1!" below 6, so both report length ranges whose
            // upper limit is 20. Only the administrator's row exists at the end.
            app.Type("username", "abc");
            app.Type("password", "S1!");
            app.Click("save");
            Assert.Equal(string.Format(Resources.rangeOfTextLengthError, 5, 20), app.Text("username_error"));
            Assert.Equal(string.Format(Resources.rangeOfTextLengthError, 6, 20), app.Text("password_error"));
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM user"));
        }

        [Fact]
        public void EditChangesFieldsStatusUnitAndPasswordAndGoesBackWhereItCameFrom()
        {
            var app = SignedInOnUserList();
            // Alpha, Beta and Gone get ids 1, 2 and 3; Gone has status 2, and Carl is put in it.
            app.Scalar("INSERT INTO unit (status_id, name) VALUES (1, 'Alpha'), (1, 'Beta'), (2, 'Gone')");
            long ann = AddUser(app, "annjones", 3, 1, "Ann", "Jones", 1);
            long carl = AddUser(app, "carlwest", 3, 1, "Carl", "West", 3);
            app.Open("menu_users", "filter_phrase");

            app.Open("edit_" + ann, "save");
            Assert.Equal("annjones", app.Value("username"));
            // Ann's unit 1 and status 1 show as "0", the first option. Typing "1" saves unit 2 and
            // status 2, and a blank password leaves the stored 'x' as it was.
            Assert.Equal("0", app.Value("unit"));
            Assert.Equal("0", app.Value("status"));
            app.Type("first_name", "Anna");
            app.Type("unit", "1");
            app.Type("status", "1");
            app.Open("save", "filter_phrase");
            Assert.Equal("Anna|2|2|x", app.Scalar("SELECT first_name || '|' || unit_id || '|' || status_id || '|' || password FROM user WHERE id = @p0", ann));

            // When edit is opened from the view page, save returns to view ("back") instead of the
            // list.
            app.Open("view_" + ann, "back");
            Assert.Equal("Beta", app.Text("unit"));
            app.Open("edit", "save");
            app.Type("status", "0");
            app.Type("password", "Newpass1!");
            app.Type("confirm_password", "Newpass1!");
            app.Open("save", "back");
            Assert.Equal(Resources.userStatus1, app.Text("status"));

            // An employee whose unit was deleted opens filled in and takes a unit of the list.
            app.Open("menu_users", "filter_phrase");
            // Gone is not offered, so Carl's form opens with the first unit chosen and saving
            // moves him to unit 1.
            app.Open("edit_" + carl, "save");
            Assert.Equal("carlwest", app.Value("username"));
            app.Open("save", "filter_phrase");
            Assert.Equal(1L, app.Scalar("SELECT unit_id FROM user WHERE id = @p0", carl));
            // Ann signs in with the new password, which shows it was saved.
            app.Open("menu_logout", "login");
            app.SignIn("annjones", "Newpass1!");
        }

        [Fact]
        public void ViewBlocksActivatesAndDeletesOnlyAfterYes()
        {
            var app = SignedInOnUserList();
            long ann = AddUser(app, "annjones", 1, 1, "Ann", "Jones");
            long bob = AddUser(app, "bobsmith", 1, 1, "Bob", "Smith");
            long carl = AddUser(app, "carlwest", 1, 1, "Carl", "West");
            // An open request with status 2 for Carl keeps delete hidden on both his list row and
            // his view page.
            app.Scalar("INSERT INTO cr (status_id, employee_id, create_date, modify_date, number, name, description, reason, financial_sources, risk)"
                + " VALUES (2, @p0, '2024-01-01', '2024-01-01', '1', 'n', 'd', 'r', 'f', 'r')", carl);
            app.Open("menu_users", "filter_phrase");
            Assert.False(app.Has("delete_" + carl));
            app.Open("view_" + carl, "back");
            Assert.Contains("none", app["delete"].Style);
            app.Open("back", "filter_phrase");
            app.Open("view_" + ann, "back");
            // Only the action that changes the current status is shown: an active user has no
            // active button, and a blocked one has no block button.
            Assert.Contains("none", app["active"].Style);

            app.Open("block", "back");
            Assert.Equal(Resources.userStatus2, app.Text("status"));
            Assert.Contains("none", app["block"].Style);
            app.Open("active", "back");
            Assert.Equal(Resources.userStatus1, app.Text("status"));

            // On the view page delete waits for yes: status stays 1, then yes sets it to 3 and
            // returns to the list without Ann.
            app.Click("delete");
            Assert.Equal(1L, app.Scalar("SELECT status_id FROM user WHERE id = @p0", ann));
            app.Open("yes", "filter_phrase");
            Assert.Equal(3L, app.Scalar("SELECT status_id FROM user WHERE id = @p0", ann));
            Assert.False(app.Has("item_" + ann));

            // The list's delete button asks in the same way and keeps Bob listed until yes.
            app.Click("delete_" + bob);
            Assert.True(app.Has("item_" + bob));
            Assert.Equal(1L, app.Scalar("SELECT status_id FROM user WHERE id = @p0", bob));
            app.Click("yes");
            Assert.False(app.Has("item_" + bob));
            Assert.Equal(3L, app.Scalar("SELECT status_id FROM user WHERE id = @p0", bob));
        }

        private static App SignedInOnUserList()
        {
            var app = new App().SignInAsFirstAdmin();
            app.Open("menu_users", "filter_phrase");
            return app;
        }

        private static long AddUser(App app, string username, int role, int status, string first, string last, long? unit = null, long? provider = null)
        {
            return (long)app.Scalar("INSERT INTO user (status_id, role_id, unit_id, provider_id, username, password, salt, first_name, last_name, phone_number, email)"
                + " VALUES (@p0, @p1, @p2, @p3, @p4, 'x', 'y', @p5, @p6, '0712345678', 'a@b.com'); SELECT last_insert_rowid()",
                status, role, unit, provider, username, first, last);
        }

        /// <summary>
        /// Fills every field with values that pass the checks, so a test only changes the field it
        /// is about. The spaced phone number is among them.
        /// </summary>
        private static void Fill(App app, string username)
        {
            app.Type("username", username);
            app.Type("first_name", "Ann");
            app.Type("last_name", "Jones");
            app.Type("email", "ann@example.com");
            app.Type("phone_number", "0712 345 678");
            app.Type("status", "0");
            app.Type("password", "Secret1!");
            app.Type("confirm_password", "Secret1!");
        }

        private static void Choose(App app, string id, string value)
        {
            app.Type(id, value);
            app[id].RaiseEvent("onchange");
        }

        /// <summary>
        /// Returns the given ids that have an item_ row on the page, in the order they were passed,
        /// so a test can compare the visible rows with an array.
        /// </summary>
        private static long[] Rows(App app, params long[] ids)
        {
            return System.Array.FindAll(ids, id => app.Has("item_" + id));
        }
    }
}
