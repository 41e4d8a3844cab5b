/*
 * Polls a usage endpoint on a one-shot timer and keeps the latest quota snapshot for readers, with
 * the snapshot state guarded by one lock. Start arms the timer to fire at once. Each OnPollTick
 * resolves a quota source key from the current token, fetches usage, stores the outcome through
 * one of the TryStore methods, raises SnapshotUpdated and rearms the timer with a delay chosen by
 * that outcome. The key ties stored data to one account and plan: a changed key wipes old state,
 * and results fetched under an earlier key are refused. Rate limits add exponential backoff, and
 * user refreshes have a cooldown.
 */
using System.Diagnostics;
using ResourceRadar.Security;
using SysTimer = System.Threading.Timer;

namespace ResourceRadar.AiProviders.Claude;

public sealed class ClaudeUsageService : IDisposable
{
    /// <summary>
    /// Delay used after a success, a terminal error or an unexpected exception: 90 seconds.
    /// </summary>
    private const int DefaultPollIntervalMs = 90000;
    /// <summary>
    /// Backoff starts at 120 s, doubles per consecutive rate limit and is capped at 600 s; the
    /// count restarts when more than 120 s have passed since the previous backoff ended.
    /// </summary>
    private const double BaseBackoffSeconds = 120;
    private const double MaxBackoffSeconds = 600;
    private const double BackoffResetThresholdSeconds = 120;
    /// <summary>
    /// Quarantine check: a seven-day reading of 100 or more with a five-hour reading at or below 10
    /// is suspect, unless the last accepted snapshot for the same key was already at 90 or more.
    /// </summary>
    private const double SuspiciousFirstUseFiveHourThreshold = 10;
    private const double TrustedSevenDayFullUsageLeadInThreshold = 90;
    /// <summary>
    /// Minimum gap between accepted user refresh requests.
    /// </summary>
    private static readonly TimeSpan UserTriggerCooldown = TimeSpan.FromMinutes(4);
    /// <summary>
    /// Age of the last success after which GetSnapshot reports the data as stale.
    /// </summary>
    private static readonly TimeSpan SnapshotStaleAfter = TimeSpan.FromMinutes(15);

    private readonly ClaudeCredentialProvider _credentialProvider;
    private readonly ClaudeUsageClient _client;
    private readonly ClaudeAccountIdentityClient _accountIdentityClient;

    /// <summary>
    /// Guards the snapshots, timestamps, source keys and pending observation; _lastBackoffEndUtc
    /// and _consecutiveRateLimits are written outside it.
    /// </summary>
    private readonly object _snapshotLock = new();
    private readonly object _userTriggerLock = new();
    private readonly object _pollCancellationLock = new();
    /// <summary>
    /// Cancelled by Stop and Dispose, then swapped for a fresh source by EnsurePollingCanRun on the
    /// next Start.
    /// </summary>
    private CancellationTokenSource _pollCancellationSource = new();
    private ClaudeUsageSnapshot _lastSnapshot;
    /// <summary>
    /// Base for retained error snapshots and the reference for the quarantine check; only
    /// meaningful while _lastSuccessfulQuotaSourceKey matches the current key.
    /// </summary>
    private ClaudeUsageSnapshot _lastSuccessfulSnapshot;
    /// <summary>
    /// -1 until ScheduleNext first runs.
    /// </summary>
    private int _lastScheduledDelayMs = -1;
    private DateTime _lastCheckedUtc = DateTime.MinValue;
    private DateTime _lastBackoffEndUtc = DateTime.MinValue;
    private DateTime _lastSuccessfulPollUtc = DateTime.MinValue;
    private DateTime _lastUserTriggeredRefreshUtc = DateTime.MinValue;
    private SysTimer? _pollTimer;
    /// <summary>
    /// 1 while a poll runs; swapped atomically so at most one poll runs at a time.
    /// </summary>
    private int _isPolling;
    /// <summary>
    /// Set when a tick or credential change arrives during a poll; the running poll consumes it in
    /// its finally block and polls again at once.
    /// </summary>
    private int _pendingQuotaSourceRefresh;
    private int _consecutiveRateLimits;
    private bool _disposed;
    /// <summary>
    /// Key of the credential source as last observed; stores carrying any other key are refused.
    /// </summary>
    private string? _lastObservedQuotaSourceKey;
    private string? _lastSuccessfulQuotaSourceKey;
    /// <summary>
    /// Holds the key of a first suspicious reading, so a second suspicious reading for the same key
    /// is accepted.
    /// </summary>
    private SuspiciousUsageObservation? _pendingSuspiciousUsageObservation;

