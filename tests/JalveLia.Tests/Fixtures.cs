using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace JalveLia.Tests {
    /// <summary>Setup.exe files built from the sample addon, and copies of the stand-in game folder.</summary>
    static class Fixtures {
        /// <summary>
        /// The `wow` and `sample-addon` fixture folders are read from beside the test assembly.
        /// </summary>
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

        public static string TempFolder() {
            var path = Path.Combine(Path.GetTempPath(), "jalvelia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A copy of the stand-in "World of Warcraft" folder.</summary>
        public static string Game() {
            var source = Path.Combine(Here, "wow", "World of Warcraft");
            var game = Path.Combine(TempFolder(), "World of Warcraft");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
                // The substring keeps the leading separator, so plain concatenation is used here.
                // A `Path.Combine` with that rooted-looking tail would drop the game folder on
                // Unix.
                var target = game + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return game;
        }

        /// <summary>
        /// JalveLia.exe with the sample package appended, as the README builds it; a changed entry is
        /// altered after its hash is recorded, an extra entry is packed without one.
        /// </summary>
        public static string Setup(string changedEntry = null, string extraEntry = null) {
            var sample = Path.Combine(Here, "sample-addon");
            // Names are relative with forward slashes, to match zip entry names. The sample's own
            // `manifest.txt` is left out, because an extended copy of it is written separately.
            var files = Directory.GetFiles(sample, "*", SearchOption.AllDirectories).Select(f => f.Substring(sample.Length + 1).Replace('\\', '/')).Where(f => f != "manifest.txt").ToArray();
            var manifest = new StringBuilder(File.ReadAllText(Path.Combine(sample, "manifest.txt"))).Append('\n');
            using (var sha = SHA256.Create())
                foreach (var file in files) manifest.Append(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(sample, file)))).Replace("-", "")).Append("  ").Append(file).Append('\n');
            var setup = Path.Combine(TempFolder(), "Setup.exe");
            // `FileMode.Append` positions the stream at the end of the copied executable, so the
            // archive is written after the existing bytes.
            File.Copy(typeof(InstallerEngine).Assembly.Location, setup);
            using (var stream = new FileStream(setup, FileMode.Append))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
                foreach (var file in files) Write(zip, file, File.ReadAllText(Path.Combine(sample, file)) + (file == changedEntry ? "-- changed" : ""));
                Write(zip, "manifest.txt", manifest.ToString());
                // The extra entry gets content but no hash line in the manifest.
                if (extraEntry != null) Write(zip, extraEntry, "print()");
            }
            return setup;
        }

        static void Write(ZipArchive zip, string name, string text) {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        }
    }
}
