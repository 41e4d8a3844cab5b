namespace ResourceRadar.Hardware;

public enum HardwareTemperatureRejectReason
{
    None,
    InvalidValue,
    UnsupportedDomain,
    AmbiguousDomain,
}
