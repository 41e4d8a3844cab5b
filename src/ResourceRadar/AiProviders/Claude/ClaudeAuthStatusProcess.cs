/*
 * Wraps a started process so the auth-status runner can poll it, read its redirected streams, kill
 * it and dispose it. At construction it also keeps whatever ClaudeCliProcessJob.TryCreateFor
 * returns for the process, which may be null. Most members pass straight through to the process.
 * HasExited and KillEntireProcessTree add fallbacks, and Dispose releases the job before the
 * process.
 */
using ResourceRadar.Security;
using System.Threading.Tasks;

namespace ResourceRadar.AiProviders.Claude;

using Diagnostics = System.Diagnostics;

internal sealed class ClaudeAuthStatusProcess : IClaudeAuthStatusProcess
{
    private readonly Diagnostics.Process _process;
    private readonly ClaudeCliProcessJob? _job;

    public ClaudeAuthStatusProcess(Diagnostics.Process process)
    {
        _process = process ?? throw new ArgumentNullException(nameof(process));
        _job = ClaudeCliProcessJob.TryCreateFor(_process, "Claude auth status");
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
                // Process.HasExited throws InvalidOperationException when no process is
                // associated, so reporting true lets callers such as TryKill skip the kill instead
                // of failing.
                return true;
            }
        }
    }

    public int ExitCode => _process.ExitCode;

    public void CloseStandardInput() => _process.StandardInput.Close();

    public bool WaitForExit(int milliseconds) => _process.WaitForExit(milliseconds);

    public async Task<string> ReadStandardOutputAsync(CancellationToken ct)
        => await _process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);

    public async Task<string> ReadStandardErrorAsync(CancellationToken ct)
        => await _process.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);

    public void KillEntireProcessTree()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
        }
        catch (NotSupportedException)
        {
            // Where the tree-kill overload is unsupported, only the direct process is killed and
            // its descendants are left running.
            _process.Kill();
        }
    }

    public void Dispose()
    {
        // The job is released before the process, and a null job is skipped.
        _job?.Dispose();
        _process.Dispose();
    }
}
