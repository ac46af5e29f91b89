/*
 * Polls a started server's query port for its player count and stores the reply in the matching
 * entry of the shared Servers list. QueryServerAsync builds the game's handler from the server's
 * config, points that handler's query method at the server, and passes any non-empty reply to
 * UpdatePlayersUI. When it is called off the UI thread, that update is run through the WPF
 * dispatcher. Any exception is swallowed, so a failed query leaves Players unchanged.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using EltaVo.Functions;
using EltaVo.GameServer.Data;
using EltaVo.GameServer.Query;

namespace EltaVo
{
    public static partial class GameManager
    {
        public static async Task QueryServerAsync(ServerTable server)
        {
            if (server == null || server.Status != "Started")
                return;

            if (string.IsNullOrWhiteSpace(server.QueryPort) || !int.TryParse(server.QueryPort, out int queryPort) || queryPort <= 0)
                return;

            string ip = string.IsNullOrWhiteSpace(server.IP) || server.IP == "0.0.0.0" ? "127.0.0.1" : server.IP;

            try
            {
                ServerConfig serverConfig = new ServerConfig(server.ID);
                dynamic gameServer = Class.Get(server.Game, serverConfig, PluginsList);
                
                if (gameServer == null)
                    return;

                dynamic queryMethod = null;
                // Accessing a missing member on a dynamic object throws, and the empty catch turns
                // that into null so the method simply returns.
                try { queryMethod = gameServer.QueryMethod; } catch { }
                if (queryMethod == null) return;
                queryMethod.SetAddressPort(ip, queryPort, 3);

                string players = await queryMethod.GetPlayersAndMaxPlayers();
                if (!string.IsNullOrWhiteSpace(players))
                {
                    // Dispatcher.Invoke blocks until the update has run on the UI thread.
                    if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
                        Application.Current.Dispatcher.Invoke(() => UpdatePlayersUI(server, players));
                    else
                        UpdatePlayersUI(server, players);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void UpdatePlayersUI(ServerTable server, string players)
        {
            // Holding the lock on Servers keeps the lookup and assignment from interleaving with
            // other code that locks the same list.
            lock (Servers)
            {
                // Use a case-insensitive match for safety when comparing IDs
                ServerTable found = Servers.FirstOrDefault(x => string.Equals(x.ID, server.ID, StringComparison.OrdinalIgnoreCase));
                if (found != null)
                    found.Players = players;
            }
        }
    }
}
