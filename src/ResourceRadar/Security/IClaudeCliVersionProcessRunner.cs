/*
 * Abstracts starting a version-check process from ProcessStartInfo. The returned handle offers a
 * timed blocking wait, async output reads, and a kill that covers the whole process tree.
 */
using System.Diagnostics;
using System.Threading;

namespace ResourceRadar.Security;

internal interface IClaudeCliVersionProcess : IDisposable
{
    bool HasExited { get; }

    int ExitCode { get; }

    /// <summary>
    /// Returns whether the process exited within the given number of milliseconds.
    /// </summary>
    bool WaitForExit(int milliseconds);

    Task<string> ReadStandardOutputAsync(CancellationToken cancellationToken);

    Task<string> ReadStandardErrorAsync(CancellationToken cancellationToken);

    void KillEntireProcessTree();
}

internal interface IClaudeCliVersionProcessRunner
{
    IClaudeCliVersionProcess Start(ProcessStartInfo startInfo);
}
