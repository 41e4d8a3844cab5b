// Stand-in for LibreHardwareMonitor.Hardware.HardwareType from LibreHardwareMonitorLib (not served here).
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel
}
