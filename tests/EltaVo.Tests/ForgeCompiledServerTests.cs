/*
 * Covers ForgeCompiledServer, the module built from a ServerForgeCatalog recipe. Tests follow the
 * order the compiler window uses: guided setup, SetData for the slot, saving EltaVo.cfg, then
 * writing the game's config file. They check that server.cfg is filled from the slot and can be
 * rebuilt identically from a fresh instance, and that a blank port falls back to the recipe's
 * default. They also check the generated PowerShell install script for its prelude, stages,
 * MariaDB steps and build body, and that txAdmin PINs are picked out of console lines.
 */
using EltaVo.Functions;
using EltaVo.GameServer.Engine;
using Xunit;

namespace EltaVo.Tests;

public class ForgeCompiledServerTests
{
    [Fact]
    public void CreateServerCfgFillsTemplateFromTheSlotAndKeepsSetupAcrossInstances()
    {
        using var root = new TempServersRoot();
        var recipe = ServerForgeCatalog.FindById("fivem");
        var config = new ServerConfig();
        config.CreateServerDirectory();
        // The port is set before the config file is written, so the endpoint line picks it up.
        config.ServerPort = "30125";

        // As the compiler window does: guided setup, slot data, then the game's config file.
        var server = ServerForgeCatalog.Get(recipe.FullName, config);
        // Stores the license key that later appears as sv_licenseKey.
        server.ApplyGuidedSetup("cfxk_test", "", false);
        config.SetData(recipe.FullName, "Forge Test", server);
        // Saving EltaVo.cfg persists the key and the generated RCON password, which the fresh
        // instance below reads back.
        config.CreateEltaVoConfig();
        server.CreateServerCFG();

        string cfgPath = ServerPath.GetServersServerFiles(config.ServerID, "cfx-server-data", "server.cfg");
        string cfg = File.ReadAllText(cfgPath);
        string rcon = ServerConfig.GetSetting(config.ServerID, "rconpassword");
        // No template placeholders may remain in the written file.
        Assert.DoesNotContain("{{", cfg);
        Assert.NotEmpty(rcon);
        // Each value comes from the slot or the setup, except sv_maxclients, which the test
        // expects to be 48.
        foreach (var line in new[] { "endpoint_add_tcp \"0.0.0.0:30125\"", "sv_hostname \"Forge Test\"", "sv_maxclients 48", $"rcon_password \"{rcon}\"", "sv_licenseKey \"cfxk_test\"" })
            Assert.Contains(line, cfg);

        // GameManager works on a fresh instance: the key and the rcon password come back from EltaVo.cfg.
        File.Delete(cfgPath);
        // The catalog is looked up by the recipe Id here, where FullName was used above; both
        // resolve the same recipe.
        ServerForgeCatalog.Get(recipe.Id, new ServerConfig(config.ServerID)).CreateServerCFG();
        Assert.Equal(cfg, File.ReadAllText(cfgPath));

        // An install only counts as valid once server/FXServer.exe exists in serverfiles.
        Assert.False(server.IsInstallValid());
        Directory.CreateDirectory(ServerPath.GetServersServerFiles(config.ServerID, "server"));
        File.WriteAllText(ServerPath.GetServersServerFiles(config.ServerID, "server", "FXServer.exe"), "");
        Assert.True(server.IsInstallValid());
    }

    [Fact]
    public void EmptiedPortBoxSavesTheRecipesPort()
    {
        using var root = new TempServersRoot();
        var recipe = ServerForgeCatalog.FindById("fivem");
        var config = new ServerConfig();
        config.CreateServerDirectory();
        var server = ServerForgeCatalog.Get(recipe.FullName, config);

        // As the compiler window saves a blank port box.
        server.SetPort("");
        config.ServerPort = config.GetAvailablePort(server.Port, server.PortIncrements);
        config.SetData(recipe.FullName, "Forge Test", server);
        server.CreateServerCFG();

        // The saved port equals the recipe's DefaultPort, and the endpoint line in server.cfg uses
        // it too.
        Assert.Equal(recipe.DefaultPort, config.ServerPort);
        Assert.Contains($"endpoint_add_tcp \"0.0.0.0:{recipe.DefaultPort}\"",
            File.ReadAllText(ServerPath.GetServersServerFiles(config.ServerID, "cfx-server-data", "server.cfg")));
    }

