/*
 * Immutable value record for one named quota window; any nullable field may be absent and stays
 * null.
 */
namespace ResourceRadar.Diagnostics;

internal readonly record struct CodexDiagnosticsQuotaWindow(
    string Name,
    bool Available,
    double? UsedPercent,
    DateTime? ResetsAtUtc,
    DateTime? ObservedAtUtc,
    int? WindowMinutes,
    string SourceCategory);
