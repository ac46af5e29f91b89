using System.IO.Compression;
using BRAVANIA.Setup.Engine;
using Xunit;

// Installer.PayloadPath is shared state: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRAVANIA.Setup.Tests
{
    /// <summary>A temp folder per test, with a payload.zip the test writes and points the installer at.</summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("bravania-setup-").FullName;

        protected string InstallDir => Path.Combine(Root, "56K-GSM");

        private protected void MakePayload(params (string Name, string Text)[] files)
        {
            var zip = Path.Combine(Root, "payload.zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var (name, text) in files)
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        writer.Write(text);
            Installer.PayloadPath = zip;
        }

        private protected InstallResult Install(Reports? reports = null) =>
            Installer.Install(new InstallOptions(InstallDir, true, false, true), reports ?? new Reports(), CancellationToken.None);

        public void Dispose()
        {
            Installer.PayloadPath = Path.Combine(AppContext.BaseDirectory, "payload.zip");
            Directory.Delete(Root, true);
        }

        /// <summary>Collects progress reports as they are made (Progress&lt;T&gt; would post them later).</summary>
        private protected sealed class Reports : IProgress<InstallProgress>
        {
            public readonly List<InstallProgress> All = new();
            public void Report(InstallProgress value) => All.Add(value);
        }
    }
}
