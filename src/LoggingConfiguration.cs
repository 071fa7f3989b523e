/*
 * Points the global Serilog logger at one file whose minimum level follows LevelSwitch, so the
 * level can change at run time without rebuilding the logger. InitializeLogger must run before
 * anything logs.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;

namespace MimeTor
{
    public static class LoggingConfiguration
    {
        public static LoggingLevelSwitch LevelSwitch { get; } = new LoggingLevelSwitch();
        public static void InitializeLogger(string logFileName)
        {
            // With an infinite rolling interval, files roll only at the 2 MB size limit and two
            // are kept. {Tag} prints the property that callers attach with ForContext.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LevelSwitch)
                .WriteTo.File(
                    path: logFileName,
                    rollingInterval: RollingInterval.Infinite,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 2,
                    fileSizeLimitBytes: 2 * 1024 * 1024,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] [{Tag}] {Message}{NewLine}{Exception}"
                )
                .CreateLogger();
        }
    }
}
