using System.Text.Json;

namespace Aurora.Vpn;

public enum TunnelMode { Full }

public enum VpnState { Disconnected, Connected }

/// <summary>The regions the service knows, from the list embedded in the library.</summary>
public static class ServerCatalog
{
    private static readonly Lazy<HashSet<string>> Regions = new(() =>
    {
        using var stream = typeof(ServerCatalog).Assembly.GetManifestResourceStream("Aurora.Vpn.Core.regions.json") ?? throw new VpnException("server_catalog_missing", false);
        return JsonSerializer.Deserialize<HashSet<string>>(stream) ?? [];
    });
    public static bool Contains(string regionId) => Regions.Value.Contains(regionId);
}
