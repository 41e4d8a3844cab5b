/*
 * Input for one heartbeat: anonymous user id, app version and send time.
 */
namespace ResourceRadar.Diagnostics;

internal sealed record CloudHeartbeatRequest(
    Guid AnonymousUserId,
    string AppVersion,
    DateTime SentAtUtc);
