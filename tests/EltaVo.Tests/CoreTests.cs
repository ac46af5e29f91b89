/*
 * Runs the game-module side of the program against real processes on a Unix host. Class.Get turns
 * a game name into a module object, and the module's Start launches the executable found in the
 * slot's serverfiles folder. The module's output is then checked through that slot's
 * ServerConsole, reached via GameManager.GetServerMetadata. Most tests point the servers root at a
 * temp folder with TempServersRoot and write small executable shell scripts as the game
 * executable. Static lists such as GameManager.Servers and the plugins folder are shared across
 * tests, so the tests that fill them empty or delete them in finally blocks.
 */
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using EltaVo.Daemon;
using EltaVo.DiscordBot;
using EltaVo.Functions;
using EltaVo.GameServer;
using EltaVo.GameServer.Data;
using EltaVo.GameServer.Engine;
using EltaVo.GameServer.Query;
using EltaVo.Plugins;
using Xunit;

namespace EltaVo.Tests;

/// <summary>A plugin game module; PluginManagement finds it when this assembly is copied into plugins/.</summary>
public class TestPluginModule : IPlugin
{
    /// <summary>
    /// Used both as the plugin's FullName and as the lookup key for Class.Get and StartDeployment,
    /// so the lookup and the descriptor stay in step.
    /// </summary>
    public const string Name = "Test Plugin Dedicated Server";
    /// <summary>
    /// Read back through dynamic at the end of PluginInPluginsFolderIsLoadedAndResolved, to prove
    /// the ServerConfig passed to Class.Get reached this constructor.
    /// </summary>
    public ServerConfig? serverData;
    public TestPluginModule(ServerConfig? serverData) { this.serverData = serverData; }
    /// <summary>
    /// Builds a new descriptor on each get; PluginInPluginsFolderIsLoadedAndResolved compares
    /// FullName and GameImage from it after loading.
    /// </summary>
    public Plugin Plugin => new Plugin { FullName = Name, GameImage = "https://127.0.0.1/game.png" };
    /// <summary>An installer whose download fails.</summary>
    public Task<Process> Install() => Task.FromResult(Process.Start("/bin/sh", "-c \"exit 3\""));
}

public class CoreTests
{
    /// <summary>
    /// Polls every 50 ms for at most 100 tries, about five seconds, then asserts once more, so a
    /// condition that turns true on the last delay still passes and a timeout fails the test.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>A slot whose serverfiles hold an executable shell script (the program runs it like an .exe).</summary>
    private static (ServerConfig Config, string Script) SlotWithScript(string fileName, string body)
    {
        // On a fresh servers root the new config takes the first free slot, so several tests end
        // up on the same slot ID.
        var config = new ServerConfig();
        config.CreateServerDirectory();
        string script = ServerPath.GetServersServerFiles(config.ServerID, fileName);
        // The shebang line lets the OS exec the file directly when a module starts it as if it
        // were the game binary.
        File.WriteAllText(script, "#!/bin/sh\n" + body);
        // Without the user execute bit, starting the file fails with a permission error.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Metadata is keyed by the integer slot ID and can still hold output from an earlier test
        // on the same slot; clearing it stops WaitFor from matching stale lines.
        GameManager.GetServerMetadata(int.Parse(config.ServerID))!.ServerConsole.Clear();
        return (config, script);
    }

    [Fact]
    public void ClassGetResolvesEverySourceOfTheInstallList()
    {
        using var root = new TempServersRoot();
        var config = new ServerConfig();

        // Built-in modules (the Icon.resx keys), the hard-coded Steam games, and catalog/recipe names.
        var icons = Icon.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true)!.Cast<DictionaryEntry>().ToList();
        // Exactly four resource entries are expected, so adding or removing a built-in module icon
        // means changing this count.
        Assert.Equal(4, icons.Count);
        foreach (var icon in icons)
            Assert.NotNull(Class.Get((string)icon.Key, null!, GameManager.PluginsList));
        Assert.IsType<CUSTOM>(Class.Get(CUSTOM.FullName, config, GameManager.PluginsList));

