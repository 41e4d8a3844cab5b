/*
 * Which temperature metric is meant. Unknown (0) is the default, and CPU and GPU follow.
 */
namespace ResourceRadar.Hardware;

internal enum HardwareTemperatureMetricKind
{
    Unknown,
    CpuTemperature,
    GpuTemperature,
}
