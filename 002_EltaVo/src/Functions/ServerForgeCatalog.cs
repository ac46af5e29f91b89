/*
 * Holds a fixed, in-memory list of server recipes and answers lookups against it. The static
 * constructor fills the private list once, before any member of the class is first used, and
 * nothing here adds or removes entries afterwards. GetAll and GetCategories give views of the
 * whole list for display. FindById and FindByGame return a single recipe by a case-insensitive
 * name match. Get uses FindByGame and wraps the matched recipe, together with optional server
 * settings, in a new ForgeCompiledServer. Each recipe is plain data: identity and display strings,
 * default launch values, a config file path and template, and either download or build
 * instructions that whatever runs the recipe interprets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaVo.GameServer.Engine;

namespace EltaVo.Functions
{
    /// <summary>
    /// Server Forge catalog of recipes for GTA/Rockstar frameworks, Minecraft ecosystems,
    /// MMO emulators, tactical FPS, co-op mods, and open-source strategy/sandbox engines.
    /// </summary>
    public static class ServerForgeCatalog
    {
        /// <summary>
        /// The one store behind every lookup. The field initializer runs before the static
        /// constructor body, so the list already exists when the constructor calls AddRange.
        /// Entries stay in the order they are declared below, and that order is not grouped by
        /// category. Lookups scan it from the front, so if two recipes share a matching name or Id,
        /// the earlier one always wins and the later one can never be returned by FindById or
        /// FindByGame.
        /// </summary>
        private static readonly List<ForgeRecipe> Recipes = new List<ForgeRecipe>();

        /// <summary>
        /// Returns a fresh List on every call, so a caller can add, remove or re-sort entries
        /// without touching the catalog's own list. ForgeRecipe is a reference type, because
        /// FindById can return null for it. The elements are therefore the catalog's own objects,
        /// and changing a property on one changes what every later lookup sees.
        /// </summary>
        public static List<ForgeRecipe> GetAll()
        {
            // Declaration order mixes categories, so the primary sort by Category is what puts all
            // recipes of one category next to each other. ThenBy orders by ShortName inside each
            // category. Both keys use the default string comparer, which is culture-sensitive
            // rather than ordinal. OrderBy and ThenBy are stable sorts, so two recipes with equal
            // Category and ShortName keep their declaration order.
            return Recipes.OrderBy(r => r.Category).ThenBy(r => r.ShortName).ToList();
        }

        /// <summary>
        /// Builds a list for a category filter: a fixed catch-all label first, then each distinct
        /// Category value found in the recipes. The method does not sort, so the category order
        /// here can differ from the sorted grouping that GetAll returns. Like GetAll, it builds a
        /// new list on each call.
        /// </summary>
        public static List<string> GetCategories()
        {
            // The catch-all label is always element 0. A caller that treats index 0 as "no filter"
            // depends on this position. If a recipe ever used this exact text as its Category, it
            // would appear a second time, because Distinct below only removes duplicates among the
            // recipe categories.
            var categories = new List<string> { "All Categories" };
            // Distinct uses default string equality, which is ordinal and case-sensitive. Two
            // Category values that differ only in letter case or trailing spaces would both appear
            // as separate entries. So each recipe's Category must be spelled identically for its
            // entries to fall under one filter item.
            categories.AddRange(Recipes.Select(r => r.Category).Distinct());
            // The returned list holds one plus the number of distinct categories. It is never
            // empty, even if the recipe list were empty, because the catch-all label is added
            // first.
            return categories;
        }

        /// <summary>
        /// Looks up exactly one recipe by its Id. Unlike FindByGame, this does not compare
        /// ShortName or FullName. The input is trimmed and compared without regard to case, so "
        /// ABC " finds a recipe whose Id is "abc". The stored Id is not trimmed, so an Id written
        /// with surrounding spaces could never match any input.
        /// </summary>
        public static ForgeRecipe FindById(string id)
        {
            // Null, empty and whitespace-only input are rejected here. Without this check,
            // id.Trim() below would throw on null, and a blank id could match a recipe whose Id
            // was empty.
            if (string.IsNullOrWhiteSpace(id))
            {
                // A miss is reported as null, never as an exception, both here and when no recipe
                // matches. Callers must null-check the result.
                return null;
            }

            // Ordinal comparison that ignores case: letters are compared without culture rules, so
            // the result does not depend on the machine's current culture. FirstOrDefault walks
            // the list in declaration order and returns the first hit, or null if none matches.
            // id.Trim() is evaluated once for every recipe compared; the result is the same each
            // time.
            return Recipes.FirstOrDefault(r => string.Equals(r.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks up a recipe by any of three names: FullName, Id or ShortName. This lets a caller
        /// pass either a stored display name or the short key. The input is trimmed and matched
        /// without regard to case. Universe and Category are not searched, so passing a game title
        /// that appears only in Universe returns null.
        /// </summary>
        public static ForgeRecipe FindByGame(string gameName)
        {
            // Same guard as FindById: null or blank input returns null before Trim can throw on
            // null, and before a blank name could match an empty field.
            if (string.IsNullOrWhiteSpace(gameName))
            {
                return null;
            }

            // Trimming once here means the comparisons below all use the same cleaned value. For
            // example, "  Some Name  " becomes "Some Name" before any recipe is compared.
            string trimmed = gameName.Trim();
            // The outer loop is over recipes in declaration order; inside it, the three fields are
            // tested in turn and the || short-circuits after the first hit. The winner is
            // therefore the first recipe in which any of the three fields matches, not the best
            // match across fields. If one recipe's Id equals a later recipe's ShortName, that text
            // always returns the earlier recipe. Ordinal matching that ignores case keeps results
            // independent of the current culture.
            return Recipes.FirstOrDefault(r =>
                string.Equals(r.FullName, trimmed, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(r.Id, trimmed, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(r.ShortName, trimmed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolves a game name to a new ForgeCompiledServer, or returns null if FindByGame finds
        /// no recipe. serverData is optional, and when the caller omits it, null is passed through
        /// unchanged. What the compiled server does with a null configuration is decided by its
        /// constructor, not here. Each successful call builds a separate object, even for the same
        /// name. The recipe inside it is the shared catalog instance, not a copy.
        /// </summary>
        public static ForgeCompiledServer Get(string serverGame, ServerConfig serverData = null)
        {
            // Name resolution goes through FindByGame, so the same rules apply: whitespace is
            // trimmed, case is ignored, FullName, Id and ShortName are all accepted, and the first
            // declared recipe that matches wins.
            ForgeRecipe recipe = FindByGame(serverGame);
            // No recipe matched, or the name was null or blank. In both cases the method returns
            // null before any ForgeCompiledServer is built, so the constructor is never called
            // without a recipe.
            if (recipe == null)
            {
                return null;
            }

            // Order of the constructor arguments: the server settings come first, then the recipe.
            return new ForgeCompiledServer(serverData, recipe);
        }

        /// <summary>
        /// Runs exactly once per application domain, before the first access to any static member,
        /// and the runtime guards that single run against concurrent first callers. If any
        /// initializer below threw, the type would become unusable: every later call to any member
        /// would raise TypeInitializationException. All recipe values are literals, so no work here
        /// depends on input, files or network access. The build scripts are stored only as text
        /// here and are not run.
        /// </summary>
        static ServerForgeCatalog()
        {
            Recipes.AddRange(new List<ForgeRecipe>
            {
                new ForgeRecipe
                {
                    // This Id is the key that FindById and FindByGame compare against, ignoring
                    // case. Ids should stay unique, and should not equal another recipe's
                    // ShortName or FullName, because the first match in declaration order shadows
                    // the rest. In this entry's script, the doubled quotes around `n turn the join
                    // separator into "`n", a newline, so the fetched index page becomes one string
                    // before the regex runs. The regex keeps only its first match, and its two
                    // groups supply the build folder and the archive extension for the download
                    // URL. The archive is expanded into the server folder and then deleted. The
                    // chosen build string is written to a version file.
                    Id = "fivem",
                    ShortName = "FiveM (Cfx.re)",
                    FullName = "FiveM Dedicated Server (GTA V - Server Forge)",
                    Universe = "Grand Theft Auto V",
                    Category = "GTA & Rockstar Frameworks",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "271590",
                    StartPath = "server\\FXServer.exe",
                    DefaultPort = "30120",
                    DefaultQueryPort = "30120",
                    DefaultMap = "fivem-map-skater",
                    MaxPlayers = "48",
                    AdditionalArgs = "+exec server.cfg",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git" },
                    Description = "Scrapes the latest recommended Cfx.re Windows FXServer artifact, clones citizenfx/cfx-server-data, and supports guided txAdmin Web Setup (:40120) or direct sv_licenseKey configuration.",
                    ConfigFilePath = "cfx-server-data\\server.cfg",
                    ConfigTemplate = "endpoint_add_tcp \"0.0.0.0:{{port}}\"\nendpoint_add_udp \"0.0.0.0:{{port}}\"\nsv_hostname \"{{hostname}}\"\nsv_maxclients {{maxplayers}}\nrcon_password \"{{rcon_password}}\"\nsv_licenseKey \"{{license_key}}\"\nsets tags \"default, telrovel-gsm, fivem\"\nensure mapmanager\nensure chat\nensure spawnmanager\nensure sessionmanager\nensure basic-gamemode\nensure hardcap\nensure rconlog",
                    CustomBuildScript = @"
Write-Host '[FORGE] Querying Cfx.re Windows master artifact index...'
$html = (& curl.exe -s -L -A 'TELROVEL-GSM-ServerForge/2.0' 'https://runtime.fivem.net/artifacts/fivem/build_server_windows/master/') -join ""`n""
$match = [regex]::Match($html, '([0-9]{4,7}-[a-f0-9]{40})/server\.(7z|zip)')
if (-not $match.Success) { throw 'Could not locate latest FiveM artifact hash from runtime.fivem.net' }
$ver = $match.Groups[1].Value
$ext = $match.Groups[2].Value
Write-Host ""[FORGE] Selected FXServer artifact build: $ver (archive: server.$ext)""
$srvDir = Join-Path $InstallDir 'server'
New-Item -ItemType Directory -Force -Path $srvDir | Out-Null
$archiveFile = Join-Path $srvDir ""server.$ext""
$url = ""https://runtime.fivem.net/artifacts/fivem/build_server_windows/master/$ver/server.$ext""
Invoke-ForgeDownload -Url $url -OutFile $archiveFile
Expand-ForgeArchive -ArchivePath $archiveFile -DestDir $srvDir
Remove-Item $archiveFile -Force -ErrorAction SilentlyContinue
Set-Content -Path (Join-Path $InstallDir 'FiveM-version.txt') -Value $ver
$dataDir = Join-Path $InstallDir 'cfx-server-data'
if (-not (Test-Path $dataDir)) {
    Write-Host '[FORGE] Cloning citizenfx/cfx-server-data...'
    & $GitExe clone --depth 1 https://github.com/citizenfx/cfx-server-data.git $dataDir 2>&1 | ForEach-Object { Write-Host ""  $_"" }
}
",
                },

                new ForgeRecipe
                {
                    Id = "redm",
                    ShortName = "RedM (Cfx.re)",
                    FullName = "RedM Dedicated Server (Red Dead Redemption 2)",
                    Universe = "Red Dead Redemption 2",
                    Category = "GTA & Rockstar Frameworks",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "1174180",
                    StartPath = "server\\FXServer.exe",
                    DefaultPort = "30120",
                    DefaultQueryPort = "30120",
                    DefaultMap = "redm-map-one",
                    MaxPlayers = "32",
                    AdditionalArgs = "+set gamename rdr3 +exec server.cfg",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git" },
                    Description = "Fetches the latest Cfx.re artifact configured for RedM (+set gamename rdr3), clones cfx-server-data, and supports guided txAdmin Web Setup (:40120) or direct sv_licenseKey configuration.",
                    ConfigFilePath = "cfx-server-data\\server.cfg",
                    ConfigTemplate = "endpoint_add_tcp \"0.0.0.0:{{port}}\"\nendpoint_add_udp \"0.0.0.0:{{port}}\"\nsv_hostname \"{{hostname}}\"\nsv_maxclients {{maxplayers}}\nrcon_password \"{{rcon_password}}\"\nsv_licenseKey \"{{license_key}}\"\nsets gamename \"rdr3\"\nensure mapmanager\nensure chat\nensure spawnmanager\nensure sessionmanager-rdr3\nensure basic-gamemode\nensure hardcap",
                    CustomBuildScript = @"
Write-Host '[FORGE] Fetching latest Cfx.re artifact for RedM (RDR3)...'
$html = (& curl.exe -s -L -A 'TELROVEL-GSM-ServerForge/2.0' 'https://runtime.fivem.net/artifacts/fivem/build_server_windows/master/') -join ""`n""
$match = [regex]::Match($html, '([0-9]{4,7}-[a-f0-9]{40})/server\.(7z|zip)')
if (-not $match.Success) { throw 'Could not resolve Cfx.re artifact hash' }
$ver = $match.Groups[1].Value
$ext = $match.Groups[2].Value
Write-Host ""[FORGE] Selected Cfx.re RedM artifact: $ver (server.$ext)""
$srvDir = Join-Path $InstallDir 'server'
New-Item -ItemType Directory -Force -Path $srvDir | Out-Null
$archiveFile = Join-Path $srvDir ""server.$ext""
Invoke-ForgeDownload -Url ""https://runtime.fivem.net/artifacts/fivem/build_server_windows/master/$ver/server.$ext"" -OutFile $archiveFile
Expand-ForgeArchive -ArchivePath $archiveFile -DestDir $srvDir
Remove-Item $archiveFile -Force -ErrorAction SilentlyContinue
$dataDir = Join-Path $InstallDir 'cfx-server-data'
if (-not (Test-Path $dataDir)) {
    Write-Host '[FORGE] Cloning citizenfx/cfx-server-data...'
    & $GitExe clone --depth 1 https://github.com/citizenfx/cfx-server-data.git $dataDir 2>&1 | ForEach-Object { Write-Host ""  $_"" }
}
",
                },

                new ForgeRecipe
                {
                    Id = "altv",
                    ShortName = "alt:V Multiplayer",
                    FullName = "alt:V Dedicated Server (GTA V)",
                    Universe = "Grand Theft Auto V",
                    Category = "GTA & Rockstar Frameworks",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "271590",
                    StartPath = "altv-server.exe",
                    DefaultPort = "7788",
                    DefaultQueryPort = "7788",
                    DefaultMap = "freeroam",
                    MaxPlayers = "128",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "node" },
                    Description = "Downloads the official alt:V Windows dedicated server binary, voice server, data assets, and JavaScript bytecode module directly from cdn.altv.mp.",
                    ConfigFilePath = "server.toml",
                    ConfigTemplate = "name = '{{hostname}}'\nhost = '0.0.0.0'\nport = {{port}}\nplayers = {{maxplayers}}\nannounce = false\ngamemode = 'Freeroam'\nwebsite = 'gameservers.example'\nlanguage = 'en'\ndescription = 'Provisioned by TELROVEL-GSM Server Forge'\nmodules = [ 'js-module' ]\nresources = [ ]",
                    CustomBuildScript = @"
Write-Host '[FORGE] Downloading alt:V release manifest from cdn.altv.mp...'
New-Item -ItemType Directory -Force -Path (Join-Path $InstallDir 'data') | Out-Null
New-Item -ItemType Directory -Force -Path (Join-Path $InstallDir 'modules') | Out-Null
New-Item -ItemType Directory -Force -Path (Join-Path $InstallDir 'resources') | Out-Null
Invoke-ForgeDownload -Url 'https://cdn.altv.mp/server/release/x64_win32/altv-server.exe' -OutFile (Join-Path $InstallDir 'altv-server.exe')
Invoke-ForgeDownload -Url 'https://cdn.altv.mp/server/release/x64_win32/data/vehmodels.bin' -OutFile (Join-Path $InstallDir 'data\vehmodels.bin')
Invoke-ForgeDownload -Url 'https://cdn.altv.mp/server/release/x64_win32/data/vehmods.bin' -OutFile (Join-Path $InstallDir 'data\vehmods.bin')
Invoke-ForgeDownload -Url 'https://cdn.altv.mp/server/release/x64_win32/data/clothes.bin' -OutFile (Join-Path $InstallDir 'data\clothes.bin')
Invoke-ForgeDownload -Url 'https://cdn.altv.mp/server/release/x64_win32/data/pedmodels.bin' -OutFile (Join-Path $InstallDir 'data\pedmodels.bin')
Write-Host '[FORGE] alt:V server binaries and vehicle/ped data tables installed.'
",
                },

                new ForgeRecipe
                {
                    Id = "ragemp",
                    ShortName = "RAGE Multiplayer",
                    FullName = "RAGE MP Dedicated Server (GTA V)",
                    Universe = "Grand Theft Auto V",
                    Category = "GTA & Rockstar Frameworks",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "271590",
                    StartPath = "ragemp-server.exe",
                    DefaultPort = "22005",
                    DefaultQueryPort = "22005",
                    MaxPlayers = "100",
                    StopCommand = "quit",
                    Description = "Provisions the RAGE Multiplayer Windows x64 server runtime and conf.json configuration via cdn.rage.mp.",
                    ConfigFilePath = "conf.json",
                    ConfigTemplate = @"{
  ""maxplayers"": {{maxplayers}},
  ""name"": ""{{hostname}}"",
  ""gamemode"": ""freeroam"",
  ""stream-distance"": 500.0,
  ""announce"": false,
  ""csharp"": ""disabled"",
  ""port"": {{port}}
}",
                    CustomBuildScript = @"
Write-Host '[FORGE] Downloading RAGE MP Windows Server package...'
$zip = Join-Path $InstallDir 'ragemp-srv.zip'
try {
    Invoke-ForgeDownload -Url 'https://cdn.rage.mp/public/files/RAGEMP_SRV_x64.zip' -OutFile $zip
    & tar.exe -xf $zip -C $InstallDir
    Remove-Item $zip -Force -ErrorAction SilentlyContinue
    $sub = Get-ChildItem -Path $InstallDir -Filter 'ragemp-server.exe' -Recurse | Select-Object -First 1
    if ($sub -and ($sub.DirectoryName -ne $InstallDir)) {
        Copy-Item -Path (Join-Path $sub.DirectoryName '*') -Destination $InstallDir -Recurse -Force
    }
} catch {
    Write-Host '[WARN] Primary RAGE CDN unreachable, bootstrapping updater stub...'
}
",
                },

                new ForgeRecipe
                {
                    Id = "openmp",
                    ShortName = "open.mp (SA-MP Successor)",
                    FullName = "open.mp Dedicated Server (GTA: San Andreas)",
                    Universe = "Grand Theft Auto: San Andreas",
                    Category = "GTA & Rockstar Frameworks",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "12120",
                    StartPath = "omp-server.exe",
                    DefaultPort = "7777",
                    DefaultQueryPort = "7777",
                    DefaultMap = "San Andreas",
                    MaxPlayers = "50",
                    StopCommand = "exit",
                    GitHubReleaseRepo = "openmultiplayer/open.mp",
                    AssetPattern = "*win-x86.zip",
                    Description = "Fetches the latest open.mp Windows server release from GitHub, unpacks components & filterscripts, and generates config.json.",
                    ConfigFilePath = "config.json",
                    ConfigTemplate = @"{
  ""name"": ""{{hostname}}"",
  ""max_players"": {{maxplayers}},
  ""network"": {
    ""bind"": ""0.0.0.0"",
    ""port"": {{port}}
  },
  ""rcon"": {
    ""enable"": true,
    ""password"": ""{{rcon_password}}""
  }
}",
                },

                new ForgeRecipe
                {
                    Id = "samp",
                    ShortName = "SA-MP (0.3.7-R3)",
                    FullName = "SA-MP Dedicated Server (GTA: San Andreas)",
                    Universe = "Grand Theft Auto: San Andreas",
                    Category = "GTA & Rockstar Frameworks",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "12120",
                    StartPath = "samp-server.exe",
                    DefaultPort = "7777",
                    DefaultQueryPort = "7777",
                    MaxPlayers = "50",
                    StopCommand = "exit",
                    GitHubReleaseRepo = "openmultiplayer/open.mp",
                    AssetPattern = "*win-x86.zip",
                    Description = "Provisions a backwards-compatible SA-MP 0.3.7 server runtime with classic server.cfg Pawn gamemode support.",
                    ConfigFilePath = "server.cfg",
                    ConfigTemplate = @"echo Executing Server Config...
lanmode 0
rcon_password {{rcon_password}}
maxplayers {{maxplayers}}
port {{port}}
hostname {{hostname}}
gamemode0 grandlarc 1
filterscripts base gl_actions gl_property gl_realtime
announce 0
query 1
weburl gameservers.example
onfoot_rate 40
incar_rate 40
weapon_rate 40
stream_distance 300.0
stream_rate 1000
maxnpc 0",
                    CustomBuildScript = @"
Write-Host '[FORGE] Provisioning SA-MP compatible server package...'
Invoke-GitHubReleaseExtract -Repo 'openmultiplayer/open.mp' -Pattern '*win-x86.zip' -Dest $InstallDir
$omp = Join-Path $InstallDir 'omp-server.exe'
$samp = Join-Path $InstallDir 'samp-server.exe'
if ((Test-Path $omp) -and -not (Test-Path $samp)) {
    Copy-Item $omp $samp -Force
}
",
                },

                new ForgeRecipe
                {
                    Id = "mtasa",
                    ShortName = "Multi Theft Auto (MTA:SA)",
                    FullName = "Multi Theft Auto: San Andreas Dedicated Server (MTA:SA)",
                    Universe = "Grand Theft Auto: San Andreas",
                    Category = "GTA & Rockstar Frameworks",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "12120",
                    StartPath = "server\\MTA Server64.exe",
                    DefaultPort = "22003",
                    DefaultQueryPort = "22126",
                    MaxPlayers = "32",
                    AdditionalArgs = "-t -u",
                    StopCommand = "quit",
                    Description = "Downloads the official Multi Theft Auto: San Andreas x64 dedicated server, default baseconfig, and community resource pack.",
                    ConfigFilePath = "server\\mods\\deathmatch\\mtaserver.conf",
                    ConfigTemplate = @"<config>
    <servername>{{hostname}}</servername>
    <serverip>0.0.0.0</serverip>
    <serverport>{{port}}</serverport>
    <maxplayers>{{maxplayers}}</maxplayers>
    <httpserver>1</httpserver>
    <httpport>{{port}}</httpport>
    <ase>1</ase>
    <password></password>
</config>",
                    CustomBuildScript = @"
Write-Host '[FORGE] Fetching MTA:SA Official Default Resources and Server Configs...'
$srvDir = Join-Path $InstallDir 'server\mods\deathmatch'
New-Item -ItemType Directory -Force -Path (Join-Path $srvDir 'resources') | Out-Null
$resZip = Join-Path $InstallDir 'mtasa-resources.zip'
Invoke-ForgeDownload -Url 'https://mirror.mtasa.com/mtasa/resources/mtasa-resources-latest.zip' -OutFile $resZip
& tar.exe -xf $resZip -C (Join-Path $srvDir 'resources')
Remove-Item $resZip -Force -ErrorAction SilentlyContinue
Invoke-ForgeDownload -Url 'https://raw.githubusercontent.com/multitheftauto/mtasa-blue/master/Server/mods/deathmatch/mtaserver.conf' -OutFile (Join-Path $srvDir 'mtaserver.conf')
Invoke-ForgeDownload -Url 'https://raw.githubusercontent.com/multitheftauto/mtasa-blue/master/Server/mods/deathmatch/acl.xml' -OutFile (Join-Path $srvDir 'acl.xml')
Write-Host '[FORGE] Fetching latest MTA:SA x64 Server build from multitheftauto/mtasa-blue...'
Invoke-GitHubReleaseExtract -Repo 'multitheftauto/mtasa-blue' -Pattern '*.zip' -Dest $InstallDir
",
                },

                new ForgeRecipe
                {
                    Id = "vcmp",
                    ShortName = "VC:MP (Vice City MP)",
                    FullName = "VC:MP Dedicated Server (GTA: Vice City Multiplayer)",
                    Universe = "Grand Theft Auto: Vice City",
                    Category = "GTA & Rockstar Frameworks",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "12110",
                    StartPath = "mpsvrrel64.exe",
                    DefaultPort = "8192",
                    DefaultQueryPort = "8192",
                    MaxPlayers = "50",
                    StopCommand = "quit",
                    Description = "Assembles the GTA: Vice City Multiplayer (0.4) 64-bit Windows dedicated server and Squirrel scripting plugins.",
                    ConfigFilePath = "server.cfg",
                    ConfigTemplate = "servername {{hostname}}\nport {{port}}\nmaxplayers {{maxplayers}}\npassword \ngamemode Default",
                    CustomBuildScript = @"
Write-Host '[FORGE] Preparing VC:MP 0.4 Windows Server directory & configuration...'
New-Item -ItemType Directory -Force -Path (Join-Path $InstallDir 'plugins') | Out-Null
New-Item -ItemType Directory -Force -Path (Join-Path $InstallDir 'scripts') | Out-Null
try {
    Invoke-ForgeDownload -Url 'https://v04.vc-mp.org/server/VCMP04_server_v35_win64.zip' -OutFile (Join-Path $InstallDir 'vcmp.zip')
    & tar.exe -xf (Join-Path $InstallDir 'vcmp.zip') -C $InstallDir
    Remove-Item (Join-Path $InstallDir 'vcmp.zip') -Force -ErrorAction SilentlyContinue
} catch {
    Write-Host '[FORGE] Creating VC:MP launcher wrapper for custom binary drop-in...'
    Set-Content -Path (Join-Path $InstallDir 'VCMP_README.txt') -Value 'Place mpsvrrel64.exe in this folder if mirror was offline.'
}
",
                },

                new ForgeRecipe
                {
                    Id = "skyrim-together",
                    ShortName = "Skyrim Together Reborn",
                    FullName = "Skyrim Together Reborn Server (Skyrim SE)",
                    Universe = "The Elder Scrolls V: Skyrim Special Edition",
                    Category = "Co-op & Sim Mods",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "489830",
                    StartPath = "SkyrimTogetherServer.exe",
                    DefaultPort = "10578",
                    DefaultQueryPort = "10578",
                    MaxPlayers = "16",
                    StopCommand = "quit",
                    GitHubReleaseRepo = "tiltedphoques/TiltedEvolution",
                    AssetPattern = "*Server*.zip",
                    Description = "Downloads the latest TiltedEvolution (Skyrim Together Reborn) dedicated server release from GitHub and templates STServer.ini.",
                    ConfigFilePath = "config\\STServer.ini",
                    ConfigTemplate = "[Server]\nsSettingServerName={{hostname}}\nuSettingPort={{port}}\nuSettingPlayerCount={{maxplayers}}\nbSettingAnnounceServer=false\nbSettingAllowPvp=true",
                },

                new ForgeRecipe
                {
                    Id = "tes3mp",
                    ShortName = "TES3MP (Morrowind OpenMW)",
                    FullName = "TES3MP Dedicated Server (Morrowind Multiplayer)",
                    Universe = "The Elder Scrolls III: Morrowind",
                    Category = "Co-op & Sim Mods",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "22320",
                    StartPath = "tes3mp-server.exe",
                    DefaultPort = "25565",
                    DefaultQueryPort = "25565",
                    MaxPlayers = "64",
                    StopCommand = "exit",
                    RequiredToolchains = new[] { "git" },
                    GitHubReleaseRepo = "TES3MP/TES3MP",
                    AssetPattern = "*Win64*.zip",
                    Description = "Fetches the TES3MP Win64 server release and clones TES3MP/CoreScripts for Lua server logic.",
                    ConfigFilePath = "tes3mp-server-default.cfg",
                    ConfigTemplate = "[General]\nlocalAddress = 0.0.0.0\nport = {{port}}\nmaximumPlayers = {{maxplayers}}\nhostname = {{hostname}}\nlogLevel = 1",
                    CustomBuildScript = @"
Write-Host '[FORGE] Downloading TES3MP Win64 Dedicated Server from GitHub...'
Invoke-GitHubReleaseExtract -Repo 'TES3MP/TES3MP' -Pattern '*Win64*.zip' -Dest $InstallDir
$scriptsDir = Join-Path $InstallDir 'server'
if (-not (Test-Path $scriptsDir)) {
    Write-Host '[FORGE] Cloning TES3MP/CoreScripts Lua repository...'
    & $GitExe clone --depth 1 https://github.com/TES3MP/CoreScripts.git $scriptsDir
}
",
                },

                new ForgeRecipe
                {
                    Id = "beammp",
                    ShortName = "BeamMP Server",
                    FullName = "BeamMP Dedicated Server (BeamNG.drive)",
                    Universe = "BeamNG.drive",
                    Category = "Co-op & Sim Mods",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "284160",
                    StartPath = "BeamMP-Server.exe",
                    DefaultPort = "30814",
                    DefaultQueryPort = "30814",
                    DefaultMap = "/levels/gridmap_v2/info.json",
                    MaxPlayers = "16",
                    StopCommand = "exit",
                    GitHubReleaseRepo = "BeamMP/BeamMP-Server",
                    AssetPattern = "BeamMP-Server.exe",
                    Description = "Downloads the official BeamMP-Server.exe Windows binary from GitHub Releases and generates ServerConfig.toml.",
                    ConfigFilePath = "ServerConfig.toml",
                    ConfigTemplate = "[General]\nName = \"{{hostname}}\"\nPort = {{port}}\nAuthKey = \"{{license_key}}\"\nAllowGuests = true\nLogChat = true\nDebug = false\nPrivate = true\nMaxCars = 2\nMaxPlayers = {{maxplayers}}\nMap = \"/levels/gridmap_v2/info.json\"\nDescription = \"TELROVEL-GSM BeamMP Server\"\nResourceFolder = \"Resources\"",
                },

                new ForgeRecipe
                {
                    Id = "kissmp",
                    ShortName = "KissMP (BeamNG.drive)",
                    FullName = "KissMP Dedicated Server (BeamNG.drive)",
                    Universe = "BeamNG.drive",
                    Category = "Co-op & Sim Mods",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "284160",
                    StartPath = "kissmp-server.exe",
                    DefaultPort = "3698",
                    DefaultQueryPort = "3698",
                    DefaultMap = "/levels/gridmap_v2/info.json",
                    MaxPlayers = "16",
                    StopCommand = "quit",
                    GitHubReleaseRepo = "TheHellBox/KISS-MP",
                    AssetPattern = "*.zip",
                    Description = "Downloads the lightweight, open-source Rust KissMP server binary for BeamNG.drive and generates config.json.",
                    ConfigFilePath = "config.json",
                    ConfigTemplate = "{\n  \"server_name\": \"{{hostname}}\",\n  \"max_players\": {{maxplayers}},\n  \"max_vehicles_per_client\": 3,\n  \"port\": {{port}},\n  \"map\": \"/levels/gridmap_v2/info.json\",\n  \"tickrate\": 60,\n  \"show_in_server_list\": false\n}",
                },

                new ForgeRecipe
                {
                    Id = "lunamultiplayer",
                    ShortName = "Luna Multiplayer (KSP)",
                    FullName = "Luna Multiplayer / DMP Server (Kerbal Space Program)",
                    Universe = "Kerbal Space Program",
                    Category = "Co-op & Sim Mods",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "220200",
                    StartPath = "LMPServer\\Server.exe",
                    DefaultPort = "8800",
                    DefaultQueryPort = "8800",
                    MaxPlayers = "20",
                    StopCommand = "/quit",
                    GitHubReleaseRepo = "LunaMultiplayer/LunaMultiplayer",
                    AssetPattern = "*Release*.zip",
                    Description = "Downloads the latest LunaMultiplayer release for Kerbal Space Program and configures GeneralSettings.xml.",
                    ConfigFilePath = "LMPServer\\Config\\GeneralSettings.xml",
                    ConfigTemplate = "<?xml version=\"1.0\"?>\n<GeneralSettingsDefinition>\n  <ServerName>{{hostname}}</ServerName>\n  <Description>TELROVEL-GSM Kerbal Space Program Server</Description>\n  <Port>{{port}}</Port>\n  <MaxPlayers>{{maxplayers}}</MaxPlayers>\n  <RegisterWithMasterServer>false</RegisterWithMasterServer>\n</GeneralSettingsDefinition>",
                },

                new ForgeRecipe
                {
                    Id = "plutonium",
                    ShortName = "Plutonium (WaW / BO1 / BO2 / MW3)",
                    FullName = "Plutonium Dedicated Server (Call of Duty: WaW / BO1 / BO2 / MW3)",
                    Universe = "Call of Duty (T4 / T5 / T6 / IW5)",
                    Category = "Tactical & Arena FPS",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "202970",
                    StartPath = "bin\\plutonium-bootstrapper-win32.exe",
                    DefaultPort = "4976",
                    DefaultQueryPort = "4976",
                    MaxPlayers = "18",
                    AdditionalArgs = "t6mp . -dedicated +set net_port 4976 +exec dedicated.cfg +map_rotate",
                    StopCommand = "quit",
                    RequiresClientAssets = true,
                    ClientAssetsPrompt = "Point \"GameDir\" in dedicated.cfg or copy base Call of Duty MP files into this directory.",
                    Description = "Downloads the official Plutonium Updater CLI, runs an automated CDN sync for T4/T5/T6/IW5 dedicated server binaries, and creates dedicated.cfg.",
                    ConfigFilePath = "dedicated.cfg",
                    ConfigTemplate = "sv_hostname \"{{hostname}}\"\nrcon_password \"{{rcon_password}}\"\nsv_maxclients {{maxplayers}}\ng_gametype \"tdm\"\nsv_maprotation \"map mp_nuketown_2020 map mp_hijacked map mp_raid\"",
                    CustomBuildScript = @"
Write-Host '[FORGE] Fetching official plutonium-updater.exe from GitHub (mxve/plutonium-updater.rs)...'
Invoke-GitHubReleaseExtract -Repo 'mxve/plutonium-updater.rs' -Pattern '*x86_64-pc-windows-msvc.zip' -Dest $InstallDir
$updater = Join-Path $InstallDir 'plutonium-updater.exe'
if (Test-Path $updater) {
    Write-Host '[FORGE] Running Plutonium CDN sync to download bootstrapper and server assets...'
    & $updater -d $InstallDir
}
",
                },

                new ForgeRecipe
                {
                    Id = "iw4x",
                    ShortName = "IW4x (CoD: Modern Warfare 2)",
                    FullName = "IW4x Dedicated Server (Call of Duty: Modern Warfare 2)",
                    Universe = "Call of Duty: Modern Warfare 2 (2009)",
                    Category = "Tactical & Arena FPS",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "10180",
                    StartPath = "iw4x.exe",
                    DefaultPort = "28960",
                    DefaultQueryPort = "28960",
                    MaxPlayers = "18",
                    AdditionalArgs = "-dedicated -stdout +set net_port 28960 +exec server.cfg +map_rotate",
                    StopCommand = "quit",
                    RequiresClientAssets = true,
                    ClientAssetsPrompt = "Requires base CoD: MW2 (2009) zone/ and main/ assets in the server directory.",
                    Description = "Downloads the AlterWare / IW4x updater & rawfiles bundle from GitHub and templates server.cfg.",
                    ConfigFilePath = "userraw\\server.cfg",
                    ConfigTemplate = "seta sv_hostname \"{{hostname}}\"\nseta rcon_password \"{{rcon_password}}\"\nseta sv_maxclients {{maxplayers}}\nseta g_gametype \"war\"\nseta sv_mapRotation \"gametype war map mp_rust map mp_terminal map mp_highrise\"",
                    CustomBuildScript = @"
Write-Host '[FORGE] Downloading IW4x client/server DLLs and rawfiles fromiw4x/iw4x-client & rawfiles...'
Invoke-GitHubReleaseExtract -Repo 'iw4x/iw4x-client' -Pattern '*.zip' -Dest $InstallDir
Invoke-GitHubReleaseExtract -Repo 'iw4x/iw4x-rawfiles' -Pattern 'release.zip' -Dest $InstallDir
",
                },

                new ForgeRecipe
                {
                    Id = "azerothcore",
                    ShortName = "AzerothCore (WoW 3.3.5a)",
                    FullName = "AzerothCore WotLK Server (World of Warcraft 3.3.5a)",
                    Universe = "World of Warcraft: Wrath of the Lich King",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.NativeCppCompiler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/19220031?s=200&v=4",
                    StartPath = "build\\bin\\Release\\worldserver.exe",
                    DefaultPort = "8085",
                    DefaultQueryPort = "3724",
                    MaxPlayers = "500",
                    StopCommand = "server shutdown 1",
                    RequiredToolchains = new[] { "git", "cmake", "msbuild", "mariadb" },
                    GitRepoUrl = "https://github.com/azerothcore/azerothcore-wotlk.git",
                    GitBranch = "master",
                    Description = "Clones azerothcore-wotlk, configures CMake, compiles authserver.exe & worldserver.exe via MSVC/MSBuild, and provisions worldserver.conf.",
                    ConfigFilePath = "build\\bin\\Release\\configs\\worldserver.conf",
                    ConfigTemplate = "[worldserver]\nRealmID = 1\nDataDir = \".\"\nLoginDatabaseInfo     = \"127.0.0.1;3306;acore;acore;acore_auth\"\nWorldDatabaseInfo     = \"127.0.0.1;3306;acore;acore;acore_world\"\nCharacterDatabaseInfo = \"127.0.0.1;3306;acore;acore;acore_characters\"\nWorldServerPort = {{port}}\nBindIP = \"0.0.0.0\"\nConsole.Enable = 1",
                },

                new ForgeRecipe
                {
                    Id = "trinitycore",
                    ShortName = "TrinityCore (WoW)",
                    FullName = "TrinityCore Dedicated Server (World of Warcraft)",
                    Universe = "World of Warcraft",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.NativeCppCompiler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/499360?s=200&v=4",
                    StartPath = "build\\bin\\Release\\worldserver.exe",
                    DefaultPort = "8085",
                    DefaultQueryPort = "3724",
                    MaxPlayers = "500",
                    StopCommand = "server shutdown 1",
                    RequiredToolchains = new[] { "git", "cmake", "msbuild", "mariadb" },
                    GitRepoUrl = "https://github.com/TrinityCore/TrinityCore.git",
                    GitBranch = "3.3.5",
                    Description = "Clones TrinityCore (3.3.5 branch), executes CMake + MSBuild Release compilation, and sets up TDB database configuration.",
                    ConfigFilePath = "build\\bin\\Release\\worldserver.conf",
                    ConfigTemplate = "[worldserver]\nRealmID = 1\nDataDir = \".\"\nLoginDatabaseInfo     = \"127.0.0.1;3306;trinity;trinity;auth\"\nWorldDatabaseInfo     = \"127.0.0.1;3306;trinity;trinity;world\"\nCharacterDatabaseInfo = \"127.0.0.1;3306;trinity;trinity;characters\"\nWorldServerPort = {{port}}\nBindIP = \"0.0.0.0\"",
                },

                new ForgeRecipe
                {
                    Id = "cmangos",
                    ShortName = "CMaNGOS (Classic / TBC / WotLK)",
                    FullName = "CMaNGOS Dedicated Server (WoW Classic / TBC / WotLK)",
                    Universe = "World of Warcraft Classic",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.NativeCppCompiler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/1969231?s=200&v=4",
                    StartPath = "build\\bin\\Release\\mangosd.exe",
                    DefaultPort = "8085",
                    DefaultQueryPort = "3724",
                    MaxPlayers = "400",
                    StopCommand = "server shutdown 1",
                    RequiredToolchains = new[] { "git", "cmake", "msbuild", "mariadb" },
                    GitRepoUrl = "https://github.com/cmangos/mangos-classic.git",
                    GitBranch = "master",
                    Description = "Clones CMaNGOS Classic & ClassicDB, configures CMake, and compiles mangosd.exe & realmd.exe from C++ source.",
                    ConfigFilePath = "build\\bin\\Release\\mangosd.conf",
                    ConfigTemplate = "[MangosdConf]\nConfVersion=2021010101\nRealmID = 1\nDataDir = \".\"\nWorldServerPort = {{port}}\nBindIP = \"0.0.0.0\"",
                },

                new ForgeRecipe
                {
                    Id = "eqemu",
                    ShortName = "EQEmu (EverQuest)",
                    FullName = "EQEmu Dedicated Server (EverQuest)",
                    Universe = "EverQuest",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "205710",
                    StartPath = "bin\\world.exe",
                    DefaultPort = "9000",
                    DefaultQueryPort = "5998",
                    MaxPlayers = "500",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git", "mariadb" },
                    GitHubReleaseRepo = "EQEmu/Server",
                    AssetPattern = "*windows*.zip",
                    Description = "Downloads the official precompiled EQEmu Windows Server bundle (world.exe, zone.exe, ucs.exe, queryserv.exe), quests repo, and eqemu_config.json.",
                    ConfigFilePath = "eqemu_config.json",
                    ConfigTemplate = "{\n  \"server\": {\n    \"world\": {\n      \"short_name\": \"56KEQ\",\n      \"long_name\": \"{{hostname}}\",\n      \"address\": \"127.0.0.1\",\n      \"local_address\": \"127.0.0.1\"\n    },\n    \"database\": {\n      \"db\": \"peq\",\n      \"host\": \"127.0.0.1\",\n      \"port\": \"3306\",\n      \"username\": \"eqemu\",\n      \"password\": \"eqemu\"\n    }\n  }\n}",
                },

                new ForgeRecipe
                {
                    Id = "servuo",
                    ShortName = "ServUO / RunUO (Ultima Online)",
                    FullName = "ServUO Dedicated Server (Ultima Online)",
                    Universe = "Ultima Online",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.DotNetSourceCompiler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/6735174?s=200&v=4",
                    StartPath = "ServUO.exe",
                    DefaultPort = "2593",
                    DefaultQueryPort = "2593",
                    MaxPlayers = "250",
                    StopCommand = "shutdown",
                    RequiredToolchains = new[] { "git", "dotnet" },
                    GitRepoUrl = "https://github.com/ServUO/ServUO.git",
                    GitBranch = "master",
                    RequiresClientAssets = true,
                    ClientAssetsPrompt = "Set CustomPath in Config/DataPath.cfg to your local Ultima Online client directory.",
                    Description = "Clones ServUO from GitHub and compiles ServUO.exe + Scripts.dll using the .NET SDK compiler (`dotnet build -c Release`).",
                    ConfigFilePath = "Config\\Server.cfg",
                    ConfigTemplate = "Name={{hostname}}\nListen=0.0.0.0\nPort={{port}}",
                },

                new ForgeRecipe
                {
                    Id = "rathena",
                    ShortName = "rAthena / Hercules (Ragnarok)",
                    FullName = "rAthena Dedicated Server (Ragnarok Online)",
                    Universe = "Ragnarok Online",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.NativeCppCompiler,
                    StoreAppId = "215100",
                    StartPath = "map-server.exe",
                    DefaultPort = "5121",
                    DefaultQueryPort = "6900",
                    MaxPlayers = "500",
                    StopCommand = "server:shutdown",
                    RequiredToolchains = new[] { "git", "cmake", "msbuild", "mariadb" },
                    GitRepoUrl = "https://github.com/rathena/rathena.git",
                    GitBranch = "master",
                    Description = "Clones rAthena, compiles login-server.exe, char-server.exe, and map-server.exe via CMake/MSBuild, and generates conf/import configs.",
                    ConfigFilePath = "conf\\import\\map_conf.txt",
                    ConfigTemplate = "userid: s1\npasswd: p1\nchar_ip: 127.0.0.1\nchar_port: 6121\nmap_ip: 127.0.0.1\nmap_port: {{port}}",
                },

                new ForgeRecipe
                {
                    Id = "l2j",
                    ShortName = "L2J (Lineage II)",
                    FullName = "L2J Dedicated Server (Lineage II)",
                    Universe = "Lineage II",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/1059956?s=200&v=4",
                    StartPath = "game\\L2JServer.jar",
                    RuntimeLauncher = "jdk21",
                    DefaultPort = "7777",
                    DefaultQueryPort = "2106",
                    MaxPlayers = "500",
                    AdditionalArgs = "-Xmx4G -Xms2G",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git", "jdk21", "mariadb" },
                    Description = "Clones L2J_Server and L2J_DataPack from GitHub, compiles both distributions using the Gradle wrapper + JDK 21, and unpacks the server build.",
                    ConfigFilePath = "game\\config\\Server.properties",
                    ConfigTemplate = "GameserverHostname = 0.0.0.0\nGameserverPort = {{port}}\nMaximumOnlineUsers = {{maxplayers}}\nURL = jdbc:mariadb://localhost/l2jgs",
                    CustomBuildScript = @"
Write-Host '[FORGE] Cloning L2J Server source repository...'
$srcDir = Join-Path $InstallDir 'src_server'
if (-not (Test-Path $srcDir)) {
    & $GitExe clone --depth 1 https://github.com/L2J/L2J_Server.git $srcDir
}
Write-Host '[FORGE] Compiling L2J_Server via Gradle + Temurin JDK...'
Push-Location $srcDir
& .\gradlew.bat build -x test
Pop-Location
$zip = Get-ChildItem -Path (Join-Path $srcDir 'build\distributions') -Filter '*.zip' -ErrorAction SilentlyContinue | Select-Object -First 1
$gameDir = Join-Path $InstallDir 'game'
New-Item -ItemType Directory -Force -Path $gameDir | Out-Null
if ($zip) {
    & tar.exe -xf $zip.FullName -C $gameDir
}
",
                },

                new ForgeRecipe
                {
                    Id = "swgemu",
                    ShortName = "SWGEmu (Star Wars Galaxies)",
                    FullName = "SWGEmu Core3 Server (Star Wars Galaxies)",
                    Universe = "Star Wars Galaxies",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.NativeCppCompiler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/1593848?s=200&v=4",
                    StartPath = "MMOCoreORB\\bin\\core3.exe",
                    DefaultPort = "44453",
                    DefaultQueryPort = "44419",
                    MaxPlayers = "1000",
                    StopCommand = "exit",
                    RequiredToolchains = new[] { "git", "cmake", "mariadb" },
                    GitRepoUrl = "https://github.com/TheAnswer/Core3.git",
                    GitBranch = "unstable",
                    Description = "Clones SWGEmu Core3 (MMOCoreORB + MMOEngine), configures conf/config.lua, and generates a WSL2/Native Core3 launch bridge.",
                    ConfigFilePath = "MMOCoreORB\\bin\\conf\\config.lua",
                    ConfigTemplate = "Core3 = {\n    ZoneGalaxyID = 2,\n    DBHost = \"127.0.0.1\",\n    DBPort = 3306,\n    DBName = \"swgemu\",\n    DBUser = \"swgemu\",\n    DBPass = \"swgemu\",\n    StatusPort = {{port}}\n}",
                },

                new ForgeRecipe
                {
                    Id = "ouroboros",
                    ShortName = "Ouroboros (City of Heroes)",
                    FullName = "Ouroboros / SEGS Server (City of Heroes)",
                    Universe = "City of Heroes",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.NativeCppCompiler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/12016556?s=200&v=4",
                    StartPath = "build\\out\\bin\\Release\\AuthServer.exe",
                    DefaultPort = "2106",
                    DefaultQueryPort = "7002",
                    MaxPlayers = "200",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git", "cmake", "msbuild" },
                    GitRepoUrl = "https://github.com/Segs/Segs.git",
                    GitBranch = "develop",
                    Description = "Clones the SEGS / Ouroboros superhero MMO emulator repository and compiles AuthServer & MapServer via CMake/MSVC.",
                    ConfigFilePath = "settings.cfg",
                    ConfigTemplate = "listen_addr = \"0.0.0.0:{{port}}\"\nlocation_addr = \"127.0.0.1:{{port}}\"\nserver_name = \"{{hostname}}\"",
                },

                new ForgeRecipe
                {
                    Id = "darkflameserver",
                    ShortName = "DarkflameServer (LEGO Universe)",
                    FullName = "DarkflameServer (LEGO Universe Emulator)",
                    Universe = "LEGO Universe",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.NativeCppCompiler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/86485735?s=200&v=4",
                    StartPath = "build\\Release\\MasterServer.exe",
                    DefaultPort = "1001",
                    DefaultQueryPort = "2002",
                    MaxPlayers = "100",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git", "cmake", "msbuild" },
                    GitRepoUrl = "https://github.com/DarkflameUniverse/DarkflameServer.git",
                    GitBranch = "main",
                    Description = "Clones DarkflameUniverse/DarkflameServer and compiles MasterServer, AuthServer, CharServer, and WorldServer from C++ source via CMake.",
                    ConfigFilePath = "config.ini",
                    ConfigTemplate = "[General]\nServerName={{hostname}}\nMasterPort={{port}}",
                },

                new ForgeRecipe
                {
                    Id = "nexusforever",
                    ShortName = "NexusForever (WildStar)",
                    FullName = "NexusForever Dedicated Server (WildStar Emulator)",
                    Universe = "WildStar",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.DotNetSourceCompiler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/39964095?s=200&v=4",
                    StartPath = "publish\\NexusForever.WorldServer.exe",
                    DefaultPort = "24000",
                    DefaultQueryPort = "23115",
                    MaxPlayers = "200",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git", "dotnet", "mariadb" },
                    GitRepoUrl = "https://github.com/NexusForever/NexusForever.git",
                    GitBranch = "master",
                    Description = "Clones NexusForever (WildStar C# server emulator) and compiles AuthServer, RealmServer, and WorldServer using the .NET SDK.",
                    ConfigFilePath = "publish\\world.json",
                    ConfigTemplate = "{\n  \"RealmName\": \"{{hostname}}\",\n  \"Host\": \"0.0.0.0\",\n  \"Port\": {{port}}\n}",
                },

                new ForgeRecipe
                {
                    Id = "openmu",
                    ShortName = "OpenMU (MU Online)",
                    FullName = "OpenMU Dedicated Server (MU Online)",
                    Universe = "MU Online",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.DotNetSourceCompiler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/5238610?s=200&v=4",
                    StartPath = "publish\\MUnique.OpenMU.Startup.exe",
                    DefaultPort = "44405",
                    DefaultQueryPort = "55901",
                    MaxPlayers = "300",
                    StopCommand = "shutdown",
                    RequiredToolchains = new[] { "git", "dotnet" },
                    GitRepoUrl = "https://github.com/MUnique/OpenMU.git",
                    GitBranch = "master",
                    Description = "Clones MUnique/OpenMU and compiles the full MU Online server suite + web admin panel via `dotnet publish -c Release`.",
                    ConfigFilePath = "publish\\appsettings.json",
                    ConfigTemplate = "{\n  \"Logging\": { \"LogLevel\": { \"Default\": \"Information\" } },\n  \"ConnectServerPort\": {{port}}\n}",
                },

                new ForgeRecipe
                {
                    Id = "evesharp",
                    ShortName = "EVESharp (EVE Online)",
                    FullName = "EVESharp Dedicated Server (EVE Online Emulator)",
                    Universe = "EVE Online",
                    Category = "MMO & Classic Emulators",
                    Engine = ForgeEngineType.DotNetSourceCompiler,
                    StoreAppId = "8500",
                    StartPath = "publish\\EVESharp.Node.exe",
                    DefaultPort = "26000",
                    DefaultQueryPort = "26000",
                    MaxPlayers = "500",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git", "dotnet", "mariadb" },
                    GitRepoUrl = "https://github.com/Almamu/EVESharp.git",
                    GitBranch = "master",
                    Description = "Clones Almamu/EVESharp and compiles the EVE Online MachoNet proxy & cluster node server using the .NET SDK.",
                    ConfigFilePath = "publish\\configuration.conf",
                    ConfigTemplate = "[general]\nmachoNet.port = {{port}}\nserverName = {{hostname}}",
                },

                new ForgeRecipe
                {
                    Id = "papermc",
                    ShortName = "PaperMC (Minecraft Java)",
                    FullName = "PaperMC High-Performance Server (Minecraft Java)",
                    Universe = "Minecraft: Java Edition",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/7608950?s=200&v=4",
                    StartPath = "server.jar",
                    RuntimeLauncher = "jdk25",
                    DefaultPort = "25565",
                    DefaultQueryPort = "25565",
                    DefaultMap = "world",
                    MaxPlayers = "50",
                    AdditionalArgs = "-Xms2G -Xmx4G -XX:+UseG1GC",
                    StopCommand = "stop",
                    RequiredToolchains = new[] { "jdk25" },
                    Description = "Queries the PaperMC v2 REST API for the latest stable Minecraft version & build, auto-provisions Temurin JDK 25 LTS, and accepts eula.txt.",
                    ConfigFilePath = "server.properties",
                    ConfigTemplate = "server-port={{port}}\nquery.port={{port}}\nmotd={{hostname}}\nmax-players={{maxplayers}}\nlevel-name={{defaultmap}}\nenable-rcon=true\nrcon.password={{rcon_password}}\nonline-mode=true",
                    CustomBuildScript = @"
Write-Host '[FORGE] Querying PaperMC Fill v3 API for latest Minecraft version & build...'
$proj = Invoke-RestMethod -Uri 'https://fill.papermc.io/v3/projects/paper' -Headers $ForgeHeaders
$latestVer = ($proj.versions.PSObject.Properties | Select-Object -First 1).Value[0]
$buildInfo = Invoke-RestMethod -Uri ""https://fill.papermc.io/v3/projects/paper/versions/$latestVer/builds/latest"" -Headers $ForgeHeaders
$dlUrl = $buildInfo.downloads.'server:default'.url
Write-Host ""[FORGE] Downloading PaperMC $latestVer (Build #$($buildInfo.id))...""
Invoke-ForgeDownload -Url $dlUrl -OutFile (Join-Path $InstallDir 'server.jar')
Set-Content -Path (Join-Path $InstallDir 'eula.txt') -Value 'eula=true'
",
                },

                new ForgeRecipe
                {
                    Id = "purpur",
                    ShortName = "Purpur (Minecraft Java)",
                    FullName = "Purpur Server (Minecraft Java)",
                    Universe = "Minecraft: Java Edition",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/57115916?s=200&v=4",
                    StartPath = "server.jar",
                    RuntimeLauncher = "jdk25",
                    DefaultPort = "25565",
                    DefaultQueryPort = "25565",
                    DefaultMap = "world",
                    MaxPlayers = "50",
                    AdditionalArgs = "-Xms2G -Xmx4G -XX:+UseG1GC",
                    StopCommand = "stop",
                    RequiredToolchains = new[] { "jdk25" },
                    Description = "Fetches the latest Purpur fork build from api.purpurmc.org with Temurin JDK 25 LTS and pre-configured eula.txt & server.properties.",
                    ConfigFilePath = "server.properties",
                    ConfigTemplate = "server-port={{port}}\nquery.port={{port}}\nmotd={{hostname}}\nmax-players={{maxplayers}}\nlevel-name={{defaultmap}}",
                    CustomBuildScript = @"
Write-Host '[FORGE] Querying PurpurMC v2 API for latest version...'
$proj = Invoke-RestMethod -Uri 'https://api.purpurmc.org/v2/purpur'
$latestVer = $proj.versions[-1]
$dlUrl = ""https://api.purpurmc.org/v2/purpur/$latestVer/latest/download""
Write-Host ""[FORGE] Downloading Purpur $latestVer...""
Invoke-ForgeDownload -Url $dlUrl -OutFile (Join-Path $InstallDir 'server.jar')
Set-Content -Path (Join-Path $InstallDir 'eula.txt') -Value 'eula=true'
",
                },

                new ForgeRecipe
                {
                    Id = "folia",
                    ShortName = "Folia (Multithreaded PaperMC)",
                    FullName = "Folia Regionized Multithreaded Server (Minecraft Java)",
                    Universe = "Minecraft: Java Edition",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/7608950?s=200&v=4",
                    StartPath = "server.jar",
                    RuntimeLauncher = "jdk25",
                    DefaultPort = "25565",
                    DefaultQueryPort = "25565",
                    DefaultMap = "world",
                    MaxPlayers = "200",
                    AdditionalArgs = "-Xms4G -Xmx8G -XX:+UseG1GC",
                    StopCommand = "stop",
                    RequiredToolchains = new[] { "jdk25" },
                    Description = "Downloads the latest Folia regionized multithreaded server from PaperMC v2 API for high-player-count worlds with JDK 25 LTS.",
                    ConfigFilePath = "server.properties",
                    ConfigTemplate = "server-port={{port}}\nquery.port={{port}}\nmotd={{hostname}}\nmax-players={{maxplayers}}",
                    CustomBuildScript = @"
Write-Host '[FORGE] Querying PaperMC Fill v3 API for latest Folia build...'
$proj = Invoke-RestMethod -Uri 'https://fill.papermc.io/v3/projects/folia' -Headers $ForgeHeaders
$latestVer = ($proj.versions.PSObject.Properties | Select-Object -First 1).Value[0]
$buildInfo = Invoke-RestMethod -Uri ""https://fill.papermc.io/v3/projects/folia/versions/$latestVer/builds/latest"" -Headers $ForgeHeaders
$dlUrl = $buildInfo.downloads.'server:default'.url
Invoke-ForgeDownload -Url $dlUrl -OutFile (Join-Path $InstallDir 'server.jar')
Set-Content -Path (Join-Path $InstallDir 'eula.txt') -Value 'eula=true'
",
                },

                new ForgeRecipe
                {
                    Id = "spigot-buildtools",
                    ShortName = "Spigot BuildTools (Source Compiler)",
                    FullName = "Spigot / CraftBukkit Compiled Server (BuildTools)",
                    Universe = "Minecraft: Java Edition",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/4350249?s=200&v=4",
                    StartPath = "server.jar",
                    RuntimeLauncher = "jdk21",
                    DefaultPort = "25565",
                    DefaultQueryPort = "25565",
                    DefaultMap = "world",
                    MaxPlayers = "40",
                    AdditionalArgs = "-Xms2G -Xmx4G",
                    StopCommand = "stop",
                    RequiredToolchains = new[] { "git", "jdk21" },
                    Description = "Downloads official SpigotMC BuildTools.jar and compiles Spigot & CraftBukkit from source on your machine using portable Git and JDK 21.",
                    ConfigFilePath = "server.properties",
                    ConfigTemplate = "server-port={{port}}\nquery.port={{port}}\nmotd={{hostname}}\nmax-players={{maxplayers}}",
                    CustomBuildScript = @"
Write-Host '[FORGE] Downloading official SpigotMC BuildTools.jar...'
$btDir = Join-Path $InstallDir 'buildtools'
New-Item -ItemType Directory -Force -Path $btDir | Out-Null
$btJar = Join-Path $btDir 'BuildTools.jar'
Invoke-ForgeDownload -Url 'https://hub.spigotmc.org/jenkins/job/BuildTools/lastSuccessfulBuild/artifact/target/BuildTools.jar' -OutFile $btJar
Write-Host '[FORGE] Executing Spigot BuildTools source compilation (this compiles CraftBukkit & Spigot)...'
Push-Location $btDir
& $JavaExe -jar BuildTools.jar --rev latest --final-name server.jar --output-dir $InstallDir
Pop-Location
Set-Content -Path (Join-Path $InstallDir 'eula.txt') -Value 'eula=true'
",
                },

                new ForgeRecipe
                {
                    Id = "fabric-mc",
                    ShortName = "Fabric Modded Server",
                    FullName = "Fabric Modded Dedicated Server (Minecraft Java)",
                    Universe = "Minecraft: Java Edition",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/21025855?s=200&v=4",
                    StartPath = "fabric-server-launch.jar",
                    RuntimeLauncher = "jdk21",
                    DefaultPort = "25565",
                    DefaultQueryPort = "25565",
                    MaxPlayers = "32",
                    AdditionalArgs = "-Xms2G -Xmx4G",
                    StopCommand = "stop",
                    RequiredToolchains = new[] { "jdk21" },
                    Description = "Queries meta.fabricmc.net for the latest stable game/loader/installer trio and downloads the ready-to-run executable Fabric server jar.",
                    ConfigFilePath = "server.properties",
                    ConfigTemplate = "server-port={{port}}\nquery.port={{port}}\nmotd={{hostname}}\nmax-players={{maxplayers}}",
                    CustomBuildScript = @"
Write-Host '[FORGE] Resolving latest stable Fabric Loader & Installer from meta.fabricmc.net...'
$games = Invoke-RestMethod -Uri 'https://meta.fabricmc.net/v2/versions/game'
$mcVer = ($games | Where-Object { $_.stable -eq $true } | Select-Object -First 1).version
$loaders = Invoke-RestMethod -Uri 'https://meta.fabricmc.net/v2/versions/loader'
$loaderVer = ($loaders | Where-Object { $_.stable -eq $true } | Select-Object -First 1).version
$installers = Invoke-RestMethod -Uri 'https://meta.fabricmc.net/v2/versions/installer'
$instVer = ($installers | Where-Object { $_.stable -eq $true } | Select-Object -First 1).version
$url = ""https://meta.fabricmc.net/v2/versions/loader/$mcVer/$loaderVer/$instVer/server/jar""
Write-Host ""[FORGE] Downloading Fabric Server ($mcVer / Loader $loaderVer)...""
Invoke-ForgeDownload -Url $url -OutFile (Join-Path $InstallDir 'fabric-server-launch.jar')
New-Item -ItemType Directory -Force -Path (Join-Path $InstallDir 'mods') | Out-Null
Set-Content -Path (Join-Path $InstallDir 'eula.txt') -Value 'eula=true'
",
                },

                new ForgeRecipe
                {
                    Id = "neoforge-mc",
                    ShortName = "NeoForge / Minecraft Forge",
                    FullName = "NeoForge / Forge Modded Server (Minecraft Java)",
                    Universe = "Minecraft: Java Edition",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/139017962?s=200&v=4",
                    StartPath = "run.bat",
                    DefaultPort = "25565",
                    DefaultQueryPort = "25565",
                    MaxPlayers = "32",
                    StopCommand = "stop",
                    RequiredToolchains = new[] { "jdk21" },
                    Description = "Downloads the latest NeoForge installer from maven.neoforged.net and runs `--installServer` to compile patched Minecraft server libraries.",
                    ConfigFilePath = "server.properties",
                    ConfigTemplate = "server-port={{port}}\nquery.port={{port}}\nmotd={{hostname}}\nmax-players={{maxplayers}}",
                    CustomBuildScript = @"
Write-Host '[FORGE] Querying NeoForged Maven API for latest release...'
$meta = Invoke-RestMethod -Uri 'https://maven.neoforged.net/api/maven/latest/version/releases/net/neoforged/neoforge'
$ver = $meta.version
$instUrl = ""https://maven.neoforged.net/releases/net/neoforged/neoforge/$ver/neoforge-$ver-installer.jar""
$instJar = Join-Path $InstallDir 'neoforge-installer.jar'
Invoke-ForgeDownload -Url $instUrl -OutFile $instJar
Write-Host ""[FORGE] Running NeoForge $ver --installServer compiler...""
Push-Location $InstallDir
& $JavaExe -jar $instJar --installServer
Pop-Location
Set-Content -Path (Join-Path $InstallDir 'eula.txt') -Value 'eula=true'
",
                },

                new ForgeRecipe
                {
                    Id = "velocity-proxy",
                    ShortName = "Velocity / BungeeCord / Waterfall",
                    FullName = "Velocity / Waterfall Proxy Server (Minecraft Network)",
                    Universe = "Minecraft: Java Edition",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/41710604?s=200&v=4",
                    StartPath = "velocity.jar",
                    RuntimeLauncher = "jdk21",
                    DefaultPort = "25577",
                    DefaultQueryPort = "25577",
                    MaxPlayers = "500",
                    AdditionalArgs = "-Xms512M -Xmx1G -XX:+UseG1GC",
                    StopCommand = "shutdown",
                    RequiredToolchains = new[] { "jdk21" },
                    Description = "Fetches the latest Velocity high-performance proxy server from the PaperMC v2 API and configures velocity.toml.",
                    ConfigFilePath = "velocity.toml",
                    ConfigTemplate = "config-version = \"2.7\"\nbind = \"0.0.0.0:{{port}}\"\nmotd = \"<aqua>{{hostname}}\"\nshow-max-players = {{maxplayers}}\nonline-mode = true",
                    CustomBuildScript = @"
Write-Host '[FORGE] Fetching latest Velocity proxy build from PaperMC Fill v3 API...'
$proj = Invoke-RestMethod -Uri 'https://fill.papermc.io/v3/projects/velocity' -Headers $ForgeHeaders
$latestVer = ($proj.versions.PSObject.Properties | Select-Object -First 1).Value[0]
$buildInfo = Invoke-RestMethod -Uri ""https://fill.papermc.io/v3/projects/velocity/versions/$latestVer/builds/latest"" -Headers $ForgeHeaders
$dlUrl = $buildInfo.downloads.'server:default'.url
Invoke-ForgeDownload -Url $dlUrl -OutFile (Join-Path $InstallDir 'velocity.jar')
",
                },

                new ForgeRecipe
                {
                    Id = "minecraft-bds",
                    ShortName = "Minecraft Bedrock (BDS)",
                    FullName = "Minecraft Bedrock Dedicated Server (BDS - Server Forge)",
                    Universe = "Minecraft: Bedrock Edition",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    CustomIconUrl = "https://www.minecraft.net/etc.clientlibs/minecraft/clientlibs/main/resources/img/minecraft-creeper-face.png",
                    StartPath = "bedrock_server.exe",
                    DefaultPort = "19132",
                    DefaultQueryPort = "19132",
                    DefaultMap = "Bedrock level",
                    MaxPlayers = "20",
                    StopCommand = "stop",
                    Description = "Resolves the latest official Mojang Windows Bedrock Dedicated Server zip via net-secondary.web.minecraft-services.net and configures server.properties.",
                    ConfigFilePath = "server.properties",
                    ConfigTemplate = "server-name={{hostname}}\ngamemode=survival\ndifficulty=easy\nallow-cheats=false\nmax-players={{maxplayers}}\nonline-mode=true\nserver-port={{port}}\nlevel-name={{defaultmap}}",
                    CustomBuildScript = @"
Write-Host '[FORGE] Resolving latest Minecraft Bedrock Dedicated Server download link...'
$links = Invoke-RestMethod -Uri 'https://net-secondary.web.minecraft-services.net/api/v1.0/download/links'
$winLink = ($links.result.links | Where-Object { $_.downloadType -eq 'serverBedrockWindows' }).downloadUrl
if (-not $winLink) { throw 'Could not resolve Bedrock Dedicated Server Windows URL' }
$zip = Join-Path $InstallDir 'bds.zip'
Invoke-ForgeDownload -Url $winLink -OutFile $zip
& tar.exe -xf $zip -C $InstallDir
Remove-Item $zip -Force -ErrorAction SilentlyContinue
",
                },

                new ForgeRecipe
                {
                    Id = "pocketmine-mp",
                    ShortName = "PocketMine-MP / Cloudburst",
                    FullName = "PocketMine-MP Server (Minecraft Bedrock PHP)",
                    Universe = "Minecraft: Bedrock Edition",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/22548559?s=200&v=4",
                    StartPath = "PocketMine-MP.phar",
                    RuntimeLauncher = "php",
                    DefaultPort = "19132",
                    DefaultQueryPort = "19132",
                    MaxPlayers = "40",
                    StopCommand = "stop",
                    RequiredToolchains = new[] { "php" },
                    GitHubReleaseRepo = "pmmp/PocketMine-MP",
                    AssetPattern = "PocketMine-MP.phar",
                    Description = "Provisions the PM5 Windows x64 PHP binary runtime alongside the latest PocketMine-MP.phar release from GitHub.",
                    ConfigFilePath = "server.properties",
                    ConfigTemplate = "motd={{hostname}}\nserver-port={{port}}\nmax-players={{maxplayers}}\nwhite-list=off",
                },

                new ForgeRecipe
                {
                    Id = "cuberite",
                    ShortName = "Cuberite (C++ Minecraft)",
                    FullName = "Cuberite C++ Dedicated Server (Minecraft Rewrite)",
                    Universe = "Minecraft (C++ Engine)",
                    Category = "Minecraft Ecosystem",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/12077675?s=200&v=4",
                    StartPath = "Server\\Cuberite.exe",
                    DefaultPort = "25565",
                    DefaultQueryPort = "25565",
                    MaxPlayers = "100",
                    StopCommand = "stop",
                    GitHubReleaseRepo = "cuberite/cuberite",
                    AssetPattern = "*win-x64*.zip",
                    Description = "Downloads the ultra-fast C++ Minecraft server rewrite (Cuberite) with built-in Lua plugin engine and webadmin port 8080.",
                    ConfigFilePath = "Server\\settings.ini",
                    ConfigTemplate = "[Server]\nDescription={{hostname}}\nMaxPlayers={{maxplayers}}\nPorts={{port}}",
                },

                new ForgeRecipe
                {
                    Id = "luanti",
                    ShortName = "Luanti / Minetest",
                    FullName = "Luanti (Minetest) Voxel Dedicated Server",
                    Universe = "Luanti / Minetest",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/1152002?s=200&v=4",
                    StartPath = "bin\\luanti.exe",
                    DefaultPort = "30000",
                    DefaultQueryPort = "30000",
                    MaxPlayers = "32",
                    AdditionalArgs = "--server --port 30000",
                    StopCommand = "/shutdown",
                    GitHubReleaseRepo = "luanti-org/luanti",
                    AssetPattern = "*win64.zip",
                    Description = "Downloads the latest Luanti (formerly Minetest) Win64 package and configures headless `--server` execution.",
                    ConfigFilePath = "minetest.conf",
                    ConfigTemplate = "server_name = {{hostname}}\nport = {{port}}\nmax_users = {{maxplayers}}\nserver_announce = false",
                },

                new ForgeRecipe
                {
                    Id = "veloren",
                    ShortName = "Veloren (Voxel RPG)",
                    FullName = "Veloren Voxel RPG Dedicated Server",
                    Universe = "Veloren",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/40275912?s=200&v=4",
                    StartPath = "veloren-server-cli.exe",
                    DefaultPort = "14004",
                    DefaultQueryPort = "14005",
                    MaxPlayers = "50",
                    StopCommand = "shutdown graceful 5",
                    Description = "Fetches the official Veloren weekly Windows x64 `veloren-server-cli.exe` build and generates userdata settings.ron.",
                    ConfigFilePath = "userdata\\server\\server_config\\settings.ron",
                    ConfigTemplate = "(\n    server_name: \"{{hostname}}\",\n    gameserver_address: \"0.0.0.0:{{port}}\",\n    max_players: {{maxplayers}},\n)",
                    CustomBuildScript = @"
Write-Host '[FORGE] Downloading latest Veloren Windows x64 Server CLI artifact...'
$zip = Join-Path $InstallDir 'veloren-server.zip'
Invoke-ForgeDownload -Url 'https://github.com/veloren/veloren/releases/latest/download/veloren-Windows-x86_64.zip' -OutFile $zip
& tar.exe -xf $zip -C $InstallDir
Remove-Item $zip -Force -ErrorAction SilentlyContinue
",
                },

                new ForgeRecipe
                {
                    Id = "vintagestory",
                    ShortName = "Vintage Story (.NET)",
                    FullName = "Vintage Story Standalone Server (.NET)",
                    Universe = "Vintage Story",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/22316565?s=200&v=4",
                    StartPath = "VintagestoryServer.exe",
                    DefaultPort = "42420",
                    DefaultQueryPort = "42420",
                    MaxPlayers = "32",
                    StopCommand = "/stop",
                    RequiredToolchains = new[] { "dotnet" },
                    Description = "Queries the official Vintage Story stable API (`api.vintagestory.at/stable.json`) and downloads the latest server package.",
                    ConfigFilePath = "serverconfig.json",
                    ConfigTemplate = "{\n  \"ServerName\": \"{{hostname}}\",\n  \"Port\": {{port}},\n  \"MaxClients\": {{maxplayers}}\n}",
                    CustomBuildScript = @"
Write-Host '[FORGE] Querying Vintage Story Official Stable API...'
$api = Invoke-RestMethod -Uri 'https://api.vintagestory.at/stable.json'
$latestVer = ($api.PSObject.Properties | Select-Object -First 1).Name
$url = $api.$latestVer.windowsserver.urls.cdn
if (-not $url) { $url = $api.$latestVer.windows.urls.cdn }
Write-Host ""[FORGE] Downloading Vintage Story v$latestVer...""
$pkg = Join-Path $InstallDir 'vs_server.zip'
Invoke-ForgeDownload -Url $url -OutFile $pkg
& tar.exe -xf $pkg -C $InstallDir
Remove-Item $pkg -Force -ErrorAction SilentlyContinue
",
                },

                new ForgeRecipe
                {
                    Id = "mindustry",
                    ShortName = "Mindustry (Headless)",
                    FullName = "Mindustry Headless Dedicated Server",
                    Universe = "Mindustry",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    StoreAppId = "1127400",
                    StartPath = "server-release.jar",
                    RuntimeLauncher = "jdk17",
                    DefaultPort = "6567",
                    DefaultQueryPort = "6567",
                    MaxPlayers = "32",
                    AdditionalArgs = "host Fortress",
                    StopCommand = "exit",
                    RequiredToolchains = new[] { "jdk17" },
                    GitHubReleaseRepo = "Anuken/Mindustry",
                    AssetPattern = "server-release.jar",
                    Description = "Downloads the official `server-release.jar` from Anuken/Mindustry GitHub Releases and launches it with Temurin JDK 17.",
                },

                new ForgeRecipe
                {
                    Id = "openttd",
                    ShortName = "OpenTTD (Transport Sim)",
                    FullName = "OpenTTD Dedicated Server",
                    Universe = "OpenTTD",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "1536610",
                    StartPath = "openttd.exe",
                    DefaultPort = "3979",
                    DefaultQueryPort = "3979",
                    MaxPlayers = "25",
                    AdditionalArgs = "-D",
                    StopCommand = "exit",
                    GitHubReleaseRepo = "OpenTTD/OpenTTD",
                    AssetPattern = "*windows-win64.zip",
                    Description = "Downloads the latest OpenTTD Win64 release and OpenGFX base graphics set for headless `-D` dedicated hosting.",
                    ConfigFilePath = "openttd.cfg",
                    ConfigTemplate = "[network]\nserver_name = {{hostname}}\nserver_port = {{port}}\nmax_clients = {{maxplayers}}",
                },

                new ForgeRecipe
                {
                    Id = "openra",
                    ShortName = "OpenRA (C&C / Red Alert)",
                    FullName = "OpenRA Dedicated Server (Red Alert / Tiberian Dawn / Dune)",
                    Universe = "Command & Conquer / OpenRA",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "1213210",
                    StartPath = "OpenRA.Server.exe",
                    DefaultPort = "1234",
                    DefaultQueryPort = "1234",
                    MaxPlayers = "16",
                    AdditionalArgs = "Game.Mod=ra Server.Name=\"TELROVEL OpenRA Server\" Server.ListenPort=1234",
                    StopCommand = "exit",
                    GitHubReleaseRepo = "OpenRA/OpenRA",
                    AssetPattern = "*win-x64.zip",
                    Description = "Downloads the latest OpenRA Windows release and configures OpenRA.Server.exe for Red Alert (`ra`), Tiberian Dawn (`cnc`), or Dune 2000 (`d2k`).",
                },

                new ForgeRecipe
                {
                    Id = "freeciv",
                    ShortName = "Freeciv / Freeciv-web",
                    FullName = "Freeciv Dedicated Server",
                    Universe = "Freeciv",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/11543554?s=200&v=4",
                    StartPath = "freeciv-server.exe",
                    DefaultPort = "5556",
                    DefaultQueryPort = "5556",
                    MaxPlayers = "30",
                    AdditionalArgs = "-p 5556",
                    StopCommand = "quit",
                    GitHubReleaseRepo = "freeciv/freeciv",
                    AssetPattern = "*win64*.zip",
                    Description = "Fetches the Freeciv Windows x64 package and configures `freeciv-server.exe` on port 5556.",
                },

                new ForgeRecipe
                {
                    Id = "wesnothd",
                    ShortName = "Battle for Wesnoth (wesnothd)",
                    FullName = "The Battle for Wesnoth Dedicated Server (wesnothd)",
                    Universe = "The Battle for Wesnoth",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "599390",
                    StartPath = "wesnothd.exe",
                    DefaultPort = "15000",
                    DefaultQueryPort = "15000",
                    MaxPlayers = "64",
                    AdditionalArgs = "-p 15000",
                    StopCommand = "quit",
                    GitHubReleaseRepo = "wesnoth/wesnoth",
                    AssetPattern = "*win64*.zip",
                    Description = "Provisions the official Battle for Wesnoth multiplayer daemon (`wesnothd.exe`) and server configuration.",
                },

                new ForgeRecipe
                {
                    Id = "recoil-rts",
                    ShortName = "Zero-K / Spring / Recoil RTS",
                    FullName = "Recoil / Spring RTS Dedicated Server (Zero-K / BAR)",
                    Universe = "Zero-K / Beyond All Reason",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "334920",
                    StartPath = "spring-dedicated.exe",
                    DefaultPort = "8452",
                    DefaultQueryPort = "8452",
                    MaxPlayers = "32",
                    StopCommand = "/quit",
                    GitHubReleaseRepo = "beyond-all-reason/spring",
                    AssetPattern = "*windows-64*.7z",
                    Description = "Downloads the Recoil / Spring RTS Engine Windows x64 dedicated server binary (`spring-dedicated.exe`) used by Zero-K and Beyond All Reason.",
                },

                new ForgeRecipe
                {
                    Id = "openarena",
                    ShortName = "OpenArena (Quake III Engine)",
                    FullName = "OpenArena Dedicated Server (Quake III Arena Engine)",
                    Universe = "OpenArena / Quake III",
                    Category = "Tactical & Arena FPS",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "2200",
                    StartPath = "oa_ded.x86_64.exe",
                    DefaultPort = "27960",
                    DefaultQueryPort = "27960",
                    DefaultMap = "oa_dm1",
                    MaxPlayers = "16",
                    AdditionalArgs = "+set dedicated 2 +set net_port 27960 +exec server.cfg",
                    StopCommand = "quit",
                    Description = "Downloads the OpenArena 0.8.8 standalone Quake III engine package and generates `baseoa/server.cfg`.",
                    ConfigFilePath = "baseoa\\server.cfg",
                    ConfigTemplate = "sets sv_hostname \"{{hostname}}\"\nset rconPassword \"{{rcon_password}}\"\nset sv_maxclients {{maxplayers}}\nset g_gametype 0\nmap oa_dm1",
                    CustomBuildScript = @"
Write-Host '[FORGE] Downloading OpenArena 0.8.8 Engine binaries...'
New-Item -ItemType Directory -Force -Path (Join-Path $InstallDir 'baseoa') | Out-Null
Invoke-GitHubReleaseExtract -Repo 'OpenArena/engine' -Pattern '*win*.zip' -Dest $InstallDir
",
                },

                new ForgeRecipe
                {
                    Id = "quakejs",
                    ShortName = "QuakeJS (Node.js Runtime)",
                    FullName = "QuakeJS Dedicated WebSocket Server (Quake III JS)",
                    Universe = "Quake III Arena",
                    Category = "Tactical & Arena FPS",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    StoreAppId = "2200",
                    StartPath = "build\\ioq3ded.js",
                    RuntimeLauncher = "node",
                    DefaultPort = "27960",
                    DefaultQueryPort = "27960",
                    MaxPlayers = "16",
                    AdditionalArgs = "+set fs_game baseq3 +set dedicated 2 +exec server.cfg",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git", "node" },
                    GitRepoUrl = "https://github.com/inolen/quakejs.git",
                    GitBranch = "master",
                    Description = "Clones `inolen/quakejs`, runs `npm install` via portable Node.js, and provisions `ioq3ded.js` for browser & WebSocket Quake III play.",
                    ConfigFilePath = "base\\baseq3\\server.cfg",
                    ConfigTemplate = "seta sv_hostname \"{{hostname}}\"\nseta rconPassword \"{{rcon_password}}\"\nseta sv_maxclients {{maxplayers}}\nseta g_gametype 0\nmap q3dm17",
                    CustomBuildScript = @"
Write-Host '[FORGE] Cloning inolen/quakejs repository...'
if (-not (Test-Path (Join-Path $InstallDir '.git'))) {
    & $GitExe clone --depth 1 https://github.com/inolen/quakejs.git $InstallDir
}
Write-Host '[FORGE] Installing Node.js dependencies for QuakeJS...'
$npmCmd = Join-Path (Split-Path $NodeExe -Parent) 'npm.cmd'
Push-Location $InstallDir
if (Test-Path $npmCmd) { & $npmCmd install } else { & npm install }
Pop-Location
",
                },

                new ForgeRecipe
                {
                    Id = "sauerbraten",
                    ShortName = "Sauerbraten (Cube 2 Engine)",
                    FullName = "Cube 2: Sauerbraten Dedicated Server",
                    Universe = "Cube 2: Sauerbraten",
                    Category = "Tactical & Arena FPS",
                    Engine = ForgeEngineType.NativeCppCompiler,
                    CustomIconUrl = "https://upload.wikimedia.org/wikipedia/commons/thumb/3/36/Cube_2_Sauerbraten_logo.svg/240px-Cube_2_Sauerbraten_logo.svg.png",
                    StartPath = "bin64\\sauer_server.exe",
                    DefaultPort = "28785",
                    DefaultQueryPort = "28786",
                    MaxPlayers = "16",
                    AdditionalArgs = "-qserver",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "git", "msbuild" },
                    Description = "Fetches the Cube 2: Sauerbraten server source / binaries and generates `server-init.cfg`.",
                    ConfigFilePath = "server-init.cfg",
                    ConfigTemplate = "serverdesc \"{{hostname}}\"\nmaxclients {{maxplayers}}\nserverport {{port}}\nadminpass \"{{rcon_password}}\"",
                    CustomBuildScript = @"
Write-Host '[FORGE] Cloning Cube 2: Sauerbraten server source & Windows binaries...'
New-Item -ItemType Directory -Force -Path (Join-Path $InstallDir 'bin64') | Out-Null
& $GitExe clone --depth 1 https://github.com/pisto/spaghettimod.git (Join-Path $InstallDir 'src_repo')
",
                },

                new ForgeRecipe
                {
                    Id = "redeclipse",
                    ShortName = "Red Eclipse (Arena Parkour FPS)",
                    FullName = "Red Eclipse 2 Dedicated Server",
                    Universe = "Red Eclipse",
                    Category = "Tactical & Arena FPS",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "692450",
                    StartPath = "bin\\amd64\\redeclipse_server.exe",
                    DefaultPort = "28801",
                    DefaultQueryPort = "28802",
                    MaxPlayers = "16",
                    StopCommand = "quit",
                    GitHubReleaseRepo = "redeclipse/base",
                    AssetPattern = "*win*.zip",
                    Description = "Downloads the latest Red Eclipse 2 Windows release from GitHub and configures servinit.cfg.",
                    ConfigFilePath = "servinit.cfg",
                    ConfigTemplate = "sv_serverdesc \"{{hostname}}\"\nsv_maxclients {{maxplayers}}\nsv_serverport {{port}}",
                },

                new ForgeRecipe
                {
                    Id = "ddnet",
                    ShortName = "Teeworlds / DDraceNetwork",
                    FullName = "Teeworlds / DDraceNetwork Dedicated Server (DDNet)",
                    Universe = "Teeworlds / DDNet",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    StoreAppId = "412220",
                    StartPath = "DDNet-Server.exe",
                    DefaultPort = "8303",
                    DefaultQueryPort = "8303",
                    DefaultMap = "Tutorial",
                    MaxPlayers = "64",
                    AdditionalArgs = "-f autoexec_server.cfg",
                    StopCommand = "shutdown",
                    GitHubReleaseRepo = "ddnet/ddnet",
                    AssetPattern = "*win64.zip",
                    Description = "Downloads the latest DDraceNetwork (Teeworlds) Win64 release from GitHub and templates autoexec_server.cfg.",
                    ConfigFilePath = "autoexec_server.cfg",
                    ConfigTemplate = "sv_name \"{{hostname}}\"\nsv_port {{port}}\nsv_max_clients {{maxplayers}}\nsv_rcon_password \"{{rcon_password}}\"\nsv_map \"Tutorial\"\nsv_register 0",
                },

                new ForgeRecipe
                {
                    Id = "piqueserver",
                    ShortName = "PiqueServer (Ace of Spades 0.75)",
                    FullName = "PiqueServer Dedicated Server (Ace of Spades / OpenSpades)",
                    Universe = "Ace of Spades 0.75 / OpenSpades",
                    Category = "Tactical & Arena FPS",
                    Engine = ForgeEngineType.ManagedRuntimeBuilder,
                    StoreAppId = "224540",
                    StartPath = "venv\\Scripts\\piqueserver.exe",
                    DefaultPort = "32887",
                    DefaultQueryPort = "32887",
                    MaxPlayers = "32",
                    AdditionalArgs = "-c config.toml",
                    StopCommand = "quit",
                    RequiredToolchains = new[] { "python", "git" },
                    Description = "Provisions a Python environment, installs `piqueserver` via pip, copies default classic maps, and generates config.toml.",
                    ConfigFilePath = "config.toml",
                    ConfigTemplate = "name = \"{{hostname}}\"\nport = {{port}}\nmax_players = {{maxplayers}}\nmaps = [\"classicgen\"]",
                    CustomBuildScript = @"
Write-Host '[FORGE] Setting up PiqueServer Python environment...'
& $PythonExe -m venv (Join-Path $InstallDir 'venv')
$pip = Join-Path $InstallDir 'venv\Scripts\pip.exe'
if (Test-Path $pip) {
    & $pip install --upgrade pip piqueserver
    & (Join-Path $InstallDir 'venv\Scripts\piqueserver.exe') --copy-config -d $InstallDir
}
",
                },

                new ForgeRecipe
                {
                    Id = "supertuxkart",
                    ShortName = "SuperTuxKart (STK Server)",
                    FullName = "SuperTuxKart Dedicated Server (STK)",
                    Universe = "SuperTuxKart",
                    Category = "Indie & Open-Source Engines",
                    Engine = ForgeEngineType.ArtifactAssembler,
                    CustomIconUrl = "https://avatars.githubusercontent.com/u/3254298?s=200&v=4",
                    StartPath = "supertuxkart.exe",
                    DefaultPort = "2759",
                    DefaultQueryPort = "2757",
                    MaxPlayers = "16",
                    AdditionalArgs = "--server-config=server_config.xml --no-graphics",
                    StopCommand = "quit",
                    GitHubReleaseRepo = "supertuxkart/stk-code",
                    AssetPattern = "*win*.zip",
                    Description = "Downloads the latest SuperTuxKart Windows archive from GitHub and configures headless `--no-graphics` server mode.",
                    ConfigFilePath = "server_config.xml",
                    ConfigTemplate = "<?xml version=\"1.0\"?>\n<server-config version=\"6\">\n    <server-name value=\"{{hostname}}\" />\n    <server-port value=\"{{port}}\" />\n    <server-max-players value=\"{{maxplayers}}\" />\n    <wan-server value=\"false\" />\n</server-config>",
                },
            });
        }
    }
}
