/*
 * Every caller shares one static log file and one minimum level, so both act process-wide. Each
 * Info and Error helper builds a string and passes it to LogMessage, which filters and appends.
 */
namespace LanlaZa.ErrorHandling
{
    using System;
    using System.IO;

    /// <summary>
    /// Appends one line per message to LogFileName, for messages at or above MinimimLogLevel.
    /// Nothing is written while LogFileName is empty.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Serializes appends so lines from concurrent threads are not interleaved within the file.
        /// </summary>
        private static readonly object SyncObject = new object();

        /// <summary>
        /// The filter compares these by their enum order, Debug &lt; Info &lt; Error, so reordering
        /// the members changes what is dropped.
        /// </summary>
        public enum Level
        {
            Debug,
            Info,
            Error
        }

        public static string LogFileName { get; set; }

        /// <summary>
        /// Defaults to Debug, the first member, so every level is written until this is raised.
        /// </summary>
        public static Level MinimimLogLevel { get; set; }

        public static void Info(string message) => LogMessage(message, Level.Info);

        public static void Error(string format, params object[] args) => LogMessage(string.Format(format, args), Level.Error);

        public static void Error(Exception exception) => LogMessage(exception.ToString(), Level.Error);

        public static void Error(Exception exception, string message) => LogMessage(message + " " + exception, Level.Error);

        public static void LogMessage(string message, Level level)
        {
            // With MinimimLogLevel at Info, a Debug message (0 < 1) returns here unwritten.
            if (level < MinimimLogLevel || string.IsNullOrEmpty(LogFileName))
            {
                return;
            }

            lock (SyncObject)
            {
                File.AppendAllText(LogFileName, $"{DateTime.Now:O} {level}: {message}{Environment.NewLine}");
            }
        }
    }
}
