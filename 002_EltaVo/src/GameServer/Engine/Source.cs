using System.Collections.Generic;
using System.Threading.Tasks;
using EltaVo.Functions;

namespace EltaVo.GameServer.Engine
{
    /// <summary>
    /// A Source engine server: SteamCMD installs the subclass's AppId (the game's dedicated server app),
    /// run as srcds.exe -game Game. Subclasses give Game, Defaultmap and AppId.
    /// </summary>
    public abstract class Source : SteamCMDAgent
    {
        public abstract string Game { get; }

        public override string StartPath => "srcds.exe";
        public override string Maxplayers => "16";
        protected override string StopCommand => "quit";

        protected Source(ServerConfig serverData) : base(serverData)
        {
        }

        protected override string GetArguments() =>
            $"-console -game {Game} +ip {serverData.ServerIP} -port {serverData.ServerPort} +map {serverData.ServerMap} +maxplayers {serverData.ServerMaxPlayer} {serverData.ServerParam}".TrimEnd();

        /// <summary>Fetches the game's default server.cfg into Game/cfg, with the server's name in it.</summary>
        public Task<bool> CreateServerCFG() =>
            Github.DownloadGameServerConfig(ServerPath.GetServersServerFiles(serverData.ServerID, Game, Path.Combine("cfg", "server.cfg")), serverData.ServerGame,
                new List<(string, string)> { ("{{hostname}}", serverData.ServerName) });
    }
}
