/*
 * Groups the values a Claude diagnostics projection reads; each is set once through an init-only
 * property.
 */
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.Security;

namespace ResourceRadar.Diagnostics;

internal sealed class ClaudeDiagnosticsProjectionInput
{
    public DateTime? GeneratedAtUtc { get; init; }

    /// <summary>
    /// Defaults to 15 when an object initializer leaves it out, but an explicit null still replaces
    /// that default.
    /// </summary>
    public int? StaleAfterMinutes { get; init; } = 15;

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool Enabled { get; init; }

    public ClaudeCredentialStatus? CredentialStatus { get; init; }

    public ClaudeUsageSnapshot? UsageSnapshot { get; init; }

    public ClaudeDiagnosticDetail? DiagnosticDetail { get; init; }

    public ClaudeRefreshPresentation? Presentation { get; init; }

    public ClaudeProviderFailureEvidence? ProviderEvidence { get; init; }

    public string? SafeStatusMessage { get; init; }

    public DateTime? CooldownUntilUtc { get; init; }
}
