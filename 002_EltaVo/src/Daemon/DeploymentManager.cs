/*
 * Runs game-server deployments in the background and tracks each one as a job that callers poll by
 * id. StartDeployment registers a DeploymentJob in a static dictionary and returns it at once. A
 * Task.Run worker then allocates a server config, provisions its directories, resolves the game
 * module, runs its installer while streaming output into the job's log, and finally reloads
 * GameManager's servers. Status moves from queued to running and ends at completed or failed, and
 * EndTime is set on each of those end paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using EltaVo.Functions;
using EltaVo.Installer;
using EltaVo.GameServer.Data;
using EltaVo.GameServer.Engine;

namespace EltaVo.Daemon
{
    /// <summary>
    /// State for one deployment, written by the background worker and read by pollers. Only the
    /// Logs list is guarded by a lock, through AddLog and GetLogs.
    /// </summary>
    public class DeploymentJob
    {
        public string DeployId { get; set; } = Guid.NewGuid().ToString("N");
        public string Status { get; set; } = "queued"; // queued, running, completed, failed
        public string? ServerId { get; set; }
        public string Game { get; set; } = "";
        public string? ServerName { get; set; }
        public List<string> Logs { get; } = new();
        public string? ErrorMessage { get; set; }
        public DateTime StartTime { get; set; } = DateTime.UtcNow;
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// Guards Logs. The list itself is public, so GetLogs is the way to read it under this
        /// lock.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Blank or whitespace lines are dropped, and each kept line gets a UTC HH:mm:ss prefix.
        /// The log is capped at 1000 entries: adding the 1001st removes the oldest, so a long
        /// installer run keeps only its tail.
        /// </summary>
        public void AddLog(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            lock (_lock)
            {
                Logs.Add($"[{DateTime.UtcNow:HH:mm:ss}] {line}");
                if (Logs.Count > 1000) Logs.RemoveAt(0);
            }
        }

        public List<string> GetLogs()
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the worker
            // keeps appending.
            lock (_lock) return new List<string>(Logs);
        }
    }

    public static class DeploymentManager
    {
        /// <summary>
        /// Every job started in this process, keyed by DeployId. Entries are not removed here, so a
        /// finished job's status and logs stay readable.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DeploymentJob> _jobs = new();

        /// <summary>
        /// Returns null for an unknown id, and a null deployId makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public static DeploymentJob? GetJob(string deployId)
        {
            _jobs.TryGetValue(deployId, out var j);
            return j;
        }

        /// <summary>
        /// Returns immediately with the job still queued, and all further progress is reported only
        /// through the job. A blank serverName gets a default built from the game, and port and
        /// queryPort override the config only when they are not blank.
        /// </summary>
        public static DeploymentJob StartDeployment(string game, string? serverName, string? port = null, string? queryPort = null, bool useSteamAccount = false)
        {
            var job = new DeploymentJob
            {
                Game = game,
                ServerName = string.IsNullOrWhiteSpace(serverName) ? $"TELROVEL-GSM - {game} Server" : serverName
            };
            // Registered before the worker starts, so GetJob finds the job even while it is still
            // queued.
            _jobs[job.DeployId] = job;

            // The task is not awaited. Exceptions inside it are caught at the end and recorded on
            // the job rather than surfacing to the caller.
            Task.Run(async () =>
            {
                try
                {
                    job.Status = "running";
                    job.AddLog($"Initializing deployment engine for '{game}'...");

                    // 1. Create Server Config and allocate ID
                    var serverConfig = new ServerConfig(null);
                    // The new config supplies the ID, which is published on the job right away so
                    // pollers can see it before the install finishes.
                    string serverId = serverConfig.ServerID;
                    job.ServerId = serverId;

                    job.AddLog($"Allocated Server ID: #{serverId}");

                    // 2. Create local server directory
                    string serverDirectory = ServerPath.GetServersServerFiles(serverId);
                    job.AddLog($"Target install directory: {serverDirectory}");
                    if (!Directory.Exists(serverDirectory))
                    {
                        Directory.CreateDirectory(serverDirectory);
                    }

                    // 3. Setup Server Config properties
                    serverConfig.ServerName = job.ServerName;
                    serverConfig.ServerGame = game;
                    if (!string.IsNullOrWhiteSpace(port)) serverConfig.ServerPort = port;
                    if (!string.IsNullOrWhiteSpace(queryPort)) serverConfig.ServerQueryPort = queryPort;
                    serverConfig.IsSteamLogin = useSteamAccount;

                    serverConfig.CreateServerDirectory();
                    job.AddLog("Server directories and configuration files provisioned.");

                    // 4. Instantiate the game server plugin and execute installer
                    var server = Class.Get(game, serverConfig, GameManager.PluginsList);
                    // An unknown game ends the job as failed before any installer runs, and the
                    // directories created above stay in place.
                    if (server == null)
                    {
                        job.Status = "failed";
                        job.ErrorMessage = $"Game server module for '{game}' not found in engine registry.";
                        job.AddLog($"[ERROR] {job.ErrorMessage}");
                        job.EndTime = DateTime.UtcNow;
                        return;
                    }

                    // A SteamCMD self-update runs first only for SteamCMD-based modules, and its
                    // messages go into the job log.
                    if (server is SteamCMDAgent)
                    {
                        job.AddLog("Checking SteamCMD engine requirements...");
                        await SteamCMD.SelfUpdate(msg => job.AddLog(msg));
                    }
                    else
                    {
                        job.AddLog("Non-Steam server: using the module's own installer.");
                    }

                    job.AddLog($"Beginning server payload fetch for '{game}'...");

                    // call installer
                    Process? installerProcess = null;
                    // The argument is the inverse of useSteamAccount. If the dynamic call cannot
                    // bind to an Install taking one argument, the RuntimeBinderException leads to
                    // a retry with no arguments.
                    try
                    {
                        installerProcess = await server.Install(!useSteamAccount);
                    }
                    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                    {
                        // installers that take no arguments
                        installerProcess = await server.Install();
                    }

                    // A null process means the installer did its work without a separate process
                    // to watch.
                    if (installerProcess != null)
                    {
                        job.AddLog($"Installer worker running under PID: {installerProcess.Id}");
                        
                        // Reading and waiting are moved to another pool thread because ReadLine
                        // and WaitForExit block.
                        await Task.Run(() =>
                        {
                            try
                            {
                                // Output is read only when the installer redirected it; otherwise
                                // this just waits for the process to exit.
                                if (installerProcess.StartInfo.RedirectStandardOutput)
                                {
                                    using (var reader = installerProcess.StandardOutput)
                                    {
                                        while (!reader.EndOfStream)
                                        {
                                            string? line = reader.ReadLine();
                                            if (line != null) job.AddLog(line);
                                        }
                                    }
                                }
                                installerProcess.WaitForExit();
                            }
                            catch (Exception ex)
                            {
                                // A failure while reading or waiting is logged only as a warning,
                                // and the code then goes on to read the exit code.
                                job.AddLog($"[WARN] Pipe stream notice: {ex.Message}");
                            }
                        });
                        
                        // A non-zero exit means the download or install failed: the job ends as
                        // failed, like an unknown game, with the provisioned directory left in place.
                        int exitCode = installerProcess.ExitCode;
                        // The exit code was copied to a local first, so it stays usable for the
                        // log line and check below after disposal.
                        installerProcess.Dispose();
                        job.AddLog($"Installation process completed with exit code: {exitCode}");
                        if (exitCode != 0)
                        {
                            job.Status = "failed";
                            job.ErrorMessage = $"Installer exited with code {exitCode}.";
                            job.AddLog($"[ERROR] {job.ErrorMessage}");
                            job.EndTime = DateTime.UtcNow;
                            return;
                        }
                    }
                    else
                    {
                        job.AddLog("Installation worker finished directly.");
                    }

                    // 5. Load Servers
                    job.AddLog("Syncing server registry with GameManager...");
                    // The job is marked completed only after this reload returns, and a throw from
                    // it fails the job instead.
                    await GameManager.LoadServers();

                    job.Status = "completed";
                    job.AddLog($"Server #{serverId} '{job.ServerName}' deployed successfully!");
                    job.EndTime = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    // Any exception from any step, including directory creation or the reload,
                    // ends here with its message kept as ErrorMessage.
                    job.Status = "failed";
                    job.ErrorMessage = ex.Message;
                    job.AddLog($"[CRITICAL EXCEPTION] {ex.Message}");
                    job.EndTime = DateTime.UtcNow;
                }
            });

            return job;
        }
    }
}
