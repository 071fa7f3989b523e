/*
 * Runs a license activation dialog with two full-size panels: the entry panel takes a 10-character
 * key, and the error panel lists manually set DNS servers. Activating first verifies the key, then
 * fetches configuration. On either failure, checkAlternateDns either shows the DNS panel or shows
 * a message box. The watchdog flag in Globals stays off from construction until both server steps
 * succeed, and only that path closes the form with DialogResult.OK. The Clear DNS and Go back
 * buttons return to the entry panel so activation can be retried.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;
using Serilog;

namespace MimeTor
{
    public partial class Validation : Form
    {
        /// <summary>
        /// Prefills the license box when the form loads, and later holds whatever was typed when
        /// the user leaves the error panel.
        /// </summary>
        private string _license;
        /// <summary>
        /// One detector is reused for the whole dialog, so the addresses it lists are the same ones
        /// its clear call acts on.
        /// </summary>
        private AlternateDnsCheck alternateDnsCheck;

        private static string SERVICE_NAME = "MimeTor";
        private static string logTag = "Validation";

        public Validation(string license)
        {
            InitializeComponent();
            StartPosition = FormStartPosition.CenterScreen;
            // Turned off while the dialog is open; verifyLicense turns it back on only after a
            // successful activation.
            Globals.WATCHDOG_ENABLED = false;

            _license = license;
            panelError.Visible = false;
            panelMain.Visible = true;

            alternateDnsCheck = new AlternateDnsCheck();

            // The designer sets no text on the box, so the button starts disabled here; text
            // assigned in Validation_Load raises TextChanged, which runs the same check again.
            if (txtBoxLicense.Text.Length == 10)
            {
                button1.Enabled = true;
            }
            else
            {
                button1.Enabled = false;
            }

            // Pressing Enter activates from the entry panel; the error paths switch this to the
            // Clear DNS button.
            AcceptButton = button1;

            var apiBaseUri = new Uri(Properties.Settings.Default.API_BASE_URL);
            var hostName = apiBaseUri.Host;
            var msg = $"MimeTor was unable to reach {hostName}. " +
                "\n\nThis error may be a result of manual DNS settings detected on your computer." +
                " Would you like to clear the manual DNS settings listed below and retry the activation process?";
            richTextBoxDnsMsg.Text = msg;
            // Bolds only the host name. For a host of 12 characters at index 28, characters 28 to
            // 39 become bold. Select(0, 0) then clears the selection so no text shows highlighted.
            var startIndex = msg.IndexOf(hostName);
            if (startIndex != -1)
            {
                richTextBoxDnsMsg.Select(startIndex, hostName.Length);
                richTextBoxDnsMsg.SelectionFont = new Font(richTextBoxDnsMsg.Font, FontStyle.Bold);
                richTextBoxDnsMsg.Select(0, 0);
            }

            // Clock sync is requested before any activation, which the clock-error messages in
            // verifyLicense depend on.
            var ntpSync = new NtpTimeSyncer();
            ntpSync.SetNtpSync();
        }

        private void Validation_Load(object sender, EventArgs e)
        {
            // The literal "Installing" leaves the box empty; any other value is copied in, and a
            // 10-character value enables the button through TextChanged.
            if (_license != "Installing")
            {
                txtBoxLicense.Text = _license;
            }
        }

        /// <summary>
        /// Also called from checkAlternateDns when no alternate DNS addresses are found, so the
        /// button is usable again.
        /// </summary>
        public void ShowActivationErrorMessage(string errorMessage)
        {
            MessageBox.Show(errorMessage, "Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            button1.Text = "Activate MimeTor";
            button1.Enabled = true;
            AcceptButton = btnClearDNS;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            verifyLicense();
        }

        /// <summary>
        /// Both server calls fill in their error text through ref strings. Any return before the
        /// success path puts the button back to "Activate MimeTor" and enabled, and leaves the
        /// watchdog off.
        /// </summary>
        private void verifyLicense()
        {
            Log.ForContext("Tag", logTag).Debug($"Ready to verify license");
            ConfigUpdater cfg = new();
            button1.Text = "Verifying license...";
            button1.Enabled = false;

            try
            {
                // Disable watchdog temporarily to prevent race conditions with our posts
                Globals.WATCHDOG_ENABLED = false;
                var alternativeErrorMessage = "";
                var validLicenseMessage = "";

                // The error text from this first call is passed to checkAlternateDns on both
                // failure branches, including when only the config download fails.
                if (cfg.verifyLicense(txtBoxLicense.Text, ref alternativeErrorMessage))
                {
                    Log.ForContext("Tag", logTag).Information($"license is verified");
                    if (!cfg.getConfigFromServer(txtBoxLicense.Text, ref validLicenseMessage))
                    {
                        // Only these two exact strings are treated as clock problems; any other
                        // config failure is handled as a possible DNS problem.
                        if (validLicenseMessage == "Client is unauthorized, and cannot access NTP time server. Please try setting correct time manually" ||
                            validLicenseMessage == "Cannot set system clock")
                        {
                            MessageBox.Show("Your system clock is not set correctly, and MimeTor is not able to sync it automatically. Please set the correct time manually.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            Log.ForContext("Tag", logTag).Debug($"Ready to check Alternate DNS");
                            AcceptButton = btnClearDNS;
                            checkAlternateDns(alternativeErrorMessage);
                        }
                        button1.Text = "Activate MimeTor";
                        button1.Enabled = true;
                        return;
                    }
                }
                else
                {
                    AcceptButton = btnClearDNS;
                    checkAlternateDns(alternativeErrorMessage);
                    button1.Text = "Activate MimeTor";
                    button1.Enabled = true;
                    return;
                }

                // Reached only when both the license check and the config download succeed.
                Globals.WATCHDOG_ENABLED = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (WebException we)
            {
                var httpResp = we.Response as HttpWebResponse;
                // A 404 response is taken to mean the key does not exist; any other web failure
                // shows the exception text.
                if (httpResp != null && httpResp.StatusCode == HttpStatusCode.NotFound)
                {
                    MessageBox.Show("Invalid license key. Please check the license and try again.");
                }
                else
                {
                    MessageBox.Show("Cannot verify license\n" + we.Message);
                }
                button1.Text = "Activate MimeTor";
                button1.Enabled = true;
            }
            catch (Exception ex)
            {
                button1.Text = "Activate MimeTor";
                button1.Enabled = true;
                MessageBox.Show("Cannot verify license\n" + ex.Message);
            }
        }


        //Function to Check Alternate DNS
        private void checkAlternateDns(string msg)
        {
            // Three outcomes: no active adapter shows a message and leaves the button disabled; an
            // active adapter without alternate addresses shows the passed error text; otherwise
            // the DNS panel replaces the entry panel.
            if (alternateDnsCheck.CheckForActiveAdapter())
            {
                if (alternateDnsCheck.CheckForAlternateAddresses())
                {
                    {
                        //Ipv4 DNS
                        if (alternateDnsCheck.GetPrimary4Server() != "")
                        {
                            lblDNS4Text.Visible = true;
                            lblAltDNS4First.Text = alternateDnsCheck.GetPrimary4Server();
                            lblAltDNS4First.Visible = true;
                        }
                        else
                        {
                            lblDNS4Text.Visible = false;
                            lblAltDNS4First.Visible = false;
                        }
                        // Order matters for the heading: if the primary is empty it is hidden
                        // above, and a non-empty secondary shows it again here.
                        if (alternateDnsCheck.GetSecondary4Server() != "")
                        {
                            lblDNS4Text.Visible = true;
                            lblAltDNS4Second.Text = alternateDnsCheck.GetSecondary4Server();
                            lblAltDNS4Second.Visible = true;
                        }
                        else
                        {
                            lblAltDNS4Second.Visible = false;
                        }

                        //Ipv6 DNS
                        if (alternateDnsCheck.GetPrimary6Server() != "")
                        {
                            lblDNS6Text.Visible = true;
                            lblAltDNS6First.Text = alternateDnsCheck.GetPrimary6Server();
                            lblAltDNS6First.Visible = true;
                        }
                        else
                        {
                            lblDNS6Text.Visible = false;
                            lblAltDNS6First.Visible = false;
                        }
                        if (alternateDnsCheck.GetSecondary6Server() != "")
                        {
                            lblDNS6Text.Visible = true;
                            lblAltDNS6Second.Text = alternateDnsCheck.GetSecondary6Server();
                            lblAltDNS6Second.Visible = true;
                        }
                        else
                        {
                            lblAltDNS6Second.Visible = false;
                        }

                        // Both panels fill the form, so the main panel is hidden to leave only the
                        // error panel visible.
                        panelMain.Hide();
                        panelError.Visible = true;
                        panelError.Show();
                    }
                }
                else
                {
                    ShowActivationErrorMessage(msg);
                }

            }
            else
            {
                MessageBox.Show("No active network adapters found. Please make sure you have an active internet connection to install MimeTor.", "Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                button1.Text = "Activate MimeTor";
                button1.Enabled = false;
            }
        }

        private void txtBoxLicense_TextChanged(object sender, EventArgs e)
        {
            // Only length is checked: exactly 10 characters enables activation, and 9 or 11
            // disable it.
            if (txtBoxLicense.Text.Length == 10)
            {
                button1.Enabled = true;
            }
            else
            {
                button1.Enabled = false;
            }
        }

        private void btnGoBack_Click(object sender, EventArgs e)
        {
            // Keeps the typed key, then restores the entry panel with activation enabled and Enter
            // bound to it.
            _license = txtBoxLicense.Text;
            panelMain.Visible = true;
            panelError.Visible = false;
            button1.Enabled = true;
            AcceptButton = button1;
        }

        private void btnClearDNS_Click(object sender, EventArgs e)
        {
            //Clear DNS entries
            alternateDnsCheck.ClearAlternateDnsAddresses();
            _license = txtBoxLicense.Text;
            panelMain.Visible = true;
            panelError.Visible = false;
            button1.Enabled = true;
            AcceptButton = button1;
        }
    }
}
