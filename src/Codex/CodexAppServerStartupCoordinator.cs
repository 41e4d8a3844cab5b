/*
 * Tracks whether the Codex app-server process is running and how many times it was restarted,
 * leaving the actual start and stop to a process owner. The startup state record turns a
 * process-start result into Started or Degraded and keeps the start status, executable location
 * and detail text. The coordinator guards its state, restart counter and flags with one lock.
 * EnsureStarted reuses a running process or asks the owner to start one and records the outcome,
 * Stop resets the state to NotStarted, and Dispose hands cleanup to the owner.
 */
namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerStartupState(
    CodexAppServerStartupStatus Status,
    CodexAppServerProcessStartStatus? ProcessStartStatus,
    CodexExecutableLocationResult? ExecutableLocation,
    string? DetailMessage)
{
    public bool IsStarted => Status == CodexAppServerStartupStatus.Started;
    public bool IsDegraded => Status == CodexAppServerStartupStatus.Degraded;

    public static CodexAppServerStartupState NotStarted()
    {
        return new CodexAppServerStartupState(CodexAppServerStartupStatus.NotStarted, null, null, null);
    }

    /// <summary>
    /// Any status other than Started becomes Degraded with the start result's detail message; a
    /// Started result drops the detail.
    /// </summary>
    public static CodexAppServerStartupState FromProcessStartResult(CodexAppServerProcessStartResult startResult)
    {
        return startResult.Status switch
        {
            CodexAppServerProcessStartStatus.Started => new CodexAppServerStartupState(
                CodexAppServerStartupStatus.Started,
                startResult.Status,
                startResult.ExecutableLocation,
                null),
            _ => new CodexAppServerStartupState(
                CodexAppServerStartupStatus.Degraded,
                startResult.Status,
                startResult.ExecutableLocation,
                startResult.DetailMessage),
        };
    }

    /// <summary>
    /// Used when there is no start result, so ProcessStartStatus stays null.
    /// </summary>
    public static CodexAppServerStartupState Degraded(string detailMessage, CodexExecutableLocationResult? executableLocation = null)
    {
        return new CodexAppServerStartupState(
            CodexAppServerStartupStatus.Degraded,
            null,
            executableLocation,
            detailMessage);
    }
}

internal sealed class CodexAppServerStartupCoordinator : ICodexAppServerStartupCoordinator, IDisposable, ICodexAppServerProcessSource
{
    private readonly object _sync = new();
    private readonly ICodexAppServerProcessOwner _processOwner;
    private CodexAppServerStartupState _currentState;
    /// <summary>
    /// Counts successful starts after the first one; for example, three successful starts give a
    /// count of 2.
    /// </summary>
    private int _restartCount;
    private bool _hasBeenStarted;
    private bool _disposed;

    public CodexAppServerStartupCoordinator()
        : this(new CodexAppServerProcessOwner())
    {
    }

    internal CodexAppServerStartupCoordinator(ICodexAppServerProcessOwner processOwner)
    {
        _processOwner = processOwner ?? throw new ArgumentNullException(nameof(processOwner));
        _currentState = CodexAppServerStartupState.NotStarted();
    }

    public CodexAppServerStartupState CurrentState
    {
        get
        {
            lock (_sync)
            {
                return _currentState;
            }
        }
    }

    public int RestartCount
    {
        get
        {
            lock (_sync)
            {
                return _restartCount;
            }
        }
    }

    public ICodexAppServerProcess? CurrentProcess
    {
        get
        {
            lock (_sync)
            {
                // After disposal this reports no process, even though the owner may still hold
                // one.
                return _disposed ? null : _processOwner.CurrentProcess;
            }
        }
    }

    public CodexAppServerStartupState EnsureStarted(string? explicitExecutablePath = null)
    {
        lock (_sync)
        {
            ThrowIfDisposed();

            // Both conditions are needed: a Started state whose owner no longer has a process
            // leads to a new start.
            if (_currentState.IsStarted && _processOwner.CurrentProcess is not null)
            {
                return _currentState;
            }

            try
            {
                var startResult = _processOwner.Start(explicitExecutablePath);
                _currentState = CodexAppServerStartupState.FromProcessStartResult(startResult);

                if (startResult.IsStarted)
                {
                    if (_hasBeenStarted)
                    {
                        _restartCount++;
                    }

                    _hasBeenStarted = true;
                }
            }
            catch (Exception ex)
            {
                // An exception from Start is turned into a Degraded state carrying its message,
                // with no executable location, instead of propagating to the caller.
                _currentState = CodexAppServerStartupState.Degraded(ex.Message);
            }

            return _currentState;
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _processOwner.Stop();
            // The restart count and the started flag are left as they are, so the next successful
            // start counts as a restart.
            _currentState = CodexAppServerStartupState.NotStarted();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // The owner is disposed outside the lock; the flag set under the lock ensures this runs
        // only once.
        _processOwner.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(CodexAppServerStartupCoordinator));
        }
    }
}
