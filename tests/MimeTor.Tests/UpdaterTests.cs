/*
 * Checks the update prompt and the start-up upgrade cleanup. The update tests give _server a
 * version to offer, run MimeTorUpdater.CheckForUpdate, then find the UpdateMimeTor prompt among
 * the open forms and drive its private buttons and handlers. The start-up tests run
 * MimeTorContext's InitializeContext on the tray thread and inspect the registry and the
 * downloaded installer afterwards. Dispose closes prompts, deletes the installer and the
 * notifications key, then disposes the server.
 */
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Win32;
using Xunit;

namespace MimeTor.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Base folder plus the configured updater name; Dispose deletes this file after every
        /// test.
        /// </summary>
        private static readonly string installerPath = AppDomain.CurrentDomain.BaseDirectory + Properties.Settings.Default.UPDATER_NAME;
        private readonly ManagementServer _server = new ManagementServer();

        public UpdaterTests()
        {
            // Only the call is needed here, so the returned key is disposed at once.
            ManagementServer.Activate().Dispose();
            Tray.Start();
        }

        public void Dispose()
        {
            foreach (var prompt in Application.OpenForms.OfType<UpdateMimeTor>().ToList())
                prompt.Invoke(new Action(prompt.Close));
            File.Delete(installerPath);
            // The false argument keeps the delete from throwing in tests that never made this key.
            Registry.CurrentUser.DeleteSubKeyTree(notificationsKeyPath, false);
            _server.Dispose();
        }

        private static UpdateMimeTor? WaitForPrompt()
        {
            // The sleep sits in the loop's increment, so the first check is immediate; after 50
            // checks 100 ms apart (about 5 s) the method returns null.
            for (int wait = 0; wait < 50; wait++, Thread.Sleep(100))
            {
                var prompt = Application.OpenForms.OfType<UpdateMimeTor>().FirstOrDefault();
                if (prompt != null)
                    return prompt;
            }
            return null;
        }

        /// <summary>
        /// OpenSubKey returns null if the key is missing; true opens it writable.
        /// </summary>
        private static RegistryKey MimeTorKey() => Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH, true);

        /// <summary>
        /// The About test shows the program as Version 1.0.0, so an equal or lower offer must not
        /// prompt and each false case waits the full 5 s before passing.
        /// </summary>
        [Theory]
        [InlineData("1.0.1", true)]
        [InlineData("1.0.0", false)]
        [InlineData("0.9.9", false)]
        public void OnlyANewerVersionOpensThePrompt(string offered, bool prompted)
        {
            _server.Write(0, true, offered);

            new MimeTorUpdater(ManagementServer.DeviceCid).CheckForUpdate();

            Assert.Equal(prompted, WaitForPrompt() != null);
        }

        [Fact]
        public void InstallDownloadsTheInstallerAndMarksTheUpgrade()
        {
            _server.Write(0, true, "1.2.0");
            new MimeTorUpdater(ManagementServer.DeviceCid).CheckForUpdate();
            var prompt = WaitForPrompt();
            // The private click handler is called on the prompt's UI thread with the prompt as
            // sender.
            var install = typeof(UpdateMimeTor).GetMethod("btnInstallUpdate_Click", BindingFlags.NonPublic | BindingFlags.Instance);

            prompt.Invoke(new Action(() => install.Invoke(prompt, new object[] { prompt, EventArgs.Empty })));

            Assert.True(File.Exists(installerPath));
            // The values are compared as strings, so the handler must store the text True.
            Assert.Equal("True", MimeTorKey().GetValue("Upgrading"));
            Assert.Equal("True", MimeTorKey().GetValue("IsUpdateDownloadComplete"));
        }

        /// <summary>
        /// Forward slashes are not key separators in the registry, so the program path after
        /// Settings is a single subkey name.
        /// </summary>
        private const string notificationsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\C:/ProgramData/MimeTor/Mimetor.exe";

        /// <summary>
        /// Sets the per-app notifications value as Windows keeps it, has the server offer an
        /// update and returns the prompt with its enable button.
        /// </summary>
        private (UpdateMimeTor, Button) OfferUpdateWithNotifications(int enabled)
        {
            // Enabled is a DWORD; the two tests below use 1 for on and 0 for off.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(notificationsKeyPath))
                key.SetValue("Enabled", enabled, RegistryValueKind.DWord);
            _server.Write(0, true, "1.2.0");
            new MimeTorUpdater(ManagementServer.DeviceCid).CheckForUpdate();
            var prompt = WaitForPrompt();
            return (prompt, (Button)typeof(UpdateMimeTor).GetField("btnEnableNotifications", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prompt));
        }

        [Fact]
        public void NotificationsTurnedOnInTheirKeyAreNotOfferedAgain()
        {
            var (prompt, enableButton) = OfferUpdateWithNotifications(1);

            Assert.False((bool)prompt.Invoke(new Func<bool>(() => enableButton.Enabled)));
        }

        [Fact]
        public void EnableNotificationsRemovesTheKeyAndRemindMeLaterCloses()
        {
            var (prompt, enableButton) = OfferUpdateWithNotifications(0);
            Assert.True((bool)prompt.Invoke(new Func<bool>(() => enableButton.Enabled)));

            // The click must delete the whole notifications key and disable the button, as the
            // next two asserts check.
            prompt.Invoke(new Action(enableButton.PerformClick));
            Assert.Null(Registry.CurrentUser.OpenSubKey(notificationsKeyPath));
            Assert.False((bool)prompt.Invoke(new Func<bool>(() => enableButton.Enabled)));

            var remindButton = (Button)typeof(UpdateMimeTor).GetField("btnRemind", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prompt);
            prompt.Invoke(new Action(remindButton.PerformClick));
            // The 500 ms pause gives the close started by the click time to finish before the open
            // forms are checked.
            Thread.Sleep(500);
            Assert.Empty(Application.OpenForms.OfType<UpdateMimeTor>());
            Assert.False(File.Exists(installerPath));
        }

        /// <summary>
        /// Runs MimeTorContext's InitializeContext on the tray's UI thread, as the start does.
        /// </summary>
        private static void InitializeContext()
        {
            // GetUninitializedObject skips the constructor, so only InitializeContext's own work
            // runs.
            var context = (MimeTorContext)FormatterServices.GetUninitializedObject(typeof(MimeTorContext));
            var initializeContext = typeof(MimeTorContext).GetMethod("InitializeContext", BindingFlags.NonPublic | BindingFlags.Instance);
            Tray.Invoke(() => initializeContext.Invoke(context, null));
        }

        [Fact]
        public void TheStartsUpgradeCheckPassesOverAMissingKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Properties.Settings.Default.REG_PATH, false);
            // Reset first, so a true value afterwards shows InitializeContext reached the point
            // where it sets the flag, even with the key gone.
            Globals.ISREADY = false;
            InitializeContext();

            Assert.True(Globals.ISREADY);
        }

        [Fact]
        public void TheNextStartAfterAnUpgradeCleansUp()
        {
            using (RegistryKey key = MimeTorKey())
            {
                key.SetValue("Upgrading", "Done");
                key.SetValue("IsUpdateDownloadComplete", true);
            }
            // As Program leaves it: the working folder is the program's own.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // The installer goes into the base folder, which is also the working folder just set.
            string downloaded = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Properties.Settings.Default.UPDATER_NAME);
            File.WriteAllText(downloaded, "installer");
            InitializeContext();

            // Cleanup is expected to delete Upgrading, write IsUpdateDownloadComplete back as the
            // text False and delete the downloaded file.
            Assert.Null(MimeTorKey().GetValue("Upgrading"));
            Assert.Equal("False", MimeTorKey().GetValue("IsUpdateDownloadComplete"));
            Assert.False(File.Exists(downloaded));
        }
    }
}
