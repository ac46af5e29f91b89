/*
 * Sets up one dedicated server type on the Source base class, giving its fixed default map, game
 * folder "dod" (shared with DOD) and AppId.
 */
using EltaVo.GameServer.Engine;

namespace EltaVo.GameServer
{
    internal class DODS : Source
    {
        public const string FullName = "Day of Defeat: Source Dedicated Server";
        public override string Defaultmap => "dod_anzio";
        public override string Game => "dod";
        public override string AppId => "232290";

        public DODS(Functions.ServerConfig serverData) : base(serverData)
        {
            this.serverData = serverData;
        }
    }
}
