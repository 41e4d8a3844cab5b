/*
 * Reads and selects hardware telemetry. It chooses GPUs and carries a stored legacy GPU choice
 * over to a current adapter by scoring candidates. It parses GPU performance-counter instance
 * names into adapter keys and builds the adapter list from DXGI. It also samples disk and network
 * throughput into properties guarded by _snapshotLock, and zeroes metrics that polling no longer
 * needs. Delegate overrides can replace each read, and Dispose stops the poll tasks before
 * releasing providers, collectors, counters and the hardware reader, in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ResourceRadar.Hardware;
using LibreHardwareMonitor.Hardware;

namespace ResourceRadar;

public sealed partial class HardwareMonitorService : IDisposable
{
    /// <summary>
    /// Maps a legacy stable ID ("type|...|name") onto the persisted ID of one current adapter.
    /// Software adapters and adapters without a known persisted ID are skipped. A candidate must
    /// pass the type and vendor checks in IsCompatibleWithLegacyGpuIdentity and also score above
    /// zero on its name. The method succeeds only when a single candidate clearly wins.
    /// </summary>
    internal static bool TryMigrateLegacyPinnedGpuPreference(
        string legacyStableId,
        IEnumerable<GpuTaskManagerAdapterInfo> adapterInfos,
        out WindowsGpuAdapterId adapterId)
    {
        // adapterId stays Empty on every false return.
        adapterId = WindowsGpuAdapterId.Empty;

        var legacyIdentity = ParseLegacyGpuSelectionIdentity(legacyStableId);
        if (!legacyIdentity.IsKnown)
        {
            return false;
        }

        var candidates = new System.Collections.Generic.List<LegacyGpuMigrationCandidate>();

        foreach (var adapterInfo in adapterInfos)
        {
            if (adapterInfo.IsSoftware || !adapterInfo.Identity.PersistedAdapterId.IsKnown)
            {
                continue;
            }

            // identityScore is 0–90 here: 40 for a matching hardware type or 20 for a matching
            // vendor, optional form-factor points, and 10 more when the vendors match.
            if (!IsCompatibleWithLegacyGpuIdentity(legacyIdentity, adapterInfo, out var identityScore))
            {
                continue;
            }

            // A zero name score drops the adapter even when its type matches, so a legacy ID with
            // an empty or unrelated name never migrates.
            var nameScore = GetLegacyGpuAdapterNameScore(legacyIdentity.NormalizedName, adapterInfo.Description);
            if (nameScore <= 0)
            {
                continue;
            }

            // The total combines identity and name scores; the name score is also stored on its
            // own so it can break ties.
            candidates.Add(new LegacyGpuMigrationCandidate(
                adapterInfo.Identity.PersistedAdapterId,
                identityScore + nameScore,
                nameScore));
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // Sorts by total score descending, and breaks ties by name score descending.
        candidates.Sort(static (left, right) =>
        {
            var totalComparison = right.TotalScore.CompareTo(left.TotalScore);
            if (totalComparison != 0)
            {
                return totalComparison;
            }

            return right.NameScore.CompareTo(left.NameScore);
        });

        // An ambiguous match is refused. The leader must beat the runner-up on both total and name
        // score. With totals 90 vs 75 but name scores 40 vs 40, nothing is migrated.
        if (candidates.Count > 1)
        {
            var best = candidates[0];
            var secondBest = candidates[1];

            if (best.TotalScore <= secondBest.TotalScore || best.NameScore <= secondBest.NameScore)
            {
                return false;
            }
        }

        adapterId = candidates[0].AdapterId;
        return true;
    }

    /// <summary>
    /// Keeps only letters and digits and lowercases them with the invariant culture, so "NVIDIA
    /// GeForce RTX 3080" becomes "nvidiageforcertx3080". Null, whitespace or punctuation-only input
    /// gives an empty string.
    /// </summary>
    private static string NormalizeGpuName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The buffer is sized to the input, which is the largest possible output because
        // characters are only ever dropped.
        var chars = new char[value.Length];
        var count = 0;
        foreach (var ch in value)
        {
            if (!char.IsLetterOrDigit(ch))
            {
                continue;
            }

            chars[count++] = char.ToLowerInvariant(ch);
        }

        return count == 0 ? string.Empty : new string(chars, 0, count);
    }

    /// <summary>
    /// Builds the candidate list in visibleAdapters order. An adapter with adapter info contributes
    /// its full identity unless it is software. An adapter without info is kept only if it is the
    /// single fallback key, and then it carries an identity holding just its adapter key.
    /// </summary>
    private static List<GpuTaskManagerSelectionCandidate> BuildTaskManagerSelectionCandidates(
        IReadOnlyCollection<GpuAdapterKey> visibleAdapters,
        IReadOnlyDictionary<GpuAdapterKey, float> usageByAdapter,
        IReadOnlyDictionary<GpuAdapterKey, GpuTaskManagerAdapterInfo> adapterInfoByKey)
    {
        var keyOnlyFallbackKey = ResolveKeyOnlyGpuFallbackAdapter(visibleAdapters, usageByAdapter);
        var candidates = new List<GpuTaskManagerSelectionCandidate>(visibleAdapters.Count);

        foreach (var key in visibleAdapters)
        {
            if (adapterInfoByKey.TryGetValue(key, out var adapterInfo))
            {
                if (adapterInfo.IsSoftware)
                {
                    continue;
                }

                var identity = adapterInfo.Identity;
                // Usage is null rather than 0 when no usage entry exists for the key, so "no data"
                // stays distinct from "idle".
                float? usage = usageByAdapter.TryGetValue(key, out var usageValue) ? usageValue : null;
                candidates.Add(new GpuTaskManagerSelectionCandidate(key, identity, usage));
                continue;
            }

            if (keyOnlyFallbackKey is { } fallbackKey && fallbackKey.Equals(key))
            {
                float? usage = usageByAdapter.TryGetValue(key, out var usageValue) ? usageValue : null;
                candidates.Add(new GpuTaskManagerSelectionCandidate(
                    key,
                    new SelectedGpuIdentity
                    {
                        AdapterKey = new WindowsGpuAdapterKey(key.LuidLow, key.LuidHigh, key.PhysicalIndex)
                    },
                    usage));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Picks the adapter to keep when adapter info is missing. A lone visible adapter is returned
    /// whether or not it has usage. Otherwise the result is the only visible adapter with a usage
    /// entry. Two or more such adapters, none, or an empty collection give null.
    /// </summary>
    private static GpuAdapterKey? ResolveKeyOnlyGpuFallbackAdapter(
        IReadOnlyCollection<GpuAdapterKey> visibleAdapters,
        IReadOnlyDictionary<GpuAdapterKey, float> usageByAdapter)
    {
        // The loop only fetches the single element of a collection that has no indexer.
        if (visibleAdapters.Count == 1)
        {
            foreach (var adapter in visibleAdapters)
            {
                return adapter;
            }
        }

        var resolvedAdapter = default(GpuAdapterKey);
        var hasResolvedAdapter = false;

        foreach (var adapter in visibleAdapters)
        {
            if (!usageByAdapter.ContainsKey(adapter))
            {
                continue;
            }

            // A second adapter with usage makes the choice ambiguous, so the method gives up at
            // once.
            if (hasResolvedAdapter)
            {
                return null;
            }

            resolvedAdapter = adapter;
            hasResolvedAdapter = true;
        }

        return hasResolvedAdapter ? resolvedAdapter : null;
    }

    /// <summary>
    /// Joins the runtime LUID key with a persisted ID built from the adapter's vendor, device,
    /// subsystem, revision, description and physical index. Only the persisted ID survives a change
    /// of LUID.
    /// </summary>
    private static SelectedGpuIdentity CreateWindowsSelectedGpuIdentity(
        GpuAdapterKey adapterKey,
        DxgiAdapterInfo adapter)
    {
        return new SelectedGpuIdentity
        {
            AdapterKey = new WindowsGpuAdapterKey(adapterKey.LuidLow, adapterKey.LuidHigh, adapterKey.PhysicalIndex),
            PersistedAdapterId = WindowsGpuAdapterId.Create(
                adapter.VendorId,
                adapter.DeviceId,
                adapter.SubSysId,
                adapter.Revision,
                adapter.Description,
                adapterKey.PhysicalIndex),
            HardwareType = adapter.HardwareType,
            IsIntegrated = adapter.IsIntegrated,
            IsDiscrete = adapter.IsDiscrete,
            DisplayName = adapter.Description,
            Vendor = adapter.Vendor
        };
    }

    /// <summary>
    /// Reads a pipe-separated legacy ID. Segment 0 gives the hardware type, segment 1 is ignored,
    /// and segment 2 is the name. For example, "nvidia|x|GeForce RTX 3080" gives Nvidia, "NVIDIA"
    /// and "geforcertx3080". Blank input or fewer than three segments returns default.
    /// </summary>
    private static LegacyGpuSelectionIdentity ParseLegacyGpuSelectionIdentity(string? legacyStableId)
    {
        if (string.IsNullOrWhiteSpace(legacyStableId))
        {
            return default;
        }

        var segments = legacyStableId.Split('|', StringSplitOptions.TrimEntries);
        if (segments.Length < 3)
        {
            return default;
        }

        // Any type other than intel, nvidia or amd becomes Unknown with an empty vendor, so
        // matching then rests on the name alone.
        var hardwareType = segments[0].Trim().ToLowerInvariant() switch
        {
            "intel" => GpuHardwareType.Intel,
            "nvidia" => GpuHardwareType.Nvidia,
            "amd" => GpuHardwareType.Amd,
            _ => GpuHardwareType.Unknown
        };

        var vendor = hardwareType switch
        {
            GpuHardwareType.Intel => "Intel",
            GpuHardwareType.Nvidia => "NVIDIA",
            GpuHardwareType.Amd => "AMD",
            _ => string.Empty
        };

        // The form-factor flags are always false here, so the discrete and integrated checks in
        // IsCompatibleWithLegacyGpuIdentity add nothing for parsed legacy IDs.
        return new LegacyGpuSelectionIdentity(
            hardwareType,
            vendor,
            IsIntegrated: false,
            IsDiscrete: false,
            NormalizeGpuName(segments[2]));
    }

    /// <summary>
    /// Rejects an adapter whose known type or vendor contradicts the legacy identity, and scores
    /// the ones that remain. A known type on both sides is compared first. The vendor string is the
    /// comparison only when either type is Unknown.
    /// </summary>
    private static bool IsCompatibleWithLegacyGpuIdentity(
        LegacyGpuSelectionIdentity legacyIdentity,
        GpuTaskManagerAdapterInfo adapterInfo,
        out int score)
    {
        score = 0;

        // Example: legacy Nvidia against an Nvidia adapter whose vendor is "NVIDIA" scores 40 here
        // plus 10 in the final vendor check, for 50.
        if (legacyIdentity.HardwareType != GpuHardwareType.Unknown && adapterInfo.HardwareType != GpuHardwareType.Unknown)
        {
            if (legacyIdentity.HardwareType != adapterInfo.HardwareType)
            {
                return false;
            }

            score += 40;
        }
        else if (!string.IsNullOrWhiteSpace(legacyIdentity.Vendor) &&
                 !string.IsNullOrWhiteSpace(adapterInfo.Vendor))
        {
            if (!string.Equals(legacyIdentity.Vendor, adapterInfo.Vendor, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            score += 20;
        }

        if (legacyIdentity.IsDiscrete)
        {
            if (!adapterInfo.IsDiscrete)
            {
                return false;
            }

            score += 20;
        }

        if (legacyIdentity.IsIntegrated)
        {
            if (!adapterInfo.IsIntegrated)
            {
                return false;
            }

            score += 20;
        }

        // This bonus also applies after a type match, so a vendor that agrees adds 10 on top of
        // the type or vendor points.
        if (!string.IsNullOrWhiteSpace(legacyIdentity.Vendor) &&
            string.Equals(legacyIdentity.Vendor, adapterInfo.Vendor, StringComparison.OrdinalIgnoreCase))
        {
            score += 10;
        }

        return true;
    }

    /// <summary>
    /// Scores 40 for identical normalized names and 25 when one contains the other and the shorter
    /// is at least six characters. For example, "rtx3080" (7 characters) inside
    /// "nvidiageforcertx3080" scores 25. Otherwise it scores 0.
    /// </summary>
    private static int GetLegacyGpuAdapterNameScore(string normalizedLegacyName, string adapterDescription)
    {
        var normalizedAdapterName = NormalizeGpuName(adapterDescription);
        if (normalizedLegacyName.Length == 0 || normalizedAdapterName.Length == 0)
        {
            return 0;
        }

        if (string.Equals(normalizedLegacyName, normalizedAdapterName, StringComparison.Ordinal))
        {
            return 40;
        }

        // The minimum length of six stops short fragments such as "rtx" from matching any name
        // that contains them.
        if ((normalizedAdapterName.Contains(normalizedLegacyName, StringComparison.Ordinal) ||
             normalizedLegacyName.Contains(normalizedAdapterName, StringComparison.Ordinal)) &&
            Math.Min(normalizedLegacyName.Length, normalizedAdapterName.Length) >= 6)
        {
            return 25;
        }

        return 0;
    }

    /// <summary>
    /// Keeps the original instance name next to the parsed adapter key and engine index, so the
    /// counter can be found again by its name.
    /// </summary>
    internal static bool TryParseGpuEngineCounterInstance(string instanceName, out GpuEngineCounterInstance parsedInstance)
    {
        parsedInstance = default;
        if (!TryParseGpuEngineKey(instanceName, out var key))
        {
            return false;
        }

        parsedInstance = new GpuEngineCounterInstance(instanceName, key.AdapterKey, key.EngineIndex);
        return true;
    }

    /// <summary>
    /// The luidLow and luidHigh groups are parsed as hexadecimal, and phys and eng as decimal
    /// integers. Any group that fails to parse rejects the whole instance.
    /// </summary>
    private static bool TryParseGpuEngineKey(string instanceName, out GpuEngineKey key)
    {
        var match = GpuEngineInstanceRegex.Match(instanceName);
        if (!match.Success)
        {
            key = default;
            return false;
        }

        if (!TryParseHexUlong(match.Groups["luidLow"].Value, out var luidLow) ||
            !TryParseHexUlong(match.Groups["luidHigh"].Value, out var luidHigh) ||
            !int.TryParse(match.Groups["phys"].Value, out var physicalIndex) ||
            !int.TryParse(match.Groups["eng"].Value, out var engineIndex))
        {
            key = default;
            return false;
        }

        key = new GpuEngineKey(new GpuAdapterKey(luidLow, luidHigh, physicalIndex), engineIndex);
        return true;
    }

    internal static bool TryParseGpuMemoryCounterInstance(string instanceName, out GpuMemoryCounterInstance parsedInstance)
    {
        parsedInstance = default;
        if (!TryParseGpuMemoryAdapterKey(instanceName, out var adapterKey))
        {
            return false;
        }

        parsedInstance = new GpuMemoryCounterInstance(instanceName, adapterKey);
        return true;
    }

    /// <summary>
    /// Works the same way as the engine parse but has no engine group; the physical index is part
    /// of the adapter key.
    /// </summary>
    internal static bool TryParseGpuMemoryAdapterKey(string instanceName, out GpuAdapterKey key)
    {
        var match = GpuMemoryInstanceRegex.Match(instanceName);
        if (!match.Success)
        {
            key = default;
            return false;
        }

        if (!TryParseHexUlong(match.Groups["luidLow"].Value, out var luidLow) ||
            !TryParseHexUlong(match.Groups["luidHigh"].Value, out var luidHigh) ||
            !int.TryParse(match.Groups["phys"].Value, out var physicalIndex))
        {
            key = default;
            return false;
        }

        key = new GpuAdapterKey(luidLow, luidHigh, physicalIndex);
        return true;
    }

    /// <summary>
    /// NumberStyles.HexNumber does not accept a "0x" prefix, so the prefix is stripped first.
    /// "0x0000ABCD" and "0000ABCD" parse to the same value.
    /// </summary>
    private static bool TryParseHexUlong(string value, out ulong parsedValue)
    {
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return ulong.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsedValue);
        }

        return ulong.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsedValue);
    }

    /// <summary>
    /// Backs off exponentially while nothing changes and resets to min on a change. With min 250,
    /// max 2000 and current 500 unchanged, the steps are 1000, then 2000, then 2000 again.
    /// </summary>
    private static int NextRefreshIntervalTicks(int current, int min, int max, bool changed)
    {
        if (changed)
        {
            return min;
        }

        // Multiplying as long keeps current * 2 from overflowing int before it is compared with
        // max.
        var multiplied = (long)current * 2;
        return multiplied > max ? max : (int)multiplied;
    }

    /// <summary>
    /// True when any of the four GPU counter sets holds at least one counter.
    /// </summary>
    private bool HasGpuTaskManagerCounters()
    {
        return _gpuEngineCounters.Count > 0 ||
               _gpuDedicatedUsageCounters.Count > 0 ||
               _gpuSharedUsageCounters.Count > 0 ||
               _gpuDedicatedBudgetCounters.Count > 0;
    }

    /// <summary>
    /// Stores the instance name returned by the collector's Configure, not desiredInstance itself.
    /// </summary>
    private void ConfigureDiskCounters(string desiredInstance)
    {
        _selectedDiskInstance = _diskCollector.Configure(desiredInstance);
    }

    /// <summary>
    /// Skips the read during shutdown. On a failed read both directions are zeroed and marked
    /// unavailable. On success each direction is marked available on its own, and a missing value
    /// is published as 0.
    /// </summary>
    private void ReadDiskIO()
    {
        if (_isStopping || _disposed)
        {
            return;
        }

        if (!TryReadDiskIoSample(out var sample))
        {
            lock (_snapshotLock)
            {
                DiskReadMBps = 0f;
                DiskWriteMBps = 0f;
                DiskReadAvailable = false;
                DiskWriteAvailable = false;
            }
            return;
        }

        // All four properties change under one lock so a snapshot reader never sees the rate and
        // its availability from different samples.
        lock (_snapshotLock)
        {
            DiskReadAvailable = sample.ReadMBps.HasValue;
            DiskWriteAvailable = sample.WriteMBps.HasValue;
            DiskReadMBps = sample.ReadMBps ?? 0f;
            DiskWriteMBps = sample.WriteMBps ?? 0f;
        }
    }

    /// <summary>
    /// An override, when set, fully replaces the collector; its null result counts as a failed
    /// read.
    /// </summary>
    private bool TryReadDiskIoSample(out DiskIoSample sample)
    {
        if (_diskIoSampleReadOverride is not null)
        {
            var overrideSample = _diskIoSampleReadOverride();
            if (overrideSample is null)
            {
                sample = default;
                return false;
            }

            sample = overrideSample.Value;
            return true;
        }

        return _diskCollector.TryRead(out sample);
    }

    private void ReadNetwork()
    {
        if (_isStopping || _disposed)
        {
            return;
        }

        // A failed read keeps the last selected adapter name, or "None" when there is none, while
        // the rates are zeroed.
        if (!TryReadNetworkSample(out var sample))
        {
            lock (_snapshotLock)
            {
                NetDownMbps = 0f;
                NetUpMbps = 0f;
                NetDownAvailable = false;
                NetUpAvailable = false;
                NetAdapter = _selectedNetworkAdapter.Length > 0 ? _selectedNetworkAdapter : "None";
            }
            return;
        }

        lock (_snapshotLock)
        {
            NetAdapter = sample.Adapter;
            NetDownAvailable = sample.DownMbps.HasValue;
            NetUpAvailable = sample.UpMbps.HasValue;
            NetDownMbps = sample.DownMbps ?? 0f;
            NetUpMbps = sample.UpMbps ?? 0f;
        }
    }

    private bool TryReadNetworkSample(out NetworkSample sample)
    {
        if (_networkSampleReadOverride is not null)
        {
            var overrideSample = _networkSampleReadOverride();
            if (overrideSample is null)
            {
                sample = default;
                return false;
            }

            sample = overrideSample.Value;
            return true;
        }

        return _networkCollector.TryRead(out sample);
    }

    /// <summary>
    /// Runs under the snapshot lock. Each metric group that the requirements no longer ask for is
    /// reset to zero, unavailable and default sources, so it does not keep its last polled value.
    /// The GPU name is set back to "Detecting..." and the selection cleared.
    /// </summary>
    private void ResetSuppressedTelemetryState(HardwarePollingRequirements requirements)
    {
        lock (_snapshotLock)
        {
            if (!requirements.CpuUsage)
            {
                CpuUsage = 0f;
                CpuUsageAvailable = false;
                ActiveCpuMode = CpuMetricMode.Utility;
            }

            if (!requirements.RamUsage)
            {
                RamUsagePercent = 0f;
                RamUsedGB = 0f;
                RamTotalGB = 0f;
                RamUsageAvailable = false;
            }

            if (!requirements.GpuUsage)
            {
                GpuUsage = 0f;
                GpuMemUsedMB = 0f;
                GpuMemTotalMB = 0f;
                GpuAvailable = false;
                GpuName = "Detecting...";
                SelectedGpu = SelectedGpuIdentity.Empty;
            }

            if (!requirements.CpuTemperature)
            {
                CpuTemperature = 0f;
                CpuTemperatureAvailable = false;
                CpuTemperatureSource = CpuTemperatureSource.Unavailable;
                CpuTemperatureConfidence = TemperatureConfidence.None;
                CpuTemperatureIsCoarse = false;
            }

            if (!requirements.GpuTemperature)
            {
                GpuTemperature = 0f;
                GpuTemperatureAvailable = false;
                GpuTemperatureSource = GpuTemperatureSource.Unavailable;
                GpuTemperatureUnavailableReason = GpuTemperatureUnavailableReason.None;
                GpuTemperatureConfidence = TemperatureConfidence.None;
            }

            if (!requirements.DiskIo)
            {
                DiskReadMBps = 0f;
                DiskWriteMBps = 0f;
                DiskReadAvailable = false;
                DiskWriteAvailable = false;
            }

            if (!requirements.NetworkIo)
            {
                NetDownMbps = 0f;
                NetUpMbps = 0f;
                NetDownAvailable = false;
                NetUpAvailable = false;
                NetAdapter = "None";
            }
        }
    }

    /// <summary>
    /// Each setter below stores a delegate that the matching read path calls instead of the real
    /// source. A plain field assignment with no lock means a set takes effect on that path's next
    /// read.
    /// </summary>
    internal void SetCpuSampleReadOverride(Func<CpuSample?> readOverride)
    {
        _cpuSampleReadOverride = readOverride;
    }

    internal void SetRamMetricsReadOverride(Func<RamMetrics?> readOverride)
    {
        _ramMetricsReadOverride = readOverride;
    }

    internal void SetDiskIoSampleReadOverride(Func<DiskIoSample?> readOverride)
    {
        _diskIoSampleReadOverride = readOverride;
    }

    internal void SetNetworkSampleReadOverride(Func<NetworkSample?> readOverride)
    {
        _networkSampleReadOverride = readOverride;
    }

    internal void SetHardwareReadSnapshotOverride(
        Func<SelectedGpuIdentity, HardwareReadSnapshot> readOverride)
    {
        _hardwareReadSnapshotOverride = readOverride;
    }

    internal void SetHardwareReaderCreateOverrideForTests(Func<HardwareReader> createOverride)
    {
        _hardwareReaderCreateOverride = createOverride;
    }

    internal void SetHardwareReaderSnapshotReadOverrideForTests(
        Func<HardwareReader, SelectedGpuIdentity, bool, HardwareReadSnapshot> readOverride)
    {
        _hardwareReaderSnapshotReadOverride = readOverride;
    }

    internal void SetTemperatureSensorInventoryCaptureOverrideForTests(
        Func<HardwareTemperatureMetricKind, SelectedGpuIdentity, HardwareTemperatureSensorInventorySnapshot> captureOverride)
    {
        _temperatureSensorInventoryCaptureOverride = captureOverride;
    }

    internal void SetGpuTaskManagerTelemetryReadOverride(Func<GpuTaskManagerSelectionResult> readOverride)
    {
        _gpuTaskManagerTelemetryReadOverride = readOverride;
    }

    internal void SetIndependentGpuIdentityReadOverride(Func<SelectedGpuIdentity?> readOverride)
    {
        _independentGpuIdentityReadOverride = readOverride;
    }

    /// <summary>
    /// Only positive timeouts are accepted; zero or negative throws ArgumentOutOfRangeException.
    /// </summary>
    internal void SetHardwareReaderOperationTimeoutForTests(TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        _hardwareReaderOperationTimeout = timeout;
    }

    internal void SetHardwareReaderRecoveryOverride(Action recoveryOverride)
    {
        _hardwareReaderRecoveryOverride = recoveryOverride;
    }

    public void Dispose()
    {
        CancellationTokenSource? ctsToDispose;
        Task[] pollTasksToWait;

        // Claim the token source and poll tasks exactly once under the lifecycle lock.
        lock (_lifecycleLock)
        {
            if (_disposed)
            {
                return;
            }

            // _isStopping is set along with _disposed so that ReadDiskIO, ReadNetwork and other
            // checks of these flags return early from then on.
            _disposed = true;
            _isStopping = true;

            if (_settingsService is not null)
            {
                _settingsService.SettingsChanged -= OnSettingsChanged;
            }

            ctsToDispose = _cts;
            pollTasksToWait = _pollTasks;
            _cts = null;
            // The lifecycle fields are emptied under the lock, so only the first Dispose call gets
            // the token source and tasks to release.
            _pollTasks = [];
        }

        // Signal the poll loops, wait for them to stop, then dispose the token source.
        ctsToDispose?.Cancel();
        // The token source is disposed only after the loops have stopped, so a running loop never
        // touches a disposed token.
        WaitForPollPipelinesToStop(pollTasksToWait);
        ctsToDispose?.Dispose();

        ReleaseImmediateTelemetryRefreshOnShutdown();

        // Dispose the CPU provider under the CPU lock so a concurrent sample cannot use it mid-disposal.
        lock (_cpuLock)
        {
            try
            {
                _cpuProvider?.Dispose();
            }
            catch (Exception)
            {
                // expected during shutdown: provider may already be gone.
            }

            _cpuProvider = null;
        }

        _diskCollector.Dispose();
        _networkCollector.Dispose();

        // The GPU caches are cleared together with their counter sets, so the parsed keys and
        // usage maps no longer point at disposed counters.
        DisposeCounterSet(_gpuEngineCounters);
        _gpuEngineParsedKeys.Clear();
        _gpuEngineUsageSums.Clear();
        _gpuAdapterMaxUsage.Clear();
        _gpuMemoryParsedKeys.Clear();
        _gpuTaskManagerAdapterInfo.Clear();
        _gpuTaskManagerVisibleAdapters.Clear();

        DisposeCounterSet(_gpuDedicatedUsageCounters);
        DisposeCounterSet(_gpuSharedUsageCounters);
        DisposeCounterSet(_gpuDedicatedBudgetCounters);

        var hardwareReaderToDispose = _hardwareReader;
        _hardwareReader = null;
        if (!IsHardwareReaderOperationInFlight())
        {
            // A reader with an operation still in flight is not disposed here.
            DisposeHardwareReaderQuietly(hardwareReaderToDispose);
        }
    }

    /// <summary>
    /// Each counter is disposed in its own try, so one failure does not stop the rest. The set is
    /// emptied afterwards.
    /// </summary>
    private static void DisposeCounterSet(Dictionary<string, IHardwarePerformanceCounter> counterSet)
    {
        foreach (var counter in counterSet.Values)
        {
            try
            {
                counter.Dispose();
            }
            catch (Exception)
            {
                // expected during shutdown: a performance counter may already be
                // disposed or faulted. The remaining counters are still disposed.
            }
        }

        counterSet.Clear();
    }

    private static void DisposeCounter(IHardwarePerformanceCounter? counter)
    {
        // expected during shutdown: a performance counter may already be
        // disposed or faulted.
        try
        {
            counter?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Throttles per key and operation, joined as "key:operation". The timestamp is updated only
    /// when no entry exists or the interval, by default NonFatalLogInterval, has passed. Calls
    /// within the interval leave the stored time unchanged.
    /// </summary>
    private void LogNonFatal(string key, string operation, Exception ex, TimeSpan? interval = null)
    {
        var logInterval = interval ?? NonFatalLogInterval;
        var now = DateTime.UtcNow;
        var cacheKey = key + ":" + operation;
        bool shouldLog;

        lock (_nonFatalLogLock)
        {
            shouldLog = !_lastNonFatalLogUtcByKey.TryGetValue(cacheKey, out var lastLog) ||
                        now - lastLog >= logInterval;
            if (shouldLog)
            {
                _lastNonFatalLogUtcByKey[cacheKey] = now;
            }
        }
    }

    /// <summary>
    /// Enumerates DXGI adapters by index until the factory reports that no more adapters exist. Any
    /// other failing HRESULT throws. Each adapter, and the factory in the outer finally, is
    /// released even when reading its description fails.
    /// </summary>
    private static IReadOnlyList<DxgiAdapterInfo> EnumerateDxgiAdapters()
    {
        Guid iid = typeof(IDXGIFactory1).GUID;
        var hr = CreateDXGIFactory1(ref iid, out var factory);
        if (hr < 0 || factory is null)
        {
            Marshal.ThrowExceptionForHR(hr);
        }

        var enumeratedAdapters = new List<DxgiAdapterInfo>();

        try
        {
            for (uint adapterIndex = 0; ; adapterIndex++)
            {
                hr = factory.EnumAdapters1(adapterIndex, out var adapter);
                if (hr == DxgiErrorNotFound)
                {
                    break;
                }

                if (hr < 0 || adapter is null)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                try
                {
                    hr = adapter.GetDesc1(out var desc);
                    if (hr < 0)
                    {
                        Marshal.ThrowExceptionForHR(hr);
                    }

                    var hardwareType = MapVendorIdToGpuHardwareType(desc.VendorId);
                    // Bit value 2 of the adapter flags marks a software adapter.
                    var isSoftware = (desc.Flags & 2) != 0;
                    var (isIntegrated, isDiscrete) = ClassifyDxgiAdapterFormFactor(
                        hardwareType,
                        isSoftware,
                        unchecked((ulong)desc.DedicatedVideoMemory),
                        desc.Description ?? string.Empty);

                    // The LUID high part is reinterpreted as unsigned, and the physical index is 0
                    // because DXGI lists one entry per adapter.
                    enumeratedAdapters.Add(new DxgiAdapterInfo(
                        new GpuAdapterKey(desc.AdapterLuid.LowPart, unchecked((uint)desc.AdapterLuid.HighPart), 0),
                        desc.VendorId,
                        desc.DeviceId,
                        desc.SubSysId,
                        desc.Revision,
                        desc.Description ?? string.Empty,
                        hardwareType,
                        isIntegrated,
                        isDiscrete,
                        isSoftware,
                        GetGpuVendorName(hardwareType)));
                }
                finally
                {
                    Marshal.ReleaseComObject(adapter);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(factory);
        }

        return enumeratedAdapters;
    }

    /// <summary>
    /// Software adapters are neither integrated nor discrete. Any other adapter is exactly one of
    /// the two, because integrated is simply not discrete. Nvidia is always discrete. Intel and AMD
    /// depend on the description, and any other vendor is discrete when it reports dedicated
    /// memory.
    /// </summary>
    internal static (bool IsIntegrated, bool IsDiscrete) ClassifyDxgiAdapterFormFactor(
        GpuHardwareType hardwareType,
        bool isSoftware,
        ulong dedicatedVideoMemoryBytes,
        string description)
    {
        if (isSoftware)
        {
            return (false, false);
        }

        var isDiscrete = hardwareType switch
        {
            GpuHardwareType.Nvidia => true,
            GpuHardwareType.Intel => IsLikelyDiscreteIntelDxgiAdapter(description),
            GpuHardwareType.Amd => dedicatedVideoMemoryBytes > 0 && !IsLikelyIntegratedAmdDxgiAdapter(description),
            _ => dedicatedVideoMemoryBytes != 0
        };

        return (!isDiscrete, isDiscrete);
    }

    /// <summary>
    /// The match runs on normalized names, so "Intel(R) Arc(TM) A770 Graphics" becomes
    /// "intelrarctma770graphics", which contains "arc" and "a7" and is treated as discrete. Names
    /// without "arc" are treated as integrated.
    /// </summary>
    private static bool IsLikelyDiscreteIntelDxgiAdapter(string? description)
    {
        var normalized = NormalizeGpuName(description);
        return normalized.Contains("arc", StringComparison.Ordinal) &&
               (normalized.Contains("a3", StringComparison.Ordinal) ||
                normalized.Contains("a5", StringComparison.Ordinal) ||
                normalized.Contains("a7", StringComparison.Ordinal) ||
                normalized.Contains("b5", StringComparison.Ordinal) ||
                normalized.Contains("b7", StringComparison.Ordinal) ||
                normalized.Contains("arcpro", StringComparison.Ordinal));
    }

    /// <summary>
    /// Matches names ending in "radeongraphics" or containing one of the listed Radeon model
    /// strings, all compared after normalization.
    /// </summary>
    private static bool IsLikelyIntegratedAmdDxgiAdapter(string? description)
    {
        var normalized = NormalizeGpuName(description);
        return normalized.EndsWith("radeongraphics", StringComparison.Ordinal) ||
               normalized.Contains("radeontmgraphics", StringComparison.Ordinal) ||
               normalized.Contains("radeon780m", StringComparison.Ordinal) ||
               normalized.Contains("radeon760m", StringComparison.Ordinal) ||
               normalized.Contains("radeon680m", StringComparison.Ordinal) ||
               normalized.Contains("radeon660m", StringComparison.Ordinal);
    }

    /// <summary>
    /// Two vendor IDs map to Amd. Any unlisted ID maps to Other, not Unknown, so the vendor string
    /// decides compatibility in legacy matching.
    /// </summary>
    private static GpuHardwareType MapVendorIdToGpuHardwareType(uint vendorId)
    {
        return vendorId switch
        {
            0x8086 => GpuHardwareType.Intel,
            0x10DE => GpuHardwareType.Nvidia,
            0x1002 or 0x1022 => GpuHardwareType.Amd,
            _ => GpuHardwareType.Other
        };
    }
}
