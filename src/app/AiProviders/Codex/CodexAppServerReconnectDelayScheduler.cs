/*
 * Waits out a reconnect delay by blocking the calling thread on Task.Delay. Zero or negative
 * delays return at once, and cancellation surfaces as an OperationCanceledException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAppServerReconnectDelayScheduler :
    ICodexAppServerReconnectDelayScheduler
{
    public void Delay(TimeSpan delay, CancellationToken cancellationToken)
    {
        if (delay <= TimeSpan.Zero)
        {
            return;
        }

        Task.Delay(delay, cancellationToken).GetAwaiter().GetResult();
    }
}
