/*
 * Carries one named quota window's availability, used percentage, optional reset and observation
 * times.
 */
namespace ResourceRadar.Diagnostics;

internal readonly record struct ClaudeDiagnosticsQuotaWindow(
    string Name,
    bool Available,
    double UsedPercent,
    DateTime? ResetsAtUtc,
    DateTime? ObservedAtUtc,
    string SourceCategory);
