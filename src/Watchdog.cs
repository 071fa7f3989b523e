using System.Diagnostics;
using Serilog;

namespace MimeTor
{
    /// <summary>
    /// Keeps the filtering service running. It drives the service through sc.exe.
    /// </summary>
    public class Watchdog
    {
        private const string SERVICE_NAME = "MimeTor";
        private static string logTag = "Watchdog";

        /// <summary>
        /// Starts the service when it is not running, unless Globals.WATCHDOG_ENABLED is false.
        /// </summary>
        public void Patrol()
        {
            if (!Globals.WATCHDOG_ENABLED)
            {
                return;
            }
            if (!RunSc("query").Contains("RUNNING"))
            {
                Log.ForContext("Tag", logTag).Information("Service " + SERVICE_NAME + " is not running, starting it");
                RunSc("start");
            }
        }

        public void stopService()
        {
            RunSc("stop");
        }

        /// <summary>
        /// Runs "sc.exe verb MimeTor" and returns what it printed.
        /// </summary>
        private string RunSc(string verb)
        {
            using (var process = Process.Start(new ProcessStartInfo("sc.exe", verb + " " + SERVICE_NAME)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
