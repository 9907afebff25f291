/*
 * Drives the unit and provider list pages through App. Each test signs in as the first
 * administrator, opens a list, types into and clicks elements named by id, and checks both the
 * page and the database rows read back with Scalar. Helpers hold the shared steps: opening a list,
 * adding a record through its form, finding a record's id by name, and filtering. User and request
 * rows are inserted straight into the database, so the delete rules and the price carry-over are
 * tested without those pages.
 */
using System;
using BrivoVel.Properties;
using Xunit;

namespace BrivoVel.Tests
{
    public class UnitProviderPagesTests
    {
        /// <summary>
        /// Open is given the id to click and an id on the page that follows; filter_phrase marks
        /// the list page here and in the helpers below.
        /// </summary>
        private static App UnitList()
        {
            var app = new App().SignInAsFirstAdmin();
            app.Open("menu_units", "filter_phrase");
            return app;
        }

        private static App ProviderList()
        {
            var app = new App().SignInAsFirstAdmin();
            app.Open("menu_providers", "filter_phrase");
            return app;
        }

        /// <summary>
        /// Adds through the form and ends back on the list, so the next step runs on the list
        /// again.
        /// </summary>
        private static void AddUnit(App app, string name)
        {
            app.Open("new", "name");
            app.Type("name", name);
            app.Open("save", "filter_phrase");
        }

        private static void AddProvider(App app, string name, string price)
        {
            // The provider form is reached by its price field.
            app.Open("new", "price");
            app.Type("name", name);
            app.Type("price", price);
            app.Open("save", "filter_phrase");
        }

        /// <summary>
        /// Only the name is a parameter and the table name is joined into the text, so callers pass
        /// the literal unit or provider. The cast to long expects a matching row.
        /// </summary>
        private static long Id(App app, string table, string name)
        {
            return (long)app.Scalar("SELECT id FROM " + table + " WHERE name = @p0", name);
        }

        /// <summary>
        /// Typing alone is not relied on to refilter: the field's onkeyup handler is raised so the
        /// filter runs as on a key press.
        /// </summary>
        private static void Filter(App app, string phrase)
        {
            app.Type("filter_phrase", phrase);
            app["filter_phrase"].RaiseEvent("onkeyup");
        }

        [Fact]
        public void UnitsAreAddedListedFilteredEditedAndDeletedAfterYes()
        {
            var app = UnitList();
            // An empty list is hidden rather than shown with no rows; after two adds the style
            // loses "none".
            Assert.Contains("display:none", app["list"].Style ?? string.Empty);
            AddUnit(app, "Sales");
            AddUnit(app, "Support");
            long sales = Id(app, "unit", "Sales"), support = Id(app, "unit", "Support");
            Assert.Equal("Sales", app.Text("edit_" + sales));
            Assert.DoesNotContain("none", app["list"].Style ?? string.Empty);

            Filter(app, "zz");
            Assert.Contains("display:none", app["list"].Style);
            // " SUP " still finds Support, so the phrase is matched trimmed and without regard to
            // case, and Sales drops out.
            Filter(app, " SUP ");
            Assert.False(app.Has("item_" + sales));
            Assert.True(app.Has("item_" + support));
            // Clear empties the phrase and brings every row back.
            app.Click("clear");
            Assert.Equal(string.Empty, app.Value("filter_phrase"));
            Assert.True(app.Has("item_" + sales));

            app.Open("edit_" + sales, "name");
            Assert.Equal("Sales", app.Value("name"));
            app.Type("name", "Marketing");
            app.Open("save", "filter_phrase");
            Assert.Equal("Marketing", app.Text("edit_" + sales));

            // Delete only asks first: status_id stays 1 until yes is clicked, then becomes 2. The
            // row leaves the list, and Sales stays.
            app.Click("delete_" + support);
            Assert.Equal(1L, app.Scalar("SELECT status_id FROM unit WHERE id = @p0", support));
            app.Click("yes");
            Assert.Equal(2L, app.Scalar("SELECT status_id FROM unit WHERE id = @p0", support));
            Assert.False(app.Has("item_" + support));
            Assert.True(app.Has("item_" + sales));
        }

