using System.IO;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAppServerStderrDrain : IDisposable
{
    internal const int BufferSize = 4_096;
    private static readonly TimeSpan DisposeWaitTimeout = TimeSpan.FromMilliseconds(250);

    private readonly Task _drainTask;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private bool _disposed;

    public CodexAppServerStderrDrain(Stream standardError)
    {
        ArgumentNullException.ThrowIfNull(standardError);
        _drainTask = Task.Run(() => DrainAsync(standardError, _cancellationTokenSource.Token));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cancellationTokenSource.Cancel();
        try
        {
            _drainTask.Wait(DisposeWaitTimeout);
        }
        catch (AggregateException)
        {
            // The task ignores normal stream closure and logs nothing; disposal must remain deterministic.
        }
        catch (ObjectDisposedException)
        {
            // Cancellation already released the awaited read token during normal teardown.
        }

        _cancellationTokenSource.Dispose();
    }

    private static async Task DrainAsync(
        Stream standardError,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[BufferSize];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var bytesRead = await standardError
                    .ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                    .ConfigureAwait(false);
                if (bytesRead == 0)
                {
                    break;
                }
                // Retain no payload. stderr is a child diagnostics stream, not a
                // protocol response, and request-specific sensitive text must not leak.
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Expected during disposal; no stderr text is logged or stored.
        }
        catch (ObjectDisposedException)
        {
            // If the owner disposes the stream during the bounded wait, stop draining.
        }
        catch (IOException)
        {
            // A closed or aborted child diagnostics stream has nothing actionable to retain.
        }
        catch (Exception)
        {
            // Any other failure of the diagnostics stream is ignored.
        }
    }
}
