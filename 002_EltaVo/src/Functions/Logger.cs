using System;
using System.IO;

namespace EltaVo.Functions
{
    /// <summary>
    /// Simple Logger to write log text into global log folder
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Triggered whenever a new log message is written.
        /// </summary>
        public static event Action<string>? LogWritten;

        /// <summary>
        /// Logs a message. Always writes to the daily log file and triggers the LogWritten event.
        /// </summary>
        public static void Log(string serverId, string message)
        {
            try
            {
                string displayId;
                // Numeric IDs are normalized, so "007" shows as "#7". Blank or null IDs become
                // "SYSTEM", and any other text is kept verbatim.
                if (int.TryParse(serverId, out int parsedId)) displayId = $"#{parsedId}";
                else if (string.IsNullOrWhiteSpace(serverId)) displayId = "SYSTEM";
                else displayId = serverId;

                // Listeners get the line before the file write. Each is called on its own, so one
                // that throws skips neither the other listeners nor the write.
                string fullMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][{displayId}] {message}{Environment.NewLine}";

                // Notify UI (always fires, regardless of whether ID is valid)
                foreach (Action<string> listener in LogWritten?.GetInvocationList() ?? Array.Empty<Delegate>())
                {
                    try { listener(fullMessage); } catch { }
                }

                // Write to log file
                string logDir = ServerPath.GetLogs();
                Directory.CreateDirectory(logDir);
                string logFilePath = Path.Combine(logDir, $"L{DateTime.Now:yyyyMMdd}.log");
                // One lock, shared with the Discord log, serializes appends from concurrent
                // threads in this process.
                lock (_lock)
                {
                    File.AppendAllText(logFilePath, fullMessage);
                }
            }
            catch
            {
                // Logging must never crash the app
            }
        }

        /// <summary>
        /// With the default empty serverId, errors are tagged "SYSTEM".
        /// </summary>
        public static void LogError(string context, Exception ex, string serverId = "")
        {
            Log(serverId, $"[ERROR] {context}: {ex.Message} -> {ex.StackTrace}");
        }

        /// <summary>
        /// Logs Discord bot events ONLY to the dedicated discord bot log file.
        /// Does NOT affect the per-server console panel.
        /// </summary>
        public static void DiscordBotLog(string message)
        {
            try
            {
                string fullMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                string logDir = ServerPath.GetLogs();
                Directory.CreateDirectory(logDir);
                string logFilePath = Path.Combine(logDir, $"L{DateTime.Now:yyyyMMdd}-DiscordBot.log");
                lock (_lock)
                {
                    File.AppendAllText(logFilePath, fullMessage);
                }
            }
            catch
            {
                // Logging must never crash the app
            }
        }

        /// <summary>
        /// Log channels other than the per-server log.
        /// </summary>
        public enum Type
        {
            /// <summary>The Discord bot log (<see cref="DiscordBotLog"/>).</summary>
            DISCORD
        }

        /// <summary>
        /// Logs a message to the given channel's log.
        /// </summary>
        public static void Log(Type type, string message) => DiscordBotLog(message);

        public static void LogError(string context, Exception ex, Type type)
        {
            Log(type, $"[ERROR] {context}: {ex.Message} -> {ex.StackTrace}");
        }
    }
}
