/*
 * Whether the sensor is chosen automatically (default 0) or manually.
 */
namespace ResourceRadar.Hardware;

public enum HardwareTemperatureSensorSelectionMode
{
    Auto,
    Manual,
}
