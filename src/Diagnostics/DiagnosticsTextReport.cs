/*
 * Immutable result of Build: text, timestamp, truncation flag and redaction totals.
 */
namespace ResourceRadar.Diagnostics;

internal sealed record DiagnosticsTextReport(
    string Text,
    DateTime GeneratedUtc,
    bool Truncated,
    DiagnosticsRedactionSummary RedactionSummary);
