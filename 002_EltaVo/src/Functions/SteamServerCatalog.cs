/*
 * Keeps a fixed, in-memory table of Steam dedicated server definitions and turns a game name or
 * AppId into a configured GenericSteamServer. The Catalog list is the only shared state. It is
 * built once, when the class is first touched, and no method here adds or removes entries after
 * that. GetAll gives out a copy sorted by name. FindByGame resolves free text to one entry through
 * three matches, each looser than the last. Get calls FindByGame, copies the chosen entry's values
 * onto a new server object and, for one specific entry, swaps in a dedicated query method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaVo.GameServer.Engine;
using EltaVo.GameServer.Query;

namespace EltaVo.Functions
{
    /// <summary>
    /// Pre-configured Steam dedicated server entries.
    /// </summary>
    public static class SteamServerCatalog
    {
        /// <summary>
        /// Declaration order matters. FindByGame uses FirstOrDefault, so when several entries match
        /// the same input, the earliest one in this list wins. GetAll sorts its own copy instead of
        /// relying on this order. Eight entries share AppId "90", so the AppId fallback can only
        /// reach the first of them, and the other seven must be found by name. Ports, AppIds and
        /// StoreAppIds are all held as strings. An entry that leaves out AdditionalArgs or
        /// LoginAnonymous keeps whatever default SteamCatalogEntry gives that property, because an
        /// object initializer only assigns the members it names.
        /// </summary>
        private static readonly List<SteamCatalogEntry> Catalog = new()
        {
            new SteamCatalogEntry { FullName = "7 Days to Die Dedicated Server", AppId = "294420", StoreAppId = "251570", StartPath = "7DaysToDieServer.exe", DefaultPort = "26900", DefaultQueryPort = "26900", AdditionalArgs = "-configfile=serverconfig.xml" },
            new SteamCatalogEntry { FullName = "Abiotic Factor Dedicated Server", AppId = "2857200", StoreAppId = "427410", StartPath = "AbioticFactorServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015", AdditionalArgs = "-log -Port=7777 -QueryPort=27015" },
            new SteamCatalogEntry { FullName = "Age of Chivalry Dedicated Server", AppId = "17515", StoreAppId = "17510", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Alien Swarm Dedicated Server", AppId = "635", StoreAppId = "630", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Aliens vs. Predator Dedicated Server", AppId = "34120", StoreAppId = "10680", StartPath = "AvP_Server.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "American Truck Simulator Dedicated Server", AppId = "2239530", StoreAppId = "270880", StartPath = "bin/win_x64/amtrucks_server.exe", DefaultPort = "27015", DefaultQueryPort = "27016" },
            new SteamCatalogEntry { FullName = "America's Army 3 Dedicated Server", AppId = "13180", StoreAppId = "39140", StartPath = "Binaries/AA3Server.exe", DefaultPort = "8777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "America's Army: Proving Grounds Dedicated Server", AppId = "203300", StoreAppId = "203290", StartPath = "Binaries/Win32/AAGame.exe", DefaultPort = "8777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Angels Fall First Dedicated Server", AppId = "407480", StoreAppId = "367270", StartPath = "Binaries/Win64/AFFServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "ARK: Survival Ascended Dedicated Server", AppId = "2430930", StoreAppId = "2399830", StartPath = "ShooterGame/Binaries/Win64/ArkAscendedServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015", AdditionalArgs = "TheIsland_WP?listen -WinLiveMaxPlayers=70" },
            new SteamCatalogEntry { FullName = "ARK: Survival Evolved Dedicated Server", AppId = "376030", StoreAppId = "346110", StartPath = "ShooterGame/Binaries/Win64/ShooterGameServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015", AdditionalArgs = "TheIsland?listen" },
            new SteamCatalogEntry { FullName = "ARMA 2 Dedicated Server", AppId = "33905", StoreAppId = "33900", StartPath = "arma2server.exe", DefaultPort = "2302", DefaultQueryPort = "2302" },
            new SteamCatalogEntry { FullName = "ARMA 2: Operation Arrowhead Dedicated Server", AppId = "33935", StoreAppId = "33930", StartPath = "arma2oaserver.exe", DefaultPort = "2302", DefaultQueryPort = "2302" },
            new SteamCatalogEntry { FullName = "ARMA 3 Server", AppId = "233780", StoreAppId = "107410", StartPath = "arma3server_x64.exe", DefaultPort = "2302", DefaultQueryPort = "2303", AdditionalArgs = "-port=2302 -config=server.cfg" },
            new SteamCatalogEntry { FullName = "ARMA Reforger Server", AppId = "1874900", StoreAppId = "1874880", StartPath = "ArmaReforgerServer.exe", DefaultPort = "2001", DefaultQueryPort = "17777", AdditionalArgs = "-config ./server.json" },
            new SteamCatalogEntry { FullName = "ASKA Dedicated Server", AppId = "3246670", StoreAppId = "1898300", StartPath = "AskaServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Assetto Corsa Dedicated Server", AppId = "302550", StoreAppId = "244210", StartPath = "acServer.exe", DefaultPort = "9600", DefaultQueryPort = "9600" },
            new SteamCatalogEntry { FullName = "Assetto Corsa Competizione Dedicated Server", AppId = "1430110", StoreAppId = "805550", StartPath = "server/accServer.exe", DefaultPort = "9232", DefaultQueryPort = "9232" },
            new SteamCatalogEntry { FullName = "Astro Colony Dedicated Server", AppId = "2662210", StoreAppId = "1614550", StartPath = "AstroColonyServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Astroneer Dedicated Server", AppId = "728470", StoreAppId = "361420", StartPath = "Astro/Binaries/Win64/AstroServer-Win64-Shipping.exe", DefaultPort = "8777", DefaultQueryPort = "8777" },
            new SteamCatalogEntry { FullName = "Automobilista 2 Dedicated Server", AppId = "1338040", StoreAppId = "1062090", StartPath = "DedicatedServer.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Avorion Dedicated Server", AppId = "565060", StoreAppId = "445220", StartPath = "bin/AvorionServer.exe", DefaultPort = "27000", DefaultQueryPort = "27000" },
            new SteamCatalogEntry { FullName = "Barotrauma Dedicated Server", AppId = "1026340", StoreAppId = "602960", StartPath = "DedicatedServer.exe", DefaultPort = "27015", DefaultQueryPort = "27016" },
            new SteamCatalogEntry { FullName = "BattleBit Remastered Dedicated Server", AppId = "689410", StoreAppId = "671860", StartPath = "BattleBitServer.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Battalion 1944 Dedicated Server", AppId = "805140", StoreAppId = "489940", StartPath = "BattalionServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Beyond The Wire Dedicated Server", AppId = "1064780", StoreAppId = "1058650", StartPath = "BTWServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Black Mesa Dedicated Server", AppId = "362890", StoreAppId = "362890", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game bms" },
            new SteamCatalogEntry { FullName = "Blackwake Dedicated Server", AppId = "423410", StoreAppId = "420290", StartPath = "BlackwakeServer.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "BrainBread 2 Dedicated Server", AppId = "475370", StoreAppId = "346330", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Brink Dedicated Server", AppId = "72310", StoreAppId = "22350", StartPath = "brink.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Call of Duty: Black Ops III Dedicated Server", AppId = "545990", StoreAppId = "311210", StartPath = "BlackOps3.exe", DefaultPort = "27017", DefaultQueryPort = "27017" },
            new SteamCatalogEntry { FullName = "Chivalry: Medieval Warfare Dedicated Server", AppId = "220070", StoreAppId = "219640", StartPath = "Binaries/Win32/UDK.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Colony Survival Dedicated Server", AppId = "748090", StoreAppId = "366090", StartPath = "colonysurvival.exe", DefaultPort = "27016", DefaultQueryPort = "27016" },
            new SteamCatalogEntry { FullName = "Conan Exiles Dedicated Server", AppId = "443030", StoreAppId = "440900", StartPath = "ConanSandbox/Binaries/Win64/ConanSandboxServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015", AdditionalArgs = "-log" },
            new SteamCatalogEntry { FullName = "Core Keeper Dedicated Server", AppId = "1963720", StoreAppId = "1621690", StartPath = "CoreKeeperServer.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Counter-Strike Dedicated Server", AppId = "90", StoreAppId = "10", StartPath = "hlds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game cstrike" },
            new SteamCatalogEntry { FullName = "Counter-Strike: Condition Zero Dedicated Server", AppId = "90", StoreAppId = "80", StartPath = "hlds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game czero" },
            new SteamCatalogEntry { FullName = "Counter-Strike: Source Dedicated Server", AppId = "232330", StoreAppId = "240", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game cstrike" },
            new SteamCatalogEntry { FullName = "Counter-Strike: Global Offensive Dedicated Server", AppId = "740", StoreAppId = "730", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game csgo" },
            new SteamCatalogEntry { FullName = "Counter-Strike 2 Dedicated Server", AppId = "730", StoreAppId = "730", StartPath = "game/bin/win64/cs2.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-dedicated +map de_dust2" },
            new SteamCatalogEntry { FullName = "Craftopia Dedicated Server", AppId = "1670340", StoreAppId = "1307550", StartPath = "Craftopia.exe", DefaultPort = "6587", DefaultQueryPort = "6587" },
            new SteamCatalogEntry { FullName = "CryoFall Dedicated Server", AppId = "1061710", StoreAppId = "829590", StartPath = "CryoFall_Server.exe", DefaultPort = "6000", DefaultQueryPort = "6000" },
            new SteamCatalogEntry { FullName = "Dark and Light Dedicated Server", AppId = "630230", StoreAppId = "529180", StartPath = "DNL/Binaries/Win64/DNLServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Dark Messiah of Might & Magic Dedicated Server", AppId = "2130", StoreAppId = "2100", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Day of Defeat Dedicated Server", AppId = "90", StoreAppId = "30", StartPath = "hlds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game dod" },
            new SteamCatalogEntry { FullName = "Day of Defeat: Source Dedicated Server", AppId = "232290", StoreAppId = "300", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game dod" },
            new SteamCatalogEntry { FullName = "DayZ Server", AppId = "223350", StoreAppId = "221100", StartPath = "DayZServer_x64.exe", DefaultPort = "2302", DefaultQueryPort = "27016", AdditionalArgs = "-config=serverDZ.cfg -port=2302", LoginAnonymous = false },
            new SteamCatalogEntry { FullName = "DeadPoly Dedicated Server", AppId = "2208380", StoreAppId = "1621070", StartPath = "DeadPolyServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Deathmatch Classic Dedicated Server", AppId = "90", StoreAppId = "40", StartPath = "hlds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game dmc" },
            new SteamCatalogEntry { FullName = "Don't Starve Together Dedicated Server", AppId = "343050", StoreAppId = "322330", StartPath = "bin/dontstarve_dedicated_server_nullrenderer.exe", DefaultPort = "10999", DefaultQueryPort = "10999" },
            new SteamCatalogEntry { FullName = "Dysterra Dedicated Server", AppId = "2214780", StoreAppId = "1529530", StartPath = "DysterraServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Eco Dedicated Server", AppId = "739590", StoreAppId = "382310", StartPath = "EcoServer.exe", DefaultPort = "3000", DefaultQueryPort = "3001" },
            new SteamCatalogEntry { FullName = "Empyrion - Galactic Survival Dedicated Server", AppId = "530870", StoreAppId = "383120", StartPath = "EmpyrionDedicated.exe", DefaultPort = "30000", DefaultQueryPort = "30001" },
            new SteamCatalogEntry { FullName = "Enshrouded Dedicated Server", AppId = "2278520", StoreAppId = "1203620", StartPath = "enshrouded_server.exe", DefaultPort = "15636", DefaultQueryPort = "15637" },
            new SteamCatalogEntry { FullName = "Euro Truck Simulator 2 Dedicated Server", AppId = "1948160", StoreAppId = "227300", StartPath = "bin/win_x64/eurotrucks2_server.exe", DefaultPort = "27015", DefaultQueryPort = "27016" },
            new SteamCatalogEntry { FullName = "Factorio Dedicated Server", AppId = "427520", StoreAppId = "427520", StartPath = "bin/x64/factorio.exe", DefaultPort = "34197", DefaultQueryPort = "34197", AdditionalArgs = "--start-server" },
            new SteamCatalogEntry { FullName = "Foundry Dedicated Server", AppId = "2915550", StoreAppId = "983870", StartPath = "FoundryServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Frozen Flame Dedicated Server", AppId = "1348640", StoreAppId = "715400", StartPath = "FrozenFlameServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Garry's Mod Dedicated Server", AppId = "4020", StoreAppId = "4000", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game garrysmod" },
            new SteamCatalogEntry { FullName = "Ground Branch Dedicated Server", AppId = "476400", StoreAppId = "16900", StartPath = "GroundBranchServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Half-Life Dedicated Server", AppId = "90", StoreAppId = "70", StartPath = "hlds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game valve" },
            new SteamCatalogEntry { FullName = "Half-Life 2: Deathmatch Dedicated Server", AppId = "232370", StoreAppId = "320", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game hl2mp" },
            new SteamCatalogEntry { FullName = "Half-Life: Opposing Force Dedicated Server", AppId = "90", StoreAppId = "50", StartPath = "hlds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game gearbox" },
            new SteamCatalogEntry { FullName = "Heat Dedicated Server", AppId = "996600", StoreAppId = "656240", StartPath = "HeatServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Holdfast: Nations At War Dedicated Server", AppId = "1424230", StoreAppId = "589290", StartPath = "HoldfastNaWServer.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "HumanitZ Dedicated Server", AppId = "2728330", StoreAppId = "1774380", StartPath = "HumanitZServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Hurtworld Dedicated Server", AppId = "405100", StoreAppId = "393420", StartPath = "Hurtworld.exe", DefaultPort = "12871", DefaultQueryPort = "12881" },
            new SteamCatalogEntry { FullName = "Icarus Dedicated Server", AppId = "2089300", StoreAppId = "1149460", StartPath = "Icarus/Binaries/Win64/IcarusServer-Win64-Shipping.exe", DefaultPort = "17777", DefaultQueryPort = "27015", AdditionalArgs = "-Log -PORT=17777 -QueryPort=27015" },
            new SteamCatalogEntry { FullName = "Insurgency Dedicated Server", AppId = "237410", StoreAppId = "222880", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game insurgency" },
            new SteamCatalogEntry { FullName = "Insurgency: Sandstorm Dedicated Server", AppId = "581330", StoreAppId = "581320", StartPath = "Insurgency/Binaries/Win64/InsurgencyServer-Win64-Shipping.exe", DefaultPort = "27102", DefaultQueryPort = "27131", AdditionalArgs = "-Port=27102 -QueryPort=27131" },
            new SteamCatalogEntry { FullName = "Interstellar Rift Dedicated Server", AppId = "363360", StoreAppId = "363360", StartPath = "Build/IRServer.exe", DefaultPort = "8571", DefaultQueryPort = "8571" },
            new SteamCatalogEntry { FullName = "Killing Floor Dedicated Server", AppId = "215350", StoreAppId = "1250", StartPath = "System/UCC.exe", DefaultPort = "7707", DefaultQueryPort = "7708" },
            new SteamCatalogEntry { FullName = "Killing Floor 2 Dedicated Server", AppId = "232130", StoreAppId = "232090", StartPath = "Binaries/Win64/KFGameSteamServer.bin.exe", DefaultPort = "7777", DefaultQueryPort = "27015", AdditionalArgs = "KF-BioticsLab?Difficulty=0" },
            new SteamCatalogEntry { FullName = "Last Oasis Dedicated Server", AppId = "920720", StoreAppId = "903950", StartPath = "Mist/Binaries/Win64/MistServer-Win64-Shipping.exe", DefaultPort = "5555", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Left 4 Dead Dedicated Server", AppId = "222840", StoreAppId = "500", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game left4dead" },
            new SteamCatalogEntry { FullName = "Left 4 Dead 2 Dedicated Server", AppId = "222860", StoreAppId = "550", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game left4dead2" },
            new SteamCatalogEntry { FullName = "Life is Feudal: Your Own Dedicated Server", AppId = "320850", StoreAppId = "290080", StartPath = "server.exe", DefaultPort = "28000", DefaultQueryPort = "28000" },
            new SteamCatalogEntry { FullName = "Longvinter Dedicated Server", AppId = "1639880", StoreAppId = "1635450", StartPath = "LongvinterServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Medieval Engineers Dedicated Server", AppId = "367970", StoreAppId = "333950", StartPath = "DedicatedServer64/MedievalDedicated.exe", DefaultPort = "27016", DefaultQueryPort = "27016" },
            new SteamCatalogEntry { FullName = "Memories of Mars Dedicated Server", AppId = "897590", StoreAppId = "644290", StartPath = "MemoriesOfMarsServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Miscreated Dedicated Server", AppId = "302200", StoreAppId = "299740", StartPath = "Bin64_dedicated/MiscreatedServer.exe", DefaultPort = "64090", DefaultQueryPort = "64090" },
            new SteamCatalogEntry { FullName = "Mordhau Dedicated Server", AppId = "629800", StoreAppId = "629760", StartPath = "Mordhau/Binaries/Win64/MordhauServer-Win64-Shipping.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "MotorTown: Behind The Wheel Dedicated Server", AppId = "2223650", StoreAppId = "1369670", StartPath = "MotorTownServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Mount & Blade II: Bannerlord Dedicated Server", AppId = "1863440", StoreAppId = "261550", StartPath = "bin/Win64_Shipping_Server/DedicatedServer.Console.exe", DefaultPort = "7240", DefaultQueryPort = "7240" },
            new SteamCatalogEntry { FullName = "Myth of Empires Dedicated Server", AppId = "1794810", StoreAppId = "1371580", StartPath = "MOE/Binaries/Win64/MOEServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Natural Selection 2 Dedicated Server", AppId = "4940", StoreAppId = "4920", StartPath = "Server.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Necesse Dedicated Server", AppId = "1169370", StoreAppId = "1169040", StartPath = "Server.exe", DefaultPort = "14159", DefaultQueryPort = "14159" },
            new SteamCatalogEntry { FullName = "Nightingale Dedicated Server", AppId = "3796810", StoreAppId = "1928980", StartPath = "NightingaleServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "No More Room in Hell Dedicated Server", AppId = "317670", StoreAppId = "224260", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game nmrih" },
            new SteamCatalogEntry { FullName = "No One Survived Dedicated Server", AppId = "2329680", StoreAppId = "1963370", StartPath = "NoOneSurvivedServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Nuclear Dawn Dedicated Server", AppId = "111710", StoreAppId = "17710", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game nucleardawn" },
            new SteamCatalogEntry { FullName = "Onset Dedicated Server", AppId = "1204170", StoreAppId = "1105810", StartPath = "Server.exe", DefaultPort = "7777", DefaultQueryPort = "7777" },
            new SteamCatalogEntry { FullName = "Operation: Harsh Doorstop Dedicated Server", AppId = "950900", StoreAppId = "736590", StartPath = "HarshDoorstopServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Outlaws of the Old West Dedicated Server", AppId = "915070", StoreAppId = "840800", StartPath = "OutlawsServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Palworld Dedicated Server", AppId = "2394010", StoreAppId = "1623730", StartPath = "PalServer.exe", DefaultPort = "8211", DefaultQueryPort = "27015", AdditionalArgs = "-useperfthreads -NoAsyncLoadingThread -UseMultithreadForDS" },
            new SteamCatalogEntry { FullName = "Pavlov VR Dedicated Server", AppId = "622970", StoreAppId = "555160", StartPath = "PavlovServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "PixARK Dedicated Server", AppId = "824360", StoreAppId = "593600", StartPath = "PixARKServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Post Scriptum Dedicated Server", AppId = "746200", StoreAppId = "736220", StartPath = "PostScriptumServer.exe", DefaultPort = "7787", DefaultQueryPort = "27165" },
            new SteamCatalogEntry { FullName = "Primal Carnage: Extinction Dedicated Server", AppId = "336400", StoreAppId = "321360", StartPath = "PrimalCarnageServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Project Zomboid Dedicated Server", AppId = "380870", StoreAppId = "108600", StartPath = "StartServer64.bat", DefaultPort = "16261", DefaultQueryPort = "16261" },
            new SteamCatalogEntry { FullName = "Quake Live Dedicated Server", AppId = "349090", StoreAppId = "282440", StartPath = "qlzds.exe", DefaultPort = "27960", DefaultQueryPort = "27960" },
            new SteamCatalogEntry { FullName = "Reign of Kings Dedicated Server", AppId = "381690", StoreAppId = "344760", StartPath = "ROK.exe", DefaultPort = "7350", DefaultQueryPort = "7350" },
            new SteamCatalogEntry { FullName = "Rend Dedicated Server", AppId = "550790", StoreAppId = "546410", StartPath = "RendServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Return to Moria Dedicated Server", AppId = "3349480", StoreAppId = "2933620", StartPath = "MoriaServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Ricochet Dedicated Server", AppId = "90", StoreAppId = "60", StartPath = "hlds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game ricochet" },
            new SteamCatalogEntry { FullName = "Risk of Rain 2 Dedicated Server", AppId = "1180760", StoreAppId = "632360", StartPath = "Risk of Rain 2.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Rising World Dedicated Server", AppId = "339010", StoreAppId = "324080", StartPath = "server.exe", DefaultPort = "4255", DefaultQueryPort = "4255" },
            new SteamCatalogEntry { FullName = "Rust Dedicated Server", AppId = "258550", StoreAppId = "252490", StartPath = "RustDedicated.exe", DefaultPort = "28015", DefaultQueryPort = "28016", AdditionalArgs = "-batchmode +server.port 28015 +server.level \"Procedural Map\"" },
            new SteamCatalogEntry { FullName = "Satisfactory Dedicated Server", AppId = "1690800", StoreAppId = "526870", StartPath = "FactoryServer.exe", DefaultPort = "7777", DefaultQueryPort = "7777", AdditionalArgs = "-log -unattended" },
            new SteamCatalogEntry { FullName = "SCP: Secret Laboratory Dedicated Server", AppId = "996560", StoreAppId = "700330", StartPath = "SCPSL.exe", DefaultPort = "7777", DefaultQueryPort = "7777" },
            new SteamCatalogEntry { FullName = "SCUM Dedicated Server", AppId = "3792580", StoreAppId = "513710", StartPath = "SCUM/Binaries/Win64/SCUMServer.exe", DefaultPort = "7777", DefaultQueryPort = "7779", AdditionalArgs = "-log", LoginAnonymous = true },
            new SteamCatalogEntry { FullName = "Smalland: Survive the Wilds Dedicated Server", AppId = "808040", StoreAppId = "768240", StartPath = "SmallandServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Sniper Elite 4 Dedicated Server", AppId = "568880", StoreAppId = "312660", StartPath = "bin/SniperElite4_Dedicated.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Sons Of The Forest Dedicated Server", AppId = "2465200", StoreAppId = "1326470", StartPath = "SonsOfTheForestDS.exe", DefaultPort = "8766", DefaultQueryPort = "27016" },
            new SteamCatalogEntry { FullName = "Soulmask Dedicated Server", AppId = "3017310", StoreAppId = "2646460", StartPath = "WSServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015", AdditionalArgs = "-log -Port=7777 -QueryPort=27015" },
            new SteamCatalogEntry { FullName = "Source SDK Base 2013 Dedicated Server", AppId = "244310", StoreAppId = "244310", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Space Engineers Dedicated Server", AppId = "298740", StoreAppId = "244850", StartPath = "DedicatedServer64/SpaceEngineersDedicated.exe", DefaultPort = "27016", DefaultQueryPort = "27016" },
            new SteamCatalogEntry { FullName = "Squad Dedicated Server", AppId = "403240", StoreAppId = "393380", StartPath = "SquadServer.exe", DefaultPort = "7787", DefaultQueryPort = "27165" },
            new SteamCatalogEntry { FullName = "Starbound Dedicated Server", AppId = "367540", StoreAppId = "211820", StartPath = "win32/starbound_server.exe", DefaultPort = "21025", DefaultQueryPort = "21025" },
            new SteamCatalogEntry { FullName = "Stationeers Dedicated Server", AppId = "600760", StoreAppId = "544550", StartPath = "rocketstation_DedicatedServer.exe", DefaultPort = "27016", DefaultQueryPort = "27016" },
            new SteamCatalogEntry { FullName = "Stormworks: Build and Rescue Dedicated Server", AppId = "1247090", StoreAppId = "573090", StartPath = "server64.exe", DefaultPort = "25564", DefaultQueryPort = "25564" },
            new SteamCatalogEntry { FullName = "Sunkenland Dedicated Server", AppId = "2667530", StoreAppId = "2080690", StartPath = "SunkenlandServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Sven Co-op Dedicated Server", AppId = "276060", StoreAppId = "225600", StartPath = "svends.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Team Fortress Classic Dedicated Server", AppId = "90", StoreAppId = "20", StartPath = "hlds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game tfc" },
            new SteamCatalogEntry { FullName = "Team Fortress 2 Dedicated Server", AppId = "232250", StoreAppId = "440", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game tf" },
            new SteamCatalogEntry { FullName = "Terraria Dedicated Server", AppId = "105600", StoreAppId = "105600", StartPath = "TerrariaServer.exe", DefaultPort = "7777", DefaultQueryPort = "7777" },
            new SteamCatalogEntry { FullName = "The Forest Dedicated Server", AppId = "556450", StoreAppId = "242760", StartPath = "TheForestDedicatedServer.exe", DefaultPort = "27016", DefaultQueryPort = "27016" },
            new SteamCatalogEntry { FullName = "The Front Dedicated Server", AppId = "2612550", StoreAppId = "2281890", StartPath = "TheFrontServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "The Isle Dedicated Server", AppId = "412680", StoreAppId = "376210", StartPath = "TheIsleServer.exe", DefaultPort = "7777", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "The Ship Dedicated Server", AppId = "2403", StoreAppId = "2400", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "Unturned Dedicated Server", AppId = "1110390", StoreAppId = "304930", StartPath = "Unturned.exe", DefaultPort = "27015", DefaultQueryPort = "27015" },
            new SteamCatalogEntry { FullName = "V Rising Dedicated Server", AppId = "1829350", StoreAppId = "1604030", StartPath = "VRisingServer.exe", DefaultPort = "9876", DefaultQueryPort = "9877" },
            new SteamCatalogEntry { FullName = "Valheim Dedicated Server", AppId = "896660", StoreAppId = "892970", StartPath = "valheim_server.exe", DefaultPort = "2456", DefaultQueryPort = "2457", AdditionalArgs = "-name \"TELROVEL Valheim Server\" -port 2456 -world \"Dedicated\" -password \"secret\"" },
            new SteamCatalogEntry { FullName = "Warfork Dedicated Server", AppId = "1136510", StoreAppId = "671610", StartPath = "wf_server.x86_64.exe", DefaultPort = "44400", DefaultQueryPort = "44400" },
            new SteamCatalogEntry { FullName = "Wurm Unlimited Dedicated Server", AppId = "402370", StoreAppId = "366220", StartPath = "WurmServerLauncher.exe", DefaultPort = "3724", DefaultQueryPort = "3724" },
            new SteamCatalogEntry { FullName = "Zombie Panic! Source Dedicated Server", AppId = "17505", StoreAppId = "17520", StartPath = "srcds.exe", DefaultPort = "27015", DefaultQueryPort = "27015", AdditionalArgs = "-game zps" }
        };

        /// <summary>
        /// Returns a new List on every call, ordered by FullName with the default string comparer,
        /// so the result is alphabetical however Catalog is laid out. Callers may add, remove or
        /// reorder items in the returned list without touching Catalog. The SteamCatalogEntry
        /// objects inside are the same instances Catalog holds, so changing a property on one
        /// changes what FindByGame and Get see afterwards. OrderBy is stable, although ties could
        /// only occur if two entries shared a FullName. The default comparer is culture-aware, so
        /// case and punctuation may order differently than an ordinal comparison would.
        /// </summary>
        public static List<SteamCatalogEntry> GetAll() => Catalog.OrderBy(c => c.FullName).ToList();

        /// <summary>
        /// Resolves the input to a single entry by trying three matches in a fixed order. It
        /// returns the first hit, or null when none of them succeed. The first match is a
        /// whole-string, case-insensitive ordinal comparison against FullName. The second is any
        /// entry whose FullName occurs somewhere inside the input, so a label with extra text
        /// around a catalog name still resolves. The third compares the trimmed input to AppId.
        /// Example: "294420" fails the first two steps, because no FullName equals it or fits
        /// inside it, and then matches the entry whose AppId is "294420" in the third step.
        /// </summary>
        public static SteamCatalogEntry? FindByGame(string gameName)
        {
            // Null, empty or whitespace-only input returns null straight away. Null in particular
            // must stop here, because the later steps call IndexOf and Trim on gameName and would
            // throw a NullReferenceException on a null string. Whitespace-only text could never
            // match anyway. No FullName fits inside it, and trimming leaves an empty string that
            // equals none of the AppIds in the list.
            if (string.IsNullOrWhiteSpace(gameName))
                return null;
            // Because of ??, each FirstOrDefault runs only when the ones before it returned null.
            // An exact name therefore always beats a substring hit, and any name hit beats an
            // AppId hit. Trim applies only to the AppId comparison; the two name steps use the
            // input as given. A name padded with spaces fails the exact step but still succeeds
            // through the substring step, since the padded input contains the full name. The
            // substring step asks whether the input contains a catalog name, not the reverse. A
            // shortened title without the " Dedicated Server" suffix therefore finds nothing. When
            // several names fit inside one input, the earliest in Catalog is returned.
            return Catalog.FirstOrDefault(c => string.Equals(c.FullName, gameName, StringComparison.OrdinalIgnoreCase))
                ?? Catalog.FirstOrDefault(c => gameName.IndexOf(c.FullName, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? Catalog.FirstOrDefault(c => string.Equals(c.AppId, gameName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a fresh GenericSteamServer for the entry that FindByGame picks from serverGame.
        /// It returns null when nothing matches, so callers must handle an unknown game themselves.
        /// serverData is optional and goes straight to the server's constructor. The catalog values
        /// in the initializer are assigned after that constructor has run, so they replace anything
        /// the constructor put into the same members. Each call creates a new object, so two calls
        /// for the same game never share a server instance, and settings changed on one do not
        /// reach the other.
        /// </summary>
        public static GenericSteamServer? Get(string serverGame, ServerConfig? serverData = null)
        {
            // The lookup follows FindByGame's rules, so serverGame may be a full catalog name,
            // text that contains one, or an AppId. With "90", the first of the eight entries
            // sharing that AppId is the one chosen.
            var entry = FindByGame(serverGame);
            // No match means no server at all. Nothing falls back to a default entry or a partly
            // filled GenericSteamServer.
            if (entry == null)
                return null;

            // The initializer copies FullName, AppId, StartPath, the query port, the extra launch
            // arguments and the anonymous-login flag from the entry. DefaultQueryPort is assigned
            // to QueryPort as it stands, with no parsing or range check here, so a value such as
            // "27015" arrives unchanged. AdditionalArgs is copied as one string. For entries that
            // define none, it carries whatever default SteamCatalogEntry supplies. Only two
            // entries set LoginAnonymous explicitly, one to true and one to false. Every other
            // entry passes on the type's default.
            var server = new GenericSteamServer(serverData)
            {
                FullName = entry.FullName,
                AppId = entry.AppId,
                StartPath = entry.StartPath,
                QueryPort = entry.DefaultQueryPort,
                Additional = entry.AdditionalArgs,
                loginAnonymous = entry.LoginAnonymous
            };
            // The game port is applied through SetPort instead of inside the initializer, because
            // an object initializer can only assign fields and properties, not call methods. The
            // value is the DefaultPort string, for example "26900" for the first entry. For many
            // entries it differs from the query port, for example DefaultPort "7777" beside
            // DefaultQueryPort "27015". The two must not be treated as interchangeable when either
            // is changed in the table.
            server.SetPort(entry.DefaultPort);

            // The special case is keyed on the literal FullName, so renaming that catalog entry
            // without updating this string would silently send it down the default query path. The
            // test reads entry.FullName, not the raw input, so it fires however the entry was
            // found: exact name, substring, or its AppId "3792580". It also requires serverData,
            // because the query object is built from that object's fields. Without serverData, the
            // server keeps whatever QueryMethod it already had.
            if (string.Equals(entry.FullName, "SCUM Dedicated Server", StringComparison.OrdinalIgnoreCase) && serverData != null)
            {
                // Replaces QueryMethod with an SCUMQuery built from serverData.ServerID and
                // serverData.ServerMaxPlayer, passed in that order. This runs after the
                // initializer and SetPort, so it overrides whatever query method the server held
                // at that point. It is the only per-entry branch in Get. Every other entry keeps
                // the query behaviour GenericSteamServer sets up on its own.
                server.QueryMethod = new SCUMQuery(serverData.ServerID, serverData.ServerMaxPlayer);
            }

            // The returned server carries the catalog values, the port set through SetPort and,
            // for that one entry when serverData was given, the replacement query method. The
            // caller receives a new object that Catalog keeps no reference to.
            return server;
        }
    }
}
