// STAND-IN: a small working replacement for the commercial zip library that Installer.UnzipAllFiles
// calls, which no registry here serves. Only the members that the installer uses are written, and
// the zip work is handed to System.IO.Compression. Its licence check stays in force: no key can be
// checked here, so every key is refused.
namespace Xceed.FileSystem
{
    using System;
    using System.IO;

    /// <summary>
    /// A file or folder.
    /// </summary>
    public abstract class FileSystemItem
    {
        internal FileSystemItem(string fullName)
        {
            this.FullName = fullName;
        }

        internal string FullName { get; }

        /// <summary>
        /// Copies this item, with all it holds, into the destination folder.
        /// </summary>
        public void CopyTo(FileSystemEvents events, object userData, AbstractFolder destination, bool replaceExistingFiles)
        {
            try
            {
                this.CopyInto(((DiskFolder)destination).FullName, events, replaceExistingFiles);
            }
            catch (Exception err) when (err is IOException || err is UnauthorizedAccessException)
            {
                throw new FileSystemException($"Unable to copy {this.FullName}", err);
            }
        }

        internal virtual void CopyInto(string folder, FileSystemEvents events, bool replaceExistingFiles)
        {
            throw new NotSupportedException("This stand-in copies only the items of a zip archive.");
        }
    }

    public abstract class AbstractFile : FileSystemItem
    {
        internal AbstractFile(string fullName) : base(fullName)
        {
        }
    }

    public abstract class AbstractFolder : FileSystemItem
    {
        internal AbstractFolder(string fullName) : base(fullName)
        {
        }
    }

    public class DiskFile : AbstractFile
    {
        public DiskFile(string fullName) : base(fullName)
        {
        }
    }

    public class DiskFolder : AbstractFolder
    {
        public DiskFolder(string fullName) : base(fullName)
        {
        }
    }

    /// <summary>
    /// Reports the progress of a copy.
    /// </summary>
    public class FileSystemEvents
    {
        public event EventHandler ItemProgression;

        internal void RaiseItemProgression(object sender)
        {
            this.ItemProgression?.Invoke(sender, EventArgs.Empty);
        }
    }

    /// <summary>
    /// An I/O failure, with the original exception as its inner exception.
    /// </summary>
    public class FileSystemException : Exception
    {
        public FileSystemException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Xceed.Zip
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    using Xceed.FileSystem;

    /// <summary>
    /// Holds the licence key that the library checks.
    /// </summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    /// <summary>
    /// A zip file seen as a folder.
    /// </summary>
    public class ZipArchive : AbstractFolder
    {
        public ZipArchive(AbstractFile zipFile) : base(zipFile.FullName)
        {
            if (!IsValid(Licenser.LicenseKey))
            {
                throw new LicenseException(typeof(ZipArchive), this, "The license key is not valid");
            }
        }

        /// <summary>
        /// Returns the items at the top of the archive, or all of them when recursive.
        /// </summary>
        public FileSystemItem[] GetItems(FileSystemEvents events, object userData, bool recursive)
        {
            using (var zip = ZipFile.OpenRead(this.FullName))
            {
                return zip.Entries
                    .SelectMany(entry => Paths(entry.FullName))
                    .Distinct()
                    .Where(path => recursive || path.TrimEnd('/').IndexOf('/') < 0)
                    .Select(path => (FileSystemItem)new ZippedItem(this.FullName, path))
                    .ToArray();
            }
        }

        /// <summary>
        /// A stand-in can't tell a real key from another, so it accepts none.
        /// </summary>
        private static bool IsValid(string licenseKey)
        {
            return false;
        }

        /// <summary>
        /// The folders that an entry lies in, ending in '/', and the entry itself.
        /// </summary>
        private static IEnumerable<string> Paths(string entryName)
        {
            for (int end = entryName.IndexOf('/'); end >= 0; end = entryName.IndexOf('/', end + 1))
            {
                yield return entryName.Substring(0, end + 1);
            }

            if (!entryName.EndsWith("/"))
            {
                yield return entryName;
            }
        }

        /// <summary>
        /// A file in the archive, or a folder when its path ends in '/'.
        /// </summary>
        private class ZippedItem : FileSystemItem
        {
            private readonly string archiveName;

            public ZippedItem(string archiveName, string path) : base(path)
            {
                this.archiveName = archiveName;
            }

            internal override void CopyInto(string folder, FileSystemEvents events, bool replaceExistingFiles)
            {
                int nameStart = this.FullName.TrimEnd('/').LastIndexOf('/') + 1;

                using (var zip = ZipFile.OpenRead(this.archiveName))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (entry.FullName != this.FullName && !(this.FullName.EndsWith("/") && entry.FullName.StartsWith(this.FullName)))
                        {
                            continue;
                        }

                        string target = Path.Combine(folder, entry.FullName.Substring(nameStart));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (!entry.FullName.EndsWith("/"))
                        {
                            entry.ExtractToFile(target, replaceExistingFiles);
                            events?.RaiseItemProgression(this);
                        }
                    }
                }
            }
        }
    }
}
