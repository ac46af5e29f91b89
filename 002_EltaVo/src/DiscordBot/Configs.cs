using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaVo.Functions;

namespace EltaVo.DiscordBot
{
    /// <summary>
    /// Discord bot profiles. Each profile is one key="value" file in the program-wide configs folder
    /// (configs/discordbot_&lt;id&gt;.cfg). The "default" profile always exists and is created on demand.
    /// </summary>
    public static class Configs
    {
        private const string FilePrefix = "discordbot_";
        private const string FileExtension = ".cfg";
        private const string DefaultBotId = "default";

        private static string GetPath(string botId) => ServerPath.GetConfigs(FilePrefix + botId + FileExtension);

        private static string Get(string botId, string key, string fallback = "") => KeyValueFile.Get(GetPath(botId), key, fallback);
        private static void Set(string botId, string key, string value) => KeyValueFile.Set(GetPath(botId), key, value ?? "");

        /// <summary>Writes a profile's file with its defaults; an existing profile is left as it is.</summary>
        public static void CreateConfigs(string botId)
        {
            string path = GetPath(botId);
            if (File.Exists(path)) return;
            KeyValueFile.Write(path, new Dictionary<string, string>
            {
                ["bottoken"] = "",
                ["botprefix"] = "!",
                ["botenabled"] = "0",
                ["dashboardchannel"] = "",
                ["dashboardrefreshrate"] = "30",
                ["botadmins"] = ""
            });
        }

        /// <summary>Every profile id, "default" first.</summary>
        public static List<string> GetBotIds()
        {
            CreateConfigs(DefaultBotId);
            return Directory.GetFiles(ServerPath.GetConfigs(), FilePrefix + "*" + FileExtension)
                .Select(Path.GetFileName)
                .Where(name => name.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
                .Select(name => name.Substring(FilePrefix.Length, name.Length - FilePrefix.Length - FileExtension.Length))
                .OrderBy(id => id.Equals(DefaultBotId, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static void DeleteBotConfig(string botId)
        {
            string path = GetPath(botId);
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Moves the profile's file, and in every server's EltaVo.cfg moves the profile's channel keys
        /// (the bare keys for "default", "&lt;key&gt;_&lt;botId&gt;" for the others) to the new suffix.
        /// </summary>
        public static void RenameBotConfig(string oldId, string newId)
        {
            CreateConfigs(oldId);
            File.Move(GetPath(oldId), GetPath(newId));

            string oldSuffix = GetKeySuffix(oldId);
            string newSuffix = GetKeySuffix(newId);
            // Server slots run from 1 to GameManager.MAX_SERVER.
            for (int i = 1; i <= GameManager.MAX_SERVER; i++)
            {
                string path = ServerPath.GetServersConfigs(i.ToString(), "EltaVo.cfg");
                var settings = KeyValueFile.Read(path);
                settings.TryGetValue("discordchannels" + oldSuffix, out string channelList);
                var keys = (channelList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Concat(new[] { "discordchannels", "discordchatchannel", "discordalertchannel" })
                    .Where(key => settings.ContainsKey(key + oldSuffix))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (keys.Count == 0) continue;

                var oldKeys = new HashSet<string>(keys.Select(key => key + oldSuffix), StringComparer.OrdinalIgnoreCase);
                KeyValueFile.Remove(path, oldKeys.Contains);
                KeyValueFile.Write(path, keys.ToDictionary(key => key + newSuffix, key => settings[key + oldSuffix]));
            }
        }

        private static string GetKeySuffix(string botId) =>
            botId.Equals(DefaultBotId, StringComparison.OrdinalIgnoreCase) ? "" : "_" + botId;

        public static bool IsBotEnabled(string botId) => Get(botId, "botenabled", "0") == "1";
        public static void SetBotEnabled(string botId, bool enabled) => Set(botId, "botenabled", enabled ? "1" : "0");

        public static string GetBotToken(string botId) => Get(botId, "bottoken");
        public static void SetBotToken(string token, string botId) => Set(botId, "bottoken", token);

        public static string GetBotPrefix(string botId) => Get(botId, "botprefix");
        public static void SetBotPrefix(string prefix, string botId) => Set(botId, "botprefix", prefix);

        public static string GetDashboardChannel(string botId) => Get(botId, "dashboardchannel");
        public static void SetDashboardChannel(string channel, string botId) => Set(botId, "dashboardchannel", channel);

        public static int GetDashboardRefreshRate(string botId) => int.TryParse(Get(botId, "dashboardrefreshrate"), out int rate) ? rate : 30;
        public static void SetDashboardRefreshRate(int rate, string botId) => Set(botId, "dashboardrefreshrate", rate.ToString());

        /// <summary>The admin ids, stored as "id:serverScope" entries joined by commas.</summary>
        public static List<string> GetBotAdminIds(string botId) =>
            Get(botId, "botadmins").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(entry => entry.Split(':')[0])
                .ToList();

        public static void SetBotAdminList(List<(string, string)> admins, string botId) =>
            Set(botId, "botadmins", string.Join(",", admins.Select(admin => admin.Item1 + ":" + admin.Item2)));
    }
}
