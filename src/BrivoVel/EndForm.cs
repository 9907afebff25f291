using System;
using System.Windows.Forms;
using BrivoVel.Properties;

namespace BrivoVel
{
    /// <summary>
    /// Shown when the session has ended. BackToCompetition tells, once the form is closed,
    /// whether the user chose to return to the competition.
    /// </summary>
    public partial class EndForm : Form
    {
        public bool BackToCompetition { get; private set; }

        public EndForm()
        {
            InitializeComponent();
            windowTitle.Text = Resources.windowTitle;
            lMessage.Text = Resources.endCompetitionMessage;
        }

        private void bBack_Click(object sender, EventArgs e)
        {
            BackToCompetition = true;
            Close();
        }

        private void bClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
