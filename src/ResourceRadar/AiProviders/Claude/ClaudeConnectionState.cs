/*
 * Gathers the yes/no gates for Claude background work. Background service needs a valid Claude
 * Code token. Auto-connect adds settings, file and boundary checks on top of that. Browserless
 * recovery depends on two settings plus the boundary's own eligibility.
 */
using ResourceRadar.Security;

namespace ResourceRadar.AiProviders.Claude;

internal static class ClaudeConnectionState
{
    public static bool CanRunBackgroundService(ClaudeCredentialStatus status)
    {
        return status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenValid;
    }

    /// <summary>
    /// Every condition must hold. The status path is normalised the same way as the boundary's and
    /// compared ignoring case, and a null path is compared as an empty one.
    /// </summary>
    public static bool CanAutoConnectFromLocalCredential(
        AppSettings settings,
        ClaudeCredentialStatus status,
        ClaudeCredentialBoundary boundary)
    {
        return !settings.ClaudeAutoConnectSuppressed &&
            status.Source == CredentialSource.ClaudeCodeFile &&
            status.HasClaudeCredentialsFile &&
            CanRunBackgroundService(status) &&
            boundary.ReadState == ClaudeCredentialBoundaryReadState.Readable &&
            boundary.TokenValidity == ClaudeCredentialTokenValidity.FutureValid &&
            string.Equals(
                ClaudeCredentialBoundary.NormalizeCredentialPath(status.ActiveCredentialFilePath ?? string.Empty),
                boundary.NormalizedActiveCredentialFilePath,
                StringComparison.OrdinalIgnoreCase);
    }

    public static bool CanAttemptBrowserlessRecovery(
        ClaudeCredentialBoundary boundary,
        AppSettings settings)
    {
        return settings.ClaudeBrowserlessRecoveryEnabled &&
            !settings.ClaudeAutoConnectSuppressed &&
            boundary.IsBrowserlessRecoveryEligible;
    }
}
