/*
 * Keeps the latest usage snapshot from a pluggable reader and refreshes it on a one-shot timer
 * that is re-armed after every refresh attempt. Snapshots arrive by three paths: timer ticks,
 * direct RefreshNow calls, and live snapshots pushed by the reader. Each path updates the shared
 * snapshot, timestamps and backoff state under _snapshotLock, then raises SnapshotUpdated outside
 * the lock. A generation counter, bumped by Stop, Dispose, ResetSnapshot and accepted live
 * snapshots, lets an in-flight read notice it is outdated and drop its result. Failed
 * authoritative reads stretch the next delay with exponential backoff, while quick retries run
 * until usage is first established. A full seven-day reading that shows up without a trusted
 * lead-in is held back until the same observation repeats.
 */
using System;
using System.Threading;

namespace ResourceRadar.AiProviders.Codex;

public sealed class CodexUsageService : IDisposable
{
    /// <summary>
    /// Default delay between polls, 90 seconds. It is also the due time of a deferred initial poll.
    /// </summary>
    private const int PollIntervalMs = 90_000;
    /// <summary>
    /// While no usage has ever been established, the next poll runs after at most 1.5 seconds, for
    /// up to FirstEstablishmentMaxRetries attempts.
    /// </summary>
    private const int FirstEstablishmentRetryDelayMs = 1_500;
    private const int FirstEstablishmentMaxRetries = 8;
    /// <summary>
    /// Backoff starts at 120 s and doubles per consecutive failure, capped at 600 s: 120, 240, 480,
    /// 600, 600.
    /// </summary>
    private const double BaseBackoffSeconds = 120;
    private const double MaxBackoffSeconds = 600;
    /// <summary>
    /// If more than this many seconds pass between the end of the previous backoff and a new
    /// failure, the failure count starts again from one.
    /// </summary>
    private const double BackoffResetThresholdSeconds = 120;
    /// <summary>
    /// A full seven-day reading is only suspicious when the primary window shows at most this
    /// percentage.
    /// </summary>
    private const double SuspiciousSevenDayPrimaryUsageThreshold = 10.0;
    /// <summary>
    /// A previous seven-day reading at or above this percentage counts as a lead-in, so a following
    /// 100% is accepted at once.
    /// </summary>
    private const double TrustedSevenDayFullUsageLeadInThreshold = 90.0;

    /// <summary>
    /// Minimum spacing between accepted user-triggered refreshes.
    /// </summary>
    private static readonly TimeSpan UserTriggerCooldown = TimeSpan.FromMinutes(4);
    /// <summary>
    /// Usage older than this, measured from the last successful refresh, is reported as unavailable
    /// by GetSnapshot.
    /// </summary>
    private static readonly TimeSpan SnapshotStaleAfter = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Guards the snapshot, all timestamps except the user trigger, the backoff and retry counters,
    /// the generation and the disposed and suppression flags.
    /// </summary>
    private readonly object _snapshotLock = new();
    /// <summary>
    /// Guards only _lastUserTriggeredRefreshUtc, so user trigger checks never wait on a refresh
    /// holding _snapshotLock.
    /// </summary>
    private readonly object _userTriggerLock = new();
    private readonly ICodexUsageSnapshotReader _snapshotReader;
    /// <summary>
    /// The optional capabilities below are found by type tests on the reader in the constructor;
    /// each is null when the reader lacks it, and callers fall back to defaults.
    /// </summary>
    private readonly ICodexUsageSnapshotReaderLifecycle? _snapshotReaderLifecycle;
    private readonly ICodexUsageSnapshotReaderUpdateNotifier? _snapshotReaderUpdateNotifier;
    private readonly ICodexUsageSnapshotReaderLiveUpdateControl? _snapshotReaderLiveUpdateControl;
    private readonly ICodexUsageReadScopeAccessor? _snapshotReaderUsageReadScopeAccessor;
    private readonly ICodexAuthoritativeUsageReadOutcomeProvider? _authoritativeReadOutcomeProvider;
    private readonly ICodexRateLimitsReadResultProvider? _rateLimitsReadResultProvider;
    private readonly Func<DateTime> _utcNow;
    private readonly ICodexUsageTimerFactory _timerFactory;
    private CodexUsageSnapshot _lastSnapshot;
    /// <summary>
    /// DateTime.MinValue marks "never" for these timestamps; every reader of them checks against it
    /// before use.
    /// </summary>
    private DateTime _lastCheckedUtc = DateTime.MinValue;
    private DateTime _lastBackoffEndUtc = DateTime.MinValue;
    private DateTime _lastSuccessfulRefreshUtc = DateTime.MinValue;
    private DateTime _lastUserTriggeredRefreshUtc = DateTime.MinValue;
    private ICodexUsageTimer? _pollTimer;
    private bool _disposed;
    private bool _asyncUpdatesSuppressed;
    /// <summary>
    /// 1 while a RefreshNow read is in progress, 0 otherwise; changed only through Interlocked so
    /// concurrent refreshes collapse to one.
    /// </summary>
    private int _isPolling;
    /// <summary>
    /// Incremented whenever state is reset or replaced outside the polling path; a read compares
    /// the value it captured at start with the current one before it stores anything.
    /// </summary>
    private int _snapshotGeneration;
    private int _consecutiveBackoffFailures;
    /// <summary>
    /// Counts quick retries used during first establishment; reset once usage is established or
    /// suppressed, and by ResetSnapshot.
    /// </summary>
    private int _firstEstablishmentRetryCount;
    private CodexAuthoritativeUsageReadOutcome _lastAuthoritativeReadOutcome;
    private CodexAppServerRateLimitsReadResult? _lastRateLimitsReadResult;
    /// <summary>
    /// The last suspicious observation that was held back; an identical observation seen next is
    /// accepted.
    /// </summary>
    private SuspiciousUsageObservation? _pendingSuspiciousUsageObservation;

