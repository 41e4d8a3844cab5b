/*
 * Bundles whether the sign-in and refresh buttons are visible and enabled, each with a reason
 * string.
 */
namespace ResourceRadar.AiProviders.Claude;

/// <summary>
/// Being a readonly record struct, two snapshots compare equal when every field value matches.
/// </summary>
internal readonly record struct ClaudeSettingsActionDiagnostics(
    bool SignInButtonVisible,
    bool SignInButtonEnabled,
    string SignInButtonReason,
    bool RefreshButtonVisible,
    bool RefreshButtonEnabled,
    string RefreshButtonReason,
    string VisibleActionState);
