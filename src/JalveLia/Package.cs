using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace JalveLia {
    public static class PackageReader {
        /// <summary>
        /// The package is a zip appended to the setup exe with its offsets adjusted to the whole file
        /// (zip -A), so the archive opens on the exe itself.
        /// </summary>
        public static PackageArchive Open(string path) {
            var stream = File.OpenRead(path);
            ZipArchive zip;
            try { zip = new ZipArchive(stream, ZipArchiveMode.Read); }
            catch (InvalidDataException) { stream.Dispose(); throw new InvalidDataException("This setup holds no addon package, or its package is damaged."); }
            return new PackageArchive(zip);
        }
    }

    public sealed class PackageArchive : IDisposable {
        const string ManifestEntry = "manifest.txt";
        readonly ZipArchive zip;

        internal PackageArchive(ZipArchive zip) {
            this.zip = zip;
            try {
                var entry = zip.GetEntry(ManifestEntry);
                if (entry == null) throw new InvalidDataException("The addon package has no " + ManifestEntry + ".");
                using (var reader = new StreamReader(entry.Open())) Manifest = PackageManifest.Parse(reader);
            } catch { zip.Dispose(); throw; }
        }

        public PackageManifest Manifest { get; }

        public void ValidateContents() {
            CheckedEntries();
        }

        public void ExtractTo(string stage) {
            var entries = CheckedEntries();
            Directory.CreateDirectory(stage);
            foreach (var folder in Manifest.Folders) Directory.CreateDirectory(PackageSafety.Inside(stage, folder));
            foreach (var entry in entries) {
                var destination = PackageSafety.Inside(stage, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (var input = entry.Open()) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(output);
            }
        }

        /// <summary>
        /// Every file entry must have safe names, lie in a declared folder and match the SHA-256 the
        /// manifest records for it; every recorded file must be there.
        /// </summary>
        List<ZipArchiveEntry> CheckedEntries() {
            var files = new List<ZipArchiveEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in zip.Entries) {
                if (entry.FullName == ManifestEntry) continue;
                var parts = entry.FullName.TrimEnd('/').Split('/');
                if (!parts.All(PackageSafety.IsSafeName)) throw new InvalidDataException("Unsafe name in the addon package: " + entry.FullName);
                if (!Manifest.Folders.Contains(parts[0], StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("The addon package holds an entry outside its folders: " + entry.FullName);
                if (entry.FullName.EndsWith("/")) continue;
                string expected;
                if (!seen.Add(entry.FullName) || !Manifest.Files.TryGetValue(entry.FullName, out expected)) throw new InvalidDataException("The addon package holds a file its manifest does not record: " + entry.FullName);
                using (var input = entry.Open()) using (var sha = SHA256.Create())
                    if (!BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").Equals(expected, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("A file of the addon package was changed after packing: " + entry.FullName);
                files.Add(entry);
            }
            if (files.Count != Manifest.FileCount) throw new InvalidDataException("The addon package lacks files its manifest records.");
            return files;
        }

        public void Dispose() {
            zip.Dispose();
        }
    }

    /// <summary>
    /// The manifest entry: "Key: value" lines (Id, Title, Version, Folders, Conflicts; lists are
    /// comma-separated; other keys are ignored), a blank line, then the sha256sum lines of every
    /// file.
    /// </summary>
    public sealed class PackageManifest {
        public string Id { get; private set; }
        public string Title { get; private set; }
        public string Version { get; private set; }
        public int FileCount { get { return Files.Count; } }
        public string[] Folders { get; private set; }
        public string[] Conflicts { get; private set; }
        internal Dictionary<string, string> Files { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static PackageManifest Parse(TextReader reader) {
            var manifest = new PackageManifest();
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine())) {
                int colon = line.IndexOf(':');
                if (colon < 0) throw new InvalidDataException("The addon package manifest is damaged: " + line);
                string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                string[] list = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                if (key == "Id") manifest.Id = value;
                else if (key == "Title") manifest.Title = value;
                else if (key == "Version") manifest.Version = value;
                else if (key == "Folders") manifest.Folders = list;
                else if (key == "Conflicts") manifest.Conflicts = list;
            }
            while ((line = reader.ReadLine()) != null) {
                if (line.Length == 0) continue;
                // sha256sum writes 64 hex digits, a space, a space or '*', then the path.
                if (line.Length < 67 || !line.Take(64).All(Uri.IsHexDigit) || line[64] != ' ' || manifest.Files.ContainsKey(line.Substring(66)))
                    throw new InvalidDataException("The addon package manifest is damaged: " + line);
                manifest.Files.Add(line.Substring(66), line.Substring(0, 64));
            }
            if (string.IsNullOrEmpty(manifest.Title) || string.IsNullOrEmpty(manifest.Version) || !PackageSafety.IsSafeName(manifest.Id)
                || manifest.Folders == null || manifest.Folders.Length == 0 || !manifest.Folders.All(PackageSafety.IsSafeName))
                throw new InvalidDataException("The addon package manifest lacks its Id, Title, Version or Folders, or names one unsafely.");
            return manifest;
        }
    }

    public static class PackageSafety {
        /// <summary>A path that does not exist passes; one that is a link or reparse point is refused.</summary>
        public static void RejectLinks(string path) {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); } catch (FileNotFoundException) { return; } catch (DirectoryNotFoundException) { return; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Setup does not follow links: " + path);
        }

        /// <summary>The full path of name under root; a name that would leave root is refused.</summary>
        public static string Inside(string root, string name) {
            var parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(parent, name)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new IOException("Refusing a path outside " + root + ": " + name);
            return full;
        }

        /// <summary>Every file below dir, read at once; a link anywhere below is refused.</summary>
        public static string[] FilesUnder(string dir) {
            RejectLinks(dir);
            var files = new List<string>();
            foreach (var file in Directory.GetFiles(dir)) { RejectLinks(file); files.Add(Path.GetFullPath(file)); }
            foreach (var sub in Directory.GetDirectories(dir)) files.AddRange(FilesUnder(sub));
            return files.ToArray();
        }

        /// <summary>The value of the "## Version:" line of the folder's .toc file.</summary>
        public static string ReadVersion(string addonFolder, string folderName) {
            foreach (var line in File.ReadLines(Inside(addonFolder, folderName + ".toc")))
                if (line.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase)) return line.Substring(11).Trim();
            throw new InvalidDataException(folderName + ".toc has no version.");
        }

        /// <summary>
        /// One path segment that is safe on Windows: not empty, "." or "..", without reserved
        /// characters or a trailing dot or space, and no device name such as CON or COM1.
        /// </summary>
        internal static bool IsSafeName(string name) {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.EndsWith(".") || name.EndsWith(" ")
                || name.Any(c => c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0)) return false;
            var stem = name.Split('.')[0].ToUpperInvariant();
            return !(stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
                || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])));
        }
    }

    public sealed class InstallResult {
        public string BackupPath { get; set; }
        public string Destination { get; set; }
        public string[] InstalledFolders { get; set; }
    }
}
