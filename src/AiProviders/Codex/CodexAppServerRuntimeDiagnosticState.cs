/*
 * Holds a diagnostic snapshot as an optional active issue and an optional last recovery, each of
 * which can be absent independently of the other.
 */
namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerRuntimeDiagnosticState(
    CodexAppServerRuntimeDiagnosticIssue? ActiveIssue,
    CodexAppServerRuntimeDiagnosticRecovery? LastRecovery)
{
    public bool HasActiveIssue => ActiveIssue.HasValue;
}

/// <summary>
/// Describes a recovered issue: its kind and connection context, UTC first-seen, last-seen and
/// recovery times, and repeat and suppressed-repeat counts.
/// </summary>
internal readonly record struct CodexAppServerRuntimeDiagnosticRecovery(
    CodexAppServerRuntimeDiagnosticIssueKind Kind,
    CodexAppServerRuntimeAuthReadStatus ReadStatus,
    CodexAppServerReconnectStatus ReconnectStatus,
    int ReconnectAttemptCount,
    CodexAppServerRuntimeDisconnectReason? DisconnectReason,
    CodexAppServerAccountBootstrapStatus? BootstrapStatus,
    CodexAppServerStartupState StartupState,
    string AuthMode,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc,
    DateTime RecoveredAtUtc,
    int RepeatCount,
    int SuppressedRepeatCount);
