/*
 * Runs the setup engine's install, update, uninstall, silent-run and argument-parsing entry points
 * end to end against a throwaway folder and a small zip payload built for each test. Every test
 * first calls MakePayload, which writes the zip and points the installer's shared PayloadPath at
 * it, and only then installs or uninstalls. The assertions pin down which files a job replaces or
 * removes, which it leaves as the program's data, and what it reports through result fields,
 * progress and exit codes.
 */
using BRAVANIA.Setup.Engine;
using Xunit;

namespace BRAVANIA.Setup.Tests
{
    /// <summary>The setup's jobs through the engine calls App and MainWindow make.</summary>
    public class JobTests : TestFolder
    {
        [Fact]
        public void Install_UnpacksPayload_AddsUninstaller_AndReportsWindowsStepsAsWarnings()
        {
            // Two entries, one in a subfolder, so the checks below also show that the nested lib
            // folder is created.
            MakePayload(("telrovel-gsm.exe", "v1"), ("lib/core.dll", "core"));
            var reports = new Reports();

            var result = Install(reports);

            Assert.Equal(InstallDir, result.InstallDir);
            Assert.Equal("v1", File.ReadAllText(Path.Combine(InstallDir, "telrovel-gsm.exe")));
            Assert.True(File.Exists(Path.Combine(InstallDir, "lib", "core.dll")));
            Assert.True(File.Exists(Path.Combine(InstallDir, Installer.UninstallerName)));
            // The last progress report must reach a fraction of 1.
            Assert.Equal(1, reports.All[^1].Fraction);
            // Shortcut, firewall rule and uninstall entry can't be made off Windows.
            Assert.Equal(3, result.Warnings.Count);
            // At least one of the three warnings names the firewall step.
            Assert.Contains(result.Warnings, w => w.Contains("firewall"));
        }

