/*
 * Starts a configured game server by id, silently skipping DEMO ids, ids with no table row and
 * servers whose metadata already says Started or Starting. It marks both the table row and the
 * metadata as Starting, loads the config and resolves a game module, then runs an optional install
 * repair, backup and update, each awaited in turn, before launching. On a live process it records
 * the PID and process name, applies the CPU priority, hooks the exit handler and sends alerts plus
 * a background query. A failed launch, or an exception inside the launch block, sets both records
 * to Stopped and deletes the saved PID.
 */
using Discord;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using EltaVo.Functions;
using EltaVo.GameServer.Data;
using EltaVo.GameServer.Engine;
using EltaVo.GameServer.Query;

namespace EltaVo
{
    public static partial class GameManager
    {
        /// <summary>The CPU Priority combo's entries in order: Low, Below Normal, Normal, Above Normal, High, Realtime.</summary>
        private static readonly ProcessPriorityClass[] CpuPriorities =
        {
            ProcessPriorityClass.Idle, ProcessPriorityClass.BelowNormal, ProcessPriorityClass.Normal,
            ProcessPriorityClass.AboveNormal, ProcessPriorityClass.High, ProcessPriorityClass.RealTime
        };

        public static async Task StartServer(string serverId)
        {
            if (serverId.StartsWith("DEMO"))
            {
                return;
            }

            // int.Parse runs before the table lookup, so a non-numeric id throws to the caller
            // instead of taking the silent return below.
            int index = int.Parse(serverId);
            var serverTable = Servers.FirstOrDefault(s => s.ID == serverId);
            if (serverTable == null)
            {
                return;
            }

            // State is reconciled before the metadata is read, so the guard below judges the
            // reconciled status.
            ReconcileServerState(serverId);
            var metadata = GetServerMetadata(index);

            if (metadata.ServerStatus == ServerStatus.Started || metadata.ServerStatus == ServerStatus.Starting)
            {
                return;
            }

            // Both records move to Starting before the first await, so a second call made during
            // the repair, backup or update steps meets the guard above.
            serverTable.Status = "Starting";
            metadata.ServerStatus = ServerStatus.Starting;

            Logger.Log(serverId, "Initiating server startup...");

            try
            {
                var cfg = new ServerConfig(serverId);
                // gameServer is dynamic, so IsInstallValid, Update, Start and Error are bound at
                // run time; a missing member throws at its call site.
                dynamic gameServer = Class.Get(cfg.ServerGame, cfg, PluginsList);
                if (gameServer == null)
                {
                    serverTable.Status = "Stopped";
                    metadata.ServerStatus = ServerStatus.Stopped;
                    Logger.Log(serverId, $"[ERROR] Game module '{cfg.ServerGame}' not found");
                    return;
                }

                // Run installation integrity check (verification/repair before start)
                bool needsRepair = false;
                try
                {
                    // Any exception here leaves needsRepair false, so an install whose check fails
                    // is treated as valid and startup goes on.
                    needsRepair = !gameServer.IsInstallValid();
                }
                catch { }

                if (needsRepair)
                {
                    Logger.Log(serverId, "[AUTO-REPAIR] Server files are incomplete or corrupted. Automatically repairing and validating with SteamCMD...");
                    try
                    {
                        Process repairProc = null;
                        try
                        {
                            // Update(true) is tried first, with Update() as the fallback if it
                            // throws; if both throw, repairProc stays null and nothing is awaited.
                            repairProc = await gameServer.Update(true);
                        }
                        catch
                        {
                            try
                            {
                                repairProc = await gameServer.Update();
                            }
                            catch { }
                        }

                        if (repairProc != null)
                        {
                            // WaitForExit blocks, so it is moved to the thread pool; the launch
                            // still waits for the repair to finish.
                            await Task.Run(() => repairProc.WaitForExit());
                            Logger.Log(serverId, $"[AUTO-REPAIR] Repair process finished with code {repairProc.ExitCode}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(serverId, "[AUTO-REPAIR ERROR] Failed to run repair: " + ex.Message);
                    }
                }

                // Back up the server's configs before launching (if enabled)
                if (cfg.BackupOnStart)
                {
                    // A failed backup is only logged, and the launch continues.
                    try { await BackupServer(serverId); }
                    catch (Exception ex) { Logger.Log(serverId, "[BACKUP ON START WARN] Pre-launch backup failed: " + ex.Message); }
                }

                // Run update check before launching (if enabled)
                if (cfg.UpdateOnStart || cfg.AutoUpdate)
                {
                    try
                    {
                        Logger.Log(serverId, "[UPDATE ON START] Update check enabled. Validating and updating server files before launch...");
                        Process updateProc = null;
                        try
                        {
                            // Either UpdateOnStart or AutoUpdate triggers this step; it passes
                            // false where the repair passed true, with the same fallback to
                            // Update().
                            updateProc = await gameServer.Update(false);
                        }
                        catch
                        {
                            try
                            {
                                updateProc = await gameServer.Update();
                            }
                            catch { }
                        }

                        if (updateProc != null)
                        {
                            await Task.Run(() => updateProc.WaitForExit());
                            Logger.Log(serverId, $"[UPDATE ON START] Pre-launch update complete (Exit Code: {updateProc.ExitCode}).");
                        }
                        else
                        {
                            // This message also appears when both Update calls threw and no
                            // process was returned.
                            Logger.Log(serverId, "[UPDATE ON START] Pre-launch update complete.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(serverId, "[UPDATE ON START WARN] Pre-launch update failed: " + ex.Message);
                    }
                }

                Process process = await gameServer.Start();

                // A process that has already exited counts as a failed start and takes the else
                // branch.
                if (process != null && !process.HasExited)
                {
                    metadata.Process = process;
                    metadata.ServerStatus = ServerStatus.Started;
                    serverTable.Status = "Started";
                    serverTable.PID = process.Id.ToString();

                    ServerCache.SavePID(serverId, process.Id);
                    try
                    {
                        // ProcessName throws once the process has exited, so this failure is
                        // ignored and the PID saved above still stands.
                        ServerCache.SaveProcessName(serverId, process.ProcessName);
                    }
                    catch { }

                    // The saved CPU Priority is the settings combo's index.
                    if (int.TryParse(cfg.CPUPriority, out int priority) && priority >= 0 && priority < CpuPriorities.Length)
                    {
                        // The OS can refuse a class such as RealTime; the error is logged and
                        // startup proceeds at the default priority.
                        try { process.PriorityClass = CpuPriorities[priority]; }
                        catch (Exception ex) { Logger.Log(serverId, "[WARN] CPU priority not applied: " + ex.Message); }
                    }

                    AttachProcessExitHandler(serverId, process);

                    Logger.Log(serverId, $"Server started successfully (PID: {process.Id})");
                    EltaVo.DiscordBot.Bot.BroadcastServerAlert(serverId, "🟢 Server Online", "STARTED", Color.Green);


                    // Webhook Alert
                    if (cfg.DiscordAlert && !string.IsNullOrWhiteSpace(cfg.DiscordWebhook))
                    {
                        try
                        {
                            DiscordWebhook webhook = new DiscordWebhook(
                                cfg.DiscordWebhook,
                                cfg.DiscordMessage,
                                ""
                            );
                            webhook.Send(serverId, cfg.ServerGame, "Started", cfg.ServerName, cfg.ServerIP, cfg.ServerPort);
                        }
                        catch { }
                    }
                    // Discarded task: any exception from the webhook event is not observed here.
                    _ = WebhookManager.SendEvent(cfg, "Started");

                    // The first query runs on the thread pool, so StartServer returns without
                    // waiting for it.
                    _ = Task.Run(() => QueryServerAsync(serverTable));
                }
                else
                {
                    metadata.Process = null;
                    serverTable.Status = "Stopped";
                    metadata.ServerStatus = ServerStatus.Stopped;
                    ServerCache.DeletePID(serverId);
                    Logger.Log(serverId, $"[ERROR] Fail to start server: {gameServer.Error}");
                }
            }
            catch (Exception ex)
            {
                // Same cleanup as the failed-launch branch, so an exception from config loading,
                // module lookup or Start also leaves the row Stopped.
                metadata.Process = null;
                serverTable.Status = "Stopped";
                metadata.ServerStatus = ServerStatus.Stopped;
                ServerCache.DeletePID(serverId);
                Logger.LogError("Critical error starting server", ex, serverId);
            }
        }
    }
}
