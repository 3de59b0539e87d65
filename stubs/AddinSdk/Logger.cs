// Stand-in for the add-in SDK's logger (Evritra.VantageService.Utilities.LogUtil.Logger): appends
// timestamped lines to <VantageConfigUtil.LogFolder>/<name>.log.
using System;
using System.Diagnostics;
using System.IO;

namespace Evritra.VantageService.Utilities.LogUtil
{
    public static class Logger
    {
        private static readonly object Sync = new object();
        private static string logFile;

        public static void Setup(string name)
        {
            Directory.CreateDirectory(VantageConfigUtil.LogFolder);
            logFile = Path.Combine(VantageConfigUtil.LogFolder, name + ".log");
        }

        public static void Trace(string message) => Write("TRACE", message);
        public static void Debug(string message) => Write("DEBUG", message);
        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Error(string message) => Write("ERROR", message);
        public static void Fatal(string message) => Write("FATAL", message);

        private static void Write(string level, string message)
        {
            WriteConsole(level, message);
            try
            {
                lock (Sync)
                {
                    if (logFile == null)
                    {
                        Setup(Process.GetCurrentProcess().ProcessName);
                    }
                    File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static Writers.ConsoleWriter consoleWriter;
        private static Level consoleLevel;

        public enum Level
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error,
            Fatal
        }

        /// <summary>Also writes the lines of the given level and above to the console.</summary>
        public static void Setup(Writers.ConsoleWriter writer, Level level)
        {
            consoleWriter = writer;
            consoleLevel = level;
        }

        private static void WriteConsole(string level, string message)
        {
            if (consoleWriter != null && (Level)Enum.Parse(typeof(Level), level, true) >= consoleLevel)
            {
                consoleWriter.Write($"[{level}] {message}");
            }
        }
        public static void Log(Level level, string message) => Write(level.ToString().ToUpperInvariant(), message);
    }
}
