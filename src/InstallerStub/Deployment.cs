using System;
using System.IO;
using System.Threading.Tasks;
using Aurora.Vpn;

namespace InstallerStub;

/// <summary>
/// Установка файлов из полезной нагрузки в папку программы, с остановкой VPN перед этим.
/// </summary>
internal static class Deployment
{
    /// <summary>The fixed install folder that both windows show and install into.</summary>
    public static string InstallPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AuroraVPN");

    public static async Task InstallAsync(string zipPath, string? updatePath)
    {
        await StopVpnAsync();
        await Task.Run(() =>
        {
            // ExtractArchive never overwrites, so an update removes the old files first.
            if (!string.IsNullOrEmpty(updatePath) && Directory.Exists(updatePath))
                Directory.Delete(updatePath, true);
            InstallerPayload.ExtractArchive(zipPath, InstallPath);
        });
    }

    /// <summary>Asks the VPN service to disconnect; when no service listens there is nothing to stop.</summary>
    public static async Task StopVpnAsync()
    {
        try { await new VpnPipeClient().SendAsync("disconnect"); }
        catch (TimeoutException) { }
    }
}
