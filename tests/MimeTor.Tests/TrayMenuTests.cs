/*
 * Drives the tray's About entry and two start-up helpers through reflection on private fields and
 * handlers. It checks what the About box shows for given config.ini and registry values, that the
 * delete handler puts the filter executable back from its copy, and that the log viewer writes its
 * settings and launches. Every test shares the one tray Tray builds on its UI thread, so calls to
 * controls go through Invoke.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Xunit;

namespace MimeTor.Tests
{
    public class TrayMenuTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own ConfigBackup,
        /// disposed last in Dispose.
        /// </summary>
        private readonly ConfigBackup _configBackup = new ConfigBackup();

        public TrayMenuTests()
        {
            // Only the first call builds the tray, because Tray's Lazy runs its factory once;
            // later instances reuse that tray.
            Tray.Start();
        }

        public void Dispose()
        {
            // ToList copies the list first, since closing a form removes it from
            // Application.OpenForms during the loop; Close runs through Invoke because the box
            // belongs to the tray's UI thread.
            foreach (var about in Application.OpenForms.OfType<AboutMimeTor>().ToList())
                about.Invoke(new Action(about.Close));
            _configBackup.Dispose();
        }

        /// <summary>
        /// A wrong field name makes GetField return null and GetValue then throw; a wrong T throws
        /// an InvalidCastException.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Clicks "About MimeTor" in the tray menu and returns the About box it opens.
        /// </summary>
        private static AboutMimeTor OpenAbout(string? cachedIP)
        {
            // A null cachedIP deletes the value, and the false argument keeps a missing value from
            // throwing.
            using (RegistryKey key = ManagementServer.Activate())
            {
                if (cachedIP == null)
                    key.DeleteValue("CachedIP", false);
                else
                    key.SetValue("CachedIP", cachedIP);
            }
            return ClickAbout();
        }

        private static AboutMimeTor ClickAbout()
        {
            // The NotifyIcon is private, so its context menu is reached through the trayIcon
            // field.
            var menu = Field<NotifyIcon>(Globals.TrayStatusAndMenu, "trayIcon").ContextMenuStrip;
            // First throws if no item has this text, and any exception from the click is rethrown
            // by Tray.Invoke on this thread.
            Tray.Invoke(() => menu.Items.Cast<ToolStripItem>().First(item => item.Text == "About MimeTor").PerformClick());
            // Single fails if no box opened or if an earlier box is still open, which is why
            // Dispose and the second test close theirs.
            return Application.OpenForms.OfType<AboutMimeTor>().Single();
        }

        [Fact]
        public void TheAboutBoxShowsTheFilterTheUserTheLicenceAndTheSupportDesk()
        {
            ConfigBackup.Write("filter.example:8080", "alice:secret", "true");

            var about = OpenAbout("10.1.2.3:8080");

            Assert.Equal("filter.example", Field<Label>(about, "lblProxyHostname").Text);
            Assert.Equal("10.1.2.3:8080", Field<string>(about, "ipAndPort"));
            Assert.Equal("alice", Field<Label>(about, "lblFilterUserName").Text);
            Assert.Equal(ManagementServer.License, Field<Label>(about, "lblLicenseKey").Text);
            Assert.Equal("Version 1.0.0", Field<Label>(about, "lblVersion").Text);
            Assert.Equal($"© {DateTime.Now.Year} MimeTor Support Desk", Field<Label>(about, "lblCopyright").Text);
            Assert.Equal("support@localhost", Field<LinkLabel>(about, "linkLblEmail").Text);
            // The form's Invoke runs the read on its UI thread and returns the bool boxed as an
            // object.
            Assert.True((bool)about.Invoke(new Func<bool>(() => Field<Button>(about, "btnShowLogs").Visible)));
        }

        [Fact]
        public void BlockAllModeAndAMissingCachedIPChangeWhatTheAboutBoxShows()
        {
            ConfigBackup.Write("filter.example:8080", "alice:secret", "false");

            var blockAll = OpenAbout("255.255.255.255:8080");
            // The host label turns to Block All mode once it is painted.
            for (int wait = 0; wait < 50 && Field<Label>(blockAll, "lblProxyHostname").Text != "Block All mode"; wait++)
                Thread.Sleep(100);
            // The loop above polls up to 50 times, 100 ms apart (about 5 s), so a label that never
            // changes fails here and shows its actual text.
            Assert.Equal("Block All mode", Field<Label>(blockAll, "lblProxyHostname").Text);
            Assert.False((bool)blockAll.Invoke(new Func<bool>(() => Field<Button>(blockAll, "btnShowLogs").Visible)));
            // Closed before the next OpenAbout, or ClickAbout's Single would find two boxes.
            blockAll.Invoke(new Action(blockAll.Close));

            var fallback = OpenAbout(null);
            Assert.Equal("Unknown filter", Field<Label>(fallback, "lblProxyHostname").Text);
            Assert.Equal("Unknown IP", Field<string>(fallback, "ipAndPort"));
        }

        [Fact]
        public void WithoutTheRegistryKeyTheAboutBoxStillPaints()
        {
            // The false argument lets the delete pass when the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(Properties.Settings.Default.REG_PATH, false);
            var about = ClickAbout();
            // The private paint handler is called directly with a null PaintEventArgs, so the test
            // passes only if the handler never uses that argument.
            var paint = typeof(AboutMimeTor).GetMethod("lblProxyHostname_Paint", BindingFlags.NonPublic | BindingFlags.Instance);

            // BeginInvoke with a 5000 ms wait turns a hang on the UI thread into a failed assert;
            // EndInvoke then surfaces any exception the handler threw.
            var painted = about.BeginInvoke(new Action(() => paint.Invoke(about, new object[] { about, null })));
            Assert.True(painted.AsyncWaitHandle.WaitOne(5000));
            about.EndInvoke(painted);
            Assert.Equal("Unknown filter", Field<Label>(about, "lblProxyHostname").Text);
        }

        [Fact]
        public void TheWatcherPutsTheFilterExecutableBackFromItsBackup()
        {
            // Program's paths come from the working folder when its type is first used, as at
            // launch; under Mono C:\Windows\WinHandle.exe is the relative C:/Windows/WinHandle.exe.
            string folder = Path.Combine(Path.GetTempPath(), "mimetor-launch-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(folder, "C:", "Windows"));
            File.WriteAllText(Path.Combine(folder, "C:", "Windows", "WinHandle.exe"), "filter");
            // The working folder stays changed after this test; UpdaterTests sets its own where it
            // depends on it.
            Directory.SetCurrentDirectory(folder);
            // A type initializer runs once, so Program's paths come from this folder only if no
            // earlier test has already initialized Program.
            RuntimeHelpers.RunClassConstructor(typeof(ConfigUpdater).Assembly.GetType("MimeTor.Program").TypeHandle);
            var onDelete = typeof(ConfigUpdater).Assembly.GetType("MimeTor.Program").GetMethod("OnDeleteFilterExe", BindingFlags.NonPublic | BindingFlags.Static);

            // Calls the watcher's handler directly with a Deleted event rather than deleting a
            // file and waiting on a FileSystemWatcher.
            onDelete.Invoke(null, new object[] { this, new FileSystemEventArgs(WatcherChangeTypes.Deleted, folder, "WinHandle.exe") });

            Assert.Equal("filter", File.ReadAllText(Path.Combine(folder, "WinHandle.exe")));
        }

        [Fact]
        public void TheLogViewerWritesTailviewersSettingsAndRunsIt()
        {
            // Deleting settings.xml first means the check below shows LogViewer wrote it during
            // this test.
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tailviewer", "settings.xml");
            File.Delete(settings);
            // Registers an uninstall entry whose quoted UninstallString points into the
            // repository's stubs folder.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tailviewer"))
            {
                key.SetValue("DisplayName", "Tailviewer");
                key.SetValue("DisplayVersion", "0.9.6.2");
                key.SetValue("UninstallString", "\"" + Path.Combine(Repository.Root, "stubs", "Tailviewer", "uninstall.exe") + "\"");
            }
            string tailviewerLog = Path.Combine(Path.GetTempPath(), "tailviewer.log");
            // Deleted first, so its appearance within the wait below shows a launch during this
            // test.
            File.Delete(tailviewerLog);

            // The constructor alone starts the work; the instance itself is not kept.
            new LogViewer();
            for (int wait = 0; wait < 50 && !File.Exists(tailviewerLog); wait++)
                Thread.Sleep(100);

            Assert.Contains("Mimetor.log", File.ReadAllText(settings));
            Assert.True(File.Exists(tailviewerLog));
        }
    }
}
