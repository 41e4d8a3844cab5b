namespace ResourceRadar.AiProviders.Claude;


/// <summary>
/// Diagnostics for Claude CLI discovery.
/// </summary>
internal readonly record struct ClaudeCliDiscoveryDiagnostics(
    string DiscoveryState,
    bool Available,
    string? SourceCategory,
    int? CandidateCount,
    bool? VersionPresent,
    string DiscoveryAgeBucket);
