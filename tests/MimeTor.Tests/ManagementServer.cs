using System.Diagnostics;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace MimeTor.Tests
{
    /// <summary>
    /// The management server stand-in on port 5938 (443 stays closed, so ERPConnector moves on to
    /// it), with one device whose key is this machine's CryptographicKey. Tests begin behind the
    /// licence check: the registry holds License, DeviceCid and KeyCid as activation leaves them.
    /// config.ini is put back as it was afterwards.
    /// </summary>
    public sealed class ManagementServer : IDisposable
    {
        public const string License = "TESTLIC001";
        public const string DeviceCid = "device-0001";
        public const string KeyCid = "key-0001";
        public static string ConfigPath => ConfigBackup.ConfigPath;

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mimetor-server-" + Guid.NewGuid());
        private readonly ConfigBackup _configBackup = new ConfigBackup();
        private Process? _process;

        public ManagementServer()
        {
            Directory.CreateDirectory(_folder);
            Write(0, true);
            Start();
        }

        public string DataPath => Path.Combine(_folder, "server.json");

        public string PostedPath => DataPath + ".posted.jsonl";

        /// <summary>
        /// Rewrites the server's data: its clock shift, whether its clock answers and the version
        /// it offers.
        /// </summary>
        public void Write(double clockShift, bool clock, string latestVersion = "1.0.0")
        {
            var data = new
            {
                devices = new Dictionary<string, object>
                {
                    [DeviceCid] = new
                    {
                        key_cid = KeyCid,
                        public_key = new CryptographicKey().ConvertToDerAndReturnPem(),
                        config = new Dictionary<string, string> { ["proxy"] = "proxyserver:8080", ["credentials"] = "filteruser:secret", ["enable-logging"] = "true" }
                    }
                },
                latest_version = latestVersion,
                clock_shift = clockShift,
                clock
            };
            File.WriteAllText(DataPath, JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// Writes what activation leaves in the registry and returns the key.
        /// </summary>
        public static RegistryKey Activate()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(Properties.Settings.Default.REG_PATH);
            key.SetValue("License", License);
            key.SetValue("DeviceCid", DeviceCid);
            key.SetValue("KeyCid", KeyCid);
            key.SetValue("DisplayVersion", "1.0.0");
            return key;
        }

        public void Start()
        {
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Repository.Root, "stubs", "management_server.py")}\" --data \"{DataPath}\" --port 5938 --installer \"{Path.Combine(Repository.Root, "stubs", "Installer", "bin", "Debug", "net48", "MimeTorSetup.exe")}\"") { UseShellExecute = false });
            Repository.WaitForPort(5938);
        }

        public void Stop()
        {
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
            _configBackup.Dispose();
        }
    }
}
