using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EltaVo.Functions;

namespace EltaVo.Installer
{
    /// <summary>
    /// Runs Valve's SteamCMD from bin/steamcmd (fetched from Valve's CDN when missing): app installs and updates
    /// into a server's serverfiles folder, workshop downloads, and the saved Steam account it logs in with.
    /// </summary>
    public class SteamCMD
    {
        public const string DownloadUrl = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";
        private const string PasswordKey = "steampassword";

        private static readonly HttpClient _http = new HttpClient();

        public string Error { get; set; }

        public static string SteamCMDDir => ServerPath.GetBin("steamcmd");
        public static string SteamCMDExe => Path.Combine(SteamCMDDir, "steamcmd.exe");

        /// <summary>The saved Steam account: the user from the settings and its DPAPI-protected password ("" when none).</summary>
        public static (string user, string pass) GetSteamUsernamePassword()
        {
            string user = AppConfig.SteamUser;
            string stored = KeyValueFile.Get(AppConfig.FilePath, PasswordKey);
            return (user, string.IsNullOrWhiteSpace(user) ? "" : UnprotectPassword(stored));
        }

        /// <summary>Saves the Steam account SteamCMD logs in with; a blank user forgets the password too.</summary>
        public static void SetSteamUsernamePassword(string user, string pass)
        {
            AppConfig.SteamUser = user?.Trim() ?? "";
            bool keep = !string.IsNullOrWhiteSpace(user) && !string.IsNullOrEmpty(pass);
            KeyValueFile.Set(AppConfig.FilePath, PasswordKey, keep ? ProtectPassword(pass) : "");
        }

