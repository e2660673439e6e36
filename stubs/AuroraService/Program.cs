// Stand-in for the AuroraVPN Windows service, the host program that owns the tunnel and is not in
// this repository. It serves the control pipe, holds one VpnSnapshot and answers the commands of
// VpnPipeClient from the request and that state; it starts no engine.
using System.IO.Pipes;
using System.Text.Json;
using Aurora.Vpn;

var service = new ServiceState();
Console.WriteLine($"Serving {PipeProtocol.PipeName}; Ctrl+C stops.");
while (true)
{
    var pipe = new NamedPipeServerStream(PipeProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await pipe.WaitForConnectionAsync();
    _ = Task.Run(() => service.ServeAsync(pipe));
}

sealed class ServiceState
{
    private readonly object gate = new();
    private VpnSnapshot snapshot = new(VpnState.Disconnected, null, TunnelMode.Full, 0, null, 0);
    private long connectedAt;
    private TaskCompletionSource changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Answers the requests of one client until it goes away.</summary>
    public async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        try
        {
            while (true)
            {
                var request = await PipeProtocol.ReadAsync<VpnRequest>(pipe, default);
                Diagnostics.Record("command", request.Command);
                if (request.Version == PipeProtocol.Version && request.Command == "subscribe")
                {
                    // VpnPipeClient.SubscribeAsync gives up after 10 silent seconds, so the
                    // snapshot goes out after each change and at least every 5 seconds.
                    while (true)
                    {
                        Task next;
                        lock (gate) { next = changed.Task; }
                        await PipeProtocol.WriteAsync(pipe, new VpnReply(PipeProtocol.Version, Current()), default);
                        await Task.WhenAny(next, Task.Delay(TimeSpan.FromSeconds(5)));
                    }
                }
                await PipeProtocol.WriteAsync(pipe, Answer(request), default);
            }
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            // The client went away or sent no valid frame: its connection ends here.
        }
    }

    private VpnReply Answer(VpnRequest request)
    {
        if (request.Version != PipeProtocol.Version) return new VpnReply(PipeProtocol.Version, Error: "unsupported_version:" + request.Version);
        try
        {
            switch (request.Command)
            {
                case "connect":
                    var profile = (request.Profile ?? throw new VpnException("invalid_profile", false)).Validate();
                    lock (gate)
                    {
                        connectedAt = Environment.TickCount64;
                        Change(new VpnSnapshot(VpnState.Connected, profile.RegionId, profile.Mode, 0, null, snapshot.Generation + 1));
                    }
                    break;
                case "disconnect":
                    lock (gate) { Change(snapshot with { State = VpnState.Disconnected, RegionId = null, ConnectedMilliseconds = 0 }); }
                    break;
                case "status":
                    break;
                case "diagnostics":
                    return new VpnReply(PipeProtocol.Version, Current(), Diagnostics: Diagnostics.Export());
                default:
                    return new VpnReply(PipeProtocol.Version, Error: "unknown_command:" + request.Command);
            }
            return new VpnReply(PipeProtocol.Version, Current());
        }
        catch (VpnException e)
        {
            return new VpnReply(PipeProtocol.Version, Current(), e.Code);
        }
    }

    /// <summary>Called under the lock: stores the next snapshot and wakes the subscribers.</summary>
    private void Change(VpnSnapshot next)
    {
        snapshot = next with { Revision = snapshot.Revision + 1 };
        Console.WriteLine(snapshot);
        changed.SetResult();
        changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private VpnSnapshot Current()
    {
        lock (gate)
        {
            return snapshot.State == VpnState.Connected ? snapshot with { ConnectedMilliseconds = Environment.TickCount64 - connectedAt } : snapshot;
        }
    }
}
