/*
 * Static properties shared by the whole process. WATCHDOG_ENABLED starts true and ISREADY false.
 * The others keep their type defaults, null or false, until other code assigns them.
 */
using static System.Net.Mime.MediaTypeNames;
using Serilog;

namespace MimeTor
{
    public static class Globals
    {
        public static bool WATCHDOG_ENABLED { get; set; } = true;
        public static TrayStatusAndMenu TrayStatusAndMenu { get; set; }
        public static MimeTorUpdater MimeTorUpdater { get; set; }
        public static PipeClient pipeClient { get; set; }
        public static bool ISREADY { get; set; } = false;
        public static bool IsConfigUptodate { get; set; }
    }
}
