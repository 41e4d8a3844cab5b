/*
 * Value record holding either one quota reading or one failure. Failures from ClaudeUsageClient
 * carry zero utilization, null reset times, IsAvailable false, an ErrorKind and a message.
 */
namespace ResourceRadar.AiProviders.Claude;

public record struct ClaudeUsageSnapshot(
    double FiveHourUtilization,
    double SevenDayUtilization,
    DateTime? FiveHourResetsAt,
    DateTime? SevenDayResetsAt,
    string? PlanName,
    bool IsAvailable,
    ClaudeUsageErrorKind ErrorKind,
    string? ErrorMessage)
{
    public bool IsFromHeaderFallback { get; init; }
    internal bool HasSevenDayUtilizationData { get; init; }
    public string? RawPlanTier { get; init; }
    internal ClaudeQuotaReadPath QuotaReadPath { get; set; } = ClaudeQuotaReadPath.Unknown;
    internal ClaudeProviderFailureEvidence? ProviderEvidence { get; set; }
    public DateTime? LastChecked { get; set; }
    public DateTime? Updated { get; set; }
    /// <summary>
    /// This is false for client-produced failures, since they have null reset times and IsAvailable
    /// false.
    /// </summary>
    public bool HasQuotaSummary => IsAvailable || FiveHourResetsAt.HasValue || SevenDayResetsAt.HasValue;
    public bool IsRateLimited => ErrorKind == ClaudeUsageErrorKind.RateLimited;
}
