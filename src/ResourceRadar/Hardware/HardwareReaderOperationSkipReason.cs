/*
 * Reasons a hardware reader operation was skipped, with None meaning it was not skipped.
 */
namespace ResourceRadar.Hardware;

internal enum HardwareReaderOperationSkipReason
{
    None,
    InFlight,
    TimedOut,
}
