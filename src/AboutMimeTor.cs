/*
 * Builds and runs the About dialog, a fixed, topmost window that shows the product version, filter
 * server, filter user name, license key and support contacts. The constructor takes the server
 * name, address and user name from the caller and reads the build hash, license and device ID from
 * the machine registry. Event handlers then use that cached state: hovering shows tooltips,
 * clicking the server name copies its address, the email link opens a prefilled message, and the
 * logs button opens a log viewer. Each action that leaves the dialog also closes it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MimeTor
{
    public class AboutMimeTor : Form
    {
        /// <summary>
        /// Shown as "Build &lt;hash&gt;" in the version tooltip; null if the registry key itself is
        /// missing.
        /// </summary>
        string gitHash;
        string license;
        /// <summary>
        /// Caller-supplied address copied to the clipboard and shown in the hover tooltip.
        /// </summary>
        string ipAndPort;
        /// <summary>
        /// Added in brackets to the support email subject.
        /// </summary>
        string deviceCid;

        /// <summary>
        /// Owns both tooltips, so disposing the form frees them too.
        /// </summary>
        private IContainer components;
        private PictureBox pictureBox1;
        private Label lblVersion;
        private Label lblCopyright;
        private Label lblProxyHostname;
        private Button btnOK;
        private LinkLabel linkLblEmail;
        private Label lblLicenseKey;
        private Label lblFilterUserName;
        private Label label6;
        private Label lblMimetor;
        private Label lblLicenseKeyTitle;
        private Label label2;
        private Label lblPhone;
        private ToolTip toolTipGitHash;
        private Label labelPhone1;
        private ToolTip toolTipIPAddress;
        private Button btnShowLogs;

        public AboutMimeTor(string filterHostName, string filterIPAndPort, string userName, bool loggingEnabled)
        {
            InitializeComponent();

            // Registry.GetValue returns the "" default only when the value is absent; if the whole
            // key is absent it returns null.
            gitHash = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + Properties.Settings.Default.REG_PATH, "GitHashVersion", "");
            license = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + Properties.Settings.Default.REG_PATH, "License", "");
            deviceCid = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + Properties.Settings.Default.REG_PATH, "DeviceCid", "");

            ipAndPort = filterIPAndPort;

            this.ShowIcon = true;
            this.Text = "About MimeTor";
            this.lblVersion.Text = "Version " + this.AssemblyVersion;
            this.lblProxyHostname.Text = filterHostName;
            this.lblLicenseKey.Text = license;
            this.lblFilterUserName.Text = userName;
            this.lblCopyright.Text = "© " + GetCurrentYear() + " " + Properties.Settings.Default.FULL_CONTACT_SUPPORT_NAME;
            this.linkLblEmail.Text = Properties.Settings.Default.SUPPORT_EMAIL;
            this.labelPhone1.Text = Properties.Settings.Default.SUPPORT_PHONE1;
            // The logs button appears only when the caller says logging is on.
            this.btnShowLogs.Visible = loggingEnabled;
        }

        public string AssemblyVersion
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        /// <summary>
        /// This and the next three getters return "" when the executing assembly lacks the
        /// attribute, and otherwise the first match.
        /// </summary>
        public string AssemblyDescription
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public string AssemblyProduct
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public string AssemblyCompany
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }

        public string GetCurrentYear()
        {
            return DateTime.Now.Year.ToString();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void linkLblEmail_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo();
            sInfo.UseShellExecute = true;
            // Spaces are written as %20 because this is a URI; with version 2.5.1 and device ID X
            // the subject reads "MimeTor 2.5.1 Support [X]".
            sInfo.FileName = "mailto:" + this.linkLblEmail.Text + "?subject=" + "MimeTor%20" + AssemblyVersion + "%20Support" + "%20[" + deviceCid + "]";
            Process.Start(sInfo);
            this.Close();
        }

        private void lblProxyHostname_Paint(object sender, PaintEventArgs e)
        {
            using RegistryKey proxyReg = Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH);
            var cachedIp = (string)proxyReg?.GetValue("CachedIP");
            if (cachedIp == "255.255.255.255:8080")
            {
                this.lblProxyHostname.Text = "Block All mode";
            }
        }

        private void lblVersion_MouseHover(object sender, EventArgs e)
        {
            toolTipGitHash.Show("Build " + gitHash, this.lblVersion);
        }

        private void lblProxyHostname_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(ipAndPort);

            // Hides the open "Click to copy" tip first, so the confirmation text takes effect on
            // the next hover.
            toolTipIPAddress.Hide(this.lblProxyHostname);
            toolTipIPAddress.SetToolTip(this.lblProxyHostname, "Address copied to clipboard");
        }

        private void lblProxyHostname_MouseHover(object sender, EventArgs e)
        {
            toolTipIPAddress.Show("IP Address: " + ipAndPort + " (Click to copy)", this.lblProxyHostname);
        }

        private void btnShowLogs_Click(object sender, EventArgs e)
        {
            // The LogViewer is created without keeping a reference, and the dialog closes right
            // after.
            new LogViewer();
            this.Close();
        }

        private void lblPhone_Click(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control, sets its position, font and text, and wires the event handlers
        /// used above; both tooltips are registered with components.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AboutMimeTor));
            this.pictureBox1 = new PictureBox();
            this.lblVersion = new Label();
            this.lblCopyright = new Label();
            this.lblProxyHostname = new Label();
            this.btnOK = new Button();
            this.linkLblEmail = new LinkLabel();
            this.lblLicenseKey = new Label();
            this.lblFilterUserName = new Label();
            this.label6 = new Label();
            this.lblMimetor = new Label();
            this.lblLicenseKeyTitle = new Label();
            this.label2 = new Label();
            this.lblPhone = new Label();
            this.toolTipGitHash = new ToolTip(this.components);
            this.labelPhone1 = new Label();
            this.toolTipIPAddress = new ToolTip(this.components);
            this.btnShowLogs = new Button();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Properties.Resources.mimetor_canadian;
            this.pictureBox1.Location = new Point(65, 37);
            this.pictureBox1.Margin = new Padding(4, 3, 4, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(257, 254);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Font = new Font("Segoe UI Variable Text", 16.5F);
            this.lblVersion.Location = new Point(122, 362);
            this.lblVersion.Margin = new Padding(4, 0, 4, 0);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(137, 30);
            this.lblVersion.TabIndex = 1;
            this.lblVersion.Text = "Version 0.0.0";
            this.lblVersion.MouseHover += new EventHandler(this.lblVersion_MouseHover);
            // 
            // lblCopyright
            // 
            this.lblCopyright.AutoSize = true;
            this.lblCopyright.Font = new Font("Segoe UI Variable Text", 10F);
            this.lblCopyright.Location = new Point(404, 313);
            this.lblCopyright.Margin = new Padding(4, 0, 4, 0);
            this.lblCopyright.Name = "lblCopyright";
            this.lblCopyright.Size = new Size(70, 19);
            this.lblCopyright.TabIndex = 1;
            this.lblCopyright.Text = "Copyright";
            // 
            // lblProxyHostname
            // 
            this.lblProxyHostname.AutoEllipsis = true;
            this.lblProxyHostname.Font = new Font("Segoe UI Variable Text", 16.5F);
            this.lblProxyHostname.Location = new Point(401, 62);
            this.lblProxyHostname.Margin = new Padding(4, 0, 4, 0);
            this.lblProxyHostname.Name = "lblProxyHostname";
            this.lblProxyHostname.Size = new Size(436, 44);
            this.lblProxyHostname.TabIndex = 2;
            this.lblProxyHostname.Text = "Proxy Host Name";
            this.lblProxyHostname.Click += new EventHandler(this.lblProxyHostname_Click);
            this.lblProxyHostname.Paint += new PaintEventHandler(this.lblProxyHostname_Paint);
            this.lblProxyHostname.MouseHover += new EventHandler(this.lblProxyHostname_MouseHover);
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(723, 443);
            this.btnOK.Margin = new Padding(4, 3, 4, 3);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(118, 33);
            this.btnOK.TabIndex = 4;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // linkLblEmail
            // 
            this.linkLblEmail.AutoSize = true;
            this.linkLblEmail.Font = new Font("Segoe UI Variable Text", 10F);
            this.linkLblEmail.Location = new Point(404, 340);
            this.linkLblEmail.Margin = new Padding(4, 0, 4, 0);
            this.linkLblEmail.Name = "linkLblEmail";
            this.linkLblEmail.Size = new Size(102, 19);
            this.linkLblEmail.TabIndex = 5;
            this.linkLblEmail.TabStop = true;
            this.linkLblEmail.Text = "defined in code";
            this.linkLblEmail.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLblEmail_LinkClicked);
            // 
            // lblLicenseKey
            // 
            this.lblLicenseKey.Font = new Font("Segoe UI Variable Text", 16.5F);
            this.lblLicenseKey.Location = new Point(401, 215);
            this.lblLicenseKey.Margin = new Padding(4, 0, 4, 0);
            this.lblLicenseKey.Name = "lblLicenseKey";
            this.lblLicenseKey.Size = new Size(436, 44);
            this.lblLicenseKey.TabIndex = 6;
            this.lblLicenseKey.Text = "ABCDEFGHIJKL";
            // 
            // lblFilterUserName
            // 
            this.lblFilterUserName.Font = new Font("Segoe UI Variable Text", 16.5F);
            this.lblFilterUserName.Location = new Point(401, 138);
            this.lblFilterUserName.Margin = new Padding(4, 0, 4, 0);
            this.lblFilterUserName.Name = "lblFilterUserName";
            this.lblFilterUserName.Size = new Size(436, 44);
            this.lblFilterUserName.TabIndex = 6;
            this.lblFilterUserName.Text = "FilterUserName";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new Font("Segoe UI Variable Text", 10F);
            this.label6.ForeColor = Color.FromArgb(149, 149, 149);
            this.label6.Location = new Point(404, 44);
            this.label6.Margin = new Padding(4, 0, 4, 0);
            this.label6.Name = "label6";
            this.label6.Size = new Size(98, 19);
            this.label6.TabIndex = 2;
            this.label6.Text = "FILTER SERVER";
            // 
            // lblMimetor
            // 
            this.lblMimetor.AutoSize = true;
            this.lblMimetor.Font = new Font("Segoe UI Variable Display Semib", 26F, FontStyle.Bold);
            this.lblMimetor.Location = new Point(97, 305);
            this.lblMimetor.Margin = new Padding(4, 0, 4, 0);
            this.lblMimetor.Name = "lblMimetor";
            this.lblMimetor.Size = new Size(185, 47);
            this.lblMimetor.TabIndex = 7;
            this.lblMimetor.Text = "MimeTor";
            // 
            // lblLicenseKeyTitle
            // 
            this.lblLicenseKeyTitle.AutoSize = true;
            this.lblLicenseKeyTitle.Font = new Font("Segoe UI Variable Text", 10F);
            this.lblLicenseKeyTitle.ForeColor = Color.FromArgb(149, 149, 149);
            this.lblLicenseKeyTitle.Location = new Point(404, 196);
            this.lblLicenseKeyTitle.Margin = new Padding(4, 0, 4, 0);
            this.lblLicenseKeyTitle.Name = "lblLicenseKeyTitle";
            this.lblLicenseKeyTitle.Size = new Size(87, 19);
            this.lblLicenseKeyTitle.TabIndex = 8;
            this.lblLicenseKeyTitle.Text = "LICENSE KEY";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Segoe UI Variable Text", 10F);
            this.label2.ForeColor = Color.FromArgb(149, 149, 149);
            this.label2.Location = new Point(404, 120);
            this.label2.Margin = new Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(123, 19);
            this.label2.TabIndex = 9;
            this.label2.Text = "FILTER USERNAME";
            // 
            // lblPhone
            // 
            this.lblPhone.AutoSize = true;
            this.lblPhone.Font = new Font("Segoe UI Variable Display Semib", 11.25F, FontStyle.Bold);
            this.lblPhone.Location = new Point(404, 370);
            this.lblPhone.Margin = new Padding(4, 0, 4, 0);
            this.lblPhone.Name = "lblPhone";
            this.lblPhone.Size = new Size(76, 20);
            this.lblPhone.TabIndex = 10;
            this.lblPhone.Text = "Text Only:";
            // 
            // labelPhone1
            // 
            this.labelPhone1.AutoSize = true;
            this.labelPhone1.Font = new Font("Segoe UI Variable Text", 10F);
            this.labelPhone1.Location = new Point(485, 370);
            this.labelPhone1.Margin = new Padding(4, 0, 4, 0);
            this.labelPhone1.Name = "labelPhone1";
            this.labelPhone1.Size = new Size(102, 19);
            this.labelPhone1.TabIndex = 11;
            this.labelPhone1.Text = "defined in code";
            // 
            // btnShowLogs
            // 
            this.btnShowLogs.Location = new Point(123, 443);
            this.btnShowLogs.Margin = new Padding(2);
            this.btnShowLogs.Name = "btnShowLogs";
            this.btnShowLogs.Size = new Size(140, 33);
            this.btnShowLogs.TabIndex = 14;
            this.btnShowLogs.Text = "View MimeTor Logs";
            this.btnShowLogs.UseVisualStyleBackColor = true;
            this.btnShowLogs.Click += new EventHandler(this.btnShowLogs_Click);
            // 
            // AboutMimeTor
            // 
            this.AutoScaleMode = AutoScaleMode.Inherit;
            this.BackColor = Color.White;
            this.BackgroundImageLayout = ImageLayout.Zoom;
            this.ClientSize = new Size(903, 515);
            this.Controls.Add(this.btnShowLogs);
            this.Controls.Add(this.labelPhone1);
            this.Controls.Add(this.lblPhone);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblLicenseKeyTitle);
            this.Controls.Add(this.lblMimetor);
            this.Controls.Add(this.lblFilterUserName);
            this.Controls.Add(this.lblLicenseKey);
            this.Controls.Add(this.linkLblEmail);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.lblProxyHostname);
            this.Controls.Add(this.lblCopyright);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.pictureBox1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(4, 3, 4, 3);
            this.Name = "AboutMimeTor";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "About MimeTor";
            this.TopMost = true;
            ((ISupportInitialize)this.pictureBox1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
