using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;
using Serilog;
using Microsoft.Win32;
using IniParser;
using IniParser.Model;
using System.IO.Pipes;
using System.Text;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using MimeTor.Properties;

namespace MimeTor
{
    /// <summary>
    /// This class manages the tray menu as well managing the notification toasts that appear from the tray icon
    /// </summary>
    public class TrayStatusAndMenu
    {
        /// <summary>
        /// Loaded in Initialize and read again by several handlers, so it reflects the file as of
        /// the last read.
        /// </summary>
        private IniData? data;
        private const int SW_RESTORE = 9;
        private static string logTag = "TrayStatusAndMenu";
        private static readonly string SC_INSTALLER = Settings.Default.SC_INSTALLER;
        private static readonly string REMOTE_SUPPORT_URL = Settings.Default.REMOTE_SUPPORT_URL;

        private NotifyIcon? trayIcon;
        private bool isToastHandlerRegistered = false;
        private const string _toastLaunchBrowserTag = "_toastLaunchBrowserTag";
        private const string _toastLaunchBrowserGroup = "_toastLaunchBrowserGroup";
        private bool _toastLaunchBrowserVisible = false;
        private const string _toastUpdateTag = "_toastUpdateTag";
        private const string _toastUpdateGroup = "_toastUpdateGroup";
        private bool _toastUpdateVisible = false;

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public void Initialize()
        {
            FileIniDataParser fileIniDataParser = new FileIniDataParser();
            // Reads ProgramData\MimeTor\config.ini as ASCII. A missing or malformed file throws
            // out of InitializeContext and the context constructor.
            data = fileIniDataParser.ReadFile(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MimeTor\\config.ini", System.Text.Encoding.ASCII);


            trayIcon = new NotifyIcon
            {
                // The tray icon is a white version of the neo-brutalist style logo with transparency, specifically made for the dark mode taskbar
                Icon = Properties.Resources._mimetor_canadian,
                Text = "MimeTor Internet Filtering by " + Settings.Default.CONTACT_SUPPORT_NAME,
                ContextMenuStrip = new ContextMenuStrip(),
                Visible = true
            };

            // Build out the menu

            // Meta
            ToolStripMenuItem aboutMenu = new ToolStripMenuItem
            {
                Text = "About MimeTor",
                Enabled = true
            };

            aboutMenu.Click += new EventHandler(ShowAboutDialog);

            // Remote Tech Support
            ToolStripMenuItem remoteSupport = new ToolStripMenuItem
            {
                Text = "Remote Support",
                Enabled = true

            };

            remoteSupport.Click += new EventHandler(LaunchRemoteSupport);

            ToolStripMenuItem launchLogCabin = new ToolStripMenuItem
            {
                Text = "Launch Drawbridge Console",
                Enabled = true
            };

            launchLogCabin.Click += new EventHandler(DoLaunchDrawbridgeConsole);

            // Put it all together

            trayIcon.ContextMenuStrip.Items.AddRange(new ToolStripItem[] { aboutMenu, remoteSupport, launchLogCabin });

        }

        /// <summary>
        /// Clear out all notifications from the app
        /// </summary>
        public void ClearNotifications()
        {
            ToastNotificationManagerCompat.History.Clear();
        }

        /// <summary>
        /// Shows the about dialog
        /// </summary>
        private void ShowAboutDialog(object sender, EventArgs e)
        {
            // These defaults feed the fallback dialog. loggedInUser keeps whatever value was set
            // before a failure.
            var loggingEnabled = false;
            string loggedInUser = "";
            try
            {
                ConfigUpdater updater = new ConfigUpdater();

                FileIniDataParser fileIniDataParser = new FileIniDataParser();
                data = fileIniDataParser.ReadFile(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MimeTor\\config.ini", System.Text.Encoding.ASCII);

                // The proxy ip and port comes from the config data
                String proxyIp = EncryptionManager.decrypt(data.GetKey("Settings.proxy")).Split(new Char[] { ':' })[0];

                // The Mimetor IP comes from a registry value called "CachedIP"
                using RegistryKey mimetorKey = Registry.LocalMachine.OpenSubKey(Settings.Default.REG_PATH);
                String MapleIP = (String)mimetorKey.GetValue("CachedIP");
                // Only the part before the first ':' of the credentials is shown.
                loggedInUser = EncryptionManager.decrypt(data.GetKey("Settings.credentials")).Split(new Char[] { ':' })[0];
                // loggingEnabled comes from the enable-logging key. Any value other than "true"
                // (case-insensitive) counts as off.
                if ((EncryptionManager.decrypt(data.GetKey("Settings.enable-logging")).ToLower() == "true"))
                { 
                    loggingEnabled = true; 
                }
                else
                {
                    loggingEnabled = false;
                }

                // Throws if CachedIP is null or has no ':', which sends the handler to the
                // fallback dialog.
                String mimetorSubnet = MapleIP.Split(new Char[] { ':' })[0] 
                                         + ":" 
                                         + MapleIP.Split(new Char[] { ':' })[1];

                // Create the AboutMimeTor object with values from config data
                new AboutMimeTor(proxyIp, MapleIP, loggedInUser, loggingEnabled).Show();

            } catch(Exception ex)
            {
                // If there is an error reading from config data, just show the dialog with IP address N/A
                new AboutMimeTor("Unknown filter", "Unknown IP", loggedInUser, loggingEnabled).Show();
            }
            
        }

        /// <summary>
        /// Do all the remote support initialization stuff
        /// </summary>
        public static void initializeRemoteSupport()
        {
           
            // The TopMost owner form makes the confirmation appear above other windows.
            using var owner = new Form { TopMost = true };
            DialogResult dr = MessageBox.Show(owner, "Please click Yes to confirm that you are allowing " 
                                              + Settings.Default.CONTACT_SUPPORT_NAME + " to control your computer, or No to cancel.",
                                              "Please Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question);


            if(dr == DialogResult.Yes)
            {
                Uri support = new Uri("https://" + REMOTE_SUPPORT_URL);

                var host = support.Host;
                var port = 443;


                // An IPv4 TCP probe to port 443 runs first, so the browser opens only if the
                // portal answers.
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
             
                
                try {

                    socket.Connect(host, port);
                    Process process = new Process();
                    process.StartInfo.FileName = "https://" + REMOTE_SUPPORT_URL;
                    process.StartInfo.UseShellExecute = true;
                    process.Start();
                } catch (SocketException exc)
                {
                    
                    // Any other socket error tells the user the portal is unreachable. Exceptions
                    // that are not SocketException propagate to the caller.
                    if (exc.SocketErrorCode == SocketError.HostNotFound)
                    {
                        // The host actually does not have an A record or is unavail

                        MessageBox.Show(
                            "It appears that you are not connected to the internet. Please connect and try again.",
                            "MimeTor Notice",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );
                       


                    }
                    else if (exc.SocketErrorCode == SocketError.AccessDenied)
                    {
                            // SSL got blocked, swap to the http port
                            port = 8040;

                            try {
                                socket.Connect(host, port);

                                Process process = new Process();
                                process.StartInfo.FileName = "https://" + REMOTE_SUPPORT_URL + ":8040";
                                process.StartInfo.UseShellExecute = true;
                                process.Start(); 


                            } catch (Exception ex)
                            {
                                MessageBox.Show(
                                 "The tech support portal is unreachable.  Please connect to a different network for technical support.",
                                 "MimeTor Notice",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Information
                                );
                            }
                    }
                    else
                    {
                        MessageBox.Show("The tech support portal is unreachable.  Please connect to a different network for technical support.",
                                        "MimeTor Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                   
                 }
            }            
         }



            /// <summary>
            /// Launches remote support
            /// </summary>
          private void LaunchRemoteSupport(object sender, EventArgs e)
          {
            // The config is reloaded only when the cached copy has no license key.
            if(data["Settings"]["license"] == null)
            {                
                FileIniDataParser fileIniDataParser = new FileIniDataParser();
                data = fileIniDataParser.ReadFile(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MimeTor\\config.ini", System.Text.Encoding.ASCII);
            }

            initializeRemoteSupport();
            
          }

        /// <summary>
        /// Checks whether health check was successful and the appropriate tray icon 
        /// </summary>
        /// <param name="success">Bool whether health check.</param>
        public void ShowConnectedIcon(bool success)
        {
            // Needs trayIcon, so it throws if called before Initialize.
            if (success)
            {
                trayIcon.Icon = Properties.Resources._mimetor_canadian;

                return;
            }

            // Set the trayicon as the empty outline version of the neo-brutalist MimeTor logo
            // The tray icon is a white version of the neo-brutalist style logo with transparency, specifically made for the dark mode taskbar
            trayIcon.Icon = Properties.Resources._mimetor_canadian_outline;
        }

        private void DoLaunchDrawbridgeConsole(object sender, EventArgs e)
        {
            if (data["Settings"]["license"] == null)
            {
                FileIniDataParser fileIniDataParser = new FileIniDataParser();
                data = fileIniDataParser.ReadFile(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MimeTor\\config.ini", System.Text.Encoding.ASCII);
            }


            // Clicks while a restart is running (ISREADY false) are ignored with no message.
            if (Globals.ISREADY)
            {
                try
                {
                    String proxyIp = EncryptionManager.decrypt(data["Settings"]["proxy"]).Split(new Char[] { ':' })[0];


                    // Opens the proxy host over https with no port, because the port was split off
                    // above.
                    String logCabinUrl = "https://" + proxyIp;

                    Process process = new Process();
                    process.StartInfo.FileName = logCabinUrl;
                    process.StartInfo.UseShellExecute = true;
                    process.Start();
                } catch(Exception er)
                {
                    ShowToast("Error", "Cannot launch log cabin console. " + er.Message);
                }
            }
        }
        /// <summary>
        /// Generic function for showing a notification toast
        /// </summary>
        /// <param name="title">Title of the toast</param>
        /// <param name="message">message of the toast</param>
        /// <param name="isSticky">whether toast is sticky (always visible) or not</param>
        /// <param name="length">how long the toast lasts</param>
        public void ShowToast(string title, string message, bool isSticky = false, ToastDuration length = ToastDuration.Short)
        {
            // Blocks the calling thread for 3 s. A temporary tray icon shows the balloon and is
            // then disposed, so no extra icon stays in the tray. Called on the UI thread, it
            // freezes the menu for that time.
            var toast = new NotifyIcon
            {
                Visible = true,
                Icon = Properties.Resources._mimetor_canadian,
                BalloonTipTitle = title,
                BalloonTipText = message
            };
            toast.ShowBalloonTip(3000);
            Thread.Sleep(3000);
            toast.Dispose();
        }

        /// <summary>
        /// Shows a toast with an attached button that launches the browser to a defined URL
        /// </summary>
        /// <param name="title">Title of the toast</param>
        /// <param name="message">message of the toast</param>
        /// <param name="url">URL for the browser to launch to</param>
        /// <param name="length">how log the toast is visible</param>
        /// 
        public void LaunchBrowserPrompt(string title, string message, string url, ToastDuration length = ToastDuration.Short)
        {
            // Same blocking 3 s balloon as ShowToast.
            var toast = new NotifyIcon
            {
                Visible = true,
                Icon = Properties.Resources._mimetor_canadian,
                BalloonTipTitle = title,
                BalloonTipText = message
            };
            toast.ShowBalloonTip(3000);
            Thread.Sleep(3000);
            toast.Dispose();
        }

        /// <summary>
        /// Shows the 'downloading' toast along with the progress bar
        /// </summary>
        /// <param name="title">Title of the toast</param>
        /// <param name="message">message of the toast</param>
        public void ShowDownloadToastWithProgressBar(string title, string message, double progress)
        {
            // Same blocking 3 s balloon as ShowToast.
            var toast = new NotifyIcon
            {
                Visible = true,
                Icon = Properties.Resources._mimetor_canadian,
                BalloonTipTitle = title,
                BalloonTipText = message
            };
            toast.ShowBalloonTip(3000);
            Thread.Sleep(3000);
            toast.Dispose();
        }
        public void ShowUpdatePromptToast(string newVersion)
        {
        }

        /// <summary>
        /// Gets the currently active web browser from the running processes.
        /// </summary>
        private string GetActiveBrowserProcess()
        {
            // Returns the first running browser in array order, so the order sets the priority.
            var browsers = new[] { "vivaldi", "chrome", "firefox", "msedge" }; // Add more if needed

            foreach (var browser in browsers)
            {
                if (Process.GetProcessesByName(browser).Any())
                {
                    Console.WriteLine("Found active browser: " + browser);
                    return browser;
                }
            }
            // If none are active, return the system default browser name
            return GetDefaultBrowserProcessName();

        }


        /// <summary>
        /// Closes all instances of a given browser process.
        /// </summary>
        private void CloseBrowserInstances(string browserProcess)
        {
            // Kills and waits for each process in turn. A failure is logged and the rest still
            // run. WaitForExit has no timeout.
            foreach (var process in Process.GetProcessesByName(browserProcess))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to close process {browserProcess}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Informs the user and uses Microsoft Edge "safely"
        /// </summary>
        private string GetDefaultBrowserProcessName()
        {
            // Always returns "msedge"; the system default browser is not read.
            Console.WriteLine("No browser detected. Using Edge as fallback.");
            return "msedge";
        }
    }
}
