namespace ResourceRadar.Hardware;

/// <summary>
/// Immutable snapshot of the most recent hardware read.
/// </summary>
public readonly record struct HardwareReadSnapshot
{
    /// <summary>
    /// Built with new(), so every property initializer runs: empty strings, Unavailable/None enums
    /// and empty identity instead of nulls and zeroed enums.
    /// </summary>
    public static HardwareReadSnapshot Empty { get; } = new();

    /// <summary>
    /// This explicit constructor is what makes new() apply the property initializers.
    /// default(HardwareReadSnapshot) still bypasses them, leaving CpuName null and the enums at
    /// zero.
    /// </summary>
    public HardwareReadSnapshot()
    {
    }

    public string CpuName { get; init; } = string.Empty;

    /// <summary>CPU temperature in °C; null when unavailable.</summary>
    public float? CpuTemperatureC { get; init; }

    /// <summary>Resolved source for <see cref="CpuTemperatureC"/>.</summary>
    public CpuTemperatureSource CpuTemperatureSource { get; init; } = CpuTemperatureSource.Unavailable;

    /// <summary>Confidence of the current CPU temperature.</summary>
    public TemperatureConfidence CpuTemperatureConfidence { get; init; } = TemperatureConfidence.None;

    public bool CpuTemperatureIsCoarse { get; init; }

    public TemperatureMetadata CpuTemperatureMetadata { get; init; } = TemperatureMetadata.None;

    /// <summary>
    /// Null unless a manual sensor selection was recorded for the CPU reading.
    /// </summary>
    internal HardwareTemperatureSensorSelection? CpuTemperatureManualSelection { get; init; }

    /// <summary>GPU load percentage; null when unavailable.</summary>
    public float? GpuUsagePercent { get; init; }

    /// <summary>True when a GPU load reading is present in this snapshot.</summary>
    public bool GpuUsageAvailable => GpuUsagePercent is not null;

    /// <summary>GPU temperature in °C; null when unavailable.</summary>
    public float? GpuTemperatureC { get; init; }

    /// <summary>Resolved source for <see cref="GpuTemperatureC"/>.</summary>
    public GpuTemperatureSource GpuTemperatureSource { get; init; } = GpuTemperatureSource.Unavailable;

    /// <summary>True when a supported GPU temperature source supplied a reading for this snapshot.</summary>
    public bool GpuTemperatureAvailable =>
        GpuTemperatureSource is GpuTemperatureSource.LhmSensor
            or GpuTemperatureSource.NvidiaNvml
            or GpuTemperatureSource.AmdAdlx
            or GpuTemperatureSource.IntelLevelZeroSysman
        && GpuTemperatureC is not null;

    public GpuTemperatureUnavailableReason GpuTemperatureUnavailableReason { get; init; } = GpuTemperatureUnavailableReason.None;

    public TemperatureMetadata GpuTemperatureMetadata { get; init; } = TemperatureMetadata.None;

    internal HardwareTemperatureSensorSelection? GpuTemperatureManualSelection { get; init; }

    /// <summary>
    /// Defaults to Empty rather than null, so readers can inspect the attempts without a null
    /// check.
    /// </summary>
    internal GpuTemperatureProviderAttemptMatrix GpuTemperatureProviderAttempts { get; init; } =
        GpuTemperatureProviderAttemptMatrix.Empty;

    public SelectedGpuIdentity SelectedGpu { get; init; } = SelectedGpuIdentity.Empty;

    /// <summary>
    /// Never null: a null DisplayName becomes an empty string.
    /// </summary>
    public string SelectedGpuName => SelectedGpu.DisplayName ?? string.Empty;

    /// <summary>
    /// Never null: a null StableId becomes an empty string, so an empty string here means no stable
    /// id.
    /// </summary>
    public string SelectedGpuStableId => SelectedGpu.StableId ?? string.Empty;
}
