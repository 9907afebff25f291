/*
 * Lets the user Base64-encode and decode short strings in a borderless window. The designer wires
 * the events: typing in an input box enables or disables its button, and clicking the button
 * passes the trimmed input to Custom.Text, putting the result in a read-only box. The title bar
 * and title label share drag handlers, which keep windowBarMove and windowBarFirstPoint between a
 * press and its release.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BrivoVel.Custom;
using BrivoVel.Properties;

namespace BrivoVel
{
    public partial class Base64Form : Form
    {
        /// <summary>
        /// True only between a press and a release on the title bar or its label, so plain hovering
        /// never moves the window.
        /// </summary>
        private bool windowBarMove;
        /// <summary>
        /// Cursor position at the press, relative to the pressed control; each move is measured
        /// against it.
        /// </summary>
        private Point windowBarFirstPoint;

        public Base64Form()
        {
            InitializeComponent();
            // Replaces the designer's title text with the resource string that also captions the
            // decode error box.
            windowTitle.Text = Resources.windowTitle;

        }

        private void blueButton_MouseEnter(object sender, EventArgs e)
        {
            (sender as Label).BackColor = Color.FromArgb(56, 83, 147);
        }

        private void blueButton_MouseLeave(object sender, EventArgs e)
        {
            (sender as Label).BackColor = Color.FromArgb(36, 53, 93);
        }

        private void redButton_MouseEnter(object sender, EventArgs e)
        {
            (sender as Label).BackColor = Color.FromArgb(231, 52, 52);
        }

        private void redButton_MouseLeave(object sender, EventArgs e)
        {
            (sender as Label).BackColor = Color.FromArgb(247, 84, 85);
        }

        private void bClose_MouseEnter(object sender, EventArgs e)
        {
            (sender as PictureBox).Image = Resources.close_hover;
        }

        private void bClose_MouseLeave(object sender, EventArgs e)
        {
            (sender as PictureBox).Image = Resources.close;
        }

        private void windowBar_MouseDown(object sender, MouseEventArgs e)
        {
            windowBarFirstPoint = e.Location;
            windowBarMove = true;
        }

        /// <summary>
        /// Shifts the form by the cursor's offset from the press point, keeping the grab point
        /// under the cursor; e.g. press at (10,5), cursor at (14,3) moves the form 4 right and 2
        /// up.
        /// </summary>
        private void windowBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (windowBarMove)
                Location = new Point(Location.X - (windowBarFirstPoint.X - e.Location.X),
                    Location.Y - (windowBarFirstPoint.Y - e.Location.Y));
        }

        private void windowBar_MouseUp(object sender, MouseEventArgs e)
        {
            windowBarMove = false;
        }

        private void bClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void bEncode_Click(object sender, EventArgs e)
        {
            // Writing the trimmed text back raises TextChanged, which re-checks whether bEncode
            // stays enabled.
            tbPlainText.Text = tbPlainText.Text.Trim();
            tbEncodedText.Text = Custom.Text.Base64Encode(tbPlainText.Text);
        }

        private void bDecode_Click(object sender, EventArgs e)
        {
            tbTextToDecode.Text = tbTextToDecode.Text.Trim();

            // Any exception from decoding counts as bad input: the old result is cleared and an
            // error box shown.
            try
            {
                tbDecodedText.Text= Custom.Text.Base64Decode(tbTextToDecode.Text);
            }
            catch
            {
                tbDecodedText.Clear();
                MessageBox.Show(Resources.incorrectInput, Resources.windowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        private void tbPlainText_TextChanged(object sender, EventArgs e)
        {
           // Whitespace-only input counts as empty, matching the trim done on click.
           bEncode.Enabled = tbPlainText.Text.Trim().Length > 0;
        }

        private void tbTextToDecode_TextChanged(object sender, EventArgs e)
        {
            bDecode.Enabled = tbTextToDecode.Text.Trim().Length > 0;
        }

        /// <summary>
        /// Wired to tbEncodedText, so one click selects the whole result for copying.
        /// </summary>
        private void textBox_Click(object sender, EventArgs e)
        {
            (sender as TextBox).SelectAll();
        }
    }
}
