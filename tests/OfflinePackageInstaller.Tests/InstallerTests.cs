// These tests capture the console and change the current folder, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZENMEREX.TelreVia.OfflinePackageInstaller.Tests
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Text;

    using Xunit;

    /// <summary>
    /// Dispose sets the current folder back before it deletes the temp folder, so tests that move
    /// into that folder leave later tests where the run began.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        private const string ResourcePrefix = "ZENMEREX.TelreVia.OfflinePackageInstaller.Resources.";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty temp folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        private readonly string startFolder = Directory.GetCurrentDirectory();

        public void Dispose()
        {
            Directory.SetCurrentDirectory(this.startFolder);
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void NamedPackagesAreInstalledInOrderUntilTheFirstFailure()
        {
            // The missing file is never created. Naming it before present.zip shows that the run
            // stops at the first failure: nothing is installed, so "Installing to" never appears.
            string missing = Path.Combine(this.folder, "missing.zip");
            string present = this.Zip("present.zip");

            string log = Start("-i", missing, present);
            Assert.Contains($"Could not find input file {missing}", log);
            Assert.DoesNotContain("Installing to", log);

            // On Linux the free-space lookup finds no drive letter and so reports 0 bytes free.
            Assert.Contains("There is not enough space available on / to install present.zip", Start("-i", present));
        }

        [Fact]
        public void WithoutInputThePackagesInTheCurrentFolderAreInstalled()
        {
            // With no arguments the program looks in the current folder. In the still empty folder
            // it can only report that nothing was found.
            Directory.SetCurrentDirectory(this.folder);
            Assert.Contains("No packages were found to install", Start());

            this.Zip("SalienceData_en-US.zip");
            // Only the first archive's name fits what the program picks up, so Other.zip must not
            // appear in the output at all.
            this.Zip("Other.zip");
            string log = Start();
            Assert.Contains("to install SalienceData_en-US.zip", log);
            Assert.DoesNotContain("Other.zip", log);
        }

        [Fact]
        public void HelpAndUnparsableArgumentsPrintTheUsageAndInstallNothing()
        {
            // Options is fetched by name through reflection. When parsing fails, Parser writes
            // exactly what its GetUsage method returns, so the output must equal that text with
            // nothing else printed.
            Type options = typeof(Installer).Assembly.GetType("ZENMEREX.TelreVia.OfflinePackageInstaller.Options");
            object usage = options.GetMethod("GetUsage").Invoke(Activator.CreateInstance(options), null);

            Assert.Equal(usage, Start("--help"));
            // Covers an unknown option. The next case, -i with no value after it, leaves an empty
            // list, which Parser also rejects.
            Assert.Equal(usage, Start("--unknown", "a.zip"));
            Assert.Equal(usage, Start("-i"));
        }

        [Fact]
        public void InstallPackagesCreatesTheDestinationAndThrowsOnWhatItCannotInstall()
        {
            StringBuilder log = new StringBuilder();
            Installer installer = new Installer(text => log.Append(text));
            string destination = Path.Combine(this.folder, "packages");

            // The destination is created before the missing package is reached, so the folder
            // exists even though the call throws.
            Assert.Throws<FileNotFoundException>(() => installer.InstallPackages(new[] { Path.Combine(this.folder, "missing.zip") }, destination));
            Assert.True(Directory.Exists(destination));
            Assert.Contains($"Creating installation path '{destination}'", log.ToString());

            // Using a zip file as the parent makes the folder impossible to create, which must
            // surface as an IOException with this exact message.
            string underFile = Path.Combine(this.Zip("file.zip"), "packages");
            IOException err = Assert.Throws<IOException>(() => installer.InstallPackages(new string[0], underFile));
            Assert.Equal($"Unable to create installation folder {underFile}", err.Message);
        }

        [Fact]
        public void TheProgramCarriesItsLibrariesInsteadOfBesideIt()
        {
            // Assert.Equal on arrays also checks order, so exactly these two resources must exist,
            // in this order.
            Assert.Equal(
                new[] { ResourcePrefix + "CommandLine.dll", ResourcePrefix + "Xceed.Zip.dll" },
                typeof(Installer).Assembly.GetManifestResourceNames());
            Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "CommandLine.dll")));
            Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "Xceed.Zip.dll")));
        }

        /// <summary>
        /// Runs the program's entry point and returns what it writes to standard output.
        /// </summary>
        private static string Start(params string[] args)
        {
            // The console writer is restored in finally, so output stays uncaptured afterwards
            // even if the entry point throws.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The args array is wrapped as the single invoke argument so it binds to Main's
                // string[] parameter instead of being spread out.
                typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        private string Zip(string name)
        {
            string path = Path.Combine(this.folder, name);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // A single empty entry is enough to make a valid archive.
                zip.CreateEntry("readme.txt");
            }

            return path;
        }
    }
}
