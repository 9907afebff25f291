using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BrivoVel
{
    public partial class HelpForm
    {
        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private IContainer components;

        private PictureBox pbHelp;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pbHelp = new PictureBox();
            ((ISupportInitialize) pbHelp).BeginInit();
            SuspendLayout();
            // 
            // pbHelp
            // 
            pbHelp.Dock = DockStyle.Fill;
            pbHelp.Name = "pbHelp";
            pbHelp.SizeMode = PictureBoxSizeMode.Zoom;
            pbHelp.Click += pbHelp_Click;
            // 
            // HelpForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            ClientSize = new Size(800, 600);
            Controls.Add(pbHelp);
            Name = "HelpForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Help";
            ((ISupportInitialize) pbHelp).EndInit();
            ResumeLayout(false);
        }
    }
}
