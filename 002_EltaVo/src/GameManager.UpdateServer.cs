/*
 * Updates a game server's files through its game module and reports whether the update succeeded.
 * Demo ids succeed at once. A running or starting server is stopped first, then marked Updating in
 * both the server table and its metadata. The module's update process is awaited, and a nonzero
 * exit code leads to one SteamCMD cache cleanup and one retry. On success the server is restarted
 * if it had been running, and the finally block keeps either status from being left at Updating
 * once it has been set.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EltaVo.Functions;
using EltaVo.GameServer.Engine;
using EltaVo.Installer;

namespace EltaVo
{
    public static partial class GameManager
    {
        /// <summary>
        /// Returns false for an unknown id, an update already in progress, a missing game module or
        /// a failed update. For example, "DEMO1" returns true without changing any state.
        /// </summary>
        public static async Task<bool> UpdateServer(string serverId, bool validate = true)
        {
            // Check whether it is demo mode
            if (serverId.StartsWith("DEMO"))
                return true;

            // Convert server id
            int id = int.Parse(serverId);
            // Get server table
            ServerTable svTable = Servers.FirstOrDefault(s => s.ID == serverId);
            if (svTable == null)
                return false;

            // Get server metadata
            var svMetadata = GetServerMetadata(id);
            if (svMetadata.ServerStatus == ServerStatus.Updating)
            {
                Logger.Log(serverId, $"[UPDATE] Server is already performing an update.");
                return false;
            }

            // Starting counts as running, so a server that is still launching is also stopped and
            // later restarted.
            var reStart = svMetadata.ServerStatus == ServerStatus.Started || svMetadata.ServerStatus == ServerStatus.Starting;
            if (reStart)
            {
                // Stop server
                Logger.Log(serverId, "[UPDATE] Server is currently running. Stopping server before updating files...");
                await StopServer(serverId);
                await Task.Delay(1000);
            }

            // The two status stores are set together here and reset together at each exit point
            // below.
            svTable.Status = "Updating";
            svMetadata.ServerStatus = ServerStatus.Updating;

            Logger.Log(serverId, $"[UPDATE] Starting server update (Validate depot: {validate})...");

            bool updateSuccessful = false;
            try
            {
                var serverConfig = new ServerConfig(serverId);

                // Get game server instance
                dynamic gameServer = GameServer.Data.Class.Get(serverConfig.ServerGame, serverConfig, PluginsList);
                
                // Returning here leaves the status at Updating, so the finally block resets it to
                // Stopped and no restart happens.
                if (gameServer == null)
                {
                    Logger.Log(serverId, "[UPDATE ERROR] Game module '" + serverConfig.ServerGame + "' not found");
                    return false;
                }

                Process updateProc = null;
                try
                {
                    // The module is dynamic, so a call that fails for any reason, including no
                    // matching Update(bool) overload, falls through to the parameterless Update().
                    updateProc = await gameServer.Update(validate);
                }
                catch
                {
                    // Fallback to mod-specific server executable update method
                    try
                    {
                        updateProc = await gameServer.Update();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(serverId, "[UPDATE ERROR] Game server update method failed: " + ex.Message);
                        // The finally below marks the server Stopped; it is not restarted.
                        return false;
                    }
                }

                // No update process counts as success.
                updateSuccessful = true;

                if (updateProc != null)
                {
                    // WaitForExit blocks, so it runs on the thread pool and the awaiting caller
                    // stays free.
                    await Task.Run(() => {
                        try { updateProc.WaitForExit(); } catch { updateProc.WaitForExit(); }
                    });
                    Logger.Log(serverId, $"[UPDATE] Server update finished with exit code {updateProc.ExitCode}.");
                    // An exit code of 0 means success. Any other code, for example 8, sets this to
                    // false and starts the recovery path.
                    updateSuccessful = (updateProc.ExitCode == 0);

                    if (!updateSuccessful && updateProc.ExitCode != 0)
                    {
                        Logger.Log(serverId, $"[UPDATE RECOVERY] SteamCMD encountered exit code {updateProc.ExitCode}. Performing automated staging recovery and retrying update...");
                        try
                        {
                            // AppId may be missing on the module, in which case a null app id is
                            // passed to the cleanup.
                            string appId = gameServer.AppId?.ToString();
                            // Cleanup polluted staging cache, outdated manifests, and corrupted soft-links
                            SteamCMD.CleanServerDownloadCache(serverId, appId, deepCleanAppInfo: true, deepCleanAppEcosystem: true);
                            await Task.Delay(1500); // wait for OS disk operations to flush

                            // Retry update
                            Process retryProc = null;
                            try
                            {
                                retryProc = await gameServer.Update(validate);
                            }
                            catch
                            {
                                retryProc = await gameServer.Update();
                            }

                            // If the retry returns no process, updateSuccessful keeps the false
                            // value from the first attempt.
                            if (retryProc != null)
                            {
                                await Task.Run(() => {
                                    try { retryProc.WaitForExit(); } catch { retryProc.WaitForExit(); }
                                });
                                Logger.Log(serverId, $"[UPDATE RECOVERY] Retry update finished with exit code {retryProc.ExitCode}.");
                                updateSuccessful = (retryProc.ExitCode == 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors during recovery are only logged. The result stays false and
                            // execution continues below, so the server is marked Stopped.
                            Logger.Log(serverId, "[UPDATE RECOVERY ERROR] Automatic retry failed: " + ex.Message);
                        }
                    }
                }
                else
                {
                    Logger.Log(serverId, "[UPDATE] Update completed or process exited.");
                }

                // The status is reset to Stopped before any restart, so the restart starts from a
                // stopped server.
                svTable.Status = "Stopped";
                svMetadata.ServerStatus = ServerStatus.Stopped;

                // A server that was running but whose retry also exits nonzero stays Stopped and
                // the method returns false.
                if (reStart && updateSuccessful)
                {
                    Logger.Log(serverId, "[UPDATE] Restarting server following update completion...");
                    await Task.Delay(1000);
                    await StartServer(serverId);
                }

                return updateSuccessful;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[UPDATE ERROR] Exception during server update: {ex.Message}", ex, serverId);
                return false;
            }
            finally
            {
                // This reset applies only while the status is still Updating, so the Stopped
                // status set on the normal path, or any status a restart changed it to, is not
                // overwritten.
                if (svMetadata.ServerStatus == ServerStatus.Updating)
                {
                    svMetadata.ServerStatus = ServerStatus.Stopped;
                    svTable.Status = "Stopped";
                }
            }
        }
    }
}
