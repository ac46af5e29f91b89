/*
 * Turns server folders already on disk into managed server slots. ImportAsync validates a
 * user-picked executable and sends DayZ executables to a DayZ-specific import that reads
 * serverDZ.cfg and omega.cfg. ImportBravaniaServerAsync imports folders that ScanBravaniaServers,
 * ParseBravaniaServer or DetectStandaloneServer found. Each import takes a new ServerConfig slot.
 * The DayZ and folder imports link the source files into the slot's serverfiles directory with an
 * NTFS junction and fall back to a recursive copy. A successful import reloads the server list on
 * the UI dispatcher, and FindLaunchers and FindInstalledSteamServers supply candidate executables.
 */
namespace EltaVo.Daemon;

using EltaVo.Functions;
using EltaVo.GameServer;

using System.Text.Json;

/// <summary>Imports existing server installations as managed servers.</summary>
public static class ServerImporter
{
    /// <summary>
    /// Returns null for blank input. Otherwise it strips whitespace and surrounding quotes, then
    /// takes the first match in this order: a rooted file that exists, then the file under the
    /// working directory, else the name made absolute against the process's current directory
    /// without checking it exists. Example: "\"start.bat\"" with working directory "D:\srv" becomes
    /// start.bat, and D:\srv\start.bat is returned if that file exists.
    /// </summary>
    public static string ResolveExecutablePath(string executable, string workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(executable))
        {
            return null;
        }

        string trimmedExecutable = executable.Trim().Trim('"');

        if (Path.IsPathRooted(trimmedExecutable) && File.Exists(trimmedExecutable))
        {
            return Path.GetFullPath(trimmedExecutable);
        }

        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            string combinedPath = Path.Combine(workingDirectory.Trim().Trim('"'), trimmedExecutable);

