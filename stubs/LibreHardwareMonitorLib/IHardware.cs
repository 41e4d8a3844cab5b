// Stand-in for LibreHardwareMonitor.Hardware.IHardware from LibreHardwareMonitorLib (not served here).
namespace LibreHardwareMonitor.Hardware;

public interface IHardware
{
    HardwareType HardwareType { get; }

    string Identifier { get; }

    string Name { get; }

    ISensor[] Sensors { get; }

    IHardware[] SubHardware { get; }

    void Update();
}
