/*
 * Immutable value records carry what the UI shows after a Claude refresh, the settings header and
 * detail text, and the credential-recovery diagnostics. Because they are record structs, equality
 * compares every field. On the refresh record, the init-only extras sit outside the positional
 * parameters, so callers set them with object initializers and credential health stays Unknown
 * unless one is given.
 */
namespace ResourceRadar.AiProviders.Claude;


internal readonly record struct ClaudeRefreshPresentation(
    AiRefreshStatusResult Result,
    string? StatusText,
    string? PlanText,
    string? HintText,
    bool ShowUseAutoButton,
    bool ShowSignInButton,
    string? RateLimitInfoMessage)
{
    /// <summary>
    /// Chains to the primary constructor with RateLimitInfoMessage set to null; its fifth and sixth
    /// arguments fill ShowUseAutoButton and ShowSignInButton, in that order.
    /// </summary>
    public ClaudeRefreshPresentation(
        AiRefreshStatusResult result,
        string? statusText,
        string? planText,
        string? hintText,
        bool credentialFileBlocked,
        bool showRefreshButton)
        : this(result, statusText, planText, hintText, credentialFileBlocked, showRefreshButton, RateLimitInfoMessage: null)
    {
    }

    /// <summary>
    /// Additional presentation fields owned by the provider.
    /// </summary>
    public CredentialHealthKind CredentialHealth { get; init; } = CredentialHealthKind.Unknown;

    public bool HasProviderConfirmedAccessUnavailableWarning { get; init; }

    /// <summary>
    /// Diagnostic-only recovery-intent label for Claude.
    /// </summary>
    public string? DiagnosticRecoveryStatus { get; init; }
}

/// <summary>
/// HeaderText is nullable while DetailStatusText is not, so a detail line is always supplied even
/// when there is no header.
/// </summary>
internal readonly record struct ClaudeSettingsStatusPresentation(
    string? HeaderText,
    AiRefreshTone HeaderTone,
    string DetailStatusText);

/// <summary>
/// Resolver diagnostics for credential recovery.
/// </summary>
internal readonly record struct ClaudeRecoveryDiagnostics(
    string MethodSequence,
    string DirectRefreshOutcome,
    string CliBrowserlessOutcome,
    bool CliFallbackSkipped,
    string CliFallbackSkipReason,
    bool SameBoundaryBlockActive,
    bool CooldownActive,
    string StoredResultAgeBucket);
