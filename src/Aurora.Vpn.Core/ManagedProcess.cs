/*
 * Starts an executable as a hidden child process, puts it in a job, and passes its standard error
 * through a keyword classifier that sets a sticky FailureCode. Callers read Alive, ExitCode and
 * FailureCode and listen to Exited, which fires after the exit has been recorded to diagnostics.
 * If anything fails between Start and the start of the output reads, the constructor kills the
 * process tree and disposes it before rethrowing. DisposeAsync ends the tree and waits a bounded
 * time for it to go.
 */
using System.Diagnostics;

namespace Aurora.Vpn;

public sealed class ManagedProcess : IAsyncDisposable
{
    private readonly Process process;
    public event Action? Exited;
    /// <summary>
    /// HasExited throws once the process is disposed or was never started, and both cases read as
    /// not alive.
    /// </summary>
    public bool Alive { get { try { return !process.HasExited; } catch { return false; } } }
    public int Id => process.Id;
    /// <summary>
    /// Null while the process runs or when its state can't be read, so the exit handler records -1
    /// in that case.
    /// </summary>
    public int? ExitCode { get { try { return process.HasExited ? process.ExitCode : null; } catch { return null; } } }
    public string? FailureCode { get; private set; }

    public ManagedProcess(string executable, IEnumerable<string> arguments, ProcessJob job, bool console = false)
    {
        if (!File.Exists(executable))
        {
            throw new VpnException("component_missing");
        }

        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = !console,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Exited fires only because EnableRaisingEvents is set.
        process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var tag = Path.GetFileNameWithoutExtension(executable);
        process.Exited += (_, _) => { Diagnostics.Record("process_exit", tag + ":" + (ExitCode ?? -1), 0); Exited?.Invoke(); };
        // Standard output is redirected and read, but each line is dropped; reading it keeps the
        // child from blocking on a full pipe buffer.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, e) =>
        {
            // Every line is classified, one mentioning a password too; only the failure code, never
            // the line, reaches diagnostics.
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }
            // Once any code is set, every later non-empty line records the current code again,
            // even a line that matched nothing.
            ClassifyEngineLine(e.Data);
            if (FailureCode is not null)
            {
                Diagnostics.Record("engine", FailureCode);
            }
        };

        try
        {
            if (!process.Start())
            {
                throw new VpnException("process_start_failed", retryable: true);
            }
            // If assignment throws, the catch below kills the already running tree.
            job.Assign(process);
            Diagnostics.Record("process_start", tag, process.Id);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        catch
        {
            // HasExited can throw here too, so the kill is best effort; Kill(true) also ends child
            // processes.
            try { if (!process.HasExited) { process.Kill(true); } } catch { }
            process.Dispose();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (Alive)
            {
                process.Kill(true);
            }
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // If the process outlives five seconds, WaitForExitAsync throws
            // OperationCanceledException to the caller, but finally still disposes the handle.
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// The first matching branch wins for each line, so branch order sets precedence: a line
    /// containing both "wintun" and "access is denied" yields engine_access_denied. The first five
    /// codes overwrite any earlier code, while the last three use ??= and only fill an empty one,
    /// so "authentication failed" followed by "already exists" leaves authentication_failed.
    /// </summary>
    private void ClassifyEngineLine(string line)
    {
        if (line.Contains("authentication failed", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("invalid password", StringComparison.OrdinalIgnoreCase))
        {
            FailureCode = "authentication_failed";
        }
        else if (line.Contains("certificate verify failed", StringComparison.OrdinalIgnoreCase))
        {
            FailureCode = "certificate_failed";
        }
        else if (line.Contains("invalid configuration", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("decode config", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("unknown field", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("legacy tun address fields", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("detour to an empty direct outbound", StringComparison.OrdinalIgnoreCase))
        {
            FailureCode = "invalid_configuration";
        }
        else if (line.Contains("access is denied", StringComparison.OrdinalIgnoreCase))
        {
            FailureCode = "engine_access_denied";
        }
        else if (line.Contains("address already in use", StringComparison.OrdinalIgnoreCase))
        {
            FailureCode = "engine_address_in_use";
        }
        else if (line.Contains("already exists", StringComparison.OrdinalIgnoreCase))
        {
            FailureCode ??= "tun_name_conflict";
        }
        else if (line.Contains("wintun", StringComparison.OrdinalIgnoreCase) &&
            (line.Contains("fail", StringComparison.OrdinalIgnoreCase) || line.Contains("error", StringComparison.OrdinalIgnoreCase)))
        {
            FailureCode ??= "tun_driver";
        }
        else if (line.Contains("failed to create", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("create adapter", StringComparison.OrdinalIgnoreCase))
        {
            FailureCode ??= "tun_create_failed";
        }
    }
}
