using EltaVo.Functions;

namespace EltaVo.GameServer.Engine
{
    /// <summary>
    /// A Steam dedicated server described by a SteamServerCatalog entry: the catalog sets the name, app id,
    /// start path, ports and launch arguments; installing, updating and running come from SteamCMDAgent.
    /// </summary>
    public class GenericSteamServer : SteamCMDAgent
    {
        public string FullName { get; set; } = string.Empty;

        public GenericSteamServer(ServerConfig? serverData) : base(serverData)
        {
        }

        public void SetPort(string port)
        {
            Port = port;
        }
    }
}
