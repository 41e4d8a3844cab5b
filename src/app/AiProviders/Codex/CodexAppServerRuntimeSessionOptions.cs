/*
 * Bundles the per-attempt timeout for runtime auth reads with the reconnect backoff policy; the
 * timeout must be positive.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerRuntimeSessionOptions
{
    public CodexAppServerRuntimeSessionOptions(
        TimeSpan operationTimeout,
        CodexAppServerReconnectBackoffPolicy reconnectBackoffPolicy)
    {
        if (operationTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(operationTimeout));
        }

        OperationTimeout = operationTimeout;
        ReconnectBackoffPolicy = reconnectBackoffPolicy;
    }

    public TimeSpan OperationTimeout { get; }

    public CodexAppServerReconnectBackoffPolicy ReconnectBackoffPolicy { get; }

    /// <summary>
    /// Three seconds per attempt. With the default backoff, a read that fails every time can take
    /// about 3 × 3 s plus 600 ms of delays.
    /// </summary>
    public static CodexAppServerRuntimeSessionOptions Default =>
        new(TimeSpan.FromSeconds(3), CodexAppServerReconnectBackoffPolicy.Default);
}
