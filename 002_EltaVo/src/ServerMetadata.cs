using System;
using System.Diagnostics;
using EltaVo.Functions;

namespace EltaVo
{
    /// <summary>
    /// The runtime state of one server slot, created once per id by GameManager.GetServerMetadata.
    /// </summary>
    public class ServerMetadata
    {
        public ServerStatus ServerStatus { get; set; } = ServerStatus.Stopped;
        public Process Process { get; set; }
        public ServerConsole ServerConsole { get; }
        /// <summary>The server's window, for typing console input when stdin is not redirected.</summary>
        public IntPtr MainWindow { get; set; }

        // Mirror of the saved settings, set by the settings page.
        public bool AutoRestart { get; set; }
        public bool AutoStart { get; set; }
        public bool AutoUpdate { get; set; }
        public bool UpdateOnStart { get; set; }
        public bool BackupOnStart { get; set; }
        public bool DiscordAlert { get; set; }
        public string DiscordWebhook { get; set; }
        public string DiscordMessage { get; set; }
        public bool EmbedConsole { get; set; }
        public bool AutoScroll { get; set; }
        public string CPUPriority { get; set; }

        public ServerMetadata(int serverId)
        {
            ServerConsole = new ServerConsole(serverId.ToString());
        }
    }
}
