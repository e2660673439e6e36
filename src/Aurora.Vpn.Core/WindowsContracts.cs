/*
 * Defines the versioned request and reply records and the framing that carries them over a local
 * named pipe: a four-byte little-endian length, then that many bytes of UTF-8 JSON. VpnPipeClient
 * opens one pipe per command, or one long-lived pipe for a subscription that reads frames until
 * cancelled. Both paths reject replies whose version differs from Version.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace Aurora.Vpn;

public sealed record VpnRequest(int Version, string Command, VpnProfile? Profile = null);
public sealed record VpnReply(int Version, VpnSnapshot? Snapshot = null, string? Error = null, byte[]? Diagnostics = null, bool SplitAvailable = false);

public static class PipeProtocol
{
    public const string PipeName = "AuroraVPN.Control.v1";
    public const int Version = 1;
	    // Bounded before allocation so a malformed local client cannot exhaust memory. Request
	    // profiles keep the tighter control-frame limit; replies may carry the complete diagnostic log.
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct, int maximum = 128 * 1024)
    {
        var size = new byte[4];
        await stream.ReadExactlyAsync(size, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(size);
        // Negative lengths fall under the minimum too; two bytes is the shortest JSON object, {}.
        // For example, a header of 200000 exceeds the default 131072 and is rejected before any
        // buffer is allocated.
        if (length < 2 || length > maximum) { throw new IOException("invalid_frame"); }
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
        // ReadExactlyAsync throws EndOfStreamException if the peer closes mid-frame; a body of
        // JSON null deserializes to null and becomes invalid_message.
        return JsonSerializer.Deserialize<T>(bytes) ?? throw new IOException("invalid_message");
    }
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        // Nothing limits size on write, so a frame above the reader's maximum is rejected on the
        // other side.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        var size = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(size, bytes.Length);
        await stream.WriteAsync(size, ct).ConfigureAwait(false);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}

public sealed class VpnPipeClient
{
    public async Task<VpnReply> SendAsync(string command, VpnProfile? profile = null, CancellationToken ct = default)
    {
        // Identification lets the server learn the caller's identity without acting as it;
        // ConnectAsync gives up after 1500 ms.
        using var pipe = new NamedPipeClientStream(".", PipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(1500, ct).ConfigureAwait(false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers the write and the reply read but not the connect: 50 s for connect,
        // 20 s for every other command.
        timeout.CancelAfter(TimeSpan.FromSeconds(command == "connect" ? 50 : 20));
        await PipeProtocol.WriteAsync(pipe, new VpnRequest(PipeProtocol.Version, command, profile), timeout.Token).ConfigureAwait(false);
        var reply = await PipeProtocol.ReadAsync<VpnReply>(pipe, timeout.Token, 16 * 1024 * 1024).ConfigureAwait(false);
        if (reply.Version != PipeProtocol.Version) { throw new VpnException("service_version_mismatch"); }
        if (reply.Error is not null) { throw new VpnException(reply.Error); }
        return reply;
    }
    /// <summary>Holds one pipe open and invokes the callback for each change.</summary>
    public async Task SubscribeAsync(Action<VpnReply> changed, CancellationToken ct)
    {
        using var pipe = new NamedPipeClientStream(".", PipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(1500, ct).ConfigureAwait(false);
        await PipeProtocol.WriteAsync(pipe, new VpnRequest(PipeProtocol.Version, "subscribe"), ct).ConfigureAwait(false);
        while (!ct.IsCancellationRequested)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each frame gets a fresh 10-second window, so the subscription ends with
            // OperationCanceledException unless the server sends at least that often; reads use
            // the default 128 KiB limit.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var reply = await PipeProtocol.ReadAsync<VpnReply>(pipe, timeout.Token).ConfigureAwait(false);
            if (reply.Version != PipeProtocol.Version || reply.Error is not null) { throw new IOException("subscription_rejected"); }
            changed(reply);
        }
    }
}
