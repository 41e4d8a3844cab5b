/*
 * A disposable CLI process handle that exposes its exit state and can await exit, close stdin,
 * read stdout and stderr asynchronously, and be killed.
 */
using System.Threading;

namespace ResourceRadar.Security;

internal interface IClaudeCliProcess : IDisposable
{
    bool HasExited { get; }

    int ExitCode { get; }

    Task WaitForExitAsync(CancellationToken ct);

    void CloseStandardInput();

    Task<string> ReadStandardOutputAsync(CancellationToken ct);

    Task<string> ReadStandardErrorAsync(CancellationToken ct);

    void Kill();
}
