// Stand-in for LibreHardwareMonitor.Hardware.Computer from LibreHardwareMonitorLib (not served here).
// It has no device drivers, so an opened computer finds no hardware.
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware;

public class Computer
{
    private readonly List<IHardware> _hardware = new();

    public IList<IHardware> Hardware => _hardware;

    public bool IsCpuEnabled { get; set; }

    public bool IsGpuEnabled { get; set; }

    public bool IsMemoryEnabled { get; set; }

    public bool IsMotherboardEnabled { get; set; }

    public bool IsControllerEnabled { get; set; }

    public bool IsNetworkEnabled { get; set; }

    public bool IsStorageEnabled { get; set; }

    public bool IsBatteryEnabled { get; set; }

    public bool IsPsuEnabled { get; set; }

    public void Open()
    {
        _hardware.Clear();
    }

    public void Close()
    {
        _hardware.Clear();
    }
}