            if (File.Exists(combinedPath))
            {
                return Path.GetFullPath(combinedPath);
            }
        }

        // GetFullPath throws on malformed paths. The trimmed text is then returned unchanged, so
        // Validate's File.Exists check rejects it.
        try
        {
            return Path.GetFullPath(trimmedExecutable);
        }
        catch
        {
            return trimmedExecutable;
        }
    }

    /// <summary>
    /// Validate runs first and only returns a message, so the executable is resolved again here
    /// with the same rules.
    /// </summary>
    public static async Task<ImportResult> ImportAsync(ImportRequest req)
    {
        string error = Validate(req);
        
        if (error != null)
        {
            return new ImportResult(false, null, error);
        }

        string resolvedExe = ResolveExecutablePath(req.Executable, req.WorkingDirectory);
        // With no working directory given, the executable's own folder is used. A given one is
        // unquoted, made absolute and stripped of a trailing separator, so the DayZ import can
        // compare it with slot paths.
        string workDir = string.IsNullOrWhiteSpace(req.WorkingDirectory) ? Path.GetDirectoryName(resolvedExe) : Path.TrimEndingDirectorySeparator(Path.GetFullPath(req.WorkingDirectory.Trim().Trim('"')));

        // The code treats an empty ServerID on a new ServerConfig as the slot limit having been
        // reached.
        ServerConfig config = new ServerConfig();
        if (string.IsNullOrEmpty(config.ServerID))
        {
            return new ImportResult(false, null, $"Server limit reached ({ServerConfig.MAX_SERVER}).");
        }

        // DayZ servers get their own import
        string exeLower = Path.GetFileName(resolvedExe).ToLowerInvariant();
        if (exeLower == "dayzserver_x64.exe" || exeLower == "dayzserver.exe" || exeLower == "dzsalmodserver.exe")
        {
            return await ImportDetectedDayZServer(config, resolvedExe, workDir, req);
        }

        config.ServerGame = "Custom Server (Existing Directory)";
        
        config.ServerName = string.IsNullOrWhiteSpace(req.Name) ? Path.GetFileName(workDir) : req.Name.Trim();
        config.ServerIP = config.GetIPAddress();
        // A missing game port is stored as "0", and a missing query port copies the game port.
        config.ServerPort = string.IsNullOrWhiteSpace(req.Port) ? "0" : req.Port.Trim();
        config.ServerQueryPort = string.IsNullOrWhiteSpace(req.QueryPort) ? config.ServerPort : req.QueryPort.Trim();
        config.ServerMap = string.Empty;
        config.ServerMaxPlayer = "0";
        config.ServerGSLT = string.Empty;
        config.ServerParam = req.Arguments?.Trim() ?? string.Empty;
        config.DiscordMessage = string.Empty;
        config.DiscordWebhook = string.Empty;
        // Cron syntax for every day at 06:00.
        config.CrontabFormat = "0 6 * * *";
        config.CPUPriority = "2";
        // One '1' character per logical processor, for example "11111111" on an 8-processor
        // machine.
        config.CPUAffinity = new string('1', Environment.ProcessorCount);
        config.AutoScroll = true;
        config.EmbedConsole = true;

        try
        {
            // The slot config is written first, then CustomSettings is saved under the same
            // ServerID. An exception from either is logged and returned as a failed result.
            config.CreateEltaVoConfig();
            CustomSettings custom = new CustomSettings
            {
                Executable = resolvedExe,
                WorkingDirectory = workDir,
                StopCommand = req.StopCommand?.Trim() ?? string.Empty,
                StopTimeoutSeconds = req.StopTimeoutSeconds > 0 ? req.StopTimeoutSeconds : 30,
                GameLabel = req.GameLabel?.Trim() ?? string.Empty,
            };
            
            custom.Save(config.ServerID);
        }
        catch (Exception ex)
        {
            Logger.LogError("Import failed while writing config", ex, config.ServerID);
            return new ImportResult(false, null, $"Could not write server config: {ex.Message}");
        }

        Logger.Log(config.ServerID, $"Imported existing server '{config.ServerName}' -> {resolvedExe}");
        
        // The list is reloaded only after both files were written.
        await ReloadServersOnUiThread();
        
        return new ImportResult(true, config.ServerID);
    }

    /// <summary>
    /// Starts from fixed defaults: map dayzOffline.chernarusplus, port 2302 and query port 27016.
    /// Values found in serverDZ.cfg and omega.cfg replace them, and non-blank request values
    /// override everything. Each file is looked for in workDir first, then in workDir\serverfiles.
    /// </summary>
    private static async Task<ImportResult> ImportDetectedDayZServer(ServerConfig config, string exe, string workDir, ImportRequest req)
    {
        config.ServerGame = "DayZ Server";
        
        string hostname = null;
        string map = "dayzOffline.chernarusplus";
        string gamePortStr = "2302";
        string queryPortStr = "27016";
        
        string cfgPath = File.Exists(Path.Combine(workDir, "serverDZ.cfg")) ? Path.Combine(workDir, "serverDZ.cfg") : Path.Combine(workDir, "serverfiles", "serverDZ.cfg");
        if (File.Exists(cfgPath))
        {
            try
            {
                // A line starting with "hostname" sets the name. Any other line containing
                // "template" anywhere sets the map, and later matches overwrite earlier ones. The
                // text after the first '=' is trimmed of spaces, quotes and semicolons, so
                // hostname = "My Server"; gives My Server.
                foreach (string rawLine in File.ReadAllLines(cfgPath))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("hostname", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] parts = line.Split(new[] { '=' }, 2);
                        if (parts.Length == 2) hostname = parts[1].Trim().Trim(';', '"', ' ');
                    }
                    else if (line.Contains("template", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] parts = line.Split(new[] { '=' }, 2);
                        if (parts.Length == 2) map = parts[1].Trim().Trim(';', '"', ' ');
                    }
                }
            }
            catch { }
        }
        
        string omegaCfgPath = File.Exists(Path.Combine(workDir, "omega.cfg")) ? Path.Combine(workDir, "omega.cfg") : Path.Combine(workDir, "serverfiles", "omega.cfg");
        if (File.Exists(omegaCfgPath))
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(omegaCfgPath)))
                {
                    if (doc.RootElement.TryGetProperty("server", out JsonElement serverObj) && serverObj.TryGetProperty("gameport", out JsonElement gp))
                    {
                        // The query port is the game port plus 24714, so a gameport of 2402 gives
                        // query port 27116, and the default 2302 gives 27016. A missing or
                        // non-integer property leaves both defaults unchanged.
                        int gamePort = gp.GetInt32();
                        gamePortStr = gamePort.ToString();
                        queryPortStr = (gamePort + 24714).ToString();
                    }
                }
            }
            catch { }
        }

        config.ServerName = !string.IsNullOrWhiteSpace(req.Name) ? req.Name.Trim() : (!string.IsNullOrWhiteSpace(hostname) ? hostname : Path.GetFileName(workDir));
        config.ServerIP = config.GetIPAddress();
        // Here a request port of "0" counts as unset, which differs from the custom import, where
        // "0" is stored as given.
        config.ServerPort = !string.IsNullOrWhiteSpace(req.Port) && req.Port != "0" ? req.Port.Trim() : gamePortStr;
        config.ServerQueryPort = !string.IsNullOrWhiteSpace(req.QueryPort) && req.QueryPort != "0" ? req.QueryPort.Trim() : queryPortStr;
        config.ServerMap = map;
        config.ServerMaxPlayer = "60";
        config.ServerParam = !string.IsNullOrWhiteSpace(req.Arguments) ? req.Arguments.Trim() : "-config=serverDZ.cfg -adminlog -freezecheck -dologs -profiles=profiles";
        config.AutoScroll = true;
        config.EmbedConsole = false;

        try
        {
            string serversDir = ServerPath.GetServers(config.ServerID, string.Empty, string.Empty);
            string serverFilesDir = ServerPath.GetServersServerFiles(config.ServerID);
            Directory.CreateDirectory(serversDir);
            Directory.CreateDirectory(ServerPath.GetServersConfigs(config.ServerID));

            // When the source already is this slot's folder or its serverfiles folder, nothing is
            // linked or copied, so a junction is never pointed at itself.
            if (!string.Equals(workDir, serversDir, StringComparison.OrdinalIgnoreCase) && !string.Equals(workDir, serverFilesDir, StringComparison.OrdinalIgnoreCase))
            {
                // A serverfiles subfolder in the source is linked instead of the whole folder,
                // matching the slot's own serverfiles layout.
                string targetFiles = Directory.Exists(Path.Combine(workDir, "serverfiles")) ? Path.Combine(workDir, "serverfiles") : workDir;
                // As in the other import, a failed junction falls back to a full copy.
                if (!CreateJunction(serverFilesDir, targetFiles))
                {
                    await Task.Run(() => CopyDirectory(targetFiles, serverFilesDir));
                }
            }

            // The config is written only after the files are in place, and no CustomSettings is
            // saved for DayZ.
            config.CreateEltaVoConfig();
            Logger.Log(config.ServerID, $"Imported DayZ server '{config.ServerName}' on port {config.ServerPort}");
            await ReloadServersOnUiThread();
            return new ImportResult(true, config.ServerID);
        }
        catch (Exception ex)
        {
            Logger.LogError("Import DayZ failed", ex, config.ServerID);
            return new ImportResult(false, null, $"Import failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first problem as a user-facing message, or null when the request is usable. The
    /// checks run in order: an executable is given, it resolves to an existing file, its
    /// lower-cased extension is in LaunchableExtensions, any working directory exists, and each
    /// non-blank port parses to 1–65535. Blank ports pass, so "70000" fails while an empty query
    /// port is accepted.
    /// </summary>
    public static string Validate(ImportRequest req)
    {
        if (req == null || string.IsNullOrWhiteSpace(req.Executable))
        {
            return "Pick the server executable (or start script).";
        }

        string resolvedExe = ResolveExecutablePath(req.Executable, req.WorkingDirectory);

        if (string.IsNullOrWhiteSpace(resolvedExe) || !File.Exists(resolvedExe))
        {
            return $"File not found: {req.Executable}";
        }

        string extension = Path.GetExtension(resolvedExe).ToLowerInvariant();
        
        if (!CustomSettings.LaunchableExtensions.Contains(extension))
        {
            return $"Unsupported launcher type '{extension}'. Use: {string.Join(", ", CustomSettings.LaunchableExtensions)}";
        }

        if (!string.IsNullOrWhiteSpace(req.WorkingDirectory) && !Directory.Exists(req.WorkingDirectory.Trim().Trim('"')))
        {
            return $"Working directory not found: {req.WorkingDirectory}";
        }

        foreach (string port in new[] { req.Port, req.QueryPort })
        {
            if (!string.IsNullOrWhiteSpace(port) && (!int.TryParse(port, out int portNumber) || portNumber < 1 || portNumber > 65535))
            {
                return $"Port '{port}' must be a number between 1 and 65535.";
            }
        }

        return null;
    }

    /// <summary>Executable/script guesses inside a directory, best match first.</summary>
    public static List<string> FindLaunchers(string directory)
    {
        // Only files directly in the folder are considered, and a missing folder gives an empty
        // list.
        if (!Directory.Exists(directory))
        {
            return new List<string>();
        }

        // Files are sorted by descending Score, and equal scores are sorted by path, ignoring
        // case.
        return Directory.EnumerateFiles(directory)
            .Where(f => CustomSettings.LaunchableExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderByDescending(Score)
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Example: StartServer.bat scores 3 for "server" plus 2 for "start", giving 5.
        // unins000.exe scores -5, so it sorts last.
        int Score(string f)
        {
            string name = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
            int score = 0;
            
            if (name.Contains("server")) score += 3;
            if (name.Contains("start") || name.Contains("run") || name.Contains("launch")) score += 2;
            if (name.Contains("unins") || name.Contains("crash") || name.Contains("setup") || name.Contains("redist")) score -= 5;
            
            return score;
        }
    }

    /// <summary>Best-effort list of installed Steam dedicated servers (name, dir, exe hint).</summary>
    public static List<(string Name, string Dir, string ExeHint)> FindInstalledSteamServers()
    {
        // Library roots go into a case-insensitive set, so a folder found by both the registry and
        // the fallbacks is scanned once.
        List<(string Name, string Dir, string ExeHint)> found = new List<(string Name, string Dir, string ExeHint)>();
        HashSet<string> libraryRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Discover Steam path via Registry (Windows only)
        try
        {
            // Reads SteamPath from HKEY_CURRENT_USER. Any registry or file error is swallowed,
            // leaving only the fallback roots.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            {
                if (key?.GetValue("SteamPath") is string steamPath && Directory.Exists(steamPath))
                {
                    libraryRoots.Add(steamPath);
                    string vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                    
                    if (File.Exists(vdf))
                    {
                        // Captures every "path" "…" pair in libraryfolders.vdf and turns doubled
                        // backslashes into single ones, so "D:\\SteamLibrary" becomes
                        // D:\SteamLibrary. Only paths that exist are kept.
                        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        {
                            string path = m.Groups[1].Value.Replace("\\\\", "\\");
                            
                            if (Directory.Exists(path))
                            {
                                libraryRoots.Add(path);
                            }
                        }
                    }
                }
            }
        }
        catch { }

        // Fallbacks
        foreach (string drive in new[] { @"C:\Program Files (x86)\Steam", @"F:\SteamLibrary", @"D:\SteamLibrary", @"E:\SteamLibrary" })
        {
            // Fixed fallback locations are added only if they exist.
            if (Directory.Exists(drive)) libraryRoots.Add(drive);
        }

        foreach (string root in libraryRoots)
        {
            string commonDir = Path.Combine(root, "steamapps", "common");
            
            if (!Directory.Exists(commonDir))
            {
                continue;
            }

            // A game folder qualifies only if it has at least one launcher and either matches the
            // Steam catalog by folder name or contains "server". The catalog's FullName is
            // preferred as the display name, and the top-scored launcher is the hint.
            foreach (string dir in Directory.GetDirectories(commonDir))
            {
                string dirName = Path.GetFileName(dir);
                List<string> launchers = FindLaunchers(dir);
                
                if (launchers.Count > 0)
                {
                    SteamCatalogEntry known = SteamServerCatalog.FindByGame(dirName);
                    
                    if (known != null || dirName.Contains("server", StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add((known?.FullName ?? dirName, dir, launchers[0]));
                    }
                }
            }
        }
        
        return found;
    }

    /// <summary>
    /// LoadServers runs directly when no WPF application exists or the caller is already on the UI
    /// thread. Otherwise it is queued with InvokeAsync, and Unwrap makes the returned task finish
    /// when LoadServers' own task does rather than when it merely starts.
    /// </summary>
    private static Task ReloadServersOnUiThread()
    {
        System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
        
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            return GameManager.LoadServers();
        }

        return dispatcher.InvokeAsync<Task>(GameManager.LoadServers).Task.Unwrap();
    }

    /// <summary>
    /// If searchDir is itself a managed server (it has configs\EltaVo.cfg), only that server is
    /// returned. Otherwise the immediate subfolders of searchDir\servers, or of searchDir when that
    /// is absent, are examined. An enumeration error stops the scan but keeps the results gathered
    /// so far.
    /// </summary>
    public static List<DiscoveredBravaniaServer> ScanBravaniaServers(string searchDir)
    {
        List<DiscoveredBravaniaServer> results = new List<DiscoveredBravaniaServer>();
        if (string.IsNullOrWhiteSpace(searchDir) || !Directory.Exists(searchDir))
        {
            return results;
        }

        if (File.Exists(Path.Combine(searchDir, "configs", "EltaVo.cfg")))
        {
            DiscoveredBravaniaServer? self = ParseBravaniaServer(searchDir);
            if (self != null) results.Add(self);
            return results;
        }

        string scanDir = searchDir;
        string serversDir = Path.Combine(searchDir, "servers");
        if (Directory.Exists(serversDir))
        {
            scanDir = serversDir;
        }

        try
        {
            foreach (string dir in Directory.GetDirectories(scanDir))
            {
                if (File.Exists(Path.Combine(dir, "configs", "EltaVo.cfg")))
                {
                    DiscoveredBravaniaServer? server = ParseBravaniaServer(dir);
                    if (server != null) results.Add(server);
                }
                else
                {
                    DiscoveredBravaniaServer? standalone = DetectStandaloneServer(dir);
                    if (standalone != null) results.Add(standalone);
                }
            }
        }
        catch { }

        return results;
    }

    /// <summary>
    /// A folder is treated as DayZ when DayZServer_x64.exe is at its root or in serverfiles. Any
    /// other folder with a launcher becomes a custom entry with fixed ports 27015/27016, and a
    /// folder with neither gives null.
    /// </summary>
    public static DiscoveredBravaniaServer DetectStandaloneServer(string serverDir)
    {
        if (!Directory.Exists(serverDir))
        {
            return null;
        }

        string dirName = Path.GetFileName(serverDir);

        bool isDayZ = File.Exists(Path.Combine(serverDir, "DayZServer_x64.exe")) ||
                      File.Exists(Path.Combine(serverDir, "serverfiles", "DayZServer_x64.exe"));

        if (isDayZ)
        {
            string name = dirName;
            string port = "2302";
            string queryPort = "27016";
            string cfgToRead = File.Exists(Path.Combine(serverDir, "serverDZ.cfg")) ? Path.Combine(serverDir, "serverDZ.cfg") : Path.Combine(serverDir, "serverfiles", "serverDZ.cfg");

            if (File.Exists(cfgToRead))
            {
                try
                {
                    foreach (string line in File.ReadAllLines(cfgToRead))
                    {
                        if (line.Trim().StartsWith("hostname", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] split = line.Split(new[] { '=' }, 2);
                            if (split.Length == 2)
                            {
                                name = split[1].Trim().Trim(';', '"', ' ');
                            }
                            // Only the first hostname line is used, even if it has no '=' and so
                            // leaves the folder name in place.
                            break;
                        }
                    }
                }
                catch { }
            }

            // The same omega.cfg rule as the DayZ import, so a gameport of 2402 gives query port
            // 27116.
            string omegaCfgPath = File.Exists(Path.Combine(serverDir, "omega.cfg")) ? Path.Combine(serverDir, "omega.cfg") : Path.Combine(serverDir, "serverfiles", "omega.cfg");
            if (File.Exists(omegaCfgPath))
            {
                try
                {
                    using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(omegaCfgPath)))
                    {
                        if (doc.RootElement.TryGetProperty("server", out JsonElement serverObj) && serverObj.TryGetProperty("gameport", out JsonElement gp))
                        {
                            int gamePort = gp.GetInt32();
                            port = gamePort.ToString();
                            queryPort = (gamePort + 24714).ToString();
                        }
                    }
                }
                catch { }
            }

            return new DiscoveredBravaniaServer
            {
                OriginalId = dirName,
                FolderPath = serverDir,
                Game = "DayZ Server",
                Name = name,
                Port = port,
                QueryPort = queryPort,
                HasServerFiles = Directory.Exists(Path.Combine(serverDir, "serverfiles"))
            };
        }

        List<string> launchers = FindLaunchers(serverDir);
        if (launchers.Count > 0)
        {
            return new DiscoveredBravaniaServer
            {
                OriginalId = dirName,
                FolderPath = serverDir,
                Game = "Custom Server (Existing Directory)",
                Name = dirName,
                Port = "27015",
                QueryPort = "27016",
                HasServerFiles = false
            };
        }

        return null;
    }

    /// <summary>
    /// Reads configs\EltaVo.cfg as key=value lines. Keys are case-insensitive, quotes are trimmed
    /// from values, unknown keys are ignored and later duplicates win, so serverport="2402" gives
    /// Port 2402. A missing file or a read error gives null, and a blank servername falls back to
    /// the folder name.
    /// </summary>
    public static DiscoveredBravaniaServer ParseBravaniaServer(string serverDir)
    {
        string configFile = Path.Combine(serverDir, "configs", "EltaVo.cfg");
        
        if (!File.Exists(configFile))
        {
            return null;
        }

        string dirName = Path.GetFileName(serverDir);
        string game = "Custom";
        string name = dirName;
        string port = string.Empty;
        string queryPort = string.Empty;

        try
        {
            foreach (string line in File.ReadAllLines(configFile))
            {
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length == 2)
                {
                    string key = split[0].Trim().ToLowerInvariant();
                    string value = split[1].Trim().Trim('"');

                    if (key == "servergame") game = value;
                    else if (key == "servername") name = value;
                    else if (key == "serverport") port = value;
                    else if (key == "serverqueryport") queryPort = value;
                }
            }

            bool hasServerFiles = Directory.Exists(Path.Combine(serverDir, "serverfiles"));

            return new DiscoveredBravaniaServer
            {
                OriginalId = dirName,
                FolderPath = serverDir,
                Game = game,
                Name = string.IsNullOrWhiteSpace(name) ? dirName : name,
                Port = port,
                QueryPort = queryPort,
                HasServerFiles = hasServerFiles,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// If the source has a configs folder, its files are copied into the new slot's configs,
    /// overwriting any there. Otherwise a config is built from the discovered values. The files are
    /// then linked by a junction, or copied on a thread-pool thread when copyFiles is true or the
    /// junction fails.
    /// </summary>
    public static async Task<ImportResult> ImportBravaniaServerAsync(DiscoveredBravaniaServer server, bool copyFiles = false)
    {
        if (server == null || !Directory.Exists(server.FolderPath))
        {
            return new ImportResult(false, null, "Source server folder not found.");
        }

        ServerConfig config = new ServerConfig();
        if (string.IsNullOrEmpty(config.ServerID))
        {
            return new ImportResult(false, null, $"Server limit reached ({ServerConfig.MAX_SERVER}).");
        }

        string targetServerDir = ServerPath.GetServers(config.ServerID);
        string targetConfigsDir = ServerPath.GetServersConfigs(config.ServerID);
        string targetServerFiles = ServerPath.GetServersServerFiles(config.ServerID);

        try
        {
            Directory.CreateDirectory(targetServerDir);
            Directory.CreateDirectory(targetConfigsDir);

            string sourceConfigsDir = Path.Combine(server.FolderPath, "configs");
            if (Directory.Exists(sourceConfigsDir))
            {
                foreach (string file in Directory.GetFiles(sourceConfigsDir))
                {
                    File.Copy(file, Path.Combine(targetConfigsDir, Path.GetFileName(file)), true);
                }
            }
            else
            {
                config.ServerGame = server.Game;
                config.ServerName = server.Name;
                config.ServerIP = config.GetIPAddress();
                // Blank discovered ports fall back to 2302 and 27016.
                config.ServerPort = !string.IsNullOrWhiteSpace(server.Port) ? server.Port : "2302";
                config.ServerQueryPort = !string.IsNullOrWhiteSpace(server.QueryPort) ? server.QueryPort : "27016";
                config.ServerParam = server.Game == "DayZ Server" ? "-config=serverDZ.cfg -adminlog -freezecheck -dologs -profiles=profiles" : "";
                config.CreateEltaVoConfig();
                // When the game equals CUSTOM.FullName, CustomSettings also records the first
                // launcher found (or an empty string) and the source folder as the working
                // directory.
                if (server.Game == CUSTOM.FullName)
                {
                    new CustomSettings { Executable = FindLaunchers(server.FolderPath).FirstOrDefault() ?? string.Empty, WorkingDirectory = server.FolderPath }.Save(config.ServerID);
                }
            }

            string sourceCustomMeta = Path.Combine(server.FolderPath, "CustomServer.json");
            if (File.Exists(sourceCustomMeta))
            {
                // An existing CustomServer.json goes into the slot root, next to configs, and
                // overwrites any file already there.
                File.Copy(sourceCustomMeta, Path.Combine(targetServerDir, "CustomServer.json"), true);
            }

            string srcFiles = Directory.Exists(Path.Combine(server.FolderPath, "serverfiles")) ? Path.Combine(server.FolderPath, "serverfiles") : server.FolderPath;
            
            if (copyFiles)
            {
                await Task.Run(() => CopyDirectory(srcFiles, targetServerFiles));
            }
            else
            {
                if (!CreateJunction(targetServerFiles, srcFiles))
                {
                    await Task.Run(() => CopyDirectory(srcFiles, targetServerFiles));
                }
            }

            Logger.Log(config.ServerID, $"Imported server '{server.Name}' ({server.Game}) into Slot #{config.ServerID}");
            await ReloadServersOnUiThread();
            return new ImportResult(true, config.ServerID);
        }
        catch (Exception ex)
        {
            Logger.LogError("Import BRAVANIA failed", ex, config.ServerID);
            return new ImportResult(false, null, $"Import failed: {ex.Message}");
        }
    }

    /// <summary>Sets AppConfig server directory and reloads the server list.</summary>
    public static async Task SetActiveServerDirectoryAsync(string serversDir)
    {
        // Whitespace and quotes are stripped. If the chosen folder has a servers subfolder, that
        // subfolder is used, so picking either the parent or the servers folder gives the same
        // setting.
        string target = serversDir.Trim().Trim('"');
        string nested = Path.Combine(target, "servers");
        
        if (Directory.Exists(nested))
        {
            target = nested;
        }

        AppConfig.ServerDirectory = target;
        // The directory layout is created or repaired under the new root before the list is
        // reloaded from it.
        ServerPath.CreateAndFixDirectories();
        await ReloadServersOnUiThread();
    }

    /// <summary>Creates a directory junction at linkPath pointing to targetPath.</summary>
    private static bool CreateJunction(string linkPath, string targetPath)
    {
        // Success means only that linkPath exists as a directory after cmd exits. Any exception
        // returns false so callers fall back to copying.
        try
        {
            char[] unsafeChars = new[] { '"', '%' };
            // Both paths are placed inside double quotes on a cmd.exe command line, where a '"'
            // would end the argument and '%' could be expanded as a variable, so such paths are
            // refused.
            if (linkPath.IndexOfAny(unsafeChars) >= 0 || targetPath.IndexOfAny(unsafeChars) >= 0)
            {
                return false;
            }

            if (Directory.Exists(linkPath))
            {
                // mklink fails when the link path already exists, so an empty folder there is
                // removed first. A non-empty folder makes Delete throw, which returns false.
                Directory.Delete(linkPath, false);
            }

            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c mklink /J \"{linkPath}\" \"{targetPath}\"",
                CreateNoWindow = true,
                UseShellExecute = false
            };

            using (System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psi))
            {
                proc?.WaitForExit();
                return Directory.Exists(linkPath);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Recreates the whole tree under targetDir, creating folders as needed and overwriting files
    /// that already exist.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
        }
        foreach (string dir in Directory.GetDirectories(sourceDir))
        {
            CopyDirectory(dir, Path.Combine(targetDir, Path.GetFileName(dir)));
        }
    }
}

/// <summary>
/// Carries a scan result into ImportBravaniaServerAsync. OriginalId is the source folder's name,
/// Summary is a one-line display string, and every string defaults to empty rather than null.
/// </summary>
public sealed class DiscoveredBravaniaServer
{
    public string OriginalId { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public string Game { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
    public string QueryPort { get; set; } = string.Empty;
    public bool HasServerFiles { get; set; }
    
    /// <summary>
    /// Defaults to true.
    /// </summary>
    public bool IsSelected { get; set; } = true;
    public string Summary => $"{Name} ({Game}) - Port: {Port}";
}
