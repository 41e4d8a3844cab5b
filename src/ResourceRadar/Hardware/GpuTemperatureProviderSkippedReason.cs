/*
 * Why a provider read was skipped. None (0) means it was not skipped.
 */
namespace ResourceRadar.Hardware;

internal enum GpuTemperatureProviderSkippedReason
{
    None,
    NotRequired,
    SourceSelectionRequired,
    NoSelectedGpu,
    BackoffActive,
    InFlight,
    ProviderNotApplicable,
}