        [Fact]
        public void UnitNameEmptyOrUsedShowsItsErrorAndSavesNothing()
        {
            var app = UnitList();
            AddUnit(app, "Sales");
            AddUnit(app, "Support");

            app.Open("new", "name");
            // A name of spaces counts as empty and gives requiredError.
            app.Type("name", "  ");
            app.Click("save");
            Assert.Equal(Resources.requiredError, app.Text("name_error"));
            // "sales" clashes with "Sales", so names are compared without regard to case.
            app.Type("name", "sales");
            app.Click("save");
            Assert.Equal(Resources.nameExistsError, app.Text("name_error"));
            Assert.Equal(2L, app.Scalar("SELECT COUNT(*) FROM unit"));

            // Editing Support to "SALES" is refused. Saving it under its own name passes, so a
            // record is not counted against itself, and the count of Support rows stays 1.
            app.Open("cancel", "filter_phrase");
            app.Open("edit_" + Id(app, "unit", "Support"), "name");
            app.Type("name", "SALES");
            app.Click("save");
            Assert.Equal(Resources.nameExistsError, app.Text("name_error"));
            app.Type("name", "Support");
            app.Open("save", "filter_phrase");
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM unit WHERE name = 'Support'"));
        }

        [Fact]
        public void ProvidersAreAddedListedFilteredEditedAndDeletedAfterYes()
        {
            var app = ProviderList();
            AddProvider(app, "Acme", "1200.5");
            AddProvider(app, "Globex", "99");
            long acme = Id(app, "provider", "Acme"), globex = Id(app, "provider", "Globex");
            // 1200.5 is listed with a group separator and two decimals.
            Assert.Contains("1,200.50", app.Text("item_" + acme));

            Filter(app, "glob");
            Assert.False(app.Has("item_" + acme));
            app.Click("clear");
            Assert.True(app.Has("item_" + acme));

            app.Open("edit_" + acme, "price");
            Assert.Equal("Acme", app.Value("name"));
            // The edit form gives the stored price back as text that parses to 1200.5.
            Assert.Equal(1200.5m, decimal.Parse(app.Value("price")));
            app.Type("name", "Acme Ltd");
            app.Open("save", "filter_phrase");
            Assert.Equal("Acme Ltd", app.Text("edit_" + acme));

            app.Click("delete_" + globex);
            app.Click("yes");
            Assert.Equal(2L, app.Scalar("SELECT status_id FROM provider WHERE id = @p0", globex));
            Assert.False(app.Has("item_" + globex));
        }

        [Fact]
        public void ProviderBadPriceOrUsedNameShowsItsErrorAndSavesNothing()
        {
            var app = ProviderList();
            AddProvider(app, "Acme", "10");

            // One save reports both faults at once: the used name in any case, and "12,5", which
            // fails the decimal format checked with 10 and 2.
            app.Open("new", "price");
            app.Type("name", "ACME");
            app.Type("price", "12,5");
            app.Click("save");
            Assert.Equal(Resources.nameExistsError, app.Text("name_error"));
            Assert.Equal(string.Format(Resources.incorrectDecimalFormatError, 10, 2), app.Text("price_error"));
            app.Type("name", "Globex");
            // Zero is out of the range 0.01 to 9999999999.99, and an empty price gives
            // requiredError. The table still holds only Acme.
            app.Type("price", "0");
            app.Click("save");
            Assert.Equal(string.Format(Resources.rangeOfNumbersError, "0.01", "9999999999.99"), app.Text("price_error"));
            app.Type("price", "");
            app.Click("save");
            Assert.Equal(Resources.requiredError, app.Text("price_error"));
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM provider"));
        }

