using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BrivoVel.Properties;

namespace BrivoVel
{
    public partial class Base64Form
    {
        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private IContainer components;

        private Panel window;
        private Panel pNavigation;
        private Label label7;
        private PictureBox pbLogo;
        private Panel windowBar;
        private PictureBox bClose;
        private Label windowTitle;
        private Label bDecode;
        private Label label5;
        private TextBox tbDecodedText;
        private Label label6;
        private TextBox tbTextToDecode;
        private Label bEncode;
        private Label label2;
        private TextBox tbEncodedText;
        private Label label1;
        private TextBox tbPlainText;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(Base64Form));
            window = new Panel();
            bDecode = new Label();
            label5 = new Label();
            tbDecodedText = new TextBox();
            label6 = new Label();
            tbTextToDecode = new TextBox();
            bEncode = new Label();
            label2 = new Label();
            tbEncodedText = new TextBox();
            label1 = new Label();
            tbPlainText = new TextBox();
            pNavigation = new Panel();
            label7 = new Label();
            pbLogo = new PictureBox();
            windowBar = new Panel();
            bClose = new PictureBox();
            windowTitle = new Label();
            window.SuspendLayout();
            pNavigation.SuspendLayout();
            ((ISupportInitialize) pbLogo).BeginInit();
            windowBar.SuspendLayout();
            ((ISupportInitialize) bClose).BeginInit();
            SuspendLayout();
            // 
            // window
            // 
            window.BackColor = Color.FromArgb(26, 32, 46);
            window.BorderStyle = BorderStyle.FixedSingle;
            window.Controls.Add(bDecode);
            window.Controls.Add(label5);
            window.Controls.Add(tbDecodedText);
            window.Controls.Add(label6);
            window.Controls.Add(tbTextToDecode);
            window.Controls.Add(bEncode);
            window.Controls.Add(label2);
            window.Controls.Add(tbEncodedText);
            window.Controls.Add(label1);
            window.Controls.Add(tbPlainText);
            window.Controls.Add(pNavigation);
            window.Controls.Add(windowBar);
            window.Dock = DockStyle.Fill;
            window.Location = new Point(0, 0);
            window.Name = "window";
            window.Size = new Size(592, 226);
            window.TabIndex = 1;
            // 
            // bDecode
            // 
            bDecode.Anchor = AnchorStyles.Top;
            bDecode.BackColor = Color.FromArgb(36, 53, 93);
            bDecode.Enabled = false;
            bDecode.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, 238);
            bDecode.ForeColor = Color.FromArgb(193, 184, 201);
            bDecode.Location = new Point(251, 182);
            bDecode.Name = "bDecode";
            bDecode.Size = new Size(88, 27);
            bDecode.TabIndex = 46;
            bDecode.Text = "Decode";
            bDecode.TextAlign = ContentAlignment.MiddleCenter;
            bDecode.Click += bDecode_Click;
            bDecode.MouseEnter += blueButton_MouseEnter;
            bDecode.MouseLeave += blueButton_MouseLeave;
            // 
            // label5
            // 
            label5.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            label5.AutoSize = true;
            label5.ForeColor = Color.White;
            label5.Location = new Point(345, 161);
            label5.Name = "label5";
            label5.Size = new Size(101, 18);
            label5.TabIndex = 45;
            label5.Text = "Decoded text";
            // 
            // tbDecodedText
            // 
            tbDecodedText.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            tbDecodedText.BackColor = Color.White;
            tbDecodedText.BorderStyle = BorderStyle.FixedSingle;
            tbDecodedText.ForeColor = Color.Black;
            tbDecodedText.Location = new Point(345, 182);
            tbDecodedText.Name = "tbDecodedText";
            tbDecodedText.ReadOnly = true;
            tbDecodedText.Size = new Size(234, 26);
            tbDecodedText.TabIndex = 44;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.ForeColor = Color.White;
            label6.Location = new Point(11, 161);
            label6.Name = "label6";
            label6.Size = new Size(99, 18);
            label6.TabIndex = 43;
            label6.Text = "Encoded text";
            // 
            // tbTextToDecode
            // 
            tbTextToDecode.BackColor = Color.White;
            tbTextToDecode.BorderStyle = BorderStyle.FixedSingle;
            tbTextToDecode.ForeColor = Color.Black;
            tbTextToDecode.Location = new Point(11, 182);
            tbTextToDecode.MaxLength = 28;
            tbTextToDecode.Name = "tbTextToDecode";
            tbTextToDecode.Size = new Size(234, 26);
            tbTextToDecode.TabIndex = 42;
            tbTextToDecode.TextChanged += tbTextToDecode_TextChanged;
            // 
            // bEncode
            // 
            bEncode.Anchor = AnchorStyles.Top;
            bEncode.BackColor = Color.FromArgb(36, 53, 93);
            bEncode.Enabled = false;
            bEncode.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, 238);
            bEncode.ForeColor = Color.FromArgb(193, 184, 201);
            bEncode.Location = new Point(251, 132);
            bEncode.Name = "bEncode";
            bEncode.Size = new Size(88, 27);
            bEncode.TabIndex = 41;
            bEncode.Text = "Encode";
            bEncode.TextAlign = ContentAlignment.MiddleCenter;
            bEncode.Click += bEncode_Click;
            bEncode.MouseEnter += blueButton_MouseEnter;
            bEncode.MouseLeave += blueButton_MouseLeave;
            // 
            // label2
            // 
            label2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            label2.AutoSize = true;
            label2.ForeColor = Color.White;
            label2.Location = new Point(345, 111);
            label2.Name = "label2";
            label2.Size = new Size(99, 18);
            label2.TabIndex = 40;
            label2.Text = "Encoded text";
            // 
            // tbEncodedText
            // 
            tbEncodedText.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            tbEncodedText.BackColor = Color.White;
            tbEncodedText.BorderStyle = BorderStyle.FixedSingle;
            tbEncodedText.ForeColor = Color.Black;
            tbEncodedText.Location = new Point(345, 132);
            tbEncodedText.Name = "tbEncodedText";
            tbEncodedText.ReadOnly = true;
            tbEncodedText.Size = new Size(234, 26);
            tbEncodedText.TabIndex = 39;
            tbEncodedText.Click += textBox_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.ForeColor = Color.White;
            label1.Location = new Point(11, 111);
            label1.Name = "label1";
            label1.Size = new Size(76, 18);
            label1.TabIndex = 38;
            label1.Text = "Plane text";
            // 
            // tbPlainText
            // 
            tbPlainText.BackColor = Color.White;
            tbPlainText.BorderStyle = BorderStyle.FixedSingle;
            tbPlainText.ForeColor = Color.Black;
            tbPlainText.Location = new Point(11, 132);
            tbPlainText.MaxLength = 20;
            tbPlainText.Name = "tbPlainText";
            tbPlainText.Size = new Size(234, 26);
            tbPlainText.TabIndex = 37;
            tbPlainText.TextChanged += tbPlainText_TextChanged;
            // 
            // pNavigation
            // 
            pNavigation.BackColor = Color.Black;
            pNavigation.Controls.Add(label7);
            pNavigation.Controls.Add(pbLogo);
            pNavigation.Dock = DockStyle.Top;
            pNavigation.Location = new Point(0, 32);
            pNavigation.Name = "pNavigation";
            pNavigation.Size = new Size(590, 76);
            pNavigation.TabIndex = 9;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Font = new Font("Arial", 14.25F, FontStyle.Bold, GraphicsUnit.Point, 238);
            label7.ForeColor = Color.White;
            label7.Location = new Point(98, 26);
            label7.Name = "label7";
            label7.Size = new Size(79, 22);
            label7.TabIndex = 1;
            label7.Text = "Base64";
            // 
            // pbLogo
            // 
            pbLogo.Image = Resources.logo;
            pbLogo.Location = new Point(6, 6);
            pbLogo.Name = "pbLogo";
            pbLogo.Size = new Size(64, 64);
            pbLogo.SizeMode = PictureBoxSizeMode.AutoSize;
            pbLogo.TabIndex = 0;
            pbLogo.TabStop = false;
            // 
            // windowBar
            // 
            windowBar.BackColor = Color.FromArgb(23, 25, 31);
            windowBar.Controls.Add(bClose);
            windowBar.Controls.Add(windowTitle);
            windowBar.Dock = DockStyle.Top;
            windowBar.ForeColor = Color.White;
            windowBar.Location = new Point(0, 0);
            windowBar.Name = "windowBar";
            windowBar.Size = new Size(590, 32);
            windowBar.TabIndex = 8;
            windowBar.MouseDown += windowBar_MouseDown;
            windowBar.MouseMove += windowBar_MouseMove;
            windowBar.MouseUp += windowBar_MouseUp;
            // 
            // bClose
            // 
            bClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bClose.Image = Resources.close;
            bClose.Location = new Point(563, 5);
            bClose.Name = "bClose";
            bClose.Size = new Size(21, 21);
            bClose.SizeMode = PictureBoxSizeMode.AutoSize;
            bClose.TabIndex = 2;
            bClose.TabStop = false;
            bClose.Click += bClose_Click;
            bClose.MouseEnter += bClose_MouseEnter;
            bClose.MouseLeave += bClose_MouseLeave;
            // 
            // windowTitle
            // 
            windowTitle.AutoSize = true;
            windowTitle.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, 238);
            windowTitle.ForeColor = Color.White;
            windowTitle.Location = new Point(4, 7);
            windowTitle.Name = "windowTitle";
            windowTitle.Size = new Size(96, 19);
            windowTitle.TabIndex = 0;
            windowTitle.Text = "Mr Buggy 7";
            windowTitle.MouseDown += windowBar_MouseDown;
            windowTitle.MouseMove += windowBar_MouseMove;
            windowTitle.MouseUp += windowBar_MouseUp;
            // 
            // Base64Form
            // 
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(35, 39, 48);
            ClientSize = new Size(592, 226);
            Controls.Add(window);
            Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, 238);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon) resources.GetObject("$this.Icon");
            Name = "Base64Form";
            StartPosition = FormStartPosition.CenterParent;
            Text = "MrBuggy 7 - Base64";
            window.ResumeLayout(false);
            window.PerformLayout();
            pNavigation.ResumeLayout(false);
            pNavigation.PerformLayout();
            ((ISupportInitialize) pbLogo).EndInit();
            windowBar.ResumeLayout(false);
            windowBar.PerformLayout();
            ((ISupportInitialize) bClose).EndInit();
            ResumeLayout(false);
        }
    }
}
