/*
 * Immutable record of one CLI discovery result. The factory methods build the states without a
 * found executable: availability false, no path, source or version. Callers that check
 * IsClaudeCliAvailable therefore treat all of them alike. MarkStale keeps every other field,
 * including a found path, and changes only the state.
 */
namespace ResourceRadar.Security;

/// <summary>
/// The last known result of looking for the Claude Code CLI.
/// </summary>
internal readonly record struct ClaudeCliDiscoverySnapshot(
    ClaudeCliDiscoverySnapshotState State,
    bool IsClaudeCliAvailable,
    string? ExecutablePath,
    string? Source,
    string? Version,
    int CandidateCount,
    DateTime UpdatedAtUtc,
    string? FailureMessage = null)
{
    public static ClaudeCliDiscoverySnapshot Unknown(DateTime nowUtc)
        => new(ClaudeCliDiscoverySnapshotState.Unknown, false, null, null, null, 0, nowUtc);

    public static ClaudeCliDiscoverySnapshot Refreshing(DateTime nowUtc)
        => new(ClaudeCliDiscoverySnapshotState.Refreshing, false, null, null, null, 0, nowUtc);

    /// <summary>
    /// Of the factories, only Failed carries a candidate count and message; the others record zero
    /// and no message.
    /// </summary>
    public static ClaudeCliDiscoverySnapshot Failed(DateTime nowUtc, string? failureMessage, int candidateCount)
        => new(ClaudeCliDiscoverySnapshotState.Failed, false, null, null, null, candidateCount, nowUtc, failureMessage);

    public ClaudeCliDiscoverySnapshot MarkStale()
        => this with { State = ClaudeCliDiscoverySnapshotState.Stale };
}
