/*
 * Downloads Steam Workshop items through SteamCMD, copies them into a server's files folder as
 * "@name" mod folders, and keeps the activated-mods config, key files and a per-folder workshop ID
 * marker in step. InstallMod launches SteamCMD, reads both output streams concurrently through one
 * line handler that sets shared failure flags and answers Steam Guard prompts, and then finds the
 * downloaded content, names and copies the folder, deploys its keys and registers it.
 * GetInstalledMods merges the config with the "@*" folders on disk and writes the result back.
 * UpdateAllMods and RepairModKeys build on that list, re-running InstallMod or DeployModBikeys for
 * each entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EltaVo.Installer;

namespace EltaVo.Functions
{
    public class ModManager
    {
        /// <summary>
        /// Server identifier passed to every ServerPath lookup, so each instance only touches one
        /// server's files and config.
        /// </summary>
        private readonly string _serverId;
        /// <summary>
        /// Holds the value returned by SteamWorkshopService.ResolveWorkshopAppId, not the raw
        /// argument; it is used both in the SteamCMD download call and in the workshop content
        /// paths.
        /// </summary>
        private readonly string _appId;

        public ModManager(string serverId, string appId)
        {
            _serverId = serverId;
            _appId = SteamWorkshopService.ResolveWorkshopAppId(appId);
        }

        /// <summary>
        /// Downloads and installs/updates a Steam Workshop mod into the server root directory and adds it to DayZActivatedMods.cfg.
        /// </summary>
        public async Task<(bool Success, string Message)> InstallMod(string workshopId, Action<string>? logCallback = null, Action<double>? progressCallback = null, string? targetFolderName = null)
        {
            // Replacing null callbacks with no-op lambdas lets the rest of the method call them
            // without null checks.
            logCallback ??= (line) => { };
            progressCallback ??= (pct) => { };
            var steamCmd = new SteamCMD();

            // Check if logged in with credentials first
            var (savedUsername, savedPassword) = SteamCMD.GetSteamUsernamePassword();
            // Both the saved username and password must be non-blank; otherwise the negated flag
            // passed to WorkshopDownload below asks for an anonymous login.
            bool isCredentialsAvailable = !string.IsNullOrWhiteSpace(savedUsername) && !string.IsNullOrWhiteSpace(savedPassword);

            logCallback($"[SteamCMD] Initiating workshop_download_item {_appId} {workshopId}...");
            if (isCredentialsAvailable)
            {
                logCallback($"[SteamCMD] Authenticating with saved Steam account '{savedUsername}'...");
                logCallback($"[SteamCMD] NOTE: If protected by Steam Guard Mobile Authenticator, please approve the login request on your phone.");
            }
            else
            {
                logCallback($"[SteamCMD] Logging in anonymously...");
            }

            // Start SteamCMD to download the workshop item
            using var p = await steamCmd.WorkshopDownload(_serverId, _appId, workshopId, !isCredentialsAvailable);
            // A null process means SteamCMD could not be started, and the error text comes from
            // the SteamCMD instance; a started process is disposed when the method returns because
            // of the using declaration.
            if (p == null)
            {
                return (false, "Failed to launch SteamCMD process: " + steamCmd.Error);
            }

            // These flags are captured by the local functions below, which run on two reader tasks
            // at once, and are read after all tasks finish to pick the failure message.
            bool steamGuardPromptShown = false;
            bool rateLimitHit = false;
            bool missingDecryptionKey = false;
            bool downloadFailed = false;
            string lastErrorLine = string.Empty;
            // Captures the number after "progress:", for example "progress: 42.50 (1024 / 2048)"
            // yields 42.5, which is parsed with the invariant culture so the dot is always the
            // decimal separator.
            var progressRegex = new Regex(@"progress:\s*([0-9]+(?:\.[0-9]+)?)", RegexOptions.IgnoreCase);

            // Each non-blank line is logged, then tested against one if/else chain so only the
            // first matching category applies; the progress check after the chain runs on every
            // line regardless of category.
            void processLine(string line)
            {
                if (string.IsNullOrWhiteSpace(line)) return;
                logCallback(line);

                string upperLine = line.ToUpperInvariant();

                if (upperLine.Contains("RATE LIMIT EXCEEDED"))
                {
                    rateLimitHit = true;
                    // The raw SteamCMD text is replaced by a fixed explanation, which later
                    // becomes the returned message when this flag is set.
                    lastErrorLine = "Steam Rate Limit Exceeded (too many recent login attempts). Wait ~10-15 minutes and try again.";
                }
                else if (upperLine.Contains("MISSING DECRYPTION KEY"))
                {
                    missingDecryptionKey = true;
                    lastErrorLine = "Missing decryption key (Steam requires a logged-in account that owns the game).";
                }
                else if (upperLine.Contains("CONFIRM THE LOGIN IN THE STEAM MOBILE APP") || upperLine.Contains("WAITING FOR CONFIRMATION"))
                {
                    // Only logs a hint; nothing is written to SteamCMD, because this kind of
                    // approval happens on the phone.
                    logCallback(">>> [ACTION REQUIRED] Please open the Steam Mobile App on your phone and approve the sign-in! <<<");
                }
                else if (upperLine.Contains("STEAM GUARD CODE") || upperLine.Contains("TWO-FACTOR CODE MISMATCH") || upperLine.Contains("ACCOUNT LOGON DENIED"))
                {
                    // The flag limits the code dialog to one showing per install, even when
                    // SteamCMD repeats the prompt or reports a mismatch or denied logon
                    // afterwards.
                    if (!steamGuardPromptShown)
                    {
                        steamGuardPromptShown = true;
                        logCallback("[Steam Guard] Prompting for 5-character security code...");
                        try
                        {
                            // Invoke runs the dialog on the UI thread and blocks the calling
                            // reader task until it closes, so output from that stream piles up
                            // meanwhile; without a current Application nothing is shown and no
                            // code is sent.
                            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                            {
                                var guardWindow = new EltaVo.Views.SteamGuardWindow();
                                if (guardWindow.ShowDialog() == true && !string.IsNullOrWhiteSpace(guardWindow.SteamGuardCode))
                                {
                                    try
                                    {
                                        // The code is sent as one line on SteamCMD's standard
                                        // input, answering the prompt it is waiting on; write
                                        // errors are swallowed and the process is left to fail on
                                        // its own.
                                        p.StandardInput.WriteLine(guardWindow.SteamGuardCode);
                                        logCallback("[Steam Guard] Code submitted to SteamCMD.");
                                    }
                                    catch { }
                                }
                            });
                        }
                        catch { }
                    }
                }
                else if (upperLine.Contains("ERROR! DOWNLOAD ITEM") || upperLine.Contains("FAILED ("))
                {
                    // Either pattern marks the download as failed, and the full line becomes the
                    // default error message unless rate limiting or a missing key overrides it
                    // later.
                    downloadFailed = true;
                    lastErrorLine = line;
                }

                var match = progressRegex.Match(line);
                if (match.Success && double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pct))
                {
                    progressCallback(pct);
                }
            }

            // Reads stdout character by character rather than by line because SteamCMD prints
            // input prompts without a trailing newline, and ReadLineAsync would wait forever on
            // them.
            async Task readStdout()
            {
                try
                {
                    if (p.StartInfo.RedirectStandardOutput && p.StandardOutput != null)
                    {
                        using var reader = p.StandardOutput;
                        var lineBuffer = new System.Text.StringBuilder();
                        var charBuffer = new char[256];
                        int charsRead;

                        while ((charsRead = await reader.ReadAsync(charBuffer, 0, charBuffer.Length)) > 0)
                        {
                            for (int i = 0; i < charsRead; i++)
                            {
                                char c = charBuffer[i];
                                // Both CR and LF end a line; the empty-buffer check means a CRLF
                                // pair yields one line and progress text redrawn with bare CR is
                                // still seen as separate lines.
                                if (c == '\r' || c == '\n')
                                {
                                    if (lineBuffer.Length > 0)
                                    {
                                        string finalLine = lineBuffer.ToString().Trim();
                                        lineBuffer.Clear();
                                        processLine(finalLine);
                                    }
                                }
                                else
                                {
                                    lineBuffer.Append(c);
                                    // Check for prompt terminators immediately in real-time buffer
                                    string currentStr = lineBuffer.ToString();
                                    // A buffer such as "Steam Guard code:" is flushed the moment
                                    // its last character arrives, so processLine can open the
                                    // dialog while SteamCMD waits; this line is passed untrimmed.
                                    if (currentStr.EndsWith("code:", StringComparison.OrdinalIgnoreCase) ||
                                        currentStr.EndsWith("Password:", StringComparison.OrdinalIgnoreCase))
                                    {
                                        lineBuffer.Clear();
                                        processLine(currentStr);
                                    }
                                }
                            }
                        }
                        // Text left without a final newline when the stream ends is still handled
                        // once.
                        if (lineBuffer.Length > 0)
                        {
                            processLine(lineBuffer.ToString().Trim());
                        }
                    }
                }
                catch { }
            }

            // Stderr is read with ReadLineAsync because prompts are only watched for on stdout;
            // lines are trimmed but blank ones are dropped in processLine.
            async Task readStderr()
            {
                try
                {
                    if (p.StartInfo.RedirectStandardError && p.StandardError != null)
                    {
                        using var reader = p.StandardError;
                        string? line;
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            processLine(line.Trim());
                        }
                    }
                }
                catch { }
            }

            // Waits until both streams are drained and the process has exited, so ExitCode and the
            // flags set by the readers are final before they are checked.
            await Task.WhenAll(Task.Run(readStdout), Task.Run(readStderr), Task.Run(() => p.WaitForExit()));

            // Check for steamcmd failure in logs
            if (downloadFailed || p.ExitCode != 0)
            {
                // On failure, scans SteamCMD's workshop log for extra detail; a "Missing
                // decryption key" entry there sets the same flag as the console output does.
                string steamCmdDir = ServerPath.GetBin("steamcmd");
                string workshopLog = Path.Combine(steamCmdDir, "logs", "workshop_log.txt");
                if (File.Exists(workshopLog))
                {
                    try
                    {
                        // Only the last eight lines are inspected, and only those naming this
                        // item, a missing key or access denied are logged.
                        var tail = File.ReadLines(workshopLog).TakeLast(8).ToList();
                        foreach (var logLine in tail)
                        {
                            if (logLine.Contains(workshopId) || logLine.Contains("Missing decryption key") || logLine.Contains("Access Denied"))
                            {
                                logCallback($"[WorkshopLog] {logLine}");
                                if (logLine.Contains("Missing decryption key"))
                                {
                                    missingDecryptionKey = true;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // Verify directory exists
            string steamCmdDirPath = ServerPath.GetBin("steamcmd");
            // Looks first in the steamcmd folder's content tree, then falls back to the same
            // relative path under the server files folder.
            string workshopPath = Path.Combine(steamCmdDirPath, "steamapps", "workshop", "content", _appId, workshopId);
            if (!Directory.Exists(workshopPath))
            {
                workshopPath = Path.Combine(ServerPath.GetServersServerFiles(_serverId), "steamapps", "workshop", "content", _appId, workshopId);
            }

            // A reported download failure or a non-zero exit fails the install even when an older
            // or partial content folder is present, so the working mod folder is left as it is.
            if (downloadFailed || p.ExitCode != 0 || !Directory.Exists(workshopPath))
            {
                // Message precedence: rate limiting first, then a missing decryption key, then the
                // last recorded error line, then a generic text with the exit code.
                string finalError = !string.IsNullOrWhiteSpace(lastErrorLine) ? lastErrorLine : $"SteamCMD exited with code {p.ExitCode} and mod folder was not created.";
                if (rateLimitHit)
                    finalError = "Steam Rate Limit Exceeded: Too many login attempts in a short time. Please wait ~10-15 minutes before trying again.";
                else if (missingDecryptionKey)
                    finalError = "Missing Decryption Key: DayZ Workshop mods require a valid logged-in Steam account that owns DayZ.";

                logCallback($"[ERROR] {finalError}");
                return (false, finalError);
            }

            // Download is treated as 85% of the work; the remaining steps only copy and register.
            progressCallback(85);

            // Read meta.cpp to get mod name (unless target folder name is explicitly provided)
            string modFolderName = !string.IsNullOrWhiteSpace(targetFolderName) ? targetFolderName : $"@{workshopId}";
            string metaCpp = Path.Combine(workshopPath, "meta.cpp");
            // An explicit target folder, as UpdateAllMods passes, keeps the existing folder name
            // and skips meta.cpp; otherwise the first usable name line wins and "@" plus the
            // workshop ID is the fallback.
            if (string.IsNullOrWhiteSpace(targetFolderName) && File.Exists(metaCpp))
            {
                try
                {
                    foreach (var line in File.ReadAllLines(metaCpp))
                    {
                        if (line.Contains("name = \""))
                        {
                            // For the line name = "My Mod-Pack"; the split gives "My Mod-Pack" at
                            // index 1, which SanitizeFolderName turns into "My_Mod_Pack", so the
                            // folder becomes "@My_Mod_Pack".
                            var parts = line.Split('"');
                            if (parts.Length >= 2)
                            {
                                var rawName = parts[1].Trim();
                                var cleaned = SanitizeFolderName(rawName);
                                if (!string.IsNullOrWhiteSpace(cleaned))
                                {
                                    modFolderName = $"@{cleaned}";
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Any name with "..", a slash or a backslash, or one that Path.GetFileName would
            // shorten, falls back to the ID form so the destination stays a direct child of the
            // server root.
            if (modFolderName.Contains("..") || modFolderName.Contains("/") || modFolderName.Contains("\\") || Path.GetFileName(modFolderName) != modFolderName)
            {
                modFolderName = $"@{workshopId}";
            }

            string serverRoot = ServerPath.GetServersServerFiles(_serverId);
            string destinationPath = Path.Combine(serverRoot, modFolderName);

            logCallback($"[Deploy] Copying files into {modFolderName}...");

            // The old folder is removed first so files dropped from the new version do not linger;
            // a failed delete is ignored and the copy then overwrites into the existing folder.
            if (Directory.Exists(destinationPath))
            {
                try { Directory.Delete(destinationPath, true); } catch { }
            }

            // The copy runs on a pool thread; exceptions from it are not caught here, so they
            // propagate out of InstallMod instead of returning a failure tuple.
            await Task.Run(() => CopyDirectory(workshopPath, destinationPath));

            // Save WorkshopId file
            try
            {
                // This marker is what GetInstalledMods reads back, which lets later updates find
                // the workshop ID even when the folder was named from meta.cpp.
                File.WriteAllText(Path.Combine(destinationPath, ".workshop_id"), workshopId);
            }
            catch { }

            // Deploy bikeys
            int keysCopied = DeployModBikeys(destinationPath, serverRoot);
            // Keys are taken from the copied folder, not the download cache, and the count covers
            // every file copied, including ones that already existed in the keys folder.
            if (keysCopied > 0)
            {
                logCallback($"[Keys] Synchronized {keysCopied} .bikey signature(s) to server keys directory.");
            }

            // Update active mods config
            UpdateActivatedMods(modFolderName);
            logCallback($"[Active] Registered '{modFolderName}' to server activation config.");

            // The final 100 is reported only on success; the failure returns above leave the last
            // reported percentage as it was.
            progressCallback(100);
            return (true, $"Mod '{modFolderName}' ({workshopId}) installed and activated.");
        }

        /// <summary>
        /// Scans all active mods, checks for Steam Workshop source IDs, and re-downloads updates.
        /// </summary>
        public async Task<int> UpdateAllMods(Action<string>? logCallback = null)
        {
            // Mods are updated one after another because each InstallMod runs its own SteamCMD
            // process and may show a dialog.
            logCallback ??= (line) => { };
            // GetInstalledMods also rewrites the config and writes ID markers, so calling it here
            // can change files before any download starts.
            var installed = GetInstalledMods();
            if (installed.Count == 0)
            {
                logCallback("No active mods found to update.");
                return 0;
            }

            int successCount = 0;
            foreach (var mod in installed)
            {
                // A mod with no ID from the marker, meta.cpp or a numeric folder name cannot be
                // downloaded and is skipped without counting as a failure.
                if (string.IsNullOrWhiteSpace(mod.WorkshopId))
                {
                    logCallback($"Skipping {mod.FolderName}: Workshop ID could not be determined.");
                    continue;
                }

                logCallback($"Checking updates for {mod.FolderName} (ID: {mod.WorkshopId})...");
                (bool success, string message) = await InstallMod(mod.WorkshopId, logCallback, targetFolderName: mod.FolderName);
                if (success)
                {
                    successCount++;
                }
                else
                {
                    logCallback($"Update failed for {mod.FolderName}: {message}");
                }
            }

            // Counts successful installs only; skipped and failed mods both leave it unchanged.
            return successCount;
        }

        /// <summary>
        /// Scans active mods and checks if their bikeys are properly deployed to the root keys folder.
        /// </summary>
        public int RepairModKeys(Action<string>? logCallback = null)
        {
            logCallback ??= (line) => { };
            // Entries listed in the config whose folder is absent are skipped silently.
            string serverRoot = ServerPath.GetServersServerFiles(_serverId);
            var installed = GetInstalledMods();
            int fixedCount = 0;

            foreach (var mod in installed)
            {
                string modPath = Path.Combine(serverRoot, mod.FolderName);
                if (Directory.Exists(modPath))
                {
                    int count = DeployModBikeys(modPath, serverRoot);
                    // DeployModBikeys overwrites existing keys, so the total counts every key
                    // copied, not only keys that were missing.
                    fixedCount += count;
                    if (count > 0)
                    {
                        logCallback($"Repaired {count} keys for {mod.FolderName}.");
                    }
                }
            }

            return fixedCount;
        }

        /// <summary>
        /// Clears SteamCMD workshop downloads cache for this server.
        /// </summary>
        public void ClearWorkshopCache(Action<string>? logCallback = null)
        {
            logCallback ??= (line) => { };
            string steamCmdDir = ServerPath.GetBin("steamcmd");
            // The path is built from the steamcmd folder and the app ID alone, so the whole
            // content folder for that app ID is deleted, not a folder specific to this server.
            string workshopContent = Path.Combine(steamCmdDir, "steamapps", "workshop", "content", _appId);
            if (Directory.Exists(workshopContent))
            {
                try
                {
                    Directory.Delete(workshopContent, true);
                    logCallback($"Cleared SteamCMD workshop cache for AppId {_appId}.");
                }
                catch (Exception ex)
                {
                    logCallback($"Failed to clear SteamCMD workshop cache: {ex.Message}");
                }
            }
            else
            {
                logCallback("Workshop cache is already empty.");
            }
        }

        /// <summary>
        /// Reads DayZActivatedMods.cfg and returns a list of installed mods.
        /// </summary>
        public List<InstalledModItem> GetInstalledMods()
        {
            var mods = new List<InstalledModItem>();
            // The result is the union of names listed in the config and "@*" folders in the server
            // root, compared case-insensitively so "@Foo" and "@foo" count once.
            string configPath = ServerPath.GetServersConfigs(_serverId, "DayZActivatedMods.cfg");
            string serverRoot = ServerPath.GetServersServerFiles(_serverId);

            var activeModNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (File.Exists(configPath))
            {
                var lines = File.ReadAllLines(configPath);
                foreach (var line in lines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Lines are trimmed before insertion, which matches how RemoveMod and
                        // UpdateActivatedMods compare entries.
                        activeModNames.Add(line.Trim());
                    }
                }
            }

            if (Directory.Exists(serverRoot))
            {
                try
                {
                    var dirs = Directory.GetDirectories(serverRoot, "@*", SearchOption.TopDirectoryOnly);
                    foreach (var dir in dirs)
                    {
                        var folderName = Path.GetFileName(dir);
                        if (!string.IsNullOrWhiteSpace(folderName))
                        {
                            activeModNames.Add(folderName);
                        }
                    }
                }
                catch { }
            }

            // Write back detected mods to config if necessary
            try
            {
                // The merged set is written back sorted, so any "@*" folder found on disk becomes
                // an active mod in the config; an empty set leaves the config untouched.
                if (activeModNames.Count > 0)
                {
                    string? configDir = Path.GetDirectoryName(configPath);
                    if (!Directory.Exists(configDir))
                        Directory.CreateDirectory(configDir!);
                    File.WriteAllLines(configPath, activeModNames.OrderBy(n => n));
                }
            }
            catch { }

            // Entries from the config with no folder on disk still produce an item, with an empty
            // ID unless the name is numeric and no keys.
            foreach (var folderName in activeModNames)
            {
                string modPath = Path.Combine(serverRoot, folderName);
                string workshopId = string.Empty;
                string title = string.Empty;

                var storedIdFile = Path.Combine(modPath, ".workshop_id");
                if (File.Exists(storedIdFile))
                {
                    try
                    {
                        // The stored marker wins: the publishedid lookup below only runs while the
                        // ID is still blank.
                        workshopId = File.ReadAllText(storedIdFile).Trim();
                    }
                    catch { }
                }

                var metaCpp = Path.Combine(modPath, "meta.cpp");
                if (File.Exists(metaCpp))
                {
                    try
                    {
                        var lines = File.ReadAllLines(metaCpp);
                        foreach (var line in lines)
                        {
                            if (string.IsNullOrWhiteSpace(workshopId) && line.Contains("publishedid", StringComparison.OrdinalIgnoreCase))
                            {
                                // For publishedid = 1234567; this captures "1234567"; a value of
                                // "0" is ignored so the folder-name fallback can still apply.
                                var m = Regex.Match(line, @"publishedid\s*=\s*""?(\d+)""?", RegexOptions.IgnoreCase);
                                if (m.Success && m.Groups[1].Value != "0")
                                {
                                    workshopId = m.Groups[1].Value;
                                }
                            }
                            if (string.IsNullOrWhiteSpace(title) && line.Contains("name", StringComparison.OrdinalIgnoreCase))
                            {
                                // The first line with a quoted name value sets the title; later
                                // name lines are ignored because the title is no longer blank.
                                var m = Regex.Match(line, @"name\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
                                if (m.Success)
                                {
                                    title = m.Groups[1].Value.Trim();
                                }
                            }
                        }
                    }
                    catch { }
                }

                // mod.cpp is only consulted when meta.cpp gave no title.
                if (string.IsNullOrWhiteSpace(title))
                {
                    var modCpp = Path.Combine(modPath, "mod.cpp");
                    if (File.Exists(modCpp))
                    {
                        try
                        {
                            var lines = File.ReadAllLines(modCpp);
                            foreach (var line in lines)
                            {
                                var m = Regex.Match(line, @"name\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
                                if (m.Success)
                                {
                                    title = m.Groups[1].Value.Trim();
                                    break;
                                }
                            }
                        }
                        catch { }
                    }
                }

                // A folder such as "@1234567" yields the ID "1234567"; names whose remainder is
                // not a whole number are left without an ID.
                if (string.IsNullOrWhiteSpace(workshopId) && folderName.StartsWith("@") && long.TryParse(folderName[1..], out _))
                {
                    workshopId = folderName[1..];
                }

                // The discovered ID is saved as a marker only when the folder exists and has none
                // yet, so an existing marker is never replaced here.
                if (!string.IsNullOrWhiteSpace(workshopId) && Directory.Exists(modPath) && !File.Exists(storedIdFile))
                {
                    try { File.WriteAllText(storedIdFile, workshopId); } catch { }
                }

                bool hasKeys = false;
                if (Directory.Exists(modPath))
                {
                    try
                    {
                        // Keys anywhere in the folder tree set HasKeys; each one is copied only if
                        // the server keys folder already exists and lacks a file of that name, so
                        // existing keys are never overwritten here.
                        var keys = Directory.GetFiles(modPath, "*.bikey", SearchOption.AllDirectories);
                        if (keys.Length > 0)
                        {
                            hasKeys = true;
                            string serverKeysDir = Path.Combine(serverRoot, "keys");
                            if (Directory.Exists(serverKeysDir))
                            {
                                foreach (var k in keys)
                                {
                                    string destKey = Path.Combine(serverKeysDir, Path.GetFileName(k));
                                    if (!File.Exists(destKey))
                                    {
                                        try { File.Copy(k, destKey, true); } catch { }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // The title falls back to the folder name without its leading "@" characters.
                mods.Add(new InstalledModItem
                {
                    FolderName = folderName,
                    WorkshopId = workshopId,
                    Title = !string.IsNullOrWhiteSpace(title) ? title : folderName.TrimStart('@'),
                    HasKeys = hasKeys
                });
            }

            return mods;
        }

        /// <summary>
        /// Removes a mod from DayZActivatedMods.cfg and deletes files.
        /// </summary>
        public bool RemoveMod(string folderName)
        {
            string configPath = ServerPath.GetServersConfigs(_serverId, "DayZActivatedMods.cfg");
            if (File.Exists(configPath))
            {
                // Config lines are compared trimmed and case-insensitively, and every matching
                // line is removed; the config is rewritten before the folder is deleted.
                var lines = File.ReadAllLines(configPath).Where(l => !l.Trim().Equals(folderName, StringComparison.OrdinalIgnoreCase)).ToList();
                File.WriteAllLines(configPath, lines);
            }

            string serverRoot = ServerPath.GetServersServerFiles(_serverId);
            string modPath = Path.Combine(serverRoot, folderName);
            // Returns false only when deleting an existing folder throws; a missing folder counts
            // as success.
            if (Directory.Exists(modPath))
            {
                try
                {
                    Directory.Delete(modPath, true);
                    return true;
                }
                catch { return false; }
            }
            return true;
        }

        /// <summary>
        /// Copies a mod's .bikey files into the server's keys folder, creating it if needed, and
        /// returns the number of files copied successfully.
        /// </summary>
        private int DeployModBikeys(string modDirectory, string serverRoot)
        {
            int count = 0;
            string serverKeysDir = Path.Combine(serverRoot, "keys");
            Directory.CreateDirectory(serverKeysDir);

            var searchKeys = new List<string>();
            string modKeysDir = Path.Combine(modDirectory, "keys");
            // A "keys" subfolder takes priority; only when it is absent is the whole mod tree
            // searched, so stray keys elsewhere are ignored when it exists.
            if (Directory.Exists(modKeysDir))
            {
                searchKeys.AddRange(Directory.GetFiles(modKeysDir, "*.bikey", SearchOption.AllDirectories));
            }
            else
            {
                // Recursive search for any bikeys in mod directory
                searchKeys.AddRange(Directory.GetFiles(modDirectory, "*.bikey", SearchOption.AllDirectories));
            }

            foreach (var key in searchKeys)
            {
                try
                {
                    string keyName = Path.GetFileName(key);
                    string destination = Path.Combine(serverKeysDir, keyName);
                    // Keys are flattened by file name and overwrite existing ones, so two keys
                    // with the same name in different subfolders leave only the last copied.
                    File.Copy(key, destination, true);
                    count++;
                }
                catch { }
            }
            return count;
        }

        private void UpdateActivatedMods(string modName)
        {
            string configPath = ServerPath.GetServersConfigs(_serverId, "DayZActivatedMods.cfg");
            var existing = File.Exists(configPath) ? File.ReadAllLines(configPath) : Array.Empty<string>();
            // The name is appended only if no trimmed line already matches it case-insensitively,
            // which keeps repeated installs from duplicating entries; AppendAllText creates the
            // file when it is absent.
            if (!existing.Any(l => l.Trim().Equals(modName, StringComparison.OrdinalIgnoreCase)))
            {
                File.AppendAllText(configPath, modName + Environment.NewLine);
            }
        }

        /// <summary>The quoted -mod= launch argument listing the mods DayZActivatedMods.cfg holds, separated by ';'; empty when it lists none.</summary>
        public static string GetModArgument(string serverId)
        {
            string configPath = ServerPath.GetServersConfigs(serverId, "DayZActivatedMods.cfg");
            var mods = File.Exists(configPath) ? File.ReadAllLines(configPath).Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : new List<string>();
            // With config lines "@A", blank and " @B ", the result is "-mod=@A;@B" wrapped in
            // double quotes, so names with spaces stay one argument.
            return mods.Count == 0 ? string.Empty : $"\"-mod={string.Join(";", mods)}\"";
        }

        /// <summary>
        /// Drops invalid file name characters plus double quotes, single quotes and semicolons,
        /// then maps spaces and hyphens to underscores; "Cool Mod-X;" becomes "Cool_Mod_X".
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Semicolons are removed because GetModArgument joins folder names with ';', and a
            // semicolon inside a name would split it into two mods.
            var cleaned = new string(name.Where(c => !invalid.Contains(c) && c != '"' && c != '\'' && c != ';').ToArray());
            return cleaned.Replace(" ", "_").Replace("-", "_");
        }

        /// <summary>
        /// Recursively copies files and subfolders, overwriting existing files; a missing source
        /// does nothing and leaves no destination folder.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir)
        {
            var dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists) return;

            Directory.CreateDirectory(destinationDir);

            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath, true);
            }

            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestinationDir);
            }
        }
    }

    /// <summary>
    /// Tracks properties and load status for each plugin
    /// </summary>
    public class PluginMetadata
    {
        public bool IsLoaded { get; set; }
        /// <summary>
        /// String properties default to empty rather than null, so readers can use them without
        /// null checks; only Plugin and Type are nullable.
        /// </summary>
        public string GameImage { get; set; } = string.Empty;
        public string AuthorImage { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public Plugins.Plugin? Plugin { get; set; }
        public Type? Type { get; set; }
    }
}
