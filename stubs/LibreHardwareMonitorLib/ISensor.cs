// Stand-in for LibreHardwareMonitor.Hardware.ISensor from LibreHardwareMonitorLib (not served here).
namespace LibreHardwareMonitor.Hardware;

public interface ISensor
{
    string Identifier { get; }

    string Name { get; }

    SensorType SensorType { get; }

    float? Value { get; }
}
