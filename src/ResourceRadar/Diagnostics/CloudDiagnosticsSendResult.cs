/*
 * Outcome of a diagnostics upload. The reporting client sets RetryAfter on HTTP 429.
 */
namespace ResourceRadar.Diagnostics;

internal sealed record CloudDiagnosticsSendResult(
    bool Succeeded,
    string? ReportId,
    string? Message,
    TimeSpan? RetryAfter = null);
