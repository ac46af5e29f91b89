/*
 * Checks the setup engine's edge cases: where ResolveInstallDir puts the program for a drive root,
 * a folder with other files, an existing install or a file path, and how install and uninstall
 * fail on a missing payload, a zip entry leaving the folder, cancellation, a missing file list and
 * a missing folder.
 */
using BRAVANIA.Setup.Engine;
using Xunit;

namespace BRAVANIA.Setup.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests : TestFolder
    {
        [Fact]
        public void ResolveInstallDir_GivesARootOrSomeoneElsesFolder_AFolderOfItsOwn()
        {
            // A drive root is accepted, but it is redirected into a 56K-GSM subfolder with a note
            // saying so.
            var root = Path.GetPathRoot(Root)!;
            Assert.Null(Installer.ResolveInstallDir(root, out var dir, out var note));
            Assert.Equal(Path.Combine(root, "56K-GSM"), dir);
            Assert.NotNull(note);

            // A folder holding someone else's files gets a subfolder; one with our install is taken as it is.
            File.WriteAllText(Path.Combine(Root, "notes.txt"), "mine");
            Assert.Null(Installer.ResolveInstallDir(Root, out dir, out _));
            Assert.Equal(Path.Combine(Root, "56K-GSM"), dir);
            // An empty manifest file is enough for the folder to count as an existing install, and
            // then no note is given.
            File.WriteAllText(Path.Combine(Root, Installer.ManifestName), "");
            Assert.Null(Installer.ResolveInstallDir(Root, out dir, out note));
            Assert.Equal(Root, dir);
            Assert.Null(note);

            // A path naming a file rather than a folder is refused.
            Assert.NotNull(Installer.ResolveInstallDir(Path.Combine(Root, Installer.ManifestName), out _, out _));
        }

        [Fact]
        public void Install_FailsWithoutPayload_OnAnEntryLeavingTheFolder_AndWhenCancelled()
        {
            // PayloadPath is static, so TestFolder.Dispose resets it once the test ends.
            Installer.PayloadPath = Path.Combine(Root, "missing.zip");
            Assert.False(Installer.HasPayload);
            Assert.Throws<FileNotFoundException>(() => Install());

            // The entry ../escape.txt would land in Root, outside InstallDir: the install throws
            // and must not have written the file.
            MakePayload(("../escape.txt", "x"));
            Assert.Throws<InvalidDataException>(() => Install());
            Assert.False(File.Exists(Path.Combine(Root, "escape.txt")));

            MakePayload(("telrovel-gsm.exe", "v1"));
            // An already cancelled token stops the install with OperationCanceledException even
            // though the payload is valid.
            Assert.Throws<OperationCanceledException>(() => Installer.Install(
                new InstallOptions(InstallDir, false, false, false), new Reports(), new CancellationToken(true)));
        }

        [Fact]
        public void Uninstall_WithoutFileList_RemovesNothingAndSaysSo()
        {
            Directory.CreateDirectory(InstallDir);
            // The program file exists, but no install wrote it, so uninstall has no file list to
            // go by, keeps everything and says so in Notes.
            File.WriteAllText(Path.Combine(InstallDir, "telrovel-gsm.exe"), "v1");

            var result = Uninstaller.Uninstall(InstallDir, false, new Reports(), CancellationToken.None);

            Assert.Equal(InstallDir, result.KeptDataDir);
            Assert.True(File.Exists(Path.Combine(InstallDir, "telrovel-gsm.exe")));
            Assert.Contains(result.Notes, n => n.Contains("No list of installed files"));
            // A folder that does not exist makes uninstall throw rather than return a result.
            Assert.Throws<DirectoryNotFoundException>(() =>
                Uninstaller.Uninstall(Path.Combine(Root, "gone"), false, new Reports(), CancellationToken.None));
        }

        [Fact]
        public void IsRunningFrom_ComparesWithTheRunningExecutablesFolder()
        {
            // Environment.ProcessPath is the running test host's executable, so its folder counts
            // as the folder the process runs from.
            Assert.True(Uninstaller.IsRunningFrom(Path.GetDirectoryName(Environment.ProcessPath)!));
            Assert.False(Uninstaller.IsRunningFrom(Root));
        }
    }
}
