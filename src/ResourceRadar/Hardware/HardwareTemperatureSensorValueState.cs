/*
 * Validity of a sensor value. Only CurrentValid marks a usable current reading.
 */
namespace ResourceRadar.Hardware;

internal enum HardwareTemperatureSensorValueState
{
    Unknown,
    CurrentValid,
    MissingValue,
    NullValue,
    InvalidValue,
    StaleValue,
    SensorMissing,
}
