using System.Diagnostics;

namespace MimeTor.Tests
{
    /// <summary>
    /// Keeps config.ini (CommonApplicationData\MimeTor) as it was before a test, and lays a bare
    /// one for the tray to read where there is none.
    /// </summary>
    public sealed class ConfigBackup : IDisposable
    {
        public static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MimeTor", "config.ini");

        private readonly byte[]? _saved = File.Exists(ConfigPath) ? File.ReadAllBytes(ConfigPath) : null;

        public ConfigBackup()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            if (_saved == null)
                File.WriteAllText(ConfigPath, "[Settings]\n");
        }

        /// <summary>
        /// Writes config.ini with the values encrypted, as the installer stand-in does.
        /// </summary>
        public static void Write(string proxy, string credentials, string enableLogging)
        {
            string script = "import sys; sys.path.insert(0, sys.argv[1]); import winhost; "
                + "open(sys.argv[2], 'w').write(winhost.config_ini({'proxy': sys.argv[3], 'credentials': sys.argv[4], 'enable-logging': sys.argv[5]}))";
            using (var process = Process.Start(new ProcessStartInfo("python3", $"-c \"{script}\" \"{Path.Combine(Repository.Root, "stubs")}\" \"{ConfigPath}\" {proxy} {credentials} {enableLogging}") { UseShellExecute = false }))
                process.WaitForExit();
        }

        public void Dispose()
        {
            if (_saved != null)
                File.WriteAllBytes(ConfigPath, _saved);
            else
                File.Delete(ConfigPath);
        }
    }
}
