/*
 * Describes one game-server build recipe as a mutable record and derives user-facing text from its
 * fields. The derived properties select their text by testing Id, RequiresClientAssets,
 * RequiredToolchains and RuntimeLauncher in a fixed order, and the first test that matches wins.
 * The two readiness properties share that order, so changing a branch in one usually means
 * changing the other. AutoDetectClientGameFolder is the only method. It searches the ready local
 * drives for an installed client folder and returns an empty string when it finds none.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace EltaVo.Functions
{
    /// <summary>
    /// The four build strategies a recipe can use; EngineBadge turns each one into a display label.
    /// </summary>
    public enum ForgeEngineType
    {
        ArtifactAssembler,
        ManagedRuntimeBuilder,
        DotNetSourceCompiler,
        NativeCppCompiler
    }

    /// <summary>
    /// Every string property has a non-null default, so a recipe whose properties are never
    /// assigned gives empty strings or the listed defaults, not null.
    /// </summary>
    public class ForgeRecipe
    {
        public string Id { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Universe { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public ForgeEngineType Engine { get; set; }
        public string[] RequiredToolchains { get; set; } = Array.Empty<string>();
        public string StoreAppId { get; set; } = string.Empty;
        public string CustomIconUrl { get; set; } = string.Empty;

        /// <summary>
        /// Launch settings are kept as strings, not numbers, so they can be written straight into
        /// text. Both ports default to "27015" and MaxPlayers defaults to "32".
        /// </summary>
        public string StartPath { get; set; } = "server.exe";
        public string RuntimeLauncher { get; set; } = string.Empty;
        public string DefaultPort { get; set; } = "27015";
        public string DefaultQueryPort { get; set; } = "27015";
        public string DefaultMap { get; set; } = "default";
        public string MaxPlayers { get; set; } = "32";
        public string AdditionalArgs { get; set; } = string.Empty;
        public string StopCommand { get; set; } = "quit";

        public string GitRepoUrl { get; set; } = string.Empty;
        public string GitBranch { get; set; } = string.Empty;

        public string GitHubReleaseRepo { get; set; } = string.Empty;
        /// <summary>
        /// The default pattern selects any zip archive.
        /// </summary>
        public string AssetPattern { get; set; } = "*.zip";
        public string DirectDownloadUrl { get; set; } = string.Empty;

        public string ClientAssetsPrompt { get; set; } = string.Empty;
        public bool RequiresClientAssets { get; set; }
        public string ConfigFilePath { get; set; } = string.Empty;
        public string ConfigTemplate { get; set; } = string.Empty;

        public string CustomBuildScript { get; set; } = string.Empty;

        /// <summary>
        /// The discard arm covers enum values outside the four named members, for example an
        /// integer cast to ForgeEngineType.
        /// </summary>
        public string EngineBadge => Engine switch
        {
            ForgeEngineType.ArtifactAssembler => "Engine 1 • Artifact & Mod Assembler",
            ForgeEngineType.ManagedRuntimeBuilder => "Engine 2 • Runtime & Bytecode Compiler",
            ForgeEngineType.DotNetSourceCompiler => "Engine 3 • .NET SDK Source Compiler",
            ForgeEngineType.NativeCppCompiler => "Engine 4 • Native C++ / CMake / DB Compiler",
            _ => "Server Forge"
        };

        /// <summary>
        /// For example, { "cmake", "mariadb" } becomes "CMAKE + MARIADB". A null or empty array
        /// gives the standalone text.
        /// </summary>
        public string ToolchainsSummary =>
            RequiredToolchains != null && RequiredToolchains.Length > 0 ? string.Join(" + ", RequiredToolchains.Select(t => t.ToUpperInvariant())) : "Standalone (Zero External Dependencies)";

        // Specialized Live Setup Helpers
        public bool SupportsTxAdmin =>
            string.Equals(Id, "fivem", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Id, "redm", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This includes SupportsTxAdmin, so either of those two ids also counts as needing a key.
        /// All id tests ignore case.
        /// </summary>
        public bool RequiresLicenseKey =>
            SupportsTxAdmin ||
            string.Equals(Id, "beammp", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Id, "plutonium", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Lowercasing Id makes this switch ignore case, matching the OrdinalIgnoreCase tests
        /// above. LicenseKeyLabel, LicenseKeyPlaceholder and LicenseKeyPortalUrl all branch on the
        /// same ids, so an id added to one usually belongs in all three.
        /// </summary>
        public string LicenseKeyLabel => Id.ToLowerInvariant() switch
        {
            "fivem" or "redm" => "CFX.RE REGISTRATION KEY (sv_licenseKey)",
            "beammp" => "BEAMMP KEYMASTER AUTHKEY",
            "plutonium" => "PLUTONIUM SERVER KEY",
            _ => "SERVER LICENSE / AUTH KEY"
        };

        public string LicenseKeyPlaceholder => Id.ToLowerInvariant() switch
        {
            "fivem" or "redm" => "Optional in txAdmin mode, or paste cfxk_... key for headless server.cfg",
            "beammp" => "Paste your AuthKey from keymaster.beammp.com",
            "plutonium" => "Paste your Server Key from platform.plutonium.pw/serverkeys",
            _ => "Paste server registration key"
        };

        /// <summary>
        /// Ids not listed get an empty string rather than a link, so callers can test for empty
        /// before offering to open a page.
        /// </summary>
        public string LicenseKeyPortalUrl => Id.ToLowerInvariant() switch
        {
            "fivem" or "redm" => "https://portal.cfx.re/servers/registration-keys",
            "beammp" => "https://keymaster.beammp.com/",
            "plutonium" => "https://platform.plutonium.pw/serverkeys",
            _ => string.Empty
        };

        /// <summary>
        /// The first matching check decides the badge. A recipe that needs both a key and client
        /// assets gets the combined text only because that check comes before the key-only and
        /// assets-only checks.
        /// </summary>
        public string SetupReadinessBadge
        {
            get
            {
                if (SupportsTxAdmin) return "Guided • txAdmin + Cfx Key";
                if (RequiresLicenseKey && RequiresClientAssets) return "Guided • Server Key + Game Files";
                if (RequiresLicenseKey) return "Guided • AuthKey Setup";
                if (RequiresClientAssets) return "Guided • Local Game Folder";
                // The toolchain test uses the default case-sensitive array Contains, so only the
                // exact lowercase "mariadb" matches. Unlike the earlier checks, it is reached only
                // when no key or client assets are needed.
                if (RequiredToolchains != null && RequiredToolchains.Contains("mariadb")) return "Guided • MariaDB + Source Build";
                // The prefix test ignores case, so a launcher value starting with "JDK" or "jdk"
                // gives the auto-JDK badge.
                if (RuntimeLauncher.StartsWith("jdk", StringComparison.OrdinalIgnoreCase)) return "Ready • Auto-JDK & EULA";
                return "Ready • Zero-Config Setup";
            }
        }

        /// <summary>
        /// The branches follow SetupReadinessBadge, but the key cases are split by id. This covers
        /// the same recipes because RequiresLicenseKey is true only for the ids tested here.
        /// </summary>
        public string GuidedWalkthroughText
        {
            get
            {
                if (SupportsTxAdmin)
                {
                    return "1. Choose Launch Mode: 'txAdmin Web Wizard (Recommended)' starts FXServer on http://localhost:40120 with a 4-digit PIN so you can deploy QBCore, ESX, or CFX Default in your browser.\n" +
                           "2. Get Your Cfx.re Key: Click 'Get Free Key ↗' (portal.cfx.re) to generate your server registration key (cfxk_...).\n" +
                           "3. Launch & Connect: When compilation finishes below, click 'Launch Server & Open txAdmin' — 56K-GSM will display your 4-digit PIN and open txAdmin automatically!";
                }

                if (string.Equals(Id, "beammp", StringComparison.OrdinalIgnoreCase))
                {
                    return "1. Click 'Get Free Key ↗' to open keymaster.beammp.com and generate a BeamMP AuthKey.\n" +
                           "2. Paste your AuthKey into the setup field on the right so 56K-GSM injects it directly into ServerConfig.toml.\n" +
                           "3. Click 'Apply Setup & Launch Server' once compilation completes.";
                }

                if (string.Equals(Id, "plutonium", StringComparison.OrdinalIgnoreCase))
                {
                    return "1. Click 'Get Free Key ↗' to open platform.plutonium.pw/serverkeys and create a key for your Call of Duty title (T6/IW5/T4/T5).\n" +
                           "2. Paste your Plutonium Server Key and confirm your local Call of Duty game installation directory.\n" +
                           "3. Click 'Apply Setup & Launch Server' to boot the dedicated server.";
                }

                if (RequiresClientAssets)
                {
                    // The recipe's own ClientAssetsPrompt becomes step one. If the prompt is
                    // empty, the line reads only "1. ".
                    return $"1. {ClientAssetsPrompt}\n" +
                           "2. Use the 'Browse Game Folder...' button on the right (or verify the auto-detected Steam path) to link your installed client files.\n" +
                           "3. Once Stage 4 finishes, click 'Apply Setup & Launch Server' to start hosting.";
                }

                if (RequiredToolchains != null && RequiredToolchains.Contains("mariadb"))
                {
                    return $"1. 56K-GSM automatically provisions Portable CMake, MSBuild, and MariaDB (127.0.0.1:3306) and compiles the server from source.\n" +
                           "2. Database schemas are bootstrapped automatically during compilation.\n" +
                           "3. For MMO emulators requiring client map/DBC extractors, place extracted maps into the server's data folder before launching.";
                }

                if (RuntimeLauncher.StartsWith("jdk", StringComparison.OrdinalIgnoreCase))
                {
                    return $"1. 56K-GSM automatically provisions the required Portable Java JDK and sets eula=true in eula.txt.\n" +
                           $"2. Server properties and default port ({DefaultPort}) are pre-configured automatically.\n" +
                           $"3. When Stage 4 completes, click 'Apply Setup & Launch Server' and connect in-game to 127.0.0.1:{DefaultPort}.";
                }

                // The fallback text includes ShortName, ConfigFilePath and DefaultPort. With the
                // defaults the port reads 27015, and an empty ConfigFilePath leaves a gap in step
                // two.
                return $"1. Standalone Ready: No external license keys or client game installations are required for {ShortName}.\n" +
                       $"2. 56K-GSM automatically downloads, compiles, and writes {ConfigFilePath} on port {DefaultPort}.\n" +
                       $"3. Once Stage 4 completes below, click 'Apply Setup & Launch Server' to start hosting immediately!";
            }
        }

        /// <summary>
        /// Returns the first existing folder found, checking drives in the order DriveInfo returns
        /// them, then each relative root in the listed order, then each title folder. For example,
        /// an id with four titles whose third title exists under the first root on the first drive
        /// returns that path, even if the first title exists on a later drive.
        /// </summary>
        public string AutoDetectClientGameFolder()
        {
            if (!RequiresClientAssets) return string.Empty;

            // Ids not listed give an empty array, so the method returns empty even when
            // RequiresClientAssets is true.
            string[] steamSubfolders = Id.ToLowerInvariant() switch
            {
                "skyrim-together" => new[] { "Skyrim Special Edition" },
                "tes3mp" => new[] { "Morrowind", "The Elder Scrolls III - Morrowind" },
                "plutonium" => new[] { "Call of Duty Black Ops II", "Call of Duty Modern Warfare 3", "Call of Duty World at War", "Call of Duty Black Ops" },
                "iw4x" => new[] { "Call of Duty Modern Warfare 2" },
                _ => Array.Empty<string>()
            };

            if (steamSubfolders.Length == 0) return string.Empty;

            // Any exception, such as being denied access to a directory, ends the whole search and
            // falls through to the empty result, even if a later drive would have matched.
            try
            {
                // Drives that are not ready are skipped, for example a removable drive with no
                // media.
                var drives = DriveInfo.GetDrives().Where(d => d.IsReady);
                // These relative paths are joined to each drive's root directory to form the
                // absolute folders to check.
                string[] searchRoots = new[]
                {
                    Path.Combine("Program Files (x86)", "Steam", "steamapps", "common"),
                    Path.Combine("Program Files", "Steam", "steamapps", "common"),
                    Path.Combine("SteamLibrary", "steamapps", "common"),
                    Path.Combine("Games", "Steam", "steamapps", "common")
                };

                foreach (var drive in drives)
                {
                    foreach (var root in searchRoots)
                    {
                        string commonDir = Path.Combine(drive.RootDirectory.FullName, root);
                        if (Directory.Exists(commonDir))
                        {
                            foreach (var sub in steamSubfolders)
                            {
                                string candidate = Path.Combine(commonDir, sub);
                                if (Directory.Exists(candidate))
                                {
                                    return candidate;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // An empty string means nothing was found, the recipe needs no client files, or the
            // search failed; callers cannot tell which.
            return string.Empty;
        }
    }
}
