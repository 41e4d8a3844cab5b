/*
 * Heartbeat outcome, reduced to whether the server returned a success status.
 */
namespace ResourceRadar.Diagnostics;

internal sealed record CloudHeartbeatSendResult(
    bool Succeeded);
