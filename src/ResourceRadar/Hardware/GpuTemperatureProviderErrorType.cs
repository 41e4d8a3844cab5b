/*
 * Failure categories for a GPU temperature provider read. None (0) means no error, and every other
 * member names one distinct cause, such as Timeout.
 */
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ResourceRadar.Hardware;

internal enum GpuTemperatureProviderErrorType
{
    None,
    MissingRuntime,
    UnsupportedSensor,
    DeviceLost,
    DependencyUnavailable,
    Timeout,
    SelectedAdapterMismatch,
    SleepingGpu,
    Exception,
    CandidateRejected,
    ImplausibleTemperature,
    ReadFailure,
    AccessDenied,
    Unavailable,
}
