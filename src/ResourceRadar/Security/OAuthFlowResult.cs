/*
 * Holds the outcome of an OAuth flow as an immutable value: a success with an access token, or a
 * failure with a message, a kind and optional provider evidence.
 */
using ResourceRadar.AiProviders.Claude;

namespace ResourceRadar.Security;

public readonly record struct OAuthFlowResult(
    bool Success,
    string? AccessToken,
    string? ErrorMessage,
    OAuthFlowFailureKind FailureKind)
{
    /// <summary>
    /// Neither factory sets this, so callers attach it afterward through an init, such as a
    /// with-expression.
    /// </summary>
    internal ClaudeProviderFailureEvidence? ProviderEvidence { get; init; }

    public static OAuthFlowResult Ok(string accessToken) =>
        new(true, accessToken, null, OAuthFlowFailureKind.None);

    /// <summary>
    /// FailureKind defaults to None here, so a failed result can still report None.
    /// </summary>
    public static OAuthFlowResult Failure(string error, OAuthFlowFailureKind failureKind = OAuthFlowFailureKind.None) =>
        new(false, null, error, failureKind);
}
