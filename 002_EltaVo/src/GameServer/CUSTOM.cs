/*
 * Launches and stops a server program the user already has on disk, without installing or updating
 * it. The constructor loads launch settings once through CustomSettings.Load, using the server ID.
 * Start checks the executable and picks a working directory. It then wraps scripts in an
 * interpreter with BuildCommand and starts the process with redirected streams, sending its output
 * lines to the server's console when one exists. Stop takes that process, tries the configured
 * stop command, and kills the process if needed. Install and Update only set Error and return
 * null. Save writes settings in the quoted form that Load reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using EltaVo.Functions;

namespace EltaVo.GameServer
{
    public class CUSTOM
    {
        public const string FullName = "Custom Server (Existing Directory)";
        public const string ConfigFileName = "custom.cfg";

        public ServerConfig serverData;
        /// <summary>
        /// Holds the message from the last failed Start, Install or Update, for callers that get
        /// null back.
        /// </summary>
        public string Error { get; set; }
        public string Notice { get; set; }

        // Explicit properties required by BRAVANIA
        public bool loginAnonymous => true;
        public string AppId => string.Empty;
        /// <summary>
        /// Follows the loaded executable path, so it is empty when no config file was found.
        /// </summary>
        public string StartPath => Settings.Executable;
        public string Port => "27015";
        public string QueryPort => "27016";
        public int PortIncrements => 1;
        public string Defaultmap => string.Empty;
        public string Maxplayers => "0";
        public string Additional => string.Empty;
        public object QueryMethod => null;

        public CustomSettings Settings { get; }

        public CUSTOM(ServerConfig serverData)
        {
            this.serverData = serverData;
            // Settings are read only here, so later edits to custom.cfg take effect only in a new
            // instance; a null or empty ID gives the defaults.
            Settings = CustomSettings.Load(serverData?.ServerID);
        }

        /// <summary>
        /// Start – Runs the user-supplied executable with their start parameters.
        /// Failures are reported through Error and return null.
        /// </summary>
        public async Task<Process> Start()
        {
            // Stops before any process object is made when the path is empty or the file is
            // missing.
            if (string.IsNullOrWhiteSpace(Settings.Executable) || !File.Exists(Settings.Executable))
            {
                Error = $"Executable not found: {Settings.Executable}";
                return null;
            }

            // Uses the executable's own folder when the configured directory is empty or missing,
            // e.g. "C:\srv\run.bat" runs in "C:\srv".
            var workDir = Directory.Exists(Settings.WorkingDirectory)
                ? Settings.WorkingDirectory
                : Path.GetDirectoryName(Settings.Executable);

            // A null ServerParam becomes an empty string, so BuildCommand always gets a string to
            // append.
            var (fileName, arguments) = BuildCommand(Settings.Executable, serverData?.ServerParam ?? string.Empty);

            // Redirecting the streams requires UseShellExecute to be false.
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,   // for optional stop command
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            var p = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            // The server ID must parse as an integer here, and this call sits outside the try
            // block below.
            var metadata = GameManager.GetServerMetadata(int.Parse(serverData.ServerID));
            var console = metadata?.ServerConsole;
            // Reading starts even without a console, which keeps the redirected pipes drained.
            if (console != null)
            {
                p.OutputDataReceived += console.AddOutput;
                p.ErrorDataReceived  += console.AddOutput;
            }

            try
            {
                p.Start();
                // Asynchronous line reading can only begin after Start has succeeded, which is why
                // these calls follow it.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                Error = $"Failed to launch {Path.GetFileName(Settings.Executable)}: {ex.Message}";
                return null;
            }
            // No work is awaited; the process that has already started is just wrapped in a
            // completed task.
            return await Task.FromResult(p);
        }

        /// <summary>
        /// Stop – Uses the configured stop command if present, otherwise kills the process.
        /// </summary>
        public async Task Stop(Process p)
        {
            if (p == null || p.HasExited) return;

            // Processes from Start always redirect standard input, so the stop command is sent
            // whenever one is configured.
            if (!string.IsNullOrWhiteSpace(Settings.StopCommand) && p.StartInfo.RedirectStandardInput)
            {
                try
                {
                    p.StandardInput.WriteLine(Settings.StopCommand);
                    p.StandardInput.Flush();
                    // The wait runs on the thread pool so the caller is not blocked; the default
                    // 30 seconds becomes 30000 ms.
                    var exited = await Task.Run(() => p.WaitForExit(Settings.StopTimeoutSeconds * 1000));
                    if (exited) return;
                }
                catch (Exception ex)
                {
                    // Writing to a process that has just exited can throw; the failure is logged
                    // and control falls through to Kill.
                    Logger.Log(serverData.ServerID, $"[WARN] Stop command failed, killing process: {ex.Message}");
                }
            }
            // Kills the whole process tree, so a server started as a child of cmd.exe, java or
            // powershell also ends.
            if (!p.HasExited) p.Kill(true);
        }

        // Custom servers are neither installed nor updated by BRAVANIA.
        public Task<Process> Install()                          { Error = "Custom servers are not installed by BRAVANIA. Use 'Add Existing Server' instead."; return Task.FromResult<Process>(null); }
        public Task<Process> Update(bool validate=false, string custom=null) { Error = "Custom servers are updated outside BRAVANIA."; return Task.FromResult<Process>(null); }
        public bool IsInstallValid() => File.Exists(Settings.Executable);
        /// <summary>
        /// Any existing directory is accepted as an import source.
        /// </summary>
        public bool IsImportValid(string path) => Directory.Exists(path);
        public string GetLocalBuild() => string.Empty;
        public Task<string> GetRemoteBuild() => Task.FromResult(string.Empty);

        /// <summary>
        /// Wraps the executable in the appropriate interpreter based on its file extension.
        /// </summary>
        public static (string fileName, string arguments) BuildCommand(string executable, string userArgs)
        {
            // Lower-casing lets ".BAT" and ".bat" take the same branch.
            string ext = Path.GetExtension(executable).ToLowerInvariant();
            switch (ext)
            {
                // The whole command is quoted again for cmd /c, e.g. C:\s\run.bat with "-port 1"
                // gives /c ""C:\s\run.bat" -port 1".
                case ".bat":
                case ".cmd":
                    // cmd.exe /c "script.bat" args
                    return ("cmd.exe", $"/c \"\"{executable}\" {userArgs}\"");
                case ".jar":
                    // TrimEnd removes the space left when userArgs is empty, e.g. -jar "a.jar"
                    // with no trailing blank.
                    return ("java", $"-jar \"{executable}\" {userArgs}".TrimEnd());
                case ".ps1":
                    // Bypass lets the script run whatever the machine's execution policy is.
                    return ("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{executable}\" {userArgs}".TrimEnd());
                default: // .exe and any other native executable
                    return (executable, userArgs);
            }
        }
    }

    /// <summary>
    /// Reads / writes custom.cfg in the server's config folder.
    /// Format:  key="value"  (one per line)
    /// </summary>
    public sealed class CustomSettings
    {
        /// <summary>
        /// Lists the extensions that BuildCommand has branches for, plus .exe, which goes to its
        /// default branch.
        /// </summary>
        public static readonly string[] LaunchableExtensions = [".exe", ".bat", ".cmd", ".jar", ".ps1"];

        public string Executable { get; init; } = string.Empty;
        public string WorkingDirectory { get; init; } = string.Empty;
        public string StopCommand { get; init; } = string.Empty;
        public int StopTimeoutSeconds { get; init; } = 30;
        public string GameLabel { get; init; } = string.Empty;

        public static CustomSettings Load(string serverId)
        {
            // An empty ID returns defaults without touching the disk.
            if (string.IsNullOrEmpty(serverId)) return new CustomSettings();
            string cfgPath = ServerPath.GetServersConfigs(serverId, "custom.cfg", "");
            if (!File.Exists(cfgPath)) return new CustomSettings();

            // Keys are matched ignoring case, so "Executable=" and "executable=" are the same; a
            // later duplicate overwrites an earlier one.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(cfgPath))
            {
                // The split is at the first '=', so values may contain '='. Lines with no '=' or
                // starting with '=' are skipped.
                int eq = line.IndexOf('=');
                if (eq > 0) dict[line[..eq].Trim()] = KeyValueFile.Unquote(line[(eq+1)..].Trim());
            }
            return new CustomSettings
            {
                Executable = dict.GetValueOrDefault("executable", ""),
                WorkingDirectory = dict.GetValueOrDefault("workingdir", ""),
                StopCommand = dict.GetValueOrDefault("stopcommand", ""),
                StopTimeoutSeconds = int.TryParse(dict.GetValueOrDefault("stoptimeout", "30"), out int t) && t > 0 ? t : 30,
                GameLabel = dict.GetValueOrDefault("gamelabel", "")
            };
        }

        public void Save(string serverId)
        {
            string cfgPath = ServerPath.GetServersConfigs(serverId, "custom.cfg", "");
            // Creates the config folder for a server that has none yet; the file is then fully
            // overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            // Each value is written in quotes, and Load removes that one pair again.
            File.WriteAllLines(cfgPath, new[] {
                $"executable=\"{Executable}\"",
                $"workingdir=\"{WorkingDirectory}\"",
                $"stopcommand=\"{StopCommand}\"",
                $"stoptimeout=\"{StopTimeoutSeconds}\"",
                $"gamelabel=\"{GameLabel}\""
            });
        }
    }
}