    [Fact]
    public void MariaDbRecipesInitialiseStartAndFillTheirDatabasesInTheBuild()
    {
        using var root = new TempServersRoot();
        var config = new ServerConfig();

        // An empty stage list, so only the recipe's own steps appear in the script.
        string script = new ForgeCompiledServer(config, ServerForgeCatalog.FindById("azerothcore")).BuildInstallScript([]);
        // The MariaDB data directory is initialised only if missing, the server is bound to
        // loopback on 3306, and each database is created idempotently; single quotes inside the
        // SQL are doubled for the PowerShell string.
        foreach (var part in new[] { "if (-not (Test-Path (Join-Path ", "'mariadb-install-db.exe') '--datadir=", "--port=3306 --bind-address=127.0.0.1",
                     "Start-Process -FilePath ", "CREATE DATABASE IF NOT EXISTS `acore_auth`;", "CREATE DATABASE IF NOT EXISTS `acore_characters`;",
                     "CREATE USER IF NOT EXISTS ''acore''@''%'' IDENTIFIED BY ''acore'';", "GRANT ALL PRIVILEGES ON `acore_world`.* TO ''acore''@''%'';" })
            Assert.Contains(part, script);
        // The database user is created once, even though grants are issued for several databases.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(script, "CREATE USER"));

        // A recipe without mariadb gets none of it; one whose config names no database still gets MariaDB started.
        Assert.DoesNotContain("mariadb", new ForgeCompiledServer(config, ServerForgeCatalog.FindById("fivem")).BuildInstallScript([]), StringComparison.OrdinalIgnoreCase);
        string l2j = new ForgeCompiledServer(config, ServerForgeCatalog.FindById("l2j")).BuildInstallScript([]);
        // A recipe with MariaDB but no named databases still gets the server started, with no
        // CREATE statements.
        Assert.Contains("Start-Process -FilePath ", l2j);
        Assert.DoesNotContain("CREATE", l2j);
    }

    [Fact]
    public void InstallScriptHasThePreludeStagesAndTheRecipesBuild()
    {
        using var root = new TempServersRoot();
        var config = new ServerConfig();
        var fivem = ServerForgeCatalog.FindById("fivem");

        // The stage line contains an apostrophe, to check that it is escaped as a doubled quote
        // inside a single-quoted PowerShell string.
        string script = new ForgeCompiledServer(config, fivem).BuildInstallScript(new[] { "[FORGE] git: it's ready" });
        foreach (var part in new[] { "function Invoke-ForgeDownload", "function Expand-ForgeArchive", "function Invoke-GitHubReleaseExtract",
                     "$ForgeHeaders = @{", "$GitExe = ", "[FORGE STAGE 1", "[FORGE STAGE 2", "progress: 100", "'[FORGE] git: it''s ready'", fivem.CustomBuildScript.Trim() })
            Assert.Contains(part, script);
        // The install directory is the slot's serverfiles folder.
        Assert.Contains($"$InstallDir = '{ServerPath.GetServersServerFiles(config.ServerID)}'", script);

        // Without a build body: the GitHub release, or a clone built by the recipe's engine.
        string release = new ForgeCompiledServer(config, ServerForgeCatalog.FindById("openmp")).BuildInstallScript([]);
        // Without a build body, this recipe downloads and extracts a release asset matching the
        // pattern.
        Assert.Contains("Invoke-GitHubReleaseExtract -Repo 'openmultiplayer/open.mp' -Pattern '*win-x86.zip' -Dest $InstallDir", release);
        string dotnet = new ForgeCompiledServer(config, ServerForgeCatalog.FindById("nexusforever")).BuildInstallScript([]);
        // This recipe instead clones the repository's master branch, with submodules, straight
        // into the install directory.
        Assert.Contains("clone --depth 1 --recurse-submodules -b 'master' 'https://github.com/NexusForever/NexusForever.git' $InstallDir", dotnet);
        // The project is found by its .csproj name and published into a publish folder under the
        // install directory.
        Assert.Contains("-Filter 'NexusForever.WorldServer.csproj'", dotnet);
        Assert.Contains("-o (Join-Path $InstallDir 'publish')", dotnet);
    }

    [Fact]
    public void TxAdminPinIsTakenFromThePinLineOrTheLineAfterThePrompt()
    {
        using var root = new TempServersRoot();
        var server = new ForgeCompiledServer(new ServerConfig("7"), ServerForgeCatalog.FindById("fivem"));
        var pins = new List<(string, string)>();
        Action<string, string> handler = (id, pin) => pins.Add((id, pin));
        ForgeCompiledServer.TxAdminPinDetected += handler;
        try
        {
            // The URL line has no PIN in it, so nothing is reported.
            server.ScanForTxAdminPin("[txAdmin] │     http://192.168.1.10:40120/     │");
            // After the prompt line, the next line's number, 1234, is taken as the PIN.
            server.ScanForTxAdminPin("[txAdmin] │ Use the PIN below to register:     │");
            server.ScanForTxAdminPin("[txAdmin] │               1234                 │");
            // A second number after the PIN line is not reported, because only the single line
            // after the prompt is read.
            server.ScanForTxAdminPin("[txAdmin] │               2024                 │");
            // ANSI color codes around the tag do not stop the "PIN:" form from matching.
            server.ScanForTxAdminPin("\u001b[32m[txAdmin]\u001b[0m Master account PIN: 5678");
        }
        finally
        {
            // The event is static, so the handler is removed to keep it from collecting PINs in
            // other tests.
            ForgeCompiledServer.TxAdminPinDetected -= handler;
        }
        // Each PIN is reported with the server ID of the slot, 7.
        Assert.Equal(new[] { ("7", "1234"), ("7", "5678") }, pins);
    }
}
