/*
 * Runs hardware-reader work one operation at a time and builds temperature diagnostics and sensor
 * inventories from that work. An interlocked in-flight flag acts as the single gate:
 * `TryRunHardwareReaderOperation` runs the read on the thread pool and waits up to a timeout. On a
 * timeout it returns at once but keeps the gate held until the late task ends.
 * `CompleteHardwareReaderOperation` then releases the gate, applies pending preferences and starts
 * any queued immediate refresh. The immediate-refresh helpers share
 * `_immediateTelemetryRefreshLock` with a waiter and a bounded-wait token source, and merge queued
 * refresh reasons when a reader operation is still busy.
 */
using System.Diagnostics;
using System.Threading;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;

namespace ResourceRadar;

public sealed partial class HardwareMonitorService : IDisposable
{
    /// <summary>
    /// Called when a bounded wait on an immediate refresh runs out. It acts only if
    /// `boundedWaitCts` is still the current source, so a timer that fires after a newer wait
    /// began, or after shutdown detached it, returns without touching the newer state.
    /// </summary>
    private void OnImmediateTelemetryRefreshBoundedWaitElapsed(CancellationTokenSource boundedWaitCts)
    {
        TaskCompletionSource<bool>? waiter;
        lock (_immediateTelemetryRefreshLock)
        {
            if (!ReferenceEquals(_immediateTelemetryRefreshBoundedWaitCts, boundedWaitCts))
            {
                return;
            }

            // The waiter and source are taken and cleared under the lock, so only one of this path
            // and the shutdown path can claim them.
            waiter = _immediateTelemetryRefreshCompletion;
            _immediateTelemetryRefreshCompletion = null;
            _immediateTelemetryRefreshBoundedWaitCts = null;
        }

        // Disposal and completion run outside the lock, so continuations that run inline on
        // `TrySetResult` never hold `_immediateTelemetryRefreshLock`. The result `false` tells the
        // waiter the refresh did not finish within the bound.
        boundedWaitCts.Dispose();
        waiter?.TrySetResult(false);
    }

    /// <summary>
    /// Releases anyone waiting on an immediate refresh with `false` during shutdown, and detaches
    /// and disposes the bounded-wait source so its timer callback later finds no match and returns.
    /// </summary>
    private void ReleaseImmediateTelemetryRefreshOnShutdown()
    {
        TaskCompletionSource<bool>? waiter;
        CancellationTokenSource? boundedWaitCts;
        lock (_immediateTelemetryRefreshLock)
        {
            waiter = _immediateTelemetryRefreshCompletion;
            _immediateTelemetryRefreshCompletion = null;
            boundedWaitCts = DetachImmediateTelemetryRefreshBoundedWaitCtsUnsafe();
        }

        boundedWaitCts?.Dispose();
        waiter?.TrySetResult(false);
    }

    private void RunImmediateTelemetryRefresh(
        HardwareTelemetryRefreshReason reason)
    {
        // Setting the last GPU adapter metadata refresh time to `DateTime.MinValue` makes it as
        // old as possible, so the loop that follows treats GPU metadata as stale.
        if (ShouldInvalidateGpuMetadataForImmediateRefresh(reason))
        {
            _lastGpuAdapterMetadataRefreshUtc = DateTime.MinValue;
        }

        MainTelemetryLoop();
    }

    /// <summary>
    /// Called when a reader operation is skipped because another one holds the gate. The reason
    /// being served by the running worker is folded back into the pending reason, so the refresh is
    /// retried later instead of lost.
    /// </summary>
    private void DeferActiveImmediateTelemetryRefreshAfterReaderInFlight()
    {
        lock (_immediateTelemetryRefreshLock)
        {
            // Nothing is re-queued unless a worker is running and serving a real reason (not
            // `None`).
            if (!_immediateTelemetryRefreshWorkerRunning ||
                _activeImmediateTelemetryRefreshReason == HardwareTelemetryRefreshReason.None)
            {
                return;
            }

            _pendingImmediateTelemetryRefreshReason = MergeImmediateTelemetryRefreshReason(
                _pendingImmediateTelemetryRefreshReason,
                _activeImmediateTelemetryRefreshReason);
        }
    }

    private static bool ShouldInvalidateGpuMetadataForImmediateRefresh(
        HardwareTelemetryRefreshReason reason)
    {
        return reason == HardwareTelemetryRefreshReason.GpuTemperatureSensorSelectionChanged;
    }

