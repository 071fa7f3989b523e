using System.Diagnostics;
using Serilog;

namespace MimeTor
{
    public partial class PipeClient
    {
        /// <summary>
        /// Path of the running program started from exeName (with or without ".exe"), or null
        /// when no such program runs or its path can't be read.
        /// </summary>
        private string? FindExecutablePath(string exeName)
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
            {
                try
                {
                    return process.MainModule.FileName;
                }
                catch (Exception ex)
                {
                    Log.ForContext("Tag", logTag).Debug(ex.Message);
                }
            }
            return null;
        }
    }
}
