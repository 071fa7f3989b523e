/*
 * Runs TTLTrigger and DNSTTLManager against a local dnsmasq that serves a hosts file the tests
 * rewrite. Each test gets its own folder, hosts file and log, and a server started with a 2-second
 * TTL. Dispose kills that server and stops the service. The tests learn what the trigger found by
 * reading the log that InitializeLogger points into the folder.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace MimeTor.Tests
{
    /// <summary>
    /// TTLTrigger and DNSTTLManager against the authoritative name server stand-in (dnsmasq) for
    /// the zone mimetor.test, with a TTL of 2 s.
    /// </summary>
    public class DnsTtlTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mimetor-dns-" + Guid.NewGuid());
        private readonly Process _nameServer;

        public DnsTtlTests()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(HostsPath, "127.0.0.2 proxy.mimetor.test\n");
            // Each test logs into its own folder, so the log assertions see only that test's
            // lines.
            LoggingConfiguration.InitializeLogger(LogPath);
            _nameServer = Process.Start(new ProcessStartInfo(Path.Combine(Repository.Root, "stubs", "dns_server.sh"), $"\"{HostsPath}\" 2") { UseShellExecute = false });
            // Gives the server a second to start listening before any query is made; nothing else
            // checks that it is ready.
            Thread.Sleep(1000);
        }

        private string HostsPath => Path.Combine(_folder, "hosts");

        private string LogPath => Path.Combine(_folder, "MimeTorGUI.log");

        public void Dispose()
        {
            _nameServer.Kill();
            // The first test expects the manager to leave the service RUNNING, so it is stopped
            // here rather than left to the next test.
            FilterService.Sc("stop");
        }

        [Fact]
        public void TheTriggerFiresAfterTheTtlAndTheNewAddressReachesCachedIP()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Properties.Settings.Default.REG_PATH))
                key.SetValue("CachedIP", "127.0.0.2:8080");
            Globals.ISREADY = true;

            // Off the test's own thread, as the program runs it on its UI thread.
            new Thread(() => new DNSTTLManager("proxy.mimetor.test").DoMonitor()) { IsBackground = true }.Start();
            // Lets the monitor make its first query and set its 2 s trigger while the old address
            // is still served.
            Thread.Sleep(500);
            File.WriteAllText(HostsPath, "127.0.0.3 proxy.mimetor.test\n");
            Process.Start("kill", "-HUP " + _nameServer.Id).WaitForExit();
            // Polls up to 50 × 200 ms = 10 s until CachedIP shows the new address and sc reports
            // RUNNING. The assertions below then show which of the two did not happen.
            for (int wait = 0; wait < 50 && ((string)Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH).GetValue("CachedIP") != "127.0.0.3:8080" || !FilterService.Sc("query").Contains("RUNNING")); wait++)
                Thread.Sleep(200);

            Assert.Contains("Found Authoritative Name Server at: localhost", File.ReadAllText(LogPath));
            // 00:00:02 is the 2 passed to the server at startup, read back as the record's TTL.
            Assert.Contains("timeTillTrigger = 00:00:02", File.ReadAllText(LogPath));
            Assert.Equal("127.0.0.3:8080", Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH).GetValue("CachedIP"));
            Assert.Contains("RUNNING", FilterService.Sc("query"));
        }

        [Fact]
        public void AFiredTriggerLeavesTheUIThreadFree()
        {
            int fired = 0;
            // On the tray's UI thread, where MimeTorContext starts the monitor.
            Tray.Invoke(() => new TTLTrigger("proxy.mimetor.test").OnTtlTriggered += () => fired++);
            // Up to 50 × 100 ms = 5 s for the 2 s TTL to run out and the handler to count.
            for (int wait = 0; wait < 50 && fired == 0; wait++)
                Thread.Sleep(100);
            // An empty Invoke returns only once the UI thread takes work. Its duration therefore
            // shows whether the fired trigger is still holding that thread.
            var uiWait = Stopwatch.StartNew();
            Tray.Invoke(() => { });

            Assert.Equal(1, fired);
            Assert.InRange(uiWait.ElapsedMilliseconds, 0, 500);
        }

        [Fact]
        public void AHostWithNoAuthoritySetsNoTrigger()
        {
            // proxy.other.example lies outside the zone the server answers for, so its SOA query
            // has no authority. Only the constructor runs, and its log is checked.
            new TTLTrigger("proxy.other.example");

            Assert.Contains("No Authority Record Found in SOA Query.", File.ReadAllText(LogPath));
            // No NextTriggerTime line means the constructor stopped before scheduling anything.
            Assert.DoesNotContain("NextTriggerTime", File.ReadAllText(LogPath));
        }
    }
}
