/*
 * Runs a live hardware-temperature probe on the thread pool, at most one at a time, and caches its
 * last successful summary. BuildSummary starts a probe and waits up to a timeout for it.
 * BuildSummaryNonBlocking starts a probe and returns at once. While a probe is pending, both
 * return the cached live result or a fallback tagged with reason codes. The probe's continuation
 * stores each success under the same lock the callers use, so later calls see the result even
 * after a caller stopped waiting.
 */
using ResourceRadar.Diagnostics;

namespace ResourceRadar;

internal sealed class DiagnosticsHardwareTemperatureSupportProbeCoordinator
{
    /// <summary>
    /// Guards both fields below; the probe continuation takes it too.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Probe currently running; null or completed means a new probe may start, which is why the
    /// checks test IsCompleted.
    /// </summary>
    private Task<DiagnosticsHardwareTemperatureArtifactSummary>? _liveSummaryTask;
    /// <summary>
    /// Last successful live summary; failed probes never clear it, so it can outlive several
    /// failures.
    /// </summary>
    private DiagnosticsHardwareTemperatureArtifactSummary? _cachedLiveSummary;

    public DiagnosticsHardwareTemperatureArtifactSummary BuildSummary(
        Func<DiagnosticsHardwareTemperatureArtifactSummary> liveSummaryProvider,
        Func<DiagnosticsHardwareTemperatureArtifactSummary> fallbackSummaryProvider,
        TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(liveSummaryProvider);
        ArgumentNullException.ThrowIfNull(fallbackSummaryProvider);

        Task<DiagnosticsHardwareTemperatureArtifactSummary> liveSummaryTask;
        lock (_lock)
        {
            // While a probe is pending, callers get the cached live result or the fallback instead
            // of starting a second probe.
            if (_liveSummaryTask is { IsCompleted: false })
            {
                return _cachedLiveSummary is { } cachedLiveSummary
                    ? MarkCachedLiveSummary(cachedLiveSummary)
                    : SettingsWindow.BuildHardwareTemperatureProbeFailureSummary(
                        fallbackSummaryProvider,
                        "liveProbeInFlight",
                        "artifactFallbackProbeInFlight");
            }

            liveSummaryTask = StartLiveSummaryTask(liveSummaryProvider);
            _liveSummaryTask = liveSummaryTask;
        }

        // A zero or negative timeout uses an already-completed task, so the call does not wait for
        // the probe.
        var timeoutTask = timeout <= TimeSpan.Zero
            ? Task.CompletedTask
            : Task.Delay(timeout);
        // Blocks the calling thread until the probe finishes or the timeout elapses; a timed-out
        // probe keeps running and its result still reaches the cache.
        var completedTask = Task.WhenAny(liveSummaryTask, timeoutTask).GetAwaiter().GetResult();
        if (ReferenceEquals(completedTask, liveSummaryTask))
            return liveSummaryTask.GetAwaiter().GetResult();

        return SettingsWindow.BuildHardwareTemperatureProbeFailureSummary(
            fallbackSummaryProvider,
            "liveProbeTimedOut",
            "artifactFallbackAfterTimeout");
    }

    public DiagnosticsHardwareTemperatureArtifactSummary BuildSummaryNonBlocking(
        Func<DiagnosticsHardwareTemperatureArtifactSummary> liveSummaryProvider,
        Func<DiagnosticsHardwareTemperatureArtifactSummary> fallbackSummaryProvider)
    {
        ArgumentNullException.ThrowIfNull(liveSummaryProvider);
        ArgumentNullException.ThrowIfNull(fallbackSummaryProvider);

        lock (_lock)
        {
            if (_liveSummaryTask is { IsCompleted: false })
            {
                return _cachedLiveSummary is { } cachedLiveSummary
                    ? MarkCachedLiveSummary(cachedLiveSummary)
                    : SettingsWindow.BuildHardwareTemperatureProbeFailureSummary(
                        fallbackSummaryProvider,
                        "liveProbeInFlight",
                        "artifactFallbackProbeInFlight");
            }

            // A new probe starts on each call made while none is pending, and the answer comes
            // from the previous probe's result if one exists.
            _liveSummaryTask = StartLiveSummaryTask(liveSummaryProvider);
            if (_cachedLiveSummary is { } completedLiveSummary)
                return MarkCachedLiveSummary(completedLiveSummary);
        }

        return SettingsWindow.BuildHardwareTemperatureProbeFailureSummary(
            fallbackSummaryProvider,
            "liveProbeInFlight",
            "artifactFallbackProbeInFlight");
    }

    private Task<DiagnosticsHardwareTemperatureArtifactSummary> StartLiveSummaryTask(
        Func<DiagnosticsHardwareTemperatureArtifactSummary> liveSummaryProvider)
    {
        // Continuations of the returned task run asynchronously, so awaiting callers do not run
        // inline inside this continuation.
        var completion = new TaskCompletionSource<DiagnosticsHardwareTemperatureArtifactSummary>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        Task.Run(liveSummaryProvider)
            .ContinueWith(task =>
            {
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    var summary = task.Result;
                    // The cache is written before the task completes, so anyone observing
                    // completion also sees the cached summary.
                    StoreLiveSummary(completion.Task, summary);
                    completion.TrySetResult(summary);
                    return;
                }

                // A failed or cancelled probe frees the slot but leaves the earlier cached summary
                // in place.
                ClearLiveSummary(completion.Task);
                if (task.IsCanceled)
                {
                    completion.TrySetCanceled();
                    return;
                }

                if (task.Exception is not null)
                {
                    completion.TrySetException(task.Exception.InnerExceptions);
                    return;
                }

                // Any other non-success state is reported as cancellation.
                completion.TrySetCanceled();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        return completion.Task;
    }

    private void StoreLiveSummary(
        Task<DiagnosticsHardwareTemperatureArtifactSummary> task,
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        lock (_lock)
        {
            _cachedLiveSummary = summary;
            // Clears the slot only if it still holds this probe's task, so a different task stored
            // there is left alone.
            if (ReferenceEquals(_liveSummaryTask, task))
                _liveSummaryTask = null;
        }
    }

    private void ClearLiveSummary(Task<DiagnosticsHardwareTemperatureArtifactSummary> task)
    {
        lock (_lock)
        {
            if (ReferenceEquals(_liveSummaryTask, task))
                _liveSummaryTask = null;
        }
    }

    /// <summary>
    /// Tags a reused result as coming from the cache, with its capture age marked unknown because
    /// it was not freshly measured.
    /// </summary>
    private static DiagnosticsHardwareTemperatureArtifactSummary MarkCachedLiveSummary(
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        var markedSummary = summary;
        markedSummary.CaptureAge = "unknown";
        markedSummary.SummarySource = "cachedLiveProbe";
        return markedSummary;
    }
}
