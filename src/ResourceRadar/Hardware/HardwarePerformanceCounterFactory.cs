/*
 * Delegate that builds a performance counter from its category, counter and instance names.
 */
namespace ResourceRadar.Hardware;

internal delegate IHardwarePerformanceCounter HardwarePerformanceCounterFactory(
    string categoryName,
    string counterName,
    string instanceName);
