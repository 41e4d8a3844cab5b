/*
 * Holds one immutable sample of CPU, RAM, GPU, disk and network readings. The CPU and GPU
 * temperature parameters are declared again below as read-only properties. Their backing fields
 * are computed from the raw constructor values, so readers get the checked values rather than what
 * the caller passed. A temperature that the caller marks available is rejected if it fails the
 * range check or its metadata reports an unavailable or reject state. Rejection zeroes the reading
 * and resets its source, confidence and coarse flag. The per-metric availability flags, CPU name
 * and selected GPU are init-only members outside the positional list.
 */
using ResourceRadar.Hardware;

namespace ResourceRadar;

/// <summary>
/// The temperature parameters are shadowed by same-named members below, so their raw values reach
/// readers only through the field initializers.
/// </summary>
public readonly record struct MetricSnapshot(
    float CpuUsage,
    CpuMetricMode ActiveCpuMode,
    float RamUsagePercent,
    float RamUsedGB,
    float RamTotalGB,
    float GpuUsage,
    float CpuTemperature,
    bool CpuTemperatureAvailable,
    CpuTemperatureSource CpuTemperatureSource,
    TemperatureConfidence CpuTemperatureConfidence,
    bool CpuTemperatureIsCoarse,
    float GpuTemperature,
    bool GpuTemperatureAvailable,
    GpuTemperatureSource GpuTemperatureSource,
    GpuTemperatureUnavailableReason GpuTemperatureUnavailableReason,
    TemperatureConfidence GpuTemperatureConfidence,
    float GpuMemUsedMB,
    float GpuMemTotalMB,
    string GpuName,
    bool GpuAvailable,
    float DiskReadMBps,
    float DiskWriteMBps,
    float NetDownMbps,
    float NetUpMbps,
    string NetAdapter,
    TemperatureMetadata CpuTemperatureMetadata = default,
    TemperatureMetadata GpuTemperatureMetadata = default)
{
    public string CpuName { get; init; } = string.Empty;

    /// <summary>
    /// Rejection applies only when the caller claims the reading is available. For example, 135
    /// passed as available becomes 0, while a reading passed as unavailable is kept unchanged.
    /// </summary>
    private readonly float _CpuTemperature =
        ShouldRejectAvailableTemperature(CpuTemperatureAvailable, CpuTemperature, CpuTemperatureMetadata) ? 0f : CpuTemperature;
    public float CpuTemperature => _CpuTemperature;

    /// <summary>
    /// All three conditions must hold. For example, 45 passed as available with metadata free of
    /// unavailable or reject states stays available, while 0 or NaN makes it false.
    /// </summary>
    private readonly bool _CpuTemperatureAvailable =
        CpuTemperatureAvailable && IsValidTemperature(CpuTemperature) && !CpuTemperatureMetadata.HasUnavailableOrRejectState;
    public bool CpuTemperatureAvailable => _CpuTemperatureAvailable;

    /// <summary>
    /// The source, confidence and coarse flag use the same rejection test as the reading. A
    /// rejected reading therefore reports an Unavailable source, None confidence and a coarse flag
    /// of false.
    /// </summary>
    private readonly CpuTemperatureSource _CpuTemperatureSource =
        ShouldRejectAvailableTemperature(CpuTemperatureAvailable, CpuTemperature, CpuTemperatureMetadata)
            ? CpuTemperatureSource.Unavailable
            : CpuTemperatureSource;
    public CpuTemperatureSource CpuTemperatureSource => _CpuTemperatureSource;

    private readonly TemperatureConfidence _CpuTemperatureConfidence =
        ShouldRejectAvailableTemperature(CpuTemperatureAvailable, CpuTemperature, CpuTemperatureMetadata)
            ? TemperatureConfidence.None
            : CpuTemperatureConfidence;
    public TemperatureConfidence CpuTemperatureConfidence => _CpuTemperatureConfidence;

    private readonly bool _CpuTemperatureIsCoarse =
        ShouldRejectAvailableTemperature(CpuTemperatureAvailable, CpuTemperature, CpuTemperatureMetadata)
            ? false
            : CpuTemperatureIsCoarse;
    public bool CpuTemperatureIsCoarse => _CpuTemperatureIsCoarse;

    /// <summary>
    /// Normalization is given the raw availability flag and the range check separately.
    /// NoSupportedSource is passed as the CPU's reason because the CPU has no reason parameter of
    /// its own.
    /// </summary>
    private readonly TemperatureMetadata _CpuTemperatureMetadata =
        TemperatureMetadata.NormalizeForDisplay(
            CpuTemperatureAvailable,
            IsValidTemperature(CpuTemperature),
            CpuTemperatureMetadata,
            TemperatureUnavailableReason.NoSupportedSource);
    public TemperatureMetadata CpuTemperatureMetadata => _CpuTemperatureMetadata;

    private readonly float _GpuTemperature =
        ShouldRejectAvailableTemperature(GpuTemperatureAvailable, GpuTemperature, GpuTemperatureMetadata) ? 0f : GpuTemperature;
    public float GpuTemperature => _GpuTemperature;

    private readonly bool _GpuTemperatureAvailable =
        GpuTemperatureAvailable && IsValidTemperature(GpuTemperature) && !GpuTemperatureMetadata.HasUnavailableOrRejectState;
    public bool GpuTemperatureAvailable => _GpuTemperatureAvailable;

    private readonly GpuTemperatureSource _GpuTemperatureSource =
        ShouldRejectAvailableTemperature(GpuTemperatureAvailable, GpuTemperature, GpuTemperatureMetadata)
            ? GpuTemperatureSource.Unavailable
            : GpuTemperatureSource;
    public GpuTemperatureSource GpuTemperatureSource => _GpuTemperatureSource;

    private readonly TemperatureConfidence _GpuTemperatureConfidence =
        ShouldRejectAvailableTemperature(GpuTemperatureAvailable, GpuTemperature, GpuTemperatureMetadata)
            ? TemperatureConfidence.None
            : GpuTemperatureConfidence;
    public TemperatureConfidence GpuTemperatureConfidence => _GpuTemperatureConfidence;

    /// <summary>
    /// The GPU passes its own reason, first mapped into the shared reason type by
    /// ResolveGpuTemperatureUnavailableReason.
    /// </summary>
    private readonly TemperatureMetadata _GpuTemperatureMetadata =
        TemperatureMetadata.NormalizeForDisplay(
            GpuTemperatureAvailable,
            IsValidTemperature(GpuTemperature),
            GpuTemperatureMetadata,
            ResolveGpuTemperatureUnavailableReason(GpuTemperatureUnavailableReason));
    public TemperatureMetadata GpuTemperatureMetadata => _GpuTemperatureMetadata;

    public SelectedGpuIdentity SelectedGpu { get; init; } = SelectedGpuIdentity.Empty;

    /// <summary>
    /// These flags default to false unless they are set in an object initializer, and nothing in
    /// this type derives them from the readings.
    /// </summary>
    public bool CpuUsageAvailable { get; init; }

    public bool RamUsageAvailable { get; init; }

    public bool DiskReadAvailable { get; init; }

    public bool DiskWriteAvailable { get; init; }

    public bool NetDownAvailable { get; init; }

    public bool NetUpAvailable { get; init; }

    /// <summary>
    /// Returns true only for a reading that is claimed available but fails the range check or
    /// carries an unavailable or reject state. A reading passed as unavailable is never rejected.
    /// </summary>
    private static bool ShouldRejectAvailableTemperature(
        bool isAvailable,
        float value,
        TemperatureMetadata metadata)
    {
        return isAvailable && (!IsValidTemperature(value) || metadata.HasUnavailableOrRejectState);
    }

    private static bool IsValidTemperature(float value)
    {
        // Valid readings lie strictly between 0 and 130. For example, 0 and 130 fail, 129.5
        // passes, and NaN and infinities fail.
        return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f && value < 130f;
    }

    private static TemperatureUnavailableReason ResolveGpuTemperatureUnavailableReason(
        GpuTemperatureUnavailableReason unavailableReason)
    {
        // Five reasons map to the members of the same name. Any other value, including ones not
        // listed here, becomes NoSupportedSource.
        return unavailableReason switch
        {
            GpuTemperatureUnavailableReason.NoSelectedGpu => TemperatureUnavailableReason.NoSelectedGpu,
            GpuTemperatureUnavailableReason.SourceSelectionRequired => TemperatureUnavailableReason.SourceSelectionRequired,
            GpuTemperatureUnavailableReason.WaitingForIntegratedProxy => TemperatureUnavailableReason.WaitingForIntegratedProxy,
            GpuTemperatureUnavailableReason.SelectedGpuChanged => TemperatureUnavailableReason.SelectedGpuChanged,
            GpuTemperatureUnavailableReason.SharedProxyRestricted => TemperatureUnavailableReason.SharedProxyRestricted,
            _ => TemperatureUnavailableReason.NoSupportedSource
        };
    }
}
