using System;
using System.Threading;

namespace ResourceRadar;

/// <summary>
/// Creates one-shot timers around the shared <see cref="System.Threading.Timer"/>
/// primitive.
/// </summary>
internal sealed class CodexRefreshTimerFactory : ICodexRefreshTimerFactory
{
    /// <inheritdoc/>
    public ICodexRefreshTimer Create(Action callback, int dueTimeMs) =>
        new CodexRefreshTimer(callback, dueTimeMs);
}

/// <summary>
/// Exactly-once wrapper around a .NET one-shot timer callback.
/// </summary>
internal sealed class CodexRefreshTimer : ICodexRefreshTimer
{
    private readonly Timer _timer;

    public CodexRefreshTimer(Action callback, int dueTimeMs)
    {
        ArgumentNullException.ThrowIfNull(callback);

        // A period of Timeout.Infinite makes the timer fire at most once after dueTimeMs. The
        // callback travels as state, so the static lambda captures nothing.
        _timer = new Timer(
            static state =>
            {
                var callback = (Action)state!;
                callback();
            },
            callback,
            dueTimeMs,
            Timeout.Infinite);
    }

    /// <inheritdoc/>
    public void Dispose() => _timer.Dispose();
}
