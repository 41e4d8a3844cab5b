/*
 * Carries the outcome of a direct token refresh, with the new tokens, expiry, scopes and provider
 * failure evidence.
 */
namespace ResourceRadar.AiProviders.Claude;

internal readonly record struct ClaudeDirectTokenRefreshResult(
    ClaudeDirectTokenRefreshOutcome Outcome,
    string? AccessToken,
    string? RefreshToken,
    DateTime ExpiresAtUtc,
    string[]? Scopes,
    ClaudeProviderFailureEvidence ProviderEvidence)
{
    public bool Success => Outcome == ClaudeDirectTokenRefreshOutcome.Succeeded;
}
