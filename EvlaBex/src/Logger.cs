using System;
using System.IO;

namespace EvlaBex
{
    /// <summary>
    /// In the order in which the Logging dialog stores LoggingLevel, "0" to "3".
    /// </summary>
    public enum LogLevel
    {
        None = 0,
        Error = 1,
        Information = 2,
        Debug = 3
    }

    /// <summary>
    /// Appends one line (time, level, method, message) per call to a log file in
    /// LoginSettings.LoggingLocation, when the logger's level lets that line through. Writing a
    /// line never throws.
    /// </summary>
    public class Logger
    {
        private const String LOG_FILE = "EvlaBex.log";

        private static Logger instance;

        private readonly LogLevel level;

        /// <summary>
        /// The logger built last; each constructor sets it. Before any is built, a new Error-level
        /// one.
        /// </summary>
        public static Logger Instance => instance ?? new Logger(LogLevel.Error);

        public Logger(LogLevel level)
        {
            this.level = level;
            instance = this;
        }

        /// <summary>
        /// Text that is not a level number, "0" to "3", gives None, as in the Logging dialog.
        /// </summary>
        public Logger(LoginSettings settings)
            : this(int.TryParse(settings.LoggingLevel, out int value) && Enum.IsDefined(typeof(LogLevel), value) ? (LogLevel)value : LogLevel.None)
        {
        }

        public void LogError(String message, String method)
        {
            Write(LogLevel.Error, message, method);
        }

        public void LogTrace(String message, String method)
        {
            Write(LogLevel.Information, message, method);
        }

        public void LogDebug(String message, String method)
        {
            Write(LogLevel.Debug, message, method);
        }

        private void Write(LogLevel lineLevel, String message, String method)
        {
            if (level < lineLevel)
            {
                return;
            }
            try
            {
                String folder = LoginSettings.LoggingLocation;
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, LOG_FILE),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {lineLevel} {method}: {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
                // A log line that cannot be written is dropped.
            }
        }
    }
}
