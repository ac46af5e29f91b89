using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EltaVo.GameServer.Data;

namespace EltaVo.Functions
{
    /// <summary>
    /// Centralises logo / banner lookup for games. Several dedicated-server AppIds
    /// map to one store app.
    /// </summary>
    public static class GameImageResolver
    {
        // Dedicated server AppIds mapped to their store / client AppIds.
        private static readonly Dictionary<string, string> DedicatedServerToGameAppId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "376030", "346110" },
            { "2430930", "2399830" },
            { "565060", "445220" },
            { "1026340", "602960" },
            { "423470", "420290" },
            { "443030", "440900" },
            { "90", "10" },
            { "740", "730" },
            { "232330", "240" },
            { "232290", "300" },
            { "739590", "382310" },
            { "530870", "383120" },
            { "4020", "4000" },
            { "232370", "320" },
            { "1000520", "656240" },
            { "237410", "222880" },
            { "581330", "581320" },
            { "222860", "550" },
            { "629800", "629760" },
            { "1035650", "840800" },
            { "2394010", "1623730" },
            { "746200", "736220" },
            { "380870", "108600" },
            { "1180760", "632360" },
            { "258550", "252490" },
            { "3792580", "513710" },
            { "298740", "244850" },
            { "403240", "393380" },
            { "1247090", "573090" },
            { "232250", "440" },
            { "20", "20" },
            { "556450", "242760" },
            { "896660", "892970" },
            { "1829350", "1604030" },
            { "17505", "17520" },
            { "244310", "244310" },
        };

        /// <summary>
        /// Keys are matched as substrings of the game name, not as whole names, so a longer name
        /// containing a key also matches; if several keys match, the dictionary's enumeration order
        /// decides which URL is returned.
        /// </summary>
        private static readonly Dictionary<string, string> SpecialGameIcons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Minecraft: Java Edition Server", "https://www.minecraft.net/etc.clientlibs/minecraft/clientlibs/main/resources/img/minecraft-creeper-face.png" },
            { "Minecraft: Bedrock Edition Server", "https://www.minecraft.net/etc.clientlibs/minecraft/clientlibs/main/resources/img/minecraft-creeper-face.png" },
            { "Minecraft: Pocket Edition Server (PocketMine-MP)", "https://www.minecraft.net/etc.clientlibs/minecraft/clientlibs/main/resources/img/minecraft-creeper-face.png" },
            { "Grand Theft Auto V Dedicated Server (FiveM)", "https://fivem.net/logo.png" },
        };

        /// <summary>
        /// Input is trimmed, and blank input gives an empty string. The static table is checked
        /// first, then the server catalog's StoreAppId, and otherwise the trimmed id comes back
        /// unchanged; for example " 740 " becomes "740" and maps to "730". Self-mapped entries such
        /// as "20" give the same result as passing through, but they skip the catalog lookup.
        /// </summary>
        public static string ResolveStoreAppId(string dedicatedServerAppId)
        {
            if (string.IsNullOrWhiteSpace(dedicatedServerAppId)) return string.Empty;
            string id = dedicatedServerAppId.Trim();
            if (DedicatedServerToGameAppId.TryGetValue(id, out string storeId)) return storeId;
            var catalog = SteamServerCatalog.FindByGame(id);
            if (catalog != null && !string.IsNullOrEmpty(catalog.StoreAppId)) return catalog.StoreAppId;
            return id;
        }

        /// <summary>
        /// Resolves the image URL for a game.
        /// </summary>
        public static string GetGameImageUrl(string gameName, string dedicatedServerAppId = null)
        {
            // Callers must handle null, which is returned both here and when no source below
            // yields anything.
            if (string.IsNullOrWhiteSpace(gameName))
                return null;

            // Forge recipe: prefer StoreAppId from catalog
            var recipe = ServerForgeCatalog.FindByGame(gameName);
            if (recipe != null)
            {
                // A recipe's StoreAppId is preferred over its CustomIconUrl, and a recipe with
                // neither falls through to the later sources.
                if (!string.IsNullOrEmpty(recipe.StoreAppId))
                    return $"https://cdn.akamai.steamstatic.com/steam/apps/{recipe.StoreAppId}/header.jpg";
                if (!string.IsNullOrEmpty(recipe.CustomIconUrl))
                    return recipe.CustomIconUrl;
            }

            foreach (var kv in SpecialGameIcons)
            {
                if (gameName.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return kv.Value;
            }

            string appId = dedicatedServerAppId;
            // An explicit AppId skips the plugin lookup entirely.
            if (string.IsNullOrEmpty(appId))
            {
                dynamic gameServer = Class.Get(gameName, null, GameManager.PluginsList);
                if (gameServer != null)
                {
                    try
                    {
                        // The plugin object is dynamic, so AppId is bound at runtime; the empty
                        // catch treats an object without that member as having no AppId.
                        appId = gameServer.AppId;
                    }
                    catch { }
                }
            }

            if (!string.IsNullOrEmpty(appId))
            {
                string storeId = ResolveStoreAppId(appId);
                // Once any AppId is known, this header URL is returned even if no image exists
                // there. For example, "232250" resolves to "440" and gives
                // .../apps/440/header.jpg.
                return $"https://cdn.akamai.steamstatic.com/steam/apps/{storeId}/header.jpg";
            }

            // The resource value is a path inside the application's assembly component, so it is
            // prefixed with the pack URI base.
            string packPath = Icon.ResourceManager.GetString(gameName);
            if (!string.IsNullOrEmpty(packPath))
                return $"pack://application:,,,/telrovel-gsm;component/{packPath}";
            return null;
        }

        /// <summary>Loads Steam header or pack:// resource with optional fallback to embedded game icon.</summary>
        public static ImageSource LoadImageSource(string uriString, string fallbackGameName = null)
        {
            if (!string.IsNullOrEmpty(uriString))
            {
                try
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // RelativeOrAbsolute accepts both http and pack strings; a malformed string
                    // throws here, and the catch sends control to the embedded-icon fallback.
                    bi.UriSource = new Uri(uriString, UriKind.RelativeOrAbsolute);
                    // OnLoad makes the bitmap read all of its data when loading instead of keeping
                    // the source open, and IgnoreImageCache stops WPF from reusing an earlier
                    // cached image for the same URI.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    if (uriString.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(fallbackGameName))
                    {
                        bi.DownloadFailed += (s, e) => { };
                    }
                    bi.EndInit();
                    return bi;
                }
                catch (Exception)
                {
                    // Fall back to the embedded game icon
                }
            }

            // The fallback runs only when a game name is given, whether uriString was empty or
            // failed to load.
            if (!string.IsNullOrEmpty(fallbackGameName))
            {
                string packPath = Icon.ResourceManager.GetString(fallbackGameName);
                if (!string.IsNullOrEmpty(packPath))
                {
                    try
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.UriSource = new Uri($"pack://application:,,,/telrovel-gsm;component/{packPath}", UriKind.Absolute);
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        return bi;
                    }
                    catch
                    {
                        /* fall through */
                    }
                }
            }

            // Null means neither the given URI nor the embedded icon could be loaded.
            return null;
        }
    }
}
