using System;
using System.IO;
using System.Linq;

namespace EltaVo.Functions
{
    /// <summary>
    /// Every folder the program keeps its data in. The root is the folder of the running program;
    /// servers live under <c>servers/&lt;id&gt;</c> unless <see cref="AppConfig.ServerDirectory"/> points elsewhere.
    /// </summary>
    public static class ServerPath
    {
        public static readonly string BRAVANIA_PATH = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static class FolderName
        {
            public const string Servers = "servers";
            public const string Configs = "configs";
            public const string ServerFiles = "serverfiles";
            public const string Cache = "cache";
            public const string Backups = "backups";
            public const string Logs = "logs";
            public const string Bin = "bin";
            public const string Plugins = "plugins";
            public const string Data = "Data";
        }

        /// <summary>The program root joined with the given parts; blank parts are skipped.</summary>
        public static string Get(params string[] parts) => Join(BRAVANIA_PATH, parts);

        /// <summary>The folder holding one sub-folder per server slot.</summary>
        public static string GetServersRoot()
        {
            string custom = AppConfig.ServerDirectory;
            return string.IsNullOrWhiteSpace(custom) ? Get(FolderName.Servers) : custom.Trim();
        }

        public static string GetServers(string serverId, string p1 = "", string p2 = "") => Join(GetServersRoot(), serverId, p1, p2);

        public static string GetServersConfigs(string serverId, string p1 = "", string p2 = "") => GetServers(serverId, FolderName.Configs, Join("", p1, p2));

        public static string GetServersServerFiles(string serverId, string p1 = "", string p2 = "") => GetServers(serverId, FolderName.ServerFiles, Join("", p1, p2));

        public static string GetServersCache(string serverId, string p1 = "") => GetServers(serverId, FolderName.Cache, p1);

        public static string GetBackups(string serverId) => Get(FolderName.Backups, serverId);

        public static string GetBin(string p1 = "", string p2 = "") => Get(FolderName.Bin, p1, p2);

        public static string GetLogs(string p1 = "") => Get(FolderName.Logs, p1);

        public static string GetConfigs(string p1 = "") => Get(FolderName.Configs, p1);

        public static string GetPlugins(string p1 = "") => Get(FolderName.Plugins, p1);

        /// <summary>Creates the program folders (and the active servers root) when they are missing.</summary>
        public static void CreateAndFixDirectories()
        {
            foreach (var dir in new[] { GetServersRoot(), Get(FolderName.Backups), GetConfigs(), GetLogs(), GetBin(), GetPlugins(), Get(FolderName.Data) })
            {
                try { Directory.CreateDirectory(dir); }
                catch (Exception ex) { Logger.LogError($"Could not create {dir}", ex); }
            }
        }

        private static string Join(string root, params string[] parts) =>
            parts.Where(p => !string.IsNullOrEmpty(p)).Aggregate(root, Path.Combine);
    }
}
