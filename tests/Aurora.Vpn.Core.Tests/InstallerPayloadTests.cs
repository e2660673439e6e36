using System.IO.Compression;
using System.Text;
using Aurora.Vpn;

namespace Aurora.Vpn.Core.Tests;

public class InstallerPayloadTests
{
    /// <summary>
    /// leaveOpen keeps the stream usable after disposing the archive writes its central directory.
    /// </summary>
    static byte[] Zip(params string[] names)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var name in names)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write("content of " + name);
            }
        }
        return ms.ToArray();
    }

    static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "aurora-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    static byte[] Pack(byte[] payload)
    {
        // The test assembly serves as the stub bytes ahead of the payload.
        using var stub = File.OpenRead(typeof(InstallerPayload).Assembly.Location);
        using var output = new MemoryStream();
        InstallerPayload.Append(stub, new MemoryStream(payload), output);
        return output.ToArray();
    }

    [Fact]
    public void AppendThenExtractRoundTrips()
    {
        var payload = Zip("app/Aurora.exe");
        using var extracted = new MemoryStream();
        InstallerPayload.Extract(new MemoryStream(Pack(payload)), extracted);
        Assert.Equal(payload, extracted.ToArray());
    }

    [Fact]
    public void ExtractRefusesAChangedPayloadOrAMissingTrailer()
    {
        var setup = Pack(Zip("app/Aurora.exe"));
        // Flipping one bit 10 bytes before the trailer changes the payload but keeps the trailer
        // readable, so the hash check is what fails.
        setup[setup.Length - InstallerPayload.TrailerSize - 10] ^= 1;
        Assert.Equal("payload_hash_mismatch", Assert.Throws<InvalidDataException>(() => InstallerPayload.Extract(new MemoryStream(setup), new MemoryStream())).Message);
        var stub = File.ReadAllBytes(typeof(InstallerPayload).Assembly.Location);
        // The bare assembly carries no trailer at all.
        Assert.Equal("payload_trailer_missing", Assert.Throws<InvalidDataException>(() => InstallerPayload.Extract(new MemoryStream(stub), new MemoryStream())).Message);
    }

    [Fact]
    public void ExtractArchivePlacesEntriesUnderTheRoot()
    {
        var folder = TempFolder();
        var zip = Path.Combine(folder, "payload.zip");
        File.WriteAllBytes(zip, Zip("app/Aurora.exe", "readme.txt"));
        InstallerPayload.ExtractArchive(zip, Path.Combine(folder, "root"));
        Assert.Equal("content of app/Aurora.exe", File.ReadAllText(Path.Combine(folder, "root", "app", "Aurora.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "root", "readme.txt")));
    }

    [Fact]
    public void UnsafeOrDuplicateEntriesAreRefused()
    {
        var folder = TempFolder();
        // Both an escaping segment and a reserved device name in any segment are refused.
        Assert.Equal("invalid_entry_path", Assert.Throws<InvalidDataException>(() => InstallerPayload.SafeDestination(folder, "../x")).Message);
        Assert.Equal("reserved_entry_path", Assert.Throws<InvalidDataException>(() => InstallerPayload.SafeDestination(folder, "docs/CON.txt")).Message);
        var zip = Path.Combine(folder, "payload.zip");
        // Names differing only in case would collide on Windows, so they count as duplicates.
        File.WriteAllBytes(zip, Zip("a.txt", "A.TXT"));
        Assert.Equal("duplicate_or_link_entry", Assert.Throws<InvalidDataException>(() => InstallerPayload.ExtractArchive(zip, Path.Combine(folder, "root"))).Message);
    }

    [Fact]
    public void VerifyLegacyChecksEveryPinnedFile()
    {
        var folder = TempFolder();
        // The pinned files are copied to a temporary folder so changing and deleting them leaves
        // the originals intact.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "legacy"))) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        BinaryIntegrity.VerifyLegacy(folder);
        // One appended byte sequence is enough to fail the hash. Deleting the file then gives the
        // separate missing-component code.
        File.AppendAllText(Path.Combine(folder, "wintun.dll"), "changed");
        Assert.Equal("component_hash_mismatch", Assert.Throws<VpnException>(() => BinaryIntegrity.VerifyLegacy(folder)).Code);
        File.Delete(Path.Combine(folder, "wintun.dll"));
        Assert.Equal("component_missing", Assert.Throws<VpnException>(() => BinaryIntegrity.VerifyLegacy(folder)).Code);
    }
}
