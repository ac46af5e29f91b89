/*
 * Stops, restarts and force-kills game server processes, runs a background loop that refreshes
 * running servers, sends console commands and zips server config folders. Two pieces of state are
 * shared: the Servers rows, whose Status text drives the loop and the display, and the
 * _serverMetadata slots, indexed by numeric server ID, which hold each live Process and its
 * ServerStatus. A stop marks the server Stopping, tries the game's own Stop, waits, then kills the
 * process tree and any leftover processes. It then always resets the row and slot and sends the
 * offline alerts. A restart is a stop, a one-second pause and a start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EltaVo.Functions;
using EltaVo.DiscordBot;

namespace EltaVo
{
    public static partial class GameManager
    {
        public static readonly string BRAVANIA_PATH = ServerPath.BRAVANIA_PATH;
        public static List<PluginMetadata> PluginsList { get; private set; } = new List<PluginMetadata>();
        public static bool IsPluginsLoaded { get; private set; } = false;

        /// <summary>
        /// Keys are compared without regard to case, so "Main" and "main" reach the same bot.
        /// </summary>
        public static Dictionary<string, Bot> DiscordBots { get; } = new Dictionary<string, Bot>(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// Rows are matched by exact Status text: the query loop only picks up rows whose Status is
        /// "Started", and StopServer writes "Stopping" and then "Stopped".
        /// </summary>
        public static ObservableCollection<ServerTable> Servers { get; } = new ObservableCollection<ServerTable>();
        
        /// <summary>
        /// The array is sized MAX_SERVER + 1 so that IDs 1 to MAX_SERVER index it directly;
        /// ForceKillAllServers starts at 1 and never reads slot 0.
        /// </summary>
        private static readonly ServerMetadata[] _serverMetadata = new ServerMetadata[MAX_SERVER + 1];
        private static readonly ConcurrentDictionary<string, List<DateTime>> _crashHistory = new ConcurrentDictionary<string, List<DateTime>>();
        private static readonly ConcurrentDictionary<string, bool> _watchdogActive = new ConcurrentDictionary<string, bool>();
        private static bool _isQueryLoopRunning = false;

        /// <summary>
        /// Kills synchronously, with no graceful stop and no status reset. Errors are swallowed for
        /// each slot, so one failing process doesn't stop the others from being killed.
        /// </summary>
        public static void ForceKillAllServers()
        {
            for (int i = 1; i <= MAX_SERVER; i++)
            {
                try
                {
                    var proc = _serverMetadata[i]?.Process;
                    if (proc != null && !proc.HasExited)
                    {
                        try
                        {
                            // Kill(true) takes down the whole process tree; if that throws, the
                            // fallback kills only the main process.
                            proc.Kill(true);
                        }
                        catch
                        {
                            proc.Kill();
                        }
                    }
                }
                catch { }
            }
        }

        // ==========================================
        // CORE SERVER LIFECYCLE & PROCESS MANAGEMENT
        // ==========================================

        public static async Task StopServer(string serverId)
        {
            // DEMO rows have no process to stop, so the call returns without touching any state.
            if (serverId.StartsWith("DEMO"))
                return;

            // A non-numeric ID that doesn't start with DEMO throws a FormatException here, before
            // any status changes.
            int intServerID = int.Parse(serverId);
            var serverTable = Servers.FirstOrDefault(s => s.ID == serverId);
            if (serverTable == null)
                return;

            ServerMetadata metadata = GetServerMetadata(intServerID);
            // A second call made while a stop is already in progress returns at once, so the
            // shutdown sequence runs only once.
            if (metadata.ServerStatus == ServerStatus.Stopping)
                return;

            serverTable.Status = "Stopping";
            metadata.ServerStatus = ServerStatus.Stopping;
            Logger.Log(serverId, "Initiating server shutdown...");

            try
            {
                var serverConfig = new ServerConfig(serverId);
                object gameServer = null;

                try
                {
                    // If the game's handler can't be created, gameServer stays null: the graceful
                    // stop is skipped and the process goes straight to the wait and kill steps.
                    gameServer = EltaVo.GameServer.Data.Class.Get(serverConfig.ServerGame, serverConfig, PluginsList);
                }
                catch { } // Non-fatal fallback

                if (metadata.Process != null && 
                    IsValidServerProcess(metadata.Process, serverId, gameServer) &&
                    !metadata.Process.HasExited)
                {
                    if (gameServer != null)
                    {
                        try
                        {
                            dynamic gs = gameServer;
                            // The Stop call is bound at run time; its result is awaited only when
                            // it returns a Task, and any exception just logs a warning and moves
                            // on to the wait.
                            Task stopTask = gs.Stop(metadata.Process) as Task;
                            if (stopTask != null)
                            {
                                await stopTask;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(serverId, $"[WARN] Graceful stop fallback triggered: {ex.Message}");
                        }
                    }

                    try
                    {
                        // WaitForExit blocks, so it runs on the thread pool. The process gets up
                        // to 5000 ms to exit after the graceful stop.
                        await Task.Run(() => metadata.Process.WaitForExit(5000));
                    }
                    catch { }

                    try
                    {
                        if (!metadata.Process.HasExited)
                        {
                            try
                            {
                                // If the process is still alive, the whole tree is killed first,
                                // with a fallback to the main process alone, followed by up to
                                // 3000 ms more for it to exit.
                                metadata.Process.Kill(true);
                            }
                            catch
                            {
                                metadata.Process.Kill();
                            }
                            await Task.Run(() => metadata.Process.WaitForExit(3000));
                        }
                    }
                    catch { }
                }

                // Scan and terminate orphaned or lingering child server processes
                await Task.Run(() => KillOrphanedServerProcesses(serverId));
            }
            catch (Exception ex)
            {
                Logger.LogError("Error during server stop sequence (forcing cleanup)", ex, serverId);
            }
            finally
            {
                // This cleanup runs even when the stop sequence throws, so the server always ends
                // up Stopped with its PID and player count cleared and its cached PID deleted. The
                // alerts below are sent whether or not the process actually exited.
                metadata.Process = null;
                metadata.ServerStatus = ServerStatus.Stopped;
                serverTable.Status = "Stopped";
                serverTable.PID = string.Empty;
                serverTable.Players = string.Empty;
                ServerCache.DeletePID(serverId);
                Logger.Log(serverId, "Server stopped successfully");

                Bot.BroadcastServerAlert(serverId, "🔴 Server Offline", "STOPPED", Discord.Color.Red);

                try
                {
                    // The config is read again here because the one from the try block is out of
                    // scope. Webhook errors are swallowed so they can't escape the finally block.
                    var sc = new ServerConfig(serverId);
                    if (sc.DiscordAlert && !string.IsNullOrWhiteSpace(sc.DiscordWebhook))
                    {
                        var dw = new DiscordWebhook(sc.DiscordWebhook, sc.DiscordMessage, "");
                        dw.Send(serverId, sc.ServerGame, "Stopped", sc.ServerName, sc.ServerIP, sc.ServerPort);
                    }
                    // The returned task is discarded, so the stop doesn't wait for this event to
                    // be delivered.
                    _ = WebhookManager.SendEvent(sc, "Stopped");
                }
                catch
                {
                }
            }
        }

        public static async Task RestartServer(string serverId)
        {
            Logger.Log(serverId, "Triggering server restart sequence...");
            // StopServer returns early for DEMO or unknown IDs, and StartServer is still called
            // after the delay.
            await StopServer(serverId);
            await Task.Delay(1000); // Brief delay to allow OS process handles, sockets, and file handles to release
            await StartServer(serverId);
        }

        // ==========================================
        // ASYNC LIVE QUERY ENGINE & WATCHDOGS
        // ==========================================

        public static void StartQueryLoop()
        {
            // A call made while the loop is already running does nothing.
            if (_isQueryLoopRunning) return;
            _isQueryLoopRunning = true;
            _queryCts = new CancellationTokenSource();
            // The loop keeps its own token: StopQueryLoop nulls _queryCts and a later start
            // replaces it, and this loop must still see that it was cancelled.
            CancellationToken token = _queryCts.Token;

            Task.Run(async () =>
            {
                while (_isQueryLoopRunning && !token.IsCancellationRequested)
                {
                    try
                    {
                        ReconcileServerStates();

                        // The rows are copied with ToList, so changes to Servers during the
                        // awaited queries don't break this enumeration.
                        var activeServers = Servers.Where(s => s.Status == "Started").ToList();
                        foreach (var server in activeServers)
                        {
                            try
                            {
                                // A failed query is swallowed, so one unreachable server doesn't
                                // hold up the others in this pass.
                                await QueryServerAsync(server);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // Each pass is 4000 ms apart. Cancelling during the wait throws
                        // TaskCanceledException, which ends the loop at once instead of after the
                        // next pass.
                        await Task.Delay(4000, token);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            });
        }

        public static void StopQueryLoop()
        {
            // The flag is cleared first, so the loop's while check fails even if the cancellation
            // below throws; Cancel also wakes the pending delay.
            _isQueryLoopRunning = false;
            try
            {
                _queryCts?.Cancel();
                _queryCts?.Dispose();
                _queryCts = null;
            }
            catch { }
        }

        /// <summary>
        /// Returns false for blank input, a non-numeric ID, an exited or missing process, or no
        /// console. It returns true once the command is handed to the console's Input with the main
        /// window.
        /// </summary>
        public static bool SendCommand(string serverId, string command)
        {
            if (string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(command))
                return false;

            if (int.TryParse(serverId, out int intServerID))
            {
                ServerMetadata metadata = GetServerMetadata(intServerID);
                if (metadata != null && metadata.Process != null && !metadata.Process.HasExited && metadata.ServerConsole != null)
                {
                    metadata.ServerConsole.Input(metadata.Process, command, metadata.MainWindow);
                    Logger.Log(serverId, $"[CONSOLE] Command dispatched: {command}");
                    return true;
                }
            }
            return false;
        }

        public static async Task<string> BackupServer(string serverId)
        {
            // Returns null when the ID is blank or the server has no config folder, and otherwise
            // the path of the new zip.
            if (string.IsNullOrWhiteSpace(serverId)) return null;
            
            string sourcePath = ServerPath.GetServersConfigs(serverId, "", "");
            if (!Directory.Exists(sourcePath)) return null;

            string backupDir = ServerPath.GetBackups(serverId);
            // CreateDirectory does nothing if the backup folder already exists.
            Directory.CreateDirectory(backupDir);

            // The timestamp is to the millisecond, for example
            // Backup-Config-Server-3-20240101120000123.zip, so two backups of the same server
            // within one second get their own file names.
            string zipPath = Path.Combine(backupDir, $"Backup-Config-Server-{serverId}-{DateTime.Now:yyyyMMddHHmmssfff}.zip");

            await Task.Run(() =>
            {
                // The archive is built on the thread pool. CreateFromDirectory throws if the zip
                // path already exists, and that exception reaches the caller.
                System.IO.Compression.ZipFile.CreateFromDirectory(sourcePath, zipPath);
            });

            Logger.Log(serverId, $"[BACKUP] Backup archive created successfully: {Path.GetFileName(zipPath)}");
            return zipPath;
        }
    }
}
