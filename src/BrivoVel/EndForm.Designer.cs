using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BrivoVel
{
    public partial class EndForm
    {
        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private IContainer components;

        private Label windowTitle;
        private Label lMessage;
        private Label bBack;
        private Label bClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            windowTitle = new Label();
            lMessage = new Label();
            bBack = new Label();
            bClose = new Label();
            SuspendLayout();
            // 
            // windowTitle
            // 
            windowTitle.BackColor = Color.FromArgb(23, 25, 31);
            windowTitle.Dock = DockStyle.Top;
            windowTitle.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, 238);
            windowTitle.ForeColor = Color.White;
            windowTitle.Name = "windowTitle";
            windowTitle.Size = new Size(400, 32);
            windowTitle.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lMessage
            // 
            lMessage.ForeColor = Color.White;
            lMessage.Location = new Point(12, 48);
            lMessage.Name = "lMessage";
            lMessage.Size = new Size(376, 60);
            lMessage.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // bBack
            // 
            bBack.BackColor = Color.FromArgb(36, 201, 133);
            bBack.ForeColor = Color.White;
            bBack.Location = new Point(12, 120);
            bBack.Name = "bBack";
            bBack.Size = new Size(240, 27);
            bBack.Text = "Back to the competition";
            bBack.TextAlign = ContentAlignment.MiddleCenter;
            bBack.Click += bBack_Click;
            // 
            // bClose
            // 
            bClose.BackColor = Color.FromArgb(247, 84, 85);
            bClose.ForeColor = Color.White;
            bClose.Location = new Point(264, 120);
            bClose.Name = "bClose";
            bClose.Size = new Size(124, 27);
            bClose.Text = "Close";
            bClose.TextAlign = ContentAlignment.MiddleCenter;
            bClose.Click += bClose_Click;
            // 
            // EndForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(35, 39, 48);
            ClientSize = new Size(400, 160);
            Controls.Add(bClose);
            Controls.Add(bBack);
            Controls.Add(lMessage);
            Controls.Add(windowTitle);
            Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, 238);
            FormBorderStyle = FormBorderStyle.None;
            Name = "EndForm";
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.Manual;
            Text = "End";
            ResumeLayout(false);
        }
    }
}
