/*
 * Carries credential metadata and CLI discovery details as init-only properties. A value is set
 * once when it is built and is otherwise changed only by copying it with a with-expression.
 */
namespace ResourceRadar.Security;

/// <summary>
/// What the Claude Code credentials file and the Claude CLI look like right now, without the token itself.
/// </summary>
public readonly record struct ClaudeCredentialStatus
{
    public ClaudeCredentialStatusKind Kind { get; init; }
    public CredentialSource Source { get; init; }
    public string? DetailMessage { get; init; }
    public DateTime? ExpiresAtUtc { get; init; }
    public bool HasRefreshToken { get; init; }
    public bool HasClaudeCredentialsFile { get; init; }
    public string? ActiveCredentialFilePath { get; init; }
    public string? SecondaryCredentialFilePath { get; init; }
    public string? AccountEmail { get; init; }
    public string? OrganizationUuid { get; init; }
    public string? SubscriptionType { get; init; }
    public string? RateLimitTier { get; init; }
    public bool IsClaudeCliAvailable { get; init; }
    public string? ClaudeCliExecutablePath { get; init; }
    public string? ClaudeCliSource { get; init; }
    public string? ClaudeCliVersion { get; init; }
    /// <summary>
    /// Nullable, so an unknown count stays distinct from zero candidates.
    /// </summary>
    public int? ClaudeCliCandidateCount { get; init; }
}