        // Each of these hard-coded names must resolve to a module derived from SteamCMDAgent.
        foreach (var name in new[] { "Enshrouded Dedicated Server", "Palworld Dedicated Server", "Valheim Dedicated Server",
                     "V Rising Dedicated Server", "Project Zomboid Dedicated Server", "Ark: Survival Ascended Dedicated Server" })
            Assert.IsAssignableFrom<SteamCMDAgent>(Class.Get(name, config, GameManager.PluginsList));
        // dynamic is used to read module-specific members such as AppId, StartPath and Port that
        // the common return type does not expose.
        dynamic valheim = Class.Get("Valheim Dedicated Server", config, GameManager.PluginsList);
        Assert.Equal(("896660", "valheim_server.exe", "2456"), ((string)valheim.AppId, (string)valheim.StartPath, (string)valheim.Port));
        Assert.IsType<SCUMQuery>(Class.Get("SCUM Dedicated Server", config, GameManager.PluginsList).QueryMethod);

        // Recipes from the forge catalog resolve to ForgeCompiledServer rather than a dedicated
        // class.
        Assert.IsType<ForgeCompiledServer>(Class.Get(ServerForgeCatalog.GetAll()[0].FullName, null!, GameManager.PluginsList));
        // An unknown name yields null, not an exception.
        Assert.Null(Class.Get("No Such Game Server", config, GameManager.PluginsList));
    }

    [Fact]
    public async Task GoldSourceModuleStartsHldsWithItsGameAndMap()
    {
        using var root = new TempServersRoot();
        var (config, _) = SlotWithScript("hlds.exe", "echo \"args: $*\"\n");
        dynamic module = Class.Get(DMC.FullName, config, GameManager.PluginsList);
        // SetData has to store the slot's name and module before Start, which reads the slot's IP
        // and port from the config.
        config.SetData(DMC.FullName, "Classic", module);
        // True only because the script was written as hlds.exe in serverfiles.
        Assert.True(module.IsInstallValid());

        Process process = await module.Start();
        var console = GameManager.GetServerMetadata(int.Parse(config.ServerID))!.ServerConsole;
        // The script echoes its own arguments, so this line shows the full command line built for
        // DMC: the game folder, the slot IP, port 27015, map dcdm5 and 16 players.
        await WaitFor(() => console.Get().Contains($"args: -console -game dmc +ip {config.ServerIP} -port 27015 +map dcdm5 +maxplayers 16"));
    }

    [Fact]
    public async Task ServerInstalledBySteamAppIdHasAModuleThatStartsIt()
    {
        using var root = new TempServersRoot();
        var (config, _) = SlotWithScript("server.exe", "echo up\n");
        // The app ID is taken from the name itself, so no catalog entry is needed for this game.
        dynamic module = Class.Get("Custom Steam Server (Steam App 2394010)", config, GameManager.PluginsList);
        // The module uses anonymous Steam login and counts as installed because server.exe exists
        // in serverfiles.
        Assert.Equal(("2394010", true, true), ((string)module.AppId, (bool)module.loginAnonymous, (bool)module.IsInstallValid()));

        Process process = await module.Start();
        await WaitFor(() => GameManager.GetServerMetadata(int.Parse(config.ServerID))!.ServerConsole.Get().Contains("up"));
    }

    [Fact]
    public void EachCatalogAppIdDownloadsOneServerAndDeadPolyItsOwn()
    {
        // Entries sharing an app id (the HLDS games) get the same files, so they start the same executable.
        Assert.All(SteamServerCatalog.GetAll().GroupBy(e => e.AppId), g => Assert.Single(g.Select(e => e.StartPath).Distinct()));
        Assert.Equal("2208380", (string)Class.Get("DeadPoly Dedicated Server", null!, GameManager.PluginsList).AppId);
    }

    [Fact]
    public async Task InstalledModsArePassedInTheModParameter()
    {
        using var root = new TempServersRoot();
        var (config, _) = SlotWithScript("DayZServer_x64.exe", "echo \"args: $*\"\n");
        dynamic module = Class.Get("DayZ Server", config, GameManager.PluginsList);
        // Store the slot's name and module before Start, which reads them from the config.
        config.SetData("DayZ Server", "Mods", module);
        foreach (string mod in new[] { "@CF", "@Trader" })
            Directory.CreateDirectory(ServerPath.GetServersServerFiles(config.ServerID, mod));
        // Scanning the serverfiles folders records @CF and @Trader as active mods, which Start
        // then joins with semicolons into the -mod argument.
        new ModManager(config.ServerID, "223350").GetInstalledMods();

        Process process = await module.Start();
        var console = GameManager.GetServerMetadata(int.Parse(config.ServerID))!.ServerConsole;
        await WaitFor(() => console.Get().Contains("args: -config=serverDZ.cfg -port=2302 -mod=@CF;@Trader"));
    }

    [Fact]
    public async Task CustomServerConsoleTakesBotCommandsAndStopClearsTheServer()
    {
        using var root = new TempServersRoot();
        var (config, script) = SlotWithScript("server.sh", "echo ready\nwhile read line; do echo \"got $line\"; done\n");
        // As on Windows, the server runs as its own executable (here a copy of sh running the script), so StopServer knows its process.
        string exe = ServerPath.GetServersServerFiles(config.ServerID, "server.exe");
        File.Copy("/bin/sh", exe);
        (config.ServerGame, config.ServerParam) = (CUSTOM.FullName, script);
        config.CreateEltaVoConfig();
        // CustomSettings points the CUSTOM module at the copied executable.
        new CustomSettings { Executable = exe }.Save(config.ServerID);
        var metadata = GameManager.GetServerMetadata(int.Parse(config.ServerID))!;

        Process process = await Class.Get(CUSTOM.FullName, config, GameManager.PluginsList).Start();
        // A server-table row in the Started state whose PID matches the launched process, as the
        // running list would show it.
        var row = new ServerTable { ID = config.ServerID, Name = "Script", Game = CUSTOM.FullName, Status = "Started", PID = process.Id.ToString() };
        try
        {
            await WaitFor(() => metadata.ServerConsole.Get().Contains("ready"));
            (metadata.Process, metadata.ServerStatus) = (process, ServerStatus.Started);
            // Commands resolves servers by name from this shared list, so "Script" must be in it.
            GameManager.Servers.Add(row);
            ServerCache.SavePID(config.ServerID, process.Id);

            // On success the confirmation text still comes back in the error member of the result;
            // the slot is shown as #1.
            Assert.Equal("📡 Dispatched command to **[#1] Script**: `say hi`", Commands.ExecuteSendCommand("Script", "say hi").error);
            // The script echoes each stdin line with a "got" prefix, proving the command reached
            // the process's input.
            await WaitFor(() => metadata.ServerConsole.Get().Contains("got say hi"));

            await GameManager.StopServer(config.ServerID);
            // Stopping resets the row's status and PID, the metadata status and the cached PID (0
            // means none cached).
            Assert.Equal(("Stopped", "", ServerStatus.Stopped, 0), (row.Status, row.PID, metadata.ServerStatus, ServerCache.GetPID(config.ServerID)));
            Assert.Null(metadata.Process);
            Assert.True(process.WaitForExit(1000));
        }
        finally
        {
            // Kill(true) takes down the whole process tree in case the stop assertions failed
            // first.
            process.Kill(true);
            // GameManager.Servers is static, so the row is removed even when an assertion fails.
            GameManager.Servers.Remove(row);
        }
    }

    [Fact]
    public async Task CustomServerRunFromItsOwnFolderIsKnownAsTheServersProcess()
    {
        using var root = new TempServersRoot();
        // ServerParam becomes the argument to the copied sleep, so the process lives for 30
        // seconds.
        var config = new ServerConfig { ServerGame = CUSTOM.FullName, ServerParam = "30" };
        config.CreateServerDirectory();
        // An imported custom server keeps running from its original folder, outside serverfiles.
        string exe = Path.Combine(root.Root, "elsewhere", "server.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // A copy of sleep, so the process runs from the imported folder rather than from
        // serverfiles.
        File.Copy("/bin/sleep", exe);
        new CustomSettings { Executable = exe }.Save(config.ServerID);

        dynamic module = Class.Get(CUSTOM.FullName, config, GameManager.PluginsList);
        Process process = await module.Start();
        try
        {
            // The module's own process is recognised as this slot's server even though it runs
            // outside serverfiles.
            Assert.True(GameManager.IsValidServerProcess(process, config.ServerID, module));
            using var other = Process.Start("/bin/sleep", "30");
            // An unrelated sleep process is not accepted as the slot's server.
            Assert.False(GameManager.IsValidServerProcess(other, config.ServerID, module));
            other.Kill();
        }
        finally
        {
            process.Kill(true);
        }
    }

    [Fact]
    public void BotRepliesAreBuiltFromTheServerList()
    {
        // Thirty rows, IDs DEMO1 to DEMO30, with only the first one Started, so the counts in the
        // list title can be checked.
        for (int i = 1; i <= 30; i++)
            GameManager.Servers.Add(new ServerTable { ID = "DEMO" + i, Name = "Server " + i, Game = "Valheim Dedicated Server", Status = i == 1 ? "Started" : "Stopped", Port = "2456", Players = "3/10" });
        try
        {
            var list = Commands.BuildListEmbed();
            // The embed stops at 25 fields, while the title counts all 30 rows, one of them
            // online.
            Assert.Equal((25, "📋 Provisioned Game Servers (1/30 Online)"), (list.Fields.Length, list.Title));
            Assert.Contains("first 25 of 30", list.Description);

            // A leading # is accepted before the ID. Field 0 holds the status, upper-cased in
            // backticks, and field 2 holds the player count.
            var status = Commands.BuildStatusEmbed("#DEMO1", out _)!;
            Assert.Equal(("`STARTED`", "`3/10`"), (status.Fields[0].Value, status.Fields[2].Value));
            // An unknown server gives a null embed and puts the message in the out parameter.
            Assert.Null(Commands.BuildStatusEmbed("Unknown", out var notFound));
            Assert.Contains("not found", notFound);

            // Looks up by display name; the server is already Started, so the start is refused.
            Assert.Contains("already running", Commands.ExecuteStart("Server 1").error);
            Assert.Equal("Starting Server", Commands.ExecuteStart("DEMO2").embed.Title);
            // A stopped server refuses console commands with this exact message.
            Assert.Equal("❌ Server `#DEMO2` is not running.", Commands.ExecuteSendCommand("DEMO2", "say hi").error);
        }
        finally
        {
            // Empties the whole shared list so later tests do not see these 30 rows.
            GameManager.Servers.Clear();
        }
    }

    [Fact]
    public async Task PluginInPluginsFolderIsLoadedAndResolved()
    {
        string pluginDir = ServerPath.GetPlugins();
        Directory.CreateDirectory(pluginDir);
        // The test assembly itself, which contains TestPluginModule, is copied in as the plugin;
        // true overwrites a copy left by another test.
        File.Copy(typeof(TestPluginModule).Assembly.Location, Path.Combine(pluginDir, "TestPlugin.dll"), true);
        // A text file with a .dll name, so loading can be checked to report the failure instead of
        // throwing.
        File.WriteAllText(Path.Combine(pluginDir, "Broken.dll"), "not an assembly");
        try
        {
            var plugins = await new PluginManagement().LoadPlugins(true);
            // Only the test plugin loads; the broken file still shows up in the list, with an
            // Error set.
            var plugin = Assert.Single(plugins, p => p.IsLoaded);
            Assert.Equal((TestPluginModule.Name, "https://127.0.0.1/game.png"), (plugin.FullName, plugin.GameImage));
            Assert.NotEmpty(Assert.Single(plugins, p => p.FileName == "Broken.dll").Error);

            // With this plugin list, Class.Get builds TestPluginModule and passes it the config
            // for slot 7.
            dynamic module = Class.Get(TestPluginModule.Name, new ServerConfig("7"), plugins);
            Assert.Equal("7", (string)module.serverData.ServerID);
        }
        finally
        {
            // Removing the folder keeps later plugin loads from picking up the test plugin.
            Directory.Delete(pluginDir, true);
        }
    }

    [Fact]
    public async Task DeploymentWhoseInstallerFailsEndsFailed()
    {
        using var root = new TempServersRoot();
        string pluginDir = ServerPath.GetPlugins();
        Directory.CreateDirectory(pluginDir);
        File.Copy(typeof(TestPluginModule).Assembly.Location, Path.Combine(pluginDir, "TestPlugin.dll"), true);
        // LoadPlugins fills the plugin list, then its server list reload names WPF and fails here.
        await Assert.ThrowsAnyAsync<Exception>(() => GameManager.LoadPlugins());
        try
        {
            // The deployment runs in the background, so the test waits until EndTime is set before
            // reading the result.
            var job = DeploymentManager.StartDeployment(TestPluginModule.Name, "Deployed");
            await WaitFor(() => job.EndTime != null);
            // The job's error carries the installer's exit code 3 from the sh command in
            // TestPluginModule.Install.
            Assert.Equal(("failed", "Installer exited with code 3."), (job.Status, job.ErrorMessage));
        }
        finally
        {
            Directory.Delete(pluginDir, true);
            // Reloads after the folder is gone so the static plugin list no longer holds the test
            // plugin; this reload is expected to throw as well.
            await Assert.ThrowsAnyAsync<Exception>(() => GameManager.LoadPlugins());
        }
    }

    [Fact]
    public void ModListMergesConfigAndFoldersAndRemoveDeletesBoth()
    {
        using var root = new TempServersRoot();
        var config = new ServerConfig();
        config.CreateServerDirectory();
        string files = ServerPath.GetServersServerFiles(config.ServerID);
        string modsCfg = ServerPath.GetServersConfigs(config.ServerID, "DayZActivatedMods.cfg");
        Directory.CreateDirectory(Path.Combine(files, "@CF", "keys"));
        // meta.cpp supplies the workshop ID and title for @CF, while the keys folder below it
        // marks the mod as having keys.
        File.WriteAllText(Path.Combine(files, "@CF", "meta.cpp"), "publishedid = 1559212036;\nname = \"Community Framework\";\n");
        File.WriteAllText(Path.Combine(files, "@CF", "keys", "cf.bikey"), "key");
        // A folder named with digits and no meta.cpp, so its ID and title fall back to the number
        // in its name.
        Directory.CreateDirectory(Path.Combine(files, "@1234567"));
        // The activated-mods file starts out listing only @CF.
        File.WriteAllLines(modsCfg, new[] { "@CF" });

        var manager = new ModManager(config.ServerID, "223350");
        var mods = manager.GetInstalledMods().OrderBy(m => m.FolderName).ToList();
        // Expected result: the numeric folder takes its number as both ID and title and has no
        // keys, while @CF takes its values from meta.cpp.
        Assert.Equal(new[] { ("@1234567", "1234567", "1234567", false), ("@CF", "1559212036", "Community Framework", true) },
            mods.Select(m => (m.FolderName, m.WorkshopId, m.Title, m.HasKeys)));
        // The scan rewrites the activated-mods file to list every mod folder it found, in name
        // order.
        Assert.Equal(new[] { "@1234567", "@CF" }, File.ReadAllLines(modsCfg));

        // RemoveMod reports success and removes both the folder and its line in the activated-mods
        // file.
        Assert.True(manager.RemoveMod("@CF"));
        Assert.False(Directory.Exists(Path.Combine(files, "@CF")));
        Assert.Equal(new[] { "@1234567" }, File.ReadAllLines(modsCfg));
    }
}
