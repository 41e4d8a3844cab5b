/*
 * Counts of skipped, timed-out and deferred reader operations, with IsKnown marking whether the
 * counts hold real figures.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct HardwareReaderContentionCounters(
    bool IsKnown,
    long InFlightSkipCount,
    long OperationTimeoutCount,
    long DeferredPreferenceApplyCount,
    long DeferredImmediateRefreshCount)
{
    /// <summary>
    /// Has IsKnown false and every count zero, so zeros here don't mean that nothing happened.
    /// </summary>
    public static HardwareReaderContentionCounters Unknown { get; } = new(
        IsKnown: false,
        InFlightSkipCount: 0,
        OperationTimeoutCount: 0,
        DeferredPreferenceApplyCount: 0,
        DeferredImmediateRefreshCount: 0);
}
