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
                    // Under Mono a managed program's main module is the runtime; its own file is
                    // one of its modules.
                    var module = process.Modules.Cast<ProcessModule>().FirstOrDefault(m => string.Equals(m.ModuleName, exeName, StringComparison.OrdinalIgnoreCase));
                    return (module ?? process.MainModule).FileName;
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
