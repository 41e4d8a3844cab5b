/*
 * Copies the values of persisted reporting state that may be missing into an identity snapshot for
 * diagnostics, together with whether the state could be read and its status.
 */
namespace ResourceRadar.Diagnostics;

internal sealed record CloudReportingInstallIdentity(
    Guid? AnonymousUserId,
    DateTime? CreatedAtUtc,
    DateTime? LastHeartbeatSentAtUtc,
    DateTime? LastDiagnosticsAcceptedAtUtc,
    bool StateAvailable,
    string? StateReadStatus)
{
    /// <summary>
    /// A null state yields null for all four values taken from it, while the availability flag and
    /// status pass through unchanged.
    /// </summary>
    public static CloudReportingInstallIdentity FromState(
        CloudReportingState? state,
        bool stateAvailable,
        string? stateReadStatus)
    {
        return new CloudReportingInstallIdentity(
            state?.AnonymousUserId,
            state?.CreatedAtUtc,
            state?.LastHeartbeatSentAtUtc,
            state?.LastDiagnosticsAcceptedAtUtc,
            stateAvailable,
            stateReadStatus);
    }
}
