/*
 * Names the result states; Unavailable comes first, so it is the default value.
 */
namespace ResourceRadar.Hardware;

internal enum HardwareTemperatureSensorInventoryResultState
{
    Unavailable,
    Fresh,
    Cached,
    InFlight,
    TimedOut,
    Failed,
}
