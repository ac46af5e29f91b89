/*
 * Sets up one dedicated server type on the GoldSource base class, giving only its fixed default
 * map, game folder "dod" and AppId.
 */
using EltaVo.GameServer.Engine;

namespace EltaVo.GameServer
{
    internal class DOD : GoldSource
    {
        public const string FullName = "Day of Defeat Dedicated Server";
        public override string Defaultmap => "dod_Anzio";
        public override string Game => "dod";
        public override string AppId => "30";

        public DOD(Functions.ServerConfig serverData) : base(serverData)
        {
            this.serverData = serverData;
        }
    }
}
