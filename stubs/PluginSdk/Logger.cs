// Stand-in for the plug-in SDK's logger (Evritra.Modern.Utilities.Services.Logging.Logger): appends
// timestamped lines to <VantageConfigUtil.LogFolder>/<LogIdentifier>.log while logging is enabled,
// moving a file that passes FileSizeRollOverKb to <LogIdentifier>.1.log.
using System;
using System.IO;
using Evritra.VantageService.Utilities;

namespace Evritra.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Verbose,
            Debug,
            Info,
            Information,
            Warning,
            Error,
            Critical,
            Exception
        }

        public class Configuration
        {
            public string LogIdentifier { get; set; }
            public int FileSizeRollOverKb { get; set; }
            public bool IsEnabled { get; set; }
        }

        private static readonly object Sync = new object();
        private static Configuration configuration;

        public static bool IsLoggingEnabled { get; set; }

        public static void Setup(Configuration config)
        {
            lock (Sync)
            {
                configuration = config;
                IsLoggingEnabled = config != null && config.IsEnabled;
            }
        }

        public static void Log(LogSeverity severity, string format, params object[] args)
        {
            Write(severity, args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public static void Log(Exception exception, string format, params object[] args)
        {
            Write(LogSeverity.Error, (args == null || args.Length == 0 ? format : string.Format(format, args)) + " " + exception);
        }

        private static void Write(LogSeverity severity, string message)
        {
            try
            {
                lock (Sync)
                {
                    if (!IsLoggingEnabled || configuration == null)
                    {
                        return;
                    }
                    Directory.CreateDirectory(VantageConfigUtil.LogFolder);
                    var file = Path.Combine(VantageConfigUtil.LogFolder, configuration.LogIdentifier + ".log");
                    if (configuration.FileSizeRollOverKb > 0 && File.Exists(file) && new FileInfo(file).Length > configuration.FileSizeRollOverKb * 1024L)
                    {
                        var previous = Path.Combine(VantageConfigUtil.LogFolder, configuration.LogIdentifier + ".1.log");
                        File.Delete(previous);
                        File.Move(file, previous);
                    }
                    File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{severity}] {message}{Environment.NewLine}");
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
