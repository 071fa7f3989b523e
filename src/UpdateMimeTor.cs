/*
 * Shows a window announcing that a newer MimeTor version is available. The constructor reads the
 * installed version from the local-machine registry and builds the message from it and the given
 * version. It then enables or disables the notification prompt according to the per-user
 * notification setting. The three buttons only raise events for the owner to handle; the
 * enable-notifications button also greys out its own prompt.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Serilog;
using Microsoft.Win32;

namespace MimeTor
{
    public class UpdateMimeTor : Form
    {
        /// <summary>
        /// Raised with this form as sender; the form takes no other action on a click, so the owner
        /// must subscribe to close it or act on the choice.
        /// </summary>
        public event EventHandler ReminderClicked;
        public event EventHandler UpdateClicked;
        public event EventHandler EnableNotificationsClicked;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnInstallUpdate;
        private System.Windows.Forms.Button btnRemind;
        private System.Windows.Forms.Button btnEnableNotifications;
        private System.Windows.Forms.Label label3;
        private System.ComponentModel.IContainer components;

        string logTag = nameof(UpdateMimeTor);
        public UpdateMimeTor(string version)
        {
            InitializeComponent();
            using RegistryKey mimetorKey = Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH,false);
            String currVersion = mimetorKey.GetValue("DisplayVersion").ToString();
            string text = $"Your device is running MimeTor {currVersion}. " +
                $"Click below to upgrade to MimeTor {version}—" +
                $"installation should take less than a minute.";
            // Replaces the designer's placeholder text with the installed and offered versions.
            label2.Text = text;

            // When notifications are already on, the prompt and its button are disabled because
            // there is nothing to turn on.
            if (areNotificationsEnabled())
            {
                disableNotificationOptions();
            }
            else
            {
                enableNotificationOptions();
            }
        }

        public void disableNotificationOptions()
        {
            this.label3.Enabled = false;
            this.label3.Text = "Windows notifications are now enabled.";
            this.btnEnableNotifications.Enabled = false;
        }
        public void enableNotificationOptions()
        {
            this.label3.Enabled = true;
            this.btnEnableNotifications.Enabled = true;
            this.label3.Text = "Windows notifications are currently disabled for MimeTor. " +
                "To receive important status and update messages, " +
                "please enable notifications for MimeTor.";
        }
        /// <summary>
        /// Windows marks notifications that are turned off with an Enabled value of 0 in the
        /// per-app key; an absent key or value counts as enabled. A registry error counts as
        /// disabled, so the enable option stays offered.
        /// </summary>
        private bool areNotificationsEnabled()
        {
            string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\C:/ProgramData/MimeTor/Mimetor.exe";

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, false))
                {
                    // A stored value that is not an int fails the cast and is handled by the catch
                    // below.
                    if (key == null || (int)key.GetValue("Enabled", 1) != 0)
                    {
                        Log.ForContext("Tag", logTag).Information("Notifications are enabled");
                        return true;
                    }
                    else
                    {
                        Log.ForContext("Tag", logTag).Information("Notifications are disabled");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Debug($"Error setting registry value: {ex.Message}");
                return false;
            }
        }

        private void btnRemind_Click(object sender, EventArgs e)
        {
            ReminderClicked?.Invoke(this, e);
        }

        private void btnInstallUpdate_Click(object sender, EventArgs e)
        {
            UpdateClicked?.Invoke(this, e);
        }


        private void btnEnableNotifications_Click(object sender, EventArgs e)
        {
            EnableNotificationsClicked?.Invoke(this, e);
            // The prompt is disabled right after the event is raised, whatever the handler did, so
            // it is not offered twice.
            disableNotificationOptions();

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
        /// A light grey panel at the top holds the title, the version message and the install and
        /// remind buttons. A splitter docked to the bottom 142 pixels marks out the lower band
        /// where the notification label and button sit.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateMimeTor));
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnInstallUpdate = new System.Windows.Forms.Button();
            this.btnRemind = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.btnEnableNotifications = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(242)))), ((int)(((byte)(244)))), ((int)(((byte)(246)))));
            this.panel1.Controls.Add(this.btnInstallUpdate);
            this.panel1.Controls.Add(this.btnRemind);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(23, 21);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(462, 189);
            this.panel1.TabIndex = 0;
            // 
            // btnInstallUpdate
            // 
            this.btnInstallUpdate.Location = new System.Drawing.Point(312, 141);
            this.btnInstallUpdate.Name = "btnInstallUpdate";
            this.btnInstallUpdate.Size = new System.Drawing.Size(121, 23);
            this.btnInstallUpdate.TabIndex = 1;
            this.btnInstallUpdate.Text = "Install Update";
            this.btnInstallUpdate.UseVisualStyleBackColor = true;
            this.btnInstallUpdate.Click += new System.EventHandler(this.btnInstallUpdate_Click);
            // 
            // btnRemind
            // 
            this.btnRemind.Location = new System.Drawing.Point(173, 141);
            this.btnRemind.Name = "btnRemind";
            this.btnRemind.Size = new System.Drawing.Size(114, 23);
            this.btnRemind.TabIndex = 1;
            this.btnRemind.Text = "Remind Me Later";
            this.btnRemind.UseVisualStyleBackColor = true;
            this.btnRemind.Click += new System.EventHandler(this.btnRemind_Click);
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Segoe UI Semibold", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.label2.Location = new System.Drawing.Point(21, 76);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(424, 79);
            this.label2.TabIndex = 0;
            this.label2.Text = "Your device is running MimeTor x.x.x. Click below to upgrade to MimeTor x.x." +
                "x - installation should take less than a minute.";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.label1.Location = new System.Drawing.Point(22, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(419, 30);
            this.label1.TabIndex = 0;
            this.label1.Text = "A new version of MimeTor is available";
            // 
            // splitter1
            // 
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.splitter1.Location = new System.Drawing.Point(0, 234);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(507, 142);
            this.splitter1.TabIndex = 1;
            this.splitter1.TabStop = false;
            // 
            // btnEnableNotifications
            // 
            this.btnEnableNotifications.Location = new System.Drawing.Point(322, 330);
            this.btnEnableNotifications.Name = "btnEnableNotifications";
            this.btnEnableNotifications.Size = new System.Drawing.Size(134, 23);
            this.btnEnableNotifications.TabIndex = 1;
            this.btnEnableNotifications.Text = "Enable Notifications";
            this.btnEnableNotifications.UseVisualStyleBackColor = true;
            this.btnEnableNotifications.Click += new System.EventHandler(this.btnEnableNotifications_Click);
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.label3.Location = new System.Drawing.Point(44, 257);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(424, 70);
            this.label3.TabIndex = 2;
            this.label3.Text = "Windows notifications are currently disabled for MimeTor.  To receive important" +
                " status and update messages, please enable notifications for MimeTor.";
            // 
            // UpdateMimeTor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(507, 376);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnEnableNotifications);
            this.Controls.Add(this.splitter1);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdateMimeTor";
            this.Text = "MimeTor Update Available";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

    }
}
