/*
 * Exercises the installer stub end to end. It builds real zip payloads in a fresh temp folder,
 * installs one and then updates it over the same path. It also pins down version comparison and
 * the naming of the uninstall registry key. `Deployment.InstallPath` is static state that the test
 * redirects before any install runs.
 */
using System.IO.Compression;
using InstallerStub;

namespace InstallerStub.Tests;

public class DeploymentTests
{
    /// <summary>
    /// Each entry's writer is disposed before the next entry is created, because a `ZipArchive` in
    /// `Create` mode allows only one open entry stream at a time. The archive itself is disposed
    /// when the method returns, so the file is complete before the caller reads it.
    /// </summary>
    static string Zip(string folder, string name, params (string Entry, string Text)[] entries)
    {
        var path = Path.Combine(folder, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }
        return path;
    }

    [Fact]
    public async Task InstallExtractsThePayloadAndAnUpdateReplacesTheOldFiles()
    {
        var folder = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Pointing the static install path into the per-test folder keeps the install away from
        // any real location.
        Deployment.InstallPath = Path.Combine(folder, "AuroraVPN");

        // No VPN service listens here, so installing goes on after the pipe times out.
        await Deployment.InstallAsync(Zip(folder, "v1.zip", ("AuroraVPN.exe", "v1"), ("old.dll", "old")), null);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(Deployment.InstallPath, "AuroraVPN.exe")));

        // Passing the existing install path makes this run an update. The missing `old.dll`
        // afterwards shows the old files are removed, not overlaid by the new ones.
        await Deployment.InstallAsync(Zip(folder, "v2.zip", ("AuroraVPN.exe", "v2")), Deployment.InstallPath);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(Deployment.InstallPath, "AuroraVPN.exe")));
        Assert.False(File.Exists(Path.Combine(Deployment.InstallPath, "old.dll")));
    }

    [Theory]
    [InlineData("", "0.0.0", 0)]
    [InlineData("1.2.9", "1.10", -1)]
    [InlineData("2.x", "2.0.0", 0)]
    [InlineData("1.0.1", "1.0", 1)]
    public void CompareVersionsReadsThreeNumericParts(string a, string b, int expected)
    {
        // The rows show numeric, not textual, comparison (1.2.9 < 1.10), an empty or non-numeric
        // part counting as zero, and a missing third part treated as zero.
        Assert.Equal(expected, InstallRegistry.CompareVersions(a, b));
    }

    [Theory]
    [InlineData("My App 2!", "InstallerStub_MyApp2")]
    [InlineData("  ", "InstallerStub_App")]
    [InlineData("!!!", "InstallerStub_App")]
    public void UninstallKeyNameKeepsLettersAndDigits(string appName, string expected)
    {
        // Only letters and digits survive behind the fixed prefix. A name left empty, whether
        // blank or all punctuation, falls back to "App".
        Assert.Equal(expected, InstallRegistry.GetUninstallKeyName(appName));
    }
}
