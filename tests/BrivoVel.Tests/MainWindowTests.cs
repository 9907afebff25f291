/*
 * Starts the main window as the program does and drives it by raising its controls' events through
 * reflection. An HttpListener on a free local port stands in for the web service. The listener's
 * task records each request path and answers from the identifier and the ended flag. The window's
 * status tooltip is recorded at Load and after each connection change. A window timer closes
 * message boxes and the help window and records what they showed. Each test ends with Dispose
 * restoring the shared Settings, and the tests of this class run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using BrivoVel.Core;
using BrivoVel.Properties;
using Xunit;

namespace BrivoVel.Tests
{
    /// <summary>
    /// The main window changes Settings (static, one per process), so its tests run alone.
    /// </summary>
    [CollectionDefinition("MainWindow", DisableParallelization = true)]
    public class MainWindowCollection
    {
    }

    /// <summary>
    /// The main window as the program starts it, against a listener playing the web-service
    /// server (identify answers "ok|Anna Admin" for admin01, ping "pong|1" or "pong|0" once
    /// ended, "error|unknown" for anyone else). Settings' server address is pointed at it in
    /// memory. Message boxes and the help window are closed by a timer that records them.
    /// </summary>
    [Collection("MainWindow")]
    public class MainWindowTests : IDisposable
    {
        /// <summary>
        /// Tooltip texts of the status picture for each connection state.
        /// </summary>
        private const string Online = "Server status: online", Busy = "Server status: is busy", Offline = "Server status: offline";

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Paths of the requests the listener received, added under a lock by its task.
        /// </summary>
        private readonly List<string> requests = new List<string>();
        /// <summary>
        /// Text of each message box and a note for each help window, as the timer closed them.
        /// </summary>
        private readonly List<string> dialogs = new List<string>();
        private readonly System.Windows.Forms.Timer dialogCloser = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly List<string> statuses = new List<string>();
        /// <summary>
        /// Set by the tests and read by the listener's task, so the ping answer can change
        /// mid-test.
        /// </summary>
        private volatile bool ended;

        public MainWindowTests()
        {
            // A port found free at start, so the listener does not clash with others.
            string address = "http://localhost:" + App.FreePort() + "/";
            listener.Prefixes.Add(address);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // Blocks until a request arrives; once the listener stops it throws, the
                        // catch swallows that, and the loop then sees IsListening false.
                        var context = listener.GetContext();
                        // The request body is read as form-encoded fields, of which only
                        // identifier is used.
                        var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                        string path = context.Request.Url.AbsolutePath;
                        lock (requests)
                            requests.Add(path);
                        // Evaluated per request, so setting ended between pings changes only the
                        // answers that follow.
                        string answer = form["identifier"] != "admin01" ? "error|unknown" : path == "/identify" ? "ok|Anna Admin" : ended ? "pong|0" : "pong|1";
                        byte[] body = Encoding.UTF8.GetBytes(answer);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            // Changes the in-memory configuration only; Dispose puts an empty address back.
            Config().AppSettings.Settings["ServerAddress"].Value = address;

            dialogCloser.Tick += (sender, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Mono's message box is an internal form type, found by its name, and its text
                    // comes from a private field.
                    if (open.GetType().Name == "MessageBoxForm")
                    {
                        dialogs.Add(Field<string>(open, "msgbox_text"));
                        open.Close();
                    }
                    else if (open is HelpForm)
                    {
                        // The help window is noted with whether its picture is set, then closed by
                        // clicking the picture.
                        dialogs.Add(Field<PictureBox>(open, "pbHelp").Image == null ? "help without picture" : "help");
                        Raise(Field<PictureBox>(open, "pbHelp"), "Click");
                    }
                }
            };
            dialogCloser.Start();
            // Clears any name that an earlier test's identify left.
            Settings.User.FullName = null;
        }

        public void Dispose()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                open.Close();
            // Waits up to 2 seconds, pumping messages, for the closes to finish.
            Pump.Until(() => Application.OpenForms.Count == 0, 2000);
            dialogCloser.Dispose();
            listener.Stop();
            listener.Close();
            // Puts back the values each test expects at start: admin01, an admin, no server
            // address, and competition in progress.
            Settings.User.Identifier = "admin01";
            Settings.User.IsAdmin = true;
            Config().AppSettings.Settings["ServerAddress"].Value = "";
            Settings.CompetitionInProgress = true;
        }

        [Fact]
        public void AnAdminIsIdentifiedAndTheStatusFollowsTheRequests()
        {
            var form = Start();
            // The label shows the name from identify followed by the identifier in parentheses.
            Assert.True(Pump.Until(() => Field<Label>(form, "lUserName").Text == "Anna Admin (admin01)" && statuses.Last() == Online));
            // Busy is recorded at Load, Online after the answers arrive.
            Assert.Equal(new[] { Busy, Online }, statuses);
            // Sorted because the two requests may reach the listener in either order.
            Assert.Equal(new[] { "/identify", "/ping" }, requests.OrderBy(x => x));

            listener.Stop();
            // With the listener stopped, the forced ping fails: Busy, then Offline.
            PingNow(form);
            Assert.True(Pump.Until(() => statuses.Last() == Offline));
            Assert.Equal(new[] { Busy, Online, Busy, Offline }, statuses);
        }

        [Fact]
        public void AParticipantTheServerDoesNotKnowStaysOffline()
        {
            Settings.User.Identifier = "nobody";
            var form = Start();

            // Both requests still go out, but with error|unknown the status ends Offline and the
            // label keeps only the identifier.
            Assert.True(Pump.Until(() => requests.Count == 2 && statuses.Last() == Offline));
            Assert.Equal(new[] { Busy, Offline }, statuses);
            Assert.Equal("nobody", Field<Label>(form, "lUserName").Text);
        }

        [Fact]
        public void EndingTheSessionOpensTheEndFormWhichGoesBackToTheCompetitionOrClosesTheProgram()
        {
            var form = Start();
            Assert.True(Pump.Until(() => statuses.Last() == Online));

            ended = true;
            PingNow(form);
            // pong|0 hides the main window, shows the end form and clears CompetitionInProgress.
            Assert.True(Pump.Until(() => EndForm() != null && !form.Visible));
            Assert.False(Settings.CompetitionInProgress);

            ended = false;
            int sent = requests.Count;
            // Back shows the main window again and sends identify and ping anew, two more
            // requests.
            Raise(Field<Label>(EndForm(), "bBack"), "Click");
            Assert.True(Pump.Until(() => form.Visible && requests.Count == sent + 2 && statuses.Last() == Online));
            Assert.True(Settings.CompetitionInProgress);
            Assert.Null(EndForm());

            ended = true;
            PingNow(form);
            Assert.True(Pump.Until(() => EndForm() != null));
            Raise(Field<Label>(EndForm(), "bClose"), "Click");
            // Close disposes the main window and leaves no form open.
            Assert.True(Pump.Until(() => form.IsDisposed && Application.OpenForms.Count == 0));
        }

        [Fact]
        public void AProgramStartedAfterTheEndOpensTheEndFormAtOnce()
        {
            Settings.CompetitionInProgress = false;
            var form = Start();

            Assert.True(Pump.Until(() => EndForm() != null && !form.Visible));
            // Pumps for half a second to give any request time to go out; none does.
            Pump.Until(() => false, 500);
            Assert.Empty(requests);
        }

        [Fact]
        public void ANonAdminIsIdentifiedButSendsNoPingAndHasNoReporterHelpOrStatus()
        {
            Settings.User.IsAdmin = false;
            var form = Start();
            Assert.True(Pump.Until(() => Field<Label>(form, "lUserName").Text == "Anna Admin (admin01)"));
            // A second of pumping shows that no ping follows identify.
            Pump.Until(() => false, 1000);

            Assert.Equal(new[] { "/identify" }, requests);
            Assert.True(form.Visible && Field<Control>(form, "bBase64").Visible);
            Assert.False(Field<Control>(form, "bRunReporter").Visible);
            Assert.False(Field<Control>(form, "bHelp").Visible);
            Assert.False(Field<Control>(form, "status").Visible);
        }

        [Fact]
        public void MessagesAndRunReporterStartTheirProgramsWithTheParticipant()
        {
            var form = Start();
            // In a test the start-up folder is the test runner's, so AppPath is set to the program's
            // folder, where the build puts the two programs beside it.
            string appPath = Path.GetDirectoryName(typeof(MainForm).Assembly.Location) + "/../../../../../src/BrivoVel/bin/Debug/net48\\";
            // AppPath is a private instance field, set by reflection after the window is shown and
            // before any click reads it.
            typeof(MainForm).GetField("AppPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, appPath);

            // Each button starts its program with the participant's identifier first; the report
            // program gets one argument more than the other.
            Assert.Equal(new[] { "admin01", "MrBuggy2019" }, Started(() => Raise(Field<Control>(form, "bMessages"), "Click"), "TestingCupChat\\chat.exe"));
            Assert.Equal(new[] { "admin01", "MrBuggy2019", "+40700000001" }, Started(() => Raise(Field<Control>(form, "bRunReporter"), "Click"), "TestingCupReport\\TestingCupReport.exe"));
            Assert.DoesNotContain(dialogs, x => x.Contains("missing"));
        }

        [Fact]
        public void AMissingProgramShowsItsMessage()
        {
            // The test runner's folder has no programs beside it.
            var form = Start();
            // Clears anything recorded at start so only the two button messages are compared.
            dialogs.Clear();

            Raise(Field<Control>(form, "bMessages"), "Click");
            Raise(Field<Control>(form, "bRunReporter"), "Click");

            // The messages come in the order of the clicks.
            Assert.Equal(new[] { "The file \"Chat.exe\" is missing.", "The file \"TestingCupReport.exe\" is missing." }, dialogs);
        }

        [Fact]
        public void TheBase64ToolEncodesAndDecodesAndRefusesTextThatIsNotBase64()
        {
            var form = Start();
            Raise(Field<Control>(form, "bBase64"), "Click");
            var tool = Application.OpenForms.OfType<Base64Form>().Single();
            dialogs.Clear();

            Field<TextBox>(tool, "tbPlainText").Text = "   ";
            // Whitespace-only text leaves encode disabled.
            Assert.False(Field<Label>(tool, "bEncode").Enabled);
            Field<TextBox>(tool, "tbPlainText").Text = " Zażółć gęślą ";
            Raise(Field<Label>(tool, "bEncode"), "Click");
            // Encoding trims the plain text in its own box and encodes the trimmed text.
            Assert.Equal("Zażółć gęślą", Field<TextBox>(tool, "tbPlainText").Text);
            Assert.Equal("WmHFvMOzxYLEhyBnxJnFm2zEhQ==", Field<TextBox>(tool, "tbEncodedText").Text);

            Field<TextBox>(tool, "tbTextToDecode").Text = "QmFzZTY0IHdvcmtz";
            Raise(Field<Label>(tool, "bDecode"), "Click");
            Assert.Equal("Base64 works", Field<TextBox>(tool, "tbDecodedText").Text);

            Field<TextBox>(tool, "tbTextToDecode").Text = "not base64!";
            // Text that is not Base64 shows the incorrectInput message and leaves the decoded box
            // empty.
            Raise(Field<Label>(tool, "bDecode"), "Click");
            Assert.Equal(new[] { Resources.incorrectInput }, dialogs);
            Assert.Equal("", Field<TextBox>(tool, "tbDecodedText").Text);

            Raise(Field<Control>(tool, "bClose"), "Click");
            // Closing disposes the tool, and the main window stays shown.
            Assert.True(tool.IsDisposed && form.Visible);
        }

        [Fact]
        public void HelpShowsItsPictureAndTheWindowMaximisesRestoresMovesAndCloses()
        {
            var form = Start();
            dialogs.Clear();
            Raise(Field<Control>(form, "bHelp"), "Click");
            // The help window was shown with its picture set.
            Assert.Equal(new[] { "help" }, dialogs);

            var normal = form.Bounds;
            Raise(Field<Control>(form, "bMaximize"), "Click");
            // Maximise fills the primary screen's working area; a second click restores the bounds
            // from before.
            Assert.Equal(Screen.PrimaryScreen.WorkingArea, form.Bounds);
            Raise(Field<Control>(form, "bMaximize"), "Click");
            Assert.Equal(normal, form.Bounds);

            var bar = Field<Control>(form, "windowBar");
            // Pressing at (10, 10) and moving to (60, 40) drags the window by (50, 30); once the
            // button is up, the move to (90, 90) no longer moves it.
            Raise(bar, "MouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            Raise(bar, "MouseMove", new MouseEventArgs(MouseButtons.Left, 0, 60, 40, 0));
            Raise(bar, "MouseUp", new MouseEventArgs(MouseButtons.Left, 1, 60, 40, 0));
            Raise(bar, "MouseMove", new MouseEventArgs(MouseButtons.None, 0, 90, 90, 0));
            Assert.Equal(new Point(normal.X + 50, normal.Y + 30), form.Location);

            Raise(Field<Control>(form, "bClose"), "Click");
            // Close disposes the window.
            Assert.True(Pump.Until(() => form.IsDisposed));
        }

        /// <summary>
        /// Creates and shows the main window as Program.Main does; the status tooltip is recorded
        /// after Load (the first requests have gone out) and at each change of the connection.
        /// </summary>
        private MainForm Start()
        {
            // As in the program, the requests' answers come back to this thread: Mono's
            // WindowsFormsSynchronizationContext posts through one control, made on the thread
            // that first created a control (another test's).
            var invoker = new Control();
            // CreateControl gives the control its handle on this thread.
            invoker.CreateControl();
            // invoke_control is a private static field of Mono's context.
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, invoker);
            var form = new MainForm();
            form.Load += (sender, e) =>
            {
                var status = Field<PictureBox>(form, "status");
                var toolTip = Field<ToolTip>(form, "toolTip");
                statuses.Add(toolTip.GetToolTip(status));
                // Each later tooltip is recorded after the manager reports a change.
                Field<CompetitionManager>(form, "Manager").ConnectionChangeStatus += (manager, connection) => statuses.Add(toolTip.GetToolTip(status));
            };
            form.Show();
            return form;
        }

        /// <summary>
        /// The ping timer's next tick, without waiting its 30 seconds.
        /// </summary>
        private static void PingNow(MainForm form)
        {
            // The timer sits in the manager's private wsrPing object; raising its Tick sends a
            // ping at once.
            Raise(Field<System.Windows.Forms.Timer>(Field<object>(Field<CompetitionManager>(form, "Manager"), "wsrPing"), "timer"), "Tick");
        }

        private static EndForm EndForm()
        {
            // Only a visible end form counts; SingleOrDefault throws if two are visible.
            return Application.OpenForms.OfType<EndForm>().SingleOrDefault(x => x.Visible);
        }

        /// <summary>
        /// The arguments of the process the action starts from the given program (read from
        /// /proc), which is then ended.
        /// </summary>
        private static string[] Started(System.Action action, string program)
        {
            // Directories in Linux's /proc present before the action, so only processes started
            // after it are searched.
            var before = new HashSet<string>(Directory.GetDirectories("/proc"));
            action();
            string[] args = null;
            Assert.True(Pump.Until(() =>
            {
                foreach (string process in Directory.GetDirectories("/proc").Where(x => !before.Contains(x)))
                {
                    // A process can end between listing and reading; its IOException is skipped
                    // and the search goes on.
                    try
                    {
                        // cmdline holds the arguments separated by NUL characters.
                        var line = File.ReadAllText(process + "/cmdline").Split('\0').ToList();
                        int index = line.FindIndex(x => x.EndsWith(program));
                        if (index >= 0)
                        {
                            // The arguments after the program's path, dropping the empty entry a
                            // trailing NUL leaves.
                            args = line.Skip(index + 1).Where(x => x.Length > 0).ToArray();
                            // The started program is killed so that no test leaves it running.
                            System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill();
                            return true;
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
                return false;
            }), program + " was not started.");
            return args;
        }

        private static Configuration Config()
        {
            // Settings keep their configuration in a private static Config field.
            return (Configuration)typeof(Settings).GetField("Config", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static T Field<T>(object target, string name)
        {
            // GetField on GetType with these flags finds no private fields of base classes, so the
            // field must be declared on the object's own type; an unknown name gives a
            // NullReferenceException.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Raises an event of a control or timer the way the message loop does (its protected OnX).
        /// </summary>
        private static void Raise(object target, string name, EventArgs args = null)
        {
            // The OnX method is looked up by the exact type of args, or EventArgs when none is
            // given, so a mouse event needs MouseEventArgs.
            target.GetType().GetMethod("On" + name, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { args?.GetType() ?? typeof(EventArgs) }, null)
                .Invoke(target, new object[] { args ?? EventArgs.Empty });
        }
    }
}
