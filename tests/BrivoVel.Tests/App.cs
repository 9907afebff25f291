using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using BrivoVel.Core;
using BrivoVel.Properties;
using Xunit;

// The pages share the program's static state (document, connection, signed-in user).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivoVel.Tests
{
    /// <summary>
    /// The program's pages as MainForm joins them: a browser control and a CompetitionManager over
    /// a new database in a folder of its own. Values are typed and clicks given as a user would.
    /// </summary>
    internal sealed class App
    {
        public readonly string Dir;
        public readonly int Port;
        public readonly WebBrowser Browser;
        public readonly CompetitionManager Manager;
        private int Loaded;

        static App()
        {
            // Each App's API server keeps a pool thread waiting for requests until the run ends.
            // Mono adds a pool thread only every (busy threads x 1 s) while the CPU is busy, so on
            // a loaded or cold run a later call could wait past the tests' 10 s for a thread.
            ThreadPool.SetMinThreads(200, 200);
        }

        public App()
        {
            Dir = Path.Combine(Path.GetTempPath(), "brivovel-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Dir);
            Port = FreePort();
            Browser = new WebBrowser();
            Manager = new CompetitionManager(Browser, Resources.ResourceManager, Dir, Port);
            // The program's own handler, subscribed first, has run the page's Init by then.
            Browser.DocumentCompleted += (sender, e) => Loaded++;
            Assert.True(Pump.Until(() => Loaded > 0 && Has("save")), "The first-run page did not open.");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public HtmlDocument Document => HTMLView.Document;

        public bool Has(string id) => Document?.GetElementById(id) != null;

        public HtmlElement this[string id] => Document.GetElementById(id);

        public string Text(string id) => this[id].InnerText ?? string.Empty;

        public string Value(string id) => this[id].GetAttribute("value");

        public void Type(string id, string value) => this[id].SetAttribute("value", value);

        public void Click(string id)
        {
            this[id].RaiseEvent("onclick");
        }

        /// <summary>
        /// Clicks the element and waits for the page that follows to load and run its Init.
        /// </summary>
        public void Open(string id, string expectedId)
        {
            Load(() => Click(id), expectedId);
        }

        /// <summary>
        /// Does what changes the page and waits for the next page's Init.
        /// </summary>
        public void Load(System.Action action, string expectedId)
        {
            int loaded = Loaded;
            action();
            Assert.True(Pump.Until(() => Loaded > loaded && Has(expectedId)), "No page with '" + expectedId + "' came.");
        }

        /// <summary>
        /// Creates the first user on the first-run page and signs in with it.
        /// </summary>
        public App SignInAsFirstAdmin(string username = "admin", string password = "Secret1!")
        {
            Type("username", username);
            Type("password", password);
            Type("confirm_password", password);
            Open("save", "login");
            return SignIn(username, password);
        }

        public App SignIn(string username, string password)
        {
            Type("username", username);
            Type("password", password);
            Open("login", "menu_logout");
            return this;
        }

        public object Scalar(string sql, params object[] values)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Dir + "brivovel.sqlite; Version=3;"))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("p" + i, values[i]);
                    return command.ExecuteScalar();
                }
            }
        }
    }
}
