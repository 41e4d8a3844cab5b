/*
 * Combines an ordered list of usage snapshot sources into one reader: each read tries the sources
 * in order and returns the first snapshot, or an unavailable snapshot built from the current read
 * scope. Start, Stop and live-update pauses are passed to every source that supports them.
 * Snapshot events from sources are forwarded unless usage is suppressed or the snapshot predates
 * the scope's switch boundary. The last authoritative read outcome and rate-limits result are
 * stored under one lock and updated by both reads and live events. When shadow diagnostics are
 * enabled, later sources are read as well and the first disagreement is recorded; a thin timer
 * factory wrapping System.Threading.Timer sits alongside.
 */
namespace ResourceRadar.AiProviders.Codex;

internal sealed partial class CodexCompositeUsageSnapshotReader :
    ICodexUsageSnapshotReader,
    ICodexUsageSnapshotReaderLifecycle,
    ICodexUsageSnapshotReaderUpdateNotifier,
    ICodexUsageSnapshotReaderLiveUpdateControl,
    ICodexUsageReadScopeAccessor,
    ICodexUsageInitialPollHint,
    ICodexAuthoritativeUsageReadOutcomeProvider,
    ICodexRateLimitsReadResultProvider
{
    private readonly CodexCredentialProvider? _credentialProvider;
    /// <summary>
    /// Guards both stored results; every getter and setter below takes this same lock, so readers
    /// see the latest value written by Read or a live event.
    /// </summary>
    private readonly object _authoritativeReadOutcomeLock = new();
    /// <summary>
    /// Order matters: Read returns the first source that yields a snapshot, and shadow diagnostics
    /// compare only against sources after the selected one.
    /// </summary>
    private readonly IReadOnlyList<ICodexUsageSnapshotSource> _sources;
    private readonly Func<DateTime> _utcNow;
    private readonly bool _delayInitialPoll;
    private CodexAuthoritativeUsageReadOutcome _lastAuthoritativeReadOutcome;
    private CodexAppServerRateLimitsReadResult? _lastRateLimitsReadResult;

    public CodexCompositeUsageSnapshotReader(
        CodexCredentialProvider? credentialProvider,
        ICodexUsageSnapshotSourceProvider sourceProvider,
        Func<DateTime> utcNow)
    {
        _credentialProvider = credentialProvider;
        // The source list is fetched once; a null list is rejected, while an empty list makes
        // every Read return an unavailable snapshot.
        _sources = (sourceProvider ?? throw new ArgumentNullException(nameof(sourceProvider)))
            .GetSources()
            ?? throw new ArgumentException("Source provider returned null sources.", nameof(sourceProvider));
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));

        foreach (ICodexUsageSnapshotSource source in _sources)
        {
            if (source is ICodexUsageSnapshotSourceUpdateNotifier updateNotifier)
            {
                // No unsubscribe happens in this class, so each notifying source keeps a reference
                // to this reader.
                updateNotifier.SnapshotAvailable += OnSourceSnapshotAvailable;
            }

            if (source is CodexAppServerUsageSnapshotSource)
            {
                // Set only during construction, so the flag is fixed for the reader's lifetime;
                // any app-server source anywhere in the list turns it on.
                _delayInitialPoll = true;
            }
        }
    }

    public event EventHandler<CodexUsageSnapshotAvailableEventArgs>? SnapshotAvailable;
    public bool DelayInitialPoll => _delayInitialPoll;

    public CodexAuthoritativeUsageReadOutcome GetLastAuthoritativeReadOutcome()
    {
        lock (_authoritativeReadOutcomeLock)
        {
            return _lastAuthoritativeReadOutcome;
        }
    }

    public CodexAppServerRateLimitsReadResult? GetLastRateLimitsReadResult()
    {
        lock (_authoritativeReadOutcomeLock)
        {
            return _lastRateLimitsReadResult;
        }
    }

    public void Start()
    {
        foreach (ICodexUsageSnapshotSource source in _sources)
        {
            if (source is ICodexUsageSnapshotSourceLifecycle lifecycle)
            {
                lifecycle.Start();
            }
        }
    }

    public void Stop()
    {
        foreach (ICodexUsageSnapshotSource source in _sources)
        {
            if (source is ICodexUsageSnapshotSourceLifecycle lifecycle)
            {
                lifecycle.Stop();
            }
        }
    }

    /// <summary>
    /// Each pausable source hands back its own lease, and disposing the returned composite releases
    /// them all once; with no pausable sources the composite wraps an empty list and disposing it
    /// does nothing.
    /// </summary>
    public IDisposable PauseLiveUpdates()
    {
        List<IDisposable> leases = [];
        foreach (ICodexUsageSnapshotSource source in _sources)
        {
            if (source is ICodexUsageSnapshotSourceLiveUpdateControl liveUpdateControl)
            {
                leases.Add(liveUpdateControl.PauseLiveUpdates());
            }
        }

        return new CompositeLiveUpdatePauseLease(leases);
    }

    public CodexUsageReadScope GetUsageReadScope()
    {
        return CodexUsageReadScopeResolver.Resolve(_credentialProvider);
    }

    public CodexUsageSnapshot Read(CodexUsageRefreshOptions refreshOptions)
    {
        // Runs before the scope is resolved, since the resolver receives this same credential
        // provider.
        if (_credentialProvider is not null && refreshOptions.InvalidateCredentialCache)
        {
            _credentialProvider.InvalidateCache();
        }

        CodexUsageReadScope usageReadScope = GetUsageReadScope();
        // No source is queried here, and both stored results are cleared so the getters do not
        // keep reporting values from an earlier scope.
        if (usageReadScope.SuppressUsage)
        {
            SetLastAuthoritativeReadOutcome(default);
            SetLastRateLimitsReadResult(null);
            return CodexUsageSnapshotFactory.CreateUnavailable(usageReadScope);
        }

        CodexUsageSnapshotSourceContext context = new(
            _credentialProvider,
            usageReadScope,
            refreshOptions,
            NormalizeUtc(_utcNow()));
        // These track the latest value reported by any provider source up to the one that returns.
        // Example: source A implements the providers but has no snapshot, source B implements
        // neither and has one; the stored outcome then comes from A.
        CodexAuthoritativeUsageReadOutcome lastAuthoritativeReadOutcome = default;
        CodexAppServerRateLimitsReadResult? lastRateLimitsReadResult = null;
        for (int sourceIndex = 0; sourceIndex < _sources.Count; sourceIndex++)
        {
            ICodexUsageSnapshotSource source = _sources[sourceIndex];
            // Provider values are fetched after TryRead so they describe this attempt.
            CodexUsageSnapshotSourceReadResult sourceReadResult = source.TryRead(context);
            if (source is ICodexAuthoritativeUsageReadOutcomeProvider authoritativeReadOutcomeProvider)
            {
                lastAuthoritativeReadOutcome = authoritativeReadOutcomeProvider.GetLastAuthoritativeReadOutcome();
            }
            if (source is ICodexRateLimitsReadResultProvider rateLimitsReadResultProvider)
            {
                lastRateLimitsReadResult = rateLimitsReadResultProvider.GetLastRateLimitsReadResult();
            }

            // First snapshot wins; later sources are only read again by shadow diagnostics.
            if (sourceReadResult.HasSnapshot)
            {
                SetLastAuthoritativeReadOutcome(lastAuthoritativeReadOutcome);
                SetLastRateLimitsReadResult(lastRateLimitsReadResult);
                RecordShadowMismatchDiagnostics(
                    sourceReadResult.Snapshot,
                    sourceIndex,
                    context,
                    refreshOptions.Origin,
                    trigger: "read");
                return sourceReadResult.Snapshot;
            }
        }

        // No source produced a snapshot, but whatever the providers reported is still published
        // before returning unavailable.
        SetLastAuthoritativeReadOutcome(lastAuthoritativeReadOutcome);
        SetLastRateLimitsReadResult(lastRateLimitsReadResult);
        return CodexUsageSnapshotFactory.CreateUnavailable(usageReadScope);
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        // Local and Unspecified kinds both go through ToUniversalTime, which treats Unspecified as
        // local time.
        return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
    }

    private void SetLastAuthoritativeReadOutcome(CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome)
    {
        lock (_authoritativeReadOutcomeLock)
        {
            _lastAuthoritativeReadOutcome = authoritativeReadOutcome;
        }
    }

    private void SetLastRateLimitsReadResult(CodexAppServerRateLimitsReadResult? rateLimitsReadResult)
    {
        lock (_authoritativeReadOutcomeLock)
        {
            _lastRateLimitsReadResult = rateLimitsReadResult;
        }
    }

    private void OnSourceSnapshotAvailable(object? sender, CodexUsageSnapshotAvailableEventArgs e)
    {
        // Resolved per event, because live snapshots arrive outside Read and the scope may have
        // changed since.
        CodexUsageReadScope usageReadScope = GetUsageReadScope();
        if (usageReadScope.SuppressUsage)
        {
            return;
        }

        if (ShouldSuppressSnapshotForBoundary(e.Snapshot, usageReadScope.SwitchBoundaryUtc))
        {
            return;
        }

        DateTime readAtUtc = NormalizeUtc(_utcNow());
        // The forwarded copy carries the current boundary, which may be null.
        CodexUsageSnapshot snapshot = e.Snapshot with { UsageReadBoundaryUtc = usageReadScope.SwitchBoundaryUtc };
        // A sender not found in the list yields -1; diagnostics are skipped, but the snapshot is
        // still forwarded.
        int sourceIndex = FindSourceIndex(sender);
        if (sourceIndex >= 0)
        {
            RecordShadowMismatchDiagnostics(
                snapshot,
                sourceIndex,
                new CodexUsageSnapshotSourceContext(
                    _credentialProvider,
                    usageReadScope,
                    default,
                    readAtUtc),
                CodexUsageRefreshOrigin.Unknown,
                trigger: "live");
        }

        // Only the rate-limits result is refreshed on live events; the authoritative outcome keeps
        // the value from the last Read.
        if (sender is ICodexRateLimitsReadResultProvider rateLimitsReadResultProvider)
        {
            SetLastRateLimitsReadResult(rateLimitsReadResultProvider.GetLastRateLimitsReadResult());
        }

        // Raised synchronously inside the source's own event callback.
        SnapshotAvailable?.Invoke(this, new CodexUsageSnapshotAvailableEventArgs(snapshot));
    }

    private static bool ShouldSuppressSnapshotForBoundary(
        CodexUsageSnapshot snapshot,
        DateTime? switchBoundaryUtc)
    {
        // Without a boundary nothing is filtered.
        if (!switchBoundaryUtc.HasValue)
        {
            return false;
        }

        // With no observation time the snapshot cannot be shown to follow the boundary, so it is
        // dropped.
        if (!snapshot.RateLimitsObservedAtUtc.HasValue)
        {
            return true;
        }

        // Only strictly earlier snapshots are dropped: with a boundary of 12:00, one observed at
        // 11:59 is suppressed and one observed at 12:00 is forwarded.
        return snapshot.RateLimitsObservedAtUtc.Value < switchBoundaryUtc.Value;
    }

    private void RecordShadowMismatchDiagnostics(
        CodexUsageSnapshot selectedSnapshot,
        int selectedSourceIndex,
        CodexUsageSnapshotSourceContext context,
        CodexUsageRefreshOrigin origin,
        string trigger)
    {
        // Diagnostics cost an extra TryRead per later source, so they run only when capture is
        // enabled and the selected snapshot has usage data.
        if (!selectedSnapshot.HasUsageData || !CodexRefreshDiagnostics.ShouldCaptureShadowDiagnostics())
        {
            return;
        }

        for (int sourceIndex = selectedSourceIndex + 1; sourceIndex < _sources.Count; sourceIndex++)
        {
            ICodexUsageSnapshotSource shadowSource = _sources[sourceIndex];
            CodexUsageSnapshotSourceReadResult sourceReadResult = shadowSource.TryRead(context);
            // Shadows without a usage-bearing snapshot are skipped, and the loop moves to the next
            // source.
            if (!sourceReadResult.HasSnapshot || !sourceReadResult.Snapshot.HasUsageData)
            {
                continue;
            }

            string? detail = TryBuildSnapshotMismatchDetail(
                trigger,
                _sources[selectedSourceIndex],
                selectedSnapshot,
                shadowSource,
                sourceReadResult.Snapshot);
            // The first usable shadow decides: if it matches, the method stops without recording;
            // if it differs, exactly one event is recorded.
            if (detail is null)
            {
                return;
            }

            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = context.ReadAtUtc,
                Kind = CodexRefreshDiagnosticKind.SnapshotMismatch,
                Origin = origin,
                SessionStatus = selectedSnapshot.SessionStatus,
                UsageDataStatus = selectedSnapshot.UsageDataStatus,
                RateLimitsObservedAtUtc = selectedSnapshot.RateLimitsObservedAtUtc,
                LatestTokenActivityAtUtc = selectedSnapshot.LatestTokenActivityAtUtc,
                Detail = detail,
            });
            return;
        }
    }

    private int FindSourceIndex(object? sender)
    {
        for (int sourceIndex = 0; sourceIndex < _sources.Count; sourceIndex++)
        {
            if (ReferenceEquals(_sources[sourceIndex], sender))
            {
                return sourceIndex;
            }
        }

        return -1;
    }

    private static string? TryBuildSnapshotMismatchDetail(
        string trigger,
        ICodexUsageSnapshotSource selectedSource,
        CodexUsageSnapshot selectedSnapshot,
        ICodexUsageSnapshotSource shadowSource,
        CodexUsageSnapshot shadowSnapshot)
    {
        List<string> differences = [];
        // Only these seven fields count as differences; status and plan type appear in the detail
        // text but never trigger a mismatch alone.
        AddSnapshotDifference(differences, "observedAtUtc", selectedSnapshot.RateLimitsObservedAtUtc, shadowSnapshot.RateLimitsObservedAtUtc);
        AddSnapshotDifference(differences, "primaryUsedPercent", selectedSnapshot.PrimaryUsedPercent, shadowSnapshot.PrimaryUsedPercent);
        AddSnapshotDifference(differences, "primaryResetsAtUtc", selectedSnapshot.PrimaryResetsAtUtc, shadowSnapshot.PrimaryResetsAtUtc);
        AddSnapshotDifference(differences, "primaryWindowMinutes", selectedSnapshot.PrimaryWindowMinutes, shadowSnapshot.PrimaryWindowMinutes);
        AddSnapshotDifference(differences, "secondaryUsedPercent", selectedSnapshot.SecondaryUsedPercent, shadowSnapshot.SecondaryUsedPercent);
        AddSnapshotDifference(differences, "secondaryResetsAtUtc", selectedSnapshot.SecondaryResetsAtUtc, shadowSnapshot.SecondaryResetsAtUtc);
        AddSnapshotDifference(differences, "secondaryWindowMinutes", selectedSnapshot.SecondaryWindowMinutes, shadowSnapshot.SecondaryWindowMinutes);

        if (differences.Count == 0)
        {
            return null;
        }

        return FormattableString.Invariant(
            $"trigger={trigger}, selectedSource={ResolveDiagnosticSourceName(selectedSource)}, shadowSource={ResolveDiagnosticSourceName(shadowSource)}, selectedUsageStatus={selectedSnapshot.UsageDataStatus}, shadowUsageStatus={shadowSnapshot.UsageDataStatus}, selectedPlanType={FormatMetadataValue(selectedSnapshot.PlanType)}, shadowPlanType={FormatMetadataValue(shadowSnapshot.PlanType)}, differences={string.Join("; ", differences)}");
    }

    private static void AddSnapshotDifference<T>(
        ICollection<string> differences,
        string fieldName,
        T? selectedValue,
        T? shadowValue)
        where T : struct, IEquatable<T>
    {
        // Two nulls count as equal; null against a value counts as different.
        if (Nullable.Equals(selectedValue, shadowValue))
        {
            return;
        }

        // For example, selected 42 and shadow 40 give "primaryUsedPercent:42!=40".
        differences.Add(FormattableString.Invariant($"{fieldName}:{FormatSnapshotValue(selectedValue)}!={FormatSnapshotValue(shadowValue)}"));
    }

    private static string ResolveDiagnosticSourceName(ICodexUsageSnapshotSource source)
    {
        // The app-server source gets a fixed label; any other source is named by its runtime type.
        return source switch
        {
            CodexAppServerUsageSnapshotSource => "app-server",
            _ => source.GetType().Name,
        };
    }

    private static string FormatMetadataValue(string? value)
    {
        // Null, empty or whitespace-only values all print as "<null>".
        return string.IsNullOrWhiteSpace(value) ? "<null>" : value;
    }

    private static string FormatSnapshotValue<T>(T? value)
        where T : struct
    {
        // Invariant formatting keeps doubles and DateTimes identical across machine locales.
        return value is T actual ? FormattableString.Invariant($"{actual}") : "<null>";
    }

    private sealed class CompositeLiveUpdatePauseLease : IDisposable
    {
        /// <summary>
        /// Cleared on the first Dispose, so further calls return early and inner leases are
        /// released once.
        /// </summary>
        private IReadOnlyList<IDisposable>? _leases;

        public CompositeLiveUpdatePauseLease(IReadOnlyList<IDisposable> leases)
        {
            _leases = leases ?? throw new ArgumentNullException(nameof(leases));
        }

        public void Dispose()
        {
            IReadOnlyList<IDisposable>? leases = _leases;
            if (leases is null)
            {
                return;
            }

            _leases = null;
            foreach (IDisposable lease in leases)
            {
                lease.Dispose();
            }
        }
    }
}

internal sealed class CodexUsageTimerFactory : ICodexUsageTimerFactory
{
     public ICodexUsageTimer Create(TimerCallback callback, object? state, int dueTimeMs, int periodMs)
     {
         // The timer starts counting as soon as it is constructed, and the state object is passed
         // to each callback.
         return new CodexUsageTimer(new System.Threading.Timer(callback, state, dueTimeMs, periodMs));
     }
 }
 
 internal sealed class CodexUsageTimer : ICodexUsageTimer
 {
     private readonly System.Threading.Timer _timer;
 
     public CodexUsageTimer(System.Threading.Timer timer)
     {
         _timer = timer;
     }
 
     public void Change(int dueTimeMs, int periodMs)
     {
         _timer.Change(dueTimeMs, periodMs);
     }
 
     public void Dispose()
     {
         _timer.Dispose();
     }
 }
