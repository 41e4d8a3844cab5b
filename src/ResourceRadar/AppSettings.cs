/*
 * Holds the app's user settings as a mutable set of properties and produces a consistent copy of
 * them through Clone. Clone passes each field that can hold stray input through a private
 * normalizer. Metric keys are matched case-insensitively to the nine canonical constants, and the
 * box order becomes a full permutation of those keys. Enumeration values outside their defined
 * range fall back, the temperature scale is clamped, and per-source scale maps drop blank,
 * marker-prefixed or non-positive entries. GetDisplayMode and SetDisplayMode share
 * NormalizeMetricKey with Clone, so the display-mode map always holds the same canonical keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using ResourceRadar.Hardware;
using ResourceRadar.Toolbar;

namespace ResourceRadar;

public sealed class AppSettings
{
    /// <summary>
    /// Canonical metric keys. NormalizeMetricKey maps any casing of these to the exact spelling
    /// here and maps every other string to empty.
    /// </summary>
    public const string MetricCpu = "Cpu";
    public const string MetricCpuTemp = "CpuTemp";
    public const string MetricRam = "Ram";
    public const string MetricGpu = "Gpu";
    public const string MetricGpuTemp = "GpuTemp";
    public const string MetricDisk = "Disk";
    public const string MetricNetwork = "Network";
    public const string MetricClaude = "Claude";
    public const string MetricCodex = "Codex";

    /// <summary>
    /// Marker values that the normalizers below treat as an empty selection, or drop from persisted
    /// maps. They are compared case-insensitively after trimming.
    /// </summary>
    private const string LegacyAutoSelection = "Auto";
    private const string LegacyTotalDiskSelection = "_Total";
    private const string LegacyAutoScalePrefix = "auto:";
    private const string LegacyManualScalePrefix = "manual:";
    private const string LegacyManualFallbackScalePrefix = "manual-fallback:";

    /// <summary>
    /// Order used for boxes missing from a saved order. NormalizeMetricBoxOrder appends them in
    /// this sequence, so this array must list every Metric* constant, or a metric absent from the
    /// saved order is never added.
    /// </summary>
    public static readonly string[] DefaultMetricBoxOrder =
    {
        MetricCpu,
        MetricCpuTemp,
        MetricGpu,
        MetricGpuTemp,
        MetricRam,
        MetricNetwork,
        MetricDisk,
        MetricClaude,
        MetricCodex,
    };

    public bool AlwaysOnTop { get; set; } = true;

    public bool StartWithWindows { get; set; }

    public bool StartElevatedForHardwareSensors { get; set; }

    public bool DisplayTemperatureInFahrenheit { get; set; }

    public string SelectedNetworkAdapter { get; set; } = string.Empty;

    public string SelectedDiskInstance { get; set; } = string.Empty;

    public PreferredGpuPolicy PreferredGpuPolicy { get; set; }

    public string PreferredGpuAdapterId { get; set; } = string.Empty;

    /// <summary>
    /// Alias of PreferredGpuAdapterId that the JSON serializer skips, so the id is written only
    /// once. The setter stores null as empty.
    /// </summary>
    [JsonIgnore]
    public string PreferredGpuStableId
    {
        get => PreferredGpuAdapterId;
        set => PreferredGpuAdapterId = value ?? string.Empty;
    }

    /// <summary>
    /// Excluded from JSON by JsonIgnore, so only code sets it. NormalizePreferredGpuSelection keeps
    /// it only for a Pinned policy that has no adapter id.
    /// </summary>
    [JsonIgnore]
    public string LegacyPreferredGpuStableId { get; set; } = string.Empty;

    public HardwareTemperatureSensorSelectionMode CpuTemperatureSensorSelectionMode { get; set; }

    public string CpuTemperatureManualSensorKey { get; set; } = string.Empty;

    public HardwareTemperatureSensorSelectionMode GpuTemperatureSensorSelectionMode { get; set; }

    public string GpuTemperatureManualSensorKey { get; set; } = string.Empty;

    public bool ShowCpuBox { get; set; } = true;

    public bool ShowCpuTempBox { get; set; }

    public bool ShowRamBox { get; set; } = true;

    public bool ShowGpuBox { get; set; }

    public bool ShowGpuTempBox { get; set; }

    public bool ShowDiskBox { get; set; } = true;

    public bool ShowNetworkBox { get; set; } = true;

    public bool ShowClaudeBox { get; set; } = true;
    public bool ClaudeServiceEnabled { get; set; } = true;
    public bool ClaudeBrowserlessRecoveryEnabled { get; set; } = true;
    public bool ClaudeAutoConnectSuppressed { get; set; } = false;
    public bool ClaudeShowRemaining { get; set; } = false;
    public bool ShowCodexBox { get; set; } = true;
    public bool CodexServiceEnabled { get; set; } = true;
    public bool CodexAutoConnectSuppressed { get; set; } = false;
    public bool CodexShowRemaining { get; set; } = true;
    /// <summary>
    /// Starts as a copy of DefaultMetricBoxOrder, so editing this list never changes the shared
    /// static array.
    /// </summary>
    public List<string> MetricBoxOrder { get; set; } = new(DefaultMetricBoxOrder);
    /// <summary>
    /// Upper end of the temperature scale in Celsius. Clone clamps it to the range 80 to 150, so
    /// the default of 110 passes unchanged.
    /// </summary>
    public int MaxTemperatureScaleC { get; set; } = 110;

    public double? ToolbarLeft { get; set; }

    public double? ToolbarTop { get; set; }

    public MetricColorPaletteSettings MetricColors { get; set; } = new();
    public PerMetricAppearanceSettings MetricAppearance { get; set; } = new();
    /// <summary>
    /// Holds only modes other than Default, keyed by canonical metric key. The Disk entry makes
    /// Disk start in LineArea, while every other metric reads as Default through GetDisplayMode.
    /// </summary>
    public Dictionary<string, MetricDisplayMode> MetricDisplayModes { get; set; } = new()
    {
        [MetricDisk] = MetricDisplayMode.LineArea,
    };
    /// <summary>
    /// Per-source scale values and last-used Unix times, keyed case-insensitively by the trimmed
    /// source key. Clone drops blank keys, Legacy marker keys and non-positive values, and it also
    /// drops NaN and infinity for the scales.
    /// </summary>
    public Dictionary<string, float> PersistedDiskLineAreaScaleMBpsBySource { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, float> PersistedNetworkLineAreaScaleMbpsBySource { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, long> PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, long> PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns Default for MetricClaude and MetricCodex whatever the map holds, and for any key
    /// that NormalizeMetricKey rejects. For example, " disk" with a leading space normalizes to
    /// empty and yields Default, while "DISK" reads the Disk entry.
    /// </summary>
    public MetricDisplayMode GetDisplayMode(string metricKey)
    {
        string normalized = NormalizeMetricKey(metricKey);
        if (string.Equals(normalized, MetricClaude, StringComparison.Ordinal)
            || string.Equals(normalized, MetricCodex, StringComparison.Ordinal))
        {
            return MetricDisplayMode.Default;
        }
        return normalized.Length > 0 && MetricDisplayModes.TryGetValue(normalized, out MetricDisplayMode mode)
            ? mode
            : MetricDisplayMode.Default;
    }

    /// <summary>
    /// Keeps the map minimal. Unknown keys are ignored, MetricClaude and MetricCodex are removed
    /// rather than stored, and setting Default deletes the entry, which gives GetDisplayMode the
    /// same result as storing it would.
    /// </summary>
    public void SetDisplayMode(string metricKey, MetricDisplayMode mode)
    {
        string normalized = NormalizeMetricKey(metricKey);
        if (normalized.Length == 0)
        {
            return;
        }

        if (string.Equals(normalized, MetricClaude, StringComparison.Ordinal)
            || string.Equals(normalized, MetricCodex, StringComparison.Ordinal))
        {
            MetricDisplayModes.Remove(normalized);
            return;
        }

        // Removing the entry instead of storing Default means that SetDisplayMode("Disk", Default)
        // also clears the initial LineArea entry.
        if (mode == default)
        {
            MetricDisplayModes.Remove(normalized);
            return;
        }

        MetricDisplayModes[normalized] = mode;
    }

    /// <summary>
    /// Builds a full ordering. Known keys from the caller come first in their given order, unknown
    /// or repeated keys are skipped, and missing keys follow in DefaultMetricBoxOrder order. For
    /// example, ["ram", "Bogus", "RAM", "Cpu"] gives Ram, Cpu, then CpuTemp, Gpu, GpuTemp, Network,
    /// Disk, Claude, Codex. A null input returns the default order.
    /// </summary>
    public static List<string> NormalizeMetricBoxOrder(IEnumerable<string>? desiredOrder)
    {
        var normalized = new List<string>(DefaultMetricBoxOrder.Length);
        // Both loops share this set, so keys already taken from the caller are not appended again
        // from the defaults.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (desiredOrder is not null)
        {
            foreach (string raw in desiredOrder)
            {
                string key = NormalizeMetricKey(raw);
                // An empty key means NormalizeMetricKey rejected the value. Add returning false
                // means the canonical key already appeared, so "RAM" after "ram" is dropped.
                if (key.Length == 0 || !seen.Add(key))
                {
                    continue;
                }

                normalized.Add(key);
            }
        }

        foreach (string key in DefaultMetricBoxOrder)
        {
            if (!seen.Add(key))
            {
                continue;
            }

            normalized.Add(key);
        }

        return normalized;
    }

    /// <summary>
    /// Matches the input case-insensitively against the nine constants and returns the constant's
    /// own spelling. No trimming is done, so " Cpu" or "Cpu " returns empty, as does null or
    /// whitespace.
    /// </summary>
    public static string NormalizeMetricKey(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        if (string.Equals(raw, MetricCpu, StringComparison.OrdinalIgnoreCase))
        {
            return MetricCpu;
        }

        if (string.Equals(raw, MetricCpuTemp, StringComparison.OrdinalIgnoreCase))
        {
            return MetricCpuTemp;
        }

        if (string.Equals(raw, MetricRam, StringComparison.OrdinalIgnoreCase))
        {
            return MetricRam;
        }

        if (string.Equals(raw, MetricGpu, StringComparison.OrdinalIgnoreCase))
        {
            return MetricGpu;
        }

        if (string.Equals(raw, MetricGpuTemp, StringComparison.OrdinalIgnoreCase))
        {
            return MetricGpuTemp;
        }

        if (string.Equals(raw, MetricDisk, StringComparison.OrdinalIgnoreCase))
        {
            return MetricDisk;
        }

        if (string.Equals(raw, MetricNetwork, StringComparison.OrdinalIgnoreCase))
        {
            return MetricNetwork;
        }

        if (string.Equals(raw, MetricClaude, StringComparison.OrdinalIgnoreCase))
        {
            return MetricClaude;
        }

        if (string.Equals(raw, MetricCodex, StringComparison.OrdinalIgnoreCase))
        {
            return MetricCodex;
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns a new instance with each normalizable field passed through its normalizer, so the
    /// list and dictionaries are freshly built and the GPU and temperature selections are
    /// consistent. A null MetricColors or MetricAppearance is replaced with a new default instance
    /// before CloneNormalized is called. Booleans and the toolbar position, including null, are
    /// copied unchanged.
    /// </summary>
    public AppSettings Clone()
    {
        MetricColorPaletteSettings metricColors = (MetricColors ?? new MetricColorPaletteSettings()).CloneNormalized();
        PerMetricAppearanceSettings metricAppearance = (MetricAppearance ?? new PerMetricAppearanceSettings()).CloneNormalized();
        var preferredGpu = NormalizePreferredGpuSelection(PreferredGpuPolicy, PreferredGpuAdapterId, LegacyPreferredGpuStableId);
        var cpuSelection = NormalizeTemperatureSensorSelection(CpuTemperatureSensorSelectionMode, CpuTemperatureManualSensorKey);
        var gpuSelection = NormalizeTemperatureSensorSelection(GpuTemperatureSensorSelectionMode, GpuTemperatureManualSensorKey);

        return new AppSettings
        {
            AlwaysOnTop = AlwaysOnTop,
            StartWithWindows = StartWithWindows,
            StartElevatedForHardwareSensors = StartElevatedForHardwareSensors,
            DisplayTemperatureInFahrenheit = DisplayTemperatureInFahrenheit,
            SelectedNetworkAdapter = NormalizeNetworkAdapterSelection(SelectedNetworkAdapter),
            SelectedDiskInstance = NormalizeDiskInstanceSelection(SelectedDiskInstance),
            PreferredGpuPolicy = preferredGpu.Policy,
            PreferredGpuAdapterId = preferredGpu.AdapterId,
            LegacyPreferredGpuStableId = preferredGpu.LegacyStableId,
            CpuTemperatureSensorSelectionMode = cpuSelection.Mode,
            CpuTemperatureManualSensorKey = cpuSelection.ManualSensorKey,
            GpuTemperatureSensorSelectionMode = gpuSelection.Mode,
            GpuTemperatureManualSensorKey = gpuSelection.ManualSensorKey,
            ShowCpuBox = ShowCpuBox,
            ShowCpuTempBox = ShowCpuTempBox,
            ShowRamBox = ShowRamBox,
            ShowGpuBox = ShowGpuBox,
            ShowGpuTempBox = ShowGpuTempBox,
            ShowDiskBox = ShowDiskBox,
            ShowNetworkBox = ShowNetworkBox,
            ShowClaudeBox = ShowClaudeBox,
            ClaudeServiceEnabled = ClaudeServiceEnabled,
            ClaudeBrowserlessRecoveryEnabled = ClaudeBrowserlessRecoveryEnabled,
            ClaudeAutoConnectSuppressed = ClaudeAutoConnectSuppressed,
            ClaudeShowRemaining = ClaudeShowRemaining,
            ShowCodexBox = ShowCodexBox,
            CodexServiceEnabled = CodexServiceEnabled,
            CodexAutoConnectSuppressed = CodexAutoConnectSuppressed,
            CodexShowRemaining = CodexShowRemaining,
            MetricBoxOrder = NormalizeMetricBoxOrder(MetricBoxOrder),
            MaxTemperatureScaleC = NormalizeMaxTemperatureScaleC(MaxTemperatureScaleC),
            ToolbarLeft = ToolbarLeft,
            ToolbarTop = ToolbarTop,
            MetricColors = metricColors,
            MetricAppearance = metricAppearance,
            MetricDisplayModes = NormalizeDisplayModeMap(MetricDisplayModes),
            PersistedDiskLineAreaScaleMBpsBySource = NormalizePersistedScaleMap(PersistedDiskLineAreaScaleMBpsBySource),
            PersistedNetworkLineAreaScaleMbpsBySource = NormalizePersistedScaleMap(PersistedNetworkLineAreaScaleMbpsBySource),
            PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource = NormalizePersistedTimestampMap(PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource),
            PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource = NormalizePersistedTimestampMap(PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource)
        };
    }

    /// <summary>
    /// Resolves the GPU choice. An undefined policy becomes the enum default, and any policy other
    /// than Pinned clears both ids. Pinned with an adapter id keeps it and drops the legacy id.
    /// Pinned with only a legacy id stays Pinned and holds that id. Pinned with neither id falls
    /// back to AutoDedicated. For example, Pinned with "  " and "abc" yields Pinned, "", "abc".
    /// </summary>
    private static PreferredGpuSelection NormalizePreferredGpuSelection(
        PreferredGpuPolicy policy,
        string? adapterId,
        string? legacyStableId)
    {
        PreferredGpuPolicy normalizedPolicy = Enum.IsDefined(typeof(PreferredGpuPolicy), policy)
            ? policy
            : default;
        string normalizedAdapterId = NormalizeGpuAdapterId(adapterId);
        string normalizedLegacyStableId = NormalizeGpuAdapterId(legacyStableId);

        if (normalizedPolicy != PreferredGpuPolicy.Pinned)
        {
            return new PreferredGpuSelection(normalizedPolicy, string.Empty, string.Empty);
        }

        if (normalizedAdapterId.Length == 0 && normalizedLegacyStableId.Length > 0)
        {
            return new PreferredGpuSelection(PreferredGpuPolicy.Pinned, string.Empty, normalizedLegacyStableId);
        }

        return normalizedAdapterId.Length == 0
            ? new PreferredGpuSelection(PreferredGpuPolicy.AutoDedicated, string.Empty, string.Empty)
            : new PreferredGpuSelection(PreferredGpuPolicy.Pinned, normalizedAdapterId, string.Empty);
    }

    /// <summary>
    /// A manual choice survives only with a nonblank key, and a kept key is trimmed. An undefined
    /// mode, Auto, or Manual with a blank key all become Auto with an empty key.
    /// </summary>
    private static TemperatureSensorSelection NormalizeTemperatureSensorSelection(
        HardwareTemperatureSensorSelectionMode mode,
        string? manualSensorKey)
    {
        HardwareTemperatureSensorSelectionMode normalizedMode = Enum.IsDefined(typeof(HardwareTemperatureSensorSelectionMode), mode)
            ? mode
            : HardwareTemperatureSensorSelectionMode.Auto;
        string normalizedManualSensorKey = NormalizeTemperatureManualSensorKey(manualSensorKey);

        return normalizedMode != HardwareTemperatureSensorSelectionMode.Manual || normalizedManualSensorKey.Length == 0
            ? new TemperatureSensorSelection(HardwareTemperatureSensorSelectionMode.Auto, string.Empty)
            : new TemperatureSensorSelection(HardwareTemperatureSensorSelectionMode.Manual, normalizedManualSensorKey);
    }

    private static string NormalizeTemperatureManualSensorKey(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim();
    }

    private static string NormalizeGpuAdapterId(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim();
    }

    /// <summary>
    /// Copies into a case-insensitive map under canonical keys. It skips unknown keys, MetricClaude
    /// and MetricCodex, undefined enum values and Default, so the result holds the same entries
    /// that SetDisplayMode would keep. Two keys that differ only in case collapse to one, and the
    /// later one in enumeration order wins.
    /// </summary>
    private static Dictionary<string, MetricDisplayMode> NormalizeDisplayModeMap(
        IDictionary<string, MetricDisplayMode>? values)
    {
        var normalized = new Dictionary<string, MetricDisplayMode>(StringComparer.OrdinalIgnoreCase);
        if (values is null)
        {
            return normalized;
        }

        foreach (KeyValuePair<string, MetricDisplayMode> pair in values)
        {
            string key = NormalizeMetricKey(pair.Key);
            if (key.Length == 0
                || string.Equals(key, MetricClaude, StringComparison.Ordinal)
                || string.Equals(key, MetricCodex, StringComparison.Ordinal)
                || !Enum.IsDefined(typeof(MetricDisplayMode), pair.Value)
                || pair.Value == default)
            {
                continue;
            }

            normalized[key] = pair.Value;
        }

        return normalized;
    }
    /// <summary>
    /// Clamps to the range 80 to 150: 60 becomes 80, 200 becomes 150, and 110 is kept.
    /// </summary>
    private static int NormalizeMaxTemperatureScaleC(int value)
    {
        return value < 80 ? 80 : value > 150 ? 150 : value;
    }


    /// <summary>
    /// Keeps entries whose key survives NormalizePersistedLineAreaSourceKey and whose value is a
    /// finite number above zero. Trimmed keys that differ only in case collapse into one entry, and
    /// the last one enumerated wins.
    /// </summary>
    private static Dictionary<string, float> NormalizePersistedScaleMap(IDictionary<string, float>? values)
    {
        var normalized = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        if (values is null)
        {
            return normalized;
        }

        foreach (KeyValuePair<string, float> pair in values)
        {
            string key = NormalizePersistedLineAreaSourceKey(pair.Key);
            if (key.Length == 0 || !IsFinitePositive(pair.Value))
            {
                continue;
            }

            normalized[key] = pair.Value;
        }

        return normalized;
    }

    /// <summary>
    /// Returns the trimmed key, or empty when the key is blank, equals the total-disk marker, or
    /// starts with one of the three scale prefixes. The manual-fallback prefix needs its own check
    /// because a hyphen follows "manual" in it, not the colon that the manual prefix requires.
    /// </summary>
    internal static string NormalizePersistedLineAreaSourceKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string key = value.Trim();
        if (string.Equals(key, LegacyTotalDiskSelection, StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith(LegacyAutoScalePrefix, StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith(LegacyManualScalePrefix, StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith(LegacyManualFallbackScalePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return key;
    }

    /// <summary>
    /// Zero, negative values, NaN and both infinities fail this check.
    /// </summary>
    private static bool IsFinitePositive(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
    }

    /// <summary>
    /// Uses the same key rules as the scale map, and drops timestamps of zero or below.
    /// </summary>
    private static Dictionary<string, long> NormalizePersistedTimestampMap(IDictionary<string, long>? values)
    {
        var normalized = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (values is null)
        {
            return normalized;
        }

        foreach (KeyValuePair<string, long> pair in values)
        {
            string key = NormalizePersistedLineAreaSourceKey(pair.Key);
            if (key.Length == 0 || pair.Value <= 0)
            {
                continue;
            }

            normalized[key] = pair.Value;
        }

        return normalized;
    }

    /// <summary>
    /// Trims the name and collapses the Auto marker, in any casing, to empty, which is the same
    /// value a blank input gives.
    /// </summary>
    private static string NormalizeNetworkAdapterSelection(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string normalized = value.Trim();
        return string.Equals(normalized, LegacyAutoSelection, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : normalized;
    }

    /// <summary>
    /// Trims the instance name and collapses the total-disk marker, in any casing, to empty.
    /// </summary>
    private static string NormalizeDiskInstanceSelection(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string normalized = value.Trim();
        return string.Equals(normalized, LegacyTotalDiskSelection, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : normalized;
    }

    /// <summary>
    /// Carries the three normalized GPU fields back to Clone together, so the initializer reads one
    /// consistent result.
    /// </summary>
    private readonly record struct PreferredGpuSelection(
        PreferredGpuPolicy Policy,
        string AdapterId,
        string LegacyStableId);

    private readonly record struct TemperatureSensorSelection(
        HardwareTemperatureSensorSelectionMode Mode,
        string ManualSensorKey);
}
