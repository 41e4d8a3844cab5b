/*
 * Reads rate-limit data from an app-server client and turns it into usage snapshots, either on
 * demand through TryRead or pushed by a listener that raises SnapshotAvailable. Start activates
 * the server and subscribes to live updates, and Stop clears all read state and unsubscribes.
 * TryRead checks the started flag, activates lazily if startup has not yet succeeded, reads with
 * at most one retry, projects the payload, then stores a last read outcome and records a
 * diagnostic event. Mutable state sits behind one lock, while activation, listener start/stop and
 * client reads run outside it. PauseLiveUpdates hands out counted leases, and listening resumes
 * only after every lease is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAppServerUsageSnapshotSource
    : ICodexUsageSnapshotSource,
      ICodexUsageSnapshotSourceLifecycle,
      ICodexUsageSnapshotSourceUpdateNotifier,
      ICodexUsageSnapshotSourceLiveUpdateControl,
      ICodexAuthoritativeUsageReadOutcomeProvider,
      ICodexRateLimitsReadResultProvider
{
    /// <summary>
    /// Fixed tokens for diagnostic detail strings; ProjectionFailureNoUsableSnapshot is also
    /// matched by ordinal equality in ShouldApplyBackoff and BuildFailureDisplayText, so its text
    /// must stay the same in all three uses.
    /// </summary>
    private const string FlowKindRead = "read";
    private const string ProjectionFailureNoUsableSnapshot = "no-usable-snapshot";
    private const string ReadNotAttempted = "NotAttempted";
    private const string ReadSkipReasonSourceNotStarted = "source-not-started";
    private const string ReadSkipReasonClientUnavailable = "read-client-unavailable";
    private const string ReadSkipReasonStartupNotStarted = "startup-not-started";

    /// <summary>
    /// Guards every mutable field below; each method holds it only briefly and calls activation,
    /// the read client and the listener after releasing it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// When null, the startup state stays NotStarted, so TryRead never reaches the client.
    /// </summary>
    private readonly ICodexAppServerUsageSnapshotSourceActivation? _activation;
    private readonly ICodexAppServerRateLimitsReadClient? _rateLimitsReadClient;
    /// <summary>
    /// Set only when the read client also implements the listener interface; otherwise live updates
    /// are never started.
    /// </summary>
    private readonly ICodexAppServerRateLimitsListener? _rateLimitsListener;
    /// <summary>
    /// Supplies the readAt time for projections in TryRead; failure and success outcomes use the
    /// context's ReadAtUtc instead.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private bool _started;
    /// <summary>
    /// True exactly while OnRateLimitsUpdated is subscribed to the listener; used to avoid
    /// subscribing twice or unsubscribing when not subscribed.
    /// </summary>
    private bool _isLiveUpdateListening;
    /// <summary>
    /// Number of undisposed pause leases; listening is allowed only while this is zero.
    /// </summary>
    private int _liveUpdatePauseCount;
    private CodexAppServerStartupState _startupState;
    /// <summary>
    /// A default value means no read outcome is available, which is what every skipped read and
    /// Stop leave behind.
    /// </summary>
    private CodexAuthoritativeUsageReadOutcome _lastReadOutcome;
    private CodexAppServerRateLimitsReadResult? _lastRateLimitsReadResult;
    public event EventHandler<CodexUsageSnapshotAvailableEventArgs>? SnapshotAvailable;

    /// <summary>
    /// Without an activation the source can start but never reaches a started startup state, so
    /// TryRead always returns no snapshot.
    /// </summary>
    public CodexAppServerUsageSnapshotSource()
        : this(null)
    {
    }

    internal CodexAppServerUsageSnapshotSource(
        ICodexAppServerUsageSnapshotSourceActivation? activation,
        ICodexAppServerRateLimitsReadClient? rateLimitsReadClient = null,
        Func<DateTime>? utcNow = null)
    {
        _activation = activation;
        _rateLimitsReadClient = rateLimitsReadClient;
        _rateLimitsListener = rateLimitsReadClient as ICodexAppServerRateLimitsListener;
        _startupState = CodexAppServerStartupState.NotStarted();
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Idempotent: _started is claimed under the lock first, so a second or concurrent call returns
    /// at once. If activation or the listener start throws, the flag and startup state are rolled
    /// back and the exception is rethrown, so a later Start can try again.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_started)
            {
                return;
            }
            _started = true;
        }

        try
        {
            // A missing activation yields NotStarted, and EnsureLiveUpdateListening then returns
            // without subscribing.
            var startupState = _activation?.Activate() ?? CodexAppServerStartupState.NotStarted();
            lock (_sync)
            {
                _startupState = startupState;
            }

            EnsureLiveUpdateListening();
        }
        catch
        {
            lock (_sync)
            {
                _started = false;
                _startupState = CodexAppServerStartupState.NotStarted();
            }
            // Undoes a subscription that succeeded before a later step threw.
            StopLiveUpdateListening();
            throw;
        }
    }

    /// <summary>
    /// Clears the stored outcome and read result so both provider getters report nothing after
    /// stopping; the listener is stopped after the lock is released.
    /// </summary>
    public void Stop()
    {
        lock (_sync)
        {
            _started = false;
            _startupState = CodexAppServerStartupState.NotStarted();
            _lastReadOutcome = default;
            _lastRateLimitsReadResult = null;
        }
        StopLiveUpdateListening();
    }

    public CodexAuthoritativeUsageReadOutcome GetLastAuthoritativeReadOutcome()
    {
        lock (_sync)
        {
            return _lastReadOutcome;
        }
    }

    public CodexAppServerRateLimitsReadResult? GetLastRateLimitsReadResult()
    {
        lock (_sync)
        {
            return _lastRateLimitsReadResult;
        }
    }

    /// <summary>
    /// Only the pause that raises the count from zero to one stops listening. Example: two calls
    /// make the count 2; disposing one lease leaves 1 and stays paused; disposing the second
    /// reaches 0 and listening restarts.
    /// </summary>
    public IDisposable PauseLiveUpdates()
    {
        var shouldStop = false;
        lock (_sync)
        {
            _liveUpdatePauseCount++;
            shouldStop = _liveUpdatePauseCount == 1;
        }

        if (shouldStop)
        {
            StopLiveUpdateListening();
        }

        return new LiveUpdatePauseLease(this);
    }

    /// <summary>
    /// Each early exit clears the last outcome and read result and records a skip reason, so
    /// callers never see stale data from an earlier read.
    /// </summary>
    public CodexUsageSnapshotSourceReadResult TryRead(
        CodexUsageSnapshotSourceContext context)
    {
        ICodexAppServerRateLimitsReadClient? rateLimitsReadClient;

        lock (_sync)
        {
            if (!_started)
            {
                SetLastReadOutcome(default);
                SetLastRateLimitsReadResult(null);
                RecordReadSkippedDiagnostics(context, ReadSkipReasonSourceNotStarted);
                return CodexUsageSnapshotSourceReadResult.NoSnapshot();
            }

            // The client reference is copied under the lock and used outside it.
            rateLimitsReadClient = _rateLimitsReadClient;
        }

        if (rateLimitsReadClient is null)
        {
            SetLastReadOutcome(default);
            SetLastRateLimitsReadResult(null);
            RecordReadSkippedDiagnostics(context, ReadSkipReasonClientUnavailable);
            return CodexUsageSnapshotSourceReadResult.NoSnapshot();
        }

        // Retries activation on each read while startup has not yet succeeded.
        var startupState = EnsureActivationIfNeeded();
        if (!startupState.IsStarted || rateLimitsReadClient is null)
        {
            SetLastReadOutcome(default);
            SetLastRateLimitsReadResult(null);
            RecordReadSkippedDiagnostics(context, ReadSkipReasonStartupNotStarted);
            return CodexUsageSnapshotSourceReadResult.NoSnapshot();
        }

        // Called on every read so listening picks up after a late activation or after pauses end.
        EnsureLiveUpdateListening();

        var readTrace = ReadRateLimitsWithRetry(rateLimitsReadClient, context.RefreshOptions);
        var readResult = readTrace.Result;
        // Stored even when the read failed, so GetLastRateLimitsReadResult reflects the latest
        // attempt.
        SetLastRateLimitsReadResult(readResult);

        if (!readResult.IsSuccess)
        {
            SetLastReadOutcome(BuildFailedReadOutcome(context.ReadAtUtc, context.RefreshOptions, readTrace, projectedSnapshot: false, projectionFailure: null));
            RecordReadDiagnostics(
                context,
                readTrace,
                snapshot: null,
                projectedSnapshot: false,
                projectionFailure: null);
            return CodexUsageSnapshotSourceReadResult.NoSnapshot();
        }

        var currentUtc = _utcNow();
        // A successful read can still yield no snapshot when the payload holds no usage data; that
        // case is reported as a failed outcome with the no-usable-snapshot reason.
        var projected = ProjectRateLimitsPayload(
            readResult.Payload,
            context.UsageReadBoundaryUtc,
            currentUtc);
        SetLastReadOutcome(projected.HasSnapshot
            ? CodexAuthoritativeUsageReadOutcome.Succeeded(context.ReadAtUtc, context.RefreshOptions.Origin)
            : BuildFailedReadOutcome(context.ReadAtUtc, context.RefreshOptions, readTrace, projectedSnapshot: false, projectionFailure: ProjectionFailureNoUsableSnapshot));
        RecordReadDiagnostics(
            context,
            readTrace,
            projected.HasSnapshot ? projected.Snapshot : null,
            projected.HasSnapshot,
            projected.HasSnapshot ? null : ProjectionFailureNoUsableSnapshot);
        return projected;
    }

    /// <summary>
    /// Builds a fresh base snapshot carrying only the boundary, maps the payload to a canonical
    /// rate-limits state, and projects it; the result is empty unless the projected snapshot has
    /// usage data.
    /// </summary>
    private static CodexUsageSnapshotSourceReadResult ProjectRateLimitsPayload(
        CodexAppServerRateLimitsPayload payload,
        DateTime? usageReadBoundaryUtc,
        DateTime readAtUtc)
    {
        var canonicalRateLimits = CodexAppServerCanonicalMapper.MapRateLimitsState(payload);
        var snapshot = CodexCanonicalUsageSnapshotAdapter.ProjectOnto(
            new CodexUsageSnapshot(0, 0, true)
            {
                UsageReadBoundaryUtc = usageReadBoundaryUtc,
            },
            accountState: null,
            rateLimitsState: canonicalRateLimits,
            readAtUtc: readAtUtc);

        return snapshot.HasUsageData
            ? CodexUsageSnapshotSourceReadResult.FromSnapshot(snapshot)
            : CodexUsageSnapshotSourceReadResult.NoSnapshot();
    }

    private void SetLastRateLimitsReadResult(CodexAppServerRateLimitsReadResult? readResult)
    {
        lock (_sync)
        {
            _lastRateLimitsReadResult = readResult;
        }
    }

    /// <summary>
    /// Returns the current state without activating when the source is stopped, already started or
    /// has no activation. Activation runs outside the lock and its result is stored only if the
    /// source is still started, so a Stop during activation wins and NotStarted is returned. An
    /// exception is swallowed and the state seen before the call is returned.
    /// </summary>
    private CodexAppServerStartupState EnsureActivationIfNeeded()
    {
        ICodexAppServerUsageSnapshotSourceActivation? activation;
        CodexAppServerStartupState currentStartupState;
        lock (_sync)
        {
            currentStartupState = _startupState;
            if (!_started || currentStartupState.IsStarted || _activation is null)
            {
                return currentStartupState;
            }

            activation = _activation;
        }

        try
        {
            var startupState = activation.Activate();
            lock (_sync)
            {
                if (_started)
                {
                    _startupState = startupState;
                }

                return _startupState;
            }
        }
        catch
        {
            return currentStartupState;
        }
    }

    /// <summary>
    /// At most two reads. Between them listening is stopped, activation is refreshed and listening
    /// restarted. The trace keeps the second result only if it succeeded, otherwise the first, so a
    /// failed retry reports the first failure. Example: a timed-out read followed by a successful
    /// one gives the successful result, two attempts and both statuses.
    /// </summary>
    private CodexAppServerRateLimitsReadTrace ReadRateLimitsWithRetry(
        ICodexAppServerRateLimitsReadClient rateLimitsReadClient,
        CodexUsageRefreshOptions refreshOptions)
    {
        var firstResult = rateLimitsReadClient.ReadRateLimits(CancellationToken.None);
        if (!ShouldRetry(refreshOptions, firstResult))
        {
            return new CodexAppServerRateLimitsReadTrace(firstResult, 1, firstResult.Status, null);
        }

        StopLiveUpdateListening();
        RefreshActivationState();
        EnsureLiveUpdateListening();

        var secondResult = rateLimitsReadClient.ReadRateLimits(CancellationToken.None);
        return new CodexAppServerRateLimitsReadTrace(
            secondResult.IsSuccess ? secondResult : firstResult,
            2,
            firstResult.Status,
            secondResult.Status);
    }

    /// <summary>
    /// Unlike EnsureActivationIfNeeded, this activates even when startup already succeeded;
    /// failures are ignored and leave the earlier state in place.
    /// </summary>
    private void RefreshActivationState()
    {
        ICodexAppServerUsageSnapshotSourceActivation? activation;
        lock (_sync)
        {
            if (!_started || _activation is null)
            {
                return;
            }

            activation = _activation;
        }

        try
        {
            var startupState = activation.Activate();
            lock (_sync)
            {
                if (_started)
                {
                    _startupState = startupState;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Retries only for startup-establishment, manual and lifecycle-recovery origins, and never
    /// under first-establishment semantics. Transport-level failures always qualify; an error
    /// response qualifies only as a transient backend fetch failure; invalid-response statuses
    /// never do.
    /// </summary>
    private static bool ShouldRetry(
        CodexUsageRefreshOptions refreshOptions,
        CodexAppServerRateLimitsReadResult readResult)
    {
        if (refreshOptions.UseFirstEstablishmentSemantics ||
            refreshOptions.Origin is not (CodexUsageRefreshOrigin.StartupEstablishment or
                CodexUsageRefreshOrigin.Manual or
                CodexUsageRefreshOrigin.LifecycleRecovery))
        {
            return false;
        }

        if (readResult.Status is CodexAppServerRateLimitsReadStatus.ProcessUnavailable or
            CodexAppServerRateLimitsReadStatus.WriteFailed or
            CodexAppServerRateLimitsReadStatus.TimedOut or
            CodexAppServerRateLimitsReadStatus.ReadEndOfStream or
            CodexAppServerRateLimitsReadStatus.ReadFailed)
        {
            return true;
        }

        return IsTransientBackendFetchFailure(readResult);
    }

    /// <summary>
    /// Requires an error response whose RPC error has code -32603 and whose detail or RPC message
    /// matches one of the fetch-failure phrases.
    /// </summary>
    private static bool IsTransientBackendFetchFailure(
        CodexAppServerRateLimitsReadResult readResult)
    {
        if (readResult.Status != CodexAppServerRateLimitsReadStatus.ErrorResponse ||
            readResult.RpcError is null ||
            readResult.RpcError.Code != -32603)
        {
            return false;
        }

        var detailMessage = readResult.DetailMessage;
        var rpcMessage = readResult.RpcError.Message;
        return ContainsTransientFetchFailure(detailMessage) ||
               ContainsTransientFetchFailure(rpcMessage);
    }

    /// <summary>
    /// Case-insensitive substring match against either fixed phrase; null, empty or whitespace
    /// input is never a match.
    /// </summary>
    private static bool ContainsTransientFetchFailure(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.Contains("failed to fetch codex rate limits", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("wham/usage", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Logs a read that never reached the client, with fixed unknown and unavailable statuses and
    /// the given skip reason.
    /// </summary>
    private static void RecordReadSkippedDiagnostics(
        CodexUsageSnapshotSourceContext context,
        string readSkipReason)
    {
        CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
        {
            TimestampUtc = context.ReadAtUtc,
            Kind = CodexRefreshDiagnosticKind.SnapshotRead,
            Origin = context.RefreshOptions.Origin,
            SessionStatus = CodexSessionReadStatus.Unknown,
            UsageDataStatus = CodexUsageDataStatus.Unavailable,
            Detail =
                $"source=app-server, flow={FlowKindRead}, readAttempted=false, transport=unknown, readStatus={ReadNotAttempted}, payloadParsed=false, projectedSnapshot=false, reason={readSkipReason}",
        });
    }

    /// <summary>
    /// Snapshot fields are copied when a snapshot was projected; otherwise the session status is
    /// Unknown and the usage status Unavailable.
    /// </summary>
    private static void RecordReadDiagnostics(
        CodexUsageSnapshotSourceContext context,
        CodexAppServerRateLimitsReadTrace readTrace,
        CodexUsageSnapshot? snapshot,
        bool projectedSnapshot,
        string? projectionFailure)
    {
        var readResult = readTrace.Result;
        CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
        {
            TimestampUtc = context.ReadAtUtc,
            Kind = CodexRefreshDiagnosticKind.SnapshotRead,
            Origin = context.RefreshOptions.Origin,
            SessionStatus = snapshot?.SessionStatus ?? CodexSessionReadStatus.Unknown,
            UsageDataStatus = snapshot?.UsageDataStatus ?? CodexUsageDataStatus.Unavailable,
            RateLimitsObservedAtUtc = snapshot?.RateLimitsObservedAtUtc,
            LatestTokenActivityAtUtc = snapshot?.LatestTokenActivityAtUtc,
            Detail = BuildReadDiagnosticDetail(
                readTrace,
                projectedSnapshot,
                readResult.IsSuccess,
                projectionFailure,
                readResult),
        });
    }

    /// <summary>
    /// attemptStatuses is one status for a single attempt or "first-&gt;second" after a retry;
    /// payloadParsed is taken from the final result's IsSuccess.
    /// </summary>
    private static string BuildReadDiagnosticDetail(
        CodexAppServerRateLimitsReadTrace readTrace,
        bool projectedSnapshot,
        bool payloadParsed,
        string? projectionFailure,
        CodexAppServerRateLimitsReadResult readResult)
    {
        var firstAttemptStatus = readTrace.AttemptCount <= 1
            ? readTrace.FirstAttemptStatus.ToString()
            : $"{readTrace.FirstAttemptStatus}->{readTrace.SecondAttemptStatus}";
        var failure = projectionFailure ?? "<none>";
        var sanitizedDetail = BuildSanitizedReadDetail(readResult);
        return $"source=app-server, flow={FlowKindRead}, readAttempted=true, transport={FormatTransport(readTrace.Result.Transport)}, readStatus={readTrace.Result.Status}, attempts={readTrace.AttemptCount}, attemptStatuses={firstAttemptStatus}, payloadParsed={payloadParsed}, projectedSnapshot={projectedSnapshot}, projectionFailure={failure}, detail={sanitizedDetail}";
    }

    /// <summary>
    /// Never writes the raw detail message to diagnostics, only one of four labels. The
    /// fetch-failure check comes before the credential-marker check, so a message matching both is
    /// labelled transient-backend-fetch rather than redacted.
    /// </summary>
    private static string BuildSanitizedReadDetail(
        CodexAppServerRateLimitsReadResult readResult)
    {
        if (string.IsNullOrWhiteSpace(readResult.DetailMessage))
        {
            return "<none>";
        }

        if (IsWhamUsageFailure(readResult))
        {
            return "transient-backend-fetch";
        }

        if (readResult.DetailMessage.Contains("access_token", StringComparison.OrdinalIgnoreCase) ||
            readResult.DetailMessage.Contains("refresh_token", StringComparison.OrdinalIgnoreCase) ||
            readResult.DetailMessage.Contains("accessToken", StringComparison.OrdinalIgnoreCase) ||
            readResult.DetailMessage.Contains("refreshToken", StringComparison.OrdinalIgnoreCase) ||
            readResult.DetailMessage.Contains("Bearer", StringComparison.OrdinalIgnoreCase) ||
            readResult.DetailMessage.Contains("OPENAI_API_KEY", StringComparison.OrdinalIgnoreCase) ||
            readResult.DetailMessage.Contains("api key", StringComparison.OrdinalIgnoreCase) ||
            readResult.DetailMessage.Contains("sk-", StringComparison.OrdinalIgnoreCase))
        {
            return "redacted";
        }

        return "sanitized";
    }

    private void SetLastReadOutcome(CodexAuthoritativeUsageReadOutcome outcome)
    {
        lock (_sync)
        {
            _lastReadOutcome = outcome;
        }
    }

    /// <summary>
    /// Pairs the display text with the backoff decision; both look only at the final result in the
    /// trace.
    /// </summary>
    private static CodexAuthoritativeUsageReadOutcome BuildFailedReadOutcome(
        DateTime completedAtUtc,
        CodexUsageRefreshOptions refreshOptions,
        CodexAppServerRateLimitsReadTrace readTrace,
        bool projectedSnapshot,
        string? projectionFailure)
    {
        var (summary, technicalDetail) = BuildFailureDisplayText(readTrace.Result, projectedSnapshot, projectionFailure);
        return CodexAuthoritativeUsageReadOutcome.Failed(
            completedAtUtc,
            summary,
            technicalDetail,
            ShouldApplyBackoff(readTrace.Result, projectedSnapshot, projectionFailure, refreshOptions),
            refreshOptions.Origin);
    }

    /// <summary>
    /// No backoff under first-establishment semantics or when the server answered without a usable
    /// snapshot. Fetch failures, transport failures and error responses back off; invalid-response
    /// statuses and unlisted statuses do not.
    /// </summary>
    private static bool ShouldApplyBackoff(
        CodexAppServerRateLimitsReadResult readResult,
        bool projectedSnapshot,
        string? projectionFailure,
        CodexUsageRefreshOptions refreshOptions)
    {
        if (refreshOptions.UseFirstEstablishmentSemantics)
        {
            return false;
        }

        if (!projectedSnapshot &&
            string.Equals(projectionFailure, ProjectionFailureNoUsableSnapshot, StringComparison.Ordinal))
        {
            return false;
        }

        if (IsWhamUsageFailure(readResult))
        {
            return true;
        }

        return readResult.Status is CodexAppServerRateLimitsReadStatus.ProcessUnavailable or
            CodexAppServerRateLimitsReadStatus.TimedOut or
            CodexAppServerRateLimitsReadStatus.WriteFailed or
            CodexAppServerRateLimitsReadStatus.ReadEndOfStream or
            CodexAppServerRateLimitsReadStatus.ReadFailed or
            CodexAppServerRateLimitsReadStatus.ErrorResponse;
    }

    /// <summary>
    /// Checks run in priority order: no usable snapshot, then fetch failure, then status. For an
    /// error response the technical detail is the RPC error code as invariant-culture text, or null
    /// without an RPC error.
    /// </summary>
    private static (string Summary, string? TechnicalDetail) BuildFailureDisplayText(
        CodexAppServerRateLimitsReadResult readResult,
        bool projectedSnapshot,
        string? projectionFailure)
    {
        if (!projectedSnapshot &&
            string.Equals(projectionFailure, ProjectionFailureNoUsableSnapshot, StringComparison.Ordinal))
        {
            return ("Codex app-server responded, but no usable quota snapshot was returned.", null);
        }

        if (IsWhamUsageFailure(readResult))
        {
            return ("Codex app-server could not fetch quota data from ChatGPT.", BuildWhamUsageTechnicalSuffix(readResult));
        }

        return readResult.Status switch
        {
            CodexAppServerRateLimitsReadStatus.ProcessUnavailable => ("Codex app-server was unavailable while reading rate limits data.", null),
            CodexAppServerRateLimitsReadStatus.TimedOut => ("Codex app-server timed out while reading rate limits data.", null),
            CodexAppServerRateLimitsReadStatus.WriteFailed or
            CodexAppServerRateLimitsReadStatus.ReadEndOfStream or
            CodexAppServerRateLimitsReadStatus.ReadFailed => ("Codex app-server read failed before quota data was returned.", null),
            CodexAppServerRateLimitsReadStatus.ReadInvalidFrame or
            CodexAppServerRateLimitsReadStatus.ReadInvalidJson or
            CodexAppServerRateLimitsReadStatus.ReadInvalidMessage or
            CodexAppServerRateLimitsReadStatus.UnexpectedMessageKind or
            CodexAppServerRateLimitsReadStatus.MissingPayload or
            CodexAppServerRateLimitsReadStatus.InvalidPayload => ("Codex app-server returned an invalid rate limits response.", null),
            CodexAppServerRateLimitsReadStatus.ErrorResponse => ("Codex app-server returned a rate limits error response.", readResult.RpcError?.Code.ToString(CultureInfo.InvariantCulture)),
            _ => ("Codex app-server could not read rate limits data.", null),
        };
    }

    private static bool IsWhamUsageFailure(CodexAppServerRateLimitsReadResult readResult)
    {
        return ContainsTransientFetchFailure(readResult.DetailMessage) ||
               ContainsTransientFetchFailure(readResult.RpcError?.Message);
    }

    /// <summary>
    /// Joins the matched marker and the RPC code, giving for example "wham/usage, -32603"; returns
    /// null when neither part applies.
    /// </summary>
    private static string? BuildWhamUsageTechnicalSuffix(CodexAppServerRateLimitsReadResult readResult)
    {
        var parts = new List<string>();
        if (ContainsTransientFetchFailure(readResult.DetailMessage) ||
            ContainsTransientFetchFailure(readResult.RpcError?.Message))
        {
            parts.Add("wham/usage");
        }

        if (readResult.RpcError is not null)
        {
            parts.Add(readResult.RpcError.Code.ToString(CultureInfo.InvariantCulture));
        }

        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// Any transport value other than direct or listener is written as "unknown".
    /// </summary>
    private static string FormatTransport(CodexAppServerRateLimitsReadTransport transport)
    {
        return transport switch
        {
            CodexAppServerRateLimitsReadTransport.Direct => "direct",
            CodexAppServerRateLimitsReadTransport.Listener => "listener",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Pushed payloads are projected with no usage boundary. A payload without usable data is
    /// dropped without touching the stored outcome; otherwise success is stored with an Unknown
    /// origin and a listener transport before SnapshotAvailable is raised outside the lock.
    /// </summary>
    private void OnRateLimitsUpdated(object? sender, CodexAppServerRateLimitsUpdatedEventArgs e)
    {
        var projected = ProjectRateLimitsPayload(
            e.Payload,
            usageReadBoundaryUtc: null,
            readAtUtc: DateTime.UtcNow);
        if (!projected.HasSnapshot)
        {
            return;
        }

        SetLastReadOutcome(CodexAuthoritativeUsageReadOutcome.Succeeded(DateTime.UtcNow, CodexUsageRefreshOrigin.Unknown));
        SetLastRateLimitsReadResult(CodexAppServerRateLimitsReadResult.Succeeded(
            e.Payload,
            CodexAppServerRateLimitsReadTransport.Listener));

        SnapshotAvailable?.Invoke(this, new CodexUsageSnapshotAvailableEventArgs(projected.Snapshot));
    }

    /// <summary>
    /// Listens only when started, startup succeeded, a listener exists, it is not already
    /// subscribed and no pause is active. The subscription and flag are set together under the lock
    /// so concurrent callers cannot subscribe twice; StartListening runs outside the lock.
    /// </summary>
    private void EnsureLiveUpdateListening()
    {
        ICodexAppServerRateLimitsListener? listener = null;
        lock (_sync)
        {
            if (!_started ||
                !_startupState.IsStarted ||
                _rateLimitsListener is null ||
                _isLiveUpdateListening ||
                _liveUpdatePauseCount > 0)
            {
                return;
            }

            _rateLimitsListener.RateLimitsUpdated += OnRateLimitsUpdated;
            _isLiveUpdateListening = true;
            listener = _rateLimitsListener;
        }

        try
        {
            listener.StartListening();
        }
        catch
        {
            // Undoes the subscription only if this call's subscription is still in place, then
            // rethrows.
            lock (_sync)
            {
                if (_isLiveUpdateListening && ReferenceEquals(_rateLimitsListener, listener))
                {
                    _rateLimitsListener.RateLimitsUpdated -= OnRateLimitsUpdated;
                    _isLiveUpdateListening = false;
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Unsubscribes and clears the flag under the lock, then calls StopListening outside it; does
    /// nothing when not listening.
    /// </summary>
    private void StopLiveUpdateListening()
    {
        ICodexAppServerRateLimitsListener? listener = null;
        lock (_sync)
        {
            if (!_isLiveUpdateListening || _rateLimitsListener is null)
            {
                return;
            }

            _rateLimitsListener.RateLimitsUpdated -= OnRateLimitsUpdated;
            _isLiveUpdateListening = false;
            listener = _rateLimitsListener;
        }

        listener.StopListening();
    }

    /// <summary>
    /// The count never drops below zero; reaching zero only asks EnsureLiveUpdateListening, which
    /// still requires a started source.
    /// </summary>
    private void ResumeLiveUpdates()
    {
        bool shouldStart;
        lock (_sync)
        {
            if (_liveUpdatePauseCount > 0)
            {
                _liveUpdatePauseCount--;
            }

            shouldStart = _liveUpdatePauseCount == 0;
        }

        if (shouldStart)
        {
            EnsureLiveUpdateListening();
        }
    }

    /// <summary>
    /// Dispose clears the owner before resuming, so a second Dispose does nothing and one lease
    /// cannot decrement the pause count twice.
    /// </summary>
    private sealed class LiveUpdatePauseLease : IDisposable
    {
        private CodexAppServerUsageSnapshotSource? _owner;

        public LiveUpdatePauseLease(CodexAppServerUsageSnapshotSource owner)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public void Dispose()
        {
            var owner = _owner;
            if (owner is null)
            {
                return;
            }

            _owner = null;
            owner.ResumeLiveUpdates();
        }
    }

    /// <summary>
    /// Records how a read went: the chosen result, the number of attempts (1 or 2), and each
    /// attempt's status; SecondAttemptStatus is null when there was no retry.
    /// </summary>
    private readonly record struct CodexAppServerRateLimitsReadTrace(
        CodexAppServerRateLimitsReadResult Result,
        int AttemptCount,
        CodexAppServerRateLimitsReadStatus FirstAttemptStatus,
        CodexAppServerRateLimitsReadStatus? SecondAttemptStatus);
}
