/*
 * Runs a set of GPU temperature sources one after another on a background task, bounded by one
 * overall timeout, and reports one attempt per source in a matrix. The caller blocks in
 * ReadAttempts while the worker walks the clients in list order. The worker records its progress
 * into a locked read state, so a timeout can still return the finished attempts, mark the source
 * in progress as timed out and mark the rest skipped. Sources that fail with certain error types,
 * or that are in progress at a timeout, get a per-provider backoff window, which is checked before
 * each read. A flag set by compare-exchange lets only one read run at a time; after a timeout it
 * stays set until the abandoned worker ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ResourceRadar.Hardware;

/// <summary>
/// Outcome a client reports for one read. Success marks the result available, supported and
/// selected with no error or reject reason. Unavailable always carries Confidence None and IsCoarse
/// false.
/// </summary>
internal readonly record struct GpuTemperatureProviderResult(
    bool Available,
    bool Supported,
    bool Selected,
    HardwareTemperaturePhysicalDomain Domain,
    TemperatureConfidence Confidence,
    bool IsCoarse,
    GpuTemperatureProviderErrorType ErrorType,
    HardwareTemperatureRejectReason RejectReason,
    bool SensorPresentButNull,
    int CandidateCount,
    int RejectedCandidateCount)
{
    /// <summary>
    /// Set through the initializer rather than the positional list, so it stays null on every
    /// Unavailable result and on a Success call that passes no reading.
    /// </summary>
    public float? TemperatureC { get; init; }

    /// <summary>
    /// candidateCount defaults to 1 and rejectedCandidateCount to 0, so a plain call describes one
    /// accepted candidate.
    /// </summary>
    public static GpuTemperatureProviderResult Success(
        HardwareTemperaturePhysicalDomain domain,
        TemperatureConfidence confidence,
        bool isCoarse = false,
        int candidateCount = 1,
        int rejectedCandidateCount = 0,
        float? temperatureC = null)
    {
        return new GpuTemperatureProviderResult(
            Available: true,
            Supported: true,
            Selected: true,
            Domain: domain,
            Confidence: confidence,
            IsCoarse: isCoarse,
            ErrorType: GpuTemperatureProviderErrorType.None,
            RejectReason: HardwareTemperatureRejectReason.None,
            SensorPresentButNull: false,
            CandidateCount: candidateCount,
            RejectedCandidateCount: rejectedCandidateCount)
        {
            TemperatureC = temperatureC
        };
    }

    /// <summary>
    /// Only errorType is required; the host's catch-all path passes just Exception, leaving
    /// Supported and Selected false, domain Unknown and both counts zero.
    /// </summary>
    public static GpuTemperatureProviderResult Unavailable(
        GpuTemperatureProviderErrorType errorType,
        bool supported = false,
        bool selected = false,
        HardwareTemperaturePhysicalDomain domain = HardwareTemperaturePhysicalDomain.Unknown,
        HardwareTemperatureRejectReason rejectReason = HardwareTemperatureRejectReason.None,
        bool sensorPresentButNull = false,
        int candidateCount = 0,
        int rejectedCandidateCount = 0)
    {
        return new GpuTemperatureProviderResult(
            Available: false,
            Supported: supported,
            Selected: selected,
            Domain: domain,
            Confidence: TemperatureConfidence.None,
            IsCoarse: false,
            ErrorType: errorType,
            RejectReason: rejectReason,
            SensorPresentButNull: sensorPresentButNull,
            CandidateCount: candidateCount,
            RejectedCandidateCount: rejectedCandidateCount);
    }
}

/// <summary>
/// Reads real UTC time; the host takes it through the clock interface, so another clock passed to
/// the constructor drives both request stamps and backoff deadlines.
/// </summary>
internal sealed class SystemGpuTemperatureProviderClock : IGpuTemperatureProviderClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

internal sealed class GpuTemperatureProviderHostOptions
{
    /// <summary>
    /// Limit for one whole pass over all clients, not for each client; a zero or negative value
    /// falls back to 2 seconds in ResolveTimeout.
    /// </summary>
    public TimeSpan OperationTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long a failing or timed-out provider is skipped; a zero or negative value falls back to
    /// 30 seconds in ResolveBackoff.
    /// </summary>
    public TimeSpan FailureBackoff { get; init; } = TimeSpan.FromSeconds(30);
}

internal sealed class GpuTemperatureProviderHost
{
    private readonly IReadOnlyList<IGpuTemperatureProviderClient> _clients;
    private readonly GpuTemperatureProviderHostOptions _options;
    private readonly IGpuTemperatureProviderClock _clock;
    private readonly object _backoffLock = new();
    /// <summary>
    /// Keyed by provider kind, not list position, so clients sharing a kind share one deadline.
    /// Entries are overwritten but never removed; an expired entry simply stops matching.
    /// </summary>
    private readonly Dictionary<HardwareTemperatureProviderKind, DateTime> _backoffUntilUtcByProvider = new();
    /// <summary>
    /// 0 when idle and 1 while a read runs. After a timeout it stays 1 until the abandoned worker
    /// finishes, so calls in that window get an all-skipped InFlight matrix.
    /// </summary>
    private int _operationInFlight;

    public GpuTemperatureProviderHost(
        IEnumerable<IGpuTemperatureProviderClient> clients,
        GpuTemperatureProviderHostOptions? options = null,
        IGpuTemperatureProviderClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(clients);
        // Copied once, so the client order and count stay fixed for the host's life; every attempt
        // array is indexed by this list.
        _clients = new List<IGpuTemperatureProviderClient>(clients);
        _options = options ?? new GpuTemperatureProviderHostOptions();
        _clock = clock ?? new SystemGpuTemperatureProviderClock();
    }

    public GpuTemperatureProviderAttemptMatrix ReadAttempts(SelectedGpuIdentity selectedGpu)
    {
        // SpecifyKind marks the clock value as UTC whatever kind the clock returns; this one
        // timestamp is passed to every attempt of the pass.
        var request = new GpuTemperatureProviderRequest(
            selectedGpu,
            DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc));
        return ReadAttempts(request);
    }

    public GpuTemperatureProviderAttemptMatrix ReadAttempts(GpuTemperatureProviderRequest request)
    {
        if (_clients.Count == 0)
        {
            return GpuTemperatureProviderAttemptMatrix.Empty;
        }

        // Only the caller that swaps 0 to 1 proceeds; a concurrent caller returns at once without
        // touching any client.
        if (Interlocked.CompareExchange(ref _operationInFlight, 1, 0) != 0)
        {
            return CreateSkippedMatrix(GpuTemperatureProviderSkippedReason.InFlight);
        }

        var readState = new GpuTemperatureProviderReadState(_clients.Count);
        var cancellation = new CancellationTokenSource();
        // Clients are called synchronously on a pool thread so the caller can stop waiting;
        // CancellationToken.None keeps the task itself from being cancelled before it starts.
        var workerTask = Task.Run(
            () => ReadAttemptsCore(request, cancellation.Token, readState),
            CancellationToken.None);
        var timeout = ResolveTimeout();
        var completed = Task.WhenAny(workerTask, Task.Delay(timeout)).GetAwaiter().GetResult();
        if (!ReferenceEquals(completed, workerTask))
        {
            // Cancel stops the worker before its next client and reaches the running client
            // through its token. The worker may still be blocked, so the source cannot be disposed
            // or the flag cleared here.
            cancellation.Cancel();
            // Taken after Cancel, so it holds whatever the worker had recorded by then; later
            // worker writes do not change it.
            var snapshot = readState.Snapshot();
            SetBackoffForTimedOutProvider(snapshot);
            // Runs once the worker ends, however it ends, to dispose the source and release the
            // in-flight flag.
            _ = workerTask.ContinueWith(
                _ => CompleteTimedOutOperation(cancellation),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return CreateTimeoutMatrix(snapshot);
        }
        // On this path cancellation was never requested, so the worker filled every position. The
        // finally clears the flag even if getting the result throws.
        try
        {
            return new GpuTemperatureProviderAttemptMatrix(workerTask.GetAwaiter().GetResult());
        }
        finally
        {
            cancellation.Dispose();
            Interlocked.Exchange(ref _operationInFlight, 0);
        }
    }

    private GpuTemperatureProviderAttempt[] ReadAttemptsCore(
        GpuTemperatureProviderRequest request,
        CancellationToken cancellationToken,
        GpuTemperatureProviderReadState readState)
    {
        // A position is left unassigned only when cancellation breaks the loop, which happens only
        // after a timeout, when the caller uses the snapshot instead.
        var attempts = new GpuTemperatureProviderAttempt[_clients.Count];
        for (var index = 0; index < _clients.Count; index++)
        {
            // Checked only between clients; a client that is already running must watch the token
            // itself.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            var client = _clients[index];
            // A provider in backoff gets a Skipped attempt without being called, and SetAttempt
            // counts it as completed, so a later timeout keeps it.
            if (IsBackoffActive(client.Provider))
            {
                attempts[index] = GpuTemperatureProviderAttempt.Skipped(
                    client.Provider,
                    GpuTemperatureProviderSkippedReason.BackoffActive);
                readState.SetAttempt(index, attempts[index]);
                continue;
            }

            var stopwatch = Stopwatch.StartNew();
            // Recorded before the call, so a timeout during this client marks exactly this index
            // as timed out and backs off its provider.
            readState.SetActiveProvider(index);
            GpuTemperatureProviderAttempt attempt;
            try
            {
                var result = client.ReadTemperature(request, cancellationToken);
                attempt = GpuTemperatureProviderAttempt.FromResult(
                    client.Provider,
                    result,
                    ResolveLatencyBucket(stopwatch.Elapsed),
                    request.CapturedAtUtc);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException from the client, whatever its source, is recorded
                // as TimedOut rather than as an error.
                attempt = GpuTemperatureProviderAttempt.TimedOut(client.Provider);
            }
            catch (Exception)
            {
                // Any other exception becomes an Unavailable result with error type Exception,
                // which ShouldBackoff treats as a backoff trigger.
                attempt = GpuTemperatureProviderAttempt.FromResult(
                    client.Provider,
                    GpuTemperatureProviderResult.Unavailable(
                        errorType: GpuTemperatureProviderErrorType.Exception),
                    ResolveLatencyBucket(stopwatch.Elapsed),
                    request.CapturedAtUtc);
            }

            if (ShouldBackoff(attempt))
            {
                SetBackoff(client.Provider);
            }

            attempts[index] = attempt;
            // Also written to the shared state, so a snapshot taken after this point includes it.
            readState.SetAttempt(index, attempt);
        }

        return attempts;
    }

    private TimeSpan ResolveTimeout()
    {
        return _options.OperationTimeout > TimeSpan.Zero
            ? _options.OperationTimeout
            : TimeSpan.FromSeconds(2);
    }

    private TimeSpan ResolveBackoff()
    {
        return _options.FailureBackoff > TimeSpan.Zero
            ? _options.FailureBackoff
            : TimeSpan.FromSeconds(30);
    }

    private bool IsBackoffActive(HardwareTemperatureProviderKind provider)
    {
        lock (_backoffLock)
        {
            // The comparison is strict. With a 30 s backoff set at time T, a read at T+29 s is
            // skipped and a read at T+30 s goes ahead.
            return _backoffUntilUtcByProvider.TryGetValue(provider, out var backoffUntilUtc)
                && _clock.UtcNow < backoffUntilUtc;
        }
    }

    private void SetBackoff(HardwareTemperatureProviderKind provider)
    {
        lock (_backoffLock)
        {
            // Each failure restarts the window from now, so a provider that keeps failing stays
            // skipped from its latest failure.
            _backoffUntilUtcByProvider[provider] = _clock.UtcNow + ResolveBackoff();
        }
    }

    private void SetBackoffForTimedOutProvider(GpuTemperatureProviderReadStateSnapshot snapshot)
    {
        // The index is -1 when the timeout struck between client calls, for example during backoff
        // skips, and then no provider is backed off.
        if (snapshot.ActiveProviderIndex >= 0 && snapshot.ActiveProviderIndex < _clients.Count)
        {
            SetBackoff(_clients[snapshot.ActiveProviderIndex].Provider);
        }
    }

    private GpuTemperatureProviderAttemptMatrix CreateSkippedMatrix(
        GpuTemperatureProviderSkippedReason skippedReason)
    {
        var attempts = new GpuTemperatureProviderAttempt[_clients.Count];
        for (var index = 0; index < _clients.Count; index++)
        {
            attempts[index] = GpuTemperatureProviderAttempt.Skipped(
                _clients[index].Provider,
                skippedReason);
        }

        return new GpuTemperatureProviderAttemptMatrix(attempts);
    }

    private GpuTemperatureProviderAttemptMatrix CreateTimeoutMatrix(GpuTemperatureProviderReadStateSnapshot snapshot)
    {
        var attempts = new GpuTemperatureProviderAttempt[_clients.Count];
        for (var index = 0; index < _clients.Count; index++)
        {
            // CompletedCount is one past the highest recorded index, and clients run in order, so
            // every lower index holds an attempt. For example, with three clients, client 0 done
            // and client 1 reading at timeout, CompletedCount is 1 and the active index is 1. That
            // gives client 0's attempt, then TimedOut, then Skipped InFlight.
            if (index < snapshot.CompletedCount)
            {
                attempts[index] = snapshot.Attempts[index];
                continue;
            }

            attempts[index] = index == snapshot.ActiveProviderIndex
                ? GpuTemperatureProviderAttempt.TimedOut(_clients[index].Provider)
                : GpuTemperatureProviderAttempt.Skipped(
                    _clients[index].Provider,
                    GpuTemperatureProviderSkippedReason.InFlight);
        }

        return new GpuTemperatureProviderAttemptMatrix(attempts);
    }

    private void CompleteTimedOutOperation(CancellationTokenSource cancellation)
    {
        try
        {
            // Dispose sits in the try, so the finally still clears the flag if it throws;
            // otherwise every later read would be refused as InFlight.
            cancellation.Dispose();
        }
        finally
        {
            Interlocked.Exchange(ref _operationInFlight, 0);
        }
    }

    private static bool ShouldBackoff(GpuTemperatureProviderAttempt attempt)
    {
        // Only these four error types start a backoff; any other error type, including None,
        // leaves the provider eligible on the next pass.
        return attempt.ErrorType is
            GpuTemperatureProviderErrorType.MissingRuntime or
            GpuTemperatureProviderErrorType.AccessDenied or
            GpuTemperatureProviderErrorType.Unavailable or
            GpuTemperatureProviderErrorType.Exception;
    }

    private static GpuTemperatureProviderLatencyBucket ResolveLatencyBucket(TimeSpan elapsed)
    {
        // Each bound is an exclusive upper limit. Exactly 50 ms or 120 ms falls in
        // Under250Milliseconds, and 1 s or more is Over1Second.
        if (elapsed < TimeSpan.FromMilliseconds(50))
        {
            return GpuTemperatureProviderLatencyBucket.Under50Milliseconds;
        }

        if (elapsed < TimeSpan.FromMilliseconds(250))
        {
            return GpuTemperatureProviderLatencyBucket.Under250Milliseconds;
        }

        if (elapsed < TimeSpan.FromSeconds(1))
        {
            return GpuTemperatureProviderLatencyBucket.Under1Second;
        }

        return GpuTemperatureProviderLatencyBucket.Over1Second;
    }

    /// <summary>
    /// Progress shared between the worker, which writes, and the waiting caller, which snapshots it
    /// at a timeout; all access goes through _sync.
    /// </summary>
    private sealed class GpuTemperatureProviderReadState
    {
        private readonly GpuTemperatureProviderAttempt[] _attempts;
        private readonly object _sync = new();
        /// <summary>
        /// -1 means no client call is in progress.
        /// </summary>
        private int _activeProviderIndex = -1;
        private int _completedCount;

        public GpuTemperatureProviderReadState(int providerCount)
        {
            _attempts = new GpuTemperatureProviderAttempt[providerCount];
        }

        public void SetActiveProvider(int providerIndex)
        {
            lock (_sync)
            {
                _activeProviderIndex = providerIndex;
            }
        }

        public void SetAttempt(int providerIndex, GpuTemperatureProviderAttempt attempt)
        {
            lock (_sync)
            {
                _attempts[providerIndex] = attempt;
                // Max keeps the count from going backwards; with in-order writes it equals the
                // last recorded index plus one.
                _completedCount = Math.Max(_completedCount, providerIndex + 1);
                // A finished call no longer counts as active, so a timeout right after it does not
                // mark it timed out.
                if (_activeProviderIndex == providerIndex)
                {
                    _activeProviderIndex = -1;
                }
            }
        }

        public GpuTemperatureProviderReadStateSnapshot Snapshot()
        {
            lock (_sync)
            {
                return new GpuTemperatureProviderReadStateSnapshot(
                    (GpuTemperatureProviderAttempt[])_attempts.Clone(),
                    _activeProviderIndex,
                    _completedCount);
            }
        }
    }

    /// <summary>
    /// Point-in-time copy of the read state: the cloned attempts, the active index or -1, and how
    /// many leading positions are filled.
    /// </summary>
    private readonly record struct GpuTemperatureProviderReadStateSnapshot(
        GpuTemperatureProviderAttempt[] Attempts,
        int ActiveProviderIndex,
        int CompletedCount);
}
