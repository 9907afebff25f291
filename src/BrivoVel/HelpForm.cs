using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrivoVel
{
    /// <summary>
    /// Shows a help picture; a click on it closes the form.
    /// </summary>
    public partial class HelpForm : Form
    {
        public HelpForm(Image image)
        {
            InitializeComponent();
            pbHelp.Image = image;
        }

        private void pbHelp_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
