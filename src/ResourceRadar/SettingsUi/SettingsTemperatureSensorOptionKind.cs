/*
 * Kinds of entries in the temperature sensor list. Sensor (0) is a real sensor entry.
 */
using ResourceRadar.Hardware;

namespace ResourceRadar.SettingsUi;

internal enum SettingsTemperatureSensorOptionKind
{
    Sensor,
    Loading,
    Fallback,
    MissingSavedSelection,
}
