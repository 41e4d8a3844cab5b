/*
 * Turns each auth-state read from the runtime session client into a diagnostic result: either a
 * classified issue that may notify the user, or a success that may record a recovery. A single
 * piece of state holds at most one active issue and the last recovery, and every observation
 * replaces it with a new value. Repeated issues with the same fingerprint are merged into the
 * active one. Within the configured window, repeats are counted but not reported. When a
 * successful read follows an active issue, that issue becomes the recorded recovery. Each call
 * depends on the state left by the previous call, so the order of observations decides what is
 * reported.
 */
using System.Threading;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAppServerRuntimeDiagnosticService : ICodexAppServerRuntimeDiagnosticService
{
    private readonly ICodexAppServerRuntimeSessionClient _runtimeSessionClient;
    private readonly ICodexAppServerRuntimeDiagnosticClock _clock;
    private readonly CodexAppServerRuntimeDiagnosticOptions _options;
    /// <summary>
    /// Starts as default, so the first read sees no active issue and no recovery; every observation
    /// path assigns a new state rather than editing this one.
    /// </summary>
    private CodexAppServerRuntimeDiagnosticState _currentState;

    /// <summary>
    /// Uses the system clock and default options; the internal constructor below lets a caller
    /// supply both, which makes the observed timestamps controllable.
    /// </summary>
    public CodexAppServerRuntimeDiagnosticService(ICodexAppServerRuntimeSessionClient runtimeSessionClient)
        : this(runtimeSessionClient, new CodexAppServerRuntimeDiagnosticSystemClock(), CodexAppServerRuntimeDiagnosticOptions.Default)
    {
    }

    internal CodexAppServerRuntimeDiagnosticService(
        ICodexAppServerRuntimeSessionClient runtimeSessionClient,
        ICodexAppServerRuntimeDiagnosticClock clock,
        CodexAppServerRuntimeDiagnosticOptions options)
    {
        _runtimeSessionClient = runtimeSessionClient ?? throw new ArgumentNullException(nameof(runtimeSessionClient));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _options = options;
        _currentState = default;
    }

    public CodexAppServerRuntimeDiagnosticState CurrentState => _currentState;

    /// <summary>
    /// Delegates the actual read, including the cancellation token, to the session client, then
    /// stamps the result with the clock's current UTC time and classifies it.
    /// </summary>
    public CodexAppServerRuntimeDiagnosticReadResult ReadInitialAuthState(
        string? explicitExecutablePath = null,
        CancellationToken cancellationToken = default)
    {
        CodexAppServerRuntimeAuthReadResult sessionResult = _runtimeSessionClient.ReadInitialAuthState(
            explicitExecutablePath,
            cancellationToken);
        return ObserveReadResult(sessionResult, _clock.UtcNow);
    }

    /// <summary>
    /// Takes the observation time as a parameter instead of reading the clock, so a sequence of
    /// reads can be replayed with chosen timestamps. A success never asks to notify the user; it
    /// only clears the active issue and possibly records a recovery.
    /// </summary>
    internal CodexAppServerRuntimeDiagnosticReadResult ObserveReadResult(
        CodexAppServerRuntimeAuthReadResult sessionResult,
        DateTime observedAtUtc)
    {
        if (TryCreateIssue(sessionResult, observedAtUtc, out CodexAppServerRuntimeDiagnosticIssue issue))
        {
            return ObserveIssue(sessionResult, observedAtUtc, issue);
        }

        // An active issue ending takes precedence over a transient reconnect recovery, so only one
        // recovery is produced per successful read.
        CodexAppServerRuntimeDiagnosticRecovery? recovery = null;
        if (_currentState.ActiveIssue is CodexAppServerRuntimeDiagnosticIssue activeIssue)
        {
            recovery = CreateRecovery(activeIssue, observedAtUtc);
        }
        else if (TryCreateTransientRecovery(sessionResult, observedAtUtc, out CodexAppServerRuntimeDiagnosticRecovery transientRecovery))
        {
            recovery = transientRecovery;
        }

        // The active issue is always cleared here. When this read produced no recovery, the
        // earlier LastRecovery is kept, so a later plain success does not erase the last recorded
        // recovery.
        _currentState = new CodexAppServerRuntimeDiagnosticState(
            ActiveIssue: null,
            LastRecovery: recovery ?? _currentState.LastRecovery);

        return new CodexAppServerRuntimeDiagnosticReadResult(
            sessionResult,
            _currentState,
            ShouldNotifyUser: false,
            IsRepeatSuppressed: false,
            TraceMessages: CreateSuccessTraceMessages(sessionResult, recovery));
    }

    /// <summary>
    /// If the new issue matches the active one by fingerprint, the two are merged and the report
    /// may be suppressed. Otherwise the new issue replaces the active one outright, and no recovery
    /// is recorded for the issue it displaces.
    /// </summary>
    private CodexAppServerRuntimeDiagnosticReadResult ObserveIssue(
        CodexAppServerRuntimeAuthReadResult sessionResult,
        DateTime observedAtUtc,
        CodexAppServerRuntimeDiagnosticIssue issue)
    {
        if (_currentState.ActiveIssue is CodexAppServerRuntimeDiagnosticIssue activeIssue
            && HaveSameFingerprint(activeIssue, issue))
        {
            // Example with a 5 minute window: last reported at 10:00, repeat at 10:02 gives
            // suppressed, RepeatCount+1 and LastReportedAtUtc stays 10:00; a repeat at 10:06 is 6
            // minutes past, so it is reported and LastReportedAtUtc becomes 10:06.
            bool suppressRepeat = ShouldSuppressRepeat(activeIssue, observedAtUtc);
            // The merge starts from the new issue, so its detail message, reconnect status and
            // attempt count replace the old ones; only the first-seen time and the counters carry
            // over from the active issue.
            CodexAppServerRuntimeDiagnosticIssue mergedIssue = issue with
            {
                FirstSeenUtc = activeIssue.FirstSeenUtc,
                LastSeenUtc = observedAtUtc,
                RepeatCount = activeIssue.RepeatCount + 1,
                SuppressedRepeatCount = activeIssue.SuppressedRepeatCount + (suppressRepeat ? 1 : 0),
                LastReportedAtUtc = suppressRepeat ? activeIssue.LastReportedAtUtc : observedAtUtc,
            };
            _currentState = new CodexAppServerRuntimeDiagnosticState(
                mergedIssue,
                _currentState.LastRecovery);

            // A suppressed repeat returns no trace messages, so nothing is logged for it; its only
            // trace is the incremented SuppressedRepeatCount, which appears in the rollup of the
            // next reported repeat.
            return suppressRepeat
                ? new CodexAppServerRuntimeDiagnosticReadResult(
                    sessionResult,
                    _currentState,
                    ShouldNotifyUser: false,
                    IsRepeatSuppressed: true,
                    TraceMessages: Array.Empty<string>())
                : new CodexAppServerRuntimeDiagnosticReadResult(
                    sessionResult,
                    _currentState,
                    ShouldNotifyUser: true,
                    IsRepeatSuppressed: false,
                    TraceMessages: CreateIssueTraceMessages(sessionResult, mergedIssue));
        }

        // RepeatCount 1 marks the first sighting. LastReportedAtUtc is set because this path
        // always notifies, which starts the suppression window from now.
        CodexAppServerRuntimeDiagnosticIssue newIssue = issue with
        {
            FirstSeenUtc = observedAtUtc,
            LastSeenUtc = observedAtUtc,
            RepeatCount = 1,
            SuppressedRepeatCount = 0,
            LastReportedAtUtc = observedAtUtc,
        };
        _currentState = new CodexAppServerRuntimeDiagnosticState(
            newIssue,
            _currentState.LastRecovery);

        return new CodexAppServerRuntimeDiagnosticReadResult(
            sessionResult,
            _currentState,
            ShouldNotifyUser: true,
            IsRepeatSuppressed: false,
            TraceMessages: CreateIssueTraceMessages(sessionResult, newIssue));
    }

    /// <summary>
    /// Measures the time since the issue was last reported, not since it was last seen. A steady
    /// stream of repeats is therefore still reported once per window. A negative elapsed time, as
    /// when the clock steps backwards, is never suppressed.
    /// </summary>
    private bool ShouldSuppressRepeat(
        CodexAppServerRuntimeDiagnosticIssue activeIssue,
        DateTime observedAtUtc)
    {
        // A zero window turns suppression off entirely. A null LastReportedAtUtc means the issue
        // was never reported, so the repeat must be reported.
        if (_options.RepeatSuppressionWindow == TimeSpan.Zero || activeIssue.LastReportedAtUtc is null)
        {
            return false;
        }

        TimeSpan elapsed = observedAtUtc - activeIssue.LastReportedAtUtc.Value;
        return elapsed >= TimeSpan.Zero && elapsed < _options.RepeatSuppressionWindow;
    }

    /// <summary>
    /// The checks run in a fixed order: timeout first, then a missing auth result, then success,
    /// then an unknown auth mode, and only then bootstrap-status classification. A timed-out read
    /// is an issue even if it also carries an auth result.
    /// </summary>
    private static bool TryCreateIssue(
        CodexAppServerRuntimeAuthReadResult sessionResult,
        DateTime observedAtUtc,
        out CodexAppServerRuntimeDiagnosticIssue issue)
    {
        if (sessionResult.Status == CodexAppServerRuntimeAuthReadStatus.TimedOut)
        {
            // A timeout with no recorded initial disconnect reason is reported with the Timeout
            // reason, so the fingerprint always has a reason for this case.
            issue = CreateIssue(
                CodexAppServerRuntimeDiagnosticIssueKind.RuntimeDisconnectFailed,
                sessionResult,
                disconnectReason: sessionResult.InitialDisconnectReason ?? CodexAppServerRuntimeDisconnectReason.Timeout,
                bootstrapStatus: null,
                startupState: sessionResult.StartupState,
                authMode: null,
                detailMessage: sessionResult.DetailMessage,
                observedAtUtc: observedAtUtc);
            return true;
        }

        if (!sessionResult.HasAuthResult)
        {
            // Unlike the timeout branch, this case keeps a null disconnect reason when the session
            // recorded none.
            issue = CreateIssue(
                CodexAppServerRuntimeDiagnosticIssueKind.RuntimeDisconnectFailed,
                sessionResult,
                disconnectReason: sessionResult.InitialDisconnectReason,
                bootstrapStatus: null,
                startupState: sessionResult.StartupState,
                authMode: null,
                detailMessage: sessionResult.DetailMessage,
                observedAtUtc: observedAtUtc);
            return true;
        }

        // Reached only after the HasAuthResult check above.
        CodexAppServerRuntimeAuthResult authResult = sessionResult.AuthResult.Value;
        if (authResult.Status == CodexAppServerRuntimeAuthStatus.Succeeded)
        {
            issue = default;
            return false;
        }

        if (authResult.Status == CodexAppServerRuntimeAuthStatus.UnknownAuthMode)
        {
            issue = CreateIssue(
                CodexAppServerRuntimeDiagnosticIssueKind.UnknownAuthMode,
                sessionResult,
                disconnectReason: null,
                bootstrapStatus: null,
                startupState: authResult.StartupState,
                authMode: ResolveAuthMode(authResult),
                detailMessage: authResult.DetailMessage,
                observedAtUtc: observedAtUtc);
            return true;
        }

        issue = CreateBootstrapFailureIssue(sessionResult, authResult, observedAtUtc);
        return true;
    }

    /// <summary>
    /// Three bootstrap statuses map to their own issue kinds. Every other status is treated as a
    /// runtime disconnect. Its reason comes from the session's initial disconnect reason, or
    /// failing that from the bootstrap status through ResolveDisconnectReason.
    /// </summary>
    private static CodexAppServerRuntimeDiagnosticIssue CreateBootstrapFailureIssue(
        CodexAppServerRuntimeAuthReadResult sessionResult,
        CodexAppServerRuntimeAuthResult authResult,
        DateTime observedAtUtc)
    {
        return authResult.BootstrapStatus switch
        {
            CodexAppServerAccountBootstrapStatus.StartupNotStarted => CreateIssue(
                CodexAppServerRuntimeDiagnosticIssueKind.StartupNotStarted,
                sessionResult,
                disconnectReason: null,
                bootstrapStatus: authResult.BootstrapStatus,
                startupState: authResult.StartupState,
                authMode: null,
                detailMessage: authResult.DetailMessage,
                observedAtUtc: observedAtUtc),
            CodexAppServerAccountBootstrapStatus.StartupDegraded => CreateIssue(
                CodexAppServerRuntimeDiagnosticIssueKind.StartupDegraded,
                sessionResult,
                disconnectReason: null,
                bootstrapStatus: authResult.BootstrapStatus,
                startupState: authResult.StartupState,
                authMode: null,
                detailMessage: authResult.DetailMessage,
                observedAtUtc: observedAtUtc),
            CodexAppServerAccountBootstrapStatus.ErrorResponse => CreateIssue(
                CodexAppServerRuntimeDiagnosticIssueKind.BootstrapErrorResponse,
                sessionResult,
                disconnectReason: null,
                bootstrapStatus: authResult.BootstrapStatus,
                startupState: authResult.StartupState,
                authMode: null,
                detailMessage: authResult.DetailMessage,
                observedAtUtc: observedAtUtc),
            _ => CreateIssue(
                CodexAppServerRuntimeDiagnosticIssueKind.RuntimeDisconnectFailed,
                sessionResult,
                disconnectReason: sessionResult.InitialDisconnectReason
                    ?? ResolveDisconnectReason(authResult.BootstrapStatus),
                bootstrapStatus: authResult.BootstrapStatus,
                startupState: authResult.StartupState,
                authMode: null,
                detailMessage: authResult.DetailMessage,
                observedAtUtc: observedAtUtc),
        };
    }

    /// <summary>
    /// The timing and counter fields set here (RepeatCount 0, LastReportedAtUtc null) are
    /// overwritten by ObserveIssue before an issue is stored in the state.
    /// </summary>
    private static CodexAppServerRuntimeDiagnosticIssue CreateIssue(
        CodexAppServerRuntimeDiagnosticIssueKind kind,
        CodexAppServerRuntimeAuthReadResult sessionResult,
        CodexAppServerRuntimeDisconnectReason? disconnectReason,
        CodexAppServerAccountBootstrapStatus? bootstrapStatus,
        CodexAppServerStartupState startupState,
        string? authMode,
        string? detailMessage,
        DateTime observedAtUtc)
    {
        return new CodexAppServerRuntimeDiagnosticIssue(
            Kind: kind,
            ReadStatus: sessionResult.Status,
            ReconnectStatus: sessionResult.ReconnectStatus,
            ReconnectAttemptCount: sessionResult.ReconnectAttemptCount,
            DisconnectReason: disconnectReason,
            BootstrapStatus: bootstrapStatus,
            StartupState: startupState,
            AuthMode: authMode,
            DetailMessage: detailMessage,
            FirstSeenUtc: observedAtUtc,
            LastSeenUtc: observedAtUtc,
            RepeatCount: 0,
            SuppressedRepeatCount: 0,
            LastReportedAtUtc: null);
    }

    /// <summary>
    /// Copies the issue's classification, time span and counters, and adds the recovery time. The
    /// issue's DetailMessage is not carried into the recovery.
    /// </summary>
    private static CodexAppServerRuntimeDiagnosticRecovery CreateRecovery(
        CodexAppServerRuntimeDiagnosticIssue issue,
        DateTime recoveredAtUtc)
    {
        return new CodexAppServerRuntimeDiagnosticRecovery(
            Kind: issue.Kind,
            ReadStatus: issue.ReadStatus,
            ReconnectStatus: issue.ReconnectStatus,
            ReconnectAttemptCount: issue.ReconnectAttemptCount,
            DisconnectReason: issue.DisconnectReason,
            BootstrapStatus: issue.BootstrapStatus,
            StartupState: issue.StartupState,
            AuthMode: issue.AuthMode,
            FirstSeenUtc: issue.FirstSeenUtc,
            LastSeenUtc: issue.LastSeenUtc,
            RecoveredAtUtc: recoveredAtUtc,
            RepeatCount: issue.RepeatCount,
            SuppressedRepeatCount: issue.SuppressedRepeatCount);
    }

    /// <summary>
    /// Covers a disconnect that was healed inside a single read: the read succeeded, no issue was
    /// active, but the session reports Recovered after at least one reconnect attempt. A synthetic
    /// issue that is both first and last seen at the observation time is built so the recovery is
    /// recorded anyway.
    /// </summary>
    private static bool TryCreateTransientRecovery(
        CodexAppServerRuntimeAuthReadResult sessionResult,
        DateTime observedAtUtc,
        out CodexAppServerRuntimeDiagnosticRecovery recovery)
    {
        if (sessionResult.ReconnectStatus != CodexAppServerReconnectStatus.Recovered
            || sessionResult.ReconnectAttemptCount == 0)
        {
            recovery = default;
            return false;
        }

        CodexAppServerRuntimeDiagnosticIssue syntheticIssue = new(
            Kind: CodexAppServerRuntimeDiagnosticIssueKind.RuntimeDisconnectFailed,
            ReadStatus: sessionResult.Status,
            ReconnectStatus: sessionResult.ReconnectStatus,
            ReconnectAttemptCount: sessionResult.ReconnectAttemptCount,
            DisconnectReason: sessionResult.InitialDisconnectReason,
            BootstrapStatus: null,
            StartupState: sessionResult.StartupState,
            AuthMode: null,
            DetailMessage: sessionResult.DetailMessage,
            FirstSeenUtc: observedAtUtc,
            LastSeenUtc: observedAtUtc,
            RepeatCount: 1,
            SuppressedRepeatCount: 0,
            LastReportedAtUtc: observedAtUtc);

        recovery = CreateRecovery(syntheticIssue, observedAtUtc);
        return true;
    }

    /// <summary>
    /// Compares only classification fields. Detail message, reconnect status, attempt count and
    /// timestamps are ignored, so the same failure with different message text still counts as a
    /// repeat. Two missing executable locations compare equal, because both sides yield null.
    /// </summary>
    private static bool HaveSameFingerprint(
        CodexAppServerRuntimeDiagnosticIssue left,
        CodexAppServerRuntimeDiagnosticIssue right)
    {
        return left.Kind == right.Kind
            && left.ReadStatus == right.ReadStatus
            && left.DisconnectReason == right.DisconnectReason
            && left.BootstrapStatus == right.BootstrapStatus
            && string.Equals(left.AuthMode, right.AuthMode, StringComparison.Ordinal)
            && left.StartupState.ProcessStartStatus == right.StartupState.ProcessStartStatus
            && left.StartupState.ExecutableLocation?.Status == right.StartupState.ExecutableLocation?.Status
            && left.StartupState.ExecutableLocation?.Source == right.StartupState.ExecutableLocation?.Source;
    }

    /// <summary>
    /// Prefers the raw auth-mode string over the parsed value, and yields null when there is no
    /// account state.
    /// </summary>
    private static string? ResolveAuthMode(CodexAppServerRuntimeAuthResult authResult)
    {
        return authResult.AccountState?.AuthMode.RawValue ?? authResult.AccountState?.AuthMode.Value;
    }

    private static CodexAppServerRuntimeDisconnectReason ResolveDisconnectReason(
        CodexAppServerAccountBootstrapStatus bootstrapStatus)
    {
        // Any bootstrap status not listed here falls back to ProcessUnavailable.
        return bootstrapStatus switch
        {
            CodexAppServerAccountBootstrapStatus.ProcessUnavailable => CodexAppServerRuntimeDisconnectReason.ProcessUnavailable,
            CodexAppServerAccountBootstrapStatus.WriteFailed => CodexAppServerRuntimeDisconnectReason.WriteFailed,
            CodexAppServerAccountBootstrapStatus.ReadEndOfStream => CodexAppServerRuntimeDisconnectReason.EndOfStream,
            CodexAppServerAccountBootstrapStatus.ReadInvalidFrame => CodexAppServerRuntimeDisconnectReason.InvalidFrame,
            CodexAppServerAccountBootstrapStatus.ReadInvalidJson => CodexAppServerRuntimeDisconnectReason.InvalidJson,
            CodexAppServerAccountBootstrapStatus.ReadInvalidMessage => CodexAppServerRuntimeDisconnectReason.InvalidMessage,
            CodexAppServerAccountBootstrapStatus.UnexpectedMessageKind => CodexAppServerRuntimeDisconnectReason.UnexpectedMessageKind,
            CodexAppServerAccountBootstrapStatus.MissingPayload => CodexAppServerRuntimeDisconnectReason.MissingPayload,
            CodexAppServerAccountBootstrapStatus.InvalidPayload => CodexAppServerRuntimeDisconnectReason.InvalidPayload,
            CodexAppServerAccountBootstrapStatus.ReadFailed => CodexAppServerRuntimeDisconnectReason.ReadFailed,
            _ => CodexAppServerRuntimeDisconnectReason.ProcessUnavailable,
        };
    }

    /// <summary>
    /// The startup and auth traces are always included. The reconnect trace is added only when
    /// attempts were made. The rollup is added only for merged repeats, so a first sighting
    /// (RepeatCount 1, no suppressions) gives two or three messages.
    /// </summary>
    private static string[] CreateIssueTraceMessages(
        CodexAppServerRuntimeAuthReadResult sessionResult,
        CodexAppServerRuntimeDiagnosticIssue issue)
    {
        List<string> traceMessages =
        [
            CodexAppServerRuntimeDiagnosticFormatter.FormatStartupTrace(sessionResult.StartupState),
            CodexAppServerRuntimeDiagnosticFormatter.FormatRuntimeAuthTrace(sessionResult),
        ];

        if (sessionResult.ReconnectAttemptCount > 0)
        {
            traceMessages.Add(CodexAppServerRuntimeDiagnosticFormatter.FormatReconnectTrace(sessionResult));
        }

        if (issue.RepeatCount > 1 || issue.SuppressedRepeatCount > 0)
        {
            traceMessages.Add(CodexAppServerRuntimeDiagnosticFormatter.FormatIssueRollup(issue));
        }

        return traceMessages.ToArray();
    }

    /// <summary>
    /// The recovery trace is added only for a recovery produced by this read, not for the
    /// LastRecovery kept from an earlier one.
    /// </summary>
    private static string[] CreateSuccessTraceMessages(
        CodexAppServerRuntimeAuthReadResult sessionResult,
        CodexAppServerRuntimeDiagnosticRecovery? recovery)
    {
        List<string> traceMessages =
        [
            CodexAppServerRuntimeDiagnosticFormatter.FormatStartupTrace(sessionResult.StartupState),
            CodexAppServerRuntimeDiagnosticFormatter.FormatRuntimeAuthTrace(sessionResult),
        ];

        if (sessionResult.ReconnectAttemptCount > 0)
        {
            traceMessages.Add(CodexAppServerRuntimeDiagnosticFormatter.FormatReconnectTrace(sessionResult));
        }

        if (recovery is not null)
        {
            traceMessages.Add(CodexAppServerRuntimeDiagnosticFormatter.FormatRecovery(recovery.Value));
        }

        return traceMessages.ToArray();
    }
}
