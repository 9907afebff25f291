/*
 * End-to-end tests of the program's HTTP API. Each test builds a fresh App, calls
 * SignInAsFirstAdmin, and then builds all of its own data through API calls, so later calls depend
 * on ids and states that earlier ones created. Send puts every request on a background task while
 * the test thread pumps messages, because the server posts its handlers to that thread's message
 * loop. Call wraps Send for form-encoded calls that must answer 200 and parses the JSON. Auth,
 * Person, Request and With build the credential header and the field lists. Some checks read the
 * database directly through app.Scalar.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrivoVel.Properties;
using Custom.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivoVel.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// One HttpClient serves every test. Send builds a new HttpRequestMessage for each call, so
        /// requests share no headers.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Built once with the default password Secret1!. Every test uses it after
        /// SignInAsFirstAdmin, so the tests rely on the first admin being "admin" with that
        /// password.
        /// </summary>
        private static readonly string Admin = Auth("admin");

        [Fact]
        public void AdminListsShowsAddsRenamesAndDeletesUnits()
        {
            var app = new App().SignInAsFirstAdmin();

            var unit = Call(app, Admin, "POST", "unit", "name", "Sales");
            Assert.True((bool)unit["Success"]);
            long id = (long)unit["Data"]["Id"];
            Assert.Equal("Sales", (string)Call(app, Admin, "GET", "unit/" + id)["Data"]["Name"]);

            // "sales" differs from the existing "Sales" only in case and is still refused, so the
            // test expects unit names to be compared without regard to case.
            var errors = Call(app, Admin, "POST", "unit", "name", "sales")["Errors"];
            Assert.Equal(Resources.nameExistsError, (string)errors.Single()["Message"]);
            // A PUT with no fields must fail with requiredError as its first error.
            Assert.Equal(Resources.requiredError, (string)Call(app, Admin, "PUT", "unit/" + id)["Errors"][0]["Message"]);

            Call(app, Admin, "PUT", "unit/" + id, "name", "Marketing");
            Assert.Equal("Marketing", (string)Call(app, Admin, "GET", "unit")["Data"].Single()["Name"]);

            Call(app, Admin, "DELETE", "unit/" + id);
            Assert.Empty(Call(app, Admin, "GET", "unit")["Data"]);
            // The unit is gone from the list but its row is still there with status_id 2, so
            // DELETE on a unit changes its status rather than removing the row.
            Assert.Equal(2L, app.Scalar("SELECT status_id FROM unit WHERE id = @p0", id));
        }

        [Fact]
        public void AdminListsShowsAddsRepricesAndDeletesProviders()
        {
            var app = new App().SignInAsFirstAdmin();

            long id = (long)Call(app, Admin, "POST", "provider", "name", "Acme", "price", "100.50")["Data"]["Id"];
            // Both fields fail in one call, and the errors come back in field order. "ACME"
            // clashes with "Acme" regardless of case, and "1.234" has three decimals, which the
            // format error formatted with 10 and 2 refuses.
            var errors = (JArray)Call(app, Admin, "POST", "provider", "name", "ACME", "price", "1.234")["Errors"];
            Assert.Equal(new[] { "name", "price" }, errors.Select(e => (string)e["Field"]));
            Assert.Equal(Resources.nameExistsError, (string)errors[0]["Message"]);
            Assert.Equal(string.Format(Resources.incorrectDecimalFormatError, 10, 2), (string)errors[1]["Message"]);
            // Keeping its own name "Acme" is no clash for the provider itself; only price "0" is
            // refused.
            Assert.Equal("price", (string)Call(app, Admin, "PUT", "provider/" + id, "name", "Acme", "price", "0")["Errors"].Single()["Field"]);

            Call(app, Admin, "PUT", "provider/" + id, "name", "Acme Ltd", "price", "120.25");
            var provider = Call(app, Admin, "GET", "provider/" + id)["Data"];
            Assert.Equal("Acme Ltd", (string)provider["Name"]);
            Assert.Equal(120.25m, (decimal)provider["Price"]);
            Assert.Single(Call(app, Admin, "GET", "provider")["Data"]);

            Call(app, Admin, "DELETE", "provider/" + id);
            Assert.Empty(Call(app, Admin, "GET", "provider")["Data"]);
            // Unlike a unit, a deleted provider can no longer be fetched by id: the answer is 404.
            Assert.Equal(404, Send(app, Admin, "application/json", "GET", "provider/" + id, null).Item1);
        }

        [Fact]
        public void AdminAddsEditsBlocksReactivatesAndDeletesUsersOfEachRole()
        {
            var app = new App().SignInAsFirstAdmin();
            // Ids are read as strings because they are sent back as form values; Newtonsoft's
            // string conversion of an integer token gives its digits.
            string unit = (string)Call(app, Admin, "POST", "unit", "name", "Sales")["Data"]["Id"];
            string provider = (string)Call(app, Admin, "POST", "provider", "name", "Acme", "price", "100")["Data"]["Id"];

            // A single POST triggers several errors. "ad" is refused as a username, the names,
            // email and phone are missing, unit 99 does not exist and "secret" is refused as a
            // password. The errors come in form order, so index 5 is the unit error and index 6
            // the password error.
            var errors = (JArray)Call(app, Admin, "POST", "user/employee", "username", "ad", "unit_id", "99", "password", "secret")["Errors"];
            Assert.Equal(new[] { "username", "first_name", "last_name", "email", "phone_number", "unit_id", "password" }, errors.Select(e => (string)e["Field"]));
            Assert.Equal(Resources.unitNotExistsError, (string)errors[5]["Message"]);
            Assert.Equal(Resources.passwordIncorrectError, (string)errors[6]["Message"]);
            Assert.Equal("provider_id", (string)Call(app, Admin, "POST", "user/provider", Person("seller1"))["Errors"].Single()["Field"]);
            // Only the employee, provider and admin roles are served; the guest path answers 404.
            Assert.Equal(404, Send(app, Admin, "application/json", "POST", "user/guest", "username=guest1").Item1);

            long employee = (long)Call(app, Admin, "POST", "user/employee", Person("worker1", "unit_id", unit))["Data"]["Id"];
            var seller = Call(app, Admin, "POST", "user/provider", Person("seller1", "provider_id", provider))["Data"];
            Assert.Equal("Acme", (string)seller["Provider"]["Name"]);
            Call(app, Admin, "POST", "user/admin", Person("admin2"));
            // "Admin2" clashes with "admin2", so usernames are compared without regard to case.
            Assert.Equal(Resources.usernameExistsError, (string)Call(app, Admin, "POST", "user/admin", Person("Admin2"))["Errors"][0]["Message"]);
            // Four users: the first admin, worker1, seller1 and admin2.
            Assert.Equal(4, Call(app, Admin, "GET", "user")["Data"].Count());

            // The rename sends an empty password. Worker2 still signs in with Secret1! a few calls
            // later, so an empty password must keep the old one.
            Call(app, Admin, "PUT", "user/" + employee, Person("worker2", "unit_id", unit, "password", ""));
            var user = Call(app, Admin, "GET", "user/" + employee)["Data"];
            Assert.Equal("worker2", (string)user["Username"]);
            Assert.Equal("Sales", (string)user["Unit"]["Name"]);
            Assert.True((bool)Call(app, Auth("worker2"), "GET", "user/profile")["Success"]);

            // A blocked user's own credentials get 401. Blocking them a second time answers 404,
            // and /active brings them back.
            Assert.Equal("Blocked", (string)Call(app, Admin, "PUT", "user/" + employee + "/block")["Data"]["Status"]);
            Assert.Equal(401, Send(app, Auth("worker2"), "application/json", "GET", "user/profile", null).Item1);
            Assert.Equal(404, Send(app, Admin, "application/json", "PUT", "user/" + employee + "/block", null).Item1);
            Assert.Equal("Active", (string)Call(app, Admin, "PUT", "user/" + employee + "/active")["Data"]["Status"]);

            // After DELETE the user can neither be fetched (404) nor sign in (401).
            Call(app, Admin, "DELETE", "user/" + employee);
            Assert.Equal(404, Send(app, Admin, "application/json", "GET", "user/" + employee, null).Item1);
            Assert.Equal(401, Send(app, Auth("worker2"), "application/json", "GET", "user/profile", null).Item1);
        }

        [Fact]
        public void EachUserReadsAndEditsOnlyTheirOwnProfile()
        {
            var app = new App().SignInAsFirstAdmin();
            string unit = (string)Call(app, Admin, "POST", "unit", "name", "Sales")["Data"]["Id"];
            Call(app, Admin, "POST", "user/employee", Person("worker1", "unit_id", unit));
            string worker = Auth("worker1");

            var profile = Call(app, worker, "GET", "user/profile")["Data"];
            Assert.Equal("worker1", (string)profile["Username"]);
            Assert.Equal("Employee", (string)profile["Role"]);
            // An email of "x" is refused, and only on that field.
            Assert.Equal("email", (string)Call(app, worker, "PUT", "user/profile", Person("worker1", "unit_id", unit, "email", "x"))["Errors"].Single()["Field"]);

            Call(app, worker, "PUT", "user/profile", Person("worker1", "unit_id", unit, "first_name", "Joan", "password", "Other22!"));
            Assert.Equal("Joan", app.Scalar("SELECT first_name FROM user WHERE username = 'worker1'"));
            // The header is rebuilt because the profile PUT changed the password to Other22!, and
            // Auth encodes the password.
            worker = Auth("worker1", "Other22!");
            // An employee reaching admin lists gets 404, not 401: the user is known but the path
            // is not served for the role.
            Assert.Equal(404, Send(app, worker, "application/json", "GET", "user", null).Item1);
            Assert.Equal(404, Send(app, worker, "application/json", "GET", "unit", null).Item1);
            Assert.Equal(404, Send(app, worker, "application/json", "GET", "provider", null).Item1);
        }

        [Fact]
        public void CRGoesFromDraftThroughPricingAndOrderToArchive()
        {
            var app = new App().SignInAsFirstAdmin();
            var providers = MakePeople(app);
            string worker = Auth("worker1"), seller = Auth("seller1");

            // The number is given and provider 99 does not exist, so the missing name,
            // description, reason and financial_sources come first. The provider error comes last,
            // at index 4.
            var errors = (JArray)Call(app, worker, "POST", "cr", "number", "CR-1", "provider_id", "99")["Errors"];
            Assert.Equal(new[] { "name", "description", "reason", "financial_sources", "provider_id" }, errors.Select(e => (string)e["Field"]));
            Assert.Equal(Resources.providerNotExistsError, (string)errors[4]["Message"]);
            long id = (long)Call(app, worker, "POST", "cr", Request("CR-1", providers[0]))["Data"]["Id"];
            Assert.Equal(Resources.numberExistsError, (string)Call(app, worker, "POST", "cr", Request("cr-1", providers[0]))["Errors"].Single()["Message"]);
            // An admin cannot create a CR: the path answers 404 for that role.
            Assert.Equal(404, Send(app, Admin, "application/json", "POST", "cr", string.Join("&", Request("CR-2", providers[0]))).Item1);

            Call(app, worker, "PUT", "cr/" + id, Request("CR-1", providers[0], "name", "Old invoices"));
            // clerk1 is an employee of the same unit but not the CR's author, and is refused both
            // editing and reading with 404.
            Assert.Equal(404, Send(app, Auth("clerk1"), "application/json", "PUT", "cr/" + id, string.Join("&", Request("CR-1", providers[0]))).Item1);
            Assert.Equal(404, Send(app, Auth("clerk1"), "application/json", "GET", "cr/" + id, null).Item1);
            var cr = Call(app, worker, "GET", "cr/" + id)["Data"];
            Assert.Equal("Old invoices", (string)cr["Name"]);
            Assert.Equal("Draft", (string)cr["Status"]);
            Assert.Equal("CR-1", (string)Call(app, worker, "GET", "cr")["Data"].Single()["Number"]);
            // The provider sees nothing while the CR is still a draft.
            Assert.Empty(Call(app, seller, "GET", "cr")["Data"]);

            // Each transition checks both role and state. The admin cannot approve a Draft, and
            // the seller cannot forward before approval.
            Assert.Equal(404, Send(app, Admin, "application/json", "PUT", "cr/" + id + "/approved", null).Item1);
            Assert.Equal(404, Send(app, seller, "application/json", "PUT", "cr/" + id + "/forwarded", null).Item1);
            Assert.Equal("New", (string)Call(app, worker, "PUT", "cr/" + id + "/new")["Data"]["Status"]);
            Call(app, Admin, "PUT", "cr/" + id + "/approved");
            // seller2 belongs to the other provider, so this CR is invisible to them.
            Assert.Equal(404, Send(app, Auth("seller2"), "application/json", "PUT", "cr/" + id + "/forwarded", null).Item1);
            Assert.Equal(404, Send(app, Auth("seller2"), "application/json", "GET", "cr/" + id, null).Item1);
            Call(app, seller, "PUT", "cr/" + id + "/forwarded");
            Assert.Equal("man_days", (string)Call(app, seller, "PUT", "cr/" + id + "/valuation", "man_days", "0")["Errors"].Single()["Field"]);
            // The amount is man_days times the provider's price: 2.5 × 100 = 250. A man_days of
            // "0" was refused just above.
            var priced = Call(app, seller, "PUT", "cr/" + id + "/valuation", "man_days", "2.5")["Data"];
            Assert.Equal("Priced", (string)priced["Status"]);
            Assert.Equal(250m, (decimal)priced["Amount"]);

            Call(app, Admin, "PUT", "cr/" + id + "/to-order");
            Call(app, seller, "PUT", "cr/" + id + "/process");
            // A question during processing sends the CR back for approval; then the provider resumes.
            Call(app, seller, "PUT", "cr/" + id + "/to-clarify", "content", "Which printer?");
            Call(app, worker, "PUT", "cr/" + id + "/complete", Request("CR-1", providers[0], "content", "Any"));
            Call(app, Admin, "PUT", "cr/" + id + "/approved");
            Assert.Equal(404, Send(app, seller, "application/json", "PUT", "cr/" + id + "/forwarded", null).Item1);
            // The remaining steps, as (credential, action) pairs, run in order, and each must
            // answer 200.
            foreach (var step in new[] { Tuple.Create(seller, "process"), Tuple.Create(seller, "finished"), Tuple.Create(Admin, "received"), Tuple.Create(Admin, "archived") })
                Call(app, step.Item1, "PUT", "cr/" + id + "/" + step.Item2);
            // 12 is the status_id the database holds for the archived CR.
            Assert.Equal(12L, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", id));
            var history = Call(app, Admin, "GET", "cr/" + id + "/history")["Data"].Select(h => (string)h["Status"]);
            // History comes newest first, hence the Reverse. The two leading Draft entries match
            // the creation and the PUT edit. ToComplete and Completed match the to-clarify and
            // complete calls, after which approval is needed again.
            Assert.Equal(new[] { "Draft", "Draft", "New", "Approved", "Forwarded", "Priced", "ToOrder", "Process", "ToComplete", "Completed", "Approved", "Process", "Finished", "Received", "Archived" }, history.Reverse());
        }

        [Fact]
        public void CRIsClarifiedCommentedClonedRejectedAndDeleted()
        {
            var app = new App().SignInAsFirstAdmin();
            var providers = MakePeople(app);
            string worker = Auth("worker1");
            long id = (long)Call(app, worker, "POST", "cr", Request("CR-1", providers[0]))["Data"]["Id"];
            Call(app, worker, "PUT", "cr/" + id + "/new");

            // Asking for clarification requires content.
            Assert.Equal("content", (string)Call(app, Admin, "PUT", "cr/" + id + "/to-clarify")["Errors"].Single()["Field"]);
            Call(app, Admin, "PUT", "cr/" + id + "/to-clarify", "content", "Which format?");
            Assert.Equal(404, Send(app, Auth("clerk1"), "application/json", "PUT", "cr/" + id + "/complete", string.Join("&", Request("CR-1", providers[0], "content", "Mine"))).Item1);
            // Completing re-validates the CR's own fields, so an empty name is refused even though
            // content is given.
            Assert.Equal("name", (string)Call(app, worker, "PUT", "cr/" + id + "/complete", Request("CR-1", providers[0], "name", "", "content", "PDF only"))["Errors"].Single()["Field"]);
            Assert.Equal("PDF only", (string)Call(app, worker, "PUT", "cr/" + id + "/complete", Request("CR-1", providers[0], "content", "PDF only"))["Data"]["Content"]);
            Call(app, Admin, "PUT", "cr/" + id + "/approved");

            Call(app, Admin, "POST", "cr/" + id + "/comment", "content", "Check the price", "private", "true");
            // Only the employee is refused a private comment; the admin posted one just above.
            Assert.Equal(Resources.employeePrivateCommentError, (string)Call(app, worker, "POST", "cr/" + id + "/comment", "content", "Hidden?", "private", "true")["Errors"].Single()["Message"]);
            Call(app, worker, "POST", "cr/" + id + "/comment", "content", "Thanks");
            // Only two comments are posted directly here, yet the admin sees four.
            Assert.Equal(4, Call(app, Admin, "GET", "cr/" + id + "/comments")["Data"].Count());
            // The admin's private comment is left out of what the employee sees.
            Assert.DoesNotContain("Check the price", Call(app, worker, "GET", "cr/" + id + "/comments")["Data"].Select(c => (string)c["Content"]));
            Assert.Equal(404, Send(app, Auth("clerk1"), "application/json", "GET", "cr/" + id + "/comments", null).Item1);

            // Cloning to the CR's current provider is refused; cloning to the other provider
            // (index 1) succeeds.
            Assert.Equal(Resources.providerNotAvailableError, (string)Call(app, Admin, "POST", "cr/" + id + "/clone", Request("CR-2", providers[0]))["Errors"].Single()["Message"]);
            var copy = Call(app, Admin, "POST", "cr/" + id + "/clone", Request("CR-2", providers[1]))["Data"];
            long clone = (long)copy["Id"];
            Assert.Equal(providers[1], (string)copy["Provider"]["Id"]);
            // The clone and its source each list the other as related.
            Assert.Equal("CR-1", (string)Call(app, Admin, "GET", "cr/" + clone + "/related")["Data"].Single()["Number"]);
            var related = Call(app, Admin, "GET", "cr/" + id + "/related")["Data"].Single();
            Assert.Equal("CR-2", (string)related["Number"]);
            Assert.Equal(providers[1], (string)related["Provider"]["Id"]);
            // The clone's provider_id column holds the same number the API gave as a string.
            Assert.Equal(long.Parse(providers[1]), app.Scalar("SELECT provider_id FROM cr WHERE id = @p0", clone));

            long other = (long)Call(app, worker, "POST", "cr", Request("CR-3", providers[0]))["Data"]["Id"];
            Call(app, worker, "PUT", "cr/" + other + "/new");
            Call(app, Admin, "PUT", "cr/" + other + "/reject", "content", "No budget");
            // A rejected CR has status_id 4, and its author cannot delete it (404).
            Assert.Equal(4L, app.Scalar("SELECT status_id FROM cr WHERE id = @p0", other));
            Assert.Equal(404, Send(app, worker, "application/json", "DELETE", "cr/" + other, null).Item1);

            Assert.Equal(404, Send(app, Auth("clerk1"), "application/json", "DELETE", "cr/" + clone, null).Item1);
            // The employee's DELETE answers with status Deleted. Afterwards even the admin gets
            // 404 for that CR.
            Assert.Equal("Deleted", (string)Call(app, worker, "DELETE", "cr/" + clone)["Data"]["Status"]);
            Assert.Equal(404, Send(app, Admin, "application/json", "GET", "cr/" + clone, null).Item1);
        }

        [Fact]
        public void RefusesMissingOrUnknownCredentialsUnservedPathsAndNonJsonAccept()
        {
            var app = new App().SignInAsFirstAdmin();

            Assert.Equal(401, Send(app, null, "application/json", "GET", "unit", null).Item1);
            // Plain text in place of the base64 parts is refused, as are an unknown user and a
            // wrong password.
            Assert.Equal(401, Send(app, "admin:Secret1!", "application/json", "GET", "unit", null).Item1);
            Assert.Equal(401, Send(app, Auth("nobody"), "application/json", "GET", "unit", null).Item1);
            Assert.Equal(401, Send(app, Auth("admin", "Wrong1!"), "application/json", "GET", "unit", null).Item1);
            Assert.Equal(404, Send(app, Admin, "application/json", "GET", "nothing", null).Item1);
            // An Accept header other than JSON gets 415, while no Accept header at all is served.
            Assert.Equal(415, Send(app, Admin, "text/html", "GET", "unit", null).Item1);
            Assert.Equal(200, Send(app, Admin, null, "GET", "unit", null).Item1);
        }

        [Fact]
        public void PutWithoutContentLengthIsRefusedChangesNothingAndLaterCallsAreAnswered()
        {
            var app = new App().SignInAsFirstAdmin();
            long id = (long)Call(app, Admin, "POST", "user/admin", Person("admin2"))["Data"]["Id"];

            // A raw socket sends a PUT with no body and no Content-Length header, which the server
            // must refuse with 411. The read timeout makes the test fail after ten seconds instead
            // of hanging, and the read blocks this thread without pumping messages.
            using (var client = new System.Net.Sockets.TcpClient("localhost", app.Port))
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 10000;
                var head = Encoding.ASCII.GetBytes("PUT /user/" + id + "/block HTTP/1.1\r\nHost: localhost\r\nAuthorization: " + Admin + "\r\n\r\n");
                stream.Write(head, 0, head.Length);
                var buffer = new byte[1024];
                Assert.StartsWith("HTTP/1.1 411", Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
            }
            // The refused PUT blocked nobody, and the next call is still answered.
            Assert.Equal("Active", (string)Call(app, Admin, "GET", "user/" + id)["Data"]["Status"]);
        }

        [Fact]
        public void ServerAnswersWithoutAHandlerGoesOnAfterAFailingOneAndStopsQuietly()
        {
            // A control makes this thread's WinForms context current, so, as in the program,
            // handlers are posted to its message loop.
            new Control().CreateControl();
            int port = App.FreePort();
            var server = new HttpServer("localhost", port, new[] { "http" });
            // Each GET runs on the thread pool while this thread pumps messages until it finishes.
            // It fails the test if there is no answer.
            Func<string, int> get = path =>
            {
                var task = Task.Run(() => Client.GetAsync("http://localhost:" + port + "/" + path));
                Assert.True(Pump.Until(() => task.IsCompleted), path + " got no answer.");
                return (int)task.Result.StatusCode;
            };
            server.Start();
            // With no Received handler attached, the server still answers 200.
            Assert.Equal(200, get("none"));
            // The handler throws for /fail and sets 202 otherwise. The answer to /fail is not
            // checked; the test only needs /next to get 202 afterwards.
            server.Received += (sender, e) => e.StatusCode = e.SubUrl == "/fail" ? throw new InvalidOperationException() : 202;
            get("fail");
            Assert.Equal(202, get("next"));
            server.Stop();
            // Stop is followed by pumping until IsBusy turns false.
            Assert.True(Pump.Until(() => !server.IsBusy));
        }

        /// <summary>
        /// Makes a unit, providers at 100 and 200, the employees worker1 and clerk1 and the provider
        /// users seller1 and seller2 of each; returns the providers' ids.
        /// </summary>
        private static string[] MakePeople(App app)
        {
            string unit = (string)Call(app, Admin, "POST", "unit", "name", "Sales")["Data"]["Id"];
            var providers = new[] { "100", "200" }.Select(price => (string)Call(app, Admin, "POST", "provider", "name", "Firm " + price, "price", price)["Data"]["Id"]).ToArray();
            Call(app, Admin, "POST", "user/employee", Person("worker1", "unit_id", unit));
            Call(app, Admin, "POST", "user/employee", Person("clerk1", "unit_id", unit));
            Call(app, Admin, "POST", "user/provider", Person("seller1", "provider_id", providers[0]));
            Call(app, Admin, "POST", "user/provider", Person("seller2", "provider_id", providers[1]));
            return providers;
        }

        private static string Auth(string username, string password = "Secret1!")
        {
            // Each part is base64 encoded on its own and the two are joined by a colon. For
            // example, Auth("admin") starts with "YWRtaW4=:". It is not the Basic scheme.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(username)) + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        }

        /// <summary>
        /// A valid user's fields with the given username; later pairs override or add fields.
        /// </summary>
        private static string[] Person(string username, params string[] fields)
        {
            // The fields are name, value pairs, so names sit at even indexes and values at the odd
            // ones after them.
            return With(new[] { "username", username, "first_name", "Ann", "last_name", "Lee", "email", username + "@example.com", "phone_number", "+40 721 000 111", "password", "Secret1!" }, fields);
        }

        /// <summary>
        /// A valid CR's fields with the given number and provider id; later pairs override or add fields.
        /// </summary>
        private static string[] Request(string number, string provider, params string[] fields)
        {
            return With(new[] { "number", number, "name", "New invoices", "description", "Invoices in PDF", "reason", "Law", "financial_sources", "Budget 2024", "risk", "Low", "provider_id", provider }, fields);
        }

        private static string[] With(string[] fields, string[] changes)
        {
            var list = fields.ToList();
            for (int i = 0; i < changes.Length; i += 2)
            {
                int at = list.IndexOf(changes[i]);
                // A change replaces the value only when its name is found at an even index.
                // Otherwise it is appended. For example, With(Person("w"), "unit_id", "3") appends
                // unit_id, while "password", "" replaces index 11.
                if (at >= 0 && at % 2 == 0)
                    list[at + 1] = changes[i + 1];
                else
                    list.AddRange(new[] { changes[i], changes[i + 1] });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Sends a form-encoded call (fields as name, value pairs) and returns the JSON answer of a 200.
        /// </summary>
        private static JObject Call(App app, string auth, string method, string path, params string[] fields)
        {
            // Only the values are escaped; the names go in as written. For example, "name", "Acme
            // Ltd" gives "name=Acme%20Ltd". Integer division drops an unpaired last field.
            var body = string.Join("&", Enumerable.Range(0, fields.Length / 2).Select(i => fields[2 * i] + "=" + Uri.EscapeDataString(fields[2 * i + 1])));
            var answer = Send(app, auth, "application/json", method, path, body);
            // On failure the message shows the method, path, status and body.
            Assert.True(answer.Item1 == 200, method + " " + path + ": " + answer.Item1 + " " + answer.Item2);
            return JObject.Parse(answer.Item2);
        }

        /// <summary>
        /// Sends the request from a background task while the test's thread pumps the messages the
        /// server posts to it.
        /// </summary>
        private static Tuple<int, string> Send(App app, string auth, string accept, string method, string path, string body)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "http://localhost:" + app.Port + "/" + path);
            if (auth != null)
                request.Headers.TryAddWithoutValidation("Authorization", auth);
            if (accept != null)
                request.Headers.TryAddWithoutValidation("Accept", accept);
            // With no fields, no content is attached.
            if (!string.IsNullOrEmpty(body))
                request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
            // The send runs on the thread pool, because this thread must keep pumping for the
            // server's posted handlers to run. task.Result is read only once the task has
            // completed.
            var task = Task.Run(async () =>
            {
                var response = await Client.SendAsync(request);
                return Tuple.Create((int)response.StatusCode, await response.Content.ReadAsStringAsync());
            });
            Assert.True(Pump.Until(() => task.IsCompleted), method + " " + path + " got no answer.");
            return task.Result;
        }
    }
}
