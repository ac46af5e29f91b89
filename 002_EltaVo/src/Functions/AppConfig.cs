using System;
using System.IO;

namespace EltaVo.Functions
{
    /// <summary>
    /// Program-wide settings, kept as <c>key="value"</c> lines in <c>configs/settings.cfg</c>. The enrolled
    /// cloud node credential is not kept here: it comes from <see cref="CloudCredentialStore"/>.
    /// </summary>
    public static class AppConfig
    {
        public static string FilePath => ServerPath.GetConfigs("settings.cfg");

        private static string Get(string key, string fallback = "") => KeyValueFile.Get(FilePath, key, fallback);
        private static void Set(string key, string value) => KeyValueFile.Set(FilePath, key, value);
        private static bool GetBool(string key, bool fallback = false) => Get(key, fallback ? "1" : "0") == "1";
        private static void SetBool(string key, bool value) => Set(key, value ? "1" : "0");

        public static bool DarkTheme { get => GetBool("darktheme", true); set => SetBool("darktheme", value); }
        public static bool Transparency { get => GetBool("transparency", true); set => SetBool("transparency", value); }
        public static bool MinimizeToTray { get => GetBool("minimizetotray"); set => SetBool("minimizetotray", value); }

        /// <summary>The Steam account SteamCMD logs in with ("" = anonymous only).</summary>
        public static string SteamUser { get => Get("steamuser"); set => Set("steamuser", value ?? ""); }

        /// <summary>When set, the servers are kept in this folder instead of <c>servers/</c>.</summary>
        public static string ServerDirectory { get => Get("serverdirectory"); set => Set("serverdirectory", value ?? ""); }

        /// <summary>The local API key. A key is made on first use so the API is never open without one.</summary>
        public static string WebApiKey
        {
            get
            {
                string key = Get("webapikey");
                if (string.IsNullOrWhiteSpace(key))
                {
                    key = "gsm_" + Guid.NewGuid().ToString("N");
                    Set("webapikey", key);
                }
                return key;
            }
            set => Set("webapikey", value ?? "");
        }

        public static bool ApiLanAccess { get => GetBool("apilanaccess"); set => SetBool("apilanaccess", value); }

        public static string SteamWebAPIKey { get => Get("steamwebapikey"); set => Set("steamwebapikey", value ?? ""); }
        public static bool SteamWebAPIEnabled { get => GetBool("steamwebapienabled"); set => SetBool("steamwebapienabled", value); }
        public static string BattleMetricsToken { get => Get("battlemetricstoken"); set => Set("battlemetricstoken", value ?? ""); }
        public static bool BattleMetricsEnabled { get => GetBool("battlemetricsenabled"); set => SetBool("battlemetricsenabled", value); }

        public static bool CloudSyncEnabled { get => GetBool("cloudsyncenabled"); set => SetBool("cloudsyncenabled", value); }
        public static string CloudHubUrl { get => Get("cloudhuburl"); set => Set("cloudhuburl", value ?? ""); }
        public static string CloudNodeName { get => Get("cloudnodename", Environment.MachineName); set => Set("cloudnodename", value ?? ""); }
        public static bool MasterNodeEnabled { get => GetBool("masternodeenabled"); set => SetBool("masternodeenabled", value); }

        /// <summary>The enrolled node credential, or null when none is stored or it cannot be read here.</summary>
        private static CloudNodeCredential? LoadCredential()
        {
            try { return CloudCredentialStore.Load(); }
            catch (Exception) { return null; }
        }

        public static bool IsCloudEnrolled => LoadCredential() != null;

        /// <summary>Enrolled, or holding a legacy node key (<c>cloudagentkey</c> in the settings file).</summary>
        public static bool IsCloudPaired => !string.IsNullOrWhiteSpace(CloudAgentKey);

        public static string CloudNodeId => LoadCredential()?.NodeId ?? "";

        /// <summary>The bearer the uplink presents: the enrolled node token, else the legacy key.</summary>
        public static string CloudAgentKey => LoadCredential()?.Token ?? Get("cloudagentkey");

        public static bool TryRotateCloudNodeToken(string nodeId, string newNodeToken, out string? failureReason)
        {
            try
            {
                bool ok = CloudCredentialStore.TryRotateToken(nodeId, newNodeToken, out var reason);
                failureReason = ok ? null : reason;
                return ok;
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                return false;
            }
        }

        /// <summary>The web dashboard: the cloud hub's dashboard when a hub is set, else the local API docs.</summary>
        public static string GetDashboardLaunchUrl()
        {
            if (Uri.TryCreate(CloudHubUrl.Trim(), UriKind.Absolute, out var hub))
            {
                string scheme = hub.Scheme is "ws" or "http" ? "http" : "https";
                return $"{scheme}://{hub.Authority}/dashboard/";
            }
            return "http://127.0.0.1:8656/docs";
        }
    }
}
