using System.Collections.Generic;
using System.Threading.Tasks;
using EltaVo.Functions;

namespace EltaVo.GameServer.Engine
{
    /// <summary>
    /// A GoldSource (HLDS) mod server: SteamCMD app 90 with the mod selected, run as hlds.exe -game Game.
    /// Subclasses give Game (the mod folder), Defaultmap and AppId (the game's own Steam app).
    /// </summary>
    public abstract class GoldSource : SteamCMDAgent
    {
        public abstract string Game { get; }

        public override string StartPath => "hlds.exe";
        public override string Maxplayers => "16";
        protected override string StopCommand => "quit";
        protected override string InstallAppId => "90";

        protected GoldSource(ServerConfig serverData) : base(serverData)
        {
        }

        protected override string GetArguments() =>
            $"-console -game {Game} +ip {serverData.ServerIP} -port {serverData.ServerPort} +map {serverData.ServerMap} +maxplayers {serverData.ServerMaxPlayer} {serverData.ServerParam}".TrimEnd();

        /// <summary>
        /// The mod can only be chosen once HLDS is there, so "+app_set_config 90 mod Game" follows the first
        /// app_update and a second app_update (which gets any validate) fetches the mod's files.
        /// </summary>
        protected override string GetUpdateArguments(string custom) => $"{custom} +app_set_config 90 mod {Game} +app_update 90 {custom}";

        /// <summary>Fetches the game's default server.cfg into the mod folder, with the server's name in it.</summary>
        public Task<bool> CreateServerCFG() =>
            Github.DownloadGameServerConfig(ServerPath.GetServersServerFiles(serverData.ServerID, Game, "server.cfg"), serverData.ServerGame,
                new List<(string, string)> { ("{{hostname}}", serverData.ServerName) });
    }
}
