using System.Net.Sockets;
using Xunit;

// The tests share the registry, config.ini and the stand-ins' ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

        /// <summary>
        /// Waits up to 10 s for a stand-in to listen on the port of this machine.
        /// </summary>
        public static void WaitForPort(int port)
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("Nothing listens on port " + port);
        }

        /// <summary>
        /// Waits up to 10 s for a file (a stand-in's socket) to appear.
        /// </summary>
        public static void WaitForFile(string path)
        {
            for (int attempt = 0; attempt < 100 && !File.Exists(path); attempt++)
                Thread.Sleep(100);
        }
    }
}
