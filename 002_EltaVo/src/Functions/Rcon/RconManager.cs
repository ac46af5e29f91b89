using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EltaVo.Functions.Rcon
{
    /// <summary>
    /// Sends console commands to running servers over RCON. Address, port and password come from the server's
    /// EltaVo.cfg (serverip, rconport or else serverport, rconpassword). One connected client is kept per server and
    /// connected again when it has dropped or its settings changed.
    /// </summary>
    public sealed class RconManager
    {
        public static RconManager Instance { get; } = new RconManager();

        private sealed class Connection
        {
            public IRconClient Client;
            public string Target;
            public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        }

        private readonly ConcurrentDictionary<int, Connection> _connections = new ConcurrentDictionary<int, Connection>();

        /// <summary>Runs the command; false with the reason when RCON is not set up or cannot reach the server.</summary>
        public async Task<(bool ok, string reply)> ExecuteAsync(int serverId, string command)
        {
            var cfg = KeyValueFile.Read(ServerPath.GetServersConfigs(serverId.ToString(), "EltaVo.cfg"));
            string password = cfg.GetValueOrDefault("rconpassword", "");
            if (string.IsNullOrWhiteSpace(password))
                return (false, $"No RCON password is set for server #{serverId}.");

            string host = cfg.GetValueOrDefault("serverip", "").Trim();
            if (host == "" || host == "0.0.0.0") host = "127.0.0.1";
            string portText = cfg.GetValueOrDefault("rconport", "");
            if (string.IsNullOrWhiteSpace(portText)) portText = cfg.GetValueOrDefault("serverport", "");
            if (!int.TryParse(portText, out int port) || port <= 0 || port > 65535)
                return (false, $"No valid RCON port is set for server #{serverId}.");

            string target = $"{host}:{port}\n{password}";
            var connection = _connections.GetOrAdd(serverId, _ => new Connection());
            await connection.Gate.WaitAsync();
            try
            {
                // A command that fails on a kept connection (e.g. the server restarted) is tried once more on a new one.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (connection.Client == null || !connection.Client.IsConnected || connection.Target != target)
                    {
                        connection.Client?.Dispose();
                        connection.Client = new SourceRconClient();
                        connection.Target = target;
                        if (!await connection.Client.ConnectAsync(host, port, password))
                        {
                            connection.Client.Dispose();
                            connection.Client = null;
                            return (false, $"RCON connection or authentication to {host}:{port} failed.");
                        }
                    }
                    try
                    {
                        return (true, await connection.Client.SendCommandAsync(command));
                    }
                    catch (Exception ex) when (attempt == 0)
                    {
                        Logger.Log(serverId.ToString(), "[RCON] Command failed, reconnecting: " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        return (false, "RCON command failed: " + ex.Message);
                    }
                }
                return (false, "RCON command failed.");
            }
            finally
            {
                connection.Gate.Release();
            }
        }
    }
}