    /// <summary>
    /// Raised outside the lock after a change is stored, so handlers can call back into the getters
    /// without deadlock.
    /// </summary>
    public event EventHandler? SnapshotUpdated;

    public CodexUsageService()
        : this(null)
    {
    }

    internal CodexUsageService(CodexCredentialProvider? credentialProvider)
        : this(credentialProvider, null)
    {
    }

    internal CodexUsageService(
        CodexCredentialProvider? credentialProvider,
        ICodexAppServerUsageSnapshotSourceActivation? appServerSourceActivation)
        : this(credentialProvider, appServerSourceActivation, null)
    {
    }

    internal CodexUsageService(
        CodexCredentialProvider? credentialProvider,
        ICodexAppServerUsageSnapshotSourceActivation? appServerSourceActivation,
        ICodexAppServerRateLimitsReadClient? appServerRateLimitsReadClient)
        : this(
            credentialProvider,
            new CodexDefaultUsageSnapshotSourceProvider(appServerSourceActivation, appServerRateLimitsReadClient),
            static () => DateTime.UtcNow,
            new CodexUsageTimerFactory())
    {
    }

    internal CodexUsageService(
        CodexCredentialProvider? credentialProvider,
        ICodexUsageSnapshotSourceProvider sourceProvider,
        Func<DateTime> utcNow,
        ICodexUsageTimerFactory timerFactory)
        : this(new CodexCompositeUsageSnapshotReader(credentialProvider, sourceProvider, utcNow), utcNow, timerFactory)
    {
    }

    /// <summary>
    /// Innermost constructor; every other constructor ends here. It captures the reader's optional
    /// interfaces once and subscribes to its pushed snapshots, which Dispose unsubscribes.
    /// </summary>
    internal CodexUsageService(
        ICodexUsageSnapshotReader snapshotReader,
        Func<DateTime> utcNow,
        ICodexUsageTimerFactory timerFactory)
    {
        _snapshotReader = snapshotReader ?? throw new ArgumentNullException(nameof(snapshotReader));
        _snapshotReaderLifecycle = snapshotReader as ICodexUsageSnapshotReaderLifecycle;
        _snapshotReaderUpdateNotifier = snapshotReader as ICodexUsageSnapshotReaderUpdateNotifier;
        _snapshotReaderLiveUpdateControl = snapshotReader as ICodexUsageSnapshotReaderLiveUpdateControl;
        _snapshotReaderUsageReadScopeAccessor = snapshotReader as ICodexUsageReadScopeAccessor;
        _authoritativeReadOutcomeProvider = snapshotReader as ICodexAuthoritativeUsageReadOutcomeProvider;
        _rateLimitsReadResultProvider = snapshotReader as ICodexRateLimitsReadResultProvider;
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        _timerFactory = timerFactory ?? throw new ArgumentNullException(nameof(timerFactory));

        if (_snapshotReaderUpdateNotifier != null)
        {
            _snapshotReaderUpdateNotifier.SnapshotAvailable += OnSnapshotAvailable;
        }
    }

    public CodexUsageSnapshot GetSnapshot()
    {
        // The read scope comes from the reader and is fetched before taking the lock, so the lock
        // is never held across a reader call.
        var usageReadScope = GetCurrentUsageReadScope();
        lock (_snapshotLock)
        {
            // While the scope suppresses usage, callers see an unavailable snapshot even if usage
            // data is stored.
            if (usageReadScope.SuppressUsage)
            {
                return CodexUsageSnapshotFactory.CreateUnavailable(usageReadScope);
            }

            // Staleness applies only when data exists and a success time is recorded; for example,
            // 16 minutes after the last success the usage is hidden, yet _lastSnapshot itself is
            // left unchanged.
            if (_lastSnapshot.HasUsageData
                && _lastSuccessfulRefreshUtc > DateTime.MinValue
                && GetUtcNow() - _lastSuccessfulRefreshUtc > SnapshotStaleAfter)
            {
                // Copy keeps plan and session fields but clears availability and both percentages.
                var unavailable = _lastSnapshot with
                {
                    IsAvailable = false,
                    UsageDataStatus = CodexUsageDataStatus.Unavailable,
                    PrimaryUsedPercent = null,
                    SecondaryUsedPercent = null,
                };
                return unavailable;
            }

            return _lastSnapshot;
        }
    }

    public bool HasUsageData => GetSnapshot().HasUsageData;

    internal bool IsFirstUsageEstablishmentPending
    {
        get
        {
            lock (_snapshotLock)
            {
                return IsFirstUsageEstablishmentPendingNoLock();
            }
        }
    }

    public DateTime? GetLastCheckedUtc()
    {
        lock (_snapshotLock)
        {
            // Returns null until the first refresh has started.
            return _lastCheckedUtc > DateTime.MinValue ? _lastCheckedUtc : null;
        }
    }

