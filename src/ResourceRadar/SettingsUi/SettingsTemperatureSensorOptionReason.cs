/*
 * Why a sensor option looks the way it does. Several names match
 * HardwareTemperatureManualFailureReason, but the numbers differ (MissingSelectionKey is 1 there
 * and 8 here), so an integer cast between the two does not keep the meaning.
 */
using ResourceRadar.Hardware;

namespace ResourceRadar.SettingsUi;

internal enum SettingsTemperatureSensorOptionReason
{
    None,
    Loading,
    NoSensorsAvailable,
    InventoryUnavailable,
    InventoryInFlight,
    InventoryTimedOut,
    InventoryFailed,
    MissingSavedSelection,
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
}
