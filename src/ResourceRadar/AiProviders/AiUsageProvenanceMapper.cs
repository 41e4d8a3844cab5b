/*
 * Maps a Claude or Codex usage snapshot to one provenance value for diagnostics, and FormatLabel
 * turns that value into its report label. For Claude the result comes from flags on the snapshot.
 * For Codex it also depends on whether a previous snapshot was kept and how old the last
 * successful quota read is.
 */
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar.AiProviders;

/// <summary>
/// Says where the usage percentages in a diagnostics report came from.
/// </summary>
internal static class AiUsageProvenanceMapper
{
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

    public static AiUsageProvenance MapClaude(ClaudeUsageSnapshot snapshot)
    {
        if (snapshot.IsAvailable)
        {
            return snapshot.IsFromHeaderFallback || snapshot.QuotaReadPath == ClaudeQuotaReadPath.HeaderFallback
                ? AiUsageProvenance.HeaderFallback
                : AiUsageProvenance.Primary;
        }

        if (snapshot.QuotaReadPath != ClaudeQuotaReadPath.RetainedSnapshot)
        {
            return AiUsageProvenance.Unavailable;
        }

        // A retained snapshot counts as Stale only when its error message is exactly "Data stale"
        // (ordinal, case-sensitive). Any other message stays Retained.
        return string.Equals(snapshot.ErrorMessage, "Data stale", StringComparison.Ordinal)
            ? AiUsageProvenance.Stale
            : AiUsageProvenance.Retained;
    }

    public static AiUsageProvenance MapCodex(
        CodexUsageSnapshot snapshot,
        DateTime? generatedAtUtc,
        DateTime? lastSuccessfulQuotaReadUtc,
        bool retainedPreviousSnapshot)
    {
        if (!snapshot.HasUsageData)
        {
            return AiUsageProvenance.Unavailable;
        }

        if (retainedPreviousSnapshot)
        {
            return AiUsageProvenance.Retained;
        }

        // Stale needs both timestamps and a gap strictly over 15 minutes. A report generated 16
        // minutes after the last read is Stale, exactly 15 minutes is Primary, and a missing
        // timestamp gives Primary.
        return generatedAtUtc.HasValue
               && lastSuccessfulQuotaReadUtc.HasValue
               && generatedAtUtc.Value - lastSuccessfulQuotaReadUtc.Value > StaleAfter
            ? AiUsageProvenance.Stale
            : AiUsageProvenance.Primary;
    }

    public static string FormatLabel(AiUsageProvenance provenance)
        => provenance switch
        {
            AiUsageProvenance.Primary => "primary",
            AiUsageProvenance.HeaderFallback => "headerFallback",
            AiUsageProvenance.Retained => "retained",
            AiUsageProvenance.Stale => "stale",
            AiUsageProvenance.Expired => "expired",
            _ => "unavailable",
        };
}