    /// <summary>
    /// Merges two refresh reasons. `GpuTemperatureSensorSelectionChanged` always wins because it
    /// also triggers the GPU metadata reset. Otherwise the incoming reason replaces the existing
    /// one unless it is `None`. Example: existing `GpuTemperatureSensorSelectionChanged` with any
    /// incoming gives `GpuTemperatureSensorSelectionChanged`; existing A with incoming `None` gives
    /// A.
    /// </summary>
    private static HardwareTelemetryRefreshReason MergeImmediateTelemetryRefreshReason(
        HardwareTelemetryRefreshReason existing,
        HardwareTelemetryRefreshReason incoming)
    {
        if (existing == HardwareTelemetryRefreshReason.GpuTemperatureSensorSelectionChanged ||
            incoming == HardwareTelemetryRefreshReason.GpuTemperatureSensorSelectionChanged)
        {
            return HardwareTelemetryRefreshReason.GpuTemperatureSensorSelectionChanged;
        }

        return incoming == HardwareTelemetryRefreshReason.None
            ? existing
            : incoming;
    }

    private TimeSpan GetHardwareReaderOperationTimeout()
    {
        // A zero or negative configured timeout falls back to
        // `DefaultHardwareReaderOperationTimeout`, so `Task.Delay` never gets a non-positive span.
        return _hardwareReaderOperationTimeout > TimeSpan.Zero
            ? _hardwareReaderOperationTimeout
            : DefaultHardwareReaderOperationTimeout;
    }

    /// <summary>
    /// Overload for callers that do not need to know why an operation was skipped; it discards the
    /// skip reason.
    /// </summary>
    private bool TryRunHardwareReaderOperation<T>(
        string operation,
        Func<T> read,
        out T result,
        Action<T>? abandonTimedOutResult = null,
        Action? operationCompleted = null)
    {
        return TryRunHardwareReaderOperation(
            operation,
            read,
            out result,
            out _,
            abandonTimedOutResult,
            operationCompleted);
    }

