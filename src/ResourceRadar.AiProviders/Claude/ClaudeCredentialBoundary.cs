/*
 * Captures a snapshot of which Claude Code credential file is active and what account, plan,
 * scopes and token state it holds, so that two snapshots can be compared around a recovery
 * attempt. The NormalizeCredentialPath and NormalizeScopes helpers produce the path and scope
 * values the snapshot stores. CompareForRecovery applies its checks in a fixed order and returns
 * the first failing category with a reason, or SameBoundary.
 */
using System.IO;
using ResourceRadar.Security;

namespace ResourceRadar.AiProviders.Claude;

/// <summary>
/// Outcome of CompareForRecovery; Reason is null only for SameBoundary, and each Is* property tests
/// one Kind.
/// </summary>
internal readonly record struct ClaudeCredentialBoundaryComparison(
    ClaudeCredentialBoundaryComparisonKind Kind,
    string? Reason)
{
    public bool IsSameBoundary => Kind == ClaudeCredentialBoundaryComparisonKind.SameBoundary;
    public bool IsChangedBoundary => Kind == ClaudeCredentialBoundaryComparisonKind.ChangedBoundary;
    public bool IsInsufficientBoundary => Kind == ClaudeCredentialBoundaryComparisonKind.InsufficientBoundary;
    public bool IsMismatch => Kind == ClaudeCredentialBoundaryComparisonKind.Mismatch;
}