        [Fact]
        public void Update_ReplacesProgramFiles_AndKeepsTheProgramsData()
        {
            // The first payload has files that the second lacks, including a nested plugins
            // folder, so the update must delete files it no longer ships, not only overwrite the
            // ones it does.
            MakePayload(("telrovel-gsm.exe", "v1"), ("old.dll", "old"), ("plugins/old/x.dll", "x"));
            Install();
            // This file is written after the install, so it is data of the program's own, and the
            // update must leave it as written.
            var data = Path.Combine(InstallDir, "servers", "1", "configs", "EltaVo.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(data)!);
            File.WriteAllText(data, "name=\"mine\"");

            // Installing again into the same folder with a new payload is how an update is run.
            MakePayload(("telrovel-gsm.exe", "v2"));
            Install();

            Assert.Equal("v2", File.ReadAllText(Path.Combine(InstallDir, "telrovel-gsm.exe")));
            Assert.False(File.Exists(Path.Combine(InstallDir, "old.dll")));
            // The plugins folder itself is gone, not just its file, so folders that end up empty
            // are removed too.
            Assert.False(Directory.Exists(Path.Combine(InstallDir, "plugins")));
            Assert.Equal("name=\"mine\"", File.ReadAllText(data));
        }

        [Fact]
        public void Uninstall_RemovesProgramFiles_KeepsDataAndNamesItsFolder()
        {
            MakePayload(("telrovel-gsm.exe", "v1"), ("lib/net/core.dll", "core"));
            Install();
            // Made after the install, so uninstall must treat it as data to keep.
            var data = Path.Combine(InstallDir, "backups", "1", "world.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(data)!);
            File.WriteAllText(data, "save");

            // The second argument is the purge flag: the purge test below passes true and expects
            // the whole folder to be gone.
            var result = Uninstaller.Uninstall(InstallDir, false, new Reports(), CancellationToken.None);

            Assert.Equal(InstallDir, result.KeptDataDir);
            Assert.Empty(result.Failures);
            Assert.True(File.Exists(data));
            // Only backups is left at the top level: the executable, the lib tree and the
            // uninstaller are gone, and so is every emptied folder.
            Assert.Equal(new[] { "backups" }, Directory.GetFileSystemEntries(InstallDir).Select(Path.GetFileName));
        }

        [Fact]
        public void Uninstall_WithPurge_RemovesTheFolder()
        {
            MakePayload(("telrovel-gsm.exe", "v1"));
            Install();
            // Data the installer never wrote, to show that purge removes it as well.
            Directory.CreateDirectory(Path.Combine(InstallDir, "configs"));
            File.WriteAllText(Path.Combine(InstallDir, "configs", "app.cfg"), "x");

            var result = Uninstaller.Uninstall(InstallDir, true, new Reports(), CancellationToken.None);

            Assert.Null(result.KeptDataDir);
            Assert.Empty(result.Failures);
            Assert.False(Directory.Exists(InstallDir));
        }

        [Fact]
        public void Silent_InstallsAndUninstalls_WithExitCodes()
        {
            MakePayload(("telrovel-gsm.exe", "v1"));

            // An exit code of 0 means success; /S with /D= installs silently into the given
            // folder, with no existing install passed in.
            Assert.Equal(0, SilentRunner.Run(SetupArgs.Parse(new[] { "/S", "/D=" + InstallDir }), null));
            Assert.True(File.Exists(Path.Combine(InstallDir, "telrovel-gsm.exe")));

            // The second argument describes the install to remove: here it is the one just made,
            // at the setup's own version.
            var existing = new ExistingInstall(InstallDir, AppInfo.Version);
            // No data was added, so nothing keeps the folder and it is gone after a plain silent
            // uninstall.
            Assert.Equal(0, SilentRunner.Run(SetupArgs.Parse(new[] { "/uninstall", "/silent" }), existing));
            Assert.False(Directory.Exists(InstallDir));

            // Nothing left to remove, and a folder that can't be used: both fail.
            Assert.Equal(1, SilentRunner.Run(SetupArgs.Parse(new[] { "/uninstall", "/silent" }), null));
            // /dir=relative gives a relative path, which ResolveInstallDir refuses, so the run
            // returns 1.
            Assert.Equal(1, SilentRunner.Run(SetupArgs.Parse(new[] { "/silent", "/dir=relative" }), null));
        }

        [Fact]
        public void ResolveInstallDir_RefusesBlankAndRelative_AndNotesACleanedUpPath()
        {
            // A non-null return is an error message; null means the path was accepted and dir
            // holds the result.
            Assert.NotNull(Installer.ResolveInstallDir("   ", out _, out _));
            Assert.NotNull(Installer.ResolveInstallDir("games/56k", out _, out _));

            // The surrounding spaces and quotes, the a/.. segment and the trailing separator are
            // all stripped or resolved, leaving Root/56K-GSM, and a note says the path was
            // changed.
            var typed = "  \"" + Path.Combine(Root, "a", "..", "56K-GSM") + Path.DirectorySeparatorChar + "\" ";
            Assert.Null(Installer.ResolveInstallDir(typed, out var dir, out var note));
            Assert.Equal(InstallDir, dir);
            Assert.NotNull(note);
        }

        [Fact]
        public void Parse_ReadsTheSwitchesAppUses()
        {
            // Switches are accepted with --, - or / and in upper case; -q counts as silent, /dir
            // takes the next argument as the folder, and the unknown /whatever is ignored.
            var args = SetupArgs.Parse(new[] { "--uninstall", "-q", "/dir", "C:\\Games\\56K-GSM", "/FROMTEMP", "/whatever" });

            Assert.True(args.Uninstall);
            Assert.True(args.Silent);
            Assert.True(args.FromTemp);
            Assert.Equal("C:\\Games\\56K-GSM", args.InstallDir);
            // An argument that is a path starting with a slash does not turn on Uninstall.
            Assert.False(SetupArgs.Parse(new[] { "/tmp/setup.log" }).Uninstall);
        }
    }
}
