/*
 * Per-install reporting state that is persisted. SchemaVersion always returns the current
 * constant, 1.
 */
namespace ResourceRadar.Diagnostics;

internal sealed record CloudReportingState(
    Guid AnonymousUserId,
    DateTime? CreatedAtUtc,
    DateTime? LastHeartbeatSentAtUtc,
    DateTime? LastDiagnosticsAcceptedAtUtc)
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion => CurrentSchemaVersion;
}
