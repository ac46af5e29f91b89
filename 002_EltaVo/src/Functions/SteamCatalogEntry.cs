namespace EltaVo.Functions
{
    /// <summary>
    /// One Steam dedicated server the catalog offers: the SteamCMD app id it installs, the store app id its image
    /// comes from, the launch path under serverfiles, the default ports and launch arguments.
    /// </summary>
    public class SteamCatalogEntry
    {
        public string FullName { get; set; }
        public string AppId { get; set; }
        public string StoreAppId { get; set; }
        public string StartPath { get; set; }
        public string DefaultPort { get; set; }
        public string DefaultQueryPort { get; set; }
        public string AdditionalArgs { get; set; } = "";
        /// <summary>Whether SteamCMD can fetch the server anonymously; false when it needs an account that owns the game.</summary>
        public bool LoginAnonymous { get; set; } = true;
    }
}
