/*
 * Runs the borderless main window. When a user is set, Load wraps the embedded browser in a
 * CompetitionManager, listens for its connection, identify and end-of-competition events, and
 * starts web services only if a competition is already in progress; with no user the form closes
 * at once. Ending a competition hides this window behind an EndForm, which either restarts the
 * services or closes this form. Toolbar icons launch external tools from beside the startup
 * folder, reset data or open helper forms. A one-second timer pushes external server addresses to
 * the manager a single time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using BrivoVel.Core;
using BrivoVel.Properties;

namespace BrivoVel
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Drag state for the custom title bar: set on MouseDown, cleared on MouseUp. The point is
        /// relative to whichever control took the press, the bar or the title label.
        /// </summary>
        private bool windowBarMove;
        private Point windowBarFirstPoint;

        /// <summary>
        /// Bounds saved before the custom maximize and restored on the next toggle; IsMaximized
        /// tracks this toggle rather than WindowState.
        /// </summary>
        private Rectangle NormalBounds;
        private bool IsMaximized;

        /// <summary>
        /// Non-null while an EndForm exists; reset to null only when the user returns to the
        /// competition.
        /// </summary>
        private EndForm endForm;
        private CompetitionManager Manager;
        /// <summary>
        /// Startup folder with exactly one trailing backslash; set only in Load when a user exists.
        /// </summary>
        private string AppPath;

        /// <summary>
        /// Non-null while the Base64 window is open, so repeated clicks reuse one instance.
        /// </summary>
        private Base64Form base64Form;

        public MainForm()
        {
            SetStyle(
                ControlStyles.OptimizedDoubleBuffer,
                true
            );

            InitializeComponent();

            windowTitle.Text = Resources.windowTitle;
            Text = Text + " [version " + Settings.AppVersion + "]";

            toolTip.SetToolTip(bMessages, "Messages");
            toolTip.SetToolTip(bResetData, "Reset data");
            toolTip.SetToolTip(bHelp, "Help");
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            if (Settings.User != null)
            {
                // TrimEnd then append gives one backslash either way: both "C:\App" and "C:\App\"
                // become "C:\App\".
                AppPath = Application.StartupPath.TrimEnd('\\') + '\\';
                var args = Environment.GetCommandLineArgs();

                // args[0] is the executable path, so only a single extra argument is read as the
                // port; none or several keep 8080.
                var port = 8080;
                if (args.Length == 2)
                {
                    // TryParse sets port to 0 when it fails, so a non-numeric argument is given the
                    // 8080 default back.
                    if (!int.TryParse(args[1], out port)) port = 8080;
                }

                // Handlers are attached before InitWebServices, so any event it raises reaches
                // them.
                Manager = new CompetitionManager(viewBox, Resources.ResourceManager, AppPath, port);
                Manager.ConnectionChangeStatus += Manager_ConnectionChangeStatus;
                Manager.IdentifyCompleted += Manager_IdentifyCompleted;
                Manager.EndCompetition += Manager_EndCompetition;
                Manager.InitWebServices();

                lUserName.Text = Settings.User.ToString();
                // The Messages button stays hidden (its designer default) only for the user
                // identifier "BrivoVel".
                bMessages.Visible = !(new[] { "BrivoVel" }).Contains(Settings.User.Identifier);

                // Non-admins lose the reporter, help and status controls, and the remaining icons
                // shift 176 px right to close the gap, e.g. bBase64 from x=756 to x=932.
                if (!Settings.User.IsAdmin)
                {
                    bRunReporter.Visible = bHelp.Visible = status.Visible = false;

                    bBase64.Left += 176;
                    bMessages.Left += 176;
                    bResetData.Left += 176;
                }

                if (Settings.CompetitionInProgress)
                {
                    Manager.StartWebServices();
                }
            }
            else
            {
                Close();
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // Shown runs after Load, so Manager is built here whenever a user existed.
            if (!Settings.CompetitionInProgress)
            {
                Manager.End();
            }
        }

        /// <summary>
        /// Any status other than Online or Busy is shown as offline.
        /// </summary>
        private void Manager_ConnectionChangeStatus(object sender, ConnectionStatus connectionStatus)
        {
            if (connectionStatus == ConnectionStatus.Online)
            {
                status.Image = Resources.status_online;
                toolTip.SetToolTip(status, "Server status: online");
            }
            else if (connectionStatus == ConnectionStatus.Busy)
            {
                status.Image = Resources.status_busy;
                toolTip.SetToolTip(status, "Server status: is busy");
            }
            else
            {
                status.Image = Resources.status_offline;
                toolTip.SetToolTip(status, "Server status: offline");
            }
        }

        private void Manager_IdentifyCompleted(object sender)
        {
            // Settings.User may change during identification, so the name label is refreshed from
            // it.
            lUserName.Text = Settings.User.ToString();
        }

        private void Manager_EndCompetition(object sender)
        {
            // The main window is hidden, not closed, so it can come back if the user returns to
            // the competition.
            Hide();

            if (endForm == null)
            {
                endForm = new EndForm();
                // The handler is attached once, when the EndForm is created. Returning resets
                // endForm so the next end builds a fresh one; otherwise this form closes, which
                // stops the web services in FormClosing.
                endForm.FormClosed += (internalSender, e) =>
                {
                    if (endForm.BackToCompetition)
                    {
                        endForm = null;
                        Show();

                        Settings.CompetitionInProgress = true;

                        if (Settings.ExternalServerAddress)
                        {
                            // The timer is disabled first, as in its Tick, so the addresses are
                            // pushed only once.
                            tServerAddressController.Enabled = false;
                            Manager.UpdateWebServiceAddresses();
                        }

                        Manager.StartWebServices();
                    }
                    else
                    {
                        Close();
                    }
                };
            }

            endForm.Show();

            // Centres over this window: main at (100,50) sized 1000x700 with a 400x300 EndForm
            // gives Left 100+300=400 and Top 50+200=250.
            endForm.Left = Left + (Width - endForm.Width) / 2;
            endForm.Top = Top + (Height - endForm.Height) / 2;
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes and backslash-escapes inner quotes, so ab"c becomes
            // "ab\"c"; null becomes "".
            return '"' + (value ?? string.Empty).Replace("\"", "\\\"") + '"';
        }

        private void bMessages_Click(object sender, EventArgs e)
        {
            if (File.Exists(AppPath + "..\\TestingCupChat\\chat.exe"))
            {
                // The chat tool is resolved from the startup folder's parent and receives the
                // quoted user identifier plus a fixed second token.
                Process.Start(AppPath + "..\\TestingCupChat\\chat.exe", QuoteArgument(Settings.User.Identifier) + " MrBuggy2019");
            }
            else
            {
                MessageBox.Show("The file \"Chat.exe\" is missing.", Resources.windowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void bResetData_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(Resources.resetDataMessage, Resources.windowTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Data is reset only on an explicit Yes.
                Manager.ResetData();
            }
        }

        private void bHelp_Click(object sender, EventArgs e)
        {
            // Shown modally; the using block disposes the help form once it is closed.
            using (var form = new HelpForm(Resources.help_main))
            {
                form.ShowDialog();
            }
        }

        private void bMinimize_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Windows lets the form overlap the taskbar when maximized with no border, so maximize is
        /// emulated by setting Bounds to the primary screen's working area. A double-click on the
        /// title bar also routes here.
        /// </summary>
        private void bMaximize_Click(object sender, EventArgs e)
        {
            if (IsMaximized)
            {
                IsMaximized = false;
                Bounds = NormalBounds;
            }
            else
            {
                IsMaximized = true;
                NormalBounds = Bounds;
                Bounds = Screen.PrimaryScreen.WorkingArea;
            }
        }

        private void bClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void bMessages_MouseEnter(object sender, EventArgs e)
        {
            bMessages.Image = Resources.messages_hover;
        }

        private void bMessages_MouseLeave(object sender, EventArgs e)
        {
            bMessages.Image = Resources.messages;
        }

        private void bResetData_MouseEnter(object sender, EventArgs e)
        {
            bResetData.Image = Resources.reset_data_hover;
        }

        private void bResetData_MouseLeave(object sender, EventArgs e)
        {
            bResetData.Image = Resources.reset_data;
        }

        private void bHelp_MouseEnter(object sender, EventArgs e)
        {
            bHelp.Image = Resources.help_hover;
        }

        private void bHelp_MouseLeave(object sender, EventArgs e)
        {
            bHelp.Image = Resources.help;
        }

        private void blueButton_MouseEnter(object sender, EventArgs e)
        {
            var label = sender as Label;

            // The hover colour is applied only to enabled labels, but leaving always restores the
            // normal colour.
            if (label.Enabled)
            {
                label.BackColor = Color.FromArgb(56, 83, 147);
            }
        }

        private void blueButton_MouseLeave(object sender, EventArgs e)
        {
            var label = sender as Label;

            label.BackColor = Color.FromArgb(36, 53, 93);
        }

        private void redButton_MouseEnter(object sender, EventArgs e)
        {
            var label = sender as Label;
            // Hover darkens the red; leave restores the designer's 247,84,85 background.
            label.BackColor = Color.FromArgb(231, 52, 52);
        }

        private void redButton_MouseLeave(object sender, EventArgs e)
        {
            var label = sender as Label;
            label.BackColor = Color.FromArgb(247, 84, 85);
        }

        private void greenButton_MouseEnter(object sender, EventArgs e)
        {
            var label = sender as Label;
            label.BackColor = Color.FromArgb(19, 160, 102);
        }

        private void greenButton_MouseLeave(object sender, EventArgs e)
        {
            var label = sender as Label;
            label.BackColor = Color.FromArgb(36, 201, 133);
        }

        private void bMinimize_MouseEnter(object sender, EventArgs e)
        {
            // Each window-button handler swaps the image on the sending PictureBox.
            var pictureBox = sender as PictureBox;
            pictureBox.Image = Resources.minimize_hover;
        }

        private void bMinimize_MouseLeave(object sender, EventArgs e)
        {
            var pictureBox = sender as PictureBox;
            pictureBox.Image = Resources.minimize;
        }

        private void bMaximize_MouseEnter(object sender, EventArgs e)
        {
            var pictureBox = sender as PictureBox;
            pictureBox.Image = Resources.maximize_hover;
        }

        private void bMaximize_MouseLeave(object sender, EventArgs e)
        {
            var pictureBox = sender as PictureBox;
            pictureBox.Image = Resources.maximize;
        }

        private void bClose_MouseEnter(object sender, EventArgs e)
        {
            var pictureBox = sender as PictureBox;
            pictureBox.Image = Resources.close_hover;
        }

        private void bClose_MouseLeave(object sender, EventArgs e)
        {
            var pictureBox = sender as PictureBox;
            pictureBox.Image = Resources.close;
        }

        private void windowBar_MouseDown(object sender, MouseEventArgs e)
        {
            windowBarFirstPoint = e.Location;
            windowBarMove = true;
        }

        private void windowBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (windowBarMove)
            {
                // The form moves by the pointer's offset from the press point. Pressed at (50,10)
                // and now at (60,12), it moves +10,+2, which puts the pointer back at (50,10)
                // relative to the bar, so each move applies only the newest delta.
                Location = new Point(
                    Location.X - (windowBarFirstPoint.X - e.Location.X),
                    Location.Y - (windowBarFirstPoint.Y - e.Location.Y)
                );
            }
        }

        private void windowBar_MouseUp(object sender, MouseEventArgs e)
        {
            windowBarMove = false;
        }

        private void tServerAddressController_Tick(object sender, EventArgs e)
        {
            // Manager is null until Load builds it, so the update waits for it, then the timer
            // disables itself and fires once.
            if (Settings.ExternalServerAddress && Manager != null)
            {
                tServerAddressController.Enabled = false;
                Manager.UpdateWebServiceAddresses();
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Manager stays null when no user was set, so there is nothing to stop then.
            if (Manager != null)
            {
                Manager.StopWebServices();
            }
        }

        private void testCharterDescription_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+A without Alt selects all text in the sending TextBox.
            if (e.Control && !e.Alt && e.KeyCode == Keys.A)
            {
                (sender as TextBox).SelectAll();
            }
        }

        private void bRunReporter_Click(object sender, EventArgs e)
        {
            if (File.Exists(AppPath + "..\\TestingCupReport\\TestingCupReport.exe"))
            {
                // The reporter gets the quoted identifier, a fixed token and the quoted phone
                // number as three arguments.
                Process.Start(AppPath + "..\\TestingCupReport\\TestingCupReport.exe", QuoteArgument(Settings.User.Identifier) + " MrBuggy2019 " + QuoteArgument(Settings.User.PhoneNumber));
            }
            else
            {
                MessageBox.Show("The file \"TestingCupReport.exe\" is missing.", Resources.windowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void bBase64_Click(object sender, EventArgs e)
        {
            if (base64Form == null)
            {
                base64Form = new Base64Form();
                // Closing the Base64 window clears the reference so the next click builds a new
                // one, and shows this form.
                base64Form.FormClosed += (internalSender, args) =>
                {
                    base64Form = null;
                    Show();
                };
            }

            base64Form.Show();

            base64Form.Left = Left + (Width - base64Form.Width) / 2;
            base64Form.Top = Top + (Height - base64Form.Height) / 2;
        }

        private void bBase64_MouseEnter(object sender, EventArgs e)
        {
            // Swaps in the hover icon; MouseLeave restores the normal one.
            bBase64.Image = Resources.base64_hover;
        }

        private void bBase64_MouseLeave(object sender, EventArgs e)
        {
            bBase64.Image = Resources.base64;
        }
    }
}
