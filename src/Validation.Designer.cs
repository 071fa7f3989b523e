using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace MimeTor
{
    partial class Validation
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Validation));
            this.panelMain = new System.Windows.Forms.Panel();
            this.button1 = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.txtBoxLicense = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.panelError = new System.Windows.Forms.Panel();
            this.btnClearDNS = new System.Windows.Forms.Button();
            this.richTextBoxDnsMsg = new System.Windows.Forms.RichTextBox();
            this.btnGoBack = new System.Windows.Forms.Button();
            this.lblAltDNS6Second = new System.Windows.Forms.Label();
            this.lblAltDNS4Second = new System.Windows.Forms.Label();
            this.lblAltDNS4First = new System.Windows.Forms.Label();
            this.lblAltDNS6First = new System.Windows.Forms.Label();
            this.lblDNS6Text = new System.Windows.Forms.Label();
            this.lblError = new System.Windows.Forms.Label();
            this.lblDNS4Text = new System.Windows.Forms.Label();
            this.panelMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panelError.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelMain
            // 
            this.panelMain.Controls.Add(this.button1);
            this.panelMain.Controls.Add(this.pictureBox1);
            this.panelMain.Controls.Add(this.txtBoxLicense);
            this.panelMain.Controls.Add(this.label1);
            this.panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMain.Location = new System.Drawing.Point(0, 0);
            this.panelMain.Name = "panelMain";
            this.panelMain.Size = new System.Drawing.Size(495, 408);
            this.panelMain.TabIndex = 4;
            this.panelMain.Click += new System.EventHandler(this.button1_Click);
            // 
            // button1
            // 
            this.button1.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.Location = new System.Drawing.Point(163, 335);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(166, 40);
            this.button1.TabIndex = 8;
            this.button1.Text = "Activate MimeTor";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pictureBox1.Image = global::MimeTor.Properties.Resources.mimetor_canadian;
            this.pictureBox1.Location = new System.Drawing.Point(163, 33);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(167, 166);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            // 
            // txtBoxLicense
            // 
            this.txtBoxLicense.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.txtBoxLicense.Location = new System.Drawing.Point(112, 263);
            this.txtBoxLicense.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.txtBoxLicense.Name = "txtBoxLicense";
            this.txtBoxLicense.Size = new System.Drawing.Size(268, 26);
            this.txtBoxLicense.TabIndex = 4;
            this.txtBoxLicense.TextChanged += new System.EventHandler(this.txtBoxLicense_TextChanged);
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.label1.Location = new System.Drawing.Point(112, 217);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(268, 20);
            this.label1.TabIndex = 7;
            this.label1.Text = "Please enter your MimeTor license.";
            // 
            // panelError
            // 
            this.panelError.Controls.Add(this.btnClearDNS);
            this.panelError.Controls.Add(this.richTextBoxDnsMsg);
            this.panelError.Controls.Add(this.btnGoBack);
            this.panelError.Controls.Add(this.lblAltDNS6Second);
            this.panelError.Controls.Add(this.lblAltDNS4Second);
            this.panelError.Controls.Add(this.lblAltDNS4First);
            this.panelError.Controls.Add(this.lblAltDNS6First);
            this.panelError.Controls.Add(this.lblDNS6Text);
            this.panelError.Controls.Add(this.lblError);
            this.panelError.Controls.Add(this.lblDNS4Text);
            this.panelError.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelError.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.panelError.Location = new System.Drawing.Point(0, 0);
            this.panelError.Name = "panelError";
            this.panelError.Size = new System.Drawing.Size(495, 408);
            this.panelError.TabIndex = 8;
            this.panelError.Click += new System.EventHandler(this.btnClearDNS_Click);
            // 
            // btnClearDNS
            // 
            this.btnClearDNS.Location = new System.Drawing.Point(45, 324);
            this.btnClearDNS.Name = "btnClearDNS";
            this.btnClearDNS.Size = new System.Drawing.Size(143, 40);
            this.btnClearDNS.TabIndex = 8;
            this.btnClearDNS.Text = "Clear DNS settings";
            this.btnClearDNS.UseVisualStyleBackColor = true;
            this.btnClearDNS.Click += new System.EventHandler(this.btnClearDNS_Click);
            // 
            // richTextBoxDnsMsg
            // 
            this.richTextBoxDnsMsg.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBoxDnsMsg.Location = new System.Drawing.Point(45, 74);
            this.richTextBoxDnsMsg.Name = "richTextBoxDnsMsg";
            this.richTextBoxDnsMsg.ReadOnly = true;
            this.richTextBoxDnsMsg.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.richTextBoxDnsMsg.Size = new System.Drawing.Size(403, 113);
            this.richTextBoxDnsMsg.TabIndex = 7;
            this.richTextBoxDnsMsg.Text = resources.GetString("richTextBoxDnsMsg.Text");
            // 
            // btnGoBack
            // 
            this.btnGoBack.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.btnGoBack.Location = new System.Drawing.Point(209, 324);
            this.btnGoBack.Name = "btnGoBack";
            this.btnGoBack.Size = new System.Drawing.Size(88, 40);
            this.btnGoBack.TabIndex = 1;
            this.btnGoBack.Text = "Go back";
            this.btnGoBack.UseVisualStyleBackColor = true;
            this.btnGoBack.Click += new System.EventHandler(this.btnGoBack_Click);
            // 
            // lblAltDNS6Second
            // 
            this.lblAltDNS6Second.AutoSize = true;
            this.lblAltDNS6Second.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.lblAltDNS6Second.Location = new System.Drawing.Point(209, 278);
            this.lblAltDNS6Second.Name = "lblAltDNS6Second";
            this.lblAltDNS6Second.Size = new System.Drawing.Size(146, 20);
            this.lblAltDNS6Second.TabIndex = 0;
            this.lblAltDNS6Second.Text = "2606:4700:4700:1003";
            // 
            // lblAltDNS4Second
            // 
            this.lblAltDNS4Second.AutoSize = true;
            this.lblAltDNS4Second.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.lblAltDNS4Second.Location = new System.Drawing.Point(209, 223);
            this.lblAltDNS4Second.Name = "lblAltDNS4Second";
            this.lblAltDNS4Second.Size = new System.Drawing.Size(98, 20);
            this.lblAltDNS4Second.TabIndex = 0;
            this.lblAltDNS4Second.Text = "192.168.1.254";
            // 
            // lblAltDNS4First
            // 
            this.lblAltDNS4First.AutoSize = true;
            this.lblAltDNS4First.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.lblAltDNS4First.Location = new System.Drawing.Point(209, 198);
            this.lblAltDNS4First.Name = "lblAltDNS4First";
            this.lblAltDNS4First.Size = new System.Drawing.Size(66, 20);
            this.lblAltDNS4First.TabIndex = 0;
            this.lblAltDNS4First.Text = "127.0.0.1";
            // 
            // lblAltDNS6First
            // 
            this.lblAltDNS6First.AutoSize = true;
            this.lblAltDNS6First.Font = new System.Drawing.Font("Segoe UI", 11F);
            this.lblAltDNS6First.Location = new System.Drawing.Point(209, 253);
            this.lblAltDNS6First.Name = "lblAltDNS6First";
            this.lblAltDNS6First.Size = new System.Drawing.Size(146, 20);
            this.lblAltDNS6First.TabIndex = 0;
            this.lblAltDNS6First.Text = "2606:4700:4700:1003";
            // 
            // lblDNS6Text
            // 
            this.lblDNS6Text.AutoSize = true;
            this.lblDNS6Text.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            this.lblDNS6Text.Location = new System.Drawing.Point(45, 253);
            this.lblDNS6Text.Name = "lblDNS6Text";
            this.lblDNS6Text.Size = new System.Drawing.Size(135, 20);
            this.lblDNS6Text.TabIndex = 0;
            this.lblDNS6Text.Text = "IPv6 DNS Servers:";
            // 
            // lblError
            // 
            this.lblError.Font = new System.Drawing.Font("Segoe UI Semibold", 16F, System.Drawing.FontStyle.Bold);
            this.lblError.Location = new System.Drawing.Point(162, 31);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(181, 30);
            this.lblError.TabIndex = 0;
            this.lblError.Text = "Activation Error";
            // 
            // lblDNS4Text
            // 
            this.lblDNS4Text.AutoSize = true;
            this.lblDNS4Text.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            this.lblDNS4Text.Location = new System.Drawing.Point(45, 198);
            this.lblDNS4Text.Name = "lblDNS4Text";
            this.lblDNS4Text.Size = new System.Drawing.Size(135, 20);
            this.lblDNS4Text.TabIndex = 0;
            this.lblDNS4Text.Text = "IPv4 DNS Servers:";
            // 
            // Validation
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(495, 408);
            this.ControlBox = false;
            this.Controls.Add(this.panelError);
            this.Controls.Add(this.panelMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Name = "Validation";
            this.Text = "Activate MimeTor";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Validation_Load);
            this.panelMain.ResumeLayout(false);
            this.panelMain.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panelError.ResumeLayout(false);
            this.panelError.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Panel panelMain;
        private Panel panelError;
        private PictureBox pictureBox1;
        private TextBox txtBoxLicense;
        private Label lblError;
        private Label label1;
        private Button btnGoBack;
        private Label lblAltDNS4First;
        private Label lblAltDNS6First;
        private Label lblDNS6Text;
        private Label lblDNS4Text;
        private Label lblAltDNS4Second;
        private Label lblAltDNS6Second;
        private RichTextBox richTextBoxDnsMsg;
        private Button btnClearDNS;
        private Button button1;
    }
}
