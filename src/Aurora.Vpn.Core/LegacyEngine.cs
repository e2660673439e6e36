/*
 * Starts and stops a full-tunnel VPN session built from two child processes: a client that exposes
 * a local SOCKS port, and a tunnel process that creates an adapter named Aurora and forwards it to
 * that port. StartAsync checks the binaries and pins a host route to the server. It then launches
 * the SOCKS client and proves a round trip through it. Next it launches the tunnel process and
 * waits for the adapter to get an address before installing catch-all routes. Any failure during
 * start runs StopAsync, which rolls back routes, disposes both processes and the job, and deletes
 * the session's config directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Aurora.Vpn;

public sealed class LegacyEngine : IVpnEngine, IAsyncDisposable
{
    /// <summary>
    /// Directory that must contain every file in RequiredFiles; both executables are launched from
    /// it.
    /// </summary>
    private readonly string binaries;
    private readonly RouteTransaction routes;
    private ProcessJob? job;
    private NetworkLease? lease;
    private ManagedProcess? trojan, hev;
    private string? configDirectory;
    /// <summary>
    /// Set only after the adapter reports an address; CheckHealthAsync returns false while it is
    /// null.
    /// </summary>
    private (uint Index, string Address)? tunnel;
    public static readonly string[] RequiredFiles = ["mix-core.exe", "hev-socks5-tunnel.exe", "msys-2.0.dll", "wintun.dll"];

    /// <summary>True only while both legacy components are still running.</summary>
    public bool IsAlive => trojan?.Alive == true && hev?.Alive == true;

    public event Action? Interrupted;
    private readonly TunnelProbe probe = new();

    public LegacyEngine(string binaries)
    {
        this.binaries = binaries;
        routes = new RouteTransaction(Path.Combine(SecureFiles.Root, "legacy-routes.json"));
    }

    public async Task StartAsync(VpnProfile profile, CancellationToken ct)
    {
        // Only full-tunnel profiles are accepted, and any other mode fails before anything is
        // touched.
        if (profile.Mode != VpnMode.FullTunnel) throw new VpnException("split_requires_beta");
        foreach (var file in RequiredFiles)
            if (!File.Exists(Path.Combine(binaries, file))) throw new VpnException("component_missing");
        BinaryIntegrity.VerifyLegacy(binaries);
        lease = new NetworkLease();
        try
        {
            // Called before this session adds any route, using the journal path set in the
            // constructor.
            routes.Recover();
            var endpoint = ServerCatalog.Get(profile.RegionId);
            var addresses = await Dns.GetHostAddressesAsync(endpoint.Host, ct).ConfigureAwait(false);
            // Only an IPv4 address is used; if DNS returns none, the failure is marked retryable.
            var destination = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? throw new VpnException("server_dns_failed", true);
            var route = WindowsRoutes.Best(destination);
            var staleTunnel = WindowsRoutes.FindTunnel("Aurora");
            // If the best route to the server already goes through an Aurora adapter, pinning the
            // server route there would send tunnel traffic back into the tunnel, so start fails
            // without retry.
            if (staleTunnel?.Index == route.Index)
                throw new VpnException("stale_tunnel_route", retryable: false);
            await probe.PrepareAsync(ct).ConfigureAwait(false);
            // A /32 host route to the server via the physical next hop keeps the client's own
            // connection off the tunnel once the catch-all routes exist.
            routes.Add(new OwnedRoute(route.Luid, route.Index, destination.ToString(), 32, route.NextHop.Address.ToString(), 1));
            configDirectory = Path.Combine(SecureFiles.Root, "session-" + Guid.NewGuid().ToString("N"));
            SecureFiles.EnsureDirectory(configDirectory);
            var socksPort = GetAvailablePort();
            var trojanConfig = Path.Combine(configDirectory, "trojan.json");
            SecureFiles.WriteAtomic(trojanConfig, JsonSerializer.Serialize(new
            {
                run_type = "client", local_addr = "127.0.0.1", local_port = socksPort,
                remote_addr = destination.ToString(), remote_port = endpoint.Port, password = new[] { endpoint.Password },
                ssl = new { verify = true, verify_hostname = true, sni = endpoint.Host },
                tcp = new { fast_open = true, no_delay = true }
            }));
            job = new ProcessJob();
            Diagnostics.Record("legacy_cmd", "mix-core");
            // Both processes share one job, and the exit of either raises Interrupted through
            // OnExit.
            trojan = new ManagedProcess(Path.Combine(binaries, "mix-core.exe"), ["-c", trojanConfig], job);
            trojan.Exited += OnExit;
            await WaitForPortAsync(socksPort, () => trojan.Alive, ct).ConfigureAwait(false);
            // The SOCKS port being open only proves TCP. Run a round trip through it
            // before installing routes, so trojan certificate or handshake failures
            // present as connect failures.
            if (!await probe.ThroughSocksAsync(socksPort, ct).ConfigureAwait(false))
                throw new VpnException(trojan.FailureCode ?? "trojan_handshake_failed",
                    retryable: trojan.FailureCode is null);
            var stale = WindowsRoutes.InspectTunnel("Aurora");
            Diagnostics.Record("legacy_stale", stale.Exists ? (stale.Address is not null ? "has_addr" : "name_no_addr") : "none");
            RecordAdapterSnapshot("adapters_before");
            var hevConfig = Path.Combine(configDirectory, "hev.yml");
            SecureFiles.WriteAtomic(hevConfig,
$@"tunnel:
  name: Aurora
  mtu: 8500
  multi-queue: false
  ipv4: 172.19.0.1
socks5:
  address: 127.0.0.1
  port: {socksPort}
  udp: 'udp'
misc:
  log-level: error
");
            Diagnostics.Record("legacy_cmd", "hev-socks5-tunnel");
            // Started only after the SOCKS round trip succeeds, since its config points at
            // socksPort.
            hev = new ManagedProcess(Path.Combine(binaries, "hev-socks5-tunnel.exe"), [hevConfig], job, mergeOutput: true);
            hev.Exited += OnExit;
            // Require the expected Aurora name AND a configured address.
            var awaited = await WaitForAuroraAsync(() => IsAlive,
                () => WindowsRoutes.InspectTunnel("Aurora"),
                attempts: 80, delayMs: 200, ct).ConfigureAwait(false);
            RecordAdapterSnapshot("adapters_after");
            if (awaited.Tunnel is { } t) tunnel = t;
            else
            {
                // The most specific reason wins: the tunnel process's own failure first, then the
                // client's, then the wait result code.
                var code = hev.FailureCode ?? trojan.FailureCode ?? awaited.Code;
                Diagnostics.Record("tun_fail",
                    $"{code}:hev{hev.ExitCode.GetValueOrDefault()}:mix{trojan.ExitCode.GetValueOrDefault()}", awaited.ElapsedMs);
                throw new VpnException(code, retryable: true);
            }
            var luid = WindowsRoutes.LuidFor(tunnel!.Value.Index);
            foreach (var dns in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().DnsAddresses)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Distinct())
            {
                if (dns.Equals(destination)) continue;
                var row = WindowsRoutes.Best(dns);
                // A prefix length of zero means this resolver is currently reached through the
                // default route, so a /32 via the physical next hop keeps DNS queries off the
                // tunnel; resolvers with a more specific route are left alone.
                if (row.PrefixLength <= 0) routes.Add(new OwnedRoute(row.Luid, row.Index, dns.ToString(), 32, row.NextHop.Address.ToString(), 1));
            }
            foreach (var prefix in new[] { "0.0.0.0", "128.0.0.0" })
                routes.Add(new OwnedRoute(luid, tunnel.Value.Index, prefix, 1, "172.19.0.1", 1));

            // Together, ::/1 and 8000::/1 cover the whole IPv6 space and point it at the loopback
            // interface, so IPv6 traffic does not leave through the physical adapter.
            var loopback = (uint)NetworkInterface.LoopbackInterfaceIndex;
            foreach (var prefix in new[] { "::", "8000::" })
                routes.Add(new OwnedRoute(WindowsRoutes.LuidFor(loopback), loopback, prefix, 1, "::", 1));
        }
        catch (Exception)
        {
            // Undoes whatever part of start already ran, then rethrows the exception that stopped
            // it.
            await StopAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// StopAsync unsubscribes before disposing the processes, so its own shutdown does not raise
    /// Interrupted.
    /// </summary>
    private void OnExit() => Interrupted?.Invoke();

    /// <summary>Records whether an adapter named Aurora is present, along with the
    /// total number of adapters.</summary>
    internal static void RecordAdapterSnapshot(string stage)
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces();
        var present = adapters.Any(n => string.Equals(n.Name, "Aurora", StringComparison.OrdinalIgnoreCase));
        Diagnostics.Record(stage, (present ? "aurora:" : "no_aurora:") + adapters.Length);
    }

    public readonly record struct TunnelWait(string Code, (uint Index, string Address)? Tunnel, long ElapsedMs);

    /// <summary>Poll for hev's wintun adapter, failing fast with a specific reason if a child
    /// process dies. wintun adapter creation can take several seconds, so the caller allows
    /// ~16 s.</summary>
    /// <remarks>
    /// The name may exist BEFORE hev's wintun has finished attaching, so "there is an
    /// Aurora-named adapter" is not evidence the tunnel is usable; requiring a configured
    /// address avoids that race.
    /// </remarks>
    public static async Task<TunnelWait> WaitForAuroraAsync(Func<bool> alive, Func<(bool Exists, uint Index, string? Address)> inspect,
        int attempts, int delayMs, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var last = default((bool Exists, uint Index, string? Address));
        // Each attempt looks for an address before checking liveness, so an adapter that became
        // ready is accepted even if a process exits on that same attempt. The caller's 80 attempts
        // at 200 ms give the roughly 16 s budget.
        for (var i = 0; i < attempts; i++)
        {
            ct.ThrowIfCancellationRequested();
            last = inspect();
            if (last.Address is not null)
            {
                Diagnostics.Record("tun_wait", "ready", clock.ElapsedMilliseconds);
                return new TunnelWait("ok", (last.Index, last.Address), clock.ElapsedMilliseconds);
            }
            if (!alive()) { Diagnostics.Record("tun_wait", "process_exited", clock.ElapsedMilliseconds); return new TunnelWait("component_exited", null, clock.ElapsedMilliseconds); }
            await Task.Delay(delayMs, ct).ConfigureAwait(false);
        }
        // After the last attempt, "tun_no_address" means an adapter was seen without an address,
        // and "tun_not_ready" means none was seen at all.
        var code = last.Exists ? "tun_no_address" : "tun_not_ready";
        Diagnostics.Record("tun_wait", code, clock.ElapsedMilliseconds);
        return new TunnelWait(code, null, clock.ElapsedMilliseconds);
    }

    /// <summary>True when the tunnel carries traffic, not merely when both component
    /// processes are running: a probe runs through the tunnel adapter first, then the
    /// system DNS is checked.
    /// </summary>
    public async Task<bool> CheckHealthAsync(CancellationToken ct)
    {
        if (!IsAlive || tunnel is null) return false;
        var overTun = await probe.ThroughTunAsync(tunnel.Value.Index, tunnel.Value.Address, ct).ConfigureAwait(false);
        if (!overTun) { Diagnostics.Record("health", "tunnel_failed"); return false; }
        // Runs only after the tunnel probe passes, so a DNS failure is recorded separately from a
        // dead tunnel.
        var dns = await TunnelProbe.SystemDnsHealthyAsync(ct).ConfigureAwait(false);
        if (!dns) Diagnostics.Record("health", "dns_failed");
        return dns;
    }

    public async Task StopAsync()
    {
        var errors = new List<Exception>();
        // Routes are rolled back first, and every later step still runs if one throws; errors are
        // collected and reported once at the end.
        try { routes.Rollback(); } catch (Exception ex) { errors.Add(ex); }
        // The tunnel process is disposed before the SOCKS client it forwards to.
        foreach (var p in new[] { hev, trojan })
        {
            if (p is null) continue;
            p.Exited -= OnExit;
            try { await p.DisposeAsync().ConfigureAwait(false); } catch (Exception ex) { errors.Add(ex); }
        }
        // Clearing the fields means a later call finds no processes, job or lease left to dispose.
        hev = trojan = null;
        job?.Dispose(); job = null;
        lease?.Dispose(); lease = null;
        tunnel = null;
        if (configDirectory is not null)
        {
            // A failed delete is only recorded and does not make the stop fail.
            try { Directory.Delete(configDirectory, true); }
            catch { Diagnostics.Record("cleanup", "config_cleanup_failed"); }
            configDirectory = null;
        }
        // Never report a clean stop while owned process or route state may remain.
        if (errors.Count > 0)
        {
            Diagnostics.Record("cleanup", "cleanup_failed");
            throw new VpnException("cleanup_failed");
        }
    }

    /// <summary>
    /// Disposal is a full StopAsync, so it can throw "cleanup_failed" as well.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());
    internal static int GetAvailablePort()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped before
        // returning so the client can bind it, and nothing holds the port in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    internal static async Task WaitForPortAsync(int port, Func<bool> alive, CancellationToken ct)
    {
        // Up to 30 attempts with 150 ms after each refused connect, roughly 4.5 s plus connect
        // time, before "socks_not_ready".
        for (var i = 0; i < 30; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (!alive()) throw new VpnException("component_exited", true);
            try
            {
                using var socket = new TcpClient();
                await socket.ConnectAsync(IPAddress.Loopback, port, ct).ConfigureAwait(false);
                // Checked again after connecting, so the wait never returns once the process has
                // already exited.
                if (!alive()) throw new VpnException("component_exited", true);
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(150, ct).ConfigureAwait(false);
            }
        }
        throw new VpnException("socks_not_ready", true);
    }
}