        private static string ProtectPassword(string pass) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pass), null, DataProtectionScope.CurrentUser));

        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
            catch (Exception) { return ""; }
        }

        /// <summary>Downloads and unpacks SteamCMD into bin/steamcmd when steamcmd.exe is not there yet.</summary>
        public static async Task<bool> EnsureInstalled(Action<string> log = null)
        {
            if (File.Exists(SteamCMDExe)) return true;
            string zipPath = Path.Combine(SteamCMDDir, "steamcmd.zip");
            try
            {
                Directory.CreateDirectory(SteamCMDDir);
                log?.Invoke("[SteamCMD] Downloading SteamCMD from " + DownloadUrl);
                using (var response = await _http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using var file = File.Create(zipPath);
                    await response.Content.CopyToAsync(file);
                }
                ZipFile.ExtractToDirectory(zipPath, SteamCMDDir, true);
                File.Delete(zipPath);
                log?.Invoke("[SteamCMD] SteamCMD installed to " + SteamCMDDir);
                return File.Exists(SteamCMDExe);
            }
            catch (Exception ex)
            {
                log?.Invoke("[SteamCMD] Download failed: " + ex.Message);
                Logger.LogError("SteamCMD download", ex);
                return false;
            }
        }

        /// <summary>Lets SteamCMD update itself (it does so on every start) and streams its output to the log.</summary>
        public static async Task SelfUpdate(Action<string> log)
        {
            log ??= _ => { };
            if (!await EnsureInstalled(log)) return;
            log("[SteamCMD] Checking for SteamCMD updates...");
            try
            {
                using var p = Process.Start(CreateStartInfo(true, "+quit"));
                var stderr = p.StandardError.ReadToEndAsync();
                string line;
                while ((line = await p.StandardOutput.ReadLineAsync()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line)) log(line.Trim());
                }
                await stderr;
                await p.WaitForExitAsync();
                log($"[SteamCMD] SteamCMD is up to date (exit code {p.ExitCode}).");
            }
            catch (Exception ex)
            {
                log("[SteamCMD] Self-update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts <c>+force_install_dir serverfiles +login ... +app_update appId [custom] [validate] +quit</c>; custom goes
        /// after the app id (e.g. "-beta name"). Redirected output must be read by the caller; without redirection SteamCMD
        /// gets its own console window, where a Steam Guard code can be typed. Null (and Error) when it cannot start.
        /// </summary>
        public async Task<Process> AppUpdate(string serverId, string appId, bool validate, bool anonymous, string custom = null, bool redirectOutput = true)
        {
            if (!await EnsureInstalled())
            {
                Error = "SteamCMD could not be downloaded from " + DownloadUrl;
                return null;
            }
            string installDir = ServerPath.GetServersServerFiles(serverId);
            Directory.CreateDirectory(installDir);

            var args = new List<string> { "+force_install_dir", installDir };
            if (!AddLogin(args, anonymous)) return null;
            args.Add("+app_update");
            args.Add(appId);
            if (!string.IsNullOrWhiteSpace(custom)) args.AddRange(custom.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (validate) args.Add("validate");
            args.Add("+quit");
            return StartProcess(CreateStartInfo(redirectOutput, args.ToArray()));
        }

        /// <summary>
        /// Starts <c>+login ... +workshop_download_item appId workshopId +quit</c> (the item lands in
        /// bin/steamcmd/steamapps/workshop/content/appId/workshopId). The caller reads the output and answers Steam Guard on stdin.
        /// </summary>
        public async Task<Process> WorkshopDownload(string serverId, string appId, string workshopId, bool anonymous)
        {
            if (!await EnsureInstalled())
            {
                Error = "SteamCMD could not be downloaded from " + DownloadUrl;
                return null;
            }
            var args = new List<string>();
            if (!AddLogin(args, anonymous)) return null;
            args.AddRange(new[] { "+workshop_download_item", appId, workshopId, "validate", "+quit" });
            var startInfo = CreateStartInfo(true, args.ToArray());
            startInfo.RedirectStandardInput = true;
            return StartProcess(startInfo);
        }

        private bool AddLogin(List<string> args, bool anonymous)
        {
            args.Add("+login");
            if (anonymous)
            {
                args.Add("anonymous");
                return true;
            }
            var (user, pass) = GetSteamUsernamePassword();
            if (string.IsNullOrWhiteSpace(user))
            {
                Error = "No Steam account is saved in the settings; log in anonymously or add an account.";
                return false;
            }
            args.Add(user);
            // Without a saved password SteamCMD asks for it (and the Steam Guard code) itself.
            if (!string.IsNullOrEmpty(pass)) args.Add(pass);
            return true;
        }

        private static ProcessStartInfo CreateStartInfo(bool redirect, params string[] args)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = SteamCMDExe,
                WorkingDirectory = SteamCMDDir,
                UseShellExecute = false,
                CreateNoWindow = redirect,
                RedirectStandardOutput = redirect,
                RedirectStandardError = redirect,
            };
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);
            return startInfo;
        }

        private Process StartProcess(ProcessStartInfo startInfo)
        {
            try
            {
                return Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Error = "Failed to start SteamCMD: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Clears the app's download staging and temp folders a failed app_update leaves in the server's steamapps.
        /// deepCleanAppInfo also drops SteamCMD's cached app info; deepCleanAppEcosystem drops the app manifest (so the
        /// next update checks every file) and SteamCMD's own staging for the app.
        /// </summary>
        public static void CleanServerDownloadCache(string serverId, string appId, bool deepCleanAppInfo, bool deepCleanAppEcosystem)
        {
            if (string.IsNullOrWhiteSpace(appId)) return;
            string steamApps = ServerPath.GetServersServerFiles(serverId, "steamapps");
            var folders = new List<string> { Path.Combine(steamApps, "downloading", appId), Path.Combine(steamApps, "temp", appId) };
            var files = new List<string>();
            if (deepCleanAppInfo)
            {
                files.Add(Path.Combine(SteamCMDDir, "appcache", "appinfo.vdf"));
                files.Add(Path.Combine(SteamCMDDir, "appcache", "packageinfo.vdf"));
            }
            if (deepCleanAppEcosystem)
            {
                files.Add(Path.Combine(steamApps, $"appmanifest_{appId}.acf"));
                folders.Add(Path.Combine(SteamCMDDir, "steamapps", "downloading", appId));
            }

            foreach (var folder in folders)
            {
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
                catch (Exception ex) { Logger.LogError($"SteamCMD cache cleanup of {folder}", ex, serverId); }
            }
            foreach (var file in files)
            {
                try { if (File.Exists(file)) File.Delete(file); }
                catch (Exception ex) { Logger.LogError($"SteamCMD cache cleanup of {file}", ex, serverId); }
            }
        }

        /// <summary>
        /// Moves files an interrupted app_update left in steamapps/downloading/appId into the server's files where none is
        /// there yet, then removes the staging folder.
        /// </summary>
        public static void FinalizeStagedDownloads(string serverId, string appId)
        {
            if (string.IsNullOrWhiteSpace(appId)) return;
            string installDir = ServerPath.GetServersServerFiles(serverId);
            string staging = Path.Combine(installDir, "steamapps", "downloading", appId);
            if (!Directory.Exists(staging)) return;

            bool allMoved = true;
            foreach (var source in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(installDir, Path.GetRelativePath(staging, source));
                try
                {
                    if (File.Exists(target)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Move(source, target);
                }
                catch (Exception ex)
                {
                    allMoved = false;
                    Logger.LogError($"Finalizing staged file {source}", ex, serverId);
                }
            }
            if (allMoved)
            {
                try { Directory.Delete(staging, true); } catch (Exception) { }
            }
        }
    }
}
