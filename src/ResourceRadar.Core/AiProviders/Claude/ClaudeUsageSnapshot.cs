namespace ResourceRadar.AiProviders.Claude;

public readonly record struct ClaudeUsageSnapshot(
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
    internal ClaudeQuotaReadPath QuotaReadPath { get; init; } = ClaudeQuotaReadPath.Unknown;
    internal ClaudeProviderFailureEvidence? ProviderEvidence { get; init; }
}
