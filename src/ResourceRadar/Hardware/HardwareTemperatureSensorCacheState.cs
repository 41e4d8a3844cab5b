/*
 * Freshness of a sensor's value. Unknown (0) is the default state.
 */
namespace ResourceRadar.Hardware;

internal enum HardwareTemperatureSensorCacheState
{
    Unknown,
    Current,
    Cached,
    Stale,
    Missing,
}
