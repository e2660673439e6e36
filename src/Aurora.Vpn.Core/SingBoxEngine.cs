/*
 * Runs the sing-box binary as a Windows tunnel for a VPN profile and checks that it really carries
 * traffic. StartAsync verifies the binary's SHA-256 and resolves the probe targets and the server
 * before the tunnel exists. It then reads the physical route, adapter and DNS, feeds them to
 * BuildConfiguration, writes the JSON into a per-session directory, and polls until the
 * AuroraSplit adapter appears. CheckHealthAsync reuses the TunnelProbe prepared during StartAsync
 * and folds the process, route, HTTP and DNS results through EvaluateSplitHealth. StopAsync
 * releases what StartAsync acquired and also runs when a start fails.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.Cryptography;

namespace Aurora.Vpn;

/// <summary>
/// Holds one session at a time: StartAsync fills the nullable fields below and StopAsync disposes
/// and clears them.
/// </summary>
public sealed class SingBoxEngine : IVpnEngine, IAsyncDisposable
{
    private string _binaries = null!;
    public const string PinnedVersion = "1.14.0";
    /// <summary>
    /// Raised from the process Exited handler; StopAsync unhooks that handler before disposing the
    /// process, so an exit caused by stopping is not reported.
    /// </summary>
    public event Action? Interrupted;
    private ProcessJob? job;
    private NetworkLease? lease;
    private ManagedProcess? process;
    private string? directory;
    /// <summary>
    /// Shared state: StartAsync fills its destination list before the tunnel exists, and
    /// CheckHealthAsync probes those same destinations through the tunnel.
    /// </summary>
    private readonly TunnelProbe probe;
    /// <summary>
    /// Interface index and local address of the AuroraSplit adapter; refreshed on every health
    /// check and null once stopped.
    /// </summary>
    private (uint Index, string Address)? tunnel;
    public SingBoxEngine(string binaries) { _binaries = binaries; probe = new(); }
    public bool IsAlive => process?.Alive == true;
    public string? HealthFailureCode { get; private set; }
    /// <summary>
    /// Builds a case-insensitive regex that matches exactly one path by escaping each regex
    /// metacharacter and anchoring both ends. For example, C:\App\a.exe becomes
    /// (?i)^C:\\App\\a\.exe$, so a.exe in another folder, or aXexe, cannot match.
    /// </summary>
    public static string ExactProcessPathPattern(string path) =>
        "(?i)^" + string.Concat(path.Select(c => @"\.+*?()|[]{}^$".Contains(c) ? @"\" + c : c.ToString())) + "$";
    public static string CidrFor(System.Net.IPAddress address)
    {
        var normalized = new System.Net.IPAddress(address.GetAddressBytes());
        return normalized + (normalized.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "/32" : "/128");
    }
    /// <summary>
    /// Each address becomes a host route; duplicates are removed and the list is sorted, so the
    /// same resolution always yields the same configuration text.
    /// </summary>
    public static string[] TransportCidrs(IEnumerable<System.Net.IPAddress> addresses) =>
        addresses.Select(CidrFor).Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Produces the sing-box JSON: a tun inbound with strict auto-routing, a trojan outbound tagged
    /// vpn, a direct outbound, DNS split between a plain local server and HTTPS DNS, and ordered
    /// route rules whose final target follows the tunnel mode.
    /// </summary>
    public static string BuildConfiguration(VpnProfile profile, ServerEndpoint server, string healthProcess,
        string? pinnedAddress = null, string localDns = "1.1.1.1",
        string[]? localSubnets = null, IEnumerable<string>? transportCidrs = null,
        string? bindInterface = null)
    {
        // Validation comes first, so every later read of Mode and Applications uses the validated
        // profile.
        profile = profile.Validate();
        var bypass = (transportCidrs ?? []).Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // When no transport CIDRs are given, a literal non-loopback pinned address becomes the
        // only bypass; a host name or a loopback address leaves the bypass empty.
        if (bypass.Length == 0 && IPAddress.TryParse(pinnedAddress, out var pinned) && !IPAddress.IsLoopback(pinned))
            bypass = [CidrFor(pinned)];
        // Rules are matched in order, so port 53 is hijacked into sing-box DNS before anything
        // else and local subnets then go direct. The default local list applies only when the
        // caller passes none.
        var rules = new List<object>
        {
            new { port=53, action="hijack-dns" },
            new { ip_cidr=localSubnets ?? ["127.0.0.0/8","::1/128","169.254.0.0/16","fe80::/10"], action="route", outbound="direct" }
        };
        // A pinned proxy egress can never be governed by the process route: without
        // this rule the tunnel's own first packet matches `route.final` and loops.
        if (bypass.Length > 0) rules.Add(new { ip_cidr = bypass, action = "route", outbound = "direct" });
        // The health process is always appended and duplicates are removed case-insensitively, so
        // in selected-application mode the caller's own executable is also routed through vpn.
        var watched = (profile.Applications ?? [])
            .Append(healthProcess).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (profile.Mode == TunnelMode.SelectedApplications)
            rules.Add(new
            {
                process_path_regex = watched.Select(ExactProcessPathPattern).ToArray(),
                action = "route",
                outbound = "vpn"
            });
        // Two shapes are needed because an anonymous type cannot omit a property; bind_interface
        // appears only when an interface name is given. server may be the pinned address while
        // tls.server_name stays the host name.
        object GetProxyOutbound() => string.IsNullOrWhiteSpace(bindInterface)
            ? new { type = "trojan", tag = "vpn", server = pinnedAddress ?? server.Host,
                server_port = server.Port, password = server.Password, domain_resolver = "bootstrap",
                tls = new { enabled = true, server_name = server.Host } }
            : new { type = "trojan", tag = "vpn", server = pinnedAddress ?? server.Host,
                server_port = server.Port, password = server.Password, domain_resolver = "bootstrap",
                bind_interface = bindInterface, tls = new { enabled = true, server_name = server.Host } };
        // The secure DNS server detours through vpn, while names ending in local or lan use the
        // bootstrap server; route_exclude_address repeats the bypass, so those addresses are also
        // left out of the tun's routes.
        var config = new
        {
            log = new { level = "error", disabled = false },
            dns = new
            {
                servers = new object[] {
                    new { type="udp", tag="bootstrap", server=localDns },
                    new { type="https", tag="secure", server="1.1.1.1", server_port=443, path="/dns-query", detour="vpn",
                        tls=new { enabled=true, server_name="cloudflare-dns.com" } }
                },
                rules = new object[] { new { domain_suffix=new[]{"local","lan"}, action="route", server="bootstrap" } },
                final = "secure"
            },
            inbounds = new[]
            {
                new { type="tun", tag="tun", interface_name="AuroraSplit",
                    address=new[]{"172.20.19.1/30","fd42:6175:726f::1/126"}, mtu=1500,
                    dns_mode="hijack", dns_servers=new[]{"172.20.19.2","fd42:6175:726f::2"},
                    auto_route=true, strict_route=true, stack="mixed", route_exclude_address=bypass }
            },
            outbounds = new object[] { GetProxyOutbound(), new { type="direct", tag="direct" } },
            route = new
            {
                auto_detect_interface = true,
                default_domain_resolver = "bootstrap",
                rules,
                final = profile.Mode == TunnelMode.FullTunnel ? "vpn" : "direct"
            }
        };
        return JsonSerializer.Serialize(config);
    }
    public async Task StartAsync(VpnProfile profile, CancellationToken ct)
    {
        var executable = Path.Combine(_binaries, "sing-box.exe");
        if (!File.Exists(executable)) throw new VpnException("component_missing", false);
        // ToHexString yields uppercase and != is an ordinal comparison, so the stored hash must be
        // uppercase to match; this check throws before any state exists that would need cleanup.
        await using (var file = File.OpenRead(executable))
            if (Convert.ToHexString(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false)) !=
                BinaryIntegrity.SingBoxSha256)
                throw new VpnException("component_hash_mismatch", false);
        // Every failure from here on is recorded, then StopAsync releases whatever was acquired so
        // far, and the original exception is rethrown.
        try
        {
            Diagnostics.Record("split_start", "acquire_network");
            lease = new NetworkLease();
            Diagnostics.Record("split_start", "bootstrap_dns");
            await probe.PrepareAsync(ct).ConfigureAwait(false);
            var server = ServerCatalog.Get(profile.RegionId);
            var addresses = (await Dns.GetHostAddressesAsync(server.Host, ct).ConfigureAwait(false))
                .Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6).Distinct().ToArray();
            // IPv4 is preferred: when both families resolve, the first IPv4 address is pinned,
            // otherwise the first IPv6 one; no usable address throws server_dns_failed.
            var pinned = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault()
                ?? throw new VpnException("server_dns_failed", true);
            var physical = WindowsRoutes.Best(pinned);
            // The adapter must be up, must not be named Aurora (which excludes the tunnel
            // adapter), and must have the IPv4 index of the best route to the server. Adapters
            // whose properties throw are skipped. When none matches, the outbound gets no
            // bind_interface.
            var physicalAdapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
            {
                try
                {
                    return n.OperationalStatus == OperationalStatus.Up && !n.Name.StartsWith("Aurora", StringComparison.OrdinalIgnoreCase) &&
                        n.GetIPProperties().GetIPv4Properties()?.Index == physical.Index;
                }
                catch { return false; }
            });
            Diagnostics.Record("split_start", "configure");
            var bypass = TransportCidrs(addresses);
            // Records the route's interface index and prefix length, plus how many bypass entries
            // contain a dot and how many contain a colon.
            Diagnostics.Record("split_bypass", physical.Index + ":" + physical.PrefixLength + ":" +
                bypass.Count(c => c.Contains('.')) + ":" + bypass.Count(c => c.Contains(':')));
            string? localDns = null;
            Diagnostics.Record("split_bind", physicalAdapter == null ? "auto" : physical.Index.ToString());
            if (physicalAdapter != null)
                localDns = physicalAdapter.GetIPProperties().DnsAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            // DNS fallback chain: the matched adapter's first IPv4 DNS server, else that of any
            // adapter with the same IPv4 index regardless of state or name, else 1.1.1.1.
            if (localDns is null)
            {
                var sameIndexAdapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                {
                    try { return n.GetIPProperties().GetIPv4Properties()?.Index == physical.Index; }
                    catch { return false; }
                });
                localDns = sameIndexAdapter?.GetIPProperties().DnsAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
                localDns ??= "1.1.1.1";
            }
            // A fresh random directory per session keeps each start's config apart; the same path
            // is passed to sing-box with -D and is deleted by StopAsync.
            directory = Path.Combine(SecureFiles.Root, "session-" + Guid.NewGuid().ToString("N"));
            SecureFiles.EnsureDirectory(directory);
            var path = Path.Combine(directory, "sing-box.json");
            // Every subnet attached to an up, non-tunnel, non-Aurora adapter is added to the
            // loopback and link-local defaults, so LAN traffic is routed direct.
            var localSubnets = new List<string> { "127.0.0.0/8", "::1/128", "fe80::/10" };
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                    && !n.Name.StartsWith("Aurora", StringComparison.OrdinalIgnoreCase)))
                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    var bytes = unicast.Address.GetAddressBytes();
                    var prefix = unicast.PrefixLength;
                    if (prefix == 0) continue;
                    for (var i = 0; i < bytes.Length; i++)
                        bytes[i] &= (byte)(255 << Math.Clamp(8 - Math.Clamp(prefix - i * 8, 0, 8), 0, 8));
                    localSubnets.Add(new IPAddress(bytes) + "/" + prefix);
                }
            // Environment.ProcessPath is passed as the health process; the subnet list is
            // deduplicated because several adapters can share one subnet.
            SecureFiles.WriteAtomic(path, BuildConfiguration(profile, server, Environment.ProcessPath!, pinned.ToString(), localDns,
                [.. localSubnets.Distinct()], bypass, physicalAdapter?.Name));
            Diagnostics.Record("split_start", "launch");
            job = new ProcessJob();
            process = new ManagedProcess(executable, ["run", "-c", path, "-D", directory], job);
            process.Exited += OnExit;
            // Polls up to 50 times at 200 ms, about 10 seconds, for the adapter. A dead process
            // aborts at once with its own failure code, or with component_exited when it reports
            // none.
            for (int i = 0; i < 50; i++)
            {
                if (!IsAlive) throw new VpnException(process.FailureCode ?? "component_exited", process.FailureCode is null);
                tunnel = WindowsRoutes.FindTunnel("AuroraSplit");
                if (tunnel.HasValue) { Diagnostics.Record("split_start", "adapter_ready"); return; }
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
            throw new VpnException("tun_not_ready", true);
        }
        catch (Exception ex)
        {
            Diagnostics.Record("split_start", ex is VpnException v ? v.Code : ex.GetType().Name);
            await StopAsync().ConfigureAwait(false);
            throw;
        }
    }
    private void OnExit() => Interrupted?.Invoke();
    /// <summary>
    /// Checks in fixed priority: a dead process outranks a missing tunnel, then HTTP success, then
    /// DNS success. For example, alive, tunnel present, HTTP failed and DNS passed yields
    /// ok_via_dns.
    /// </summary>
    public static string EvaluateSplitHealth(bool processAlive, bool tunnelPresent, bool httpOk, bool dnsOk) =>
        !processAlive ? "process_dead" : !tunnelPresent ? "tunnel_missing" :
        httpOk ? "ok" : dnsOk ? "ok_via_dns" : "tunnel_probe_failed";
    public async Task<bool> CheckHealthAsync(CancellationToken ct)
    {
        // Cleared first so that a passing check never leaves a stale code behind.
        HealthFailureCode = null;
        var alive = IsAlive;
        // The tunnel is looked up only while the process lives; a dead process leaves tunnel null,
        // which also skips both probes below.
        tunnel = alive ? WindowsRoutes.FindTunnel("AuroraSplit") : null;
        var present = tunnel.HasValue;
        // Route presence proves configuration, not delivery. Bypass addresses the
        // proxy can't reach its own server through look exactly like a working tunnel.
        var http = alive && tunnel is { } t && await probe.ThroughTunAsync(t.Index, t.Address, ct).ConfigureAwait(false);
        // Queries the tun's hijack DNS address set in BuildConfiguration from the tunnel's own
        // address. It runs even when HTTP already passed, so its result can be logged.
        var dns = alive && tunnel is { } d && await TunnelProbe.TunnelDnsHealthyAsync(d.Address, "172.20.19.2", ct).ConfigureAwait(false);
        var code = EvaluateSplitHealth(alive, present, http, dns);
        // Both ok results return true and write two records each; any other code becomes
        // HealthFailureCode and returns false.
        if (code == "ok") { Diagnostics.Record("split_health", dns ? "tunnel_dns_ok" : "tunnel_dns_optional_failed"); Diagnostics.Record("split_health", "ok"); return true; }
        if (code == "ok_via_dns") { Diagnostics.Record("split_health", "http_optional_failed"); Diagnostics.Record("split_health", "ok_via_dns"); return true; }
        HealthFailureCode = code; Diagnostics.Record("split_health", code); return false;
    }
    public async Task StopAsync()
    {
        // A failure while disposing the process is held until the job, lease, tunnel and directory
        // are all released, and only then surfaces as cleanup_failed; a failed directory delete is
        // only recorded.
        Exception? failure = null;
        if (process is not null) { process.Exited -= OnExit; try { await process.DisposeAsync().ConfigureAwait(false); } catch (Exception e) { failure = e; } process = null; }
        job?.Dispose(); job = null;
        lease?.Dispose(); lease = null;
        tunnel = null;
        if (directory is not null)
        {
            try { Directory.Delete(directory, true); }
            catch { Diagnostics.Record("cleanup", "config_cleanup_failed"); }
            directory = null;
        }
        if (failure is not null) throw new VpnException("cleanup_failed", false);
    }
    /// <summary>
    /// Runs the same StopAsync, so disposal can throw cleanup_failed.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());
}

/// <summary>
/// Resolves a fixed set of HTTPS targets while normal DNS still works, then tests them through the
/// tunnel or a local SOCKS port; it also offers standalone DNS checks.
/// </summary>
public sealed class TunnelProbe
{
    private readonly List<(Uri Uri, IPAddress Address)> destinations = [];
    /// <summary>
    /// Uses a linked timeout: only the caller's cancellation propagates, while the timeout or any
    /// other error yields false.
    /// </summary>
    public static async Task<bool> SystemDnsHealthyAsync(CancellationToken ct, int timeoutSeconds = 3)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            return (await Dns.GetHostAddressesAsync("www.microsoft.com", timeout.Token).ConfigureAwait(false)).Length > 0;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }
    /// <summary>
    /// Sends one DNS query from the given local address to port 53 of dnsAddress and waits at most
    /// 5 seconds for the reply.
    /// </summary>
    public static async Task<bool> TunnelDnsHealthyAsync(string localAddress, string dnsAddress, CancellationToken ct)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            using var socket = new UdpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            socket.Connect(IPAddress.Parse(dnsAddress), 53);
            byte[] query = [0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 3, (byte)'w', (byte)'w', (byte)'w',
                9, (byte)'m', (byte)'i', (byte)'c', (byte)'r', (byte)'o', (byte)'s', (byte)'o', (byte)'f', (byte)'t',
                3, (byte)'c', (byte)'o', (byte)'m', 0, 0, 1, 0, 1];
            // The first two bytes are the query ID; randomizing them lets the reply be matched to
            // this query.
            RandomNumberGenerator.Fill(query.AsSpan(0, 2));
            await socket.SendAsync(query, deadline.Token).ConfigureAwait(false);
            var response = await socket.ReceiveAsync(deadline.Token).ConfigureAwait(false);
            var buffer = response.Buffer;
            // Accepts only a reply that echoes the ID, has the response bit set, a zero response
            // code and a nonzero answer count; a short reply or an error reply yields false.
            return buffer.Length >= 12 && buffer[0] == query[0] && buffer[1] == query[1] &&
                (buffer[2] & 0x80) != 0 && (buffer[3] & 0x0f) == 0 && (buffer[6] != 0 || buffer[7] != 0);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }
    public async Task PrepareAsync(CancellationToken ct)
    {
        // Each candidate is resolved before the tunnel exists, so later probes can connect by
        // address without needing DNS through the tunnel. A new start drops the last start's list.
        destinations.Clear();
        string[] candidates = ["https://www.microsoft.com/favicon.ico", "https://one.one.one.one/cdn-cgi/trace"];
        foreach (var candidate in candidates)
        {
            try
            {
                var uri = new Uri(candidate);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                deadline.CancelAfter(TimeSpan.FromSeconds(4));
                var address = (await Dns.GetHostAddressesAsync(uri.Host, deadline.Token).ConfigureAwait(false))
                    .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                if (address is not null) destinations.Add((uri, address));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }
        // Candidates that fail to resolve are skipped one by one; the start fails with
        // bootstrap_dns_failed only when none resolves.
        if (destinations.Count == 0) throw new VpnException("bootstrap_dns_failed", true);
    }
    /// <summary>
    /// Succeeds on the first destination that returns response headers through the SOCKS5 proxy at
    /// the given local port, whatever the status code.
    /// </summary>
    public async Task<bool> ThroughSocksAsync(int port, CancellationToken ct)
    {
        foreach (var (uri, _) in destinations)
        {
            try
            {
                using var handler = new HttpClientHandler { Proxy = new System.Net.WebProxy($"socks5://127.0.0.1:{port}"), UseProxy = true };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
                using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }
        return false;
    }
    public async Task<bool> ThroughTunAsync(uint tunnelIndex, string tunnelAddress, CancellationToken ct)
    {
        // Waits up to 6 seconds for routing to send at least one destination through the tunnel
        // interface; if the wait runs out, routed stays empty and the method returns false.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(6));
        (Uri Uri, IPAddress Address)[] routed = [];
        while (!wait.IsCancellationRequested)
        {
            routed = destinations.Where(d =>
            {
                try { return WindowsRoutes.Best(d.Address).Index == tunnelIndex; } catch { return false; }
            }).ToArray();
            if (routed.Length > 0) break;
            try { await Task.Delay(200, wait.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
        }
        foreach (var (uri, address) in routed)
        {
            try
            {
                // The connect callback ignores the URI host and connects to the pre-resolved
                // address on port 443 from a socket bound to the tunnel address, so no DNS is
                // needed; the URI still supplies the TLS server name.
                using var handler = new SocketsHttpHandler
                {
                    ConnectCallback = async (_, cancellation) =>
                    {
                        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        try
                        {
                            socket.Bind(new IPEndPoint(IPAddress.Parse(tunnelAddress), 0));
                            await socket.ConnectAsync(address, 443, cancellation).ConfigureAwait(false);
                            return new NetworkStream(socket, ownsSocket: true);
                        }
                        catch { socket.Dispose(); throw; }
                    },
                    UseProxy = false, AllowAutoRedirect = false
                };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };
                using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                // GetAsync does not throw on error statuses, so any received headers count as
                // success, including a redirect, which is not followed.
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }
        return false;
    }
}
