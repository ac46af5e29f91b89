/*
 * Sets up one dedicated server type on the GoldSource base class, giving only its fixed default
 * map, game folder and AppId.
 */
using EltaVo.GameServer.Engine;

namespace EltaVo.GameServer
{
    internal class DMC : GoldSource
    {
        public const string FullName = "Deathmatch Classic Dedicated Server";
        public override string Defaultmap => "dcdm5";
        public override string Game => "dmc";
        public override string AppId => "40";

        public DMC(Functions.ServerConfig serverData) : base(serverData)
        {
            this.serverData = serverData;
        }
    }
}
