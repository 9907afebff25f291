/*
 * Tests a repeating HTTP POST client against a local HttpListener. The first test checks that it
 * form-encodes parameters, sends Basic credentials, raises BeforeSend and then Completed on each
 * round, keeps repeating until Stop, and returns the reply without its leading byte-order mark.
 * The second test checks that an unreachable server raises Completed with an error and an empty
 * result.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Custom.Net;
using Xunit;

namespace BrivoVel.Tests
{
    public class WebServiceRequestTests
    {
        [Fact]
        public void PostsParametersWithCredentialsAndRepeatsUntilStopped()
        {
            int port = App.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            var bodies = new List<string>();
            string authorization = null;
            // Serves requests on a background task until the listener closes, recording each body
            // and the latest Authorization header.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    authorization = context.Request.Headers["Authorization"];
                    lock (bodies)
                        bodies.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                    byte[] answer = Encoding.UTF8.GetBytes("\uFEFFok|Ann Smith");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });

            var request = new WebServiceRequest("http://localhost:" + port + "/identify", 1);
            request.SetCredentials("user", "secret");
            request.Parameters.Add("identifier", "admin 01");
            var events = new List<string>();
            request.BeforeSend += sender => events.Add("send");
            request.Completed += (sender, e) => events.Add(e.Error == null ? e.Result : "error");

            request.Start();
            // Four events mean two full send-and-complete rounds, which shows the request repeats.
            Assert.True(Pump.Until(() => events.Count >= 4));
            request.Stop();
            int count = events.Count;
            // Keeps pumping for 1.5 seconds with a condition that never becomes true, so any round
            // fired after Stop would add events and fail the count check below.
            Pump.Until(() => false, 1500);
            listener.Close();

            Assert.Equal(new[] { "send", "ok|Ann Smith", "send", "ok|Ann Smith" }, events.GetRange(0, 4));
            Assert.Equal(count, events.Count);
            // The space in the value is form-encoded as a plus sign.
            Assert.Equal("identifier=admin+01", bodies[0]);
            Assert.Equal("Basic " + System.Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")), authorization);
        }

        [Fact]
        public void AnUnreachableServerCompletesWithAnError()
        {
            // Nothing listens on this port, so the connection attempt fails.
            var request = new WebServiceRequest("http://localhost:" + App.FreePort() + "/ping", 30);
            WebServiceRequestCompletedArgs result = null;
            request.Completed += (sender, e) => result = e;

            request.Start();
            Assert.True(Pump.Until(() => result != null));
            request.Stop();

            Assert.NotNull(result.Error);
            Assert.Equal(string.Empty, result.Result);
        }
    }
}
