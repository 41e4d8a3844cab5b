/*
 * Wraps a startup coordinator behind one lock, so state reads, starts, stops and disposal never
 * interleave. After disposal, the read members report a not-started state, zero restarts and no
 * process instead of forwarding to the coordinator. The coordinator must also implement
 * ICodexAppServerProcessSource, because CurrentProcess is read through that second view of the
 * same object.
 */
namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAppServerLifecycleService :
    ICodexAppServerLifecycleService,
    ICodexAppServerProcessSource
{
    private readonly ICodexAppServerStartupCoordinator _startupCoordinator;
    private readonly ICodexAppServerProcessSource _processSource;
    private readonly object _sync = new();
    private bool _disposed;

    public CodexAppServerLifecycleService()
        : this(new CodexAppServerStartupCoordinator())
    {
    }

    internal CodexAppServerLifecycleService(ICodexAppServerStartupCoordinator startupCoordinator)
    {
        _startupCoordinator = startupCoordinator ?? throw new ArgumentNullException(nameof(startupCoordinator));
        // A coordinator without the process-source interface is rejected here rather than failing
        // later when a process is requested.
        _processSource = startupCoordinator as ICodexAppServerProcessSource
            ?? throw new ArgumentException("Startup coordinator must expose current process access.", nameof(startupCoordinator));
    }

    public CodexAppServerStartupState CurrentState
    {
        get
        {
            lock (_sync)
            {
                return _disposed
                    ? CodexAppServerStartupState.NotStarted()
                    : _startupCoordinator.CurrentState;
            }
        }
    }

    public int RestartCount
    {
        get
        {
            lock (_sync)
            {
                return _disposed ? 0 : _startupCoordinator.RestartCount;
            }
        }
    }

    public CodexAppServerStartupState EnsureStarted(string? explicitExecutablePath = null)
    {
        lock (_sync)
        {
            // Unlike the read members, starting after disposal throws ObjectDisposedException
            // instead of returning a default.
            ThrowIfDisposed();
            return _startupCoordinator.EnsureStarted(explicitExecutablePath);
        }
    }

    public ICodexAppServerProcess? CurrentProcess
    {
        get
        {
            lock (_sync)
            {
                return _disposed ? null : _processSource.CurrentProcess;
            }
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

            _startupCoordinator.Stop();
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

            // The flag is set under the lock so every later call sees disposal, but the
            // coordinator is disposed outside the lock. A second Dispose returns before reaching
            // the coordinator.
            _disposed = true;
        }

        _startupCoordinator.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(CodexAppServerLifecycleService));
        }
    }
}
