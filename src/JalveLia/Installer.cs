/*
 * Installs or removes an addon package in a game folder's _forever_\Interface\AddOns directory,
 * and offers a console verify mode and a Windows Forms entry point. Main opens the package carried
 * by the running executable. It then either validates the package for --verify or hands it to the
 * installer form with an optional --target folder. Install and Remove resolve the chosen folder to
 * a _forever_ root and hold an exclusive lock file under Interface for the whole operation.
 * Install extracts to a staging folder, zips any existing copies as a backup, moves them aside
 * into a rollback folder and then moves the staged folders in, reversing those moves if a step
 * throws. Remove zips the installed folder, then moves it out of AddOns and deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace JalveLia {
    public static class InstallerEngine {
        /// <summary>
        /// Accepts the _forever_ folder itself, its parent, its Interface folder or its
        /// Interface\AddOns folder, and returns the _forever_ path without a trailing separator, or
        /// null. For example, "C:\Game\_forever_\Interface\AddOns" goes up two levels to
        /// "C:\Game\_forever_", and "C:\Game" becomes "C:\Game\_forever_" if that child exists.
        /// </summary>
        public static string ResolveForever(string selected) {
            if (string.IsNullOrWhiteSpace(selected)) return null;
            string p;
            // Surrounding spaces and quotes from a pasted path are removed first; any path
            // GetFullPath rejects yields null instead of an exception.
            try { p = Path.GetFullPath(selected.Trim().Trim('"')).TrimEnd('\\', '/'); } catch { return null; }
            if (string.Equals(Path.GetFileName(p.TrimEnd('\\', '/')), "AddOns", StringComparison.OrdinalIgnoreCase)) p = Path.GetDirectoryName(Path.GetDirectoryName(p));
            else if (string.Equals(Path.GetFileName(p.TrimEnd('\\', '/')), "Interface", StringComparison.OrdinalIgnoreCase)) p = Path.GetDirectoryName(p);
            // Lets the user pick the game folder that contains _forever_ rather than _forever_
            // itself.
            if (Directory.Exists(Path.Combine(p, "_forever_"))) p = Path.Combine(p, "_forever_");
            // Final check: whatever was chosen must end in a folder named _forever_ that already
            // has Interface\AddOns, or null is returned.
            if (!string.Equals(Path.GetFileName(p.TrimEnd('\\', '/')), "_forever_", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(Path.Combine(p, "Interface", "AddOns"))) return null;
            return p.TrimEnd('\\', '/');
        }

        public static InstallResult Install(PackageArchive package, string foreverRoot) {
            // The lock stays held until the install returns or throws; passing null means no
            // callback runs between folder placements.
            using (OperationLock(foreverRoot)) return Install(package, foreverRoot, null);
        }

        public static InstallResult Remove(PackageArchive package, string foreverRoot) {
            using (OperationLock(foreverRoot)) return RemoveCore(package, foreverRoot);
        }

        /// <summary>
        /// Opening with FileShare.None makes a second setup on the same game folder fail with an
        /// IOException while this handle is open, and DeleteOnClose removes the lock file when the
        /// handle is disposed.
        /// </summary>
        static FileStream OperationLock(string foreverRoot) {
            string root = ResolveForever(foreverRoot);
            if (root == null) throw new InvalidDataException("Choose the World of Warcraft folder containing _forever_.");
            var path = Path.Combine(root, "Interface", ".talvebex-addon-setup.lock");
            PackageSafety.RejectLinks(path);
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException error) { throw new IOException("Another addon setup may be running for this game folder. Close it before continuing. " + error.Message, error); }
        }

        static InstallResult RemoveCore(PackageArchive package, string foreverRoot) {
            string root = ResolveForever(foreverRoot);
            if (root == null) throw new InvalidDataException("Choose the World of Warcraft folder containing _forever_.");
            PackageSafety.RejectLinks(root);
            var iface = Path.Combine(root, "Interface");
            var addons = Path.Combine(iface, "AddOns");
            PackageSafety.RejectLinks(addons);
            // Only the manifest's first folder is removed.
            var folder = package.Manifest.Folders[0];
            var installed = PackageSafety.Inside(addons, folder);
            PackageSafety.RejectLinks(installed);
            if (!Directory.Exists(installed)) throw new IOException(folder + " is not installed in this game folder.");
            var files = PackageSafety.FilesUnder(installed);
            var backupRoot = Path.Combine(iface, "Talvebex Addon Backups", package.Manifest.Id);
            PackageSafety.RejectLinks(backupRoot);
            Directory.CreateDirectory(backupRoot);
            // The timestamp plus a full GUID keeps backup and temporary names distinct, and
            // CreateNew below fails rather than overwrite an existing zip.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
            var backup = PackageSafety.Inside(backupRoot, stamp + "-removed.zip");
            using (var zip = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create)) {
                foreach (var path in files) {
                    // The entry name is the path relative to the installed folder with forward
                    // slashes, prefixed by the folder name: "...\AddOns\Foo\sub\a.lua" becomes
                    // "Foo/sub/a.lua".
                    var entry = archive.CreateEntry(folder + "/" + path.Substring(installed.Length + 1).Replace('\\', '/'), CompressionLevel.Optimal);
                    using (var input = File.OpenRead(path)) using (var output = entry.Open()) input.CopyTo(output);
                }
            }
            var removalTemp = PackageSafety.Inside(iface, ".talvebex-removed-" + package.Manifest.Id + "-" + stamp);
            // Moving the folder out of AddOns first takes it away in one step; DeleteWorkspace
            // ignores deletion errors, so leftovers can stay in the temporary folder.
            Directory.Move(installed, removalTemp);
            DeleteWorkspace(removalTemp, iface);
            return new InstallResult { BackupPath = backup, Destination = addons, InstalledFolders = new string[0] };
        }

        /// <summary>
        /// beforePlace, when given, is called with the zero-based index of each folder just before
        /// that folder is moved into AddOns.
        /// </summary>
        internal static InstallResult Install(PackageArchive package, string foreverRoot, Action<int> beforePlace) {
            var root = ResolveForever(foreverRoot);
            if (root == null) throw new InvalidDataException("Choose the World of Warcraft folder containing _forever_.");
            PackageSafety.RejectLinks(root);
            var iface = Path.Combine(root, "Interface");
            var addons = Path.Combine(iface, "AddOns");
            PackageSafety.RejectLinks(addons);
            // A fresh GUID per run keeps this run's stage and rollback folders from colliding with
            // those of another run.
            var token = package.Manifest.Id + "-" + Guid.NewGuid().ToString("N");
            var stage = PackageSafety.Inside(iface, ".talvebex-stage-" + token);
            var rollback = PackageSafety.Inside(iface, ".talvebex-rollback-" + token);
            string backup = null;
            var moved = new List<string>();
            var placed = new List<string>();
            bool keepForRecovery = false;
            try {
                // Every destination is checked before anything is extracted or moved, so a
                // blocking file, a link or whatever FilesUnder rejects stops the install while
                // AddOns is unchanged.
                foreach (var folder in package.Manifest.Folders) {
                    var destination = PackageSafety.Inside(addons, folder);
                    PackageSafety.RejectLinks(destination);
                    if (File.Exists(destination)) throw new IOException("An existing file blocks the addon folder: " + destination);
                    if (Directory.Exists(destination)) PackageSafety.FilesUnder(destination);
                }
                package.ExtractTo(stage);
                var existing = package.Manifest.Folders.Where(f => Directory.Exists(PackageSafety.Inside(addons, f))).ToArray();
                if (existing.Length > 0) {
                    var backupRoot = Path.Combine(iface, "Talvebex Addon Backups", package.Manifest.Id);
                    PackageSafety.RejectLinks(backupRoot); Directory.CreateDirectory(backupRoot);
                    // A backup is made only when at least one target folder already exists;
                    // otherwise backup stays null.
                    backup = Path.Combine(backupRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".zip");
                    using (var zip = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
                        foreach (var folder in existing) {
                            var installed = PackageSafety.Inside(addons, folder);
                            foreach (var path in PackageSafety.FilesUnder(installed)) {
                                var entry = archive.CreateEntry(folder + "/" + path.Substring(installed.Length + 1).Replace('\\', '/'), CompressionLevel.Optimal);
                                using (var input = File.OpenRead(path)) using (var output = entry.Open()) input.CopyTo(output);
                            }
                        }
                }
                Directory.CreateDirectory(rollback);
                // A folder is added to moved only after its move succeeds, so the catch block
                // restores exactly the folders that left AddOns.
                foreach (var folder in existing) { Directory.Move(PackageSafety.Inside(addons, folder), PackageSafety.Inside(rollback, folder)); moved.Add(folder); }
                int position = 0;
                foreach (var folder in package.Manifest.Folders) {
                    if (beforePlace != null) beforePlace(position++);
                    Directory.Move(PackageSafety.Inside(stage, folder), PackageSafety.Inside(addons, folder)); placed.Add(folder);
                }
                return new InstallResult { BackupPath = backup, Destination = addons, InstalledFolders = package.Manifest.Folders };
            } catch (Exception exception) {
                var recovery = new List<Exception>();
                foreach (var folder in placed.AsEnumerable().Reverse()) { try { Directory.Move(PackageSafety.Inside(addons, folder), PackageSafety.Inside(stage, folder)); } catch (Exception e) { recovery.Add(e); } }
                foreach (var folder in moved.AsEnumerable().Reverse()) { try { Directory.Move(PackageSafety.Inside(rollback, folder), PackageSafety.Inside(addons, folder)); } catch (Exception e) { recovery.Add(e); } }
                // If any recovery move failed, stage and rollback are kept, because rollback may
                // still hold the only copy of the old folders.
                if (recovery.Count > 0) { keepForRecovery = true; throw new IOException("Installation failed and Windows blocked full recovery. Your old folders remain in " + rollback + ". Backup: " + (backup ?? "none") + ". " + exception.Message, new AggregateException(recovery)); }
                // Any backup zip already written is kept even after a clean rollback.
                throw new IOException("Installation stopped; your previous addon folders were kept. " + exception.Message, exception);
            } finally { if (!keepForRecovery) { DeleteWorkspace(stage, iface); DeleteWorkspace(rollback, iface); } }
        }

        /// <summary>
        /// Deletes only a folder whose path equals parent joined with its own name, so the path
        /// must sit directly inside parent; deletion errors are ignored and may leave files behind.
        /// </summary>
        static void DeleteWorkspace(string path, string parent) {
            if (!Directory.Exists(path)) return;
            var expected = PackageSafety.Inside(parent, Path.GetFileName(path));
            if (!string.Equals(expected, path, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Refusing unsafe cleanup.");
            PackageSafety.RejectLinks(path);
            try { Directory.Delete(path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    static class InstallerProgram {
        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The package is read from the running executable's own file.
            string payloadPath = Assembly.GetExecutingAssembly().Location;
            try {
                using (PackageArchive package = PackageReader.Open(payloadPath)) {
                    // Only the first argument is checked for --verify; exit code 0 means the
                    // contents validated.
                    if (args.Length > 0 && args[0] == "--verify") {
                        package.ValidateContents();
                        Console.WriteLine(package.Manifest.Title + " " + package.Manifest.Version + ": " + package.Manifest.FileCount + " files verified.");
                        return 0;
                    }
                    // --target is accepted only as exactly two arguments; any other non-empty
                    // argument list throws and ends with exit code 1.
                    string target = (args.Length == 2 && args[0] == "--target") ? args[1] : null;
                    if (args.Length > 0 && target == null) throw new ArgumentException("Supported options: --verify, --target <WoW folder>.");
                    Application.Run(new InstallerForm(package, payloadPath, target));
                    return 0;
                }
            } catch (Exception exception) {
                // In verify mode the error goes to standard error instead of a dialog.
                if (args.Length > 0 && args[0] == "--verify") { Console.Error.WriteLine(exception.Message); return 1; }
                MessageBox.Show(exception.Message + "\n\nIf this setup was downloaded, download a fresh copy from addons.example.", "Addon setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
