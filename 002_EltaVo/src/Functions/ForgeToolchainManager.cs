/*
 * Finds, reports and installs the build tools that the program's server recipes run. Every lookup
 * goes through Locate, which checks the portable copy under the toolchains folder, then PATH, and
 * for MSBuild only, a Visual Studio install. GetAllToolchainStatuses and ResolveExecutable probe
 * the disk again on each call. ProvisionToolchainAsync downloads to a temporary file, then either
 * unpacks the archive into the toolchain's folder or, for MSBuild, runs the installer into it, and
 * succeeds only if the expected executable is there afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace EltaVo.Functions
{
    /// <summary>Whether a build toolchain is available, and where it was found.</summary>
    public class ToolchainStatus
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>"Portable", "System PATH" or "Visual Studio"; empty when not installed.</summary>
        public string Source { get; set; } = "";
        public bool IsInstalled { get; set; }
        /// <summary>
        /// This is null when the toolchain was not found.
        /// </summary>
        public string ExecutablePath { get; set; }
    }

    /// <summary>
    /// The toolchains Server Forge recipes build with. Each is used from its portable copy under
    /// <see cref="ToolchainsRoot"/>/&lt;id&gt; when there is one, else from the system PATH; a missing one is
    /// downloaded from its vendor's official Windows build and unpacked there.
    /// </summary>
    public static class ForgeToolchainManager
    {
        /// <summary>
        /// One fixed catalogue entry. Its id is both the lookup key and the name of its folder
        /// under the toolchains root.
        /// </summary>
        private sealed class Toolchain
        {
            public string Id;
            public string Name;
            /// <summary>The main executable, relative to the portable folder.</summary>
            public string Executable;
            public string DownloadUrl;

            public Toolchain(string id, string name, string executable, string downloadUrl)
            {
                Id = id;
                Name = name;
                Executable = executable;
                DownloadUrl = downloadUrl;
            }

            /// <summary>
            /// The bare file name searched for on PATH; for example, "cmd/git.exe" gives "git.exe".
            /// </summary>
            public string FileName => Path.GetFileName(Executable);
        }

        /// <summary>
        /// The array order is the order GetAllToolchainStatuses reports in. The three JDK entries
        /// share one executable and are told apart on PATH only by major version.
        /// </summary>
        private static readonly Toolchain[] Toolchains =
        {
            new Toolchain("git", "Git (MinGit)", "cmd/git.exe", "https://github.com/git-for-windows/git/releases/download/v2.47.1.windows.1/MinGit-2.47.1-64-bit.zip"),
            new Toolchain("node", "Node.js 22 LTS", "node.exe", "https://nodejs.org/dist/v22.12.0/node-v22.12.0-win-x64.zip"),
            new Toolchain("cmake", "CMake", "bin/cmake.exe", "https://github.com/Kitware/CMake/releases/download/v3.31.2/cmake-3.31.2-windows-x86_64.zip"),
            new Toolchain("msbuild", "MSBuild + MSVC (VS Build Tools)", "MSBuild/Current/Bin/MSBuild.exe", "https://aka.ms/vs/17/release/vs_BuildTools.exe"),
            new Toolchain("mariadb", "MariaDB Server 11.4", "bin/mariadbd.exe", "https://archive.mariadb.org/mariadb-11.4.4/winx64-packages/mariadb-11.4.4-winx64.zip"),
            new Toolchain("dotnet", ".NET SDK", "dotnet.exe", "https://builds.dotnet.microsoft.com/dotnet/Sdk/10.0.100/dotnet-sdk-10.0.100-win-x64.zip"),
            new Toolchain("jdk17", "Java JDK 17 (Temurin)", "bin/java.exe", "https://api.adoptium.net/v3/binary/latest/17/ga/windows/x64/jdk/hotspot/normal/eclipse"),
            new Toolchain("jdk21", "Java JDK 21 (Temurin)", "bin/java.exe", "https://api.adoptium.net/v3/binary/latest/21/ga/windows/x64/jdk/hotspot/normal/eclipse"),
            new Toolchain("jdk25", "Java JDK 25 (Temurin)", "bin/java.exe", "https://api.adoptium.net/v3/binary/latest/25/ga/windows/x64/jdk/hotspot/normal/eclipse"),
            new Toolchain("php", "PHP 8.3", "php.exe", "https://windows.php.net/downloads/releases/latest/php-8.3-nts-Win32-vs16-x64-latest.zip"),
            // python.org's own package build: a full interpreter with venv and pip (the embeddable zip has neither).
            new Toolchain("python", "Python 3.12", "tools/python.exe", "https://www.nuget.org/api/v2/package/python/3.12.8"),
        };

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        public static string ToolchainsRoot => ServerPath.GetBin("toolchains");

        /// <summary>
        /// Every toolchain is probed afresh, so the list reflects installs made since the last
        /// call.
        /// </summary>
        public static List<ToolchainStatus> GetAllToolchainStatuses() => Toolchains.Select(tc =>
        {
            var (path, source) = Locate(tc);
            return new ToolchainStatus { Id = tc.Id, Name = tc.Name, Source = source ?? "", IsInstalled = path != null, ExecutablePath = path };
        }).ToList();

        /// <summary>The toolchain's main executable (git.exe, java.exe, cmake.exe...): the portable copy first, then PATH; null when absent.</summary>
        public static string? ResolveExecutable(string id)
        {
            var tc = Find(id);
            return tc == null ? null : Locate(tc).path;
        }

        /// <summary>
        /// The id matches ignoring case and surrounding spaces; an unknown or null id gives null.
        /// </summary>
        private static Toolchain? Find(string id) => Toolchains.FirstOrDefault(t => string.Equals(t.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns the executable and where it was found, or two nulls. The portable copy is tried
        /// first, so a provisioned toolchain wins over one on PATH.
        /// </summary>
        private static (string? path, string? source) Locate(Toolchain tc)
        {
            string portable = Path.Combine(ToolchainsRoot, tc.Id, tc.Executable);
            if (File.Exists(portable)) return (portable, "Portable");

            // For a JDK entry, a java.exe on PATH counts only when its release file reports the
            // id's suffix. For example, "jdk21" needs major version "21", so a JDK 17 java on PATH
            // leaves jdk21 not installed.
            string? onPath = FindOnPath(tc.FileName);
            // A java on PATH only counts for the JDK whose major version it is.
            if (onPath != null && (!tc.Id.StartsWith("jdk") || JavaMajorVersion(onPath) == tc.Id.Substring(3)))
                return (onPath, "System PATH");

            // Only MSBuild falls back to searching Visual Studio's install folders.
            if (tc.Id == "msbuild")
            {
                string? vs = FindVisualStudioMSBuild();
                if (vs != null) return (vs, "Visual Studio");
            }
            return (null, null);
        }

        private static string? FindOnPath(string fileName)
        {
            // An unset PATH gives no directories, and empty entries from doubled separators are
            // dropped.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // Entries may carry spaces or quotes. A directory with characters invalid in a
                    // path throws ArgumentException and is skipped, so the rest of PATH is still
                    // searched.
                    string candidate = Path.Combine(dir.Trim().Trim('"'), fileName);
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException) { }
            }
            return null;
        }

        /// <summary>The major version from the JDK's "release" file (JAVA_VERSION="21.0.5" gives "21").</summary>
        private static string? JavaMajorVersion(string javaExe)
        {
            // Two levels up from bin/java.exe is the JDK root, which holds the release file.
            // Without that file the version is unknown, and the java does not match any JDK id.
            string release = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(javaExe)) ?? "", "release");
            if (!File.Exists(release)) return null;
            // A missing key reads as empty, which splits to an empty major version that matches no
            // JDK id.
            string version = KeyValueFile.Get(release, "JAVA_VERSION");
            return version.Split('.')[0];
        }

        private static string? FindVisualStudioMSBuild()
        {
            foreach (var programFiles in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string vsRoot = Path.Combine(Environment.GetFolderPath(programFiles), "Microsoft Visual Studio");
                if (!Directory.Exists(vsRoot)) continue;
                // Collects every folder two levels under the Visual Studio root and tries them in
                // descending ordinal order, so the path that sorts last is checked first.
                foreach (var edition in Directory.GetDirectories(vsRoot).SelectMany(Directory.GetDirectories).OrderByDescending(d => d))
                {
                    string msbuild = Path.Combine(edition, "MSBuild", "Current", "Bin", "MSBuild.exe");
                    if (File.Exists(msbuild)) return msbuild;
                }
            }
            return null;
        }

        /// <summary>
        /// Downloads the toolchain's portable build into <see cref="ToolchainsRoot"/>/&lt;id&gt; and unpacks it (MSBuild
        /// runs the Build Tools installer into that folder). Logs each step; false when it fails.
        /// </summary>
        public static async Task<bool> ProvisionToolchainAsync(string toolchainId, Action<string> log)
        {
            // A null log becomes a no-op, so the steps below need no null checks.
            log ??= _ => { };
            var tc = Find(toolchainId);
            if (tc == null)
            {
                log($"[TOOLCHAIN] Unknown toolchain '{toolchainId}'.");
                return false;
            }

            // The download and staging paths sit beside the target, for example
            // toolchains/node.download and toolchains/node.extract, so the final move stays inside
            // the toolchains folder.
            string target = Path.Combine(ToolchainsRoot, tc.Id);
            string download = target + ".download";
            string staging = target + ".extract";
            try
            {
                Directory.CreateDirectory(ToolchainsRoot);
                log($"[TOOLCHAIN] Downloading {tc.Name} from {tc.DownloadUrl}");
                await DownloadAsync(tc.DownloadUrl, download, log);

                if (tc.Id == "msbuild")
                {
                    log("[TOOLCHAIN] Running the Visual Studio Build Tools installer (MSBuild + C++ tools). This can take a while...");
                    // The download has no extension, so it is renamed to .exe for the shell to run
                    // it. The download variable is updated so the finally block deletes the
                    // renamed file.
                    File.Move(download, download + ".exe", true);
                    download += ".exe";
                    // Shell execution lets the installer ask for elevation.
                    using var installer = Process.Start(new ProcessStartInfo
                    {
                        FileName = download,
                        Arguments = $"--installPath \"{target}\" --add Microsoft.VisualStudio.Workload.VCTools --includeRecommended --quiet --wait --norestart --nocache",
                        UseShellExecute = true,
                    });
                    // The installer's exit code is only logged and is not treated as failure.
                    // Success is decided below, by whether MSBuild.exe now exists in the target
                    // folder.
                    await installer.WaitForExitAsync();
                    // 3010: installed, a reboot is recommended.
                    log($"[TOOLCHAIN] Build Tools installer exited with code {installer.ExitCode}.");
                }
                else
                {
                    log("[TOOLCHAIN] Unpacking...");
                    // Leftovers from an interrupted run are removed first, so they cannot mix with
                    // this archive's contents.
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                    // Extraction runs on a thread-pool thread, so the caller's thread is not held
                    // for the length of a large unpack.
                    await Task.Run(() => ZipFile.ExtractToDirectory(download, staging, true));
                    // Most archives hold one top folder (node-v22.12.0-win-x64, jdk-21.0.5+11...): its contents become the toolchain folder.
                    string root = Directory.GetFiles(staging).Length == 0 && Directory.GetDirectories(staging).Length == 1
                        ? Directory.GetDirectories(staging)[0]
                        : staging;
                    // An older copy is replaced as a whole rather than merged, so no files from a
                    // previous version remain.
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    // When the single top folder was taken, the emptied staging folder is left for
                    // the finally block to delete. Otherwise staging itself becomes the target.
                    Directory.Move(root, target);
                }

                // Both branches end here: the toolchain counts as provisioned only when its main
                // executable exists.
                string exe = Path.Combine(target, tc.Executable);
                bool ok = File.Exists(exe);
                log(ok ? $"[TOOLCHAIN] {tc.Name} is ready: {exe}" : $"[TOOLCHAIN] {tc.Name} was unpacked but {tc.Executable} is missing.");
                return ok;
            }
            catch (Exception ex)
            {
                // Any failure, including an HTTP error status thrown by DownloadAsync, is reported
                // to both the caller's log and the program log, and gives false.
                log($"[TOOLCHAIN] Provisioning {tc.Name} failed: {ex.Message}");
                Logger.LogError($"Provisioning toolchain {tc.Id}", ex);
                return false;
            }
            finally
            {
                // Cleanup runs on success and failure alike. Its errors are ignored, so they
                // cannot replace the result or the original exception.
                try { if (File.Exists(download)) File.Delete(download); } catch (Exception) { }
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (Exception) { }
            }
        }

        private static async Task DownloadAsync(string url, string file, Action<string> log)
        {
            // ResponseHeadersRead lets the body stream to disk instead of the whole archive being
            // buffered in memory first.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            using var input = await response.Content.ReadAsStreamAsync();
            using var output = File.Create(file);
            var buffer = new byte[81920];
            long done = 0;
            int read, lastTenth = 0;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // Progress is counted in tenths of the known length: 45 MB of 200 MB gives 450 /
                // 200 = 2, logged as 20%. Without a Content-Length, tenth stays 0 and no progress
                // lines are written.
                int tenth = total > 0 ? (int)(done * 10 / total.Value) : 0;
                // A line is logged only when the tenth rises, so at most ten progress lines
                // appear. The MB figure is truncated by integer division.
                if (tenth > lastTenth)
                {
                    lastTenth = tenth;
                    log($"[TOOLCHAIN] Downloaded {tenth * 10}% ({done / (1024 * 1024)} MB)");
                }
            }
        }
    }
}
