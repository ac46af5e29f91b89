using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EltaVo.Functions;

namespace EltaVo.GameServer.Query
{
    /// <summary>
    /// SCUM answers A2S_INFO on its query port but not A2S_PLAYER. The player count comes from A2S_INFO with the
    /// server's configured player limit as the maximum, and the player list from the server's newest login log
    /// (serverfiles/SCUM/Saved/SaveFiles/Logs/login_*.log): whoever logged in and has not logged out since.
    /// </summary>
    public class SCUMQuery : A2S
    {
        private static readonly Regex LoginLine = new Regex(
            @"^(?<time>\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}): '(?:\S+ )?\d+:(?<name>.*)\((?<id>\d+)\)' logged (?<state>in|out)",
            RegexOptions.Compiled);

        private readonly string _serverId;
        private readonly string _maxPlayers;

        public SCUMQuery(string serverId, string maxPlayers)
        {
            _serverId = serverId;
            _maxPlayers = maxPlayers;
        }

        public override async Task<string> GetPlayersAndMaxPlayers()
        {
            var info = await GetInfo();
            if (info == null) return null;
            string max = int.TryParse(_maxPlayers, out int configured) && configured > 0 ? configured.ToString() : info.MaxPlayers.ToString();
            return $"{info.Players}/{max}";
        }

        public override Task<IDictionary<int, (string name, long score, TimeSpan time)>> GetPlayer()
        {
            return Task.Run<IDictionary<int, (string name, long score, TimeSpan time)>>(() =>
            {
                string logDir = Path.Combine(ServerPath.GetServersServerFiles(_serverId, "SCUM"), "Saved", "SaveFiles", "Logs");
                var newest = Directory.Exists(logDir)
                    ? new DirectoryInfo(logDir).GetFiles("login_*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                    : null;
                if (newest == null) return null;

                var online = new Dictionary<int, (string name, long score, TimeSpan time)>();
                // The server keeps the log open for writing, and writes it as UTF-16 with a byte order mark.
                using var stream = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var m = LoginLine.Match(line);
                    if (!m.Success) continue;
                    int id = int.Parse(m.Groups["id"].Value);
                    if (m.Groups["state"].Value == "out")
                    {
                        online.Remove(id);
                        continue;
                    }
                    var since = DateTime.ParseExact(m.Groups["time"].Value, "yyyy.MM.dd-HH.mm.ss", CultureInfo.InvariantCulture);
                    var connected = DateTime.Now - since;
                    online[id] = (m.Groups["name"].Value, 0, connected < TimeSpan.Zero ? TimeSpan.Zero : connected);
                }
                return online;
            });
        }
    }
}
