/*
 * Holds a flat, all-string summary of hardware temperature diagnostics: process and library
 * states, and CPU and GPU requirement, availability, sensor selection, manual selection and
 * provider outcomes. Most values default to "unknown". Seven static presets cover outcomes that
 * carry no sensor detail. Each preset is built by the private Create factory and differs from the
 * others only in its status and capture age.
 */
namespace ResourceRadar.Diagnostics;

/// <summary>
/// In a record struct, the positional parameters become public read-write properties. Value
/// equality compares them together with every property declared below, so two summaries are equal
/// only when every string matches.
/// </summary>
internal record struct DiagnosticsHardwareTemperatureArtifactSummary(
    string SummaryStatus,
    string CaptureAge,
    string ProcessElevated,
    string LhmOpenState,
    string LhmReadState,
    string CpuRequired,
    string CpuAvailable,
    string CpuSource,
    string CpuConfidence,
    string CpuUnavailableReason,
    string GpuRequired,
    string GpuAvailable,
    string GpuSource,
    string GpuConfidence,
    string GpuUnavailableReason,
    string EffectiveGpuSelectionSource,
    string WindowsGpuDetected,
    string LhmGpuFound,
    string DxgiState,
    string GpuCounterState,
    string SensorCountBuckets,
    string AdapterCountBuckets,
    string RedactionFlags)
{
    /// <summary>
    /// Unlike the init-only properties that follow, these two have setters and can change after
    /// construction. Because the type is a struct, setting one on a value read from a preset such
    /// as Unknown changes only that copy, never the preset itself.
    /// </summary>
    public string SummarySource { get; set; } = "unknown";
    public string TemperatureRequirementSource { get; set; } = "unknown";
    /// <summary>
    /// The init-only properties are not constructor parameters. Positional construction, including
    /// Create, leaves them at "unknown" unless an object initializer or a with expression assigns
    /// them.
    /// </summary>
    public string CpuHardwarePresence { get; init; } = "unknown";
    public string CpuTemperatureSensorCountBucket { get; init; } = "unknown";
    public string CpuValuedTemperatureSensorCountBucket { get; init; } = "unknown";
    public string CpuMissingValueTemperatureSensorCountBucket { get; init; } = "unknown";
    public string CpuSelectedSensorState { get; init; } = "unknown";
    public string CpuSelectedSensorCategory { get; init; } = "unknown";
    public string CpuSelectedCandidateProviderKind { get; init; } = "unknown";
    public string CpuSelectedCandidatePhysicalDomain { get; init; } = "unknown";
    public string CpuRejectedCandidateCountBucket { get; init; } = "unknown";
    public string CpuRejectedCandidates { get; init; } = "unknown";
    public string CpuTemperatureDiagnosisCategory { get; init; } = "unknown";
    public string CpuTemperatureSelectionMode { get; init; } = "unknown";
    public string CpuTemperatureSelectedKeyState { get; init; } = "unknown";
    public string CpuTemperatureManualSensorState { get; init; } = "unknown";
    public string CpuTemperatureManualValueState { get; init; } = "unknown";
    public string CpuTemperatureManualCacheState { get; init; } = "unknown";
    public string CpuTemperatureManualProviderKind { get; init; } = "unknown";
    public string CpuTemperatureManualPhysicalDomain { get; init; } = "unknown";
    public string CpuTemperatureManualConfidence { get; init; } = "unknown";
    public string CpuTemperatureManualFailureReason { get; init; } = "unknown";
    /// <summary>
    /// The fallback group repeats the primary CPU group's hardware presence, count buckets,
    /// selected-candidate and rejected-candidate fields. It adds a hardware count bucket and a
    /// selected-sensor reason of its own.
    /// </summary>
    public string CpuFallbackAttempted { get; init; } = "unknown";
    public string CpuFallbackHardwarePresence { get; init; } = "unknown";
    public string CpuFallbackHardwareCountBucket { get; init; } = "unknown";
    public string CpuFallbackTemperatureSensorCountBucket { get; init; } = "unknown";
    public string CpuFallbackValuedCandidateCountBucket { get; init; } = "unknown";
    public string CpuFallbackSelectedSensorState { get; init; } = "unknown";
    public string CpuFallbackSelectedSensorCategory { get; init; } = "unknown";
    public string CpuFallbackSelectedCandidateProviderKind { get; init; } = "unknown";
    public string CpuFallbackSelectedCandidatePhysicalDomain { get; init; } = "unknown";
    public string CpuFallbackRejectedCandidateCountBucket { get; init; } = "unknown";
    public string CpuFallbackRejectedCandidates { get; init; } = "unknown";
    public string CpuFallbackSelectedSensorReason { get; init; } = "unknown";
    public string CpuFallbackDiagnosisCategory { get; init; } = "unknown";
    /// <summary>
    /// The GPU group has no rejected-candidates list and no fallback group. It adds a manual
    /// mismatch state and the provider attempt and failure fields that end the list.
    /// </summary>
    public string GpuHardwarePresence { get; init; } = "unknown";
    public string GpuTemperatureSensorCountBucket { get; init; } = "unknown";
    public string GpuValuedTemperatureSensorCountBucket { get; init; } = "unknown";
    public string GpuSelectedSensorState { get; init; } = "unknown";
    public string GpuSelectedSensorCategory { get; init; } = "unknown";
    public string GpuSelectedCandidateProviderKind { get; init; } = "unknown";
    public string GpuSelectedCandidatePhysicalDomain { get; init; } = "unknown";
    public string GpuRejectedCandidateCountBucket { get; init; } = "unknown";
    public string GpuTemperatureDiagnosisCategory { get; init; } = "unknown";
    public string GpuTemperatureSelectionMode { get; init; } = "unknown";
    public string GpuTemperatureSelectedKeyState { get; init; } = "unknown";
    public string GpuTemperatureManualSensorState { get; init; } = "unknown";
    public string GpuTemperatureManualValueState { get; init; } = "unknown";
    public string GpuTemperatureManualCacheState { get; init; } = "unknown";
    public string GpuTemperatureManualProviderKind { get; init; } = "unknown";
    public string GpuTemperatureManualPhysicalDomain { get; init; } = "unknown";
    public string GpuTemperatureManualConfidence { get; init; } = "unknown";
    public string GpuTemperatureManualFailureReason { get; init; } = "unknown";
    public string GpuTemperatureManualMismatchState { get; init; } = "unknown";
    public string GpuProviderAttemptStates { get; init; } = "unknown";
    public string GpuProviderFailureReasons { get; init; } = "unknown";

    /// <summary>
    /// Each preset is a get-only static initialized once. Since the type is a value type, every
    /// read hands out a copy, so a caller can derive a variant with a with expression without
    /// affecting other readers. Unknown and Absent differ only in CaptureAge, "unknown" versus
    /// "notApplicable", besides their status.
    /// </summary>
    public static DiagnosticsHardwareTemperatureArtifactSummary Unknown { get; } =
        Create(status: "unknown", captureAge: "unknown");

    public static DiagnosticsHardwareTemperatureArtifactSummary Absent { get; } =
        Create(status: "absent", captureAge: "notApplicable");

    /// <summary>
    /// This preset and the ones after it pass no captureAge, so Create's default applies. For
    /// example, ParseFailed ends up with SummaryStatus "parseFailed" and CaptureAge "unknown".
    /// </summary>
    public static DiagnosticsHardwareTemperatureArtifactSummary TooLarge { get; } =
        Create(status: "tooLarge");

    public static DiagnosticsHardwareTemperatureArtifactSummary Unreadable { get; } =
        Create(status: "unreadable");

    public static DiagnosticsHardwareTemperatureArtifactSummary UnsupportedSchema { get; } =
        Create(status: "unsupportedSchema");

    public static DiagnosticsHardwareTemperatureArtifactSummary ParseFailed { get; } =
        Create(status: "parseFailed");

    public static DiagnosticsHardwareTemperatureArtifactSummary MetadataOnly { get; } =
        Create(status: "metadataOnly");

    /// <summary>
    /// The factory passes status and captureAge positionally as SummaryStatus and CaptureAge and
    /// names every other constructor argument explicitly. The init-only properties keep their
    /// "unknown" initializers. Because equality is by value, comparing a summary with a preset such
    /// as MetadataOnly succeeds only if no field has been changed from what this factory produces.
    /// </summary>
    private static DiagnosticsHardwareTemperatureArtifactSummary Create(
        string status,
        string captureAge = "unknown") =>
        new(
            status,
            captureAge,
            ProcessElevated: "unknown",
            LhmOpenState: "unknown",
            LhmReadState: "unknown",
            CpuRequired: "unknown",
            CpuAvailable: "unknown",
            CpuSource: "unknown",
            CpuConfidence: "unknown",
            CpuUnavailableReason: "unknown",
            GpuRequired: "unknown",
            GpuAvailable: "unknown",
            GpuSource: "unknown",
            GpuConfidence: "unknown",
            GpuUnavailableReason: "unknown",
            EffectiveGpuSelectionSource: "unknown",
            WindowsGpuDetected: "unknown",
            LhmGpuFound: "unknown",
            DxgiState: "unknown",
            GpuCounterState: "unknown",
            SensorCountBuckets: "unknown",
            AdapterCountBuckets: "unknown",
            RedactionFlags: null!);
}
