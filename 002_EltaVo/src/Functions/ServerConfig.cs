/*
 * Holds one server slot's settings as properties and maps them to and from the slot's config file.
 * Constructing with an id loads the file over the defaults. Constructing without one picks the
 * first free slot and a LAN address, and nothing reaches disk until CreateServerDirectory or
 * CreateEltaVoConfig is called. SetData fills game-specific defaults from a module object,
 * GetAvailablePort scans the other slots' files to avoid port clashes, and GetSetting and
 * SetSetting touch one key without loading the whole object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EltaVo.Functions
{
    /// <summary>
    /// One server slot's settings, kept as <c>key="value"</c> lines in <c>servers/&lt;id&gt;/configs/EltaVo.cfg</c>
    /// (booleans as "1"/"0"). Without an id the constructor takes the first free slot; <see cref="ServerID"/> is
    /// empty when all <see cref="MAX_SERVER"/> slots are taken.
    /// </summary>
    public class ServerConfig
    {
        /// <summary>
        /// Slots are numbered 1 to this value, and their ids are those numbers as text.
        /// </summary>
        public const int MAX_SERVER = 100;
        public const string FileName = "EltaVo.cfg";

        public string ServerID { get; set; } = string.Empty;
        public string ServerGame { get; set; } = string.Empty;
        public string ServerName { get; set; } = string.Empty;
        public string ServerIP { get; set; } = string.Empty;
        public string ServerPort { get; set; } = "27015";
        public string ServerQueryPort { get; set; } = "27015";
        public string ServerMap { get; set; } = string.Empty;
        public string ServerMaxPlayer { get; set; } = string.Empty;
        public string ServerGSLT { get; set; } = string.Empty;
        public string ServerParam { get; set; } = string.Empty;

        /// <summary>The priority combo index as text, "0" (Low) to "5" (Realtime); "2" is Normal.</summary>
        public string CPUPriority { get; set; } = "2";
        /// <summary>One '1' or '0' per logical processor.</summary>
        public string CPUAffinity { get; set; } = new string('1', Environment.ProcessorCount);
        /// <summary>
        /// A standard five-field cron expression; the default fires daily at 06:00.
        /// </summary>
        public string CrontabFormat { get; set; } = "0 6 * * *";

        public bool AutoRestart { get; set; }
        public bool AutoStart { get; set; }
        public bool AutoUpdate { get; set; }
        public bool UpdateOnStart { get; set; }
        public bool BackupOnStart { get; set; }
        public bool DiscordAlert { get; set; }
        /// <summary>Crash alerts also need DiscordAlert; on unless the file turns them off.</summary>
        public bool CrashAlert { get; set; } = true;
        public string DiscordWebhook { get; set; } = string.Empty;
        public string DiscordMessage { get; set; } = string.Empty;
        public bool EmbedConsole { get; set; }
        public bool AutoScroll { get; set; } = true;
        public bool IsSteamLogin { get; set; }

        /// <summary>
        /// A null or empty id means a new server. Any other id is taken as an existing slot and
        /// loaded, with keys the file lacks left at the defaults above.
        /// </summary>
        public ServerConfig(string? serverId = null)
        {
            if (string.IsNullOrEmpty(serverId))
            {
                ServerID = FindFreeSlot();
                ServerIP = GetIPAddress();
            }
            else
            {
                ServerID = serverId;
                Load();
            }
        }

        private static string ConfigPath(string serverId) => ServerPath.GetServersConfigs(serverId, FileName);

        /// <summary>A slot is free when it has no folder or no EltaVo.cfg (the rule GameManager.LoadServers uses).</summary>
        private static string FindFreeSlot()
        {
            // Slots are tried from 1 upward, so a gap left by a deleted server is reused before
            // any higher number.
            for (int i = 1; i <= MAX_SERVER; i++)
            {
                string id = i.ToString();
                if (!Directory.Exists(ServerPath.GetServers(id)) || !File.Exists(ConfigPath(id)))
                    return id;
            }
            return string.Empty;
        }

        private void Load()
        {
            var v = KeyValueFile.Read(ConfigPath(ServerID));
            // Each property passes its current value as the fallback, so a key absent from the
            // file keeps the default set above.
            string S(string key, string fallback) => v.TryGetValue(key, out var value) ? value : fallback;
            // Only the exact text "1" is true, so "true" or "yes" reads as false. A missing
            // crashalert key keeps CrashAlert true.
            bool B(string key, bool fallback) => S(key, fallback ? "1" : "0") == "1";

            ServerGame = S("servergame", ServerGame);
            ServerName = S("servername", ServerName);
            ServerIP = S("serverip", ServerIP);
            ServerPort = S("serverport", ServerPort);
            ServerQueryPort = S("serverqueryport", ServerQueryPort);
            ServerMap = S("servermap", ServerMap);
            ServerMaxPlayer = S("servermaxplayer", ServerMaxPlayer);
            ServerGSLT = S("servergslt", ServerGSLT);
            ServerParam = S("serverparam", ServerParam);
            CPUPriority = S("cpupriority", CPUPriority);
            CPUAffinity = S("cpuaffinity", CPUAffinity);
            CrontabFormat = S("crontabformat", CrontabFormat);
            AutoRestart = B("autorestart", AutoRestart);
            AutoStart = B("autostart", AutoStart);
            AutoUpdate = B("autoupdate", AutoUpdate);
            UpdateOnStart = B("updateonstart", UpdateOnStart);
            BackupOnStart = B("backuponstart", BackupOnStart);
            DiscordAlert = B("discordalert", DiscordAlert);
            CrashAlert = B("crashalert", CrashAlert);
            DiscordWebhook = S("discordwebhook", DiscordWebhook);
            DiscordMessage = S("discordmessage", DiscordMessage);
            EmbedConsole = B("embedconsole", EmbedConsole);
            AutoScroll = B("autoscroll", AutoScroll);
            IsSteamLogin = B("issteamlogin", IsSteamLogin);
        }

        /// <summary>Writes every value to configs/EltaVo.cfg, replacing the old values and keeping other keys.</summary>
        public void CreateEltaVoConfig()
        {
            static string B(bool value) => value ? "1" : "0";
            // Write replaces only these keys, so lines added by hand or by SetSetting survive a
            // save.
            KeyValueFile.Write(ConfigPath(ServerID), new Dictionary<string, string>
            {
                ["servergame"] = ServerGame,
                ["servername"] = ServerName,
                ["serverip"] = ServerIP,
                ["serverport"] = ServerPort,
                ["serverqueryport"] = ServerQueryPort,
                ["servermap"] = ServerMap,
                ["servermaxplayer"] = ServerMaxPlayer,
                ["servergslt"] = ServerGSLT,
                ["serverparam"] = ServerParam,
                ["cpupriority"] = CPUPriority,
                ["cpuaffinity"] = CPUAffinity,
                ["crontabformat"] = CrontabFormat,
                ["autorestart"] = B(AutoRestart),
                ["autostart"] = B(AutoStart),
                ["autoupdate"] = B(AutoUpdate),
                ["updateonstart"] = B(UpdateOnStart),
                ["backuponstart"] = B(BackupOnStart),
                ["discordalert"] = B(DiscordAlert),
                ["crashalert"] = B(CrashAlert),
                ["discordwebhook"] = DiscordWebhook,
                ["discordmessage"] = DiscordMessage,
                ["embedconsole"] = B(EmbedConsole),
                ["autoscroll"] = B(AutoScroll),
                ["issteamlogin"] = B(IsSteamLogin)
            });
        }

        /// <summary>Creates the slot's configs, serverfiles and cache folders and writes EltaVo.cfg.</summary>
        public void CreateServerDirectory()
        {
            // The configs folder is also created by the config write, but the serverfiles and
            // cache folders exist only because of these calls.
            Directory.CreateDirectory(ServerPath.GetServersConfigs(ServerID));
            Directory.CreateDirectory(ServerPath.GetServersServerFiles(ServerID));
            Directory.CreateDirectory(ServerPath.GetServersCache(ServerID));
            CreateEltaVoConfig();
        }

        /// <summary>
        /// Takes the game, the name and the module's defaults (query port, map, max players, extra parameters).
        /// ServerPort is already chosen, so the query port keeps the module's distance from its game port.
        /// Members the module lacks leave the current values.
        /// </summary>
        public void SetData(string game, string name, dynamic module)
        {
            ServerGame = game;
            ServerName = name;

            // Modules are read through dynamic. A member the module lacks throws a binder
            // exception, which Member turns into null.
            string? modulePort = Member(() => module.Port);
            string? moduleQueryPort = Member(() => module.QueryPort);
            // Keeps the module's gap between the two ports: module Port 27015, QueryPort 27016 and
            // ServerPort 27025 give a query port of 27026.
            if (int.TryParse(modulePort, out int port) && int.TryParse(moduleQueryPort, out int queryPort) && int.TryParse(ServerPort, out int serverPort))
                ServerQueryPort = (serverPort + queryPort - port).ToString();
            else
                ServerQueryPort = string.IsNullOrWhiteSpace(moduleQueryPort) ? ServerPort : moduleQueryPort;

            // A missing member leaves the current value rather than blanking it.
            ServerMap = Member(() => module.Defaultmap) ?? ServerMap;
            ServerMaxPlayer = Member(() => module.Maxplayers) ?? ServerMaxPlayer;
            ServerParam = Member(() => module.Additional) ?? ServerParam;
        }

        private static string? Member(Func<object> read)
        {
            try { return read()?.ToString(); }
            catch (Exception) { return null; }
        }

        /// <summary>This machine's LAN IPv4 address (interfaces with a gateway first), else 127.0.0.1.</summary>
        public string GetIPAddress()
        {
            try
            {
                // Interfaces that are up and not loopback are ordered with gateway ones first,
                // keeping their order otherwise. The first non-loopback IPv4 address in that list
                // is returned.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Count > 0)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    ?.ToString() ?? "127.0.0.1";
            }
            catch (Exception)
            {
                // A failure while enumerating interfaces falls back to loopback, as an empty
                // result does.
                return "127.0.0.1";
            }
        }

        /// <summary>The first port from defaultPort, stepping by increments, that no other slot uses as game or query port.</summary>
        public string GetAvailablePort(string defaultPort, int increments)
        {
            // Text that is not a number is returned unchanged.
            if (!int.TryParse(defaultPort, out int port)) return defaultPort;
            // A zero or negative step would never move the port, so it becomes 1.
            if (increments <= 0) increments = 1;

            var used = new HashSet<string>();
            for (int i = 1; i <= MAX_SERVER; i++)
            {
                string id = i.ToString();
                // This slot's own ports are not counted, so editing a server does not push it off
                // its current port.
                if (id == ServerID) continue;
                // Slots without a config file read as empty and add nothing.
                var values = KeyValueFile.Read(ConfigPath(id));
                if (values.TryGetValue("serverport", out var p)) used.Add(p);
                if (values.TryGetValue("serverqueryport", out var q)) used.Add(q);
            }

            // Steps past used ports: with default 27015, step 10 and used ports 27015 and 27025,
            // the result is 27035. If the next step would pass 65535, the loop stops and returns
            // the current port even if it is taken.
            while (used.Contains(port.ToString()) && port + increments <= 65535)
                port += increments;
            return port.ToString();
        }

        public static string GetSetting(string serverId, string key) => KeyValueFile.Get(ConfigPath(serverId), key);

        /// <summary>
        /// A null value is stored as an empty string.
        /// </summary>
        public static void SetSetting(string serverId, string key, string value) => KeyValueFile.Set(ConfigPath(serverId), key, value ?? string.Empty);
    }
}
