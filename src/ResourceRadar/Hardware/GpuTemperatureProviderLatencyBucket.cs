/*
 * Coarse read-latency buckets. NotAttempted and TimedOut stand apart from the three timed ranges.
 */
namespace ResourceRadar.Hardware;

internal enum GpuTemperatureProviderLatencyBucket
{
    Unknown,
    NotAttempted,
    Under50Milliseconds,
    Under250Milliseconds,
    Under1Second,
    Over1Second,
    TimedOut,
}
