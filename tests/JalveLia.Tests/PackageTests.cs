/*
 * Checks package reading and validation. A Setup.exe built from the sample verifies, with its
 * manifest's file count, folders and conflicts read back. Tampered or foreign entries are refused
 * with a specific message, and an executable with nothing appended is refused outright. Covers the
 * path helpers that keep names inside a folder and reject symbolic links.
 */
using System.IO;
using Xunit;

namespace JalveLia.Tests {
    public class PackageTests {
        [Fact]
        public void SetupBuiltFromTheSampleVerifies() {
            using (var package = PackageReader.Open(Fixtures.Setup())) {
                package.ValidateContents();
                Assert.Equal(4, package.Manifest.FileCount);
                Assert.Equal(new[] { "SampleAddon", "SampleAddon_Options" }, package.Manifest.Folders);
                Assert.Equal(new[] { "SampleAddonClassic" }, package.Manifest.Conflicts);
            }
        }

        [Theory]
        [InlineData("SampleAddon/SampleAddon.lua", null, "changed after packing")]
        [InlineData(null, "OtherAddon/OtherAddon.lua", "outside its folders")]
        [InlineData(null, "SampleAddon/../Escape.lua", "Unsafe name")]
        [InlineData(null, "SampleAddon/Unrecorded.lua", "does not record")]
        public void ValidateContentsRefusesAlteredOrForeignEntries(string changedEntry, string extraEntry, string message) {
            using (var package = PackageReader.Open(Fixtures.Setup(changedEntry, extraEntry)))
                Assert.Contains(message, Assert.Throws<InvalidDataException>(() => package.ValidateContents()).Message);
        }

        [Fact]
        public void AnExeWithoutAPackageIsRefused() {
            // The bare assembly has no appended archive, so opening it fails at once.
            Assert.Throws<InvalidDataException>(() => PackageReader.Open(typeof(InstallerEngine).Assembly.Location));
        }

        [Fact]
        public void InsideRefusesAnEscapeAndRejectLinksASymlink() {
            var folder = Fixtures.TempFolder();
            Assert.Equal(Path.Combine(folder, "a", "b"), PackageSafety.Inside(folder, "a/b"));
            // The relative name is joined under the folder, and a `..` that climbs out of it
            // throws.
            Assert.Throws<IOException>(() => PackageSafety.Inside(Path.Combine(folder, "a"), "../b"));
            // A path that does not exist is accepted without an exception.
            PackageSafety.RejectLinks(Path.Combine(folder, "missing"));
            var link = Path.Combine(folder, "link");
            // The link is created with the external `ln` command, so this test needs that command
            // on the path. The link points back at the temp folder itself.
            System.Diagnostics.Process.Start("ln", "-s \"" + folder + "\" \"" + link + "\"").WaitForExit();
            Assert.Throws<IOException>(() => PackageSafety.RejectLinks(link));
        }
    }
}
