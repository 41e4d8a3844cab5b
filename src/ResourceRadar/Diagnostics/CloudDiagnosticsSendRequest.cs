/*
 * Input for one diagnostics upload, including report text and an anonymous user id.
 */
namespace ResourceRadar.Diagnostics;

internal sealed record CloudDiagnosticsSendRequest(
    string ReportText,
    string UserMessage,
    string ReplyEmail,
    DateTime ReportGeneratedAtUtc,
    Guid AnonymousUserId);
