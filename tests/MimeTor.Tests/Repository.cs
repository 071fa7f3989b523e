namespace MimeTor.Tests
{
    /// <summary>
    /// The checkout's root folder, found upwards from the test assembly.
    /// </summary>
    internal static class Repository
    {
        public static string Root { get; } = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        private static string FindRoot(string folder) =>
            File.Exists(Path.Combine(folder, "start.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
    }
}
