using System.IO.Pipes;
using Aurora.Vpn;

namespace Aurora.Vpn.Core.Tests;

public class PipeTests
{
    [Fact]
    public async Task FramesRoundTripAndOversizedFramesAreRefused()
    {
        using var stream = new MemoryStream();
        await PipeProtocol.WriteAsync(stream, new VpnRequest(PipeProtocol.Version, "connect", new VpnProfile("us-east")), default);
        // Rewind so the read starts at the frame that was just written.
        stream.Position = 0;
        var request = await PipeProtocol.ReadAsync<VpnRequest>(stream, default);
        Assert.Equal(new VpnProfile("us-east"), request.Profile);
        Assert.Equal("connect", request.Command);
        stream.Position = 0;
        // A size limit of 8 is smaller than this frame, so reading the same bytes again must be
        // refused with the "invalid_frame" message.
        Assert.Equal("invalid_frame", (await Assert.ThrowsAsync<IOException>(() => PipeProtocol.ReadAsync<VpnRequest>(stream, default, 8))).Message);
    }

    /// <summary>Answers one request on the service's pipe with the given reply.</summary>
    static async Task<VpnRequest> ServeOnce(VpnReply reply)
    {
        // Only one server instance is allowed, so each test's server must be disposed before the
        // next one can listen on the same name.
        using var server = new NamedPipeServerStream(PipeProtocol.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        var request = await PipeProtocol.ReadAsync<VpnRequest>(server, default);
        await PipeProtocol.WriteAsync(server, reply, default);
        return request;
    }

    [Fact]
    public async Task ClientReturnsTheReply()
    {
        var snapshot = new VpnSnapshot(VpnState.Connected, "eu-north", TunnelMode.Full, 0, null, 1);
        // Not awaited here: the server runs up to WaitForConnectionAsync, so the pipe already
        // exists when the client connects.
        var served = ServeOnce(new VpnReply(PipeProtocol.Version, snapshot));
        var reply = await new VpnPipeClient().SendAsync("status");
        Assert.Equal(snapshot, reply.Snapshot);
        Assert.Equal("status", (await served).Command);
    }

    [Theory]
    [InlineData(PipeProtocol.Version, "invalid_profile", "invalid_profile")]
    [InlineData(PipeProtocol.Version + 1, null, "service_version_mismatch")]
    public async Task ClientThrowsOnErrorOrOtherVersion(int version, string? error, string code)
    {
        var served = ServeOnce(new VpnReply(version, Error: error));
        var exception = await Assert.ThrowsAsync<VpnException>(() => new VpnPipeClient().SendAsync("connect", new VpnProfile("nowhere")));
        Assert.Equal(code, exception.Code);
        // Awaiting disposes the server, which frees the single pipe instance for the next case.
        await served;
    }
}
