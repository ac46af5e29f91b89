using System;
using System.IO;

namespace BRAVANIA.Setup.Engine
{
    /// <summary>
    /// A plain text log in the temp folder, so the details survive the setup (and the install
    /// folder it may have just removed). Logging never throws: a log that can't be written is
    /// simply skipped.
    /// </summary>
    internal static class SetupLog
    {
        private static readonly object Gate = new();

        public static string FilePath { get; } = Path.Combine(Path.GetTempPath(), "56K-GSM-Setup.log");

        public static void Info(string message) => Write("INFO ", message);

        public static void Warn(string message) => Write("WARN ", message);

        public static void Error(string message, Exception ex) => Write("ERROR", message + Environment.NewLine + ex);

        private static void Write(string level, string message)
        {
            try
            {
                lock (Gate)
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Nowhere left to report it.
            }
        }
    }
}
