/*
 * Keeps track of game server instances: it builds the server list from per-server folders and
 * config files, decides whether a running OS process belongs to a server, and watches those
 * processes so that a crash can raise alerts and trigger an automatic restart. LoadPlugins must
 * run first, because LoadServers and IsValidServerProcess resolve each game class from
 * PluginsList. ServerMetadata entries hold the live Process and ServerStatus. ServerTable rows in
 * Servers mirror that state for the UI, and ReconcileServerState keeps the two in step when a
 * process dies. A per-server crash history, kept across calls, limits how often the watchdog
 * restarts a server. The file also builds the sorted catalog of games that can be installed, and
 * can stop every running server at once.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EltaVo.DiscordBot;
using EltaVo.Functions;
using EltaVo.GameServer.Data;
using EltaVo.Images;
using EltaVo.Plugins;

namespace EltaVo
{
    public static partial class GameManager
    {
        /// <summary>
        /// Upper bound on server IDs; valid IDs run from 1 to this value, and LoadServers probes
        /// every ID in that range.
        /// </summary>
        public const int MAX_SERVER = 100;
        private static CancellationTokenSource _queryCts;

        /// <summary>
        /// Creates the bot registered under the "default" key on first access and stores it in
        /// DiscordBots, so later reads return the same instance.
        /// </summary>
        public static DiscordBot.Bot DiscordBot
        {
            get
            {
                if (!DiscordBots.TryGetValue("default", out var bot))
                {
                    bot = new DiscordBot.Bot("default");
                    DiscordBots["default"] = bot;
                }

                return bot;
            }
        }

        /// <summary>
        /// Plugins must be in PluginsList before LoadServers runs, because each server's game
        /// class, AppId and start path are resolved from that list.
        /// </summary>
        public static async Task LoadPlugins(bool shouldAwait = true)
        {
            PluginManagement manager = new PluginManagement();
            PluginsList = await manager.LoadPlugins(shouldAwait);
            IsPluginsLoaded = true;
            await LoadServers();
        }

        /// <summary>
        /// Metadata lives in an array indexed directly by server ID and is created on first
        /// request. An ID of 0 or 101 returns null, so callers outside the valid range must handle
        /// null.
        /// </summary>
        public static ServerMetadata GetServerMetadata(int serverId)
        {
            if (serverId < 1 || serverId > MAX_SERVER) return null;

            if (_serverMetadata[serverId] == null)
                _serverMetadata[serverId] = new ServerMetadata(serverId);

            return _serverMetadata[serverId];
        }

        /// <summary>
        /// Verify if a process instance corresponds to a valid, active server wrapper instance.
        /// Checks full executable path, process name, and plugin definition process name.
        /// </summary>
        public static bool IsValidServerProcess(Process p, string serverId, dynamic gameServer = null)
        {
            // A process counts as a server process only if it is still running and its executable
            // path or name matches this server. Any failure while inspecting it is treated as "not
            // a server process".
            if (p == null) return false;

            try
            {
                if (p.HasExited) return false;
            }
            catch (Exception)
            {
                return false;
            }

            // Trailing separators are trimmed so that the prefix test below can add exactly one
            // backslash.
            string serverPath = Path.GetFullPath(ServerPath.GetServersServerFiles(serverId)).TrimEnd('\\', '/');
            string cachedProcName = ServerCache.GetProcessName(serverId);
            string pluginStartProcName = string.Empty;
            string startFullPath = string.Empty;

            try
            {
                // When no game object is passed in, it is resolved from the server's config;
                // LoadServers passes its own to avoid resolving it twice.
                if (gameServer == null)
                {
                    ServerConfig serverConfig = new ServerConfig(serverId);
                    gameServer = Class.Get(serverConfig.ServerGame, serverConfig, PluginsList);
                }

                if (gameServer != null)
                {
                    // gameServer is dynamic, so a plugin class without StartPath throws here; the
                    // catch below leaves both names empty and the checks go on with the cached
                    // process name alone.
                    string startPath = gameServer.StartPath;
                    if (!string.IsNullOrWhiteSpace(startPath))
                    {
                        pluginStartProcName = Path.GetFileNameWithoutExtension(startPath);
                        // A server run from its own folder (an imported custom server) names its
                        // executable by full path.
                        if (Path.IsPathRooted(startPath)) startFullPath = Path.GetFullPath(startPath);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore plugin resolution errors
            }

            // 1. Try to verify the executable full file path
            try
            {
                // Stage one: when the module path can be read, it decides the result and this
                // block returns. A null or blank path skips to the name-only stage below.
                string filePath = p.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    string fullPath = Path.GetFullPath(filePath);
                    // The trailing backslash stops sibling folders from matching: with serverPath
                    // C:\s\1\serverfiles, C:\s\1\serverfiles\bin\game.exe matches, but
                    // C:\s\1\serverfiles2\game.exe does not.
                    if (fullPath.StartsWith(serverPath + "\\", StringComparison.OrdinalIgnoreCase) || fullPath.Equals(serverPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // When startPath was not rooted, startFullPath stays empty, and a full module
                    // path never equals an empty string, so this check only fires for rooted start
                    // paths.
                    if (fullPath.Equals(startFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // Execution belongs to a different user directory (e.g. system-wide executable or non-server folder)
                    string procName = p.ProcessName;
                    // Same executable name but a path outside the server folder means another copy
                    // of the game, for example one belonging to another server, so it is rejected.
                    if (!string.IsNullOrWhiteSpace(pluginStartProcName) && procName.Equals(pluginStartProcName, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // A match on the cached name alone is accepted only for these generic
                    // interpreter hosts, whose executable usually lives outside the server folder.
                    if (!string.IsNullOrWhiteSpace(cachedProcName) && procName.Equals(cachedProcName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Fallbacks for common wrappers
                        if (procName.Equals("java", StringComparison.OrdinalIgnoreCase) ||
                            procName.Equals("javaw", StringComparison.OrdinalIgnoreCase) ||
                            procName.Equals("node", StringComparison.OrdinalIgnoreCase) ||
                            procName.Equals("php", StringComparison.OrdinalIgnoreCase) ||
                            procName.Equals("python", StringComparison.OrdinalIgnoreCase) ||
                            procName.Equals("powershell", StringComparison.OrdinalIgnoreCase) ||
                            procName.Equals("cmd", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }

                    // A readable path that matched none of the rules above always rejects the
                    // process.
                    return false;
                }
            }
            catch (Exception)
            {
                // Access denied on .MainModule (e.g. elevated process)
            }

            // 2. Access denied: fallback to checking Process Name
            try
            {
                // Stage two runs only when the module path could not be read or was blank. Here a
                // match on the plugin's start name is accepted, the reverse of stage one, because
                // there is no path to tell copies apart.
                string procName = p.ProcessName;
                if (!string.IsNullOrWhiteSpace(pluginStartProcName) && procName.Equals(pluginStartProcName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(cachedProcName) && procName.Equals(cachedProcName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // General error
            }

            return false;
        }

        /// <summary>
        /// Iterates over all system processes to terminate any rogue/untracked executables 
        /// running from inside the server folder (e.g. game launcher).
        /// </summary>
        private static void KillOrphanedServerProcesses(string serverId)
        {
            // Scans every process on the machine; each one is handled in its own try, so one
            // inaccessible process does not stop the scan.
            try
            {
                string serverPath = Path.GetFullPath(ServerPath.GetServersServerFiles(serverId)).TrimEnd('\\', '/');
                if (!Directory.Exists(serverPath)) return;

                Process[] allProcesses = Process.GetProcesses();
                foreach (var p in allProcesses)
                {
                    try
                    {
                        // Skips this application's own process, so it can never kill itself even
                        // if it runs from the server folder.
                        if (p.Id == Environment.ProcessId || p.HasExited) continue;

                        string filePath = p.MainModule?.FileName;
                        if (!string.IsNullOrWhiteSpace(filePath))
                        {
                            string fullPath = Path.GetFullPath(filePath);
                            // Only executables strictly inside the folder are matched; processes
                            // whose module path cannot be read throw and are skipped by the catch
                            // below.
                            if (fullPath.StartsWith(serverPath + "\\", StringComparison.OrdinalIgnoreCase))
                            {
                                // Found an executable running inside the server directory
                                try
                                {
                                    // Kill(true) also ends child processes; if that throws, plain
                                    // Kill() is tried on the process alone.
                                    p.Kill(true);
                                }
                                catch
                                {
                                    try { p.Kill(); } catch { }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Access denied on elevated processes, skip
                    }
                    finally
                    {
                        // Every Process object from GetProcesses is disposed, whether or not it
                        // was killed.
                        try { p.Dispose(); } catch { }
                    }
                }
            }
            catch
            {
                // Ignore IO errors
            }
        }

        /// <summary>
        /// Hooks up the Exited event of a server process for the crash watchdog.
        /// </summary>
        private static void AttachProcessExitHandler(string serverId, Process p)
        {
            // EnableRaisingEvents must be set, or the Exited handler is never called.
            if (p == null) return;

            try
            {
                p.EnableRaisingEvents = true;
                p.Exited += (sender, args) =>
                {
                    // ExitCode can throw if the exit code cannot be read, in which case -1 is
                    // reported.
                    int exitCode = -1;
                    try { exitCode = p.ExitCode; } catch { }

                    // Check if it was unexpected (Status was Started)
                    bool isUnexpected = false;
                    // The Started check has to happen before ReconcileServerState, which sets the
                    // status to Stopped; a process that exits while Stopping or Stopped is
                    // therefore not treated as a crash.
                    if (int.TryParse(serverId, out int intId))
                    {
                        var metadata = GetServerMetadata(intId);
                        if (metadata != null && metadata.ServerStatus == ServerStatus.Started)
                        {
                            isUnexpected = true;
                        }
                    }

                    // Reconcile server state (cleans PID, updates status to Stopped)
                    ReconcileServerState(serverId);

                    if (isUnexpected)
                    {
                        Logger.Log(serverId, $"[WATCHDOG] Process terminated unexpectedly with ExitCode: {exitCode}");
                        // The crash handler runs on the thread pool and is not awaited, so the
                        // Exited callback returns at once even though the restart waits 5 seconds.
                        _ = Task.Run(async () => {
                            await HandleServerCrashAsync(serverId, exitCode);
                        });
                    }
                };
            }
            catch
            {
                // Ignore if hooking fails
            }
        }

        /// <summary>
        /// Crash Watchdog Logic:
        /// Restarts a crashed server instance with crash loop protection.
        /// </summary>
        private static async Task HandleServerCrashAsync(string serverId, int exitCode)
        {
            try
            {
                // Non-numeric IDs are ignored, as metadata is looked up by integer index.
                if (!int.TryParse(serverId, out int intId)) return;
                var metadata = GetServerMetadata(intId);
                ServerConfig serverConfig = new ServerConfig(serverId);
                var existingServer = Servers.FirstOrDefault(s => s.ID == serverId);

                // 1. Send Discord Webhook Crash Alert
                if (serverConfig.DiscordAlert && serverConfig.CrashAlert && !string.IsNullOrWhiteSpace(serverConfig.DiscordWebhook))
                {
                    // Discord errors are swallowed so that a failed alert does not block the
                    // auto-restart below.
                    try
                    {
                        var webhook = new DiscordWebhook(serverConfig.DiscordWebhook, serverConfig.DiscordMessage);
                        await webhook.Send(
                            serverId,
                            serverConfig.ServerGame,
                            "Crashed",
                            serverConfig.ServerName,
                            serverConfig.ServerIP,
                            serverConfig.ServerPort
                        );
                    }
                    catch (Exception)
                    {
                        // Ignore webhook errors
                    }
                }
                // This general webhook event is sent whether or not the Discord alert was enabled.
                await WebhookManager.SendEvent(serverConfig, "Crashed");

                // 2. Check AutoRestart is enabled
                if (!serverConfig.AutoRestart)
                {
                    Logger.Log(serverId, "[WATCHDOG] AutoRestart is disabled for this server. Process will remain stopped.");
                    return;
                }

                // 3. Crash History & Backoff protection
                DateTime now = DateTime.UtcNow;
                // One crash timestamp list is kept per server and lasts across calls, so the count
                // spans several crash events.
                var history = _crashHistory.GetOrAdd(serverId, _ => new List<DateTime>());
                
                // Crash handlers run on thread-pool threads, so the shared list is locked while it
                // is trimmed, appended to and counted.
                lock (history)
                {
                    // Remove crashes older than 5 minutes
                    history.RemoveAll(t => (now - t).TotalMinutes > 5);
                    // The current crash is recorded before counting. With crashes at minutes 0, 1
                    // and 2, a fourth at minute 3 makes Count 4 and suspends restarts. A crash at
                    // minute 6 first drops the entries from minutes 0 and 1.
                    history.Add(now);

                    // Restart Policy - Backoff after 3 crashes in 5 minutes
                    if (history.Count > 3)
                    {
                        Logger.Log(serverId, "[WATCHDOG CRITICAL] Server crashed more than 3 times in 5 minutes! Auto-restart suspended to prevent crash loop.");
                        return;
                    }
                }

                // 4. Wait a brief moment before restarting to allow file locks/process descriptors to clear
                Logger.Log(serverId, $"[WATCHDOG] AutoRestart triggered. Restarting server in 5 seconds...");
                // The 5-second delay gives the dead process time to release its files and handles
                // before the new start.
                await Task.Delay(5000);

                // 5. Invoke StartServer directly
                // Ensure the state is Stopped before starting (it usually is after ReconcileServerState)
                if (metadata.ServerStatus == ServerStatus.Stopped)
                {
                    // The server is restarted only if it is still Stopped after the delay, so a
                    // start made by other code during the wait is not repeated.
                    await StartServer(serverId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in crash watchdog handler", ex, serverId);
            }
        }

        /// <summary>
        /// Real-time server lifecycle reconciliation.
        /// Checks if historical/metadata shows Started but the process has terminated.
        /// Cleans PID and updates status to Stopped.
        /// </summary>
        public static void ReconcileServerState(string serverId)
        {
            // Both the metadata and the UI row for the server are looked up; either may show it as
            // running while its process is gone.
            if (!int.TryParse(serverId, out int intId)) return;
            ServerMetadata metadata = GetServerMetadata(intId);
            var serverTable = Servers.FirstOrDefault(s => s.ID == serverId);

            if (metadata == null) return;

            // With no tracked Process, the server counts as not running, even if the UI row still
            // shows a PID.
            bool isProcessActive = false;
            if (metadata.Process != null)
            {
                isProcessActive = IsValidServerProcess(metadata.Process, serverId);
            }

            // Nothing changes when the process is still valid; otherwise the server is reset if
            // any of the status, the UI status or the UI PID still shows it as running.
            if (!isProcessActive)
            {
                // If it is incorrectly flagged as running locally or in the frontend mapping cache
                if (metadata.ServerStatus == ServerStatus.Started ||
                    serverTable?.Status == ServerStatus.Started.ToString() ||
                    !string.IsNullOrEmpty(serverTable?.PID))
                {
                    metadata.Process = null;
                    metadata.ServerStatus = ServerStatus.Stopped;

                    // Clears the saved PID so that the next LoadServers does not try to reattach
                    // to a dead process.
                    ServerCache.DeletePID(serverId);

                    if (serverTable != null)
                    {
                        // ServerTable rows belong to the UI, so they are changed on the dispatcher
                        // thread when possible.
                        Action updateTable = () =>
                        {
                            try
                            {
                                serverTable.Status = ServerStatus.Stopped.ToString();
                                serverTable.PID = string.Empty;
                            }
                            catch { }
                        };

                        // With no WPF Application, or when the caller is already on the UI thread,
                        // the row is updated directly.
                        var dispatcher = Application.Current?.Dispatcher;
                        if (dispatcher != null && !dispatcher.CheckAccess())
                        {
                            try
                            {
                                dispatcher.Invoke(updateTable);
                            }
                            catch
                            {
                                // If marshalling to the dispatcher throws, the update is tried on
                                // the current thread.
                                updateTable();
                            }
                        }
                        else
                        {
                            updateTable();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans all known servers quickly and reconciles their states.
        /// Called on the dashboard loading and periodic query loop.
        /// </summary>
        public static void ReconcileServerStates()
        {
            try
            {
                // Works on a snapshot, so changes to Servers during the scan do not break the
                // loop.
                var servers = Servers.ToList();
                foreach (var s in servers)
                {
                    if (s != null && !string.IsNullOrEmpty(s.ID))
                    {
                        ReconcileServerState(s.ID);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Load all Servers from /serverfiles with cache
        /// </summary>
        public static async Task LoadServers()
        {
            // When called off the UI thread, the method runs itself again on the dispatcher and
            // returns; everything after this point runs on the UI thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // UI objects cannot be accessed on different thread from which they are created
                await dispatcher.InvokeAsync(LoadServers);
                return;
            }
            // The list is rebuilt from disk on each call; a server counts only if both its folder
            // and EltaVo.cfg exist.
            Servers.Clear();

            // Every ID from 1 to MAX_SERVER is probed, so gaps left by deleted servers are
            // skipped, not renumbered.
            for (int i = 1; i <= MAX_SERVER; i++)
            {
                string id = i.ToString();
                if (Directory.Exists(ServerPath.GetServers(id)) &&
                    File.Exists(ServerPath.GetServersConfigs(id, "EltaVo.cfg")))
                {
                    ServerConfig serverConfig = new ServerConfig(id); // Load config

                    // The status is reset to Stopped first and set to Started only if a saved PID
                    // is checked below and found valid.
                    var metadata = GetServerMetadata(i);
                    metadata.Process = null;
                    metadata.ServerStatus = ServerStatus.Stopped;

                    // Class.Get may return null when the game's plugin is not loaded; the AppId
                    // then stays empty.
                    var gameServer = Class.Get(serverConfig.ServerGame, serverConfig, PluginsList);

                    //Set game appid
                    string serverAppId = string.Empty;
                    try
                    {
                        if (gameServer != null)
                        {
                            serverAppId = gameServer?.AppId;
                        }
                    }
                    catch (Exception)
                    {
                        // Plugin is not loaded
                    }

                    // Servers with no resolvable image fall back to the built-in application icon.
                    string imageUrl = GameImageResolver.GetGameImageUrl(serverConfig.ServerGame, serverAppId);
                    if (string.IsNullOrEmpty(imageUrl))
                    {
                        imageUrl = "pack://application:,,,/Images/EltaVo.png";
                    }

                    // Get PID
                    string pid = string.Empty;
                    try
                    {
                        int savedPid = ServerCache.GetPID(id);
                        if (savedPid > 0)
                        {
                            // GetProcessById throws when no process has that ID; the catch below
                            // then removes the stale PID.
                            Process p = Process.GetProcessById(savedPid);
                            // The PID alone is not trusted, because the OS may have reused it for
                            // an unrelated process; the path and name checks confirm it.
                            if (IsValidServerProcess(p, id, gameServer))
                            {
                                pid = p.Id.ToString();
                                metadata.Process = p;
                                metadata.ServerStatus = ServerStatus.Started;
                                AttachProcessExitHandler(id, p); // Hook watchdog
                            }
                            else
                            {
                                // Remove invalid/stale PID cache
                                ServerCache.DeletePID(id);
                                // A process that fails validation is disposed here because no
                                // metadata keeps a reference to it.
                                p.Dispose();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Remove invalid/stale PID cache
                        ServerCache.DeletePID(id);
                    }

                    // The row copies the status and PID just worked out, so the UI starts in step
                    // with the metadata.
                    ServerTable serverTable = new ServerTable()
                    {
                        ID = id,
                        PID = pid,
                        Game = serverConfig.ServerGame,
                        Icon = imageUrl,
                        Status = metadata.ServerStatus.ToString(),
                        Name = serverConfig.ServerName,
                        IP = serverConfig.ServerIP,
                        Port = serverConfig.ServerPort,
                        QueryPort = serverConfig.ServerQueryPort,
                        Defaultmap = serverConfig.ServerMap,
                        Maxplayers = serverConfig.ServerMaxPlayer,
                        AppId = serverAppId
                    };

                    Servers.Add(serverTable);
                }
            }
            // The query loop is started only after the whole list has been rebuilt.
            StartQueryLoop();
        }

        /// <summary>
        /// Returns all supported games with images
        /// Key Format: Full Game Name
        /// Value Format: Image URL (https) or Pack Uri (pack://)
        /// </summary>
        public static List<Row> GetAvailableGames()
        {
            // SortedList keeps the games ordered by name and lets the final loop read keys and
            // values by index.
            SortedList games = new SortedList();

            foreach (DictionaryEntry item in Icon.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true))
            {
                string fullGameName = item.Key.ToString();

                // Resolve local/remote URL first, fallback to local pack URI
                string localImageUrl = GameImageResolver.GetGameImageUrl(fullGameName);
                // Resource entries whose image cannot be resolved use a pack URI into the embedded
                // resources, built from the resource value.
                if (string.IsNullOrEmpty(localImageUrl))
                {
                    localImageUrl = $"pack://application:,,,/telrovel-gsm;component/{item.Value}";
                }
                // Resource entries are added first. The fixed list below overwrites by key, while
                // plugins, the Steam catalog and recipes are added only for names not already
                // present.
                games[fullGameName] = localImageUrl;
            }

            // Custom Games
            var customGames = new List<(string Name, string AppId)>
            {
                ("Enshrouded Dedicated Server", "2278520"),
                ("Palworld Dedicated Server", "1623730"),
                ("Valheim Dedicated Server", "892970"),
                ("V Rising Dedicated Server", "1604030"),
                ("Project Zomboid Dedicated Server", "108600"),
                ("Ark: Survival Ascended Dedicated Server", "2399830")
            };
            foreach (var customGame in customGames)
            {
                // These entries always use the Steam CDN header image for their AppId, replacing
                // any resource image for the same name.
                games[customGame.Name] = $"https://cdn.akamai.steamstatic.com/steam/apps/{customGame.AppId}/header.jpg";
            }

            // Plugins
            foreach (PluginMetadata plugin in PluginsList)
            {
                // Only loaded plugins are listed, and a plugin never replaces an earlier entry
                // with the same full name.
                if (plugin.IsLoaded && !games.ContainsKey(plugin.FullName))
                {
                    string imageUrl = plugin.GameImage;
                    if (string.IsNullOrEmpty(imageUrl))
                    {
                        imageUrl = GameImageResolver.GetGameImageUrl(plugin.FullName);
                    }
                    games[plugin.FullName] = imageUrl ?? string.Empty;
                }
            }

            // Local Steam server catalog — auto-populate supported games
            foreach (var entry in SteamServerCatalog.GetAll())
            {
                // Catalog entries fill in only games no earlier source supplied, and are looked up
                // with their AppId to resolve an image.
                if (!games.ContainsKey(entry.FullName))
                {
                    string imageUrl = GameImageResolver.GetGameImageUrl(entry.FullName, entry.AppId);
                    games[entry.FullName] = imageUrl ?? string.Empty;
                }
            }

            // ServerForge recipes
            foreach (var recipe in ServerForgeCatalog.GetAll())
            {
                if (!games.ContainsKey(recipe.FullName))
                {
                    var imageUrl = GameImageResolver.GetGameImageUrl(recipe.FullName);
                    // An empty string is stored instead of null, here as for plugins and catalog
                    // entries, so the ToString call below does not fail.
                    games[recipe.FullName] = imageUrl ?? string.Empty;
                }
            }

            // Rows come out in key order, so the list is sorted by game name.
            List<Row> rows = new List<Row>();
            for (int i = 0; i < games.Count; i++)
            {
                string gameName = games.GetKey(i).ToString();
                // Every stored value is non-null, because null URLs were replaced by empty strings
                // above.
                var imageSource = GameImageResolver.LoadImageSource(games.GetByIndex(i).ToString(), gameName);
                rows.Add(new Row
                {
                    Name = gameName,
                    Image = imageSource
                });
            }

            return rows;
        }

        /// <summary>
        /// Statuses are compared as strings because ServerTable stores the status as text.
        /// </summary>
        public static async Task StopAllServers()
        {
            // A list is taken before any stop begins, so status changes made by StopServer do not
            // affect which servers are stopped.
            var runningServers = Servers.Where(s => s.Status == ServerStatus.Started.ToString()
                                                  || s.Status == ServerStatus.Starting.ToString()
                                                  || s.Status == ServerStatus.Restarting.ToString()).ToList();
            if (runningServers.Count == 0) return;
            // All stops run at the same time, and the method finishes when the last one completes.
            await Task.WhenAll(runningServers.Select(s => StopServer(s.ID)).ToList());
        }
    }
}
