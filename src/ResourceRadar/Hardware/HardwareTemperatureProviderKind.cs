/*
 * Temperature backend that produced a reading. Unknown (0) is the default.
 */
namespace ResourceRadar.Hardware;

public enum HardwareTemperatureProviderKind
{
    Unknown,
    LibreHardwareMonitor,
    NvidiaNvml,
    AmdAdlx,
    IntelLevelZeroSysman,
}
