/*
 * Holds the fixed timing limits, all-enabled defaults and name-parsing patterns used by the
 * hardware monitor service. It also declares the readonly record structs that carry CPU, RAM and
 * GPU readings and temperature availability. Because those structs are readonly value types, a
 * snapshot cannot change once it is built.
 */
using Forms = System.Windows.Forms;
using LibreHardwareMonitor.Hardware;
using ResourceRadar.Hardware;

namespace ResourceRadar;

public sealed partial class HardwareMonitorService : IDisposable
{
    private static readonly TimeSpan CpuInvalidLogInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan NonFatalLogInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DefaultHardwareReaderOperationTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ImmediateTelemetryRefreshBoundedWait = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Every flag is true, so the default requests all seven metrics.
    /// </summary>
    private static readonly HardwarePollingRequirements DefaultPollingRequirements = new(
        CpuUsage: true,
        RamUsage: true,
        DiskIo: true,
        NetworkIo: true,
        GpuUsage: true,
        GpuTemperature: true,
        CpuTemperature: true);
    /// <summary>
    /// All five settings areas are flagged as affected.
    /// </summary>
    private static readonly HardwareMonitorSettingsImpact InitialHardwareSettingsImpact = new(
        DiskSource: true,
        NetworkSource: true,
        GpuPreference: true,
        TemperatureSensorSelection: true,
        PollingRequirements: true);
    private static readonly TimeSpan GpuReaderRecoveryBackoff = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan GpuMetadataSlowCadence = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Captures the LUID low and high hex parts, the physical adapter index and the engine index.
    /// The pid_ prefix is optional, the match is not anchored at the start, and an underscore must
    /// follow the engine number. For example, pid_12_luid_0x5_0x1A_phys_0_eng_3_engtype_3D gives
    /// luidLow 0x5, luidHigh 0x1A, phys 0 and eng 3.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GpuEngineInstanceRegex = new(
        @"(?:pid_\d+_)?luid_(?<luidLow>0x[0-9A-Fa-f]+)_(?<luidHigh>0x[0-9A-Fa-f]+)_phys_(?<phys>\d+)_eng_(?<eng>\d+)_",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Unlike the engine pattern, this one ends with $, so the name must stop right after the phys
    /// digits. For example, luid_0x5_0x1A_phys_1 gives phys 1, but a name with anything after the
    /// digits does not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GpuMemoryInstanceRegex = new(
        @"luid_(?<luidLow>0x[0-9A-Fa-f]+)_(?<luidHigh>0x[0-9A-Fa-f]+)_phys_(?<phys>\d+)$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    internal readonly record struct GpuTemperatureReading(
        float TemperatureC,
        GpuTemperatureSource Source,
        TemperatureConfidence Confidence,
        TemperatureMetadata Metadata);

    internal readonly record struct CpuTemperatureAvailabilityState(
        bool IsAvailable,
        float TemperatureC,
        CpuTemperatureSource Source,
        TemperatureConfidence Confidence,
        bool IsCoarse,
        TemperatureMetadata Metadata);

    internal readonly record struct GpuTemperatureAvailabilityState(
        bool IsAvailable,
        GpuTemperatureSource Source,
        GpuTemperatureUnavailableReason UnavailableReason,
        TemperatureConfidence Confidence,
        TemperatureMetadata Metadata);

    internal readonly record struct WindowsTelemetrySnapshot(
        bool HasCpuSample,
        CpuSample CpuSample,
        bool HasRamMetrics,
        RamMetrics RamMetrics);

    internal readonly partial record struct HardwareReaderTelemetrySnapshot(
        bool HasHardwareReadData,
        CpuTemperatureAvailabilityState CpuTemperature,
        string CpuName,
        SelectedGpuIdentity SelectedGpu,
        string GpuName,
        bool GpuUsageAvailable,
        float GpuUsagePercent,
        bool GpuTemperatureAvailable,
        float GpuTemperatureC,
        GpuTemperatureSource GpuTemperatureSource,
        GpuTemperatureUnavailableReason GpuTemperatureUnavailableReason,
        TemperatureConfidence GpuTemperatureConfidence,
        TemperatureMetadata GpuTemperatureMetadata);

    /// <summary>
    /// Only Intel, Nvidia and Amd map to display names; any other value returns an empty string
    /// instead of throwing.
    /// </summary>
    private static string GetGpuVendorName(GpuHardwareType hardwareType)
    {
        return hardwareType switch
        {
            GpuHardwareType.Intel => "Intel",
            GpuHardwareType.Nvidia => "NVIDIA",
            GpuHardwareType.Amd => "AMD",
            _ => string.Empty,
        };
    }
}