    public DateTime? GetLastSuccessfulRefreshUtc()
    {
        var usageReadScope = GetCurrentUsageReadScope();
        if (usageReadScope.SuppressUsage)
        {
            return null;
        }

        lock (_snapshotLock)
        {
            return _lastSuccessfulRefreshUtc > DateTime.MinValue ? _lastSuccessfulRefreshUtc : null;
        }
    }

    public DateTime? GetBackoffUntilUtc()
    {
        lock (_snapshotLock)
        {
            // Returns the backoff end only while it lies in the future; an expired backoff reads
            // as null.
            return _lastBackoffEndUtc > GetUtcNow() ? _lastBackoffEndUtc : null;
        }
    }

    public DateTime? GetUserTriggerCooldownUntilUtc()
    {
        lock (_userTriggerLock)
        {
            if (_lastUserTriggeredRefreshUtc <= DateTime.MinValue)
            {
                return null;
            }

            // For example, a trigger accepted at T keeps the cooldown active until T plus 4
            // minutes.
            var cooldownEndUtc = _lastUserTriggeredRefreshUtc + UserTriggerCooldown;
            return cooldownEndUtc > GetUtcNow() ? cooldownEndUtc : null;
        }
    }

    public DateTime GetCurrentUtcNow()
    {
        return GetUtcNow();
    }

    /// <summary>
    /// Under suppressed usage the default outcome is returned rather than the stored one.
    /// </summary>
    internal CodexAuthoritativeUsageReadOutcome GetLastAuthoritativeReadOutcome()
    {
        var usageReadScope = GetCurrentUsageReadScope();
        if (usageReadScope.SuppressUsage)
        {
            return default;
        }

        lock (_snapshotLock)
        {
            return _lastAuthoritativeReadOutcome;
        }
    }

    internal CodexAppServerRateLimitsReadResult? GetLastRateLimitsReadResult()
    {
        var usageReadScope = GetCurrentUsageReadScope();
        if (usageReadScope.SuppressUsage)
        {
            return null;
        }

        lock (_snapshotLock)
        {
            return _lastRateLimitsReadResult;
        }
    }

    public void Start()
    {
        // Due time is 0, an immediate poll, unless the reader asks to delay the initial poll.
        StartCore(ResolveInitialPollDueTimeMs());
    }

    internal void StartWithDeferredInitialPoll()
    {
        // The first poll waits a full interval instead of running at once.
        StartCore(PollIntervalMs);
    }

    private void StartCore(int initialPollDueTimeMs)
    {
        lock (_snapshotLock)
        {
            // A disposed service is never restarted.
            if (_disposed)
            {
                return;
            }

            // Cleared before the timer is created so the first tick and ScheduleNext are not
            // blocked.
            _asyncUpdatesSuppressed = false;
        }

        InvokeSnapshotReaderStart();
        // Any previous timer is disposed and replaced; the new one fires once (period Infinite)
        // and is re-armed by ScheduleNext after each refresh.
        _pollTimer?.Dispose();
        _pollTimer = _timerFactory.Create(
            OnPollTick,
            null,
            dueTimeMs: initialPollDueTimeMs,
            periodMs: Timeout.Infinite);
    }

    public void Stop()
    {
        lock (_snapshotLock)
        {
            if (_disposed)
            {
                return;
            }

            _asyncUpdatesSuppressed = true;
            // Bumping the generation makes a refresh that is already reading discard its result
            // when it completes.
            _snapshotGeneration++;
        }

        try
        {
            // The timer is disarmed but kept; Start replaces it later. A timer disposed
            // concurrently is ignored.
            _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
        }

        InvokeSnapshotReaderStop();
    }

    internal bool TriggerImmediatePoll()
    {
        return TryQueueImmediateRefresh();
    }

    /// <summary>
    /// Only enforces the cooldown and records acceptance; it does not itself start a refresh.
    /// onAccepted runs inside _userTriggerLock, so checking the cooldown, accepting and stamping
    /// the time happen as one step against concurrent callers.
    /// </summary>
    public bool TryUserTriggerRefresh(
        string origin,
        Func<bool>? onAccepted = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(origin);
        onAccepted ??= static () => true;
        if (_disposed)
        {
            return false;
        }

        var nowUtc = GetUtcNow();
        lock (_userTriggerLock)
        {
            // Example: accepted at T, a call at T plus 3 minutes is rejected, and one at exactly T
            // plus 4 minutes is accepted because the check is strictly less than.
            if (_lastUserTriggeredRefreshUtc > DateTime.MinValue
                && nowUtc - _lastUserTriggeredRefreshUtc < UserTriggerCooldown)
            {
                return false;
            }

            // When the callback declines, no time is stamped and the cooldown does not start.
            if (!onAccepted())
            {
                return false;
            }

            _lastUserTriggeredRefreshUtc = nowUtc;
            return true;
        }
    }

    public CodexUsageSnapshot RefreshNow()
    {
        return RefreshNow(new CodexUsageRefreshOptions(false, CodexUsageRefreshOrigin.OnDemand));
    }

