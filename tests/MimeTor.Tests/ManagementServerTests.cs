/*
 * Drives ConfigUpdater, MimeTorContext.updateConfig and AlternateDnsCheck against the management
 * server that the ManagementServer fixture starts. Each test gets a new fixture, which is disposed
 * afterwards. Tests first write the activated registry values with ManagementServer.Activate, then
 * remove or change them to reach each path. The paths are a refused or unreachable activation, a
 * config pull with a single post, clock errors and an unknown device. Failures are checked through
 * the msg string the methods fill by reference.
 */
using System.Net.NetworkInformation;
using System.Reflection;
using IniParser;
using Microsoft.Win32;
using Xunit;

namespace MimeTor.Tests
{
    public class ManagementServerTests : IDisposable
    {
        /// <summary>
        /// A new server for each test, since tests rewrite its data or stop it.
        /// </summary>
        private readonly ManagementServer _server = new ManagementServer();

        public void Dispose() => _server.Dispose();

        [Fact]
        public void ActivationIsRefusedByTheLicenceServer()
        {
            using (RegistryKey key = ManagementServer.Activate())
            {
                // Without DeviceCid and KeyCid the machine looks not yet activated, with License
                // reading "Installing".
                key.DeleteValue("DeviceCid");
                key.DeleteValue("KeyCid");
                key.SetValue("License", "Installing");
            }
            string msg = "";

            // ABCDEFGHIJ is not the licence the server knows (TESTLIC001), so the server refuses
            // it.
            Assert.False(new ConfigUpdater().verifyLicense("ABCDEFGHIJ", ref msg));
            Assert.Equal("Invalid license key. Please check the license and try again.", msg);
            // A refused key must leave License as it was, not overwritten with the rejected key.
            Assert.Equal("Installing", Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH).GetValue("License"));
        }

        [Fact]
        public void ClearingTheDnsResetsTheAdaptersServersInOneCommand()
        {
            var check = new AlternateDnsCheck();
            var adapter = NetworkInterface.GetAllNetworkInterfaces().First();
            // ActiveAdapter is non-public, so reflection sets it to the first adapter found
            // instead of whichever one the check would pick.
            typeof(AlternateDnsCheck).GetProperty("ActiveAdapter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(check, adapter);
            // The test reads the last line of this log as the command the check ran. Deleting the
            // log first keeps lines from earlier runs out.
            string log = Path.Combine(Path.GetTempPath(), "powershell.log");
            File.Delete(log);

            Assert.True(check.ClearAlternateDnsAddresses());
            // The whole reset is one command, with the adapter name in single quotes.
            Assert.EndsWith($" Set-DnsClientServerAddress -InterfaceAlias '{adapter.Name}' -ResetServerAddresses", File.ReadAllLines(log).Last());
        }

        [Fact]
        public void StartBehindTheLicencePullsTheConfigAndPostsOnlyOnce()
        {
            using (RegistryKey key = ManagementServer.Activate())
                key.DeleteValue("IsThisVersionPosted", false);
            // A bare config, so any credentials found afterwards must have come from the server.
            File.WriteAllText(ManagementServer.ConfigPath, "[Settings]\n");
            Tray.Start();

            Assert.True(MimeTorContext.updateConfig());
            var config = new FileIniDataParser().ReadFile(ManagementServer.ConfigPath);
            Assert.Equal("filteruser:secret", EncryptionManager.decrypt(config["Settings"]["credentials"]));
            Assert.Contains("\"device_cid\": \"device-0001\"", File.ReadAllText(_server.PostedPath));
            // After posting, the flag is stored as the string "True".
            Assert.Equal("True", Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH).GetValue("IsThisVersionPosted"));

            // The second call returns false and the posted file still holds one line, so the flag
            // kept a second post from being sent.
            Assert.False(MimeTorContext.updateConfig());
            Assert.Single(File.ReadAllLines(_server.PostedPath));
        }

        [Fact]
        public void ATokenOutsideTheServerClockIsRetriedAfterEachResyncUntilRetriesRunOut()
        {
            ManagementServer.Activate().Dispose();
            // The server's clock is shifted 3600 s from this machine's and still answers. Each
            // token therefore falls outside its time, and the client resyncs and retries until its
            // retries run out.
            _server.Write(3600, true);
            string msg = "";

            Assert.False(new ConfigUpdater().getConfigFromServer(ManagementServer.License, ref msg));
            Assert.Equal("Max retries exceeded while trying to get the config.", msg);
        }

        [Theory]
        [InlineData(3600, false, "Client is unauthorized, and cannot access NTP time server. Please try setting correct time manually")]
        [InlineData(-15e9, true, "Cannot set system clock")]
        public void AClockThatCannotBeReadOrSetEndsThePullWithTheClockMessage(double clockShift, bool clock, string expected)
        {
            ManagementServer.Activate().Dispose();
            _server.Write(clockShift, clock);
            string msg = "";

            Assert.False(new ConfigUpdater().getConfigFromServer(ManagementServer.License, ref msg));
            Assert.Equal(expected, msg);
        }

        [Fact]
        public void AnUnknownDevicesPullFailsAndLeavesTheConfigOnDisc()
        {
            using (RegistryKey key = ManagementServer.Activate())
                key.SetValue("DeviceCid", "device-unknown");
            File.WriteAllText(ManagementServer.ConfigPath, "[Settings]\nproxy = kept\n");
            string msg = "";

            Assert.False(new ConfigUpdater().getConfigFromServer(ManagementServer.License, ref msg));
            Assert.StartsWith("Not able to pull config on any available port.", msg);
            // The exact file content is compared, so any rewrite at all, even of the same value,
            // would fail.
            Assert.Equal("[Settings]\nproxy = kept\n", File.ReadAllText(ManagementServer.ConfigPath));
        }

        [Fact]
        public void WithEveryPortClosedActivationSaysItCannotConnect()
        {
            using (RegistryKey key = ManagementServer.Activate())
            {
                key.DeleteValue("DeviceCid");
                key.DeleteValue("KeyCid");
            }
            // With the server stopped, 5938 closes as well, leaving every port in the message
            // unanswered.
            _server.Stop();
            string msg = "";

            Assert.False(new ConfigUpdater().verifyLicense(ManagementServer.License, ref msg));
            // StartsWith, because the message goes on with more detail after the list of ports.
            Assert.StartsWith("Unable to connect to license server on ports 443, 5938, or 8040.", msg);
        }
    }
}
