using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;

namespace MimeTor.Tests
{
    /// <summary>
    /// The filtering service stand-in, driven through the sc.exe stand-in as the Watchdog drives
    /// it, and the program's pipe client joined to it as MimeTorContext joins it: the tray on a UI
    /// thread of its own, the CHECK_CENTRIFUGO query and LaunchPipeClient's reconnecting loop,
    /// which runs until its session is ended.
    /// </summary>
    public sealed class FilterService : IDisposable
    {
        public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "mimetor-service.log");

        private readonly ConfigBackup _configBackup = new ConfigBackup();

        public FilterService()
        {
            // A service left running from before, and its log, are not this run's.
            Sc("stop");
            File.Delete(LogPath);
            Sc("start");
            Repository.WaitForFile(Path.Combine(Path.GetTempPath(), "CoreFxPipe_PipeFromMimeTorServer"));
            Tray.Start();
            Globals.pipeClient = new PipeClient();
            Globals.pipeClient.PipeDataReceived += (sender, e) => Received.Add(e);
            Globals.pipeClient.AddCommandToOutputQueue(PipeMessage.CHECK_CENTRIFUGO);
            LaunchPipeClient();
        }

        private CancellationTokenSource _session;
        private Thread _pipeThread;

        public void LaunchPipeClient()
        {
            var launchPipeClient = typeof(MimeTorContext).GetMethod("LaunchPipeClient", BindingFlags.NonPublic | BindingFlags.Static);
            _session = new CancellationTokenSource();
            _pipeThread = new Thread(() => launchPipeClient.Invoke(null, new object[] { _session.Token })) { IsBackground = true };
            _pipeThread.Start();
        }

        /// <summary>
        /// Ends the session as MimeTorContext does when the user logs off: cancels, then waits
        /// (here up to 10 s) for the pipe thread. True when it ended.
        /// </summary>
        public bool EndSession()
        {
            _session.Cancel();
            return _pipeThread.Join(TimeSpan.FromSeconds(10));
        }

        public BlockingCollection<PipeDataEventArgs> Received { get; } = new BlockingCollection<PipeDataEventArgs>();

        /// <summary>
        /// Has the service send a message, as its command line does, once a client is connected
        /// (within 10 s: a restart or a reconnect may be under way).
        /// </summary>
        public static void Send(params string[] args)
        {
            string arguments = $"\"{Path.Combine(Repository.Root, "stubs", "filter_service.py")}\" send " + string.Join(" ", args.Select(a => "\"" + a + "\""));
            for (int attempt = 0; attempt < 50 && !Run("python3", arguments).StartsWith("sent"); attempt++)
                Thread.Sleep(200);
        }

        /// <summary>
        /// The next message of that kind the pipe client handed on, within 10 s.
        /// </summary>
        public PipeDataEventArgs Next(PipeMessage expected)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (Received.TryTake(out var message, TimeSpan.FromSeconds(Math.Max(0, (deadline - DateTime.Now).TotalSeconds))))
            {
                if (message.Message == expected)
                    return message;
            }
            throw new TimeoutException("No " + expected + " received");
        }

        public static string Sc(string verb) => Run("sc.exe", verb + " MimeTor");

        public static int ServicePid() => int.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "mimetor-service.pid")));

        private static string Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            Sc("stop");
            _configBackup.Dispose();
        }
    }
}
