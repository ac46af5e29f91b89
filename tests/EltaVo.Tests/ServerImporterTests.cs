/*
 * Tests ServerImporter, which scans a folder laid out by an older program and imports the servers
 * found there, and which validates and imports single launchers. Each test builds files in its own
 * temp folder through Write. The import tests predict their slot with new ServerConfig().ServerID
 * and delete that slot afterwards, since they write to the configured servers root.
 */
using EltaVo.Daemon;
using EltaVo.Functions;
using EltaVo.GameServer;
using Xunit;

public class ServerImporterTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "eltavo_import_" + Guid.NewGuid().ToString("N"));

    public ServerImporterTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Creates any missing parent folders before writing, so nested paths can be set up in one
    /// call.
    /// </summary>
    private string Write(string relative, string content = "")
    {
        string path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task Scan_OldProgramFolder_FindsManagedCustomAndDayZServers()
    {
        // Slot 1 has an EltaVo.cfg, so its game, name and ports come from that file.
        Write("old/servers/1/configs/EltaVo.cfg", "servergame=\"Rust Dedicated Server\"\nservername=\"Old Rust\"\nserverport=\"28015\"\nserverqueryport=\"28016\"");
        Directory.CreateDirectory(Path.Combine(_dir, "old/servers/1/serverfiles"));
        // Slot 2 has only a batch launcher and is reported as a CUSTOM server.
        string launcher = Write("old/servers/2/start.bat", "@echo off");
        // Slot 3 is recognised as DayZ by its executable; the name is read from serverDZ.cfg and
        // the port from omega.cfg.
        Write("old/servers/3/DayZServer_x64.exe");
        Write("old/servers/3/serverDZ.cfg", "hostname = \"My DayZ\";");
        Write("old/servers/3/omega.cfg", "{\"server\":{\"gameport\":2402}}");
        // An empty slot folder is not reported at all.
        Directory.CreateDirectory(Path.Combine(_dir, "old/servers/4"));

        var found = ServerImporter.ScanBravaniaServers(Path.Combine(_dir, "old")).OrderBy(s => s.OriginalId).ToList();

        Assert.Equal(new[] { "1", "2", "3" }, found.Select(s => s.OriginalId));
        Assert.Equal(("Rust Dedicated Server", "Old Rust", "28015", "28016", true),
            (found[0].Game, found[0].Name, found[0].Port, found[0].QueryPort, found[0].HasServerFiles));
        Assert.Equal(CUSTOM.FullName, found[1].Game);
        Assert.Equal(("My DayZ", "2402", "27116"), (found[2].Name, found[2].Port, found[2].QueryPort));
        Assert.Equal(found[2].Game, SteamServerCatalog.FindByGame(found[2].Game)?.FullName);

        // The standalone custom folder gets the launcher it was found by, or it could never start.
        string id = new ServerConfig().ServerID;
        try
        {
            // The list reload at the end names WPF and fails here; the slot is written before it.
            await ServerImporter.ImportBravaniaServerAsync(found[1], copyFiles: true);
            Assert.Equal(CUSTOM.FullName, new ServerConfig(id).ServerGame);
            var custom = CustomSettings.Load(id);
            // The launcher found in slot 2 becomes the executable, and the original folder stays
            // its working directory.
            Assert.Equal((Path.GetFullPath(launcher), found[1].FolderPath), (Path.GetFullPath(custom.Executable), custom.WorkingDirectory));
        }
        finally
        {
            if (Directory.Exists(ServerPath.GetServers(id))) Directory.Delete(ServerPath.GetServers(id), true);
        }
    }

    [Fact]
    public async Task ImportAsync_DayZLauncher_IsStoredUnderTheCatalogName()
    {
        string exe = Write("dayz/DayZServer_x64.exe");
        string id = new ServerConfig().ServerID;
        try
        {
            // As above, the config is written before the WPF list reload.
            await ServerImporter.ImportAsync(new ImportRequest("", exe));
            var config = new ServerConfig(id);
            // Stored under the catalog's FullName with DayZ's port 2302.
            Assert.Equal((SteamServerCatalog.FindByGame("DayZ Server")?.FullName, "2302"), (config.ServerGame, config.ServerPort));
        }
        finally
        {
            if (Directory.Exists(ServerPath.GetServers(id))) Directory.Delete(ServerPath.GetServers(id), true);
        }
    }

    [Fact]
    public async Task Validate_RejectsBadLaunchersPortsAndFolders()
    {
        string exe = Write("game/server.exe");
        Write("game/readme.txt");

        // Valid: an existing executable with port 27015 and an empty query port.
        Assert.Null(ServerImporter.Validate(new ImportRequest("Game", exe, Port: "27015", QueryPort: "")));
        // A bare file name is resolved against the given working directory, and the .txt extension
        // is rejected.
        Assert.StartsWith("Unsupported launcher type '.txt'", ServerImporter.Validate(new ImportRequest("Game", "readme.txt", Path.Combine(_dir, "game"))));
        // 70000 is above the highest TCP port, 65535.
        Assert.StartsWith("Port '70000'", ServerImporter.Validate(new ImportRequest("Game", exe, Port: "70000")));
        Assert.StartsWith("Port 'abc'", ServerImporter.Validate(new ImportRequest("Game", exe, QueryPort: "abc")));
        Assert.StartsWith("Working directory not found", ServerImporter.Validate(new ImportRequest("Game", exe, Path.Combine(_dir, "nowhere"))));

        // A missing launcher gives a failed result with no server ID, not an exception.
        var missing = await ServerImporter.ImportAsync(new ImportRequest("Game", Path.Combine(_dir, "nowhere", "server.exe")));
        Assert.Equal((false, null), (missing.Success, missing.ServerId));
        Assert.StartsWith("File not found", missing.Error);
        Assert.Equal("Source server folder not found.", (await ServerImporter.ImportBravaniaServerAsync(new DiscoveredBravaniaServer { FolderPath = Path.Combine(_dir, "nowhere") })).Error);
    }
}
