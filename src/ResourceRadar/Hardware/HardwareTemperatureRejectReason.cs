/*
 * Why a temperature reading was rejected. None (0) means it was accepted.
 */
namespace ResourceRadar.Hardware;

public enum HardwareTemperatureRejectReason
{
    None,
    InvalidValue,
    UnsupportedDomain,
    AmbiguousDomain,
    DomainUnknown,
    DomainRejected,
    UnknownDomain,
    MemoryDomain,
    ImplausibleValue,
    NoValidValue,
    OutOfRange,
}
