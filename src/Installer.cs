namespace ZENMEREX.TelreVia.OfflinePackageInstaller
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;

    using CommandLine;

    using Xceed.FileSystem;
    using Xceed.Zip;

    /// <summary>
    /// The installer class for salience package files.
    /// </summary>
    public class Installer
    {
        /// <summary>
        /// The Xceed license key.
        /// </summary>
        private const string XCEED_LICENSE_KEY = "YOUR-XCEED-LICENSE-KEY";

        /// <summary>
        /// Twice the available diskspace is required (space for package and space to extract it).
        /// </summary>
        private const int DISK_SPACE_REQUIRED_FACTOR = 2;

        /// <summary>
        /// Log an object.
        /// </summary>
        private readonly Action<string> Log;

        /// <summary>
        /// Initializes a new instance of the <see cref="Installer"/> class.
        /// </summary>
        /// <param name="log">The log file.</param>
        /// <exception cref="System.ArgumentNullException">log</exception>
        public Installer(Action<string> log)
        {
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            this.Log = log;
        }

        /// <summary>
        /// Run package installer.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        public void Run(string[] args)
        {
            Options options = new Options();

            if (Parser.Default.ParseArguments(args, options))
            {
                this.InstallPackages(options);
            }
        }

        /// <summary>
        /// Installs package files.
        /// </summary>
        /// <param name="options">Options to install.</param>
        private void InstallPackages(Options options)
        {
            try
            {
                this.Log.Invoke($"Starting package installation.{Environment.NewLine}");

                string destination = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"ZENMEREX\TelreVia\Packages\Salience");

                // When no input option is given, packages are searched only in the current working
                // directory and only by the "SalienceData_*.zip" name pattern.
                var inputFiles = options.InputFiles ?? Directory.GetFiles(Directory.GetCurrentDirectory(), "SalienceData_*.zip");
                if (!inputFiles.Any())
                {
                    throw new InvalidOperationException("No packages were found to install");
                }

                this.InstallPackages(inputFiles, destination);

                this.Log.Invoke($"Installation complete{Environment.NewLine}");
            }
            catch (Exception err)
            {
                // Get the Xceed message on the inner-exception since it is more user friendly than the System.IO.IOException message
                if (err is FileSystemException)
                {
                    // A file system exception that wraps no other exception gives its own message.
                    this.Log.Invoke($"An error occurred while performing installation: {(err.InnerException ?? err).Message}.");
                }
                else
                {
                    this.Log.Invoke($"An error occurred while performing installation: {err.Message}.");
                }
            }
        }

        /// <summary>
        /// Install the specified file names.
        /// </summary>
        /// <param name="fileNames">The file name collection.</param>
        /// <param name="destinationPath">The destination path.</param>
        public void InstallPackages(IEnumerable<string> fileNames, string destinationPath)
        {
            if (!Directory.Exists(destinationPath))
            {
                this.Log.Invoke($"Creating installation path '{destinationPath}'{Environment.NewLine}");

                // The path does not exist so try to create it. Notify the user if this fails.
                try
                {
                    Directory.CreateDirectory(destinationPath);
                }
                catch
                {
                    // Any creation failure is replaced by this message, and the original exception
                    // is discarded.
                    throw new IOException($"Unable to create installation folder {destinationPath}");
                }
            }

            // Files are processed in order and the first failure stops the loop, so earlier
            // packages stay extracted while later ones are skipped.
            foreach (string fileName in fileNames)
            {
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException($"Could not find input file {fileName}");
                }

                if (!this.IsThereEnoughDiskSpaceForDownload((ulong)new FileInfo(fileName).Length))
                {
                    // Running out of space is reported as a missing-file exception, so callers
                    // cannot tell it apart from an absent input by type.
                    throw new FileNotFoundException($"There is not enough space available on {Path.GetPathRoot(destinationPath)} to install {Path.GetFileName(fileName)}");
                }

                this.Log.Invoke($"Installing to {destinationPath}{Environment.NewLine}");

                this.UnzipAllFiles(fileName, destinationPath);
            }
        }

        /// <summary>
        /// Unzips all files.
        /// </summary>
        /// <param name="zipToUnpack">The zip file to unpack.</param>
        /// <param name="destinationPath">The destination path.</param>
        private void UnzipAllFiles(string zipToUnpack, string destinationPath)
        {
            // The license key has to be set before the first archive object is created, so it is
            // assigned on every call ahead of the archive.
            Licenser.LicenseKey = XCEED_LICENSE_KEY;
            ZipArchive archive = new ZipArchive(new DiskFile(zipToUnpack));

            /* Needed to create a folder */
            AbstractFolder destFolder = new DiskFolder(destinationPath);

            /* The following events allow us to give continual feedback to a user doing a potentially
             time consuming copy operation.  */
            FileSystemEvents writingEvents = new FileSystemEvents();

            // Simple method to output one line character for evert progression event (which is not every file)
            writingEvents.ItemProgression += delegate
            {
                this.Log.Invoke(".");
            };

            this.Log.Invoke($"Extracting: {zipToUnpack}");

            /* Expand over the whole archive.  */
            foreach (FileSystemItem item in archive.GetItems(writingEvents, null, false))
            {
                // Passing true overwrites existing files, so reinstalling a package replaces its
                // earlier files in place.
                item.CopyTo(writingEvents, null, destFolder, true);
            }

            this.Log.Invoke(Environment.NewLine);
        }

        /// <summary>
        /// Determines whether there is enough disk space to download.
        /// </summary>
        /// <param name="totalBytesRequired">The total bytes required.</param>
        /// <returns>
        ///   <c>true</c> if there is enough space otherwise, <c>false</c>.
        /// </returns>
        private bool IsThereEnoughDiskSpaceForDownload(ulong totalBytesRequired)
        {
            ulong availableDiskSpace = this.GetAvailableDiskSpace();

            // The check compares twice the zip size with free space, so a 500 MB package needs at
            // least 1000 MB free. Each package is checked on its own against current free space,
            // not against the total of all packages.
            return totalBytesRequired * DISK_SPACE_REQUIRED_FACTOR <= availableDiskSpace;
        }

        /// <summary>
        /// Gets the the available disk space.
        /// </summary>
        /// <returns>The available disk space.</returns>
        private ulong GetAvailableDiskSpace()
        {
            try
            {
                // Free space is measured on the drive that holds the shared application data
                // folder, which is where the destination is built in the options path. A caller
                // passing another destination to the public overload is still checked against this
                // drive.
                string driveLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

                // Only the first two characters of the root, such as "C:", are used as the WMI
                // device id. A root without a drive letter yields an id that fails the lookup.
                ManagementObject disk = new ManagementObject(string.Format("win32_logicaldisk.deviceid=\"{0}\"", driveLetter.Substring(0, 2)));

                disk.Get();

                return (ulong)disk["FreeSpace"];
            }
            catch
            {
                // Any failure reports zero free space, so the caller then treats every package as
                // too large to install.
                return 0;
            }
        }
    }
}
