/*
 * Caches the result of a discovery run over the current PATH and makes sure that at most one
 * refresh operation is active at a time, so concurrent callers share that operation's task. All
 * mutable state is guarded by one lock: the snapshot, its expiry, the PATH it was computed from,
 * the active operation and the disposed flag. SnapshotChanged is raised only after the lock is
 * released. A refresh first publishes a Refreshing or stale snapshot and then runs discovery on
 * the thread pool. CompleteRefresh or CompleteCancelledRefresh then installs the outcome, but only
 * if that operation is still the active one.
 */
namespace ResourceRadar.Security;

internal sealed class ClaudeCliDiscoveryCoordinator :
    IClaudeCliDiscoveryCoordinator,
    IDisposable
{
    /// <summary>
    /// Lifetime of a completed snapshot when the caller passes no cacheDuration.
    /// </summary>
    private static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromSeconds(30);

    private readonly Func<string> _readPathEnvironment;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Receives the PATH text and the operation's linked token, and is run on the thread pool by
    /// RunRefreshAsync.
    /// </summary>
    private readonly Func<string, CancellationToken, ClaudeCredentialProvider.ClaudeCliDiscoveryResult> _discoverClaudeCli;
    private readonly TimeSpan _cacheDuration;
    private readonly object _sync = new();
    private ClaudeCliDiscoverySnapshot _currentSnapshot;
    /// <summary>
    /// DateTime.MinValue means already expired, and both Invalidate and a cancelled refresh reset
    /// it to that.
    /// </summary>
    private DateTime _expiresAtUtc = DateTime.MinValue;
    /// <summary>
    /// Null until the first refresh completes, so IsCurrentSnapshotFresh cannot succeed before
    /// then.
    /// </summary>
    private string? _pathValue;
    /// <summary>
    /// Non-null while a refresh is active; the completion methods compare it by reference so that
    /// late completions of a detached operation are ignored.
    /// </summary>
    private RefreshOperation? _refreshOperation;
    private bool _disposed;

    /// <summary>
    /// Reads PATH, treating a missing variable as an empty string, together with the real UTC clock
    /// and the real discovery function.
    /// </summary>
    internal ClaudeCliDiscoveryCoordinator()
        : this(
            () => Environment.GetEnvironmentVariable("PATH") ?? string.Empty,
            () => DateTime.UtcNow,
            ClaudeCredentialProvider.DiscoverClaudeCli)
    {
    }

    /// <summary>
    /// WrapDiscovery checks the token only before the call, so a function passed here never sees a
    /// cancellation that arrives mid-run.
    /// </summary>
    internal ClaudeCliDiscoveryCoordinator(
        Func<string> readPathEnvironment,
        Func<DateTime> utcNow,
        Func<string, ClaudeCredentialProvider.ClaudeCliDiscoveryResult> discoverClaudeCli,
        TimeSpan? cacheDuration = null,
        ClaudeCliDiscoverySnapshot? initialSnapshot = null)
        : this(
            readPathEnvironment,
            utcNow,
            WrapDiscovery(discoverClaudeCli),
            cacheDuration,
            initialSnapshot)
    {
    }

    internal ClaudeCliDiscoveryCoordinator(
        Func<string> readPathEnvironment,
        Func<DateTime> utcNow,
        Func<string, CancellationToken, ClaudeCredentialProvider.ClaudeCliDiscoveryResult> discoverClaudeCli,
        TimeSpan? cacheDuration = null,
        ClaudeCliDiscoverySnapshot? initialSnapshot = null)
    {
        _readPathEnvironment = readPathEnvironment ?? throw new ArgumentNullException(nameof(readPathEnvironment));
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        _discoverClaudeCli = discoverClaudeCli ?? throw new ArgumentNullException(nameof(discoverClaudeCli));
        _cacheDuration = cacheDuration ?? DefaultCacheDuration;
        // The clock is read after _utcNow is assigned, so a missing initial snapshot becomes
        // Unknown stamped with the construction time.
        _currentSnapshot = initialSnapshot ?? ClaudeCliDiscoverySnapshot.Unknown(_utcNow());
    }

    private static Func<string, CancellationToken, ClaudeCredentialProvider.ClaudeCliDiscoveryResult> WrapDiscovery(
        Func<string, ClaudeCredentialProvider.ClaudeCliDiscoveryResult> discoverClaudeCli)
    {
        ArgumentNullException.ThrowIfNull(discoverClaudeCli);

        return (pathValue, cancellationToken) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return discoverClaudeCli(pathValue);
        };
    }

    /// <summary>
    /// Raised outside the lock, and an exception thrown by a subscriber is swallowed by
    /// PublishSnapshotChanged.
    /// </summary>
    public event EventHandler<ClaudeCliDiscoverySnapshot>? SnapshotChanged;

    public ClaudeCliDiscoverySnapshot CurrentSnapshot
    {
        get
        {
            lock (_sync)
            {
                return _currentSnapshot;
            }
        }
    }

    /// <summary>
    /// Fire-and-forget forced refresh that does nothing after Dispose; the observer task swallows
    /// the cancellation that Dispose or CancelRefresh can cause.
    /// </summary>
    public void RequestRefresh()
    {
        Task<ClaudeCliDiscoverySnapshot> refreshTask;
        try
        {
            refreshTask = StartOrGetRefresh(force: true, cancellationToken: CancellationToken.None);
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        _ = ObserveBackgroundRefreshAsync(refreshTask);
    }

    /// <summary>
    /// force only skips the freshness check, so an already active refresh is joined rather than
    /// restarted.
    /// </summary>
    public Task<ClaudeCliDiscoverySnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<ClaudeCliDiscoverySnapshot>(cancellationToken);
        }

        var refreshTask = StartOrGetRefresh(force: true, cancellationToken);
        // WaitAsync lets this caller stop waiting, but the caller's token cancels the shared
        // operation only when this call started it, because only then is it linked into the
        // operation's source.
        return cancellationToken.CanBeCanceled ? refreshTask.WaitAsync(cancellationToken) : refreshTask;
    }

    /// <summary>
    /// Returns the cached snapshot synchronously while it is fresh; otherwise it starts or joins a
    /// refresh.
    /// </summary>
    public Task<ClaudeCliDiscoverySnapshot> RefreshIfStaleAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<ClaudeCliDiscoverySnapshot>(cancellationToken);
        }

        var refreshTask = StartOrGetRefresh(force: false, cancellationToken);
        return cancellationToken.CanBeCanceled ? refreshTask.WaitAsync(cancellationToken) : refreshTask;
    }

    public void Invalidate()
    {
        ClaudeCliDiscoverySnapshot? changedSnapshot = null;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Expiring the cache here makes the next RefreshIfStaleAsync run discovery, even when
            // the state check below returns early.
            _expiresAtUtc = DateTime.MinValue;

            if (_currentSnapshot.State is ClaudeCliDiscoverySnapshotState.Unknown or
                ClaudeCliDiscoverySnapshotState.Refreshing or
                ClaudeCliDiscoverySnapshotState.Stale)
            {
                return;
            }

            var staleSnapshot = _currentSnapshot.MarkStale();
            // The equality check keeps SnapshotChanged from firing when MarkStale yields an equal
            // value.
            if (!staleSnapshot.Equals(_currentSnapshot))
            {
                _currentSnapshot = staleSnapshot;
                changedSnapshot = staleSnapshot;
            }
        }

        PublishSnapshotChanged(changedSnapshot);
    }

    public void CancelRefresh()
    {
        RefreshOperation? operation;
        lock (_sync)
        {
            operation = _refreshOperation;
        }

        // Cancelling outside the lock lets the registered callback take the lock and restore the
        // previous snapshot.
        operation?.Cancellation.Cancel();
    }

    public void Dispose()
    {
        RefreshOperation? operation;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            operation = _refreshOperation;
            // Detaching the operation before cancelling makes CompleteCancelledRefresh fail its
            // identity check, so no snapshot is restored or published after disposal.
            _refreshOperation = null;
        }

        operation?.Cancellation.Cancel();
    }

    private Task<ClaudeCliDiscoverySnapshot> StartOrGetRefresh(bool force, CancellationToken cancellationToken)
    {
        // PATH and the clock are read before taking the lock, so the delegates never run while it
        // is held.
        var pathValue = _readPathEnvironment();
        var now = _utcNow();
        ClaudeCliDiscoverySnapshot? changedSnapshot = null;
        RefreshOperation? operation = null;

        lock (_sync)
        {
            ThrowIfDisposed();

            if (_refreshOperation is not null)
            {
                // Any caller joins the active operation's task, whatever its force flag or token.
                return _refreshOperation.Task;
            }

            if (!force && IsCurrentSnapshotFresh(now, pathValue))
            {
                return Task.FromResult(_currentSnapshot);
            }

            var previousSnapshot = _currentSnapshot;
            // From Unknown or Refreshing the coordinator publishes Refreshing. Otherwise the
            // previous snapshot is marked stale.
            var nextSnapshot = previousSnapshot.State is ClaudeCliDiscoverySnapshotState.Unknown or ClaudeCliDiscoverySnapshotState.Refreshing
                ? ClaudeCliDiscoverySnapshot.Refreshing(now)
                : previousSnapshot.MarkStale();
            if (!nextSnapshot.Equals(_currentSnapshot))
            {
                _currentSnapshot = nextSnapshot;
                changedSnapshot = nextSnapshot;
            }

            // PreviousSnapshot lets a cancellation restore the old snapshot and lets a failure
            // reuse its CandidateCount.
            operation = new RefreshOperation(
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken),
                previousSnapshot);
            // When the token fires, the previous snapshot is restored at once, without waiting for
            // a discovery call that may not observe cancellation.
            operation.CancellationRegistration = operation.Cancellation.Token.Register(
                state =>
                {
                    var callbackState = (CancellationCallbackState)state!;
                    callbackState.Coordinator.CompleteCancelledRefresh(callbackState.Operation);
                },
                new CancellationCallbackState(this, operation));
            _refreshOperation = operation;
        }

        PublishSnapshotChanged(changedSnapshot);
        // Started without awaiting; callers observe the outcome only through operation.Task.
        _ = RunRefreshAsync(operation, pathValue, operation.Cancellation.Token);
        return operation.Task;
    }

    /// <summary>
    /// Fresh means a completed state, an expiry still ahead, and PATH equal ordinally. Example: a
    /// refresh that completed at time T with the 30-second default is fresh only while now is
    /// before T+30s.
    /// </summary>
    private bool IsCurrentSnapshotFresh(DateTime nowUtc, string pathValue)
    {
        return _currentSnapshot.State
            is not ClaudeCliDiscoverySnapshotState.Unknown
            and not ClaudeCliDiscoverySnapshotState.Refreshing
            and not ClaudeCliDiscoverySnapshotState.Stale &&
               _expiresAtUtc > nowUtc &&
               string.Equals(_pathValue, pathValue, StringComparison.Ordinal);
    }

    private async Task RunRefreshAsync(RefreshOperation operation, string pathValue, CancellationToken cancellationToken)
    {
        try
        {
            var discovery = await Task.Run(
                    () => _discoverClaudeCli(pathValue, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
            // Re-checked after discovery returns, so that a cancellation arriving during a
            // non-cooperative discovery call discards the result.
            cancellationToken.ThrowIfCancellationRequested();

            var completedAtUtc = _utcNow();
            var snapshot = ClaudeCredentialProvider.CreateClaudeCliDiscoverySnapshot(discovery, completedAtUtc);
            operation.SetResult(CompleteRefresh(operation, pathValue, snapshot, completedAtUtc));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter sends only this operation's cancellation here; another
            // OperationCanceledException falls through to the Failed branch. The callback has
            // usually run already, so this call is a no-op through the identity check.
            CompleteCancelledRefresh(operation);
            operation.SetCanceled(cancellationToken);
        }
        catch (Exception exception)
        {
            // Any other exception becomes a Failed snapshot carrying its message and the previous
            // candidate count, and it is cached for the full duration like a success.
            var completedAtUtc = _utcNow();
            var snapshot = ClaudeCliDiscoverySnapshot.Failed(
                completedAtUtc,
                exception.Message,
                operation.PreviousSnapshot.CandidateCount);
            operation.SetResult(CompleteRefresh(operation, pathValue, snapshot, completedAtUtc));
        }
        finally
        {
            // Runs on every outcome, after the task has been completed.
            operation.CancellationRegistration.Dispose();
            operation.Cancellation.Dispose();
        }
    }

    private ClaudeCliDiscoverySnapshot CompleteRefresh(
        RefreshOperation operation,
        string pathValue,
        ClaudeCliDiscoverySnapshot snapshot,
        DateTime completedAtUtc)
    {
        ClaudeCliDiscoverySnapshot? changedSnapshot = null;
        ClaudeCliDiscoverySnapshot completedSnapshot;
        lock (_sync)
        {
            // An operation that was detached by Dispose or cancellation returns the current
            // snapshot and changes nothing.
            if (!ReferenceEquals(_refreshOperation, operation))
            {
                return _currentSnapshot;
            }

            _refreshOperation = null;
            if (_disposed)
            {
                return _currentSnapshot;
            }

            // Recording the PATH means a later change to PATH makes IsCurrentSnapshotFresh fail.
            _pathValue = pathValue;
            _expiresAtUtc = completedAtUtc.Add(_cacheDuration);
            if (!snapshot.Equals(_currentSnapshot))
            {
                _currentSnapshot = snapshot;
                changedSnapshot = snapshot;
            }

            completedSnapshot = _currentSnapshot;
        }

        PublishSnapshotChanged(changedSnapshot);
        return completedSnapshot;
    }

    private ClaudeCliDiscoverySnapshot CompleteCancelledRefresh(RefreshOperation operation)
    {
        ClaudeCliDiscoverySnapshot? changedSnapshot = null;
        ClaudeCliDiscoverySnapshot completedSnapshot;
        lock (_sync)
        {
            if (!ReferenceEquals(_refreshOperation, operation))
            {
                return _currentSnapshot;
            }

            _refreshOperation = null;
            // Clearing the expiry makes the next non-forced call run discovery again.
            _expiresAtUtc = DateTime.MinValue;
            if (!_disposed && !operation.PreviousSnapshot.Equals(_currentSnapshot))
            {
                _currentSnapshot = operation.PreviousSnapshot;
                changedSnapshot = operation.PreviousSnapshot;
            }

            completedSnapshot = _currentSnapshot;
        }

        PublishSnapshotChanged(changedSnapshot);
        return completedSnapshot;
    }

    private async Task ObserveBackgroundRefreshAsync(Task<ClaudeCliDiscoverySnapshot> refreshTask)
    {
        try
        {
            // Only cancellation is caught here.
            await refreshTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void PublishSnapshotChanged(ClaudeCliDiscoverySnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        // Each subscriber is invoked on its own, so one that throws does not stop the others or
        // break the refresh that published the change.
        foreach (var handler in SnapshotChanged?.GetInvocationList() ?? [])
        {
            try
            {
                ((EventHandler<ClaudeCliDiscoverySnapshot>)handler).Invoke(this, snapshot.Value);
            }
            catch (Exception)
            {
            }
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ClaudeCliDiscoveryCoordinator));
        }
    }

    /// <summary>
    /// Holds one refresh's token source, its registration, its completion and the snapshot it
    /// replaced. The Try* completions make a second completion a no-op.
    /// </summary>
    private sealed class RefreshOperation
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting callers from running inline inside
        /// SetResult or SetCanceled.
        /// </summary>
        private readonly TaskCompletionSource<ClaudeCliDiscoverySnapshot> _completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public RefreshOperation(CancellationTokenSource cancellation, ClaudeCliDiscoverySnapshot previousSnapshot)
        {
            Cancellation = cancellation;
            PreviousSnapshot = previousSnapshot;
        }

        public CancellationTokenSource Cancellation { get; }
        public ClaudeCliDiscoverySnapshot PreviousSnapshot { get; }
        public Task<ClaudeCliDiscoverySnapshot> Task => _completion.Task;
        /// <summary>
        /// Settable because the registration can be created only after the operation exists.
        /// </summary>
        public CancellationTokenRegistration CancellationRegistration { get; set; }

        public void SetResult(ClaudeCliDiscoverySnapshot snapshot)
        {
            _completion.TrySetResult(snapshot);
        }

        public void SetCanceled(CancellationToken cancellationToken)
        {
            _completion.TrySetCanceled(cancellationToken);
        }
    }

    /// <summary>
    /// Carries the coordinator and the operation into the cancellation callback through its state
    /// argument.
    /// </summary>
    private sealed record CancellationCallbackState(
        ClaudeCliDiscoveryCoordinator Coordinator,
        RefreshOperation Operation);
}
