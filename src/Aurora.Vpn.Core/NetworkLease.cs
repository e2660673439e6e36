/*
 * Claims the network runtime for one process at a time by holding a lease file open with no
 * sharing; while it is held, another process gets network_owned_by_another_process.
 */
namespace Aurora.Vpn;

/// <summary>Process-lifetime ownership token for the singleton network runtime.</summary>
public sealed class NetworkLease : IDisposable
{
    private readonly FileStream lease;
    public NetworkLease()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AuroraVPN", "network-owner");
        SecureFiles.EnsureDirectory(directory);
        try
        {
            // The file's contents are never used; only the open handle matters.
            lease = new FileStream(Path.Combine(directory, "lease"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new VpnException("network_owned_by_another_process");
        }
    }
    public void Dispose()
    {
        lease.Dispose();
    }
}
