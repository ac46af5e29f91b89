using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using EltaVo.Functions;
using EltaVo.GameServer.Query;
using EltaVo.Installer;

namespace EltaVo.GameServer.Engine
{
    /// <summary>
    /// A server SteamCMD installs and updates (app AppId into the server's serverfiles folder) and that is
    /// started from StartPath there. Usable as is for a bare Steam app id; the engine bases and the catalog's
    /// GenericSteamServer derive from it.
    /// </summary>
    public class SteamCMDAgent
    {
        public ServerConfig serverData;
        public string Error { get; set; }

        public virtual string AppId { get; set; } = string.Empty;
        public virtual string StartPath { get; set; } = string.Empty;
        public bool loginAnonymous { get; set; } = true;
        public string Port { get; set; } = "27015";
        public string QueryPort { get; set; } = "27015";
        public int PortIncrements { get; set; } = 1;
        public virtual string Defaultmap { get; set; } = string.Empty;
        public virtual string Maxplayers { get; set; } = string.Empty;
        public string Additional { get; set; } = string.Empty;
        public object QueryMethod { get; set; } = new A2S();

        /// <summary>Written to the server's console by Stop; empty leaves the shutdown to GameManager's kill.</summary>
        protected virtual string StopCommand => string.Empty;

        /// <summary>The app SteamCMD installs; GoldSource games share the HLDS app.</summary>
        protected virtual string InstallAppId => AppId;

        public SteamCMDAgent(ServerConfig serverData)
        {
            this.serverData = serverData;
        }

        /// <summary>The launch arguments; by default the saved start parameters (the module's Additional at install). Start adds the activated mods.</summary>
        protected virtual string GetArguments() => serverData.ServerParam;

        /// <summary>Extra SteamCMD arguments placed after "+app_update InstallAppId".</summary>
        protected virtual string GetUpdateArguments(string custom) => custom;

        public async Task<Process> Start()
        {
            string exePath = ServerPath.GetServersServerFiles(serverData.ServerID, StartPath);
            if (!File.Exists(exePath))
            {
                Error = $"{StartPath} not found in {ServerPath.GetServersServerFiles(serverData.ServerID)}";
                return null;
            }

            var p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = $"{GetArguments()} {ModManager.GetModArgument(serverData.ServerID)}".Trim(),
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                },
                EnableRaisingEvents = true
            };

            try
            {
                p.Start();
                ReadIntoConsole(p);
            }
            catch (Exception ex)
            {
                Error = $"Failed to launch {StartPath}: {ex.Message}";
                return null;
            }
            return await Task.FromResult(p);
        }

        public Task Stop(Process p)
        {
            // GameManager waits for the exit and kills the process tree when it does not come.
            if (p != null && !p.HasExited && !string.IsNullOrEmpty(StopCommand))
            {
                p.StandardInput.WriteLine(StopCommand);
                p.StandardInput.Flush();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// First install, with validation. Anonymously the output is redirected and left for the caller (the
        /// install window or the deployment job) to read; with a Steam account SteamCMD gets its own console
        /// window, where the Steam Guard code is typed.
        /// </summary>
        public Task<Process> Install(bool anonymous) => RunSteamCMD(true, anonymous, null, anonymous);

        public Task<Process> Install() => Install(UseAnonymousLogin);

        /// <summary>Update (or repair with validate); SteamCMD's output goes to the server's console.</summary>
        public async Task<Process> Update(bool validate = false, string custom = null)
        {
            var p = await RunSteamCMD(validate, UseAnonymousLogin, custom, true);
            if (p != null) ReadIntoConsole(p);
            return p;
        }

        public bool IsInstallValid() => File.Exists(ServerPath.GetServersServerFiles(serverData.ServerID, StartPath));

        /// <summary>A server installed with a Steam account updates with it, as does a game that needs one.</summary>
        private bool UseAnonymousLogin => loginAnonymous && !serverData.IsSteamLogin;

        private async Task<Process> RunSteamCMD(bool validate, bool anonymous, string custom, bool redirectOutput)
        {
            var steamCmd = new SteamCMD();
            var p = await steamCmd.AppUpdate(serverData.ServerID, InstallAppId, validate, anonymous, GetUpdateArguments(custom), redirectOutput);
            if (p == null) Error = steamCmd.Error;
            return p;
        }

        private void ReadIntoConsole(Process p)
        {
            var console = GameManager.GetServerMetadata(int.Parse(serverData.ServerID))?.ServerConsole;
            if (console != null)
            {
                p.OutputDataReceived += console.AddOutput;
                p.ErrorDataReceived += console.AddOutput;
            }
            // Read even without a console, so a full pipe never stalls the process.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }
    }
}
