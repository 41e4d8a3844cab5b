/*
 * Describes one diagnostics artifact as a label plus coarse string buckets for existence, size,
 * age, line count and read status, rather than raw values. The presets give the two known
 * artifacts an all-"unknown" state, and Unavailable builds the same shape for any label.
 */
namespace ResourceRadar.Diagnostics;

internal readonly record struct DiagnosticsKnownArtifactMetadata(
    string Label,
    string ExistsBucket,
    string SizeBucket,
    string AgeBucket,
    string LineCountBucket,
    string ReadStatusBucket)
{
    public static DiagnosticsKnownArtifactMetadata StartupTraceUnknown { get; } = new(
        Label: "startup-trace.log",
        ExistsBucket: "unknown",
        SizeBucket: "unknown",
        AgeBucket: "unknown",
        LineCountBucket: "unknown",
        ReadStatusBucket: "unknown");

    public static DiagnosticsKnownArtifactMetadata HardwareTemperatureDiagnosticsUnknown { get; } = new(
        Label: "hardware-temperature-diagnostics.json",
        ExistsBucket: "unknown",
        SizeBucket: "unknown",
        AgeBucket: "unknown",
        LineCountBucket: "unknown",
        ReadStatusBucket: "unknown");

    /// <summary>
    /// Only the read status is taken from the caller. The classifier inspects only
    /// ReadStatusBucket, so passing "readFailed" marks the artifact as a problem.
    /// </summary>
    public static DiagnosticsKnownArtifactMetadata Unavailable(string label, string readStatus)
    {
        return new DiagnosticsKnownArtifactMetadata(
            Label: label,
            ExistsBucket: "unknown",
            SizeBucket: "unknown",
            AgeBucket: "unknown",
            LineCountBucket: "unknown",
            ReadStatusBucket: readStatus);
    }
}