internal sealed record ClaudeCredentialBoundary(
    string ActiveCredentialFilePath,
    string NormalizedActiveCredentialFilePath,
    CredentialSource Source,
    ClaudeCredentialBoundaryReadState ReadState,
    string? AccountEmail,
    string? AccountOrganizationId,
    string? OrganizationUuid,
    string? SubscriptionType,
    string? RateLimitTier,
    IReadOnlyList<string> Scopes,
    ClaudeCredentialRefreshTokenAvailability RefreshTokenAvailability,
    ClaudeCredentialTokenValidity TokenValidity)
{
    /// <summary>
    /// Any read state other than Missing counts as having a file, including states that are not
    /// Readable.
    /// </summary>
    public bool HasCredentialFile => ReadState != ClaudeCredentialBoundaryReadState.Missing;
    public bool HasExplicitScopes => Scopes.Count > 0;
    public bool HasRequiredBrowserlessScopes => HasScope("user:profile") && HasScope("user:inference");
    public bool HasAccountIdentity =>
        !string.IsNullOrWhiteSpace(AccountEmail) || !string.IsNullOrWhiteSpace(AccountOrganizationId);
    /// <summary>
    /// Without an email or organization id the snapshot cannot identify the account.
    /// </summary>
    public bool RequiresFreshUsageRead => !HasAccountIdentity;

    /// <summary>
    /// True only for a readable Claude Code file whose token has expired but has a refresh token
    /// and lists both user:profile and user:inference scopes.
    /// </summary>
    public bool IsBrowserlessRecoveryEligible =>
        Source == CredentialSource.ClaudeCodeFile &&
        ReadState == ClaudeCredentialBoundaryReadState.Readable &&
        TokenValidity == ClaudeCredentialTokenValidity.Expired &&
        RefreshTokenAvailability == ClaudeCredentialRefreshTokenAvailability.Present &&
        HasExplicitScopes &&
        HasRequiredBrowserlessScopes;

    public static ClaudeCredentialBoundaryComparison CompareForRecovery(
        ClaudeCredentialBoundary before,
        ClaudeCredentialBoundary after)
    {
        // The order of checks decides which reason is reported; for example, a changed path is
        // reported before missing identity is considered.
        if (!CanCompare(before) || !CanCompare(after))
        {
            return new ClaudeCredentialBoundaryComparison(
                ClaudeCredentialBoundaryComparisonKind.InsufficientBoundary,
                "A credential boundary is not comparable.");
        }

        // Paths are matched ignoring case, so two spellings that differ only in case count as the
        // same file.
        if (!string.Equals(
                before.NormalizedActiveCredentialFilePath,
                after.NormalizedActiveCredentialFilePath,
                StringComparison.OrdinalIgnoreCase))
        {
            return new ClaudeCredentialBoundaryComparison(
                ClaudeCredentialBoundaryComparisonKind.ChangedBoundary,
                "The active credential file path changed.");
        }

        // Identity is required on both sides; a missing identity gives InsufficientBoundary rather
        // than Mismatch.
        if (!before.HasAccountIdentity || !after.HasAccountIdentity)
        {
            return new ClaudeCredentialBoundaryComparison(
                ClaudeCredentialBoundaryComparisonKind.InsufficientBoundary,
                "Account identity is unavailable.");
        }

        // Any metadata field that appears, disappears or changes, or any scope difference, counts
        // as a Mismatch.
        if (HasMetadataMismatch(before.AccountEmail, after.AccountEmail) ||
            HasMetadataMismatch(before.AccountOrganizationId, after.AccountOrganizationId) ||
            HasMetadataMismatch(before.OrganizationUuid, after.OrganizationUuid) ||
            HasMetadataMismatch(before.SubscriptionType, after.SubscriptionType) ||
            HasMetadataMismatch(before.RateLimitTier, after.RateLimitTier) ||
            !ScopesEqual(before.Scopes, after.Scopes))
        {
            return new ClaudeCredentialBoundaryComparison(
                ClaudeCredentialBoundaryComparisonKind.Mismatch,
                "Credential identity, plan, or scopes changed.");
        }

        return new ClaudeCredentialBoundaryComparison(
            ClaudeCredentialBoundaryComparisonKind.SameBoundary,
            Reason: null);
    }

    /// <summary>
    /// Returns null for blank input; otherwise trims whitespace, resolves to a full path when
    /// possible, and strips trailing separators. If GetFullPath throws one of the listed
    /// exceptions, the trimmed input is kept as is.
    /// </summary>
    public static string? NormalizeCredentialPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var fullPath = path.Trim();
        try
        {
            fullPath = Path.GetFullPath(fullPath);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }

        return fullPath.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Drops blank entries, trims the rest, removes case-insensitive duplicates (the first spelling
    /// wins) and sorts ignoring case; for example ["b", " A ", "a"] becomes ["A", "b"].
    /// </summary>
    public static IReadOnlyList<string> NormalizeScopes(IEnumerable<string>? scopes)
    {
        if (scopes == null)
            return Array.Empty<string>();

        return scopes
            .Where(scope => !string.IsNullOrWhiteSpace(scope))
            .Select(scope => scope.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(scope => scope, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Case-insensitive linear search over Scopes.
    /// </summary>
    private bool HasScope(string requiredScope)
    {
        foreach (var scope in Scopes)
        {
            if (string.Equals(
                    scope,
                    requiredScope,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only readable Claude Code file snapshots with a non-blank normalized path can be compared.
    /// </summary>
    private static bool CanCompare(ClaudeCredentialBoundary boundary) =>
        boundary.Source == CredentialSource.ClaudeCodeFile &&
        boundary.ReadState == ClaudeCredentialBoundaryReadState.Readable &&
        !string.IsNullOrWhiteSpace(boundary.NormalizedActiveCredentialFilePath);

    /// <summary>
    /// Two blank values match; one blank and one present is a mismatch; otherwise the trimmed
    /// values must match exactly, including case.
    /// </summary>
    private static bool HasMetadataMismatch(string? before, string? after)
    {
        if (string.IsNullOrWhiteSpace(before) && string.IsNullOrWhiteSpace(after))
            return false;

        return string.IsNullOrWhiteSpace(before) ||
               string.IsNullOrWhiteSpace(after) ||
               !string.Equals(before.Trim(), after.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Compares position by position, so both lists must already be in the same order, as
    /// NormalizeScopes produces.
    /// </summary>
    private static bool ScopesEqual(
        IReadOnlyList<string> before,
        IReadOnlyList<string> after)
    {
        if (before.Count != after.Count)
            return false;

        for (var index = 0; index < before.Count; index++)
        {
            if (!string.Equals(
                    before[index],
                    after[index],
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }
}