    public event EventHandler? SnapshotUpdated;

    public ClaudeUsageService(ClaudeCredentialProvider credentialProvider)
        : this(credentialProvider, null, null, null)
    {
    }

    public ClaudeUsageService(ClaudeCredentialProvider credentialProvider, SettingsService? settingsService)
        : this(credentialProvider, settingsService, null, null)
    {
    }

    internal ClaudeUsageService(
        ClaudeCredentialProvider credentialProvider,
        SettingsService? settingsService,
        ClaudeUsageClient? client,
        ClaudeAccountIdentityClient? accountIdentityClient = null)
    {
        // The two public constructors pass null clients, so default clients are created here.
        _credentialProvider = credentialProvider ?? throw new ArgumentNullException(nameof(credentialProvider));
        _client = client ?? new ClaudeUsageClient();
        _accountIdentityClient = accountIdentityClient ?? new ClaudeAccountIdentityClient();
    }

    public ClaudeUsageSnapshot GetSnapshot()
    {
        lock (_snapshotLock)
        {
            // Stale only when the stored snapshot claims availability and the last success is over
            // 15 minutes old; e.g. success at 10:00 and a read at 10:16 returns "Data stale" with
            // ErrorKind None.
            if (_lastSnapshot.IsAvailable
                && _lastSuccessfulPollUtc > DateTime.MinValue
                && DateTime.UtcNow - _lastSuccessfulPollUtc > SnapshotStaleAfter)
            {
                var stale = _lastSnapshot;
                stale.IsAvailable = false;
                stale.ErrorKind = ClaudeUsageErrorKind.None;
                stale.ErrorMessage = "Data stale";
                stale.QuotaReadPath = ClaudeQuotaReadPath.RetainedSnapshot;
                return stale;
            }

            return _lastSnapshot;
        }
    }

    public bool TryGetLatestSnapshot(out ClaudeUsageSnapshot snapshot)
    {
        snapshot = GetSnapshot();
        // The snapshot is returned either way; true only when no poll is running and at least one
        // poll has begun.
        return Volatile.Read(ref _isPolling) == 0 && GetLastCheckedUtc() is not null;
    }

    public bool IsConfigured => _credentialProvider.HasValidToken;

    public bool IsAvailable => GetSnapshot().IsAvailable;

    public DateTime? GetLastSuccessfulPollUtc()
    {
        lock (_snapshotLock)
        {
            return _lastSuccessfulPollUtc > DateTime.MinValue ? _lastSuccessfulPollUtc : null;
        }
    }

    public DateTime? GetBackoffUntilUtc()
    {
        // Read without a lock; null once the backoff end has passed.
        var until = _lastBackoffEndUtc;
        return until > DateTime.UtcNow ? until : null;
    }

    public DateTime? GetUserTriggerCooldownUntilUtc()
    {
        lock (_userTriggerLock)
        {
            // Null before any accepted user refresh, and again once the four minutes have run out.
            if (_lastUserTriggeredRefreshUtc <= DateTime.MinValue)
            {
                return null;
            }

            var cooldownUntilUtc = _lastUserTriggeredRefreshUtc + UserTriggerCooldown;
            return cooldownUntilUtc > DateTime.UtcNow ? cooldownUntilUtc : null;
        }
    }

    public DateTime GetCurrentUtcNow() => DateTime.UtcNow;

    public DateTime? GetLastCheckedUtc()
    {
        lock (_snapshotLock)
        {
            return _lastCheckedUtc > DateTime.MinValue ? _lastCheckedUtc : null;
        }
    }

    /// <summary>
    /// The delay last passed to the timer, or -1 if nothing was scheduled yet.
    /// </summary>
    internal int LastScheduledDelayMs => Volatile.Read(ref _lastScheduledDelayMs);

    // ── Poll loop ────────────────────────────────────────────────────────────

