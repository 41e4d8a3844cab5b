/*
 * Samples GPU performance counters into per-adapter usage and dedicated-memory maps, and builds
 * diagnostics records for GPU adapters, GPU selection and CPU and GPU temperatures. Engine
 * counters are summed per engine key, and each adapter then gets its busiest engine's total, while
 * memory counters are summed per adapter. Counters are tied to engines or adapters through the
 * parsed-key maps `_gpuEngineParsedKeys` and `_gpuMemoryParsedKeys`. `_gpuEngineUsageSums` is
 * scratch state that is reused on every sample. Adapter lists are sorted by
 * `CompareGpuAdapterKeys` so diagnostics output has a stable order. Every temperature diagnostics
 * state passes through `AddManualSelection`, and every GPU temperature state first passes through
 * `AddGpuProviderAttempts`.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using ResourceRadar.Hardware;

namespace ResourceRadar;

public sealed partial class HardwareMonitorService : IDisposable
{
    /// <summary>
    /// Fills the three caller-supplied maps from one sampling pass without clearing them, so
    /// existing entries are kept. Usage entries are replaced only by larger values, and memory
    /// entries are added to. Example: two counters on the same engine reading 30 and 25 give 55,
    /// and another engine on that adapter at 70 makes the adapter 70.
    /// </summary>
    private void ReadGpuTaskManagerCounterSamples(
        Dictionary<GpuAdapterKey, float> usageByAdapter,
        Dictionary<GpuAdapterKey, double> dedicatedUsageBytesByAdapter,
        Dictionary<GpuAdapterKey, double> dedicatedBudgetBytesByAdapter)
    {
        // This dictionary is shared across calls, so it must be cleared first or the previous
        // sample's sums would be added to this one.
        _gpuEngineUsageSums.Clear();

        foreach (KeyValuePair<string, IHardwarePerformanceCounter> counter in _gpuEngineCounters)
        {
            float value;
            // A counter that throws is skipped for this sample only, and the remaining counters
            // still contribute.
            try
            {
                value = counter.Value.NextValue();
            }
            catch (Exception)
            {
                continue;
            }

            // NaN, infinite and negative samples are dropped rather than clamped, so they cannot
            // distort an engine's sum.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                continue;
            }

            // Counters whose instance name has no parsed engine key cannot be attributed to an
            // engine and are ignored.
            if (!_gpuEngineParsedKeys.TryGetValue(counter.Key, out GpuEngineKey parsedKey))
            {
                continue;
            }

            // Several counter instances can map to the same engine key, and their values are added
            // together.
            if (_gpuEngineUsageSums.TryGetValue(parsedKey, out float currentSum))
            {
                _gpuEngineUsageSums[parsedKey] = currentSum + value;
            }
            else
            {
                _gpuEngineUsageSums[parsedKey] = value;
            }
        }

        foreach (KeyValuePair<GpuEngineKey, float> entry in _gpuEngineUsageSums)
        {
            // Clamping happens after summing, so instances reading 60 and 55 on one engine are
            // reported as 100, not 115.
            float clamped = Math.Clamp(entry.Value, 0f, 100f);
            GpuAdapterKey adapterKey = entry.Key.AdapterKey;
            // The adapter's value is its busiest engine, not the total of all engines: engines at
            // 40 and 70 give the adapter 70. A larger value already in the map is kept.
            if (!usageByAdapter.TryGetValue(adapterKey, out float current) || clamped > current)
            {
                usageByAdapter[adapterKey] = clamped;
            }
        }

        // Usage and budget use separate counter sets but the same key map and the same summing
        // rule, so each adapter's usage and budget line up.
        ReadGpuMemoryCounterSamples(_gpuDedicatedUsageCounters, dedicatedUsageBytesByAdapter);
        ReadGpuMemoryCounterSamples(_gpuDedicatedBudgetCounters, dedicatedBudgetBytesByAdapter);

        // Keep shared-memory counters sampled. Shared usage MUST NOT enter dedicated VRAM calculations.
        foreach (KeyValuePair<string, IHardwarePerformanceCounter> counter in _gpuSharedUsageCounters)
        {
            // Failures are swallowed and the value is discarded, so shared-memory counters never
            // reach any of the returned maps.
            try
            {
                _ = Math.Max(0f, counter.Value.NextValue());
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Adds each counter's byte reading into the entry for its adapter. Counters without a parsed
    /// adapter key are skipped, and a counter that throws contributes nothing. Example: two
    /// instances on one adapter reading 1 GiB and 512 MiB leave 1.5 GiB for that adapter.
    /// </summary>
    private void ReadGpuMemoryCounterSamples(
        Dictionary<string, IHardwarePerformanceCounter> counters,
        Dictionary<GpuAdapterKey, double> bytesByAdapter)
    {
        foreach (KeyValuePair<string, IHardwarePerformanceCounter> counter in counters)
        {
            if (!_gpuMemoryParsedKeys.TryGetValue(counter.Key, out GpuAdapterKey adapterKey))
            {
                continue;
            }

            try
            {
                // Negative readings are raised to zero before being added, so one bad instance
                // cannot reduce an adapter's total.
                double bytes = Math.Max(0f, counter.Value.NextValue());
                // An adapter can have several counter instances, so readings accumulate instead of
                // overwriting each other.
                if (bytesByAdapter.TryGetValue(adapterKey, out double currentBytes))
                {
                    bytesByAdapter[adapterKey] = currentBytes + bytes;
                }
                else
                {
                    bytesByAdapter[adapterKey] = bytes;
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Builds the union of every adapter that has a memory counter key and every adapter that has a
    /// usage sample, so an adapter seen by only one source still appears. The set collapses
    /// duplicates.
    /// </summary>
    private HashSet<GpuAdapterKey> BuildVisibleAdapterSet(IReadOnlyDictionary<GpuAdapterKey, float> usageByAdapter)
    {
        var set = new HashSet<GpuAdapterKey>();
        foreach (GpuAdapterKey key in _gpuMemoryParsedKeys.Values)
        {
            set.Add(key);
        }

        foreach (GpuAdapterKey key in usageByAdapter.Keys)
        {
            set.Add(key);
        }

        return set;
    }

    private static void AddAdapterKeys(
        List<HardwareTemperatureDiagnosticsGpuAdapterKey> target,
        IReadOnlyCollection<GpuAdapterKey> adapterKeys)
    {
        // The keys are copied before sorting, so the caller's collection is not reordered.
        var sortedKeys = new List<GpuAdapterKey>(adapterKeys);
        sortedKeys.Sort(CompareGpuAdapterKeys);
        foreach (GpuAdapterKey adapterKey in sortedKeys)
        {
            target.Add(CreateAdapterKeyDiagnostics(adapterKey));
        }
    }

    /// <summary>
    /// Applies the same key ordering to the mapping entries and records the key diagnostics,
    /// identity and software flag for each adapter.
    /// </summary>
    private static void AddMappedAdapters(
        List<HardwareTemperatureDiagnosticsWindowsGpuAdapterMapping> target,
        IReadOnlyDictionary<GpuAdapterKey, GpuTaskManagerAdapterInfo> adapterInfoByKey)
    {
        var sortedInfos = new List<KeyValuePair<GpuAdapterKey, GpuTaskManagerAdapterInfo>>(adapterInfoByKey);
        sortedInfos.Sort((left, right) => CompareGpuAdapterKeys(left.Key, right.Key));
        foreach (KeyValuePair<GpuAdapterKey, GpuTaskManagerAdapterInfo> entry in sortedInfos)
        {
            target.Add(new HardwareTemperatureDiagnosticsWindowsGpuAdapterMapping
            {
                TaskManagerAdapterKey = CreateAdapterKeyDiagnostics(entry.Key),
                Identity = HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(entry.Value.Identity),
                IsSoftware = entry.Value.IsSoftware,
            });
        }
    }

    /// <summary>
    /// Sets `Attempted` before enumerating so the attempt is recorded even on failure. On success
    /// the adapters are sorted and added to the diagnostics. On an exception, `Succeeded` is set
    /// false, the exception is recorded, and an empty list is returned so callers can continue
    /// without DXGI data.
    /// </summary>
    private static IReadOnlyList<DxgiAdapterInfo> CaptureDxgiAdapters(HardwareTemperatureDiagnosticsDxgi diagnostics)
    {
        diagnostics.Attempted = true;
        try
        {
            IReadOnlyList<DxgiAdapterInfo> adapters = EnumerateDxgiAdapters();
            diagnostics.Succeeded = true;
            var sortedAdapters = new List<DxgiAdapterInfo>(adapters);
            sortedAdapters.Sort((left, right) => CompareGpuAdapterKeys(left.AdapterKey, right.AdapterKey));
            foreach (DxgiAdapterInfo adapter in sortedAdapters)
            {
                diagnostics.Adapters.Add(CreateDxgiAdapterDiagnostics(adapter));
            }

            return sortedAdapters;
        }
        catch (Exception exception)
        {
            diagnostics.Succeeded = false;
            diagnostics.Exception = HardwareTemperatureDiagnosticsException.FromException(exception);
            return Array.Empty<DxgiAdapterInfo>();
        }
    }

    /// <summary>
    /// Returns the first key in the collection's enumeration order. When there are several keys,
    /// which one comes back depends on that order.
    /// </summary>
    private static GpuAdapterKey GetSingleAdapterKey(IReadOnlyCollection<GpuAdapterKey> adapterKeys)
    {
        foreach (GpuAdapterKey adapterKey in adapterKeys)
        {
            return adapterKey;
        }

        // An empty collection yields `default`, whose LUID parts and physical index are all zero.
        return default;
    }

    /// <summary>
    /// Only the adapter key is filled in, built from the LUID parts and physical index; every other
    /// identity member keeps its initializer default.
    /// </summary>
    private static SelectedGpuIdentity CreateKeyOnlyWindowsGpuIdentity(GpuAdapterKey adapterKey)
    {
        return new SelectedGpuIdentity
        {
            AdapterKey = new WindowsGpuAdapterKey(adapterKey.LuidLow, adapterKey.LuidHigh, adapterKey.PhysicalIndex),
        };
    }

    /// <summary>
    /// Unlike `CaptureDxgiAdapters`, this lets enumeration exceptions propagate and does not sort
    /// the adapters. Software adapters are skipped, and identities without a known persisted
    /// adapter id are dropped.
    /// </summary>
    internal static IReadOnlyList<SelectedGpuIdentity> EnumerateDxgiGpuAdapterIdentities()
    {
        IReadOnlyList<DxgiAdapterInfo> adapters = EnumerateDxgiAdapters();
        var identities = new List<SelectedGpuIdentity>(adapters.Count);
        foreach (DxgiAdapterInfo adapter in adapters)
        {
            if (adapter.IsSoftware)
            {
                continue;
            }

            SelectedGpuIdentity identity = CreateWindowsSelectedGpuIdentity(adapter.AdapterKey, adapter);
            if (identity.PersistedAdapterId.IsKnown)
            {
                identities.Add(identity);
            }
        }

        return identities;
    }

    /// <summary>
    /// Numeric PCI-style ids are rendered through `FormatHex`, and the hardware type is rendered as
    /// its enum name.
    /// </summary>
    private static HardwareTemperatureDiagnosticsDxgiAdapter CreateDxgiAdapterDiagnostics(DxgiAdapterInfo adapter)
    {
        return new HardwareTemperatureDiagnosticsDxgiAdapter
        {
            AdapterKey = CreateAdapterKeyDiagnostics(adapter.AdapterKey),
            VendorId = FormatHex(adapter.VendorId),
            DeviceId = FormatHex(adapter.DeviceId),
            SubSysId = FormatHex(adapter.SubSysId),
            Revision = FormatHex(adapter.Revision),
            Description = adapter.Description,
            HardwareType = adapter.HardwareType.ToString(),
            IsIntegrated = adapter.IsIntegrated,
            IsDiscrete = adapter.IsDiscrete,
            IsSoftware = adapter.IsSoftware,
            Vendor = adapter.Vendor,
        };
    }

    /// <summary>
    /// `Value` has the form LuidLow:LuidHigh:PhysicalIndex, with each LUID part as at least eight
    /// uppercase hex digits and the index in decimal. Example: low 0x1A2B, high 0, index 1 gives
    /// "00001A2B:00000000:1". `ParseDiagnosticsAdapterKey` reads this form back.
    /// </summary>
    private static HardwareTemperatureDiagnosticsGpuAdapterKey CreateAdapterKeyDiagnostics(GpuAdapterKey key)
    {
        return new HardwareTemperatureDiagnosticsGpuAdapterKey
        {
            Value = string.Create(
                CultureInfo.InvariantCulture,
                $"{key.LuidLow:X8}:{key.LuidHigh:X8}:{key.PhysicalIndex}"),
            LuidLowHex = FormatHex(key.LuidLow),
            LuidHighHex = FormatHex(key.LuidHigh),
            PhysicalIndex = key.PhysicalIndex,
        };
    }

    /// <summary>
    /// Orders keys by `LuidHigh`, then `LuidLow`, then `PhysicalIndex`. Example: high 0 with low 5
    /// sorts before high 1 with low 0.
    /// </summary>
    private static int CompareGpuAdapterKeys(GpuAdapterKey left, GpuAdapterKey right)
    {
        int comparison = left.LuidHigh.CompareTo(right.LuidHigh);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.LuidLow.CompareTo(right.LuidLow);
        return comparison != 0 ? comparison : left.PhysicalIndex.CompareTo(right.PhysicalIndex);
    }

    /// <summary>
    /// Picks the effective identity in priority order: the LHM identity first, then the
    /// Windows-selected identity, then the key-only fallback, and otherwise `Empty`. The source
    /// string records which branch won.
    /// </summary>
    private static HardwareTemperatureDiagnosticsSelection CreateSelectionDiagnostics(
        HardwareReaderTemperatureDiagnosticCapture lhmCapture,
        HardwareTemperatureDiagnosticsWindowsGpu windowsGpu)
    {
        SelectedGpuIdentity lhmIdentity = lhmCapture.Snapshot.SelectedGpu;
        // A Windows GPU counts as detected if any of these five signals is present, even when no
        // identity is known.
        bool windowsGpuDetected = windowsGpu.SelectedGpuIdentity.IsKnown
            || windowsGpu.KeyOnlyFallbackIdentity.IsKnown
            || windowsGpu.VisibleAdapterKeys.Count > 0
            || windowsGpu.MappedAdapters.Count > 0
            || windowsGpu.Dxgi.Adapters.Count > 0;
        HardwareTemperatureDiagnosticsGpuIdentity effectiveIdentity;
        string effectiveSource;
        if (lhmIdentity.IsKnown)
        {
            effectiveIdentity = HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(lhmIdentity);
            effectiveSource = "lhm";
        }
        else if (windowsGpu.SelectedGpuIdentity.IsKnown)
        {
            effectiveIdentity = windowsGpu.SelectedGpuIdentity;
            effectiveSource = "windowsGpu";
        }
        else if (windowsGpu.KeyOnlyFallbackIdentity.IsKnown)
        {
            effectiveIdentity = windowsGpu.KeyOnlyFallbackIdentity;
            effectiveSource = "windowsGpuKeyOnly";
        }
        else
        {
            effectiveIdentity = HardwareTemperatureDiagnosticsGpuIdentity.Empty;
            effectiveSource = "none";
        }

        return new HardwareTemperatureDiagnosticsSelection
        {
            LhmSelectedGpuIdentity = HardwareTemperatureDiagnosticsGpuIdentity.FromSelectedGpu(lhmIdentity),
            WindowsSelectedGpuIdentity = windowsGpu.SelectedGpuIdentity,
            EffectiveSelectedGpuIdentity = effectiveIdentity,
            EffectiveSelectionSource = effectiveSource,
            NoLhmGpuFound = lhmCapture.Lhm.NoLhmGpuFound,
            WindowsGpuDetected = windowsGpuDetected,
        };
    }

    /// <summary>
    /// An unknown identity returns `Empty` without parsing anything. Otherwise the string fields
    /// are parsed back into typed values: a malformed adapter key becomes an empty key, and an
    /// unrecognised hardware type becomes `Unknown`, instead of failing.
    /// </summary>
    private static SelectedGpuIdentity CreateSelectedGpuIdentity(HardwareTemperatureDiagnosticsGpuIdentity identity)
    {
        if (!identity.IsKnown)
        {
            return SelectedGpuIdentity.Empty;
        }

        return new SelectedGpuIdentity
        {
            AdapterKey = ParseDiagnosticsAdapterKey(identity.AdapterKey),
            PersistedAdapterId = new WindowsGpuAdapterId(identity.AdapterId),
            LegacyStableId = identity.LegacyStableId,
            HardwareType = ParseDiagnosticsGpuHardwareType(identity.HardwareType),
            IsIntegrated = identity.IsIntegrated,
            IsDiscrete = identity.IsDiscrete,
            DisplayName = identity.DisplayName,
            Vendor = identity.Vendor,
        };
    }

    /// <summary>
    /// Expects exactly three colon-separated parts: two hex LUID parts and a decimal index. Entries
    /// are trimmed, and a wrong part count or any unparsable part gives `Empty`. Example:
    /// "00001A2B:00000000:1" gives (0x1A2B, 0, 1), while "1A2B:0" gives `Empty`. `HexNumber` does
    /// not accept a "0x" prefix.
    /// </summary>
    private static WindowsGpuAdapterKey ParseDiagnosticsAdapterKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return WindowsGpuAdapterKey.Empty;
        }

        string[] parts = value.Split(':', StringSplitOptions.TrimEntries);
        if (parts.Length != 3
            || !ulong.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong luidLow)
            || !ulong.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong luidHigh)
            || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int physicalIndex))
        {
            return WindowsGpuAdapterKey.Empty;
        }

        return new WindowsGpuAdapterKey(luidLow, luidHigh, physicalIndex);
    }

    /// <summary>
    /// The match is case-sensitive, which suits names produced by `ToString`. Any name that does
    /// not match maps to `Unknown`.
    /// </summary>
    private static GpuHardwareType ParseDiagnosticsGpuHardwareType(string value)
    {
        return Enum.TryParse(value, ignoreCase: false, out GpuHardwareType hardwareType)
            ? hardwareType
            : GpuHardwareType.Unknown;
    }

    /// <summary>
    /// Builds the CPU and GPU states independently. The GPU state also receives whether the
    /// selection found an effective GPU, which is used only when no GPU reading can be produced.
    /// </summary>
    private static HardwareTemperatureDiagnosticsTemperatures CreateTemperatureDiagnostics(
        HardwarePollingRequirements requirements,
        HardwareReadSnapshot hardware,
        HardwareTemperatureDiagnosticsSelection selection,
        HardwareSensorPreferences preferences)
    {
        return new HardwareTemperatureDiagnosticsTemperatures
        {
            Cpu = CreateCpuTemperatureDiagnostics(requirements.CpuTemperature, hardware, preferences),
            Gpu = CreateGpuTemperatureDiagnostics(
                requirements.GpuTemperature,
                hardware,
                selection.EffectiveSelectedGpuIdentity.IsKnown,
                preferences),
        };
    }

    /// <summary>
    /// Has four outcomes: not required, no value, an invalid value, or the resolved availability
    /// state. Each outcome is wrapped by `AddManualSelection`, so manual-selection details are
    /// present in every case.
    /// </summary>
    private static HardwareTemperatureDiagnosticsTemperatureState CreateCpuTemperatureDiagnostics(
        bool required,
        HardwareReadSnapshot hardware,
        HardwareSensorPreferences preferences)
    {
        if (!required)
        {
            return AddManualSelection(
                CreateUnavailableTemperatureDiagnostics(required, "NotRequired", CpuTemperatureSource.Unavailable.ToString()),
                preferences.CpuTemperatureSensorSelectionMode,
                preferences.CpuTemperatureManualSensorKey,
                hardware.CpuTemperatureManualSelection,
                isGpuTemperature: false,
                preferences);
        }

        if (!hardware.CpuTemperatureC.HasValue)
        {
            return AddManualSelection(
                CreateUnavailableTemperatureDiagnostics(required, "NoSupportedSource", CpuTemperatureSource.Unavailable.ToString()),
                preferences.CpuTemperatureSensorSelectionMode,
                preferences.CpuTemperatureManualSensorKey,
                hardware.CpuTemperatureManualSelection,
                isGpuTemperature: false,
                preferences);
        }

        float value = hardware.CpuTemperatureC.Value;
        HardwareTemperatureDiagnosticsValidation validation = CreateTemperatureValidation(value);
        // A value that fails validation is reported as unavailable, but its raw text and
        // validation result are kept for inspection.
        if (!validation.IsValid)
        {
            return AddManualSelection(
                new HardwareTemperatureDiagnosticsTemperatureState
                {
                    Required = true,
                    Available = false,
                    ValueC = CreateFiniteValue(value),
                    RawValueC = FormatRawValue(value),
                    Source = CpuTemperatureSource.Unavailable.ToString(),
                    Confidence = TemperatureConfidence.None.ToString(),
                    UnavailableReason = "InvalidSensorValue",
                    Validation = validation,
                },
                preferences.CpuTemperatureSensorSelectionMode,
                preferences.CpuTemperatureManualSensorKey,
                hardware.CpuTemperatureManualSelection,
                isGpuTemperature: false,
                preferences);
        }

        // Availability and source come from the resolver, not from the value check, so a valid
        // value can still be reported unavailable with `NoSupportedSource`.
        CpuTemperatureAvailabilityState state = ResolveCpuTemperatureAvailabilityState(hardware);
        return AddManualSelection(
            new HardwareTemperatureDiagnosticsTemperatureState
            {
                Required = true,
                Available = state.IsAvailable,
                ValueC = state.TemperatureC,
                RawValueC = FormatRawValue(state.TemperatureC),
                Source = state.Source.ToString(),
                Confidence = state.Confidence.ToString(),
                UnavailableReason = state.IsAvailable ? "None" : "NoSupportedSource",
                Validation = validation,
            },
            preferences.CpuTemperatureSensorSelectionMode,
            preferences.CpuTemperatureManualSensorKey,
            hardware.CpuTemperatureManualSelection,
            isGpuTemperature: false,
            preferences);
    }

    /// <summary>
    /// Checks the GPU cases in order: not required, a legacy value that is present but invalid, a
    /// reading built by `TryCreateGpuTemperatureReading`, and finally unavailable with a resolved
    /// reason. Every branch appends provider attempts and then manual selection.
    /// </summary>
    private static HardwareTemperatureDiagnosticsTemperatureState CreateGpuTemperatureDiagnostics(
        bool required,
        HardwareReadSnapshot hardware,
        bool effectiveSelectedGpuKnown,
        HardwareSensorPreferences preferences)
    {
        if (!required)
        {
            return AddManualSelection(
                AddGpuProviderAttempts(
                    CreateUnavailableTemperatureDiagnostics(
                        required,
                        "NotRequired",
                        GpuTemperatureSource.Unavailable.ToString()),
                    hardware),
                preferences.GpuTemperatureSensorSelectionMode,
                preferences.GpuTemperatureManualSensorKey,
                hardware.GpuTemperatureManualSelection,
                isGpuTemperature: true,
                preferences);
        }

        // The legacy value only short-circuits when it fails validation. A valid legacy value
        // falls through to the reading attempt below.
        if (hardware.GpuTemperatureC.HasValue)
        {
            float legacyValue = hardware.GpuTemperatureC.Value;
            HardwareTemperatureDiagnosticsValidation invalidLegacyValidation = CreateTemperatureValidation(legacyValue);
            if (!invalidLegacyValidation.IsValid)
            {
                return AddManualSelection(
                    AddGpuProviderAttempts(
                        new HardwareTemperatureDiagnosticsTemperatureState
                        {
                            Required = true,
                            Available = false,
                            ValueC = CreateFiniteValue(legacyValue),
                            RawValueC = FormatRawValue(legacyValue),
                            Source = hardware.GpuTemperatureSource.ToString(),
                            Confidence = TemperatureConfidence.None.ToString(),
                            UnavailableReason = "InvalidSensorValue",
                            Validation = invalidLegacyValidation,
                        },
                        hardware),
                    preferences.GpuTemperatureSensorSelectionMode,
                    preferences.GpuTemperatureManualSensorKey,
                    hardware.GpuTemperatureManualSelection,
                    isGpuTemperature: true,
                    preferences);
            }
        }

        if (TryCreateGpuTemperatureReading(hardware, out GpuTemperatureReading gpuTemperature))
        {
            return AddManualSelection(
                AddGpuProviderAttempts(
                    new HardwareTemperatureDiagnosticsTemperatureState
                    {
                        Required = true,
                        Available = true,
                        ValueC = gpuTemperature.TemperatureC,
                        RawValueC = FormatRawValue(gpuTemperature.TemperatureC),
                        Source = gpuTemperature.Source.ToString(),
                        Confidence = gpuTemperature.Confidence.ToString(),
                        UnavailableReason = "None",
                        Validation = CreateTemperatureValidation(gpuTemperature.TemperatureC),
                    },
                    hardware),
                preferences.GpuTemperatureSensorSelectionMode,
                preferences.GpuTemperatureManualSensorKey,
                hardware.GpuTemperatureManualSelection,
                isGpuTemperature: true,
                preferences);
        }

        // The snapshot's unavailable reason is first adjusted by whether an effective GPU is
        // selected, then resolved into source, confidence and reason.
        GpuTemperatureAvailabilityState state = ResolveGpuTemperatureAvailabilityState(
            ResolveEffectiveGpuTemperatureUnavailableReason(
                hardware.GpuTemperatureUnavailableReason,
                effectiveSelectedGpuKnown));
        return AddManualSelection(
            AddGpuProviderAttempts(
                new HardwareTemperatureDiagnosticsTemperatureState
                {
                    Required = true,
                    Available = false,
                    ValueC = null,
                    RawValueC = hardware.GpuTemperatureC.HasValue
                        ? FormatRawValue(hardware.GpuTemperatureC.Value)
                        : string.Empty,
                    Source = state.Source.ToString(),
                    Confidence = state.Confidence.ToString(),
                    UnavailableReason = state.UnavailableReason.ToString(),
                    Validation = new HardwareTemperatureDiagnosticsValidation
                    {
                        IsValid = false,
                        Outcome = "missing",
                        Reason = hardware.GpuTemperatureC.HasValue ? "unsupported-source" : "missing-value",
                    },
                },
                hardware),
            preferences.GpuTemperatureSensorSelectionMode,
            preferences.GpuTemperatureManualSensorKey,
            hardware.GpuTemperatureManualSelection,
            isGpuTemperature: true,
            preferences);
    }

    /// <summary>
    /// Mutates and returns the same state instance, which lets the calls nest around the object
    /// initializers.
    /// </summary>
    private static HardwareTemperatureDiagnosticsTemperatureState AddManualSelection(
        HardwareTemperatureDiagnosticsTemperatureState state,
        HardwareTemperatureSensorSelectionMode mode,
        string manualSensorKey,
        HardwareTemperatureSensorSelection selection,
        bool isGpuTemperature,
        HardwareSensorPreferences preferences)
    {
        state.ManualSelection = CreateManualSelectionDiagnostics(
            mode,
            manualSensorKey,
            selection,
            isGpuTemperature,
            preferences);
        return state;
    }

    /// <summary>
    /// Produces one of three shapes: Auto, Manual with no selection, or Manual with a selection.
    /// The GPU mismatch state is evaluated only for GPU temperature and is "NotApplicable" for CPU.
    /// </summary>
    private static HardwareTemperatureDiagnosticsManualSelection CreateManualSelectionDiagnostics(
        HardwareTemperatureSensorSelectionMode mode,
        string manualSensorKey,
        HardwareTemperatureSensorSelection selection,
        bool isGpuTemperature,
        HardwareSensorPreferences preferences)
    {
        // Any mode other than `Manual` is reported as "Auto", with every selection field set to
        // "NotApplicable".
        if (mode != HardwareTemperatureSensorSelectionMode.Manual)
        {
            return new HardwareTemperatureDiagnosticsManualSelection
            {
                Mode = HardwareTemperatureSensorSelectionMode.Auto.ToString(),
                SelectedKeyState = "NotApplicable",
                SelectedSensorState = "NotApplicable",
                SelectedSensorValueState = "NotApplicable",
                SelectedSensorCacheState = "NotApplicable",
                ProviderKind = HardwareTemperatureProviderKind.Unknown.ToString(),
                PhysicalDomain = HardwareTemperaturePhysicalDomain.Unknown.ToString(),
                Confidence = TemperatureConfidence.None.ToString(),
                FailureReason = HardwareTemperatureManualFailureReason.None.ToString(),
                GpuMismatchState = "NotApplicable",
            };
        }

        if (selection is null)
        {
            // Without a selection result, only the key's presence can be judged, so the sensor,
            // value, cache and failure fields are "Unknown".
            return new HardwareTemperatureDiagnosticsManualSelection
            {
                Mode = HardwareTemperatureSensorSelectionMode.Manual.ToString(),
                SelectedKeyState = string.IsNullOrWhiteSpace(manualSensorKey) ? "Missing" : "Configured",
                SelectedSensorState = "Unknown",
                SelectedSensorValueState = HardwareTemperatureSensorValueState.Unknown.ToString(),
                SelectedSensorCacheState = HardwareTemperatureSensorCacheState.Unknown.ToString(),
                ProviderKind = HardwareTemperatureProviderKind.Unknown.ToString(),
                PhysicalDomain = HardwareTemperaturePhysicalDomain.Unknown.ToString(),
                Confidence = TemperatureConfidence.None.ToString(),
                FailureReason = "Unknown",
                GpuMismatchState = isGpuTemperature ? "Unknown" : "NotApplicable",
            };
        }

        return new HardwareTemperatureDiagnosticsManualSelection
        {
            Mode = HardwareTemperatureSensorSelectionMode.Manual.ToString(),
            SelectedKeyState = ResolveManualSelectedKeyState(manualSensorKey, selection),
            SelectedSensorState = selection.State.ToString(),
            SelectedSensorValueState = selection.ValueState.ToString(),
            SelectedSensorCacheState = selection.CacheState.ToString(),
            ProviderKind = selection.ProviderKind.ToString(),
            PhysicalDomain = selection.PhysicalDomain.ToString(),
            Confidence = selection.Confidence.ToString(),
            FailureReason = selection.ManualFailureReason.ToString(),
            GpuMismatchState = isGpuTemperature ? ResolveManualGpuMismatchState(selection, preferences) : "NotApplicable",
        };
    }

    /// <summary>
    /// A blank key is "Missing" whatever the failure reason. Otherwise the key is "Invalid" or
    /// "Duplicate" for those two failure reasons, and "Configured" for every other reason,
    /// including sensor failures.
    /// </summary>
    private static string ResolveManualSelectedKeyState(string manualSensorKey, HardwareTemperatureSensorSelection selection)
    {
        if (string.IsNullOrWhiteSpace(manualSensorKey))
        {
            return "Missing";
        }

        return selection.ManualFailureReason switch
        {
            HardwareTemperatureManualFailureReason.InvalidSelectionKey => "Invalid",
            HardwareTemperatureManualFailureReason.DuplicateStableKey => "Duplicate",
            _ => "Configured",
        };
    }

    /// <summary>
    /// Maps each manual failure reason to a mismatch label. A missing GPU selection is split by
    /// whether the preferences pin a GPU.
    /// </summary>
    private static string ResolveManualGpuMismatchState(
        HardwareTemperatureSensorSelection selection,
        HardwareSensorPreferences preferences)
    {
        return selection.ManualFailureReason switch
        {
            HardwareTemperatureManualFailureReason.GpuSelectionMissing
                => HasPinnedGpuPreference(preferences) ? "SelectedGpuMissing" : "NoSharedGpu",
            HardwareTemperatureManualFailureReason.GpuSelectionMismatch => "SelectedAdapterMismatch",
            HardwareTemperatureManualFailureReason.DuplicateStableKey => "SameModelMismatch",
            HardwareTemperatureManualFailureReason.SensorMissing => "SelectedSensorMissing",
            _ => "None",
        };
    }

    /// <summary>
    /// Normalizes the preferences before checking them. Pinning counts only when the policy is
    /// `Pinned` and either the adapter id or the legacy stable id is non-blank.
    /// </summary>
    private static bool HasPinnedGpuPreference(HardwareSensorPreferences preferences)
    {
        HardwareSensorPreferences normalized = preferences.Normalize();
        return normalized.PreferredGpuPolicy == PreferredGpuPolicy.Pinned
            && (!string.IsNullOrWhiteSpace(normalized.PreferredGpuAdapterId)
                || !string.IsNullOrWhiteSpace(normalized.LegacyPreferredGpuStableId));
    }

    /// <summary>
    /// Appends the snapshot's provider attempts to the state's existing list in place, so calling
    /// this twice on one state would duplicate them.
    /// </summary>
    private static HardwareTemperatureDiagnosticsTemperatureState AddGpuProviderAttempts(
        HardwareTemperatureDiagnosticsTemperatureState state,
        HardwareReadSnapshot hardware)
    {
        state.ProviderAttempts.AddRange(hardware.GpuTemperatureProviderAttempts.Attempts);
        return state;
    }
}
