using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace JalveLia.Tests {
    public class InstallerEngineTests {
        /// <summary>
        /// Addon folders live under `_forever_/Interface/AddOns` inside the game copy.
        /// </summary>
        static string AddOns(string game) { return Path.Combine(game, "_forever_", "Interface", "AddOns"); }

        [Fact]
        public void InstallPlacesEveryFolderAndASecondInstallBacksUpAndReplacesThem() {
            var game = Fixtures.Game();
            using (var package = PackageReader.Open(Fixtures.Setup())) {
                var first = InstallerEngine.Install(package, game);
                // A first install onto a clean copy has nothing to replace, so no backup archive
                // is produced.
                Assert.Null(first.BackupPath);
                Assert.True(File.Exists(Path.Combine(AddOns(game), "SampleAddon", "SampleAddon.lua")));
                Assert.True(File.Exists(Path.Combine(AddOns(game), "SampleAddon_Options", "SampleAddon_Options.toc")));

                var lua = Path.Combine(AddOns(game), "SampleAddon", "SampleAddon.lua");
                // Marking the file with "old" lets the test tell the backup copy apart from the
                // newly placed one.
                File.WriteAllText(lua, "old");
                var second = InstallerEngine.Install(package, game);
                Assert.NotEqual("old", File.ReadAllText(lua));
                // Backup entries are named from the addon folder down, with forward slashes.
                using (var backup = ZipFile.OpenRead(second.BackupPath))
                using (var reader = new StreamReader(backup.GetEntry("SampleAddon/SampleAddon.lua").Open()))
                    Assert.Equal("old", reader.ReadToEnd());
            }
        }

        [Fact]
        public void RemoveBacksUpAndRemovesOnlyTheFirstFolder() {
            var game = Fixtures.Game();
            using (var package = PackageReader.Open(Fixtures.Setup())) {
                InstallerEngine.Install(package, game);
                var result = InstallerEngine.Remove(package, game);
                Assert.False(Directory.Exists(Path.Combine(AddOns(game), "SampleAddon")));
                // Only the first manifest folder is deleted. `SampleAddon_Options` stays, and
                // every backup entry sits under `SampleAddon/`.
                Assert.True(Directory.Exists(Path.Combine(AddOns(game), "SampleAddon_Options")));
                using (var backup = ZipFile.OpenRead(result.BackupPath))
                    Assert.All(backup.Entries, e => Assert.StartsWith("SampleAddon/", e.FullName));
            }
        }

        [Fact]
        public void AFailedPlacementRollsBackToTheOldFolders() {
            var game = Fixtures.Game();
            using (var package = PackageReader.Open(Fixtures.Setup())) {
                InstallerEngine.Install(package, game);
                var lua = Path.Combine(AddOns(game), "SampleAddon", "SampleAddon.lua");
                File.WriteAllText(lua, "old");
                // The callback throws when it receives position 1, so the install fails after it
                // has begun placing folders. The checks that follow show the old content restored,
                // the second folder still present and no `.talvebex-*` staging folders left in
                // Interface.
                Assert.Throws<IOException>(() => InstallerEngine.Install(package, game, position => { if (position == 1) throw new IOException("blocked"); }));
                Assert.Equal("old", File.ReadAllText(lua));
                Assert.True(Directory.Exists(Path.Combine(AddOns(game), "SampleAddon_Options")));
                Assert.Empty(Directory.GetDirectories(Path.Combine(game, "_forever_", "Interface"), ".talvebex-*"));
            }
        }

        [Fact]
        public void ResolveForeverAcceptsThreeDepthsAndRefusesAnotherFolder() {
            var game = Fixtures.Game();
            var forever = Path.Combine(game, "_forever_");
            // The game root, `_forever_`, Interface and AddOns with a trailing slash all resolve
            // to the same `_forever_` path. The parent of the game folder resolves to null.
            foreach (var selected in new[] { game, forever, Path.Combine(forever, "Interface"), AddOns(game) + "/" })
                Assert.Equal(forever, InstallerEngine.ResolveForever(selected));
            Assert.Null(InstallerEngine.ResolveForever(Path.GetDirectoryName(game)));
        }

        [Fact]
        public void ASecondOperationOnTheSameFolderIsRefused() {
            var game = Fixtures.Game();
            var lockPath = Path.Combine(game, "_forever_", "Interface", ".talvebex-addon-setup.lock");
            using (var package = PackageReader.Open(Fixtures.Setup()))
            using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                Assert.Contains("Another addon setup", Assert.Throws<IOException>(() => InstallerEngine.Install(package, game)).Message);
                Assert.False(Directory.Exists(Path.Combine(AddOns(game), "SampleAddon")));
            }
        }
    }
}