        [Fact]
        public void ChangedProviderPriceCarriesOverOnlyToRequestsInTheNamedStatuses()
        {
            var app = ProviderList();
            AddProvider(app, "Acme", "10");
            AddProvider(app, "Globex", "10");
            long acme = Id(app, "provider", "Acme"), globex = Id(app, "provider", "Globex");
            // Acme gets one request at price 10 in each of these statuses. One more Acme request
            // has no price, and a Globex request also costs 10.
            var statuses = new[] { 1, 2, 3, 4, 5, 6, 8, 12 };
            foreach (int status in statuses)
                AddCR(app, status, acme, 10m);
            AddCR(app, 1, acme, null);
            AddCR(app, 1, globex, 10m);

            app.Open("edit_" + acme, "price");
            app.Type("price", "25.75");
            app.Open("save", "filter_phrase");

            Assert.Equal(25.75m, Convert.ToDecimal(app.Scalar("SELECT price FROM provider WHERE id = @p0", acme)));
            // After Acme goes to 25.75, requests in statuses 1 to 5 carry the new price and those
            // in 6, 8 and 12 keep 10. The request with no price stays null, and Globex's request
            // is untouched.
            foreach (int status in statuses)
                Assert.Equal(status <= 5 ? 25.75m : 10m, Convert.ToDecimal(app.Scalar("SELECT price FROM cr WHERE provider_id = @p0 AND status_id = @p1 AND price IS NOT NULL", acme, status)));
            Assert.Equal(1L, app.Scalar("SELECT COUNT(*) FROM cr WHERE price IS NULL"));
            Assert.Equal(10m, Convert.ToDecimal(app.Scalar("SELECT price FROM cr WHERE provider_id = @p0", globex)));
        }

        [Fact]
        public void DeleteIsOfferedOnlyForUnitsAndProvidersWithNoActiveUsersOrRequests()
        {
            var app = UnitList();
            AddUnit(app, "Sales");
            long unit = Id(app, "unit", "Sales");
            // One user with status 1 and one with 3 are put in Sales. The second cell of the row
            // shows 1, so only the status 1 user is counted, and it keeps delete from being
            // offered.
            AddUser(app, 1, unit, null);
            AddUser(app, 3, unit, null);
            app.Click("clear");
            Assert.Equal("1", app["item_" + unit].Children[1].InnerText);
            Assert.False(app.Has("delete_" + unit));
            // Scalar also runs the UPDATE, and clear is clicked to redraw the list from the
            // database.
            app.Scalar("UPDATE user SET status_id = 3 WHERE unit_id = @p0", unit);
            app.Click("clear");
            app.Click("delete_" + unit);
            app.Click("yes");
            Assert.Contains("display:none", app["list"].Style);
            // After a delete the name can be used again; the old row stays in the table, so two
            // Sales rows exist.
            AddUnit(app, "Sales");
            Assert.Equal(2L, app.Scalar("SELECT COUNT(*) FROM unit WHERE name = 'Sales'"));

            app.Open("menu_providers", "filter_phrase");
            AddProvider(app, "Acme", "10");
            long provider = Id(app, "provider", "Acme");
            // A provider user with status 2 still blocks delete, while the request with status 13
            // does not: once the user is set to 3, delete appears. A request with status 2 then
            // hides it again.
            AddUser(app, 2, null, provider);
            AddCR(app, 13, provider, 10m);
            app.Click("clear");
            Assert.False(app.Has("delete_" + provider));
            app.Scalar("UPDATE user SET status_id = 3 WHERE provider_id = @p0", provider);
            app.Click("clear");
            Assert.True(app.Has("delete_" + provider));
            AddCR(app, 2, provider, 10m);
            app.Click("clear");
            Assert.False(app.Has("delete_" + provider));
        }

        /// <summary>
        /// The username is a new GUID on each call, so repeated users never clash on it. A null id
        /// boxes to null and is sent as DBNull.
        /// </summary>
        private static void AddUser(App app, int status, long? unit, long? provider)
        {
            app.Scalar("INSERT INTO user (status_id, role_id, unit_id, provider_id, username, password, salt, first_name, last_name, phone_number, email) " +
                "VALUES (@p0, 3, @p1, @p2, @p3, 'x', 'x', 'A', 'B', '123456789', 'a@b.cd')",
                status, (object)unit ?? DBNull.Value, (object)provider ?? DBNull.Value, Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Each request gets a distinct number from a GUID. Its create and modify dates are both
        /// the current time, and a missing price is stored as NULL.
        /// </summary>
        private static void AddCR(App app, int status, long provider, decimal? price)
        {
            app.Scalar("INSERT INTO cr (status_id, employee_id, provider_id, create_date, modify_date, number, name, description, reason, financial_sources, risk, price) " +
                "VALUES (@p0, 1, @p1, @p2, @p2, @p3, 'n', 'd', 'r', 'f', 'k', @p4)",
                status, provider, DateTime.Now, "CR-" + Guid.NewGuid().ToString("N"), price.HasValue ? (object)price.Value : DBNull.Value);
        }
    }
}