    /// <summary>
    /// Performs one read: it gives way to an active backoff or a running refresh, reads outside the
    /// lock, decides under the lock whether to store, quarantine or keep the previous data, records
    /// diagnostics, raises the event, and always re-arms the timer in finally.
    /// </summary>
    internal CodexUsageSnapshot RefreshNow(CodexUsageRefreshOptions refreshOptions)
    {
        // First-establishment semantics are dropped here once usage exists, so later backoff rules
        // apply.
        var normalizedOptions = NormalizeFirstEstablishmentRefreshOptions(refreshOptions);
        var nowUtc = GetUtcNow();
        // During an active backoff the read is skipped and the timer is set to the remaining
        // backoff; lifecycle recovery and first-establishment refreshes bypass this.
        if (normalizedOptions.Origin != CodexUsageRefreshOrigin.LifecycleRecovery
            && !normalizedOptions.UseFirstEstablishmentSemantics
            && TryGetActiveBackoffDelayMs(nowUtc, out var lifecycleDelayMs))
        {
            ScheduleNext(lifecycleDelayMs);
            return GetSnapshot();
        }

        // Single-flight guard: a concurrent caller gets the current snapshot and does not
        // reschedule the timer, since the running refresh will.
        if (Interlocked.CompareExchange(ref _isPolling, 1, 0) != 0)
        {
            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = GetUtcNow(),
                Kind = CodexRefreshDiagnosticKind.RefreshSkippedInFlight,
                Origin = normalizedOptions.Origin,
                InvalidateCredentialCache = normalizedOptions.InvalidateCredentialCache,
                Detail = "Refresh request ignored because another refresh is already running."
            });
            return GetSnapshot();
        }

        // These defaults are what the catch and finally blocks see if an exception occurs before
        // they are assigned.
        var startedAtUtc = DateTime.MinValue;
        var nextDelayMs = PollIntervalMs;
        var snapshotGeneration = 0;

        try
        {
            startedAtUtc = nowUtc;
            lock (_snapshotLock)
            {
                _lastCheckedUtc = startedAtUtc;
                // Generation captured at start; compared again after the read to detect a Stop,
                // reset or live snapshot that happened meanwhile.
                snapshotGeneration = _snapshotGeneration;
            }

            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = startedAtUtc,
                Kind = CodexRefreshDiagnosticKind.RefreshStarted,
                Origin = normalizedOptions.Origin,
                InvalidateCredentialCache = normalizedOptions.InvalidateCredentialCache,
                StartedAtUtc = startedAtUtc
            });

            // The read runs without the lock because it may be slow; the scope, outcome and
            // rate-limit result are fetched afterwards so they describe this read.
            var snapshot = _snapshotReader.Read(normalizedOptions);
            var usageReadScope = GetCurrentUsageReadScope();
            var authoritativeReadOutcome = GetCurrentAuthoritativeReadOutcome();
            var rateLimitsReadResult = GetCurrentRateLimitsReadResult();
            var completedAtUtc = GetUtcNow();
            var snapshotForDiagnostics = snapshot;
            var changed = false;
            lock (_snapshotLock)
            {
                if (snapshotGeneration == _snapshotGeneration)
                {
                    // A suspicious full seven-day reading is held back on first sight;
                    // ShouldQuarantineSuccessfulSnapshotLocked also records it as pending.
                    var quarantineSuspiciousSnapshot = snapshot.HasUsageData
                        && ShouldQuarantineSuccessfulSnapshotLocked(snapshot, usageReadScope);
                    // Watcher refresh with auth invalidation that returns no data and no boundary
                    // while data exists and the read failed. This flag excludes the failure
                    // retention below, so the empty snapshot is stored and the success time
                    // cleared.
                    var retainLastVisibleUsageForHardBoundaryMiss = !quarantineSuspiciousSnapshot
                        && normalizedOptions.IsAuthInvalidatingWatcherRefresh
                        && !snapshot.HasUsageData
                        && !snapshot.HasUsageReadBoundary
                        && _lastSnapshot.HasUsageData
                        && authoritativeReadOutcome.HasFailure;
                    // Evaluated before the new snapshot is stored, so a read during first
                    // establishment never enters backoff.
                    var establishmentPendingBeforeSnapshot = normalizedOptions.UseFirstEstablishmentSemantics
                        && IsFirstUsageEstablishmentPendingNoLock();
                    // Scope suppresses usage and the read returned nothing: like the boundary
                    // miss, the empty snapshot is stored and the success time cleared.
                    var retainLastVisibleUsageForProviderSuppression = !quarantineSuspiciousSnapshot
                        && usageReadScope.SuppressUsage
                        && !snapshot.HasUsageData;
                    // A plain failure with no data and no boundary keeps the previous snapshot
                    // visible and keeps its success time, so GetSnapshot hides it once it is 15
                    // minutes old.
                    var retainLastVisibleUsageForFailure = !quarantineSuspiciousSnapshot
                        && !retainLastVisibleUsageForHardBoundaryMiss
                        && !retainLastVisibleUsageForProviderSuppression
                        && !snapshot.HasUsageData
                        && !snapshot.HasUsageReadBoundary
                        && _lastSnapshot.HasUsageData
                        && authoritativeReadOutcome.HasFailure;
                    // Quarantine stores nothing and leaves changed false, so no event is raised
                    // and the next poll runs after the normal interval; diagnostics report the
                    // previous data or an unavailable snapshot.
                    if (quarantineSuspiciousSnapshot)
                    {
                        snapshotForDiagnostics = _lastSnapshot.HasUsageData
                            ? _lastSnapshot
                            : CodexUsageSnapshotFactory.CreateUnavailable(usageReadScope);
                        if (!_lastSnapshot.HasUsageData)
                        {
                            // With no earlier data there is nothing the held-back rate-limit
                            // result could describe, so it is dropped.
                            _lastRateLimitsReadResult = null;
                        }
                    }
                    else
                    {
                        // Any accepted read clears the pending observation, so a later suspicious
                        // reading must again be seen twice in a row.
                        _pendingSuspiciousUsageObservation = null;
                        if (!retainLastVisibleUsageForFailure)
                        {
                            _lastSnapshot = snapshot;
                        }

                        _lastAuthoritativeReadOutcome = authoritativeReadOutcome;
                        _lastRateLimitsReadResult = rateLimitsReadResult;

                        if (snapshot.HasUsageData)
                        {
                            _lastSuccessfulRefreshUtc = completedAtUtc;
                        }
                        else if (retainLastVisibleUsageForHardBoundaryMiss || retainLastVisibleUsageForProviderSuppression)
                        {
                            // Clearing the success time makes first establishment pending again
                            // and stops the staleness check from applying.
                            _lastSuccessfulRefreshUtc = DateTime.MinValue;
                        }

                        var shouldApplyBackoff = authoritativeReadOutcome.ShouldApplyBackoff
                            && !establishmentPendingBeforeSnapshot;
                        // Backoff is registered only for failures the reader flags for backoff,
                        // and never while first establishment was pending.
                        if (shouldApplyBackoff)
                        {
                            nextDelayMs = RegisterBackoffDelayMsNoLock(completedAtUtc);
                        }
                        else
                        {
                            // Only a read with data clears backoff; a failure without backoff
                            // leaves an existing backoff end in place.
                            if (snapshot.HasUsageData)
                            {
                                _consecutiveBackoffFailures = 0;
                                _lastBackoffEndUtc = DateTime.MinValue;
                            }

                            nextDelayMs = PollIntervalMs;
                        }

                        // During first establishment the delay may shrink to the quick retry
                        // delay, which can replace the normal interval.
                        nextDelayMs = ResolveFirstEstablishmentRetryDelayMsNoLock(
                            nextDelayMs,
                            usageReadScope,
                            shouldApplyBackoff);
                        snapshotForDiagnostics = retainLastVisibleUsageForFailure
                            ? _lastSnapshot
                            : snapshot;
                        changed = true;
                    }
                }
                else
                {
                    // Outdated generation: the result is dropped entirely and the next poll
                    // honours any backoff still active.
                    snapshotForDiagnostics = _lastSnapshot;
                    nextDelayMs = ResolveActiveBackoffDelayMsNoLock(completedAtUtc) ?? PollIntervalMs;
                }
            }

            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = completedAtUtc,
                Kind = CodexRefreshDiagnosticKind.RefreshCompleted,
                Origin = normalizedOptions.Origin,
                InvalidateCredentialCache = normalizedOptions.InvalidateCredentialCache,
                SessionStatus = snapshotForDiagnostics.SessionStatus,
                UsageDataStatus = snapshotForDiagnostics.UsageDataStatus,
                StartedAtUtc = startedAtUtc,
                CompletedAtUtc = completedAtUtc,
                RateLimitsObservedAtUtc = snapshotForDiagnostics.RateLimitsObservedAtUtc,
                LatestTokenActivityAtUtc = snapshotForDiagnostics.LatestTokenActivityAtUtc
            });

            // Raised only when this read's result was stored, after the lock is released.
            if (changed)
            {
                SnapshotUpdated?.Invoke(this, EventArgs.Empty);
            }

            return snapshotForDiagnostics;
        }
        catch (Exception ex)
        {
            var failedAtUtc = GetUtcNow();
            CodexUsageSnapshot snapshot;
            bool isCurrentGeneration;
            lock (_snapshotLock)
            {
                snapshot = _lastSnapshot;
                isCurrentGeneration = snapshotGeneration == _snapshotGeneration;
                // On an exception the stored snapshot is kept and only an active backoff changes
                // the next delay.
                nextDelayMs = ResolveActiveBackoffDelayMsNoLock(failedAtUtc) ?? PollIntervalMs;
            }

            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = failedAtUtc,
                Kind = CodexRefreshDiagnosticKind.RefreshFailed,
                Origin = normalizedOptions.Origin,
                InvalidateCredentialCache = normalizedOptions.InvalidateCredentialCache,
                StartedAtUtc = startedAtUtc > DateTime.MinValue ? startedAtUtc : null,
                CompletedAtUtc = failedAtUtc,
                Detail = ex.Message
            });

            // Listeners are notified of the failed attempt unless the state was reset or replaced
            // meanwhile.
            if (isCurrentGeneration)
            {
                SnapshotUpdated?.Invoke(this, EventArgs.Empty);
            }

            return snapshot;
        }
        finally
        {
            // Every attempt that passed the single-flight guard re-arms the timer, including
            // failures; ScheduleNext does nothing after Stop or Dispose. The flag is cleared last.
            ScheduleNext(nextDelayMs);
            Interlocked.Exchange(ref _isPolling, 0);
        }
    }

    internal bool ResetSnapshot()
    {
        return ResetSnapshot(default);
    }

    /// <summary>
    /// Bumps the generation so an in-flight read cannot restore old data, then clears all state.
    /// The returned flag and event reflect only the fields checked below; the retry count and
    /// pending observation are cleared silently.
    /// </summary>
    internal bool ResetSnapshot(CodexUsageReadScope usageReadScope)
    {
        var unavailableSnapshot = CodexUsageSnapshotFactory.CreateUnavailable(usageReadScope);
        bool changed;

        lock (_snapshotLock)
        {
            _snapshotGeneration++;
            changed = _lastSnapshot != unavailableSnapshot
                || _lastCheckedUtc > DateTime.MinValue
                || _lastSuccessfulRefreshUtc > DateTime.MinValue
                || _lastAuthoritativeReadOutcome != default
                || _lastRateLimitsReadResult != null
                || _consecutiveBackoffFailures != 0
                || _lastBackoffEndUtc > DateTime.MinValue;
            _lastSnapshot = unavailableSnapshot;
            _lastCheckedUtc = DateTime.MinValue;
            _lastSuccessfulRefreshUtc = DateTime.MinValue;
            _consecutiveBackoffFailures = 0;
            _firstEstablishmentRetryCount = 0;
            _lastBackoffEndUtc = DateTime.MinValue;
            _lastAuthoritativeReadOutcome = default;
            _lastRateLimitsReadResult = null;
            _pendingSuspiciousUsageObservation = null;
        }

        if (changed)
        {
            SnapshotUpdated?.Invoke(this, EventArgs.Empty);
        }

        return changed;
    }

    internal bool TryApplyReconnectReusableSnapshot(
        CodexUsageSnapshot snapshot,
        DateTime lastSuccessfulRefreshUtc)
    {
        var usageReadScope = GetCurrentUsageReadScope();
        if (usageReadScope.SuppressUsage)
        {
            return false;
        }

        // Only an app-server rate-limit snapshot with data and no read boundary is reused.
        if (!snapshot.HasUsageData
            || snapshot.UsageDataStatus != CodexUsageDataStatus.AppServerRateLimits
            || snapshot.HasUsageReadBoundary)
        {
            return false;
        }

        bool changed;
        lock (_snapshotLock)
        {
            if (_disposed)
            {
                return false;
            }

            var nowUtc = GetUtcNow();
            // Local or Unspecified times are converted with ToUniversalTime, which treats
            // Unspecified as local.
            var normalizedSuccessUtc = lastSuccessfulRefreshUtc.Kind == DateTimeKind.Utc
                ? lastSuccessfulRefreshUtc
                : lastSuccessfulRefreshUtc.ToUniversalTime();
            // The generation and backoff counters are left as they are; the method returns true
            // even when nothing changed.
            changed = !_lastSnapshot.Equals(snapshot) || _lastSuccessfulRefreshUtc != normalizedSuccessUtc;

            _lastSnapshot = snapshot;
            _lastCheckedUtc = nowUtc;
            _lastSuccessfulRefreshUtc = normalizedSuccessUtc;
            _lastAuthoritativeReadOutcome = default;
            _lastRateLimitsReadResult = null;
            _pendingSuspiciousUsageObservation = null;
        }

        if (changed)
        {
            SnapshotUpdated?.Invoke(this, EventArgs.Empty);
        }

        return true;
    }

    /// <summary>
    /// Returns null when the reader cannot pause live updates.
    /// </summary>
    internal IDisposable? PauseLiveUpdates()
    {
        return _snapshotReaderLiveUpdateControl?.PauseLiveUpdates();
    }

    private void OnPollTick(object? state)
    {
        lock (_snapshotLock)
        {
            // Ticks that fire after Stop or Dispose are ignored.
            if (_disposed || _asyncUpdatesSuppressed)
            {
                return;
            }
        }

        try
        {
            // Periodic ticks pass whether first establishment is still pending, which is what lets
            // them skip backoff and use quick retries.
            RefreshNow(new CodexUsageRefreshOptions(
                false,
                CodexUsageRefreshOrigin.Periodic,
                IsFirstUsageEstablishmentPending));
        }
        catch (Exception)
        {
        }
    }

    private void ScheduleNext(int delayMs)
    {
        // Flags are checked under the lock, but the timer change happens outside it; a timer
        // disposed in between raises ObjectDisposedException, which is ignored.
        lock (_snapshotLock)
        {
            if (_disposed || _asyncUpdatesSuppressed)
            {
                return;
            }
        }

        try
        {
            _pollTimer?.Change(delayMs, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private int ResolveInitialPollDueTimeMs()
    {
        if (_snapshotReader is not ICodexUsageInitialPollHint initialPollHint
            || !initialPollHint.DelayInitialPoll)
        {
            return 0;
        }

        return PollIntervalMs;
    }

    /// <summary>
    /// Every clock value is normalised to UTC, so the injected clock may return local time.
    /// </summary>
    private DateTime GetUtcNow()
    {
        var now = _utcNow();
        return now.Kind == DateTimeKind.Utc
            ? now
            : now.ToUniversalTime();
    }

    private CodexAuthoritativeUsageReadOutcome GetCurrentAuthoritativeReadOutcome()
    {
        return _authoritativeReadOutcomeProvider?.GetLastAuthoritativeReadOutcome() ?? default;
    }

    private CodexAppServerRateLimitsReadResult? GetCurrentRateLimitsReadResult()
    {
        return _rateLimitsReadResultProvider?.GetLastRateLimitsReadResult();
    }

    private CodexUsageReadScope GetCurrentUsageReadScope()
    {
        return _snapshotReaderUsageReadScopeAccessor?.GetUsageReadScope() ?? default;
    }

    private bool TryGetActiveBackoffDelayMs(DateTime nowUtc, out int delayMs)
    {
        lock (_snapshotLock)
        {
            var activeDelayMs = ResolveActiveBackoffDelayMsNoLock(nowUtc);
            if (activeDelayMs is null)
            {
                delayMs = 0;
                return false;
            }

            delayMs = activeDelayMs.Value;
            return true;
        }
    }

    /// <summary>
    /// Returns the options unchanged unless they request first-establishment semantics while usage
    /// is already established, in which case that request is turned off.
    /// </summary>
    private CodexUsageRefreshOptions NormalizeFirstEstablishmentRefreshOptions(
        CodexUsageRefreshOptions refreshOptions)
    {
        if (!refreshOptions.UseFirstEstablishmentSemantics)
        {
            return refreshOptions;
        }

        lock (_snapshotLock)
        {
            if (!IsFirstUsageEstablishmentPendingNoLock())
            {
                return refreshOptions with { UseFirstEstablishmentSemantics = false };
            }

            return refreshOptions;
        }
    }

    private bool IsFirstUsageEstablishmentPendingNoLock()
    {
        // Pending means no usage data is held and no success time is recorded.
        return !_lastSnapshot.HasUsageData
            && _lastSuccessfulRefreshUtc <= DateTime.MinValue;
    }

    /// <summary>
    /// Example: pending, no backoff and count 0 gives min(90000, 1500) = 1500 ms and count 1; after
    /// eight quick retries the normal delay returns. Suppression or established usage resets the
    /// count.
    /// </summary>
    private int ResolveFirstEstablishmentRetryDelayMsNoLock(
        int nextDelayMs,
        CodexUsageReadScope usageReadScope,
        bool appliedBackoff)
    {
        if (usageReadScope.SuppressUsage || !IsFirstUsageEstablishmentPendingNoLock())
        {
            _firstEstablishmentRetryCount = 0;
            return nextDelayMs;
        }

        if (appliedBackoff || _firstEstablishmentRetryCount >= FirstEstablishmentMaxRetries)
        {
            return nextDelayMs;
        }

        _firstEstablishmentRetryCount++;
        return Math.Min(nextDelayMs, FirstEstablishmentRetryDelayMs);
    }

    /// <summary>
    /// Refuses during backoff and after Stop or Dispose; otherwise fires the timer at once, so the
    /// refresh runs on the timer callback rather than the caller's thread.
    /// </summary>
    private bool TryQueueImmediateRefresh()
    {
        if (TryGetActiveBackoffDelayMs(GetUtcNow(), out _))
        {
            return false;
        }

        ICodexUsageTimer? pollTimer;
        lock (_snapshotLock)
        {
            if (_disposed || _asyncUpdatesSuppressed)
            {
                return false;
            }

            pollTimer = _pollTimer;
        }

        try
        {
            // Null before Start or after Dispose.
            if (pollTimer == null)
            {
                return false;
            }

            pollTimer.Change(0, Timeout.Infinite);
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private int? ResolveActiveBackoffDelayMsNoLock(DateTime nowUtc)
    {
        if (_lastBackoffEndUtc <= nowUtc)
        {
            return null;
        }

        // Rounded up and at least 1 ms, so a remaining 250.3 ms gives 251 and a running backoff
        // never reads as zero.
        var totalMilliseconds = (_lastBackoffEndUtc - nowUtc).TotalMilliseconds;
        return Math.Max(1, (int)Math.Ceiling(totalMilliseconds));
    }

    private int RegisterBackoffDelayMsNoLock(DateTime nowUtc)
    {
        // With no earlier backoff the end is MinValue, so the gap is huge and the count resets; a
        // failure 130 s after the previous backoff ended also restarts at 120 s.
        if ((nowUtc - _lastBackoffEndUtc).TotalSeconds > BackoffResetThresholdSeconds)
        {
            _consecutiveBackoffFailures = 0;
        }

        _consecutiveBackoffFailures++;
        // Count 1 gives 120 s, 2 gives 240 s, 3 gives 480 s, and 4 or more is capped at 600 s; the
        // result is returned in milliseconds.
        var delaySeconds = Math.Min(BaseBackoffSeconds * Math.Pow(2, _consecutiveBackoffFailures - 1), MaxBackoffSeconds);
        _lastBackoffEndUtc = nowUtc.AddSeconds(delaySeconds);
        return (int)(delaySeconds * 1000);
    }

    public void Dispose()
    {
        // Idempotent; the flags and generation change first so pending ticks, scheduling and
        // in-flight reads stop affecting state.
        lock (_snapshotLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _asyncUpdatesSuppressed = true;
            _snapshotGeneration++;
        }

        if (_snapshotReaderUpdateNotifier != null)
        {
            _snapshotReaderUpdateNotifier.SnapshotAvailable -= OnSnapshotAvailable;
        }

        // The reader is stopped before the timer is disposed; the timer field is then cleared so
        // later calls see no timer.
        InvokeSnapshotReaderStop();
        _pollTimer?.Dispose();
        _pollTimer = null;
    }

    private void OnSnapshotAvailable(object? sender, CodexUsageSnapshotAvailableEventArgs e)
    {
        ApplyLiveSnapshot(e.Snapshot, GetCurrentRateLimitsReadResult());
    }

    /// <summary>
    /// Applies a pushed snapshot directly. Empty or unchanged snapshots are ignored, and the
    /// quarantine check applies as for polled reads. Accepting bumps the generation so a poll that
    /// started earlier cannot overwrite this newer data, and clears backoff.
    /// </summary>
    private void ApplyLiveSnapshot(
        CodexUsageSnapshot snapshot,
        CodexAppServerRateLimitsReadResult? rateLimitsReadResult)
    {
        if (!snapshot.HasUsageData)
        {
            return;
        }

        var usageReadScope = GetCurrentUsageReadScope();
        var changed = false;

        lock (_snapshotLock)
        {
            if (_disposed || _asyncUpdatesSuppressed)
            {
                return;
            }

            if (_lastSnapshot.Equals(snapshot))
            {
                return;
            }

            if (ShouldQuarantineSuccessfulSnapshotLocked(snapshot, usageReadScope))
            {
                return;
            }

            var refreshedAtUtc = GetUtcNow();
            _snapshotGeneration++;
            _lastSnapshot = snapshot;
            _lastCheckedUtc = refreshedAtUtc;
            _lastSuccessfulRefreshUtc = refreshedAtUtc;
            _consecutiveBackoffFailures = 0;
            _lastBackoffEndUtc = DateTime.MinValue;
            // A pushed snapshot is recorded as a successful read with an Unknown origin.
            _lastAuthoritativeReadOutcome = CodexAuthoritativeUsageReadOutcome.Succeeded(
                refreshedAtUtc,
                CodexUsageRefreshOrigin.Unknown);
            _lastRateLimitsReadResult = rateLimitsReadResult;
            _pendingSuspiciousUsageObservation = null;
            changed = true;
        }

        if (changed)
        {
            SnapshotUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Exceptions from the reader's start and stop are swallowed so lifecycle changes of the
    /// service always complete.
    /// </summary>
    private void InvokeSnapshotReaderStart()
    {
        if (_snapshotReaderLifecycle is null)
        {
            return;
        }

        try
        {
            _snapshotReaderLifecycle.Start();
        }
        catch (Exception)
        {
        }
    }

    private void InvokeSnapshotReaderStop()
    {
        if (_snapshotReaderLifecycle is null)
        {
            return;
        }

        try
        {
            _snapshotReaderLifecycle.Stop();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns true on the first sighting of a suspicious observation and records it; the same
    /// observation seen next returns false and is accepted, after which callers clear the pending
    /// value.
    /// </summary>
    private bool ShouldQuarantineSuccessfulSnapshotLocked(
        CodexUsageSnapshot snapshot,
        CodexUsageReadScope usageReadScope)
    {
        if (!IsSuspiciousIsolatedSevenDayFullUsageLocked(snapshot))
        {
            return false;
        }

        var observation = SuspiciousUsageObservation.From(snapshot, usageReadScope);
        if (_pendingSuspiciousUsageObservation == observation)
        {
            return false;
        }

        _pendingSuspiciousUsageObservation = observation;
        return true;
    }

    /// <summary>
    /// Suspicious means an app-server reading with a seven-day secondary window at 100% or more, a
    /// primary of at most 10% or none, and no trusted lead-in.
    /// </summary>
    private bool IsSuspiciousIsolatedSevenDayFullUsageLocked(CodexUsageSnapshot snapshot)
    {
        if (snapshot.UsageDataStatus != CodexUsageDataStatus.AppServerRateLimits)
        {
            return false;
        }

        if ((snapshot.SecondaryWindowMinutes ?? 0) != CodexRateLimitWindowNormalizer.SevenDayWindowMinutes)
        {
            return false;
        }

        if (!snapshot.SecondaryUsedPercent.HasValue || snapshot.SecondaryUsedPercent.Value < 100.0)
        {
            return false;
        }

        if (snapshot.PrimaryUsedPercent.HasValue
            && snapshot.PrimaryUsedPercent.Value > SuspiciousSevenDayPrimaryUsageThreshold)
        {
            return false;
        }

        // There is no lead-in without a prior success from the same source at the same read
        // boundary.
        if (_lastSuccessfulRefreshUtc <= DateTime.MinValue
            || !_lastSnapshot.HasUsageData
            || _lastSnapshot.UsageDataStatus != CodexUsageDataStatus.AppServerRateLimits
            || _lastSnapshot.UsageReadBoundaryUtc != snapshot.UsageReadBoundaryUtc)
        {
            return true;
        }

        if (_lastSnapshot.SecondaryUsedPercent is null)
        {
            return true;
        }

        // Example: previous secondary 95% then 100% with primary 5% is accepted at once; previous
        // 40% makes it suspicious.
        return _lastSnapshot.SecondaryUsedPercent.Value < TrustedSevenDayFullUsageLeadInThreshold;
    }

    /// <summary>
    /// Identity of a suspicious reading; record struct equality compares all six fields. Usage
    /// percentages are not included, so a repeat with different percentages but the same
    /// boundaries, plan and windows counts as the same observation.
    /// </summary>
    private readonly record struct SuspiciousUsageObservation(
        DateTime? SwitchBoundaryUtc,
        bool SuppressUsage,
        DateTime? SnapshotBoundaryUtc,
        string? PlanType,
        int? PrimaryWindowMinutes,
        int? SecondaryWindowMinutes)
    {
        public static SuspiciousUsageObservation From(
            CodexUsageSnapshot snapshot,
            CodexUsageReadScope usageReadScope)
        {
            return new SuspiciousUsageObservation(
                usageReadScope.SwitchBoundaryUtc,
                usageReadScope.SuppressUsage,
                snapshot.UsageReadBoundaryUtc,
                snapshot.PlanType,
                snapshot.PrimaryWindowMinutes,
                snapshot.SecondaryWindowMinutes);
        }
    }
}
