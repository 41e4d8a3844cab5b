/*
 * Starts the Claude CLI version probe and wraps the running process behind interfaces. The runner
 * returns null when Process.Start starts nothing; otherwise the wrapper ties the process to a
 * ClaudeCliProcessJob, gives access to exit status and output streams, and can kill the whole
 * process tree. Dispose releases the job and then the process.
 */
using System.Diagnostics;

namespace ResourceRadar.Security;

internal sealed class ClaudeCliVersionProcessRunner : IClaudeCliVersionProcessRunner
{
    public IClaudeCliVersionProcess? Start(ProcessStartInfo startInfo)
    {
        if (startInfo == null)
        {
            throw new ArgumentNullException(nameof(startInfo));
        }

        var process = Process.Start(startInfo);
        // Process.Start returns null when no new process is started, so callers get null instead
        // of a wrapper.
        return process == null
            ? null
            : new ClaudeCliVersionProcess(process);
    }
}

internal sealed class ClaudeCliVersionProcess : IClaudeCliVersionProcess
{
    private readonly Process _process;
    private readonly ClaudeCliProcessJob? _job;

    public ClaudeCliVersionProcess(Process process)
    {
        _process = process ?? throw new ArgumentNullException(nameof(process));
        // TryCreateFor may yield null, which is why the field is nullable and Dispose uses a
        // null-conditional call.
        _job = ClaudeCliProcessJob.TryCreateFor(_process, "Claude CLI version probe");
    }

    public bool HasExited
    {
        get
        {
            try
            {
                return _process.HasExited;
            }
            catch (InvalidOperationException)
            {
                // HasExited throws when no process is associated, and this counts as exited so
                // that callers polling the process stop waiting.
                return true;
            }
        }
    }

    public int ExitCode => _process.ExitCode;

    public bool WaitForExit(int milliseconds)
    {
        return _process.WaitForExit(milliseconds);
    }

    public Task<string> ReadStandardOutputAsync(CancellationToken cancellationToken)
    {
        return _process.StandardOutput.ReadToEndAsync(cancellationToken);
    }

    public Task<string> ReadStandardErrorAsync(CancellationToken cancellationToken)
    {
        return _process.StandardError.ReadToEndAsync(cancellationToken);
    }

    public void KillEntireProcessTree()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
        }
        catch (NotSupportedException)
        {
            // Where killing the whole tree is unsupported, only the root process is killed.
            _process.Kill();
        }
    }

    public void Dispose()
    {
        _job?.Dispose();
        _process.Dispose();
    }
}