    public void Start()
    {
        if (_disposed)
        {
            return;
        }

        // After a Stop the token source is cancelled; a fresh one is needed or the new polls would
        // stop at their first cancellation check.
        EnsurePollingCanRun();
        _pollTimer?.Dispose();
        // Due at 0 with no period, so it fires once right away; each tick rearms the timer through
        // ScheduleNext. Any earlier timer is disposed first so two timers never poll.
        _pollTimer = new SysTimer(OnPollTick, null, 0, Timeout.Infinite);
    }

    public void Stop()
    {
        // Disarms the timer, then cancels the token so an in-flight poll stores, publishes and
        // schedules nothing further.
        _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        CancelActivePollOperations();
    }

    public bool TriggerImmediatePoll()
    {
        if (_disposed)
        {
            return false;
        }

        // Refused during rate-limit backoff so a manual poll cannot cut the wait short.
        if (_lastBackoffEndUtc > DateTime.UtcNow)
        {
            return false;
        }

        try
        {
            if (_pollTimer is null)
            {
                return false;
            }

            // Moves the next tick to now; if a poll is running, that tick sets the pending flag
            // instead of polling.
            _pollTimer.Change(0, Timeout.Infinite);
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    public bool TryUserTriggerRefresh(string origin, Func<bool>? onAccepted = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(origin);
        // With no callback, any request outside the cooldown is accepted; this method starts no
        // poll itself.
        onAccepted ??= () => true;

        if (_disposed)
        {
            return false;
        }

        var now = DateTime.UtcNow;

        lock (_userTriggerLock)
        {
            if (_lastUserTriggeredRefreshUtc > DateTime.MinValue
                && now - _lastUserTriggeredRefreshUtc < UserTriggerCooldown)
            {
                return false;
            }

            // The callback runs under the lock, so two concurrent requests cannot both pass the
            // cooldown check; a false result leaves the cooldown unstarted.
            if (!onAccepted())
            {
                return false;
            }

            // The cooldown runs from the accepted request; e.g. accepted at 12:00, the next is
            // accepted no earlier than 12:04.
            _lastUserTriggeredRefreshUtc = now;
            return true;
        }
    }

    internal void HandleCredentialSourceChanged()
    {
        if (_disposed)
        {
            return;
        }

        // Cached credentials are dropped first so GetAccessToken reads the changed source.
        _credentialProvider.InvalidateCredentialCache();
        _credentialProvider.TryClearLocalRejectionsForChangedClaudeCodeCredential();
        var token = _credentialProvider.GetAccessToken();
        // Blocks on the identity lookup, unlike the poll path.
        var quotaSourceKey = ResolveQuotaSourceKey(token);

        // Unchanged key: nothing to do; otherwise the snapshot state has already been wiped.
        if (!TryApplyQuotaSourceKey(quotaSourceKey))
        {
            return;
        }

        // A poll running now holds the old key and its stores will be refused; this flag makes it
        // poll again once it finishes.
        Interlocked.Exchange(ref _pendingQuotaSourceRefresh, 1);
        SnapshotUpdated?.Invoke(this, EventArgs.Empty);

        // Compare-and-exchange with equal values only reads the flag; when idle the next poll is
        // scheduled at once.
        if (Interlocked.CompareExchange(ref _isPolling, 1, 1) == 0)
        {
            ScheduleNext(0);
        }
    }

    internal void ClearSnapshotsAfterCredentialRecovery()
    {
        if (_disposed)
        {
            return;
        }

        _credentialProvider.InvalidateCredentialCache();
        _credentialProvider.TryClearLocalRejectionsForChangedClaudeCodeCredential();
        var token = _credentialProvider.GetAccessToken();
        var quotaSourceKey = ResolveQuotaSourceKey(token);

        // forceClearSnapshot wipes state even when the key is unchanged, so listeners are told
        // after every recovery.
        if (TryResetQuotaSourceSnapshot(quotaSourceKey, forceClearSnapshot: true))
        {
            SnapshotUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    private async void OnPollTick(object? state)
    {
        if (_disposed)
        {
            return;
        }

        // A tick during a running poll does not run concurrently; it only asks for another poll
        // afterwards.
        if (Interlocked.CompareExchange(ref _isPolling, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _pendingQuotaSourceRefresh, 1);
            return;
        }

        // Captured once, so a Stop followed by Start still leaves this poll cancelled while new
        // polls get the fresh token.
        var cancellationToken = GetPollingCancellationToken();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Cleared before any work, so only requests arriving during this poll cause a
            // follow-up.
            Interlocked.Exchange(ref _pendingQuotaSourceRefresh, 0);

            lock (_snapshotLock)
            {
                // Stamped at the attempt's start; each store copies it into LastChecked.
                _lastCheckedUtc = DateTime.UtcNow;
            }

            _credentialProvider.InvalidateCredentialCache();
            var status = _credentialProvider.InspectStatus();
            var token = _credentialProvider.GetAccessToken();

            // The key is resolved before fetching and passed to every store, so results from a
            // source that changed mid-poll are refused.
            var resolvedQuotaSourceKey = await ResolveQuotaSourceKeyAsync(token, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Wipes stored state when the account or plan differs from the last one observed.
            TryApplyQuotaSourceKey(resolvedQuotaSourceKey);

            // No credentials of any kind: a neutral "Not connected" with no error, retried after
            // 60 s.
            if (status.Kind == ClaudeCredentialStatusKind.None && !status.HasClaudeCredentialsFile)
            {
                if (TryStoreCurrentSnapshot(
                    new() { ErrorKind = ClaudeUsageErrorKind.None, ErrorMessage = "Not connected" },
                    cancellationToken,
                    resolvedQuotaSourceKey))
                {
                    PublishSnapshotUpdated(cancellationToken);
                }

                ScheduleNext(60000, cancellationToken);
                return;
            }

            // Credentials exist but yield no token; shown as a request failure and retried after
            // 60 s.
            if (token is null)
            {
                if (TryStoreCurrentSnapshot(
                    new() { ErrorKind = ClaudeUsageErrorKind.RequestFailed, ErrorMessage = "No token" },
                    cancellationToken,
                    resolvedQuotaSourceKey))
                {
                    PublishSnapshotUpdated(cancellationToken);
                }

                ScheduleNext(60000, cancellationToken);
                return;
            }

            var result = await _client.FetchUsageAsync(token, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            result.QuotaReadPath = ClaudeQuotaReadPath.BackgroundServiceSnapshot;

            // Key changed during the fetch: the result is dropped and the new source is polled at
            // once.
            if (!IsQuotaSourceCurrent(resolvedQuotaSourceKey))
            {
                ScheduleNext(0, cancellationToken);
                return;
            }

            if (result.IsAvailable)
            {
                // The store may be refused by quarantine; the normal interval still applies, and
                // the rate-limit count is reset only on an accepted store.
                if (TryStoreSuccessfulSnapshot(result, cancellationToken, resolvedQuotaSourceKey))
                {
                    _consecutiveRateLimits = 0;
                    PublishSnapshotUpdated(cancellationToken);
                }

                ScheduleNext(DefaultPollIntervalMs, cancellationToken);
                return;
            }

            // Token, scope, access and billing errors replace the current snapshot outright rather
            // than keeping older data.
            if (result.ErrorKind == ClaudeUsageErrorKind.TokenExpired)
            {
                if (TryStoreCurrentSnapshot(result, cancellationToken, resolvedQuotaSourceKey))
                {
                    PublishSnapshotUpdated(cancellationToken);
                }

                ScheduleNext(DefaultPollIntervalMs, cancellationToken);
                return;
            }

            if (result.ErrorKind == ClaudeUsageErrorKind.InsufficientScope
                || result.ErrorKind == ClaudeUsageErrorKind.Forbidden
                || result.ErrorKind == ClaudeUsageErrorKind.BillingStatus)
            {
                if (result.ErrorKind == ClaudeUsageErrorKind.InsufficientScope)
                {
                    result.ErrorMessage = "user:profile and user:inference scopes required";
                }
                if (TryStoreCurrentSnapshot(result, cancellationToken, resolvedQuotaSourceKey))
                {
                    PublishSnapshotUpdated(cancellationToken);
                }

                ScheduleNext(DefaultPollIntervalMs, cancellationToken);
                return;
            }

            if (result.ErrorKind == ClaudeUsageErrorKind.RateLimited)
            {
                bool hadPreviousSuccess;
                lock (_snapshotLock) { hadPreviousSuccess = _lastSuccessfulPollUtc > DateTime.MinValue; }

                // Header fallback is tried only when nothing successful has been stored, since
                // otherwise the last success can be retained.
                if (!hadPreviousSuccess)
                {
                    // Re-reads the token in case it changed, falling back to the one already used.
                    var currentToken = _credentialProvider.GetAccessToken() ?? token;
                    if (!string.IsNullOrEmpty(currentToken))
                    {
                        var headerSnapshot = await _client.FetchUsageViaHeadersAsync(currentToken, cancellationToken).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();
                        headerSnapshot.QuotaReadPath = ClaudeQuotaReadPath.HeaderFallback;

                        if (!IsQuotaSourceCurrent(resolvedQuotaSourceKey))
                        {
                            ScheduleNext(0, cancellationToken);
                            return;
                        }

                        if (headerSnapshot.IsAvailable)
                        {
                            if (TryStoreSuccessfulSnapshot(headerSnapshot, cancellationToken, resolvedQuotaSourceKey))
                            {
                                _consecutiveRateLimits = 0;
                                PublishSnapshotUpdated(cancellationToken);
                            }

                            ScheduleNext(DefaultPollIntervalMs, cancellationToken);
                            return;
                        }

                        // Failures that settle the state are stored as current; other outcomes,
                        // such as 401, 403 or 429, fall through to backoff.
                        if (ShouldPropagateHeaderFallbackFailure(headerSnapshot, _client.LastHeaderStatusCode))
                        {
                            if (headerSnapshot.ErrorKind == ClaudeUsageErrorKind.InsufficientScope)
                            {
                                headerSnapshot.ErrorMessage = "user:profile and user:inference scopes required";
                            }

                            if (TryStoreCurrentSnapshot(headerSnapshot, cancellationToken, resolvedQuotaSourceKey))
                            {
                                PublishSnapshotUpdated(cancellationToken);
                            }
                            ScheduleNext(DefaultPollIntervalMs, cancellationToken);
                            return;
                        }
                    }
                }

                // E.g. a rate limit 60 s after the previous backoff ended keeps counting; one 200
                // s after restarts at 1.
                if ((DateTime.UtcNow - _lastBackoffEndUtc).TotalSeconds > BackoffResetThresholdSeconds)
                {
                    _consecutiveRateLimits = 0;
                }

                _consecutiveRateLimits++;
                // Count 1 gives 120 s, 2 gives 240 s, 3 gives 480 s, 4 gives 960 s capped to 600
                // s.
                var backoffSeconds = Math.Min(
                    BaseBackoffSeconds * Math.Pow(2, _consecutiveRateLimits - 1),
                    MaxBackoffSeconds);
                _lastBackoffEndUtc = DateTime.UtcNow.AddSeconds(backoffSeconds);

                // Keeps the last successful data for this key when there is any, marked
                // unavailable with the rate-limit message.
                if (TryStoreRetainedSnapshot(
                    ClaudeUsageErrorKind.RateLimited,
                    hadPreviousSuccess ? "Rate limited. Showing last successful snapshot." : "Rate limited. Waiting before retry.",
                    cancellationToken,
                    resolvedQuotaSourceKey))
                {
                    PublishSnapshotUpdated(cancellationToken);
                }

                // The next poll waits out the whole backoff; e.g. 240 s becomes 240000 ms.
                ScheduleNext((int)(backoffSeconds * 1000), cancellationToken);
                return;
            }

            // Any other failure keeps the last success for this key, falling back to "Connection
            // error" when no message came back.
            if (TryStoreRetainedSnapshot(result.ErrorKind, result.ErrorMessage ?? "Connection error", cancellationToken, resolvedQuotaSourceKey))
            {
                PublishSnapshotUpdated(cancellationToken);
            }

            ScheduleNext(DefaultPollIntervalMs, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (_disposed || cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged and polling continues at the normal interval.
            Debug.WriteLine($"ClaudeUsage poll failed: {ex.Message}");
            ScheduleNext(DefaultPollIntervalMs, cancellationToken);
        }
        finally
        {
            // Cleared before the pending check, so the follow-up tick is not treated as
            // overlapping.
            Interlocked.Exchange(ref _isPolling, 0);

            // Consumes at most one pending request, and only while not stopped or disposed.
            if (!_disposed
                && !GetPollingCancellationToken().IsCancellationRequested
                && Interlocked.Exchange(ref _pendingQuotaSourceRefresh, 0) == 1)
            {
                ScheduleNext(0);
            }
        }
    }

    /// <summary>
    /// Resets state only when the key differs from the last observed one.
    /// </summary>
    private bool TryApplyQuotaSourceKey(string? quotaSourceKey) =>
        TryResetQuotaSourceSnapshot(quotaSourceKey, forceClearSnapshot: false);

    private readonly record struct SuspiciousUsageObservation(string? QuotaSourceKey);

    /// <summary>
    /// Records the new key and clears both snapshots, the success key, time and pending
    /// observation, plus backoff state; true when a reset happened.
    /// </summary>
    private bool TryResetQuotaSourceSnapshot(string? quotaSourceKey, bool forceClearSnapshot)
    {
        lock (_snapshotLock)
        {
            if (!forceClearSnapshot
                && string.Equals(_lastObservedQuotaSourceKey, quotaSourceKey, StringComparison.Ordinal))
            {
                return false;
            }

            _lastObservedQuotaSourceKey = quotaSourceKey;
            _lastSnapshot = default;
            _lastSuccessfulSnapshot = default;
            _lastSuccessfulQuotaSourceKey = null;
            _lastSuccessfulPollUtc = DateTime.MinValue;
            _pendingSuspiciousUsageObservation = null;
        }

        _consecutiveRateLimits = 0;
        _lastBackoffEndUtc = DateTime.MinValue;
        return true;
    }

    private static bool ShouldPropagateHeaderFallbackFailure(
        ClaudeUsageSnapshot snapshot,
        System.Net.HttpStatusCode headerStatusCode)
    {
        if (snapshot.IsAvailable)
        {
            return false;
        }

        // Only settled failures propagate; RequestFailed counts only for a real non-success HTTP
        // status from the header request.
        return snapshot.ErrorKind switch
        {
            ClaudeUsageErrorKind.TokenExpired => true,
            ClaudeUsageErrorKind.InsufficientScope => true,
            ClaudeUsageErrorKind.Forbidden => true,
            ClaudeUsageErrorKind.BillingStatus => true,
            ClaudeUsageErrorKind.RequestFailed
                => IsFailedHeaderFallbackHttpStatus(headerStatusCode),
            _ => false,
        };
    }

    /// <summary>
    /// E.g. 500 or 404 counts; 0, any 2xx, 401, 403 and 429 do not.
    /// </summary>
    private static bool IsFailedHeaderFallbackHttpStatus(System.Net.HttpStatusCode statusCode) =>
        statusCode != 0
        && statusCode is < System.Net.HttpStatusCode.OK or > (System.Net.HttpStatusCode)299
        && statusCode is not (System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden
            or System.Net.HttpStatusCode.TooManyRequests);

    private async Task<string?> ResolveQuotaSourceKeyAsync(string? token, CancellationToken ct)
    {
        // No token means a null key, which still differs from any real key and resets state.
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var status = _credentialProvider.InspectStatus();
        var identity = await _accountIdentityClient.ResolveAsync(token, ct).ConfigureAwait(false);
        // The key mixes account identity with plan metadata, so a plan change under the same
        // account also wipes state.
        return BuildQuotaSourceKey(token, identity, ResolveQuotaBoundaryMetadata(status));
    }

    private string? ResolveQuotaSourceKey(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var status = _credentialProvider.InspectStatus();
        var identity = _accountIdentityClient.ResolveAsync(token, CancellationToken.None).GetAwaiter().GetResult();
        return BuildQuotaSourceKey(token, identity, ResolveQuotaBoundaryMetadata(status));
    }

    /// <summary>
    /// Yields "org|subject", using email when the subject is missing, or "token:" plus the token
    /// hash when no identity is usable; plan data is appended in both cases.
    /// </summary>
    private static string BuildQuotaSourceKey(
        string token,
        ClaudeAccountIdentity? identity,
        string? quotaBoundaryMetadata)
    {
        if (identity is not null)
        {
            var fingerprint = new ClaudeAccountFingerprint(
                identity.OrganizationId,
                identity.SubjectId ?? identity.Email);

            if (!fingerprint.IsEmpty)
            {
                return AppendQuotaBoundaryMetadata(
                    $"{fingerprint.OrgId}|{fingerprint.SubjectId}",
                    quotaBoundaryMetadata);
            }
        }

        return AppendQuotaBoundaryMetadata(
            $"token:{ClaudeAccountIdentityClient.ComputeTokenHash(token)}",
            quotaBoundaryMetadata);
    }

    private static string AppendQuotaBoundaryMetadata(string sourceKey, string? quotaBoundaryMetadata)
        => string.IsNullOrEmpty(quotaBoundaryMetadata)
            ? sourceKey
            : $"{sourceKey}|quota:{quotaBoundaryMetadata}";

    private static string? ResolveQuotaBoundaryMetadata(ClaudeCredentialStatus status)
    {
        // E.g. " Pro " and no tier give "subscription=pro;tier="; both missing gives null and no
        // quota suffix.
        var subscriptionType = NormalizeQuotaBoundaryMetadata(status.SubscriptionType);
        var rateLimitTier = NormalizeQuotaBoundaryMetadata(status.RateLimitTier);
        if (subscriptionType is null && rateLimitTier is null)
        {
            return null;
        }

        return $"subscription={subscriptionType ?? string.Empty};tier={rateLimitTier ?? string.Empty}";
    }

    private static string? NormalizeQuotaBoundaryMetadata(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();

    private bool IsQuotaSourceCurrent(string? quotaSourceKey)
    {
        lock (_snapshotLock)
        {
            // Ordinal compare; two null keys count as equal.
            return string.Equals(_lastObservedQuotaSourceKey, quotaSourceKey, StringComparison.Ordinal);
        }
    }

    // ── Token cancellation lifecycle ──────────────────────────────────────────

    private void EnsurePollingCanRun()
    {
        lock (_pollCancellationLock)
        {
            if (!_pollCancellationSource.IsCancellationRequested)
            {
                return;
            }

            var oldSource = _pollCancellationSource;
            _pollCancellationSource = new CancellationTokenSource();

            // The old source is disposed only when idle, since a running poll may still use its
            // token.
            if (Interlocked.CompareExchange(ref _isPolling, 0, 0) == 0)
            {
                oldSource.Dispose();
            }
        }
    }

    private CancellationToken GetPollingCancellationToken()
    {
        lock (_pollCancellationLock)
        {
            return _pollCancellationSource.Token;
        }
    }

    private void CancelActivePollOperations()
    {
        lock (_pollCancellationLock)
        {
            _pollCancellationSource.Cancel();
        }
    }

    /// <summary>
    /// Events are suppressed once stopped or disposed.
    /// </summary>
    private void PublishSnapshotUpdated(CancellationToken cancellationToken)
    {
        if (_disposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        SnapshotUpdated?.Invoke(this, EventArgs.Empty);
    }

    private bool TryStoreCurrentSnapshot(ClaudeUsageSnapshot snapshot, CancellationToken cancellationToken, string? quotaSourceKey)
    {
        // Checked again under the lock, since Stop or a key change can happen between the two
        // checks.
        if (_disposed || cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        lock (_snapshotLock)
        {
            if (_disposed || cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            if (!string.Equals(_lastObservedQuotaSourceKey, quotaSourceKey, StringComparison.Ordinal))
            {
                return false;
            }

            // Any stored outcome ends a pending suspicious sequence, so only back-to-back
            // suspicious readings pass quarantine.
            _pendingSuspiciousUsageObservation = null;
            snapshot.LastChecked = _lastCheckedUtc;
            _lastSnapshot = snapshot;
            return true;
        }
    }

    private bool TryStoreSuccessfulSnapshot(
        ClaudeUsageSnapshot snapshot,
        CancellationToken cancellationToken,
        string? quotaSourceKey)
    {
        if (_disposed || cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        lock (_snapshotLock)
        {
            if (_disposed || cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            if (!string.Equals(_lastObservedQuotaSourceKey, quotaSourceKey, StringComparison.Ordinal))
            {
                return false;
            }

            // A refused snapshot leaves the previous state in place for readers.
            if (ShouldQuarantineSuccessfulSnapshotLocked(snapshot, quotaSourceKey))
            {
                return false;
            }

            _pendingSuspiciousUsageObservation = null;
            // The same instant stamps Updated and restarts the staleness window.
            _lastSuccessfulPollUtc = DateTime.UtcNow;
            snapshot.LastChecked = _lastCheckedUtc;
            snapshot.Updated = _lastSuccessfulPollUtc;
            _lastSnapshot = snapshot;
            _lastSuccessfulSnapshot = snapshot;
            _lastSuccessfulQuotaSourceKey = quotaSourceKey;
            return true;
        }
    }

    private bool ShouldQuarantineSuccessfulSnapshotLocked(ClaudeUsageSnapshot snapshot, string? quotaSourceKey)
    {
        // A header-only result without seven-day data is refused until a full success exists for
        // this key.
        if (IsIncompleteHeaderFallbackWithoutSuccessfulStateLocked(snapshot, quotaSourceKey))
        {
            return true;
        }

        if (!IsSuspiciousIsolatedSevenDayFullUsageLocked(snapshot, quotaSourceKey))
        {
            return false;
        }

        // Second suspicious reading in a row for the same key: accepted as real.
        if (_pendingSuspiciousUsageObservation is { } pendingObservation
            && string.Equals(pendingObservation.QuotaSourceKey, quotaSourceKey, StringComparison.Ordinal))
        {
            return false;
        }

        // First suspicious reading: remembered and refused.
        _pendingSuspiciousUsageObservation = new SuspiciousUsageObservation(quotaSourceKey);
        return true;
    }

    private bool IsIncompleteHeaderFallbackWithoutSuccessfulStateLocked(
        ClaudeUsageSnapshot snapshot,
        string? quotaSourceKey) =>
        snapshot.IsFromHeaderFallback
        && !snapshot.HasSevenDayUtilizationData
        && (_lastSuccessfulPollUtc <= DateTime.MinValue
            || !string.Equals(_lastSuccessfulQuotaSourceKey, quotaSourceKey, StringComparison.Ordinal));

    private bool IsSuspiciousIsolatedSevenDayFullUsageLocked(ClaudeUsageSnapshot snapshot, string? quotaSourceKey)
    {
        // E.g. seven-day 100 with five-hour 5 and no prior success for this key is suspect;
        // five-hour 20 is accepted.
        if (snapshot.SevenDayUtilization < 100)
        {
            return false;
        }

        if (snapshot.FiveHourUtilization > SuspiciousFirstUseFiveHourThreshold)
        {
            return false;
        }

        if (_lastSuccessfulPollUtc <= DateTime.MinValue
            || !string.Equals(_lastSuccessfulQuotaSourceKey, quotaSourceKey, StringComparison.Ordinal))
        {
            return true;
        }

        // With a prior success for this key, suspect only when it was below 90; e.g. a jump from
        // 40 to 100 is held back, 95 to 100 is not.
        return _lastSuccessfulSnapshot.SevenDayUtilization < TrustedSevenDayFullUsageLeadInThreshold;
    }

    private bool TryStoreRetainedSnapshot(
        ClaudeUsageErrorKind errorKind,
        string errorMessage,
        CancellationToken cancellationToken,
        string? quotaSourceKey)
    {
        if (_disposed || cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        lock (_snapshotLock)
        {
            if (_disposed || cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            if (!string.Equals(_lastObservedQuotaSourceKey, quotaSourceKey, StringComparison.Ordinal))
            {
                return false;
            }

            _pendingSuspiciousUsageObservation = null;

            // Retained data is used only when the last success belongs to this same key.
            if (_lastSuccessfulPollUtc > DateTime.MinValue
                && string.Equals(_lastSuccessfulQuotaSourceKey, quotaSourceKey, StringComparison.Ordinal))
            {
                _lastSnapshot = _lastSuccessfulSnapshot with
                {
                    IsAvailable = false,
                    ErrorKind = errorKind,
                    ErrorMessage = errorMessage,
                    QuotaReadPath = ClaudeQuotaReadPath.RetainedSnapshot
                };
            }
            else
            {
                // No success to retain: an error-only snapshot.
                _lastSnapshot = new ClaudeUsageSnapshot
                {
                    ErrorKind = errorKind,
                    ErrorMessage = errorMessage
                };
            }

            return true;
        }
    }

    private void ScheduleNext(int delayMs, CancellationToken cancellationToken = default)
    {
        // A stopped or disposed service never rearms the timer.
        if (_disposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            Volatile.Write(ref _lastScheduledDelayMs, delayMs);
            // The timer may be disposed concurrently by Dispose; that exception is ignored.
            _pollTimer?.Change(delayMs, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    // ── Dispose ───────────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before cancelling, so every path checking _disposed stops storing, publishing and
        // scheduling.
        _disposed = true;
        CancelActivePollOperations();
        _pollTimer?.Dispose();
        _pollTimer = null;
        _client.Dispose();
    }
}