    /// <summary>
    /// Returns true with the read's value only when the read finished within the timeout.
    /// `abandonTimedOutResult` receives a value that arrives after a timeout, and
    /// `operationCompleted` runs exactly once when the operation really ends, whether on time or
    /// late. A skipped operation never starts `read` and runs neither callback.
    /// </summary>
    private bool TryRunHardwareReaderOperation<T>(
        string operation,
        Func<T> read,
        out T result,
        out HardwareReaderOperationSkipReason skipReason,
        Action<T>? abandonTimedOutResult = null,
        Action? operationCompleted = null)
    {
        result = default!;
        skipReason = HardwareReaderOperationSkipReason.None;
        // The gate goes from 0 to 1 atomically. If it is already 1, another reader operation,
        // possibly a timed-out one still running, owns the reader, so this call is skipped and
        // counted.
        if (Interlocked.CompareExchange(ref _hardwareReaderOperationInFlight, 1, 0) != 0)
        {
            skipReason = HardwareReaderOperationSkipReason.InFlight;
            Interlocked.Increment(ref _hardwareReaderInFlightSkipCount);
            RecordHardwareReaderEvent(
                DiagnosticsEventLevel.Warning,
                "OperationInFlight",
                $"Hardware reader {operation} skipped because another LHM operation is still in flight.");
            // Skipping here would otherwise drop an immediate refresh that is in progress;
            // deferring re-queues its reason.
            DeferActiveImmediateTelemetryRefreshAfterReaderInFlight();
            return false;
        }

        // The read runs on the thread pool while this thread blocks synchronously on whichever
        // finishes first, the read or the delay.
        Task<T> operationTask = Task.Run(read);
        TimeSpan timeout = GetHardwareReaderOperationTimeout();
        Task completed = Task.WhenAny(operationTask, Task.Delay(timeout)).GetAwaiter().GetResult();
        // On a timeout the gate is deliberately left set. The continuation below clears it only
        // when the read really ends, so a slow read cannot overlap a new one.
        if (!ReferenceEquals(completed, operationTask))
        {
            skipReason = HardwareReaderOperationSkipReason.TimedOut;
            Interlocked.Increment(ref _hardwareReaderOperationTimeoutCount);
            RecordHardwareReaderEvent(
                DiagnosticsEventLevel.Warning,
                "OperationTimedOut",
                $"Hardware reader {operation} exceeded the {timeout.TotalMilliseconds:F0} ms timeout.");
            // The continuation is registered with `CancellationToken.None` and the default
            // scheduler, so it runs on every outcome: success, fault or cancellation. It passes
            // the late result to `abandonTimedOutResult`, logs a fault, and releases the gate.
            operationTask.ContinueWith(
                task => CompleteTimedOutHardwareReaderOperation(
                    operation,
                    task,
                    abandonTimedOutResult,
                    operationCompleted),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return false;
        }

        try
        {
            // `GetResult` rethrows the read's own exception without wrapping it; the `finally`
            // still releases the gate and runs `operationCompleted`.
            result = operationTask.GetAwaiter().GetResult();
            return true;
        }
        finally
        {
            CompleteHardwareReaderOperation(operationCompleted);
        }
    }

    /// <summary>
    /// Completes an operation that outlived its timeout. A successful late result goes to
    /// `abandonTimedOutResult` so it can be adopted or disposed. A fault is logged as non-fatal. A
    /// failure inside the cleanup itself is also logged, and the gate is released in every case.
    /// </summary>
    private void CompleteTimedOutHardwareReaderOperation<T>(
        string operation,
        Task<T> task,
        Action<T>? abandonTimedOutResult,
        Action? operationCompleted)
    {
        try
        {
            if (task.Status == TaskStatus.RanToCompletion)
            {
                abandonTimedOutResult?.Invoke(task.Result);
            }
            else if (task.IsFaulted && task.Exception is not null)
            {
                LogNonFatal(
                    "HardwareReader",
                    $"{operation} completion after timeout",
                    task.Exception.GetBaseException(),
                    TimeSpan.FromSeconds(60));
            }
        }
        catch (Exception ex)
        {
            LogNonFatal(
                "HardwareReader",
                $"{operation} completion cleanup",
                ex,
                TimeSpan.FromSeconds(60));
        }
        finally
        {
            CompleteHardwareReaderOperation(operationCompleted);
        }
    }

    /// <summary>
    /// Runs `operationCompleted`, logging any exception, then always clears the gate.
    /// </summary>
    private void CompleteHardwareReaderOperation(Action? operationCompleted)
    {
        try
        {
            operationCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            LogNonFatal(
                "HardwareReader",
                "Operation completion cleanup",
                ex,
                TimeSpan.FromSeconds(60));
        }
        finally
        {
            Interlocked.Exchange(ref _hardwareReaderOperationInFlight, 0);
        }

        // These run after the gate is clear, so work they start finds the reader free. A
        // preference change or immediate refresh that was postponed while the operation ran is
        // picked up here.
        TryApplyPendingHardwareReaderPreferences();
        StartImmediateTelemetryRefreshWorkerIfPending();
    }

    private void TryApplyPendingHardwareReaderPreferences()
    {
        if (_isStopping || _disposed)
        {
            return;
        }

        // `Interlocked.Exchange` reads and clears the pending flag in one step, so only one caller
        // applies a given pending request.
        if (Interlocked.Exchange(ref _pendingHardwareReaderPreferenceApply, 0) == 0)
        {
            return;
        }

        ApplyHardwareReaderPreferences();
    }

    /// <summary>
    /// Each counter is read with `Interlocked.Read` so a 64-bit value is never torn. The four reads
    /// are separate, though, so together they are not one atomic snapshot.
    /// </summary>
    internal HardwareReaderContentionCounters GetHardwareReaderContentionCounters()
    {
        return new HardwareReaderContentionCounters(
            IsKnown: true,
            InFlightSkipCount: Interlocked.Read(in _hardwareReaderInFlightSkipCount),
            OperationTimeoutCount: Interlocked.Read(in _hardwareReaderOperationTimeoutCount),
            DeferredPreferenceApplyCount: Interlocked.Read(in _hardwareReaderDeferredPreferenceApplyCount),
            DeferredImmediateRefreshCount: Interlocked.Read(in _hardwareReaderDeferredImmediateRefreshCount));
    }

    private HardwareReader? TryCreateOpenHardwareReader(string operation)
    {
        // When an override factory is set, it bypasses the gate and the timeout. Preferences are
        // applied to the reader it returns, and a `null` result passes through.
        if (_hardwareReaderCreateOverride is not null)
        {
            HardwareReader? created = _hardwareReaderCreateOverride();
            created?.ApplyPreferences(CreateRuntimeHardwareReaderPreferences(_hardwareReaderPreferences));
            return created;
        }

        // If the operation is skipped or times out, this returns `null`. A reader that finishes
        // opening after the timeout is handed to `AdoptOrDisposeTimedOutHardwareReader` instead of
        // being leaked.
        if (!TryRunHardwareReaderOperation(
                operation,
                CreateOpenHardwareReader,
                out HardwareReader reader,
                AdoptOrDisposeTimedOutHardwareReader))
        {
            return null;
        }

        return reader;
    }

    /// <summary>
    /// Opens a new reader and applies runtime preferences. If either step throws, the half-built
    /// reader is disposed before the exception propagates.
    /// </summary>
    private HardwareReader CreateOpenHardwareReader()
    {
        var reader = new HardwareReader();
        try
        {
            reader.Open();
            reader.ApplyPreferences(CreateRuntimeHardwareReaderPreferences(_hardwareReaderPreferences));
            return reader;
        }
        catch
        {
            DisposeHardwareReaderQuietly(reader);
            throw;
        }
    }

    /// <summary>
    /// Disposes a reader and swallows any exception, so cleanup never breaks the caller; a `null`
    /// reader is a no-op.
    /// </summary>
    private static void DisposeHardwareReaderQuietly(HardwareReader? reader)
    {
        try
        {
            reader?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A reader that opened after its caller gave up becomes the live `_hardwareReader` only while
    /// the service is running and no reader is installed. In every other case it is disposed. The
    /// check and the assignment share `_lifecycleLock`, so two late readers cannot both be adopted.
    /// </summary>
    private void AdoptOrDisposeTimedOutHardwareReader(HardwareReader reader)
    {
        if (reader is null)
        {
            return;
        }

        lock (_lifecycleLock)
        {
            if (!_disposed && !_isStopping && _hardwareReader is null)
            {
                _hardwareReader = reader;
                return;
            }
        }

        DisposeHardwareReaderQuietly(reader);
    }

    /// <summary>
    /// Disposes `reader` only when it is no longer the installed `_hardwareReader`; the live reader
    /// is left alone.
    /// </summary>
    private void DisposeHardwareReaderIfDetached(HardwareReader reader)
    {
        lock (_lifecycleLock)
        {
            if (ReferenceEquals(_hardwareReader, reader))
            {
                return;
            }
        }

        DisposeHardwareReaderQuietly(reader);
    }

    /// <summary>
    /// Builds a one-shot temperature diagnostics report from a clone of `settings`, so normalizing
    /// it does not change the caller's object. Each delegate in `options`, such as `GetUtcNow`,
    /// `CaptureLhm`, `CaptureWindowsGpu` and `CaptureProcess`, replaces the matching live capture
    /// when it is set.
    /// </summary>
    internal HardwareTemperatureDiagnosticsReport CaptureHardwareTemperatureDiagnostics(
        AppSettings settings,
        HardwareTemperatureDiagnosticsCaptureOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(settings);

        AppSettings normalized = settings.Clone();
        HardwarePollingRequirements requirements = HardwarePollingRequirements.FromSettings(normalized);
        bool forceTemperatureSupportRequirements = options?.ForceTemperatureSupportRequirements == true;
        // Forcing sets both temperature requirements so support can be probed even when settings
        // do not ask for temperatures. The report records the source as `supportProbeForced` or
        // `settingsDerived`.
        if (forceTemperatureSupportRequirements)
        {
            requirements = requirements with
            {
                CpuTemperature = true,
                GpuTemperature = true
            };
        }

        HardwareSensorPreferences preferences = BuildHardwareReaderPreferences(normalized);
        DateTime capturedAtUtc = options?.GetUtcNow?.Invoke() ?? DateTime.UtcNow;
        HardwareReaderTemperatureDiagnosticCapture lhm = options?.CaptureLhm?.Invoke()
            ?? CaptureLhmTemperatureDiagnostics(preferences, requirements);
        HardwareTemperatureDiagnosticsWindowsGpu windowsGpu = options?.CaptureWindowsGpu?.Invoke(preferences, requirements)
            ?? CaptureWindowsGpuDiagnostics(preferences, requirements);
        // The GPU chosen from the combined library (LHM) and Windows data then drives how GPU
        // temperature providers are merged into the displayed snapshot.
        HardwareTemperatureDiagnosticsSelection selection = CreateSelectionDiagnostics(lhm, windowsGpu);
        SelectedGpuIdentity displaySelectionSnapshot = CreateSelectedGpuIdentity(
            selection.EffectiveSelectedGpuIdentity);
        HardwareReadSnapshot displayReadSnapshot = IntegrateGpuTemperatureProviders(
            lhm.Snapshot,
            displaySelectionSnapshot,
            requirements.GpuTemperature,
            preferences);
        HardwareTemperatureDiagnosticsTemperatures temperatures = CreateTemperatureDiagnostics(
            requirements,
            displayReadSnapshot,
            selection,
            preferences);

        return new HardwareTemperatureDiagnosticsReport
        {
            CapturedAtUtc = DateTime.SpecifyKind(capturedAtUtc, DateTimeKind.Utc),
            Process = options?.CaptureProcess?.Invoke() ?? CaptureProcessDiagnostics(),
            SettingsRequirements = CreateSettingsRequirementsDiagnostics(
                requirements,
                preferences,
                forceTemperatureSupportRequirements ? "supportProbeForced" : "settingsDerived"),
            Lhm = lhm.Lhm,
            WindowsGpu = windowsGpu,
            Selection = selection,
            Temperatures = temperatures,
            Redaction = new HardwareTemperatureDiagnosticsRedaction()
        };
    }

    private static HardwareTemperatureDiagnosticsSettingsRequirements CreateSettingsRequirementsDiagnostics(
        HardwarePollingRequirements requirements,
        HardwareSensorPreferences preferences,
        string temperatureRequirementSource)
    {
        HardwareSensorPreferences normalized = preferences.Normalize();
        return new HardwareTemperatureDiagnosticsSettingsRequirements
        {
            CpuUsage = requirements.CpuUsage,
            RamUsage = requirements.RamUsage,
            GpuUsage = requirements.GpuUsage,
            CpuTemperature = requirements.CpuTemperature,
            GpuTemperature = requirements.GpuTemperature,
            TemperatureRequirementSource = temperatureRequirementSource,
            DiskIo = requirements.DiskIo,
            NetworkIo = requirements.NetworkIo,
            PreferredGpuPolicy = normalized.PreferredGpuPolicy.ToString(),
            PreferredGpuAdapterId = normalized.PreferredGpuAdapterId,
            LegacyPreferredGpuStableId = normalized.LegacyPreferredGpuStableId
        };
    }

    /// <summary>
    /// Runs the library capture through the shared gate. A skip or timeout yields a failure entry
    /// rather than an exception, so the report is still produced.
    /// </summary>
    private HardwareReaderTemperatureDiagnosticCapture CaptureLhmTemperatureDiagnostics(
        HardwareSensorPreferences preferences,
        HardwarePollingRequirements requirements)
    {
        if (TryRunHardwareReaderOperation(
                "Diagnostics capture",
                () => CaptureLhmTemperatureDiagnosticsCore(preferences, requirements),
                out HardwareReaderTemperatureDiagnosticCapture result,
                out HardwareReaderOperationSkipReason skipReason))
        {
            return result;
        }

        return CreateSkippedLhmTemperatureDiagnosticCapture(skipReason);
    }

    /// <summary>
    /// Uses its own temporary reader, disposed on return, not the installed `_hardwareReader`. A
    /// capture that outlives its timeout therefore still cleans up its own reader.
    /// </summary>
    private HardwareReaderTemperatureDiagnosticCapture CaptureLhmTemperatureDiagnosticsCore(
        HardwareSensorPreferences preferences,
        HardwarePollingRequirements requirements)
    {
        using HardwareReader reader = new();
        reader.ApplyPreferences(CreateRuntimeHardwareReaderPreferences(preferences));
        SelectedGpuIdentity selectedGpuIdentityHint = ResolveHardwareReaderSelectedGpuHint(
            requirements,
            preferences);
        return reader.CaptureTemperatureDiagnostics(selectedGpuIdentityHint);
    }

    /// <summary>
    /// Returns a fresh inventory when the gated capture succeeds, otherwise a result carrying the
    /// last cached snapshot for that metric. It is `Unavailable` for unsupported metrics or while
    /// stopping or disposed, `InFlight` when the gate was busy, and `Failed` on a timeout or
    /// exception.
    /// </summary>
    internal HardwareTemperatureSensorInventoryResult CaptureTemperatureSensorInventory(
        HardwareTemperatureMetricKind metricKind)
    {
        DateTime capturedAtUtc = DateTime.UtcNow;
        if (!IsSupportedTemperatureInventoryMetric(metricKind) || _isStopping || _disposed)
        {
            return HardwareTemperatureSensorInventoryResult.WithState(
                HardwareTemperatureSensorInventoryResultState.Unavailable,
                metricKind,
                GetCachedTemperatureSensorInventorySnapshot(metricKind),
                capturedAtUtc);
        }

        try
        {
            if (TryRunHardwareReaderOperation(
                    "Temperature inventory capture",
                    () => CaptureTemperatureSensorInventoryCore(metricKind),
                    out HardwareTemperatureSensorInventorySnapshot snapshot,
                    out HardwareReaderOperationSkipReason skipReason,
                    StoreTemperatureSensorInventorySnapshot))
            {
                StoreTemperatureSensorInventorySnapshot(snapshot);
                return HardwareTemperatureSensorInventoryResult.Fresh(snapshot, capturedAtUtc);
            }

            HardwareTemperatureSensorInventoryResultState state =
                skipReason == HardwareReaderOperationSkipReason.InFlight
                    ? HardwareTemperatureSensorInventoryResultState.InFlight
                    : HardwareTemperatureSensorInventoryResultState.Failed;
            return HardwareTemperatureSensorInventoryResult.WithState(
                state,
                metricKind,
                GetCachedTemperatureSensorInventorySnapshot(metricKind),
                capturedAtUtc);
        }
        catch (Exception ex)
        {
            LogNonFatal(
                "HardwareReader",
                "Temperature inventory capture",
                ex,
                TimeSpan.FromSeconds(15));
            return HardwareTemperatureSensorInventoryResult.WithState(
                HardwareTemperatureSensorInventoryResultState.Failed,
                metricKind,
                GetCachedTemperatureSensorInventorySnapshot(metricKind),
                capturedAtUtc);
        }
    }

    /// <summary>
    /// Reads only the cache and never touches the reader. The timestamp is the time of this call,
    /// not the time the snapshot was captured.
    /// </summary>
    internal HardwareTemperatureSensorInventoryResult GetCachedTemperatureSensorInventory(
        HardwareTemperatureMetricKind metricKind)
    {
        DateTime capturedAtUtc = DateTime.UtcNow;
        HardwareTemperatureSensorInventorySnapshot? snapshot = GetCachedTemperatureSensorInventorySnapshot(
            metricKind);
        return snapshot is null
            ? HardwareTemperatureSensorInventoryResult.WithState(
                HardwareTemperatureSensorInventoryResultState.Unavailable,
                metricKind,
                null,
                capturedAtUtc)
            : HardwareTemperatureSensorInventoryResult.Cached(snapshot, capturedAtUtc);
    }

    /// <summary>
    /// This is not routed through the reader gate. Any exception is logged and turned into an empty
    /// matrix, and an empty matrix is also returned while stopping or disposed.
    /// </summary>
    internal GpuTemperatureProviderAttemptMatrix ReadGpuTemperatureProviderAttempts()
    {
        if (_isStopping || _disposed)
        {
            return GpuTemperatureProviderAttemptMatrix.Empty;
        }

        try
        {
            SelectedGpuIdentity selectedGpu = ResolveTemperatureInventorySelectedGpu(
                HardwareTemperatureMetricKind.GpuTemperature,
                _hardwareReaderPreferences);
            return _gpuTemperatureProviderHost.ReadAttempts(selectedGpu);
        }
        catch (Exception ex)
        {
            LogNonFatal(
                "GPU",
                "Provider attempts capture",
                ex,
                TimeSpan.FromSeconds(15));
            return GpuTemperatureProviderAttemptMatrix.Empty;
        }
    }

    private HardwareTemperatureSensorInventorySnapshot CaptureTemperatureSensorInventoryCore(
        HardwareTemperatureMetricKind metricKind)
    {
        // Preferences are read once into a local, so the GPU choice and the reader setup see the
        // same value even if the field changes meanwhile.
        HardwareSensorPreferences preferences = _hardwareReaderPreferences;
        SelectedGpuIdentity selectedGpu = ResolveTemperatureInventorySelectedGpu(
            metricKind,
            preferences);
        if (_temperatureSensorInventoryCaptureOverride is not null)
        {
            return _temperatureSensorInventoryCaptureOverride(metricKind, selectedGpu);
        }

        using HardwareReader reader = new();
        reader.ApplyPreferences(CreateRuntimeHardwareReaderPreferences(preferences));
        return reader.CaptureTemperatureSensorInventory(metricKind, selectedGpu);
    }

    /// <summary>
    /// CPU inventories need no GPU choice, so they get `SelectedGpuIdentity.Empty`.
    /// </summary>
    private SelectedGpuIdentity ResolveTemperatureInventorySelectedGpu(
        HardwareTemperatureMetricKind metricKind,
        HardwareSensorPreferences preferences)
    {
        if (metricKind != HardwareTemperatureMetricKind.GpuTemperature)
        {
            return SelectedGpuIdentity.Empty;
        }

        // These requirements have only the fifth flag set, asking the hint resolver for a GPU
        // choice suited to a temperature read alone.
        HardwarePollingRequirements requirements = new(
            false,
            false,
            false,
            false,
            true,
            false,
            false);
        return ResolveHardwareReaderSelectedGpuHint(requirements, preferences);
    }

    /// <summary>
    /// Stores a snapshot in the CPU or GPU slot chosen by its own metric kind. Other kinds, or a
    /// disposed service, are ignored. Assignment happens under the cache lock that readers also
    /// take.
    /// </summary>
    private void StoreTemperatureSensorInventorySnapshot(
        HardwareTemperatureSensorInventorySnapshot snapshot)
    {
        if (!IsSupportedTemperatureInventoryMetric(snapshot.MetricKind) || _disposed)
        {
            return;
        }

        lock (_temperatureSensorInventoryCacheLock)
        {
            if (snapshot.MetricKind == HardwareTemperatureMetricKind.CpuTemperature)
            {
                _cachedCpuTemperatureSensorInventory = snapshot;
            }
            else
            {
                _cachedGpuTemperatureSensorInventory = snapshot;
            }
        }
    }

    private HardwareTemperatureSensorInventorySnapshot? GetCachedTemperatureSensorInventorySnapshot(
        HardwareTemperatureMetricKind metricKind)
    {
        lock (_temperatureSensorInventoryCacheLock)
        {
            return metricKind switch
            {
                HardwareTemperatureMetricKind.CpuTemperature => _cachedCpuTemperatureSensorInventory,
                HardwareTemperatureMetricKind.GpuTemperature => _cachedGpuTemperatureSensorInventory,
                _ => null
            };
        }
    }

    private static bool IsSupportedTemperatureInventoryMetric(HardwareTemperatureMetricKind metricKind)
    {
        return metricKind is HardwareTemperatureMetricKind.CpuTemperature or
            HardwareTemperatureMetricKind.GpuTemperature;
    }

    private static HardwareReaderTemperatureDiagnosticCapture CreateSkippedLhmTemperatureDiagnosticCapture(
        HardwareReaderOperationSkipReason skipReason)
    {
        // An `InFlight` skip maps to `InvalidOperationException`; every other reason maps to
        // `TimeoutException`. The snapshot is empty, so downstream merging sees no library
        // sensors.
        Exception exception = skipReason == HardwareReaderOperationSkipReason.InFlight
            ? new InvalidOperationException(
                "LibreHardwareMonitor diagnostics capture was skipped because another LHM operation is still in flight.")
            : new TimeoutException("LibreHardwareMonitor diagnostics capture did not complete within the timeout.");
        return new HardwareReaderTemperatureDiagnosticCapture(
            new HardwareTemperatureDiagnosticsLhm
            {
                Read = HardwareTemperatureDiagnosticsOperation.Failure(exception)
            },
            HardwareReadSnapshot.Empty);
    }

    /// <summary>
    /// Fills the Windows GPU part of the report from performance counters, falling back to a DXGI
    /// adapter choice when counters are missing or fail. This path also writes shared service
    /// state: the counter sets, `_gpuTaskManagerCountersAvailable` and
    /// `_gpuCounterRefreshIntervalTicks`.
    /// </summary>
    private HardwareTemperatureDiagnosticsWindowsGpu CaptureWindowsGpuDiagnostics(
        HardwareSensorPreferences preferences,
        HardwarePollingRequirements requirements)
    {
        HardwareTemperatureDiagnosticsCounterCategory gpuEngine = CaptureCounterCategory("GPU Engine");
        HardwareTemperatureDiagnosticsCounterCategory gpuMemory = CaptureCounterCategory("GPU Adapter Memory");
        HardwareTemperatureDiagnosticsWindowsGpu diagnostics = new()
        {
            CounterCategories = new HardwareTemperatureDiagnosticsCounterCategories
            {
                GpuEngine = gpuEngine,
                GpuAdapterMemory = gpuMemory
            }
        };

        IReadOnlyList<DxgiAdapterInfo> dxgiAdapters = CaptureDxgiAdapters(diagnostics.Dxgi);
        // Without the `GPU Engine` category there are no usage counters, so only the DXGI choice
        // can name a GPU.
        if (!gpuEngine.Exists)
        {
            if (TrySelectDxgiGpuIdentity(
                    dxgiAdapters,
                    CreateRuntimeHardwareReaderPreferences(preferences),
                    out SelectedGpuIdentity dxgiSelected))
            {
                diagnostics.SelectedGpuIdentity =
                    HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(dxgiSelected);
            }

            return diagnostics;
        }

        bool counterSetChanged = RefreshGpuTaskManagerCountersForDiagnostics(diagnostics);
        _gpuTaskManagerCountersAvailable = HasGpuTaskManagerCounters();
        diagnostics.CountersAvailable = _gpuTaskManagerCountersAvailable;
        // If refreshing counters threw, the counter data cannot be trusted. The report keeps the
        // exception and uses only the DXGI choice.
        if (diagnostics.CounterRefreshException is not null)
        {
            if (TrySelectDxgiGpuIdentity(
                    dxgiAdapters,
                    CreateRuntimeHardwareReaderPreferences(preferences),
                    out SelectedGpuIdentity dxgiSelected))
            {
                diagnostics.SelectedGpuIdentity =
                    HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(dxgiSelected);
            }

            return diagnostics;
        }

        Dictionary<GpuAdapterKey, float> gpuUsageValues = new(GpuAdapterCapacity);
        Dictionary<GpuAdapterKey, double> dedicatedUsageValues = new(GpuAdapterCapacity);
        Dictionary<GpuAdapterKey, double> dedicatedBudgetValues = new(GpuAdapterCapacity);
        if (_gpuTaskManagerCountersAvailable)
        {
            ReadGpuTaskManagerCounterSamples(gpuUsageValues, dedicatedUsageValues, dedicatedBudgetValues);
        }

        HashSet<GpuAdapterKey> visibleAdapterKeys = BuildVisibleAdapterSet(gpuUsageValues);
        AddAdapterKeys(diagnostics.VisibleAdapterKeys, visibleAdapterKeys);

        Dictionary<GpuAdapterKey, GpuTaskManagerAdapterInfo> taskManagerAdaptersByKey = BuildTaskManagerAdapterInfoMap(
            visibleAdapterKeys,
            dxgiAdapters);
        AddMappedAdapters(diagnostics.MappedAdapters, taskManagerAdaptersByKey);

        // With exactly one visible adapter and no adapter info mapped to it, the report records an
        // identity built from the counter key alone.
        if (visibleAdapterKeys.Count == 1 && taskManagerAdaptersByKey.Count == 0)
        {
            GpuAdapterKey key = GetSingleAdapterKey(visibleAdapterKeys);
            diagnostics.KeyOnlyFallbackIdentity = HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(
                CreateKeyOnlyWindowsGpuIdentity(key));
        }

        GpuTaskManagerSelectionResult selection = SelectTaskManagerGpuMetrics(
            preferences,
            visibleAdapterKeys,
            gpuUsageValues,
            dedicatedUsageValues,
            dedicatedBudgetValues,
            taskManagerAdaptersByKey);
        diagnostics.HasSelectedAdapter = selection.HasSelectedAdapter;
        diagnostics.SelectedGpuIdentity = HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(
            selection.SelectedGpu);
        // If counter-based selection did not find a known GPU, the DXGI choice is used instead,
        // when there is one.
        if (!diagnostics.SelectedGpuIdentity.IsKnown &&
            TrySelectDxgiGpuIdentity(
                dxgiAdapters,
                CreateRuntimeHardwareReaderPreferences(preferences),
                out SelectedGpuIdentity dxgiFallbackSelected))
        {
            diagnostics.SelectedGpuIdentity =
                HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(dxgiFallbackSelected);
        }

        diagnostics.UsagePercent = selection.UsagePercent;
        diagnostics.DedicatedUsageBytes = selection.DedicatedUsageBytes;
        diagnostics.DedicatedBudgetBytes = selection.DedicatedBudgetBytes;

        // Feeds whether the counter set changed into the next refresh interval, so diagnostics
        // capture affects when the live loop next resyncs counters.
        _gpuCounterRefreshIntervalTicks = NextRefreshIntervalTicks(
            _gpuCounterRefreshIntervalTicks,
            5,
            GpuCounterRefreshMaxTicks,
            counterSetChanged);

        return diagnostics;
    }

    /// <summary>
    /// Resyncs the engine and memory counter sets and returns whether any of them changed. The
    /// engine and memory steps fail independently. The first exception is kept on `diagnostics`;
    /// `??=` means a memory failure never overwrites an engine failure.
    /// </summary>
    private bool RefreshGpuTaskManagerCountersForDiagnostics(
        HardwareTemperatureDiagnosticsWindowsGpu diagnostics)
    {
        bool counterSetChanged = false;
        try
        {
            PerformanceCounterCategory gpuEngineCategory = new("GPU Engine");
            counterSetChanged |= SyncGpuEngineCounterSet(gpuEngineCategory.GetInstanceNames());
        }
        catch (Exception ex)
        {
            // On an engine failure the engine counter state is cleared, so stale instances are not
            // sampled later.
            ClearGpuEngineCounterState();
            diagnostics.CounterRefreshException = HardwareTemperatureDiagnosticsException.FromException(ex);
        }

        try
        {
            // A missing memory category is not an error: the memory state is cleared, and any
            // change that clearing causes is reported.
            if (!PerformanceCounterCategory.Exists("GPU Adapter Memory"))
            {
                counterSetChanged |= ClearGpuMemoryCounterState();
                return counterSetChanged;
            }

            PerformanceCounterCategory gpuCategory = new("GPU Adapter Memory");
            string[] instanceNames = gpuCategory.GetInstanceNames();
            bool adapterKeySetChanged = SyncGpuMemoryAdapterKeySet(instanceNames);
            bool dedicatedUsageChanged = SyncCounterSet(
                _gpuDedicatedUsageCounters,
                instanceNames,
                "GPU Adapter Memory",
                "Dedicated Usage");
            bool sharedUsageChanged = SyncCounterSet(
                _gpuSharedUsageCounters,
                instanceNames,
                "GPU Adapter Memory",
                "Shared Usage");
            bool dedicatedBudgetChanged = SyncCounterSet(
                _gpuDedicatedBudgetCounters,
                instanceNames,
                "GPU Adapter Memory",
                "Dedicated Budget");
            // All four syncs have already run before this line, so each counter set is brought up
            // to date even when an earlier one reported a change.
            return counterSetChanged ||
                adapterKeySetChanged ||
                dedicatedUsageChanged ||
                sharedUsageChanged ||
                dedicatedBudgetChanged;
        }
        catch (Exception ex)
        {
            counterSetChanged |= ClearGpuMemoryCounterState();
            diagnostics.CounterRefreshException ??= HardwareTemperatureDiagnosticsException.FromException(ex);
            return counterSetChanged;
        }
    }

    /// <summary>
    /// Reports whether a counter category exists. An exception from `Exists` becomes `Exists =
    /// false` with the exception attached rather than being thrown.
    /// </summary>
    private static HardwareTemperatureDiagnosticsCounterCategory CaptureCounterCategory(string categoryName)
    {
        try
        {
            return new HardwareTemperatureDiagnosticsCounterCategory
            {
                Name = categoryName,
                Exists = PerformanceCounterCategory.Exists(categoryName)
            };
        }
        catch (Exception ex)
        {
            return new HardwareTemperatureDiagnosticsCounterCategory
            {
                Name = categoryName,
                Exists = false,
                Exception = HardwareTemperatureDiagnosticsException.FromException(ex)
            };
        }
    }
}
