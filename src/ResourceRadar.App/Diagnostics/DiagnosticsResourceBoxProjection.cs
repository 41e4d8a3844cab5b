/*
 * Declares the input and result shapes for projecting settings, a metric snapshot, and device and
 * disk data into a list of diagnostic resource boxes plus a redaction summary. Each box carries
 * its display state, its text, an unavailable reason and per-direction availability.
 */
using ResourceRadar.SettingsUi;

namespace ResourceRadar.Diagnostics;

internal sealed class DiagnosticsResourceBoxProjectionInput
{
    public DateTime? GeneratedAtUtc { get; init; }

    public AppSettings Settings { get; init; }

    public MetricSnapshot Snapshot { get; init; }

    public string CpuCoreSummary { get; init; }

    /// <summary>
    /// This defaults to the Empty sentinel and DiskSummary defaults to Unknown, so an initializer
    /// that omits them leaves neither null.
    /// </summary>
    public DetectedDevicePresentationSnapshot DeviceSnapshot { get; init; } =
        DetectedDevicePresentationSnapshot.Empty;

    public DiagnosticsDiskCapacitySummary DiskSummary { get; init; } =
        DiagnosticsDiskCapacitySummary.Unknown;

    public string SafeDiskSourceLabel { get; init; }

    public string SafeNetworkSourceLabel { get; init; }

    public string SafeGpuSelectionStateHint { get; init; }
}

internal readonly record struct DiagnosticsResourceBoxProjection(
    IReadOnlyList<DiagnosticsResourceBox> Boxes,
    DiagnosticsRedactionSummary RedactionSummary);

internal readonly record struct DiagnosticsResourceBox(
    string Key,
    string Label,
    bool Visible,
    bool Required,
    string DisplayMode,
    string DisplayState,
    string SourceCategory,
    string DisplayText,
    string UnavailableReason,
    string DeviceIdentity,
    string ValueSummary,
    string SelectionState,
    IReadOnlyList<DiagnosticsResourceBoxDirection> Directions);

internal readonly record struct DiagnosticsResourceBoxDirection(
    string Name,
    bool Available,
    string DisplayText,
    string UnavailableReason);

internal readonly record struct DiagnosticsDiskCapacitySummary(
    long? TotalBytes,
    long? FreeBytes)
{
    public static DiagnosticsDiskCapacitySummary Unknown { get; } = new(null, null);

    /// <summary>
    /// A summary counts as known when either figure is present, so a total without a free value
    /// still counts as known.
    /// </summary>
    public bool IsKnown => TotalBytes.HasValue || FreeBytes.HasValue;
}
