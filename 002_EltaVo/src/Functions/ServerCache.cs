/*
 * Stores a server's process id and process name as small text files in its cache folder and reads
 * them back. Every read and write goes through two helpers that catch exceptions. A missing or
 * unreadable file therefore gives an empty string, and a failed write is only logged.
 */
using System;
using System.IO;

namespace EltaVo.Functions
{
    /// <summary>
    /// Per-server runtime values kept in <c>servers/&lt;id&gt;/cache/</c> so they survive a restart of the program
    /// (LoadServers takes over a server that is still running). Reads give 0 / "" when nothing is cached; nothing throws.
    /// </summary>
    public static class ServerCache
    {
        private const string PidFile = "pid.txt";
        private const string ProcessNameFile = "processname.txt";

        /// <summary>
        /// A missing file or non-numeric text gives 0.
        /// </summary>
        public static int GetPID(string serverId) => int.TryParse(Read(serverId, PidFile), out int pid) ? pid : 0;

        public static void SavePID(string serverId, int pid) => Write(serverId, PidFile, pid.ToString());

        public static void DeletePID(string serverId)
        {
            try
            {
                string path = ServerPath.GetServersCache(serverId, PidFile);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) { Logger.LogError("Could not delete the cached PID", ex, serverId); }
        }

        public static string GetProcessName(string serverId) => Read(serverId, ProcessNameFile);

        /// <summary>
        /// A null name is stored as an empty file.
        /// </summary>
        public static void SaveProcessName(string serverId, string processName) => Write(serverId, ProcessNameFile, processName ?? string.Empty);

        private static string Read(string serverId, string fileName)
        {
            try
            {
                string path = ServerPath.GetServersCache(serverId, fileName);
                // Trim drops a trailing newline or spaces that a hand-edited file may carry.
                return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static void Write(string serverId, string fileName, string value)
        {
            try
            {
                // The cache folder is created first, since a new slot may not have one yet.
                Directory.CreateDirectory(ServerPath.GetServersCache(serverId));
                File.WriteAllText(ServerPath.GetServersCache(serverId, fileName), value);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not write the server cache ({fileName})", ex, serverId);
            }
        }
    }
}
