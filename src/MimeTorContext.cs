/*
 * Sets up the tray application for its whole lifetime. The constructor first builds the tray menu
 * and reads the registry upgrade flag. It shows a validation dialog when the registry lacks a
 * license or device id, starts a 15-second watchdog timer and runs one startup config check. It
 * then starts a thread that keeps the pipe client connected and begins DNS monitoring for the
 * proxy host taken from the config. State is shared through Globals: ISREADY gates the startup
 * config check and RestartMimeTor, and TrayStatusAndMenu must exist before any toast, so
 * InitializeContext runs first. On session end, a handler cancels the shared token, joins the pipe
 * thread and then calls CloseApp.
 */
using IniParser;
using IniParser.Model;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Microsoft.Toolkit.Uwp.Notifications;

using System;
using System.Linq;
using System.Timers;
using System.Net.Sockets;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Management;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.CodeDom.Compiler;
using MimeTor.Properties;

namespace MimeTor {
    /// <summary>
    /// This the The main UI entry point for Windows forms for mimetor
    /// </summary>
    public class MimeTorContext : ApplicationContext
    {

        private NotifyIcon trayIcon;
        /// <summary>
        /// Created only when the decrypted proxy host is not the placeholder "proxyserver";
        /// otherwise it stays null.
        /// </summary>
        private DNSTTLManager dnsManager;

        /// <summary>
        /// Read from the License registry value in the constructor and handed to the Validation
        /// dialog; it may be null when that value is absent.
        /// </summary>
        private static string licenseKey;
        private Thread webSocketThread;
        /// <summary>
        /// Static so the static CloseApp can unhook and stop it; CloseApp relies on the constructor
        /// having assigned it.
        /// </summary>
        private static System.Timers.Timer watchDogTimer ;

        private static readonly int MLCommandInterval = 5000;

        /// <summary>
        /// Attached as the Tag property on entries written through Log.ForContext, so this class's
        /// log lines can be filtered.
        /// </summary>
        private static string logTag = "MimeTorContext";

        private IContainer components;

        /// <summary>
        /// The out parameter receives connection flags, which CheckNet discards; only the boolean
        /// result is used.
        /// </summary>
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description,
                                             int ReservedValue);


        /// <summary>
        /// Consulted only before the startup config check; a false result skips that check
        /// entirely.
        /// </summary>
        private static Boolean CheckNet()
        {
            int Desc;
            return InternetGetConnectedState(out Desc, 0);
        }

        public delegate void NotifySylenixDelegate(string command);

