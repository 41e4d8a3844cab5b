/*
 * Keeps the hardware reader's lifecycle and produces GPU usage and dedicated memory figures from
 * Windows performance counters in the form Task Manager shows them. "GPU Engine" and "GPU Adapter
 * Memory" instances are kept in step with the system through diff-based sync methods, which store
 * a live counter and a parsed adapter or engine key for each instance. Each telemetry read samples
 * every counter, sums usage per engine and keeps the busiest engine per adapter, then matches
 * adapters to DXGI metadata by LUID and passes everything to a preference-driven selector. The
 * reader release and reopen paths swap `_hardwareReader` out under `_lifecycleLock` and dispose
 * outside it, checking `_disposed` and `_isStopping` each time the lock is taken.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;
using Forms = System.Windows.Forms;

namespace ResourceRadar;

public sealed partial class HardwareMonitorService : IDisposable
{
    /// <summary>
    /// Puts the missing-GPU recovery bookkeeping back to its starting point: no recovery time is
    /// pending, the three missing-data streak counters start from zero and no GPU is remembered as
    /// having had a temperature.
    /// </summary>
    private void ResetGpuReaderRecoveryState()
    {
        _nextGpuReaderRecoveryUtc = DateTime.MinValue;
        _gpuMissingSelectionStreak = 0;
        _gpuMissingUsageStreak = 0;
        _gpuMissingTemperatureStreak = 0;
        _lastGpuTemperatureAvailableGpu = SelectedGpuIdentity.Empty;
    }

    /// <summary>
    /// Detaches the reader so later callers see null, then disposes it here only when no reader
    /// operation was running at the time of the check. The release event is logged only if a reader
    /// existed.
    /// </summary>
    private void ReleaseHardwareReaderForSuppressedTelemetry()
    {
        // Sampled before the lock. When an operation is running, this method detaches the reader
        // but does not dispose it.
        bool operationInFlight = IsHardwareReaderOperationInFlight();
        HardwareReader? reader;
        lock (_lifecycleLock)
        {
            // Once disposal or stopping has begun, the field is left as it is for that path to
            // handle.
            if (_disposed || _isStopping)
                return;

            reader = _hardwareReader;
            _hardwareReader = null;
        }

        if (!operationInFlight)
            DisposeHardwareReaderQuietly(reader);

        ResetGpuReaderRecoveryState();
        if (reader != null)
            RecordHardwareReaderEvent(DiagnosticsEventLevel.Info, "Released", "Hardware reader was released because no LHM-backed metrics are required.");
    }

    /// <summary>
    /// Returns true only when a freshly opened reader has been installed in `_hardwareReader`, or
    /// when the override has run. The steps run in a fixed order: refuse if an operation is in
    /// flight, detach the old reader under the lock, dispose it, open a replacement outside the
    /// lock, and publish it under the lock after checking shutdown again.
    /// </summary>
    private bool TryRecoverHardwareReaderForMissingGpu()
    {
        RecordHardwareReaderEvent(DiagnosticsEventLevel.Info, "ReopenStarted", "Hardware reader recovery started for missing GPU telemetry.");

        // When set, the override stands in for the whole reopen sequence and is always reported as
        // a success.
        if (_hardwareReaderRecoveryOverride != null)
        {
            _hardwareReaderRecoveryOverride();
            RecordHardwareReaderEvent(DiagnosticsEventLevel.Info, "ReopenSucceeded", "Hardware reader reopened after GPU telemetry became unavailable.");
            return true;
        }

        HardwareReader? replacementReader = null;
        try
        {
            // Recovery does not go ahead while an operation is running, so the reader that
            // operation is using is not disposed underneath it.
            if (IsHardwareReaderOperationInFlight())
            {
                RecordHardwareReaderEvent(DiagnosticsEventLevel.Warning, "OperationInFlight", "Hardware reader recovery skipped because another LHM operation is still in flight.");
                return false;
            }

            HardwareReader? oldReader;
            lock (_lifecycleLock)
            {
                if (_disposed || _isStopping)
                    return false;

                oldReader = _hardwareReader;
                _hardwareReader = null;
            }

            try
            {
                oldReader?.Dispose();
            }
            catch (Exception)
            {
                // Best effort. The replacement reader below is the real recovery action.
            }

            // A null result means the open failed. The field then stays null, because the old
            // reader was already detached above.
            replacementReader = TryCreateOpenHardwareReader("GPU reader recovery");
            if (replacementReader == null)
            {
                RecordHardwareReaderEvent(DiagnosticsEventLevel.Warning, "ReopenFailed", "Hardware reader recovery did not complete.");
                return false;
            }

            // Stop or dispose may have begun while the replacement was opening. In that case it is
            // disposed here instead of being published.
            lock (_lifecycleLock)
            {
                if (_disposed || _isStopping)
                {
                    replacementReader.Dispose();
                    return false;
                }

                _hardwareReader = replacementReader;
                // Clearing the local hands ownership to the field, so the catch block below cannot
                // dispose a reader that is now installed.
                replacementReader = null;
            }

            RecordHardwareReaderEvent(DiagnosticsEventLevel.Info, "ReopenSucceeded", "Hardware reader reopened after GPU telemetry became unavailable.");
            return true;
        }
        catch (Exception ex)
        {
            try
            {
                // This can only dispose a replacement that was opened but never published.
                replacementReader?.Dispose();
            }
            catch (Exception)
            {
                // Best effort only.
            }

            RecordHardwareReaderEvent(DiagnosticsEventLevel.Warning, "ReopenFailed", $"Hardware reader recovery failed with {ex.GetType().Name}.");
            LogNonFatal("HardwareReader", "GPU reader recovery", ex, TimeSpan.FromSeconds(60));
            return false;
        }
    }

    /// <summary>
    /// Copies the CPU and GPU sensor choices out of settings into one preferences record and
    /// normalizes it. The legacy stable id is kept here so the Task Manager path can migrate it
    /// later.
    /// </summary>
    private static HardwareSensorPreferences BuildHardwareReaderPreferences(AppSettings settings)
    {
        return new HardwareSensorPreferences
        {
            PreferredGpuPolicy = settings.PreferredGpuPolicy,
            PreferredGpuAdapterId = settings.PreferredGpuAdapterId,
            LegacyPreferredGpuStableId = settings.LegacyPreferredGpuStableId,
            CpuTemperatureSensorSelectionMode = settings.CpuTemperatureSensorSelectionMode,
            CpuTemperatureManualSensorKey = settings.CpuTemperatureManualSensorKey,
            GpuTemperatureSensorSelectionMode = settings.GpuTemperatureSensorSelectionMode,
            GpuTemperatureManualSensorKey = settings.GpuTemperatureManualSensorKey
        }.Normalize();
    }

    /// <summary>
    /// The copy given to the live reader always has the legacy stable id cleared, so the reader
    /// sees only adapter-id pinning. Legacy migration happens only in ResolveWindowsGpuPreferences.
    /// </summary>
    private static HardwareSensorPreferences CreateRuntimeHardwareReaderPreferences(HardwareSensorPreferences preferences)
    {
        return preferences.Normalize() with
        {
            LegacyPreferredGpuStableId = string.Empty
        };
    }

    private void ApplyHardwareReaderPreferences()
    {
        // A local copy, so the lambda and the detach callback both work on this one instance even
        // if the field is swapped meanwhile.
        var reader = _hardwareReader;
        if (reader == null)
            return;

        try
        {
            TryRunHardwareReaderOperation<bool>(
                "Apply settings",
                () =>
                {
                    reader.ApplyPreferences(CreateRuntimeHardwareReaderPreferences(_hardwareReaderPreferences));
                    return true;
                },
                out _,
                out var skipReason,
                null,
                () => DisposeHardwareReaderIfDetached(reader));

            // If another operation held the reader, the apply is not lost. A pending flag is
            // raised with a volatile write so other threads can see it, and the deferral is
            // counted.
            if (skipReason == HardwareReaderOperationSkipReason.InFlight)
            {
                Volatile.Write(ref _pendingHardwareReaderPreferenceApply, 1);
                Interlocked.Increment(ref _hardwareReaderDeferredPreferenceApplyCount);
            }
        }
        catch (ObjectDisposedException)
        {
            // Settings can be saved while the monitor is shutting down.
        }
        catch (Exception ex)
        {
            LogNonFatal("HardwareReader", "Apply settings", ex, TimeSpan.FromSeconds(15));
        }
    }

    /// <summary>
    /// True only for the Pinned policy with a non-blank adapter id. A pinned preference that
    /// carries only a legacy stable id does not count as a configured selection.
    /// </summary>
    private static bool HasConfiguredGpuDeviceSelection(HardwareSensorPreferences preferences)
    {
        var normalized = preferences.Normalize();
        return normalized.PreferredGpuPolicy == PreferredGpuPolicy.Pinned
               && !string.IsNullOrWhiteSpace(normalized.PreferredGpuAdapterId);
    }

    /// <summary>
    /// Decides whether the Task Manager path is used at all. The flag is false when the engine
    /// category is missing, when setup throws, or when HasGpuTaskManagerCounters reports nothing
    /// usable after the first sync.
    /// </summary>
    private void InitGpuTaskManagerCounters()
    {
        try
        {
            if (!PerformanceCounterCategory.Exists("GPU Engine"))
            {
                _gpuTaskManagerCountersAvailable = false;
                return;
            }

            RefreshGpuTaskManagerCounters();
            _gpuTaskManagerCountersAvailable = HasGpuTaskManagerCounters();
        }
        catch (Exception ex)
        {
            _gpuTaskManagerCountersAvailable = false;
            LogNonFatal("GPU", "Task Manager counter initialization", ex, TimeSpan.FromSeconds(60));
        }
    }

    /// <summary>
    /// Resyncs both categories and returns whether any map changed, which feeds the adaptive
    /// refresh interval in ReadTaskManagerGpuTelemetry. The two try blocks fail independently: if
    /// the engine sync throws, its state is cleared but the memory sync still runs.
    /// </summary>
    private bool RefreshGpuTaskManagerCounters()
    {
        bool changed = false;
        try
        {
            var category = new PerformanceCounterCategory("GPU Engine");
            var currentInstances = category.GetInstanceNames();
            changed |= SyncGpuEngineCounterSet(currentInstances);
        }
        catch (Exception ex)
        {
            changed |= ClearGpuEngineCounterState();
            LogNonFatal("GPU", "Task Manager engine counter refresh", ex, TimeSpan.FromSeconds(60));
        }

        try
        {
            // A memory category that has disappeared clears all memory state. This counts as a
            // change only when something was actually held.
            if (!PerformanceCounterCategory.Exists("GPU Adapter Memory"))
            {
                changed |= ClearGpuMemoryCounterState();
                return changed;
            }

            var memCategory = new PerformanceCounterCategory("GPU Adapter Memory");
            var currentMemInstances = memCategory.GetInstanceNames();
            // The adapter-key map and the three counter sets are all built from the same instance
            // list, so each memory counter's instance name can later be looked up as an adapter.
            changed |= SyncGpuMemoryAdapterKeySet(currentMemInstances);
            changed |= SyncCounterSet(_gpuDedicatedUsageCounters, currentMemInstances, "GPU Adapter Memory", "Dedicated Usage");
            changed |= SyncCounterSet(_gpuSharedUsageCounters, currentMemInstances, "GPU Adapter Memory", "Shared Usage");
            changed |= SyncCounterSet(_gpuDedicatedBudgetCounters, currentMemInstances, "GPU Adapter Memory", "Dedicated Budget");
            return changed;
        }
        catch (Exception ex)
        {
            changed |= ClearGpuMemoryCounterState();
            LogNonFatal("GPU", "Task Manager memory counter refresh", ex, TimeSpan.FromSeconds(60));
            return changed;
        }
    }

    /// <summary>
    /// Reports a change only if there was something to clear, so repeated failures with empty state
    /// return false.
    /// </summary>
    private bool ClearGpuEngineCounterState()
    {
        bool changed = _gpuEngineCounters.Count > 0 || _gpuEngineParsedKeys.Count > 0;
        DisposeCounterSet(_gpuEngineCounters);
        _gpuEngineParsedKeys.Clear();
        return changed;
    }

    /// <summary>
    /// Same rule as the engine clear. The parsed keys and all three memory counter sets are emptied
    /// together.
    /// </summary>
    private bool ClearGpuMemoryCounterState()
    {
        bool changed = _gpuMemoryParsedKeys.Count > 0
                       || _gpuDedicatedUsageCounters.Count > 0
                       || _gpuSharedUsageCounters.Count > 0
                       || _gpuDedicatedBudgetCounters.Count > 0;
        _gpuMemoryParsedKeys.Clear();
        DisposeCounterSet(_gpuDedicatedUsageCounters);
        DisposeCounterSet(_gpuSharedUsageCounters);
        DisposeCounterSet(_gpuDedicatedBudgetCounters);
        return changed;
    }

    /// <summary>
    /// Brings the engine counters in line with the current instance names. Counters whose instances
    /// have vanished are disposed and removed from both maps, and new instances that parse get a
    /// counter. The removal test is case-insensitive through the HashSet.
    /// </summary>
    private bool SyncGpuEngineCounterSet(string[] instanceNames)
    {
        bool changed = false;
        HashSet<string> currentInstances = new HashSet<string>(instanceNames, StringComparer.OrdinalIgnoreCase);
        List<string> toRemove = new List<string>();

        foreach (var key in _gpuEngineCounters.Keys)
        {
            if (!currentInstances.Contains(key))
                toRemove.Add(key);
        }

        foreach (var key in toRemove)
        {
            try { _gpuEngineCounters[key].Dispose(); }
            catch (Exception) { }
            _gpuEngineCounters.Remove(key);
            _gpuEngineParsedKeys.Remove(key);
            changed = true;
        }

        foreach (var instance in instanceNames)
        {
            if (_gpuEngineCounters.ContainsKey(instance))
                continue;

            // Names that do not parse are never stored, so they are parsed again on every sync.
            if (!TryParseGpuEngineCounterInstance(instance, out var parsed))
                continue;

            // If creating the counter or taking its first reading throws, the counter is disposed
            // and the instance stays out of both maps, so the next sync tries it again.
            IHardwarePerformanceCounter? counter = null;
            try
            {
                counter = _createPerformanceCounter("GPU Engine", "Utilization Percentage", instance);
                counter.NextValue();
                _gpuEngineCounters[instance] = counter;
                // The parsed key is stored only next to a live counter, which keeps the two maps'
                // keys aligned for the read loop.
                _gpuEngineParsedKeys[instance] = new GpuEngineKey(parsed.AdapterKey, parsed.EngineIndex);
                changed = true;
            }
            catch (Exception)
            {
                DisposeCounter(counter);
            }
        }

        return changed;
    }

    /// <summary>
    /// Diffs only the instance-to-adapter map and creates no counters. An entry exists only for
    /// names TryParseGpuMemoryCounterInstance accepted.
    /// </summary>
    private bool SyncGpuMemoryAdapterKeySet(string[] instanceNames)
    {
        bool changed = false;
        HashSet<string> currentInstances = new HashSet<string>(instanceNames, StringComparer.OrdinalIgnoreCase);
        List<string> toRemove = new List<string>();

        foreach (var key in _gpuMemoryParsedKeys.Keys)
        {
            if (!currentInstances.Contains(key))
                toRemove.Add(key);
        }

        foreach (var key in toRemove)
        {
            _gpuMemoryParsedKeys.Remove(key);
            changed = true;
        }

        foreach (var instance in instanceNames)
        {
            if (_gpuMemoryParsedKeys.ContainsKey(instance))
                continue;

            if (!TryParseGpuMemoryCounterInstance(instance, out var parsed))
                continue;

            _gpuMemoryParsedKeys[instance] = parsed.AdapterKey;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// The generic sync used for the memory counters. Unlike the engine sync it does no parsing, so
    /// an instance gets a counter even if its adapter key did not parse. The read loop skips such
    /// counters because they have no entry in `_gpuMemoryParsedKeys`.
    /// </summary>
    private bool SyncCounterSet(
        Dictionary<string, IHardwarePerformanceCounter> counterSet,
        string[] instanceNames,
        string categoryName,
        string counterName)
    {
        bool changed = false;
        HashSet<string> currentInstances = new HashSet<string>(instanceNames, StringComparer.OrdinalIgnoreCase);
        List<string> toRemove = new List<string>();

        foreach (var key in counterSet.Keys)
        {
            if (!currentInstances.Contains(key))
                toRemove.Add(key);
        }

        foreach (var key in toRemove)
        {
            try { counterSet[key].Dispose(); }
            catch (Exception) { }
            counterSet.Remove(key);
            changed = true;
        }

        foreach (var instance in instanceNames)
        {
            if (counterSet.ContainsKey(instance))
                continue;

            IHardwarePerformanceCounter? counter = null;
            try
            {
                counter = _createPerformanceCounter(categoryName, counterName, instance);
                counter.NextValue();
                counterSet[instance] = counter;
                changed = true;
            }
            catch (Exception)
            {
                DisposeCounter(counter);
            }
        }

        return changed;
    }

    /// <summary>
    /// The visible set is the union of adapters that have memory instances and adapters that
    /// produced engine usage on this read. For example, adapter A seen only in memory counters and
    /// adapter B seen only in engine counters gives {A, B}.
    /// </summary>
    private HashSet<GpuAdapterKey> GetTaskManagerVisibleAdapters()
    {
        var adapters = new HashSet<GpuAdapterKey>();
        foreach (var key in _gpuMemoryParsedKeys.Values)
            adapters.Add(key);
        foreach (var key in _gpuAdapterMaxUsage.Keys)
            adapters.Add(key);
        return adapters;
    }

    /// <summary>
    /// Skips the DXGI query when the visible set has not changed since the last refresh and the
    /// metadata cadence has not passed. A change in the set forces a refresh straight away.
    /// </summary>
    private void RefreshGpuTaskManagerAdapterInfoIfNeeded(IReadOnlyCollection<GpuAdapterKey> visibleAdapters)
    {
        // An empty set leaves the cached info and timestamp as they are.
        if (visibleAdapters.Count == 0)
            return;

        var now = DateTime.UtcNow;
        if (SetEquals(_gpuTaskManagerVisibleAdapters, visibleAdapters)
            && _lastGpuAdapterMetadataRefreshUtc != DateTime.MinValue
            && now - _lastGpuAdapterMetadataRefreshUtc < GetGpuMetadataCadence())
        {
            return;
        }

        try
        {
            RefreshGpuTaskManagerAdapterInfo(visibleAdapters);
        }
        catch (Exception ex)
        {
            // After a failure the info map is left empty, but the visible set and timestamp are
            // still updated. The query is therefore not retried until the cadence passes or the
            // adapter set changes.
            _gpuTaskManagerAdapterInfo.Clear();
            _gpuTaskManagerVisibleAdapters.Clear();
            foreach (var adapter in visibleAdapters)
                _gpuTaskManagerVisibleAdapters.Add(adapter);
            _lastGpuAdapterMetadataRefreshUtc = now;
            LogNonFatal("GPU", "DXGI adapter metadata refresh", ex, TimeSpan.FromSeconds(60));
        }
    }

    /// <summary>
    /// Rebuilds the visible set and the metadata map. The timestamp is written only after
    /// enumeration and mapping succeed; on failure the caller's catch block sets it instead.
    /// </summary>
    private void RefreshGpuTaskManagerAdapterInfo(IReadOnlyCollection<GpuAdapterKey> visibleAdapters)
    {
        _gpuTaskManagerAdapterInfo.Clear();
        _gpuTaskManagerVisibleAdapters.Clear();
        foreach (var adapter in visibleAdapters)
        {
            _gpuTaskManagerVisibleAdapters.Add(adapter);
        }

        IReadOnlyList<DxgiAdapterInfo> dxgiAdapters = EnumerateDxgiAdapters();
        foreach (var pair in BuildTaskManagerAdapterInfoMap(visibleAdapters, dxgiAdapters))
        {
            _gpuTaskManagerAdapterInfo[pair.Key] = pair.Value;
        }
        _lastGpuAdapterMetadataRefreshUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Only DXGI adapters that resolve to a visible key add an entry. Visible adapters without a
    /// DXGI match get no metadata. If two DXGI adapters resolve to the same key, the later one
    /// wins.
    /// </summary>
    internal static Dictionary<GpuAdapterKey, GpuTaskManagerAdapterInfo> BuildTaskManagerAdapterInfoMap(
        IReadOnlyCollection<GpuAdapterKey> visibleAdapters,
        IReadOnlyCollection<DxgiAdapterInfo> dxgiAdapters)
    {
        var result = new Dictionary<GpuAdapterKey, GpuTaskManagerAdapterInfo>(visibleAdapters.Count);
        foreach (var dxgiAdapter in dxgiAdapters)
        {
            if (!TryResolveTaskManagerKeyForDxgiAdapter(dxgiAdapter.AdapterKey, visibleAdapters, out var taskManagerKey))
                continue;

            var identity = CreateWindowsSelectedGpuIdentity(taskManagerKey, dxgiAdapter);
            result[taskManagerKey] = new GpuTaskManagerAdapterInfo(identity, dxgiAdapter.IsSoftware);
        }

        return result;
    }

    /// <summary>
    /// Tries the LUID halves in their stored order first, then swapped. The swapped attempt is
    /// skipped when both halves are equal, because it would repeat the first one.
    /// </summary>
    internal static bool TryResolveTaskManagerKeyForDxgiAdapter(
        GpuAdapterKey dxgiAdapterKey,
        IReadOnlyCollection<GpuAdapterKey> visibleAdapters,
        out GpuAdapterKey taskManagerKey)
    {
        if (TryResolveTaskManagerKeyByLuidParts(dxgiAdapterKey.LuidLow, dxgiAdapterKey.LuidHigh, visibleAdapters, out taskManagerKey))
            return true;

        return dxgiAdapterKey.LuidLow != dxgiAdapterKey.LuidHigh
               && TryResolveTaskManagerKeyByLuidParts(dxgiAdapterKey.LuidHigh, dxgiAdapterKey.LuidLow, visibleAdapters, out taskManagerKey);
    }

    /// <summary>
    /// Among visible keys with the same LUID, physical index 0 is preferred. For indices 1, 0, 2
    /// the result is 0. For 1 then 2, seen before any 0, the match is ambiguous and the method
    /// returns false. A repeat of the index already held is ignored.
    /// </summary>
    private static bool TryResolveTaskManagerKeyByLuidParts(
        ulong luidLow,
        ulong luidHigh,
        IReadOnlyCollection<GpuAdapterKey> visibleAdapters,
        out GpuAdapterKey taskManagerKey)
    {
        taskManagerKey = default;
        bool found = false;
        foreach (var candidate in visibleAdapters)
        {
            if (candidate.LuidLow != luidLow || candidate.LuidHigh != luidHigh)
                continue;

            if (!found)
            {
                taskManagerKey = candidate;
                found = true;
                continue;
            }

            if (taskManagerKey.PhysicalIndex != candidate.PhysicalIndex)
            {
                if (candidate.PhysicalIndex == 0)
                {
                    taskManagerKey = candidate;
                    continue;
                }

                if (taskManagerKey.PhysicalIndex != 0)
                    return false;
            }
        }

        return found;
    }

    /// <summary>
    /// Compares counts, then checks that each current adapter is in the known set. This is exact
    /// set equality as long as currentAdapters holds no duplicates.
    /// </summary>
    private static bool SetEquals(HashSet<GpuAdapterKey> knownAdapters, IReadOnlyCollection<GpuAdapterKey> currentAdapters)
    {
        if (knownAdapters.Count != currentAdapters.Count)
            return false;
        foreach (var adapter in currentAdapters)
        {
            if (!knownAdapters.Contains(adapter))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The per-tick read. Its steps run in order: guards, a periodic counter resync, per-engine
    /// sums, the per-adapter maximum, the visible set and metadata, memory totals, and finally the
    /// selection. Any exception that escapes the steps is logged, and the read returns Unmapped.
    /// </summary>
    private GpuTaskManagerSelectionResult ReadTaskManagerGpuTelemetry()
    {
        if (_isStopping || _disposed)
            return GpuTaskManagerSelectionResult.Unmapped;

        // The override returns before the availability check and before any counter is touched.
        if (_gpuTaskManagerTelemetryReadOverride != null)
            return _gpuTaskManagerTelemetryReadOverride();

        if (!_gpuTaskManagerCountersAvailable)
            return GpuTaskManagerSelectionResult.Unmapped;

        try
        {
            // A full instance resync runs once every `_gpuCounterRefreshIntervalTicks` reads. Its
            // changed flag goes to NextRefreshIntervalTicks together with the floor of 5 and the
            // maximum, which produce the next interval.
            _gpuCounterRefreshTicks++;
            if (_gpuCounterRefreshTicks >= _gpuCounterRefreshIntervalTicks)
            {
                var changed = RefreshGpuTaskManagerCounters();
                // Availability is worked out again after each resync. Once it becomes false, later
                // reads return Unmapped at the earlier check.
                _gpuTaskManagerCountersAvailable = HasGpuTaskManagerCounters();
                _gpuCounterRefreshIntervalTicks = NextRefreshIntervalTicks(
                    _gpuCounterRefreshIntervalTicks,
                    5,
                    GpuCounterRefreshMaxTicks,
                    changed);
                _gpuCounterRefreshTicks = 0;
            }

            // Samples are summed per engine key, so several instances for the same adapter and
            // engine add up. For example, two instances on engine 3 of adapter A reading 20 and 35
            // give 55.
            _gpuEngineUsageSums.Clear();

            foreach (var pair in _gpuEngineCounters)
            {
                float raw;
                try
                {
                    raw = pair.Value.NextValue();
                }
                catch (Exception)
                {
                    continue;
                }
                // NaN, infinite, negative and throwing samples are left out of the sums and do not
                // count as zero.
                if (float.IsNaN(raw) || float.IsInfinity(raw) || raw < 0)
                    continue;

                if (!_gpuEngineParsedKeys.TryGetValue(pair.Key, out var parsed))
                    continue;

                if (_gpuEngineUsageSums.TryGetValue(parsed, out var existing))
                    _gpuEngineUsageSums[parsed] = existing + raw;
                else
                    _gpuEngineUsageSums[parsed] = raw;
            }

            // Each adapter's usage is its busiest engine after clamping to 0–100. For example,
            // engine sums of 55 and 120 become 55 and 100, so the adapter shows 100.
            _gpuAdapterMaxUsage.Clear();
            foreach (var pair in _gpuEngineUsageSums)
            {
                var clamped = Math.Clamp(pair.Value, 0f, 100f);
                var adapterKey = pair.Key.AdapterKey;

                if (!_gpuAdapterMaxUsage.TryGetValue(adapterKey, out var currentMax) || clamped > currentMax)
                    _gpuAdapterMaxUsage[adapterKey] = clamped;
            }

            var visibleAdapters = GetTaskManagerVisibleAdapters();
            RefreshGpuTaskManagerAdapterInfoIfNeeded(visibleAdapters);

            // With no adapter visible in either source there is nothing to select.
            if (visibleAdapters.Count == 0)
                return GpuTaskManagerSelectionResult.Unmapped;

            // Dedicated memory usage is summed per adapter over every instance mapped to it.
            // Negative readings are floored to 0, and counters that throw are skipped.
            var currentDedicatedUsage = new Dictionary<GpuAdapterKey, double>(visibleAdapters.Count);
            foreach (var pair in _gpuDedicatedUsageCounters)
            {
                if (!_gpuMemoryParsedKeys.TryGetValue(pair.Key, out var adapterKey))
                    continue;

                try
                {
                    var val = Math.Max(0, pair.Value.NextValue());
                    if (currentDedicatedUsage.TryGetValue(adapterKey, out var sum))
                        currentDedicatedUsage[adapterKey] = sum + val;
                    else
                        currentDedicatedUsage[adapterKey] = val;
                }
                catch (Exception) { }
            }

            foreach (var pair in _gpuSharedUsageCounters)
            {
                try { _ = Math.Max(0, pair.Value.NextValue()); } catch (Exception) { }
            }

            // Dedicated budget follows the same rules: it is summed per adapter, floored at 0, and
            // counters that fail are skipped.
            var currentDedicatedBudget = new Dictionary<GpuAdapterKey, double>(visibleAdapters.Count);
            foreach (var pair in _gpuDedicatedBudgetCounters)
            {
                if (!_gpuMemoryParsedKeys.TryGetValue(pair.Key, out var adapterKey))
                    continue;

                try
                {
                    var val = Math.Max(0, pair.Value.NextValue());
                    if (currentDedicatedBudget.TryGetValue(adapterKey, out var sum))
                        currentDedicatedBudget[adapterKey] = sum + val;
                    else
                        currentDedicatedBudget[adapterKey] = val;
                }
                catch (Exception) { }
            }

            return SelectTaskManagerGpuMetrics(
                _hardwareReaderPreferences,
                visibleAdapters,
                _gpuAdapterMaxUsage,
                currentDedicatedUsage,
                currentDedicatedBudget,
                _gpuTaskManagerAdapterInfo);
        }
        catch (Exception ex)
        {
            LogNonFatal("GPU", "Task Manager metric read", ex, TimeSpan.FromSeconds(30));
            return GpuTaskManagerSelectionResult.Unmapped;
        }
    }

    /// <summary>
    /// Selection happens before usage is checked, so a chosen adapter with missing or invalid usage
    /// still returns a mapped result. In that case the second flag is false, usage is 0, and its
    /// memory figures are still filled in. A memory value missing from either dictionary comes
    /// through as 0.
    /// </summary>
    internal static GpuTaskManagerSelectionResult SelectTaskManagerGpuMetrics(
        HardwareSensorPreferences preferences,
        IReadOnlyCollection<GpuAdapterKey> visibleAdapters,
        IReadOnlyDictionary<GpuAdapterKey, float> usageByAdapter,
        IReadOnlyDictionary<GpuAdapterKey, double> dedicatedUsageBytesByAdapter,
        IReadOnlyDictionary<GpuAdapterKey, double> dedicatedBudgetBytesByAdapter,
        IReadOnlyDictionary<GpuAdapterKey, GpuTaskManagerAdapterInfo> adapterInfoByKey)
    {
        if (!TryResolveSelectedTaskManagerAdapterKey(
                preferences,
                visibleAdapters,
                usageByAdapter,
                adapterInfoByKey,
                out var selectedVisible,
                out var selectedGpu))
        {
            return GpuTaskManagerSelectionResult.Unmapped;
        }

        if (!usageByAdapter.TryGetValue(selectedVisible, out var usage) || !IsValidGpuUsagePercent(usage))
        {
            dedicatedUsageBytesByAdapter.TryGetValue(selectedVisible, out var selectedDedicatedUsage);
            dedicatedBudgetBytesByAdapter.TryGetValue(selectedVisible, out var selectedDedicatedBudget);
            return new GpuTaskManagerSelectionResult(
                true,
                false,
                selectedGpu,
                0f,
                selectedDedicatedUsage,
                selectedDedicatedBudget);
        }

        dedicatedUsageBytesByAdapter.TryGetValue(selectedVisible, out var dedicatedUsage);
        dedicatedBudgetBytesByAdapter.TryGetValue(selectedVisible, out var dedicatedBudget);
        // Usage is clamped once more, so a caller passing its own dictionary still gets a value
        // between 0 and 100.
        return new GpuTaskManagerSelectionResult(
            true,
            true,
            selectedGpu,
            Math.Clamp(usage, 0f, 100f),
            dedicatedUsage,
            dedicatedBudget);
    }

    /// <summary>
    /// Resolves the effective preferences, including legacy migration, then builds candidates and
    /// lets GpuSelectionResolver choose. The chosen identity is mapped back to the visible key the
    /// counters use. The method returns false for an empty visible set, no candidates, an unknown
    /// identity, or an identity that matches no candidate.
    /// </summary>
    internal static bool TryResolveSelectedTaskManagerAdapterKey(
        HardwareSensorPreferences preferences,
        IReadOnlyCollection<GpuAdapterKey> visibleAdapters,
        IReadOnlyDictionary<GpuAdapterKey, float> usageByAdapter,
        IReadOnlyDictionary<GpuAdapterKey, GpuTaskManagerAdapterInfo> adapterInfoByKey,
        out GpuAdapterKey adapterKey,
        out SelectedGpuIdentity selectedGpu)
    {
        adapterKey = default;
        selectedGpu = SelectedGpuIdentity.Empty;
        if (visibleAdapters.Count == 0)
            return false;

        var resolvedPreferences = ResolveWindowsGpuPreferences(preferences, adapterInfoByKey);
        var candidates = BuildTaskManagerSelectionCandidates(visibleAdapters, usageByAdapter, adapterInfoByKey);
        if (candidates.Count == 0)
            return false;

        var resolverCandidates = new GpuSelectionCandidate[candidates.Count];
        for (int i = 0; i < candidates.Count; i++)
            resolverCandidates[i] = new GpuSelectionCandidate(candidates[i].Identity, candidates[i].UsagePercent);

        selectedGpu = GpuSelectionResolver.SelectPreferredGpuIdentity(
            resolverCandidates,
            resolvedPreferences);

        if (!selectedGpu.IsKnown)
            return false;

        // The identity carries its own AdapterKey, so the candidates are scanned to recover the
        // visible key that the usage and memory dictionaries are indexed by.
        foreach (var candidate in candidates)
        {
            if (candidate.Identity.AdapterKey.Equals(selectedGpu.AdapterKey))
            {
                adapterKey = candidate.AdapterKey;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Changes only a Pinned preference with a blank adapter id and a non-blank legacy stable id.
    /// Any other preference is returned normalized and otherwise unchanged.
    /// </summary>
    internal static HardwareSensorPreferences ResolveWindowsGpuPreferences(
        HardwareSensorPreferences preferences,
        IReadOnlyDictionary<GpuAdapterKey, GpuTaskManagerAdapterInfo> adapterInfoByKey)
    {
        var normalized = preferences.Normalize();
        if (normalized.PreferredGpuPolicy != PreferredGpuPolicy.Pinned
            || !string.IsNullOrWhiteSpace(normalized.PreferredGpuAdapterId))
        {
            return normalized;
        }

        if (string.IsNullOrWhiteSpace(normalized.LegacyPreferredGpuStableId))
            return normalized;

        // If the legacy id can be matched against the current adapter metadata, it becomes the
        // adapter id. Otherwise the policy falls back to AutoDedicated with both ids cleared, so
        // nothing stays pinned to an id that could not be resolved.
        WindowsGpuAdapterId adapterId;
        if (TryMigrateLegacyPinnedGpuPreference(
                normalized.LegacyPreferredGpuStableId,
                adapterInfoByKey.Values,
                out adapterId))
        {
            return normalized with { PreferredGpuAdapterId = adapterId.Value };
        }

        return normalized with
        {
            PreferredGpuPolicy = PreferredGpuPolicy.AutoDedicated,
            PreferredGpuAdapterId = string.Empty,
            LegacyPreferredGpuStableId = string.Empty
        };
    }
}
