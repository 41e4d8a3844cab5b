/*
 * Names the failure reasons as an enum; None comes first, so it has value zero and is what a
 * default-initialized field holds.
 */
namespace ResourceRadar.Hardware;

internal enum HardwareTemperatureManualFailureReason
{
    None,
    MissingSelectionKey,
    SensorMissing,
    DuplicateStableKey,
    MissingValue,
    NullValue,
    InvalidValue,
    CachedValue,
    StaleValue,
    GpuSelectionMissing,
    GpuSelectionMismatch,
    DomainIneligible,
    InvalidSelectionKey,
    UnknownCacheState,
    MissingCacheState,
    HardwareClassMismatch,
    UnknownDomain,
}