        /// <summary>
        /// configData must hold Settings.proxy as an encrypted host:port string, of which only the
        /// host part is used.
        /// </summary>
        public MimeTorContext(IniData configData)
        {
            {
                // Shared by the pipe thread and the SessionEnding handler; cancelling it ends the
                // reconnect loop.
                var cancellationTokenSource = new CancellationTokenSource();
                // Used only to post the license key after the validation dialog has run.
                ConfigUpdater updater = new ConfigUpdater();


                /* initialize context, version checking, and environment */
                InitializeContext();
                // Starts with the outline icon until a health check reports success through
                // ShowConnectedIcon(true).
                Globals.TrayStatusAndMenu.ShowConnectedIcon(false);

                Globals.pipeClient.AddCommandToOutputQueue(PipeMessage.CHECK_CENTRIFUGO);


                // Any exception here lands in the catch, which shows the validation dialog and
                // builds the updater with no device id. A missing registry key is one such case:
                // OpenSubKey returns null and GetValue then throws.
                try
                {
                    licenseKey = (string)Registry.LocalMachine.OpenSubKey(Settings.Default.REG_PATH, true).GetValue("License");
                    string deviceCid = (string)Registry.LocalMachine.OpenSubKey(Settings.Default.REG_PATH, true).GetValue("DeviceCid");

                    // Validation runs when the license is absent, still "Installing", or the
                    // device id is missing; a present license with a device id goes straight to
                    // the updater.
                    if (licenseKey == null || licenseKey == "Installing" || deviceCid == null)
                    {
                        using (Validation val = new Validation(licenseKey))
                        {
                            val.ShowDialog();
                        }
                        Serilog.Log.ForContext("Tag", logTag)
                                .Information("Posting to Odoo because no config file found at install time.");
                        // licenseKey still holds the value read before the dialog, since nothing
                        // in this class reassigns it in between.
                        updater.postConfigChanged(licenseKey);
                    }

                    // deviceCid is the value read before validation and may still be null when the
                    // dialog ran.
                    Globals.MimeTorUpdater = new MimeTorUpdater(deviceCid);

                }
                catch (Exception e)
                {
                    using (Validation val = new Validation(licenseKey))
                    {
                        val.ShowDialog();
                    }
                    // Falls back to an updater without a device id, so the later CheckForUpdate
                    // call always has an object to use.
                    Globals.MimeTorUpdater = new MimeTorUpdater(null);
                }


                // configure watchdog 
                watchDogTimer = new System.Timers.Timer(15000);
                // AutoReset keeps it firing every 15 seconds, and Elapsed is raised on a
                // thread-pool thread rather than the UI thread.
                watchDogTimer.Elapsed += OnWatchDogTimedEvent;
                watchDogTimer.AutoReset = true;
                watchDogTimer.Enabled = true;



                // check for updates to config
                try
                {
                    //  will only do one attempt
                    if (Globals.ISREADY && CheckNet())
                    {
                        Serilog.Log.ForContext("Tag", logTag)
                                .Information("Checking whether we need to update config at startup");

                        // A false result means either an unchanged, already posted config or a
                        // failed fetch; both reach the same log line.
                        if (updateConfig())
                        {
                            Serilog.Log.ForContext("Tag", logTag)
                                    .Information("Restarting MimeTor because config was updated.");
                            // RestartMimeTor acts only while ISREADY is true, which
                            // InitializeContext has already set.
                            MimeTorContext.RestartMimeTor();
                        }
                        else
                        {
                            Serilog.Log.ForContext("Tag", logTag)
                                    .Information("Failed to update config at startup");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error in retrieving configuration at startup " + e.Message);
                    Log.Error(e.StackTrace);

                    // NotifyUser ends in ShowToast, which blocks this thread for about three
                    // seconds while the balloon is shown.
                    NotifyUser("Error", "Problem with retrieving configuration at startup. " + e.Message);
                }


                // Runs the pipe reconnect loop off the UI thread until the session ends.
                Thread clientThread = new Thread(() => LaunchPipeClient(cancellationTokenSource.Token));

                // A new Thread is a foreground thread by default, so the process stays alive until
                // the token is cancelled and the loop returns.
                clientThread.Start();


                
                // Only IniParser's ParsingException is handled; exceptions from decryption, the
                // DNS manager or CheckForUpdate leave the constructor.
                try
                {

                    // For a decrypted value like "host:8080", Split keeps "host"; a value with no
                    // colon is used whole.
                    String proxyHost = EncryptionManager.decrypt(configData["Settings"]["proxy"])
                                    .Split(new Char[] { ':' })[0];

                    if (proxyHost != "proxyserver") {
                        Log.Information("Launching DNS TTL Manager");   
                        dnsManager = new DNSTTLManager(proxyHost);
                        // Checks DNS once right away, then starts ongoing monitoring.
                        dnsManager.DoCheckDNS();
                        dnsManager.DoMonitor();
                    }
                    else
                    {
                        Log.Debug("Not settings DNS TTL Timer because proxy server not available" + proxyHost);
                    }
                    // Runs whether or not DNS monitoring was started.
                    Globals.MimeTorUpdater.CheckForUpdate();

                }
                catch (IniParser.Exceptions.ParsingException e)
                {
                    Log.Error("Problem parsing config file during config startup\n" + e.Message);
                }


                // Only logs the session change; this handler changes no state.
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler((object sender, SessionSwitchEventArgs e) =>
                {
                    if (e.Reason == SessionSwitchReason.SessionLock)
                    {
                        Log.ForContext("Tag", logTag).Information("System is locking or going to sleep");
                    } else if (e.Reason == SessionSwitchReason.SessionUnlock)
                    {
                        Log.ForContext("Tag", logTag).Information("System is unlocking or resuming." );
                    }
                    else if (e.Reason == SessionSwitchReason.SessionLogoff)
                    {
                        Log.ForContext("Tag", logTag).Information("System is logging off");
                    }
                    else if (e.Reason == SessionSwitchReason.RemoteDisconnect)
                    {
                        Log.ForContext("Tag", logTag).Information("System is disconnecting from remote");
                    }
                    else if (e.Reason == SessionSwitchReason.ConsoleDisconnect)
                    {
                        Log.ForContext("Tag", logTag).Information("System is disconnecting from console");
                    }
                    else
                    {
                        // Any other reason, such as a remote connect, is logged by its enum name.
                        Log.ForContext("Tag", logTag).Information(e.Reason.ToString());
                    }
                });

                // Cancels, which ends the pipe session and the reconnect loop, then waits for the
                // pipe thread, and only after Join returns does it close the app.
                SystemEvents.SessionEnding += new SessionEndingEventHandler((object sender, SessionEndingEventArgs e) =>
                {
                    // Only Logoff gets its own message; every reason, shutdown included, goes on
                    // to cancellation.
                    if (e.Reason == SessionEndReasons.Logoff)
                    {
                        Log.ForContext("Tag", logTag).Information("User is logging off");
                    }

                    cancellationTokenSource.Cancel();
                    // Join waits out the loop's current one-second sleep and any InitializePipes
                    // call still running.
                    clientThread.Join();



                    CloseApp();
                });
             }
        }

        /// <summary>
        /// Returns once token is cancelled. It checks the pipe every second and re-initialises it
        /// with a fresh token source, linked to token and released when its session ends, whenever
        /// it is disconnected.
        /// </summary>
        static private void LaunchPipeClient(CancellationToken token)
        {
            // The first initialisation runs before the loop, without a connection check.
            using (var session = CancellationTokenSource.CreateLinkedTokenSource(token))
                Globals.pipeClient.InitializePipes(session);
        
            // Cancellation is noticed up to about a second late, because the check comes after
            // each sleep.
            while (!token.IsCancellationRequested)
            {
                if (!Globals.pipeClient.IsConnected()) {

                    using (var session = CancellationTokenSource.CreateLinkedTokenSource(token))
                        Globals.pipeClient.InitializePipes(session);
                }

                Thread.Sleep(1000);
            }

        }

        /// <summary>
        /// Each tick makes a new Watchdog and calls Patrol on a pool thread; if Patrol takes longer
        /// than 15 seconds, ticks can overlap.
        /// </summary>
        private static void OnWatchDogTimedEvent(Object source, ElapsedEventArgs e) {
           
           Watchdog watchdog = new Watchdog();
           
           watchdog.Patrol();
        }

        /// <summary>
        /// Must run before anything that shows a toast, because it creates
        /// Globals.TrayStatusAndMenu.
        /// </summary>
        private void InitializeContext()
        {
            components = new System.ComponentModel.Container();


            Globals.TrayStatusAndMenu = new TrayStatusAndMenu();
            Globals.TrayStatusAndMenu.Initialize();

            // Reset here so that only a successful updateConfig marks the config as current.
            Globals.IsConfigUptodate = false;
            
            // The null-conditional operator makes a missing key read as no flag rather than
            // throwing.
            string upgrading = (String)Registry.LocalMachine
                                     .OpenSubKey(Settings.Default.REG_PATH, true)
                                     ?.GetValue("Upgrading");

            // "Done" shows success and clears the leftovers of the update, "True" gets no toast,
            // and any other value reports failure. The flag is deleted only in the "Done" case.
            if (upgrading != null) {
                if (upgrading == "Done"){
                    Globals.TrayStatusAndMenu.ShowToast("Update successful", "MimeTor has been updated");

                    // Each cleanup step has its own try, so a failure in one does not skip the
                    // rest.
                    try
                    {
                        Registry.LocalMachine
                                .OpenSubKey(Settings.Default.REG_PATH, true)
                                .DeleteValue("Upgrading");
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.ForContext("Tag", logTag)
                         .Information("Error in removing Upgrading flag from registry");
                    }

                    try
                    {
                        // SetValue with a bool stores it as the string "False".
                        Registry.LocalMachine
                                .OpenSubKey(Settings.Default.REG_PATH, true)
                                .SetValue("IsUpdateDownloadComplete", false);
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.ForContext("Tag", logTag)
                         .Information("Error in marking downloadComplete to registry");
                    }

                    try
                    {
                        // The name is relative, so it resolves against the current working
                        // directory, whereas updateConfig prefixes the base directory.
                        System.IO.File.Delete(Settings.Default.UPDATER_NAME);
                    }
                    catch(Exception e)
                    {
                        Serilog.Log.ForContext("Tag", logTag)
                         .Information("Cannot delete updater file");
                    }
                }
                else if (upgrading != "True")
                {
                    Globals.TrayStatusAndMenu.ShowToast("MimeTor Updater", "Upgrade Failed");
                }
            }

            // Set last. The startup config check and RestartMimeTor do nothing while this is
            // false.
            Globals.ISREADY = true;


        }

        /// <summary>
        /// ISREADY makes overlapping calls return at once. It is cleared for the duration and set
        /// back at the end even after a failure, because the catch does not rethrow.
        /// </summary>
        public static void RestartMimeTor() {

            if (Globals.ISREADY) {

                Globals.ISREADY = false;


                try
                {
                    // The watchdog is disabled while the stop command is sent. It is then
                    // re-enabled and Patrol is called directly instead of waiting for the next
                    // timer tick.
                    Globals.WATCHDOG_ENABLED = false;
                    Watchdog watchdog = new Watchdog();
                    watchdog.stopService();
                    Log.ForContext("Tag", logTag).Information("Sent service stop command");

                    Globals.WATCHDOG_ENABLED = true;

                    watchdog.Patrol();
                }
                catch (Exception e)
                {
                    Globals.TrayStatusAndMenu.ShowToast("Error", "Mimetor cannot be restarted.");
                }

                Globals.ISREADY = true;

            }

        }   



        /// <summary>
        /// Returns true only when the fetch succeeded and either the config bytes changed or
        /// IsThisVersionPosted was not true. It returns false on a failed fetch, on any exception,
        /// or on an unchanged config that was already posted. Example: equal bytes with the flag
        /// "True" give false, while equal bytes with the flag missing give true and a post.
        /// </summary>
        public static Boolean updateConfig()
        {
            Boolean isUpdated = false;
            ConfigUpdater configUpdater = new ConfigUpdater();
            
            do {
                try
                {

                // Convert.ToBoolean turns a null string into false, so a missing value counts as
                // not posted; a value other than "True" or "False" throws FormatException into the
                // catch.
                Boolean isThisVersionPosted = Convert.ToBoolean(
                        (String)Registry.LocalMachine
                        .OpenSubKey(Settings.Default.REG_PATH, true)
                        .GetValue("IsThisVersionPosted"));

                Log.ForContext("Tag", logTag)
                                    .Information("IsThisVersionPosted: " + isThisVersionPosted.ToString());

                // Snapshot taken before the fetch, so the comparison below can tell whether the
                // server wrote new bytes.
                byte[] configDataBeforeFetch = configUpdater.getConfigDataFromDisc();
                String licenseKey = (String)Registry.LocalMachine
                                .OpenSubKey(Settings.Default.REG_PATH, true)
                                .GetValue("License");


                // Filled by getConfigFromServer when the fetch fails; only two exact texts trigger
                // the clock dialog.
                String msg = "";


                if (configUpdater.getConfigFromServer(licenseKey, ref msg))
                {
                    
                    byte[] configDataFromDisc = configUpdater.getConfigDataFromDisc();


                    if (FileEquals(configDataBeforeFetch, configDataFromDisc) && isThisVersionPosted)
                    {
                        Serilog.Log.ForContext("Tag", logTag)
                                .Information("No need to post update.");
                        
                        Globals.IsConfigUptodate = true;

                        isUpdated = false;
                    } else
                    {

                        Serilog.Log.ForContext("Tag", logTag)
                                .Information("Posting update at launch.");

                        // Set in both branches once the fetch has succeeded.
                        Globals.IsConfigUptodate = true;


                        isUpdated = true;

                        // This path uses the base directory. If that file exists, it is deleted
                        // instead of posting, and IsThisVersionPosted is left unchanged.
                        string updaterFile = AppDomain.CurrentDomain.BaseDirectory + Settings.Default.UPDATER_NAME;
                        if (!System.IO.File.Exists(updaterFile))
                        {
                            // Order is post, toast, then flag. If the post throws, the flag is not
                            // written and the next run posts again.
                            configUpdater.postConfigChanged(licenseKey);
                            Globals.TrayStatusAndMenu.ShowToast("Update check complete", "Device configuration updated successfully");
                            
                            // update here
                            Registry.LocalMachine.OpenSubKey(Settings.Default.REG_PATH, true)
                                .SetValue("IsThisVersionPosted", "True");
                            
                        }
                        else
                        {
                            try
                            {
                                System.IO.File.Delete(updaterFile);
                            }
                            catch (Exception e)
                            {
                                Log.Error("Can\'t remove updater. "
                                            + e.Message);
                                    Globals.TrayStatusAndMenu.ShowToast("Can\'t remove updater. "
                                                    , "Device configuration updated successfully", isSticky: true, length: ToastDuration.Long);
                                
                            }
                        }
                    }

                    break;

                } else
                {
                    // Compared as exact strings; any other failure message is only logged before
                    // returning false.
                    if (msg == "Client is unauthorized, and cannot access NTP time server. Please try setting correct time manually" || msg == "Cannot set system clock")
                    {
                        MessageBox.Show("Your system clock is not set correctly, and MimeTor is not able to sync it automatically. Please set the correct time manually, and run the MimeTor installer again.", 
                                         "Error", 
                                         MessageBoxButtons.OK, 
                                         MessageBoxIcon.Error);
                    }
                    Log.Error("Can\'t retrieve config");
                    return false;
                }

                } catch (Exception e)
                {
                    // do not set timer, and do not turn on internet
                    NotifyUser("Error", "Problem with updating config file. " 
                                + e.Message);

                    // An exception is reported with a blocking toast and treated as no update.
                    return false;
                }

            } while (!configUpdater.checkConfigOnDisc());

            return isUpdated;
        }

        /// <summary>
        /// Compares byte by byte, and arrays of different lengths are unequal without a scan.
        /// Example: {1,2} against {1,3} returns false at index 1. A null array throws when Length
        /// is read.
        /// </summary>
        static bool FileEquals(byte[] file1, byte[] file2)
        {
            if (file1.Length == file2.Length)
            {
                for (int i = 0; i < file1.Length; i++)
                {
                    if (file1[i] != file2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }


        

        /// <summary>
        /// The body has no await, so it runs to completion on the caller's thread, and the caller
        /// waits out ShowToast's three-second sleep.
        /// </summary>
        public async static void NotifyUser(string title, string message, bool isSticky = false)
        {
            Globals.TrayStatusAndMenu.ShowToast(title, message, isSticky);
        }
        

        /// <summary>
        /// Stops the watchdog timer and exits the application.
        /// </summary>
        public static void CloseApp()
        {

            Serilog.Log.ForContext("Tag", logTag)
                                .Information("in CloseApp()");
            // Unhooks, stops and disposes the timer so no new Patrol call starts; a tick already
            // running on a pool thread may still finish.
            watchDogTimer.Elapsed -= OnWatchDogTimedEvent;
            watchDogTimer.Stop();
            watchDogTimer.Close();
            watchDogTimer.Enabled = false;

            // Ends the message loop; when called from the SessionEnding handler, the pipe thread
            // has already been joined.
            Application.Exit();
        }
    }
}
