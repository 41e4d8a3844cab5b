// Stand-in for LibreHardwareMonitor.Hardware.SensorType from LibreHardwareMonitorLib (not served here).
namespace LibreHardwareMonitor.Hardware;

public enum SensorType
{
    Temperature,
    Load
}
