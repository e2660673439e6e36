// The library's calls in one short program: making and unpacking a setup exe, and talking to the
// service on its control pipe.
using Aurora.Vpn;

try
{
    switch (args)
    {
        case ["pack", var stub, var zip, var setup]:
            using (var stubStream = File.OpenRead(stub))
            using (var zipStream = File.OpenRead(zip))
            using (var output = File.Create(setup))
            {
                InstallerPayload.Append(stubStream, zipStream, output);
            }
            return 0;
        case ["unpack", var setup, var folder]:
            var temporary = Path.GetTempFileName();
            try
            {
                using (var input = File.OpenRead(setup))
                using (var output = File.Create(temporary))
                {
                    InstallerPayload.Extract(input, output);
                }
                InstallerPayload.ExtractArchive(temporary, folder);
            }
            finally { File.Delete(temporary); }
            return 0;
        case ["subscribe"]:
            using (var stop = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
                try { await new VpnPipeClient().SubscribeAsync(reply => Console.WriteLine(reply.Snapshot), stop.Token); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            }
            return 0;
        case [var command, ..] when !command.StartsWith('-'):
            var profile = command == "connect" && args.Length > 1 ? new VpnProfile(args[1]) : null;
            var answer = await new VpnPipeClient().SendAsync(command, profile);
            Console.WriteLine(answer.Snapshot);
            if (answer.Diagnostics is not null) Console.WriteLine($"Diagnostics: {answer.Diagnostics.Length} bytes of zip");
            return 0;
        default:
            Console.Error.WriteLine("Usage: pack <stub.exe> <payload.zip> <setup.exe> | unpack <setup.exe> <folder> | <command> [region] | subscribe");
            return 2;
    }
}
catch (VpnException e)
{
    Console.Error.WriteLine(e.Code);
    return 1;
}
catch (Exception e) when (e is IOException or InvalidDataException or TimeoutException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
