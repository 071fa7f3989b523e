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

        public void Dispose()
        {
            if (_saved != null)
                File.WriteAllBytes(ConfigPath, _saved);
            else
                File.Delete(ConfigPath);
        }
    }
}
