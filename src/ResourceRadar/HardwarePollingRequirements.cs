/*
 * Describes which hardware metrics need polling, one flag per metric, taken directly from which
 * display boxes the settings show.
 */
namespace ResourceRadar;

public readonly record struct HardwarePollingRequirements(
    bool CpuUsage,
    bool RamUsage,
    bool GpuUsage,
    bool CpuTemperature,
    bool GpuTemperature,
    bool DiskIo,
    bool NetworkIo)
{
    /// <summary>
    /// False only when every metric flag is off, as when all seven boxes are hidden in the settings
    /// it was built from.
    /// </summary>
    public bool Any => CpuUsage || RamUsage || GpuUsage || CpuTemperature || GpuTemperature || DiskIo || NetworkIo;

    internal static HardwarePollingRequirements FromSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return new HardwarePollingRequirements(
            CpuUsage: settings.ShowCpuBox,
            RamUsage: settings.ShowRamBox,
            GpuUsage: settings.ShowGpuBox,
            CpuTemperature: settings.ShowCpuTempBox,
            GpuTemperature: settings.ShowGpuTempBox,
            DiskIo: settings.ShowDiskBox,
            NetworkIo: settings.ShowNetworkBox);
    }
}
