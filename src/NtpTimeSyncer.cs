using System.Diagnostics;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Serilog;

namespace MimeTor
{
    /// <summary>
    /// Brings the Windows clock to the management server's after a 401, when the token's time
    /// window is the likely cause.
    /// </summary>
    public class NtpTimeSyncer
    {
        private static string logTag = "NtpTimeSyncer";

        /// <summary>
        /// The server's UTC time as read by GetTimeViaApi, moved on by the time since.
        /// </summary>
        private DateTime? _serverTime;
        private Stopwatch _sinceRead = new Stopwatch();

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [DllImport("kernel32.dll", EntryPoint = "SetSystemTime", SetLastError = true)]
        private static extern bool SetSystemTimeNative(ref SYSTEMTIME systemTime);

        /// <summary>
        /// Reads the server clock (clock/api/, the JSON of TimeApiResponse). Runs on the thread
        /// pool, so a caller that blocks on Result can't deadlock its own thread.
        /// </summary>
        public Task<bool> GetTimeViaApi(ERPConnector erpConnector)
        {
            return Task.Run(() =>
            {
                try
                {
                    string msg = "";
                    string body = erpConnector.GetNtpTime(ref msg);
                    if (String.IsNullOrEmpty(body))
                    {
                        Log.ForContext("Tag", logTag).Information("No server time: " + msg);
                        return false;
                    }
                    var time = JsonConvert.DeserializeObject<TimeApiResponse>(body);
                    _serverTime = DateTimeOffset.FromUnixTimeSeconds(time.unixtime).UtcDateTime;
                    _sinceRead.Restart();
                    Log.ForContext("Tag", logTag).Information("Server time: " + _serverTime.Value.ToString("o"));
                    return true;
                }
                catch (Exception ex)
                {
                    Log.ForContext("Tag", logTag).Information("Cannot read server time: " + ex.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Sets the Windows clock to the server time read last; false when none was read or
        /// Windows refuses.
        /// </summary>
        public bool SetSystemTime()
        {
            if (_serverTime == null)
            {
                return false;
            }
            DateTime now = _serverTime.Value + _sinceRead.Elapsed;
            var systemTime = new SYSTEMTIME
            {
                wYear = (ushort)now.Year,
                wMonth = (ushort)now.Month,
                wDayOfWeek = (ushort)now.DayOfWeek,
                wDay = (ushort)now.Day,
                wHour = (ushort)now.Hour,
                wMinute = (ushort)now.Minute,
                wSecond = (ushort)now.Second,
                wMilliseconds = (ushort)now.Millisecond
            };
            bool isSet = SetSystemTimeNative(ref systemTime);
            Log.ForContext("Tag", logTag).Information($"SetSystemTime to {now:o}: {isSet}");
            return isSet;
        }

        /// <summary>
        /// Asks Windows Time to resynchronise with its time source (w32tm /resync).
        /// </summary>
        public void SetNtpSync()
        {
            try
            {
                using (var process = Process.Start(new ProcessStartInfo("w32tm", "/resync /nowait") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    process.WaitForExit();
                    Log.ForContext("Tag", logTag).Information("w32tm /resync exited with " + process.ExitCode);
                }
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Information("Cannot resync the clock: " + ex.Message);
            }
        }
    }
}
