/*
 * Selection outcome. Members start at 1, so a default value of 0 matches none of them.
 */
namespace ResourceRadar.Hardware;

internal enum HardwareTemperatureSensorSelectionState
{
    AutoAccepted = 1,
    ManualPublishable = 2,
    ManualUnavailable = 3,
    DomainIneligible = 4,
}
