/*
 * Asks the management server for its latest version. When that version is newer than the
 * registry's DisplayVersion, it runs an update prompt on a separate STA thread, so the caller
 * returns at once. The prompt's buttons close it, clear the per-user notification settings, or
 * download and launch the installer over the port ERPConnector found answering. Errors are logged,
 * and a failed install is also shown as a toast.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Win32;
using Serilog;

namespace MimeTor
{
    /// <summary>
    /// Offers the version the management server names when it is newer than the installed one,
    /// and downloads and starts its installer.
    /// </summary>
    public class MimeTorUpdater
    {
        private static string logTag = "MimeTorUpdater";
        /// <summary>
        /// The whole subtree is removed when the user asks to enable notifications. The path names
        /// the executable under C:/ProgramData/MimeTor.
        /// </summary>
        private const string notificationsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\C:/ProgramData/MimeTor/Mimetor.exe";
        private readonly string _deviceCid;

        public MimeTorUpdater(string deviceCid)
        {
            _deviceCid = deviceCid;
        }

        /// <summary>
        /// Shows the UpdateMimeTor prompt on a thread of its own when the server offers a newer
        /// version than the registry's DisplayVersion.
        /// </summary>
        public void CheckForUpdate()
        {
            try
            {
                var erpConnector = new ERPConnector();
                string latestVersion = "";
                string msg = "";
                if (!erpConnector.GetLatestVersion(ref latestVersion, ref msg))
                {
                    Log.ForContext("Tag", logTag).Information("Cannot check for updates: " + msg);
                    return;
                }
                // Trimmed before parsing. Text that Version cannot parse throws and ends in the
                // catch below.
                latestVersion = latestVersion.Trim();
                string currentVersion = Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH).GetValue("DisplayVersion").ToString();
                // Compares component by component, so 1.10.0 beats 1.9.2. A two-part current
                // version such as 1.2 ranks below 1.2.0, so that pair is offered as an update.
                if (new Version(latestVersion) <= new Version(currentVersion))
                {
                    Log.ForContext("Tag", logTag).Information($"MimeTor {currentVersion} is up to date (server offers {latestVersion})");
                    return;
                }
                Log.ForContext("Tag", logTag).Information($"Offering MimeTor {latestVersion} over {currentVersion}");
                // Application.Run gives the form its own message loop on this thread and returns
                // when the form closes. The port comes from the connector that just answered.
                var promptThread = new Thread(() => Application.Run(CreatePrompt(latestVersion, erpConnector.GetActivePort())));
                // WinForms needs a single-threaded apartment, and the apartment can be set only
                // before Start.
                promptThread.SetApartmentState(ApartmentState.STA);
                promptThread.Start();
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Information("Update check failed: " + ex.Message);
            }
        }

        private UpdateMimeTor CreatePrompt(string version, int port)
        {
            var prompt = new UpdateMimeTor(version);
            // Only closes the prompt, so a later CheckForUpdate offers the version again.
            prompt.ReminderClicked += (sender, e) => prompt.Close();
            prompt.EnableNotificationsClicked += (sender, e) => Registry.CurrentUser.DeleteSubKeyTree(notificationsKeyPath, false);
            prompt.UpdateClicked += (sender, e) =>
            {
                try
                {
                    InstallUpdate(port);
                }
                catch (Exception ex)
                {
                    Log.ForContext("Tag", logTag).Information("Update not installed: " + ex.Message);
                    Globals.TrayStatusAndMenu.ShowToast("MimeTor Updater", "Update not installed. " + ex.Message);
                }
                prompt.Close();
            };
            return prompt;
        }

        /// <summary>
        /// Downloads the installer from the management server on the port that answered, marks
        /// the upgrade in the registry and starts the installer.
        /// </summary>
        private void InstallUpdate(int port)
        {
            var url = new UriBuilder(Properties.Settings.Default.API_BASE_URL + "downloads/" + Properties.Settings.Default.UPDATER_NAME) { Port = port }.Uri;
            // BaseDirectory ends with a separator, so the installer lands in the program folder
            // and replaces an earlier download of the same name.
            string installerPath = AppDomain.CurrentDomain.BaseDirectory + Properties.Settings.Default.UPDATER_NAME;
            Globals.TrayStatusAndMenu.ShowDownloadToastWithProgressBar("MimeTor Updater", "Downloading update...", 0d);
            using (var httpClient = new HttpClient())
            {
                // Blocks the prompt thread until the whole body is read. A non-success status
                // throws into UpdateClicked's catch.
                var response = httpClient.GetAsync(url).Result;
                response.EnsureSuccessStatusCode();
                File.WriteAllBytes(installerPath, response.Content.ReadAsByteArrayAsync().Result);
            }
            Globals.TrayStatusAndMenu.ShowDownloadToastWithProgressBar("MimeTor Updater", "Download complete", 1d);

            // Both flags are set before the installer starts. The bool is stored as the string
            // "True", like Upgrading.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH, true);
            key.SetValue("Upgrading", "True");
            key.SetValue("IsUpdateDownloadComplete", true);
            Log.ForContext("Tag", logTag).Information("Starting installer " + installerPath);
            // Returns without waiting for the installer.
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = false });
        }
    }
}
