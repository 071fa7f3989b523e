/*
 * Starts the tray application. It reads config.ini from the common application data folder, sets
 * the log level from its decrypted enable-logging value, and creates the shared pipe client. It
 * exits unless this is the only instance for the current user name and the console user is not a
 * system account. It then watches the filter executable in the working directory, copies a backup
 * into place when that file is deleted, renamed or changed, and runs the WinForms message loop
 * with a MimeTorContext built from the config.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Diagnostics;
using System.Drawing.Text;
using System.Security.Principal;
using IniParser;
using Microsoft.Win32;

namespace MimeTor
{
    static class Program
    {
        /// <summary>
        /// Resolved from the working directory when the class is first used, before Main switches
        /// the current directory to the executable's folder.
        /// </summary>
        private static string filePathToWatchFilterExe = Path.Combine(Directory.GetCurrentDirectory(), Properties.Settings.Default.FILTER_EXE_NAME);
        /// <summary>
        /// The source that restoreFilterExe copies from; the copy target is
        /// filePathToWatchFilterExe.
        /// </summary>
        private static string backupFilePathFilterExe = "C:\\Windows\\WinHandle.exe";
        private static string logTag = "Program";
        /// <summary>
        /// Kept in a static field, so the watcher stays reachable and keeps raising events for the
        /// whole run.
        /// </summary>
        private static FileSystemWatcher filterExeWatcher;
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {

            Mutex mutex = null;
            
            var iniParser = new FileIniDataParser();
            
            String winpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            
            // The parsed config is kept and handed to MimeTorContext; if the file is missing, this
            // throws before logging is set up.
            var configData = iniParser.ReadFile(Path.Combine(winpath, "mimetor\\config.ini"), System.Text.Encoding.ASCII);
            var enableLogging = EncryptionManager.decrypt(configData.GetKey("Settings.enable-logging"));
            
            // The current user's SID in the file name gives each user a separate log.
            LoggingConfiguration.InitializeLogger(Path.Combine(AppContext.BaseDirectory, $"MimeTorGUI{GetUserSID()}.log"));
            var levelSwitch = LoggingConfiguration.LevelSwitch;
            // Any value other than "true", in any letter case, leaves Information as the minimum
            // level.
            if (enableLogging.ToLower() == "true")
            {
                levelSwitch.MinimumLevel = LogEventLevel.Debug;
            }
            else
            {
                levelSwitch.MinimumLevel = LogEventLevel.Information;
            }
            Log.ForContext("Tag", logTag).Debug("Logging Enabled: " + enableLogging);

            Globals.pipeClient = new PipeClient();
            Globals.pipeClient.PipeDataReceived += (sender, e) =>
            {
                Log.ForContext("Tag", logTag).Information($"Received message type of {e.Message} with a modifier of {e.Modifier1}");
            };
            
            bool IsSingleInstanceRunning()
            {
                bool isSingleInstanceRunning;
                //https://stackoverflow.com/questions/184084/how-to-force-c-sharp-net-app-to-run-only-one-instance-in-windows
                mutex = new Mutex(true, Process.GetCurrentProcess().ProcessName + System.Environment.UserName, out isSingleInstanceRunning); //<-- check if its my app
                Log.ForContext("Tag", logTag).Information("isSingleInstanceRunning = " + isSingleInstanceRunning.ToString());
                return isSingleInstanceRunning;
            }
            
            bool isAnybodyLoggedOn()
            {
                //https://stackoverflow.com/questions/6141209/get-logged-in-users-domain-name-via-wmi-c-sharp

                try
                {
                    using var searcher = new System.Management.ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                    using var results = searcher.Get();
                    // Reads the console user from WMI. A null name is treated as a remote session
                    // and allowed, a name containing "System" blocks startup, and any WMI failure
                    // allows it.
                    var username = results.Cast<System.Management.ManagementBaseObject>().First()["UserName"] as string;

                    if (username == null)
                    {
                        Log.ForContext("Tag", logTag).Information("Logged on as RDP");
                        return true;
                    }
                    else
                    {
                        Log.ForContext("Tag", logTag).Information("Logged on User: " + username);
                        if (username.Contains("System"))
                            return false;
                        
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.ForContext("Tag", logTag).Information(ex.ToString());
                    return true;
                }
            }
            
            Log.ForContext("Tag", logTag).Debug("Launching MimeTor GUI");

            // Because of the short-circuit ||, the logged-on check runs only when this is the
            // first instance.
            if (IsSingleInstanceRunning() == false || isAnybodyLoggedOn() == false)
            {
                Log.ForContext("Tag", logTag).Information("Found an instance of Mimetor running, exiting");
                System.Environment.Exit(0);
            }

            // Releasing ownership does not close the handle; the named mutex still exists while
            // the handle is open, so later instances still get false.
            mutex.ReleaseMutex();

            filterExeWatcher = new FileSystemWatcher(Directory.GetCurrentDirectory());
            // Only name and attribute changes are watched, so Changed fires for attribute edits,
            // while writes that change only content, size or last-write time are not reported.
            filterExeWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes;
            filterExeWatcher.Filter = Path.GetFileName(filePathToWatchFilterExe);
            filterExeWatcher.Changed += OnChangedFilterExe;
            filterExeWatcher.Deleted += OnDeleteFilterExe;
            filterExeWatcher.Renamed += OnRenamedFilterExe;
            filterExeWatcher.Error += OnError;
            filterExeWatcher.EnableRaisingEvents = true;

            // Changed after the watcher is created, so the watcher stays on the original working
            // directory.
            Directory.SetCurrentDirectory(new FileInfo(Application.ExecutablePath).DirectoryName);
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            Application.Run(new MimeTorContext(configData));
            // Keeps the mutex, and with it the single-instance check, alive while the program runs.
            GC.KeepAlive(mutex);
        }

        private static void OnChangedFilterExe(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                return;
            }
            restoreFilterExe(e.FullPath);
        }

        private static void OnDeleteFilterExe(object sender, FileSystemEventArgs e)
        {
            // filter exe has been deleted; put it back
            restoreFilterExe(e.FullPath);
        }

        private static void OnRenamedFilterExe(object sender, RenamedEventArgs e)
        {
            restoreFilterExe(e.FullPath);
        }

        private static void OnError(object sender, ErrorEventArgs e) =>
            PrintException(e.GetException());

        /// <summary>
        /// Walks the InnerException chain, logging each level's message and stack trace until it
        /// reaches null.
        /// </summary>
        private static void PrintException(Exception? ex)
        {
            if (ex != null)
            {
                Log.ForContext("Tag", logTag).Debug($"Message: {ex.Message}");
                Log.ForContext("Tag", logTag).Debug($"Stacktrace: {ex.StackTrace}");
                PrintException(ex.InnerException);
            }
        }

        /// <summary>
        /// File.Copy without overwrite succeeds only when the target name is free, as after a
        /// delete or rename. After an attribute change the file still exists, so the copy throws
        /// and the error is logged at Debug.
        /// </summary>
        private static bool restoreFilterExe(string newName)
        {
            try
            {
                File.Copy(backupFilePathFilterExe, filePathToWatchFilterExe);
                return true;
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Debug(ex.Message);
                return false;
            }
        }

        public static string GetUserSID()
        {
            using var windowsIdentity = WindowsIdentity.GetCurrent();
            try
            {
                // If User is null, the method returns null, and the interpolated log file name
                // then carries no SID.
                return windowsIdentity.User?.Value!;
            }
            catch (NotImplementedException)
            {
                // Mono has no SIDs; the user name keeps the logs apart there.
                return Environment.UserName;
            }
        }
    }
}
