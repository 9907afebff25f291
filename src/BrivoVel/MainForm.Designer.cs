namespace BrivoVel
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.window = new System.Windows.Forms.Panel();
            this.viewBox = new System.Windows.Forms.WebBrowser();
            this.pFooter = new System.Windows.Forms.Panel();
            this.status = new System.Windows.Forms.PictureBox();
            this.pNavigation = new System.Windows.Forms.Panel();
            this.bBase64 = new System.Windows.Forms.PictureBox();
            this.bRunReporter = new System.Windows.Forms.Label();
            this.bHelp = new System.Windows.Forms.PictureBox();
            this.bResetData = new System.Windows.Forms.PictureBox();
            this.bMessages = new System.Windows.Forms.PictureBox();
            this.lUserName = new System.Windows.Forms.Label();
            this.pbLogo = new System.Windows.Forms.PictureBox();
            this.windowBar = new System.Windows.Forms.Panel();
            this.bClose = new System.Windows.Forms.PictureBox();
            this.bMaximize = new System.Windows.Forms.PictureBox();
            this.bMinimize = new System.Windows.Forms.PictureBox();
            this.windowTitle = new System.Windows.Forms.Label();
            this.tServerAddressController = new System.Windows.Forms.Timer(this.components);
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.window.SuspendLayout();
            this.pFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.status)).BeginInit();
            this.pNavigation.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.bBase64)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bHelp)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bResetData)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bMessages)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).BeginInit();
            this.windowBar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.bClose)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bMaximize)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bMinimize)).BeginInit();
            this.SuspendLayout();
            // 
            // window
            // 
            this.window.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.window.Controls.Add(this.viewBox);
            this.window.Controls.Add(this.pFooter);
            this.window.Controls.Add(this.pNavigation);
            this.window.Controls.Add(this.windowBar);
            this.window.Dock = System.Windows.Forms.DockStyle.Fill;
            this.window.Location = new System.Drawing.Point(0, 0);
            this.window.Name = "window";
            this.window.Size = new System.Drawing.Size(1000, 700);
            this.window.TabIndex = 0;
            // 
            // viewBox
            // 
            this.viewBox.AllowWebBrowserDrop = false;
            this.viewBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.viewBox.IsWebBrowserContextMenuEnabled = false;
            this.viewBox.Location = new System.Drawing.Point(0, 108);
            this.viewBox.MinimumSize = new System.Drawing.Size(20, 20);
            this.viewBox.Name = "viewBox";
            this.viewBox.Size = new System.Drawing.Size(998, 558);
            this.viewBox.TabIndex = 7;
            // 
            // pFooter
            // 
            this.pFooter.BackColor = System.Drawing.Color.Black;
            this.pFooter.Controls.Add(this.status);
            this.pFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pFooter.Location = new System.Drawing.Point(0, 666);
            this.pFooter.Name = "pFooter";
            this.pFooter.Size = new System.Drawing.Size(998, 32);
            this.pFooter.TabIndex = 9;
            // 
            // status
            // 
            this.status.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.status.Image = global::BrivoVel.Properties.Resources.status_offline;
            this.status.Location = new System.Drawing.Point(974, 8);
            this.status.Name = "status";
            this.status.Size = new System.Drawing.Size(16, 16);
            this.status.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.status.TabIndex = 35;
            this.status.TabStop = false;
            // 
            // pNavigation
            // 
            this.pNavigation.BackColor = System.Drawing.Color.Black;
            this.pNavigation.Controls.Add(this.bBase64);
            this.pNavigation.Controls.Add(this.bRunReporter);
            this.pNavigation.Controls.Add(this.bHelp);
            this.pNavigation.Controls.Add(this.bResetData);
            this.pNavigation.Controls.Add(this.bMessages);
            this.pNavigation.Controls.Add(this.lUserName);
            this.pNavigation.Controls.Add(this.pbLogo);
            this.pNavigation.Dock = System.Windows.Forms.DockStyle.Top;
            this.pNavigation.Location = new System.Drawing.Point(0, 32);
            this.pNavigation.Name = "pNavigation";
            this.pNavigation.Size = new System.Drawing.Size(998, 76);
            this.pNavigation.TabIndex = 8;
            // 
            // bBase64
            // 
            this.bBase64.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Right)));
            this.bBase64.Image = global::BrivoVel.Properties.Resources.base64;
            this.bBase64.Location = new System.Drawing.Point(756, 25);
            this.bBase64.Name = "bBase64";
            this.bBase64.Size = new System.Drawing.Size(25, 25);
            this.bBase64.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.bBase64.TabIndex = 36;
            this.bBase64.TabStop = false;
            this.bBase64.Click += new System.EventHandler(this.bBase64_Click);
            this.bBase64.MouseEnter += new System.EventHandler(this.bBase64_MouseEnter);
            this.bBase64.MouseLeave += new System.EventHandler(this.bBase64_MouseLeave);
            // 
            // bRunReporter
            // 
            this.bRunReporter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bRunReporter.BackColor = System.Drawing.Color.FromArgb(247, 84, 85);
            this.bRunReporter.Cursor = System.Windows.Forms.Cursors.Default;
            this.bRunReporter.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.bRunReporter.ForeColor = System.Drawing.Color.White;
            this.bRunReporter.Location = new System.Drawing.Point(851, 25);
            this.bRunReporter.Name = "bRunReporter";
            this.bRunReporter.Size = new System.Drawing.Size(139, 25);
            this.bRunReporter.TabIndex = 35;
            this.bRunReporter.Text = "Run Reporter";
            this.bRunReporter.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.bRunReporter.Click += new System.EventHandler(this.bRunReporter_Click);
            this.bRunReporter.MouseEnter += new System.EventHandler(this.redButton_MouseEnter);
            this.bRunReporter.MouseLeave += new System.EventHandler(this.redButton_MouseLeave);
            // 
            // bHelp
            // 
            this.bHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Right)));
            this.bHelp.Cursor = System.Windows.Forms.Cursors.Default;
            this.bHelp.Image = global::BrivoVel.Properties.Resources.help;
            this.bHelp.Location = new System.Drawing.Point(818, 25);
            this.bHelp.Name = "bHelp";
            this.bHelp.Size = new System.Drawing.Size(25, 25);
            this.bHelp.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.bHelp.TabIndex = 5;
            this.bHelp.TabStop = false;
            this.bHelp.Click += new System.EventHandler(this.bHelp_Click);
            this.bHelp.MouseEnter += new System.EventHandler(this.bHelp_MouseEnter);
            this.bHelp.MouseLeave += new System.EventHandler(this.bHelp_MouseLeave);
            // 
            // bResetData
            // 
            this.bResetData.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Right)));
            this.bResetData.Image = global::BrivoVel.Properties.Resources.reset_data;
            this.bResetData.Location = new System.Drawing.Point(787, 25);
            this.bResetData.Name = "bResetData";
            this.bResetData.Size = new System.Drawing.Size(25, 25);
            this.bResetData.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.bResetData.TabIndex = 4;
            this.bResetData.TabStop = false;
            this.bResetData.Click += new System.EventHandler(this.bResetData_Click);
            this.bResetData.MouseEnter += new System.EventHandler(this.bResetData_MouseEnter);
            this.bResetData.MouseLeave += new System.EventHandler(this.bResetData_MouseLeave);
            // 
            // bMessages
            // 
            this.bMessages.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Right)));
            this.bMessages.Image = global::BrivoVel.Properties.Resources.messages;
            this.bMessages.Location = new System.Drawing.Point(725, 25);
            this.bMessages.Name = "bMessages";
            this.bMessages.Size = new System.Drawing.Size(25, 25);
            this.bMessages.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.bMessages.TabIndex = 3;
            this.bMessages.TabStop = false;
            this.bMessages.Visible = false;
            this.bMessages.Click += new System.EventHandler(this.bMessages_Click);
            this.bMessages.MouseEnter += new System.EventHandler(this.bMessages_MouseEnter);
            this.bMessages.MouseLeave += new System.EventHandler(this.bMessages_MouseLeave);
            // 
            // lUserName
            // 
            this.lUserName.AutoSize = true;
            this.lUserName.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lUserName.ForeColor = System.Drawing.Color.White;
            this.lUserName.Location = new System.Drawing.Point(98, 28);
            this.lUserName.Name = "lUserName";
            this.lUserName.Size = new System.Drawing.Size(130, 22);
            this.lUserName.TabIndex = 1;
            this.lUserName.Text = "Sample User";
            // 
            // pbLogo
            // 
            this.pbLogo.Image = global::BrivoVel.Properties.Resources.logo;
            this.pbLogo.Location = new System.Drawing.Point(6, 6);
            this.pbLogo.Name = "pbLogo";
            this.pbLogo.Size = new System.Drawing.Size(64, 64);
            this.pbLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbLogo.TabIndex = 0;
            this.pbLogo.TabStop = false;
            // 
            // windowBar
            // 
            this.windowBar.BackColor = System.Drawing.Color.FromArgb(23, 25, 31);
            this.windowBar.Controls.Add(this.bClose);
            this.windowBar.Controls.Add(this.bMaximize);
            this.windowBar.Controls.Add(this.bMinimize);
            this.windowBar.Controls.Add(this.windowTitle);
            this.windowBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.windowBar.ForeColor = System.Drawing.Color.White;
            this.windowBar.Location = new System.Drawing.Point(0, 0);
            this.windowBar.Name = "windowBar";
            this.windowBar.Size = new System.Drawing.Size(998, 32);
            this.windowBar.TabIndex = 7;
            this.windowBar.DoubleClick += new System.EventHandler(this.bMaximize_Click);
            this.windowBar.MouseDown += new System.Windows.Forms.MouseEventHandler(this.windowBar_MouseDown);
            this.windowBar.MouseMove += new System.Windows.Forms.MouseEventHandler(this.windowBar_MouseMove);
            this.windowBar.MouseUp += new System.Windows.Forms.MouseEventHandler(this.windowBar_MouseUp);
            // 
            // bClose
            // 
            this.bClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bClose.Image = global::BrivoVel.Properties.Resources.close;
            this.bClose.Location = new System.Drawing.Point(970, 5);
            this.bClose.Name = "bClose";
            this.bClose.Size = new System.Drawing.Size(21, 21);
            this.bClose.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.bClose.TabIndex = 2;
            this.bClose.TabStop = false;
            this.bClose.Click += new System.EventHandler(this.bClose_Click);
            this.bClose.MouseEnter += new System.EventHandler(this.bClose_MouseEnter);
            this.bClose.MouseLeave += new System.EventHandler(this.bClose_MouseLeave);
            // 
            // bMaximize
            // 
            this.bMaximize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bMaximize.Image = global::BrivoVel.Properties.Resources.maximize;
            this.bMaximize.Location = new System.Drawing.Point(943, 5);
            this.bMaximize.Name = "bMaximize";
            this.bMaximize.Size = new System.Drawing.Size(21, 21);
            this.bMaximize.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.bMaximize.TabIndex = 1;
            this.bMaximize.TabStop = false;
            this.bMaximize.Click += new System.EventHandler(this.bMaximize_Click);
            this.bMaximize.MouseEnter += new System.EventHandler(this.bMaximize_MouseEnter);
            this.bMaximize.MouseLeave += new System.EventHandler(this.bMaximize_MouseLeave);
            // 
            // bMinimize
            // 
            this.bMinimize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bMinimize.Image = global::BrivoVel.Properties.Resources.minimize;
            this.bMinimize.Location = new System.Drawing.Point(916, 5);
            this.bMinimize.Name = "bMinimize";
            this.bMinimize.Size = new System.Drawing.Size(21, 21);
            this.bMinimize.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.bMinimize.TabIndex = 0;
            this.bMinimize.TabStop = false;
            this.bMinimize.Click += new System.EventHandler(this.bMinimize_Click);
            this.bMinimize.MouseEnter += new System.EventHandler(this.bMinimize_MouseEnter);
            this.bMinimize.MouseLeave += new System.EventHandler(this.bMinimize_MouseLeave);
            // 
            // windowTitle
            // 
            this.windowTitle.AutoSize = true;
            this.windowTitle.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.windowTitle.ForeColor = System.Drawing.Color.White;
            this.windowTitle.Location = new System.Drawing.Point(4, 7);
            this.windowTitle.Name = "windowTitle";
            this.windowTitle.Size = new System.Drawing.Size(96, 19);
            this.windowTitle.TabIndex = 0;
            this.windowTitle.Text = "Mr Buggy 7";
            this.windowTitle.MouseDown += new System.Windows.Forms.MouseEventHandler(this.windowBar_MouseDown);
            this.windowTitle.MouseMove += new System.Windows.Forms.MouseEventHandler(this.windowBar_MouseMove);
            this.windowTitle.MouseUp += new System.Windows.Forms.MouseEventHandler(this.windowBar_MouseUp);
            // 
            // tServerAddressController
            // 
            this.tServerAddressController.Enabled = true;
            this.tServerAddressController.Interval = 1000;
            this.tServerAddressController.Tick += new System.EventHandler(this.tServerAddressController_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(35, 39, 48);
            this.ClientSize = new System.Drawing.Size(1000, 700);
            this.Controls.Add(this.window);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(1000, 700);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Mr Buggy 7";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.window.ResumeLayout(false);
            this.pFooter.ResumeLayout(false);
            this.pFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.status)).EndInit();
            this.pNavigation.ResumeLayout(false);
            this.pNavigation.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.bBase64)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bHelp)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bResetData)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bMessages)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
            this.windowBar.ResumeLayout(false);
            this.windowBar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.bClose)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bMaximize)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bMinimize)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Panel window;
        private System.Windows.Forms.Panel pFooter;
        private System.Windows.Forms.Panel pNavigation;
        private System.Windows.Forms.PictureBox bHelp;
        private System.Windows.Forms.PictureBox bResetData;
        private System.Windows.Forms.PictureBox bMessages;
        private System.Windows.Forms.Label lUserName;
        private System.Windows.Forms.PictureBox pbLogo;
        private System.Windows.Forms.Panel windowBar;
        private System.Windows.Forms.PictureBox bMinimize;
        private System.Windows.Forms.Label windowTitle;
        private System.Windows.Forms.PictureBox bMaximize;
        private System.Windows.Forms.PictureBox bClose;
        private System.Windows.Forms.PictureBox status;
        private System.Windows.Forms.Timer tServerAddressController;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.WebBrowser viewBox;
        private System.Windows.Forms.Label bRunReporter;
        private System.Windows.Forms.PictureBox bBase64;
    }
}
