using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BrivoVel.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivoVel.Tests
{
    public class ApiTests
    {
        private static readonly HttpClient Client = new HttpClient();
        private static readonly string Admin = Auth("admin");

        [Fact]
        public void AdminListsShowsAddsRenamesAndDeletesUnits()
        {
            var app = new App().SignInAsFirstAdmin();

            var unit = Call(app, Admin, "POST", "unit", "name", "Sales");
            Assert.True((bool)unit["Success"]);
            long id = (long)unit["Data"]["Id"];
            Assert.Equal("Sales", (string)Call(app, Admin, "GET", "unit/" + id)["Data"]["Name"]);

            var errors = Call(app, Admin, "POST", "unit", "name", "sales")["Errors"];
            Assert.Equal(Resources.nameExistsError, (string)errors.Single()["Message"]);
            Assert.Equal(Resources.requiredError, (string)Call(app, Admin, "PUT", "unit/" + id)["Errors"][0]["Message"]);

            Call(app, Admin, "PUT", "unit/" + id, "name", "Marketing");
            Assert.Equal("Marketing", (string)Call(app, Admin, "GET", "unit")["Data"].Single()["Name"]);

            Call(app, Admin, "DELETE", "unit/" + id);
            Assert.Empty(Call(app, Admin, "GET", "unit")["Data"]);
            Assert.Equal(2L, app.Scalar("SELECT status_id FROM unit WHERE id = @p0", id));
        }

        [Fact]
        public void AdminListsShowsAddsRepricesAndDeletesProviders()
        {
            var app = new App().SignInAsFirstAdmin();

            long id = (long)Call(app, Admin, "POST", "provider", "name", "Acme", "price", "100.50")["Data"]["Id"];
            var errors = (JArray)Call(app, Admin, "POST", "provider", "name", "ACME", "price", "1.234")["Errors"];
            Assert.Equal(new[] { "name", "price" }, errors.Select(e => (string)e["Field"]));
            Assert.Equal(Resources.nameExistsError, (string)errors[0]["Message"]);
            Assert.Equal(string.Format(Resources.incorrectDecimalFormatError, 10, 2), (string)errors[1]["Message"]);
            Assert.Equal("price", (string)Call(app, Admin, "PUT", "provider/" + id, "name", "Acme", "price", "0")["Errors"].Single()["Field"]);

            Call(app, Admin, "PUT", "provider/" + id, "name", "Acme Ltd", "price", "120.25");
            var provider = Call(app, Admin, "GET", "provider/" + id)["Data"];
            Assert.Equal("Acme Ltd", (string)provider["Name"]);
            Assert.Equal(120.25m, (decimal)provider["Price"]);
            Assert.Single(Call(app, Admin, "GET", "provider")["Data"]);

            Call(app, Admin, "DELETE", "provider/" + id);
            Assert.Empty(Call(app, Admin, "GET", "provider")["Data"]);
            Assert.Equal(404, Send(app, Admin, "application/json", "GET", "provider/" + id, null).Item1);
        }

        [Fact]
        public void AdminAddsEditsBlocksReactivatesAndDeletesUsersOfEachRole()
        {
            var app = new App().SignInAsFirstAdmin();
            string unit = (string)Call(app, Admin, "POST", "unit", "name", "Sales")["Data"]["Id"];
            string provider = (string)Call(app, Admin, "POST", "provider", "name", "Acme", "price", "100")["Data"]["Id"];

            var errors = (JArray)Call(app, Admin, "POST", "user/employee", "username", "ad", "unit_id", "99", "password", "secret")["Errors"];
            Assert.Equal(new[] { "username", "first_name", "last_name", "email", "phone_number", "unit_id", "password" }, errors.Select(e => (string)e["Field"]));
            Assert.Equal(Resources.unitNotExistsError, (string)errors[5]["Message"]);
            Assert.Equal(Resources.passwordIcorrectError, (string)errors[6]["Message"]);
            Assert.Equal("provider_id", (string)Call(app, Admin, "POST", "user/provider", Person("seller1"))["Errors"].Single()["Field"]);
            Assert.Equal(404, Send(app, Admin, "application/json", "POST", "user/guest", "username=guest1").Item1);

            long employee = (long)Call(app, Admin, "POST", "user/employee", Person("worker1", "unit_id", unit))["Data"]["Id"];
            var seller = Call(app, Admin, "POST", "user/provider", Person("seller1", "provider_id", provider))["Data"];
            Assert.Equal("Acme", (string)seller["Provider"]["Name"]);
            Call(app, Admin, "POST", "user/admin", Person("admin2"));
            Assert.Equal(Resources.usernameExistsError, (string)Call(app, Admin, "POST", "user/admin", Person("Admin2"))["Errors"][0]["Message"]);
            Assert.Equal(4, Call(app, Admin, "GET", "user")["Data"].Count());

            Call(app, Admin, "PUT", "user/" + employee, Person("worker2", "unit_id", unit, "password", ""));
            var user = Call(app, Admin, "GET", "user/" + employee)["Data"];
            Assert.Equal("worker2", (string)user["Username"]);
            Assert.Equal("Sales", (string)user["Unit"]["Name"]);
            Assert.True((bool)Call(app, Auth("worker2"), "GET", "user/profile")["Success"]);

            Assert.Equal("Blocked", (string)Call(app, Admin, "PUT", "user/" + employee + "/block")["Data"]["Status"]);
            Assert.Equal(401, Send(app, Auth("worker2"), "application/json", "GET", "user/profile", null).Item1);
            Assert.Equal(404, Send(app, Admin, "application/json", "PUT", "user/" + employee + "/block", null).Item1);
            Assert.Equal("Active", (string)Call(app, Admin, "PUT", "user/" + employee + "/active")["Data"]["Status"]);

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
            Assert.Equal("email", (string)Call(app, worker, "PUT", "user/profile", Person("worker1", "unit_id", unit, "email", "x"))["Errors"].Single()["Field"]);

            Call(app, worker, "PUT", "user/profile", Person("worker1", "unit_id", unit, "first_name", "Joan", "password", "Other22!"));
            Assert.Equal("Joan", app.Scalar("SELECT first_name FROM user WHERE username = 'worker1'"));
            Assert.Equal(404, Send(app, worker, "application/json", "GET", "user", null).Item1);
            Assert.Equal(404, Send(app, worker, "application/json", "GET", "unit", null).Item1);
            Assert.Equal(404, Send(app, worker, "application/json", "GET", "provider", null).Item1);
        }

        [Fact]
        public void RefusesMissingOrUnknownCredentialsUnservedPathsAndNonJsonAccept()
        {
            var app = new App().SignInAsFirstAdmin();

            Assert.Equal(401, Send(app, null, "application/json", "GET", "unit", null).Item1);
            Assert.Equal(401, Send(app, "admin:Secret1!", "application/json", "GET", "unit", null).Item1);
            Assert.Equal(401, Send(app, Auth("nobody"), "application/json", "GET", "unit", null).Item1);
            Assert.Equal(404, Send(app, Admin, "application/json", "GET", "nothing", null).Item1);
            Assert.Equal(415, Send(app, Admin, "text/html", "GET", "unit", null).Item1);
            Assert.Equal(200, Send(app, Admin, null, "GET", "unit", null).Item1);
        }

        private static string Auth(string username, string password = "Secret1!")
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(username)) + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        }

        /// <summary>
        /// A valid user's fields with the given username; later pairs override or add fields.
        /// </summary>
        private static string[] Person(string username, params string[] fields)
        {
            var person = new[] { "username", username, "first_name", "Ann", "last_name", "Lee", "email", username + "@example.com", "phone_number", "+40 721 000 111", "password", "Secret1!" }.ToList();
            for (int i = 0; i < fields.Length; i += 2)
            {
                int at = person.IndexOf(fields[i]);
                if (at >= 0 && at % 2 == 0)
                    person[at + 1] = fields[i + 1];
                else
                    person.AddRange(new[] { fields[i], fields[i + 1] });
            }
            return person.ToArray();
        }

        /// <summary>
        /// Sends a form-encoded call (fields as name, value pairs) and returns the JSON answer of a 200.
        /// </summary>
        private static JObject Call(App app, string auth, string method, string path, params string[] fields)
        {
            var body = string.Join("&", Enumerable.Range(0, fields.Length / 2).Select(i => fields[2 * i] + "=" + Uri.EscapeDataString(fields[2 * i + 1])));
            var answer = Send(app, auth, "application/json", method, path, body);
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
            if (!string.IsNullOrEmpty(body))
                request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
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
