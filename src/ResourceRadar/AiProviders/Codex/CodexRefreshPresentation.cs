/*
 * Holds the outcome of one Codex refresh for the settings view: the status result, header and
 * status presentations, button and panel visibility, an optional diagnostic detail, and a
 * credential health that stays Unknown unless set.
 */
namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexRefreshPresentation(
    AiRefreshStatusResult Result,
    CodexAuthStatusPresentation HeaderPresentation,
    CodexSettingsStatusPresentation StatusPresentation,
    bool ShowUseAutoButton,
    bool ShowSignInButton,
    bool ShowConfiguredPanel,
    CodexSettingsDiagnosticDetail DiagnosticDetail = null)
{
    public CredentialHealthKind CredentialHealth { get; init; } = CredentialHealthKind.Unknown;
}
