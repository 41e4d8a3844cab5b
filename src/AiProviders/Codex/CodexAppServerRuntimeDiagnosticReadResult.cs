/*
 * Carries one runtime diagnostic read: the underlying auth read result, its diagnostic state,
 * notification and repeat-suppression flags, and trace text.
 */
namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexAppServerRuntimeDiagnosticReadResult(
    CodexAppServerRuntimeAuthReadResult SessionResult,
    CodexAppServerRuntimeDiagnosticState DiagnosticState,
    bool ShouldNotifyUser,
    bool IsRepeatSuppressed,
    string[] TraceMessages)
{
    /// <summary>
    /// Forwarded from DiagnosticState so callers need not unpack the state to reach the issue or
    /// recovery.
    /// </summary>
    public CodexAppServerRuntimeDiagnosticIssue? ActiveIssue => DiagnosticState.ActiveIssue;

    public CodexAppServerRuntimeDiagnosticRecovery? LastRecovery => DiagnosticState.LastRecovery;

    public bool HasRecovery => LastRecovery.HasValue;
}
