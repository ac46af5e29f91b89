/*
 * Queries one started server through its game-specific query object and returns each reported
 * player as a dictionary of id, name, score and connection time. Failures, including exceptions,
 * return the list built so far instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EltaVo.Functions;
using EltaVo.GameServer.Data;

namespace EltaVo
{
    public static partial class GameManager
    {
        public static async Task<List<Dictionary<string, object>>> GetServerPlayersAsync(string serverId)
        {
            // Returned as is on every early exit, so callers get an empty list instead of null.
            var results = new List<Dictionary<string, object>>();

            var server = Servers.FirstOrDefault(s => s.ID == serverId);
            if (server == null || server.Status != "Started")
                return results;

            if (string.IsNullOrWhiteSpace(server.QueryPort) || !int.TryParse(server.QueryPort, out int queryPort) || queryPort <= 0)
                return results;

            // An empty or wildcard bind address cannot be queried directly, so the loopback
            // address is used instead.
            string ip = (string.IsNullOrWhiteSpace(server.IP) || server.IP == "0.0.0.0") ? "127.0.0.1" : server.IP;

            try
            {
                var serverConfig = new ServerConfig(server.ID);
                dynamic gameServer = Class.Get(server.Game, serverConfig, PluginsList);
                if (gameServer == null) return results;

                dynamic query = null;
                // Accessing this through dynamic throws if the game object lacks the member; that
                // counts as no query support.
                try { query = gameServer.QueryMethod; } catch { }
                if (query == null) return results;

                query.SetAddressPort(ip, queryPort, 3);

                var players = await query.GetPlayer();
                if (players != null)
                {
                    foreach (dynamic player in players)
                    {
                        dynamic info = player.Value;
                        var dict = new Dictionary<string, object>();

                        dict.Add("id", player.Key);
                        dict.Add("name", info.Item1);
                        dict.Add("score", info.Item2);
                        dict.Add("timeConnected", info.Item3.ToString());
                        // The cast truncates, so a connection of 90.7 seconds gives 90.
                        dict.Add("timeSeconds", (int)info.Item3.TotalSeconds);

                        results.Add(dict);
                    }
                }
            }
            catch (Exception)
            {
            }

            return results;
        }
    }
}
