using System.IO.Compression;
using System.Text.Json;
using Aurora.Vpn;

namespace Aurora.Vpn.Core.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void RecordAppendsRotatesAndExports()
    {
        // Earlier logs in the shared root are deleted first so the line counts start from nothing.
        SecureFiles.EnsureDirectory(SecureFiles.Root);
        foreach (var old in Directory.GetFiles(SecureFiles.Root, "diagnostics.jsonl*")) File.Delete(old);
        var file = Path.Combine(SecureFiles.Root, "diagnostics.jsonl");
        Diagnostics.Record("connect", "first", 5);
        Diagnostics.Record("connect", "second");
        Assert.Equal(["first", "second"], File.ReadAllLines(file).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("code").GetString()));

        // A full log becomes .1, .1 becomes .2, .2 becomes .3 and the old .3 is dropped.
        File.WriteAllText(file, new string('a', 2 * 1024 * 1024));
        File.WriteAllText(file + ".1", "one");
        // The 2,101,249-byte file rotates to .3, which the export then omits.
        File.WriteAllText(file + ".2", new string('b', 2 * 1024 * 1024 + 4097));
        File.WriteAllText(file + ".3", "three");
        Diagnostics.Record("connect", "after");
        Assert.Single(File.ReadAllLines(file));
        Assert.Equal(2 * 1024 * 1024, new FileInfo(file + ".1").Length);
        Assert.Equal("one", File.ReadAllText(file + ".2"));

        // The oversized .3 is left out of the export.
        using var zip = new ZipArchive(new MemoryStream(Diagnostics.Export()));
        Assert.Equal(["diagnostics.jsonl", "diagnostics.jsonl.1", "diagnostics.jsonl.2", "environment.json"], zip.Entries.Select(e => e.FullName).Order());
        using var environment = JsonDocument.Parse(zip.GetEntry("environment.json")!.Open());
        Assert.True(environment.RootElement.TryGetProperty("os", out _));
    }

    [Fact]
    public void SecondNetworkLeaseFailsUntilTheFirstIsDisposed()
    {
        using (new NetworkLease())
        {
            Assert.Equal("network_owned_by_another_process", Assert.Throws<VpnException>(() => new NetworkLease()).Code);
        }
        // Succeeding here proves disposing the first lease released it.
        using var again = new NetworkLease();
    }
}
