/*
 * Connects this device to the management server through ERPConnector and keeps the downloaded
 * configuration on disk. Activation registers the licence with the machine's hardware UUID and
 * stores the licence in HKLM. Pulling the configuration overwrites config.ini, and the readers
 * parse that file anew on each call and decrypt single values with EncryptionManager. Reporting a
 * change sends a snapshot of machine, runtime and Visual C++ details. Most public methods catch
 * their exceptions, log them and return false.
 */
using System.Management;
using System.Runtime.InteropServices;
using IniParser;
using Microsoft.Win32;
using Serilog;

namespace MimeTor
{
    /// <summary>
    /// Licence activation and the device configuration, over ERPConnector. The configuration
    /// lives in CommonApplicationData\MimeTor\config.ini. Failures return false and are logged.
    /// </summary>
    public class ConfigUpdater
    {
        private static string logTag = "ConfigUpdater";
        /// <summary>
        /// Set once when the class loads and shared by the writer and every reader, so the file
        /// written is the one parsed later.
        /// </summary>
        private static readonly string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MimeTor", "config.ini");

        /// <summary>
        /// Registers the device with the licence; on success the licence is kept in the registry
        /// value License. msg holds ERPConnector's message on failure.
        /// </summary>
        public bool verifyLicense(string license, ref string msg)
        {
            try
            {
                string deviceCid = "";
                string keyCid = "";
                // GetSystemUUID never throws and yields "" when WMI fails, so registration is
                // still attempted, with an empty hardware id.
                if (!new ERPConnector().RegisterWithUmbrellaServer(license, GetSystemUUID(), ref msg, ref deviceCid, ref keyCid))
                {
                    Log.ForContext("Tag", logTag).Information("License not verified: " + msg);
                    return false;
                }
                // Written only after the server accepted the licence; CreateSubKey opens the key
                // or creates it on first activation. If this write throws, the catch below reports
                // false.
                Registry.LocalMachine.CreateSubKey(Properties.Settings.Default.REG_PATH).SetValue("License", license);
                return true;
            }
            catch (Exception ex)
            {
                // The exception's text replaces any message ERPConnector had already put in msg.
                msg = ex.Message;
                Log.ForContext("Tag", logTag).Information("License not verified: " + msg);
                return false;
            }
        }

        /// <summary>
        /// Pulls the configuration for the licence and writes it to config.ini.
        /// </summary>
        public bool getConfigFromServer(string license, ref string msg)
        {
            try
            {
                string config = "";
                if (!new ERPConnector().GetConfigByLicense(license, ref config, ref msg))
                {
                    Log.ForContext("Tag", logTag).Information("Config not pulled: " + msg);
                    return false;
                }
                // Creates the MimeTor folder on first use and does nothing when it exists;
                // WriteAllText needs the folder to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                // Replaces the whole file with the server's text as received, so values stay
                // encrypted until ReadSetting decrypts them.
                File.WriteAllText(configPath, config);
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                Log.ForContext("Tag", logTag).Information("Config not pulled: " + msg);
                return false;
            }
        }

        /// <summary>
        /// The bytes of config.ini, none when there is no file.
        /// </summary>
        public byte[] getConfigDataFromDisc()
        {
            // An empty array rather than null, so callers can test Length.
            return File.Exists(configPath) ? File.ReadAllBytes(configPath) : new byte[0];
        }

        /// <summary>
        /// True when config.ini parses and its proxy decrypts.
        /// </summary>
        public bool checkConfigOnDisc()
        {
            try
            {
                // An exception from reading, parsing or decrypting counts as no usable config, and
                // so does a proxy that decrypts to an empty string.
                return ReadSetting("proxy") != "";
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Information("No usable config on disc: " + ex.Message);
                return false;
            }
        }

        public bool GetIsLoggingEnabled()
        {
            try
            {
                // Case-insensitive: "True" or "TRUE" enables logging, while any other value, such
                // as "yes", does not.
                return ReadSetting("enable-logging").ToLower() == "true";
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Information("Cannot read enable-logging: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tells the management server that this device now runs its configuration.
        /// </summary>
        public bool postConfigChanged(string license)
        {
            try
            {
                // The runtime lists hold only the runtime this process runs on. mlVersion is null
                // when the key or its DisplayVersion is missing.
                var sysInfo = new SysInfo
                {
                    mlVersion = (string)Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH)?.GetValue("DisplayVersion"),
                    name = Environment.MachineName,
                    windowsVersion = Environment.OSVersion.VersionString,
                    cpuArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                    dotNetFrameworksInstalled = new List<string> { RuntimeInformation.FrameworkDescription },
                    dotNetRuntimesInstalled = new List<string> { Environment.Version.ToString() },
                    vcRedistributablesInstalled = InstalledProducts("Visual C++")
                };
                string response = "";
                string msg = "";
                if (!new ERPConnector().PostConfigUpdated(sysInfo, ref response, ref msg))
                {
                    Log.ForContext("Tag", logTag).Information("Config change not posted: " + msg);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Information("Config change not posted: " + ex.Message);
                return false;
            }
        }

        private static string ReadSetting(string name)
        {
            // Parsed on every call with no cache, so a config that was just pulled is seen at
            // once. ASCII is enough because the stored values are Base64.
            var data = new FileIniDataParser().ReadFile(configPath, System.Text.Encoding.ASCII);
            // Bad Base64 or a failed decryption throws here, and each caller catches it.
            return EncryptionManager.decrypt(data["Settings"][name]);
        }

        /// <summary>
        /// Display names of the installed programs whose name holds namePart.
        /// </summary>
        private static List<string> InstalledProducts(string namePart)
        {
            var products = new List<string>();
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // A missing Uninstall key gives an empty name list, so the loop runs zero times.
                foreach (string name in uninstall?.GetSubKeyNames() ?? new string[0])
                {
                    // Subkeys without a string DisplayName are skipped. The match is
                    // case-sensitive: "Microsoft Visual C++ 2019 X64 Minimum Runtime" is kept for
                    // "Visual C++".
                    if (uninstall.OpenSubKey(name)?.GetValue("DisplayName") is string displayName && displayName.Contains(namePart))
                    {
                        products.Add(displayName);
                    }
                }
            }
            return products;
        }

        /// <summary>
        /// The machine's SMBIOS UUID, empty when WMI can't tell.
        /// </summary>
        private static string GetSystemUUID()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    // A null UUID property gives "". An empty result makes First throw, which the
                    // catch below also turns into "".
                    return searcher.Get().Cast<ManagementBaseObject>().First()["UUID"] as string ?? "";
                }
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Debug("No system UUID: " + ex.Message);
                return "";
            }
        }
    }
}
