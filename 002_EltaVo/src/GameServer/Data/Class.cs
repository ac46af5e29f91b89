using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EltaVo.Functions;
using EltaVo.GameServer.Engine;

namespace EltaVo.GameServer.Data
{
    /// <summary>
    /// Maps a game's full name to a new module for it. Callers reach the module through dynamic, so every
    /// source only has to follow the same member names (Start, Stop, Update, Install, StartPath, AppId...).
    /// </summary>
    public static class Class
    {
        /// <summary>
        /// Sources are tried in the order the install list gives them priority: built-in modules, loaded
        /// plugins, bare Steam app ids, the Steam catalog, then ServerForge recipes. Returns null when none knows the name.
        /// serverData may be null when only static members such as AppId are wanted.
        /// </summary>
        public static dynamic Get(string serverGame, ServerConfig serverData, List<PluginMetadata> pluginList)
        {
            if (string.IsNullOrWhiteSpace(serverGame))
                return null;

            switch (serverGame)
            {
                case CUSTOM.FullName: return new CUSTOM(serverData);
                case DMC.FullName: return new DMC(serverData);
                case DOD.FullName: return new DOD(serverData);
                case DODS.FullName: return new DODS(serverData);
            }

            // A plugin module is built like the built-in ones, from its type and the server's config.
            var plugin = pluginList?.FirstOrDefault(p => p.IsLoaded && p.Type != null && p.FullName == serverGame);
            if (plugin != null)
                return Activator.CreateInstance(plugin.Type, new object[] { serverData });

            // A bare Steam app id from the install search, named there "Custom Steam Server (Steam App N)": SteamCMD
            // installs app N anonymously and the server runs server.exe.
            string steamAppId = Regex.Match(serverGame, @"\(Steam App (\d+)\)").Groups[1].Value;
            if (steamAppId.Length > 0)
                return new SteamCMDAgent(serverData) { AppId = steamAppId, StartPath = "server.exe", loginAnonymous = true };

            return (object)SteamServerCatalog.Get(serverGame, serverData) ?? ServerForgeCatalog.Get(serverGame, serverData);
        }
    }
}
