/*
 * Turns a Codex credential status into a settings status kind, a short status text and a longer
 * detail text. Format chooses fixed texts for each credential kind. Expired and rejected sign-ins
 * get detail built from the refresh-token flags, and a missing auth file changes its hint
 * depending on which uninspected storage was reported.
 */
namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Holds a status kind and two display strings; Format fills them from fixed text and refresh-token
/// flags, never from credential values.
/// </summary>
internal readonly record struct CodexAuthStatusPresentation(
    CodexSettingsStatusKind Kind,
    string StatusText,
    string DetailText);

internal static class CodexAuthStatusFormatter
{
    public static CodexAuthStatusPresentation Format(CodexCredentialStatus status)
    {
        // OAuthTokenValid is the only Active result and AuthFileMissing the only Missing one;
        // every other arm is Warning, and any kind not matched falls to the discard arm as an
        // invalid auth file.
        return status.Kind switch
        {
            CodexCredentialStatusKind.OAuthTokenValid => new CodexAuthStatusPresentation(
                CodexSettingsStatusKind.Active,
                "Connected",
                "This sign-in is managed by Codex / VS Code. Resource Radar only reads ~/.codex/auth.json and never exposes secret values."),
            CodexCredentialStatusKind.OAuthTokenUnknownExpiry => new CodexAuthStatusPresentation(
                CodexSettingsStatusKind.Warning,
                "Credential detected",
                "A local Codex sign-in was detected, but Resource Radar does not know whether the saved token is still valid yet."),
            CodexCredentialStatusKind.OAuthTokenExpired => new CodexAuthStatusPresentation(
                CodexSettingsStatusKind.Warning,
                "Saved Codex sign-in expired",
                CodexSettingsStatusFormatter.BuildExpiredRefreshMessage(status.HasRefreshToken)),
            CodexCredentialStatusKind.OAuthTokenRejected => new CodexAuthStatusPresentation(
                CodexSettingsStatusKind.Warning,
                "Saved Codex sign-in was rejected",
                CodexSettingsStatusFormatter.BuildRejectedRefreshMessage(status.HasRefreshToken, status.IsRefreshTokenRejected)),
            CodexCredentialStatusKind.UnsupportedApiKeyMode => new CodexAuthStatusPresentation(
                CodexSettingsStatusKind.Warning,
                "Unsupported (API key only)",
                "Codex quota monitoring does not support API-key-only auth. Sign in through Codex / VS Code with ChatGPT."),
            CodexCredentialStatusKind.NotConnected => new CodexAuthStatusPresentation(
                CodexSettingsStatusKind.Warning,
                "Not connected",
                "~/.codex/auth.json is present, but no active ChatGPT credential was detected."),
            CodexCredentialStatusKind.AuthFileMissing => new CodexAuthStatusPresentation(
                CodexSettingsStatusKind.Missing,
                "Auth file missing",
                status.UninspectedStorage == CodexUninspectedCredentialStorage.CodexHomeAuthFile
                    ? "~/.codex/auth.json was not found. A Codex auth file under CODEX_HOME is not inspected."
                    : "~/.codex/auth.json was not found. Keyring/auto storage is not inspected. Sign in through Codex / VS Code to create it."),
            _ => new CodexAuthStatusPresentation(
                CodexSettingsStatusKind.Warning,
                "Auth file invalid",
                "~/.codex/auth.json could not be parsed or had an unsupported shape. Resource Radar will not overwrite it automatically."),
        };
    }
}
