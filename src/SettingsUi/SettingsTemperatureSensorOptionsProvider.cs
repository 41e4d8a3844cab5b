/*
 * Turns a CPU or GPU temperature sensor inventory into the option rows a settings dropdown shows.
 * The public builders either fetch an inventory from the service, live or cached, or make a single
 * loading or fallback status row. Every path ends in PreserveMissingSavedSelection, which puts a
 * placeholder row first when the saved key matches no option. Sensor rows carry value, domain,
 * validation and cache text, a status badge and a text color taken from the metric palette. Two
 * static override delegates replace the service calls; they are set by
 * PushInventoryProviderOverride and put back when the returned scope is disposed.
 */
using System.Globalization;
using System.Windows.Media;
using ResourceRadar.Hardware;
using ResourceRadar.Toolbar;

namespace ResourceRadar.SettingsUi;

/// <summary>
/// Stateless apart from the two static override fields, which are shared by every caller on every
/// thread while a scope is active.
/// </summary>
internal static class SettingsTemperatureSensorOptionsProvider
{
    private const string MissingCpuSavedSelectionDisplay = "Saved CPU sensor missing";
    private const string MissingGpuSavedSelectionDisplay = "Saved GPU sensor missing";
    private const string LoadingCpuDisplay = "Loading CPU temperature sensors...";
    private const string LoadingGpuDisplay = "Loading GPU temperature sensors...";
    private const string NoCpuSensorsDisplay = "No CPU temperature sensors available";
    private const string NoGpuSensorsDisplay = "No GPU temperature sensors available";
    /// <summary>
    /// Badge texts chosen by ResolveStatusBadge; the missing-saved-selection placeholder always
    /// uses the Issue badge.
    /// </summary>
    private const string ReadyStatusBadge = "Ready";
    private const string NoValueStatusBadge = "No value";
    private const string IssueStatusBadge = "Issue";
    /// <summary>
    /// Used when the caller passes a scale of zero or less; the result is then clamped to the
    /// toolbar's allowed scale range like any other value.
    /// </summary>
    private const int DefaultMaxTemperatureScaleC = 110;

    /// <summary>
    /// When set, BuildTemperatureOptions calls this instead of capturing from the service; null
    /// means the service is used.
    /// </summary>
    private static Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult>? s_inventoryProviderOverride;
    /// <summary>
    /// When set, BuildCachedTemperatureOptions calls this instead of the service's cached
    /// inventory. PushInventoryProviderOverride assigns it even when its argument is null, so
    /// pushing only a live provider also clears any earlier cached override until the scope is
    /// disposed.
    /// </summary>
    private static Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult>? s_cachedInventoryProviderOverride;

    public static List<SettingsTemperatureSensorOptionItem> BuildCpuTemperatureOptions(
        HardwareMonitorService service,
        string? selectedManualSensorKey,
        SettingsTemperatureSensorDisplayOptions displayOptions = default)
    {
        return BuildTemperatureOptions(service, HardwareTemperatureMetricKind.CpuTemperature, selectedManualSensorKey, displayOptions);
    }

    public static List<SettingsTemperatureSensorOptionItem> BuildGpuTemperatureOptions(
        HardwareMonitorService service,
        string? selectedManualSensorKey,
        SettingsTemperatureSensorDisplayOptions displayOptions = default)
    {
        return BuildTemperatureOptions(service, HardwareTemperatureMetricKind.GpuTemperature, selectedManualSensorKey, displayOptions);
    }

    /// <summary>
    /// Same output shape as BuildCpuTemperatureOptions, but reads the service's cached inventory
    /// instead of capturing a new one.
    /// </summary>
    public static List<SettingsTemperatureSensorOptionItem> BuildCachedCpuTemperatureOptions(
        HardwareMonitorService service,
        string? selectedManualSensorKey,
        SettingsTemperatureSensorDisplayOptions displayOptions = default)
    {
        return BuildCachedTemperatureOptions(service, HardwareTemperatureMetricKind.CpuTemperature, selectedManualSensorKey, displayOptions);
    }

    public static List<SettingsTemperatureSensorOptionItem> BuildCachedGpuTemperatureOptions(
        HardwareMonitorService service,
        string? selectedManualSensorKey,
        SettingsTemperatureSensorDisplayOptions displayOptions = default)
    {
        return BuildCachedTemperatureOptions(service, HardwareTemperatureMetricKind.GpuTemperature, selectedManualSensorKey, displayOptions);
    }

    /// <summary>
    /// Yields one disabled Loading row with InFlight state. The row's Value is empty, so a
    /// non-blank saved key never matches it and always gains a MissingSavedSelection row at index
    /// 0.
    /// </summary>
    public static List<SettingsTemperatureSensorOptionItem> BuildLoadingOptions(HardwareTemperatureMetricKind metricKind, string? selectedManualSensorKey = null)
    {
        return PreserveMissingSavedSelection(metricKind, selectedManualSensorKey,
        [
            CreateStatusOption(
                metricKind,
                SettingsTemperatureSensorOptionKind.Loading,
                SettingsTemperatureSensorOptionReason.Loading,
                HardwareTemperatureSensorInventoryResultState.InFlight,
                GetLoadingDisplay(metricKind))
        ]);
    }

    /// <summary>
    /// Passes hasSensors as false, so any state outside InFlight, TimedOut, Failed and Unavailable
    /// resolves to NoSensorsAvailable and the "No CPU/GPU temperature sensors available" text.
    /// </summary>
    public static List<SettingsTemperatureSensorOptionItem> BuildFallbackOptions(
        HardwareTemperatureMetricKind metricKind,
        HardwareTemperatureSensorInventoryResultState state,
        string? selectedManualSensorKey = null)
    {
        return PreserveMissingSavedSelection(metricKind, selectedManualSensorKey,
        [
            CreateStatusOption(
                metricKind,
                SettingsTemperatureSensorOptionKind.Fallback,
                ResolveFallbackReason(state, false),
                state,
                GetFallbackDisplay(metricKind, state))
        ]);
    }

    public static List<SettingsTemperatureSensorOptionItem> BuildTemperatureOptions(
        HardwareMonitorService service,
        HardwareTemperatureMetricKind metricKind,
        string? selectedManualSensorKey,
        SettingsTemperatureSensorDisplayOptions displayOptions = default)
    {
        ArgumentNullException.ThrowIfNull(service);

        // The override takes precedence; the service is not called at all while one is pushed,
        // though it must still be non-null.
        HardwareTemperatureSensorInventoryResult result = s_inventoryProviderOverride is not null
            ? s_inventoryProviderOverride(metricKind)
            : service.CaptureTemperatureSensorInventory(metricKind);
        return BuildOptionsFromInventoryResult(result, selectedManualSensorKey, displayOptions);
    }

    public static List<SettingsTemperatureSensorOptionItem> BuildCachedTemperatureOptions(
        HardwareMonitorService service,
        HardwareTemperatureMetricKind metricKind,
        string? selectedManualSensorKey,
        SettingsTemperatureSensorDisplayOptions displayOptions = default)
    {
        ArgumentNullException.ThrowIfNull(service);

        HardwareTemperatureSensorInventoryResult result = s_cachedInventoryProviderOverride is not null
            ? s_cachedInventoryProviderOverride(metricKind)
            : service.GetCachedTemperatureSensorInventory(metricKind);
        return BuildOptionsFromInventoryResult(result, selectedManualSensorKey, displayOptions);
    }

    /// <summary>
    /// Row order is fixed: a fallback row first for Unavailable, TimedOut or Failed, then one row
    /// per sensor in inventory order, then a no-sensors row if there were no sensors and no
    /// fallback row yet. Example: TimedOut with two sensors gives [timed-out row, sensor 1, sensor
    /// 2]. Fresh with zero sensors gives [NoSensorsAvailable row]. InFlight with zero sensors gives
    /// one row with reason InventoryInFlight and the "already in progress" text.
    /// </summary>
    internal static List<SettingsTemperatureSensorOptionItem> BuildOptionsFromInventoryResult(
        HardwareTemperatureSensorInventoryResult result,
        string? selectedManualSensorKey,
        SettingsTemperatureSensorDisplayOptions displayOptions = default)
    {
        HardwareTemperatureMetricKind metricKind = result.MetricKind;
        SettingsTemperatureSensorDisplayOptions normalizedDisplayOptions = NormalizeDisplayOptions(displayOptions);
        var options = new List<SettingsTemperatureSensorOptionItem>();
        // Only these three states add a leading status row; for them ResolveFallbackReason ignores
        // HasSensors, so the reason depends only on the state.
        if (result.State is HardwareTemperatureSensorInventoryResultState.Unavailable or
            HardwareTemperatureSensorInventoryResultState.TimedOut or
            HardwareTemperatureSensorInventoryResultState.Failed)
        {
            options.Add(CreateStatusOption(
            metricKind,
            SettingsTemperatureSensorOptionKind.Fallback,
            ResolveFallbackReason(result.State, result.HasSensors),
            result.State,
            GetFallbackDisplay(metricKind, result.State)));
        }

        // CreateSensorOptions is a deferred iterator; AddRange is what runs it, so label numbering
        // and selection matching happen here.
        options.AddRange(CreateSensorOptions(result, selectedManualSensorKey, normalizedDisplayOptions));

        // Only checked when the inventory reported no sensors, so a Fresh or InFlight result with
        // sensors gets no status row at all.
        if (!result.HasSensors)
        {
            // Keeps the list from having two fallback rows when the first block already added one
            // for Unavailable, TimedOut or Failed.
            if (!options.Any(static option => option.Kind == SettingsTemperatureSensorOptionKind.Fallback))
            {
                options.Add(CreateStatusOption(
                metricKind,
                SettingsTemperatureSensorOptionKind.Fallback,
                ResolveFallbackReason(result.State, false),
                result.State,
                GetFallbackDisplay(metricKind, result.State)));
            }
        }

        return PreserveMissingSavedSelection(metricKind, selectedManualSensorKey, options);
    }

    /// <summary>
    /// Saves both current overrides, installs the new pair and returns a scope that restores the
    /// saved pair on Dispose. Nested pushes restore correctly only if they are disposed in reverse
    /// order; disposing an outer scope first brings back values that an inner scope then
    /// overwrites.
    /// </summary>
    internal static IDisposable PushInventoryProviderOverride(
        Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult> inventoryProvider,
        Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult>? cachedInventoryProvider = null)
    {
        Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult>? previousProvider = s_inventoryProviderOverride;
        Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult>? previousCachedProvider = s_cachedInventoryProviderOverride;
        s_inventoryProviderOverride = inventoryProvider;
        s_cachedInventoryProviderOverride = cachedInventoryProvider;
        return new RestoreInventoryProviderOverrideScope(previousProvider, previousCachedProvider);
    }

    /// <summary>
    /// Shows "--" unless there is a value, the value state is CurrentValid and the cache state is
    /// Current; cached or stale readings therefore never show a number. Example: 37.5 gives
    /// "37.5°C", or 99.5°F when Fahrenheit is on, because 37.5 * 9 / 5 + 32 = 99.5.
    /// </summary>
    internal static string FormatSensorValueDisplay(
        float? currentValueC,
        HardwareTemperatureSensorValueState valueState,
        HardwareTemperatureSensorCacheState cacheState,
        SettingsTemperatureSensorDisplayOptions displayOptions)
    {
        SettingsTemperatureSensorDisplayOptions normalizedDisplayOptions = NormalizeDisplayOptions(displayOptions);
        if (!currentValueC.HasValue ||
            valueState != HardwareTemperatureSensorValueState.CurrentValid ||
            cacheState != HardwareTemperatureSensorCacheState.Current)
        {
            return "--";
        }

        return FormatTemperatureValue(currentValueC.Value, normalizedDisplayOptions.DisplayTemperatureInFahrenheit);
    }

    /// <summary>
    /// Appends " (Sensor n)" to labels shared by more than one sensor, compared without case,
    /// numbering from 1 in inventory order. Example: labels "Core", "core", "Package" become "Core
    /// (Sensor 1)", "core (Sensor 2)", "Package". Unique labels are left unchanged.
    /// </summary>
    private static IEnumerable<SettingsTemperatureSensorOptionItem> CreateSensorOptions(
        HardwareTemperatureSensorInventoryResult result,
        string? selectedManualSensorKey,
        SettingsTemperatureSensorDisplayOptions displayOptions)
    {
        string normalizedSelection = NormalizeSelectionKey(selectedManualSensorKey);
        // Only labels seen more than once get an entry, with a counter starting at 0. The
        // case-insensitive comparer lets "core" find the group keyed "Core".
        Dictionary<string, int> duplicateDisplayLabelIndices = result.Sensors
            .GroupBy(static sensor => sensor.DisplayLabel, StringComparer.OrdinalIgnoreCase)
            .Where(static group => group.Count() > 1)
            .ToDictionary(
                static group => group.Key,
                static _ => 0,
                StringComparer.OrdinalIgnoreCase);

        foreach (HardwareTemperatureSensorSelection sensor in result.Sensors)
        {
            string displayLabel = sensor.DisplayLabel;
            if (duplicateDisplayLabelIndices.TryGetValue(displayLabel, out int index))
            {
                // Incremented before use, so the first duplicate is numbered 1.
                index++;
                duplicateDisplayLabelIndices[displayLabel] = index;
                displayLabel = string.Create(CultureInfo.InvariantCulture, $"{displayLabel} (Sensor {index})");
            }

            yield return CreateSensorOption(result.State, sensor, displayLabel, IsSelectedSensor(sensor, normalizedSelection), displayOptions);
        }
    }

    /// <summary>
    /// A row is bindable only when the inventory is Fresh and the sensor is manual-publishable, and
    /// enabled only when it is also structurally selectable. In a TimedOut or Failed inventory
    /// every sensor row is shown but disabled.
    /// </summary>
    private static SettingsTemperatureSensorOptionItem CreateSensorOption(
        HardwareTemperatureSensorInventoryResultState inventoryState,
        HardwareTemperatureSensorSelection sensor,
        string displayLabel,
        bool isSelected,
        SettingsTemperatureSensorDisplayOptions displayOptions)
    {
        string valueDisplay = FormatSensorValue(sensor, displayOptions);
        string domainDisplay = FormatPhysicalDomain(sensor.PhysicalDomain);
        string validationDisplay = FormatValidationState(sensor);
        string cacheDisplay = FormatCacheState(sensor.CacheState);
        string valueForegroundHex = ResolveValueForegroundHex(sensor, displayOptions);
        bool isBindable = inventoryState == HardwareTemperatureSensorInventoryResultState.Fresh && sensor.IsManualPublishable;
        bool isEnabled = IsSelectable(sensor) && isBindable;
        // Positional arguments; their order must match the SettingsTemperatureSensorOptionItem
        // constructor, which PreserveMissingSavedSelection and CreateStatusOption also fill in the
        // same order.
        return new SettingsTemperatureSensorOptionItem(
            sensor.MetricKind,
            SettingsTemperatureSensorOptionKind.Sensor,
            sensor.StableSensorKey,
            BuildSensorDisplay(displayLabel, valueDisplay, domainDisplay, validationDisplay, cacheDisplay),
            isEnabled,
            isBindable,
            ResolveSensorReason(sensor),
            inventoryState,
            sensor.State,
            sensor.ValueState,
            sensor.CacheState,
            sensor.ManualFailureReason,
            sensor.PhysicalDomain,
            sensor.ProviderKind,
            sensor.CurrentValueC,
            valueDisplay,
            domainDisplay,
            validationDisplay,
            cacheDisplay,
            displayLabel,
            FormatSourceOrHardwareLabel(sensor),
            ResolveStatusBadge(sensor),
            valueForegroundHex,
            isSelected);
    }

    private static bool IsSelectable(HardwareTemperatureSensorSelection sensor)
    {
        // Structural readiness can exist before a fresh accepted value.
        return sensor.IsManualStructurallySelectable;
    }

    /// <summary>
    /// Precedence: an explicit manual failure reason is mapped one to one, with unmapped values
    /// becoming None. Next, a sensor that is not structurally selectable is reported as
    /// InvalidSelectionKey. Last, the value state is mapped, and CurrentValid and any other state
    /// give None.
    /// </summary>
    private static SettingsTemperatureSensorOptionReason ResolveSensorReason(HardwareTemperatureSensorSelection sensor)
    {
        if (sensor.ManualFailureReason != HardwareTemperatureManualFailureReason.None)
        {
            return sensor.ManualFailureReason switch
            {
                HardwareTemperatureManualFailureReason.MissingSelectionKey => SettingsTemperatureSensorOptionReason.MissingSelectionKey,
                HardwareTemperatureManualFailureReason.SensorMissing => SettingsTemperatureSensorOptionReason.SensorMissing,
                HardwareTemperatureManualFailureReason.DuplicateStableKey => SettingsTemperatureSensorOptionReason.DuplicateStableKey,
                HardwareTemperatureManualFailureReason.MissingValue => SettingsTemperatureSensorOptionReason.MissingValue,
                HardwareTemperatureManualFailureReason.NullValue => SettingsTemperatureSensorOptionReason.NullValue,
                HardwareTemperatureManualFailureReason.InvalidValue => SettingsTemperatureSensorOptionReason.InvalidValue,
                HardwareTemperatureManualFailureReason.CachedValue => SettingsTemperatureSensorOptionReason.CachedValue,
                HardwareTemperatureManualFailureReason.StaleValue => SettingsTemperatureSensorOptionReason.StaleValue,
                HardwareTemperatureManualFailureReason.GpuSelectionMissing => SettingsTemperatureSensorOptionReason.GpuSelectionMissing,
                HardwareTemperatureManualFailureReason.GpuSelectionMismatch => SettingsTemperatureSensorOptionReason.GpuSelectionMismatch,
                HardwareTemperatureManualFailureReason.DomainIneligible => SettingsTemperatureSensorOptionReason.DomainIneligible,
                HardwareTemperatureManualFailureReason.InvalidSelectionKey => SettingsTemperatureSensorOptionReason.InvalidSelectionKey,
                HardwareTemperatureManualFailureReason.UnknownCacheState => SettingsTemperatureSensorOptionReason.UnknownCacheState,
                HardwareTemperatureManualFailureReason.MissingCacheState => SettingsTemperatureSensorOptionReason.MissingCacheState,
                _ => SettingsTemperatureSensorOptionReason.None,
            };
        }

        // Reached only when there is no manual failure reason, so a structural problem without a
        // recorded reason still gets a reason.
        if (!sensor.IsManualStructurallySelectable)
        {
            return SettingsTemperatureSensorOptionReason.InvalidSelectionKey;
        }

        return sensor.ValueState switch
        {
            HardwareTemperatureSensorValueState.MissingValue => SettingsTemperatureSensorOptionReason.MissingValue,
            HardwareTemperatureSensorValueState.NullValue => SettingsTemperatureSensorOptionReason.NullValue,
            HardwareTemperatureSensorValueState.InvalidValue => SettingsTemperatureSensorOptionReason.InvalidValue,
            HardwareTemperatureSensorValueState.StaleValue => SettingsTemperatureSensorOptionReason.StaleValue,
            HardwareTemperatureSensorValueState.SensorMissing => SettingsTemperatureSensorOptionReason.SensorMissing,
            _ => SettingsTemperatureSensorOptionReason.None,
        };
    }

    /// <summary>
    /// Changes and returns the same list. A blank saved key, or one that matches a non-blank option
    /// Value without case, leaves it as is. Otherwise a disabled, selected placeholder carrying the
    /// trimmed key is put first, so the saved choice stays visible. Example: saved " cpu/temp " is
    /// trimmed to "cpu/temp" and matches a sensor keyed "CPU/TEMP", so nothing is added.
    /// </summary>
    private static List<SettingsTemperatureSensorOptionItem> PreserveMissingSavedSelection(
        HardwareTemperatureMetricKind metricKind,
        string? selectedManualSensorKey,
        List<SettingsTemperatureSensorOptionItem> options)
    {
        string normalizedSelection = NormalizeSelectionKey(selectedManualSensorKey);
        if (normalizedSelection.Length == 0 ||
            options.Any(option => !string.IsNullOrWhiteSpace(option.Value) &&
                                  string.Equals(option.Value, normalizedSelection, StringComparison.OrdinalIgnoreCase)))
        {
            return options;
        }

        // The placeholder's fields describe a missing sensor: Fresh inventory state whatever the
        // real state was, SensorMissing value, Missing cache, "--" value text and the Issue badge.
        // The final true marks it as selected.
        options.Insert(0, new SettingsTemperatureSensorOptionItem(
            metricKind,
            SettingsTemperatureSensorOptionKind.MissingSavedSelection,
            normalizedSelection,
            GetMissingSavedSelectionDisplay(metricKind),
            false,
            false,
            SettingsTemperatureSensorOptionReason.MissingSavedSelection,
            HardwareTemperatureSensorInventoryResultState.Fresh,
            HardwareTemperatureSensorSelectionState.ManualUnavailable,
            HardwareTemperatureSensorValueState.SensorMissing,
            HardwareTemperatureSensorCacheState.Missing,
            HardwareTemperatureManualFailureReason.SensorMissing,
            HardwareTemperaturePhysicalDomain.Unknown,
            HardwareTemperatureProviderKind.Unknown,
            null,
            "--",
            string.Empty,
            "missing",
            "missing",
            GetMissingSavedSelectionDisplay(metricKind),
            string.Empty,
            IssueStatusBadge,
            string.Empty,
            true));
        return options;
    }

    /// <summary>
    /// Status rows have an empty Value, are neither enabled, bindable nor selected, and use the
    /// same display text as their label.
    /// </summary>
    private static SettingsTemperatureSensorOptionItem CreateStatusOption(
        HardwareTemperatureMetricKind metricKind,
        SettingsTemperatureSensorOptionKind kind,
        SettingsTemperatureSensorOptionReason reason,
        HardwareTemperatureSensorInventoryResultState state,
        string display)
    {
        return new SettingsTemperatureSensorOptionItem(
            metricKind,
            kind,
            string.Empty,
            display,
            false,
            false,
            reason,
            state,
            HardwareTemperatureSensorSelectionState.ManualUnavailable,
            HardwareTemperatureSensorValueState.Unknown,
            HardwareTemperatureSensorCacheState.Unknown,
            HardwareTemperatureManualFailureReason.None,
            HardwareTemperaturePhysicalDomain.Unknown,
            HardwareTemperatureProviderKind.Unknown,
            null,
            "--",
            string.Empty,
            string.Empty,
            string.Empty,
            display,
            string.Empty,
            string.Empty,
            string.Empty,
            false);
    }

    /// <summary>
    /// Blank or whitespace-only keys become empty, which callers treat as "no saved selection";
    /// other keys are trimmed.
    /// </summary>
    private static string NormalizeSelectionKey(string? selectedManualSensorKey)
    {
        return string.IsNullOrWhiteSpace(selectedManualSensorKey) ? string.Empty : selectedManualSensorKey.Trim();
    }

    /// <summary>
    /// Joins the non-blank parts with " - "; a blank label is replaced by "Temperature sensor".
    /// Example: "CPU Package - 45°C - CPU package - valid - current".
    /// </summary>
    private static string BuildSensorDisplay(string displayLabel, string valueDisplay, string domainDisplay, string validationDisplay, string cacheDisplay)
    {
        string[] parts =
        [
            string.IsNullOrWhiteSpace(displayLabel) ? "Temperature sensor" : displayLabel,
            valueDisplay,
            domainDisplay,
            validationDisplay,
            cacheDisplay,
        ];

        return string.Join(" - ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// A scale of zero or less falls back to 110 and is then clamped to the toolbar's minimum and
    /// maximum scale. Any palette is replaced by its normalized clone; a null palette stays null.
    /// </summary>
    private static SettingsTemperatureSensorDisplayOptions NormalizeDisplayOptions(SettingsTemperatureSensorDisplayOptions displayOptions)
    {
        int maxTemperatureScaleC = displayOptions.MaxTemperatureScaleC;
        if (maxTemperatureScaleC <= 0)
        {
            maxTemperatureScaleC = DefaultMaxTemperatureScaleC;
        }

        maxTemperatureScaleC = Math.Clamp(maxTemperatureScaleC, ToolbarValueFormatting.MinMaxTemperatureScaleC, ToolbarValueFormatting.MaxMaxTemperatureScaleC);
        return displayOptions with
        {
            MaxTemperatureScaleC = maxTemperatureScaleC,
            MetricColors = displayOptions.MetricColors?.CloneNormalized(),
        };
    }

    private static string FormatSensorValue(HardwareTemperatureSensorSelection sensor, SettingsTemperatureSensorDisplayOptions displayOptions)
    {
        return FormatSensorValueDisplay(sensor.CurrentValueC, sensor.ValueState, sensor.CacheState, displayOptions);
    }

    /// <summary>
    /// Keeps at most one decimal with invariant culture, so the separator is always '.', e.g. 100°C
    /// gives "212°F".
    /// </summary>
    private static string FormatTemperatureValue(float celsius, bool displayTemperatureInFahrenheit)
    {
        if (displayTemperatureInFahrenheit)
        {
            float fahrenheit = celsius * 9f / 5f + 32f;
            return fahrenheit.ToString("0.#", CultureInfo.InvariantCulture) + "°F";
        }

        return celsius.ToString("0.#", CultureInfo.InvariantCulture) + "°C";
    }

    /// <summary>
    /// Uses the same validity gate as FormatSensorValueDisplay; otherwise the palette's unavailable
    /// color is used. A valid reading is clamped to the configured scale, turned into a bar value
    /// (Fahrenheit aware), and the renderer picks the text color from that value and the palette.
    /// </summary>
    private static string ResolveValueForegroundHex(
        HardwareTemperatureSensorSelection sensor,
        SettingsTemperatureSensorDisplayOptions displayOptions)
    {
        if (!sensor.CurrentValueC.HasValue ||
            sensor.ValueState != HardwareTemperatureSensorValueState.CurrentValid ||
            sensor.CacheState != HardwareTemperatureSensorCacheState.Current)
        {
            return ResolveUnavailableValueForegroundHex(displayOptions);
        }

        float clampedTemperatureC = ToolbarValueFormatting.ClampTemperatureC(sensor.CurrentValueC.Value, displayOptions.MaxTemperatureScaleC);
        float displayTemperature = ToolbarValueFormatting.NormalizeTemperatureForBar(clampedTemperatureC, displayOptions.DisplayTemperatureInFahrenheit, displayOptions.MaxTemperatureScaleC);
        return FormatColorHex(HorizontalBarRenderer.ResolveValueTextColor(displayTemperature, displayOptions.MetricColors));
    }

    /// <summary>
    /// A null palette falls back to a normalized default palette, so a color is always produced.
    /// </summary>
    private static string ResolveUnavailableValueForegroundHex(SettingsTemperatureSensorDisplayOptions displayOptions)
    {
        MetricColorPaletteSettings palette = (displayOptions.MetricColors ?? new MetricColorPaletteSettings()).CloneNormalized();
        return palette.UnavailableColorHex;
    }

    /// <summary>
    /// Alpha is dropped; e.g. R 255, G 128, B 0 gives "#FF8000".
    /// </summary>
    private static string FormatColorHex(Color color)
    {
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"#{color.R:X2}{color.G:X2}{color.B:X2}");
    }

    /// <summary>
    /// Prefers the first non-empty of hardware context and hardware type, then the provider name
    /// for LibreHardwareMonitor, otherwise empty.
    /// </summary>
    private static string FormatSourceOrHardwareLabel(HardwareTemperatureSensorSelection sensor)
    {
        string hardware = TemperatureSensorSelectionText.FirstNonEmpty(sensor.HardwareContext, sensor.HardwareType);
        if (!string.IsNullOrWhiteSpace(hardware))
        {
            return hardware;
        }

        return sensor.ProviderKind == HardwareTemperatureProviderKind.LibreHardwareMonitor ? "LibreHardwareMonitor" : string.Empty;
    }

    /// <summary>
    /// Precedence: not structurally selectable gives Issue; a current, valid reading with a value
    /// gives Ready; an invalid value or an Unknown or Missing cache state gives Issue; anything
    /// else gives "No value". Example: a valid reading whose cache state is Cached is not Ready and
    /// has no issue, so it shows "No value".
    /// </summary>
    private static string ResolveStatusBadge(HardwareTemperatureSensorSelection sensor)
    {
        if (!sensor.IsManualStructurallySelectable)
        {
            return IssueStatusBadge;
        }

        if (sensor.ValueState == HardwareTemperatureSensorValueState.CurrentValid &&
            sensor.CacheState == HardwareTemperatureSensorCacheState.Current &&
            sensor.CurrentValueC.HasValue)
        {
            return ReadyStatusBadge;
        }

        bool hasIssue = sensor.ValueState == HardwareTemperatureSensorValueState.InvalidValue ||
                        sensor.ManualFailureReason == HardwareTemperatureManualFailureReason.InvalidValue ||
                        sensor.CacheState is HardwareTemperatureSensorCacheState.Unknown or HardwareTemperatureSensorCacheState.Missing;
        return hasIssue ? IssueStatusBadge : NoValueStatusBadge;
    }

    /// <summary>
    /// Both keys must be non-blank and match without case; only the saved key has been trimmed, the
    /// sensor key is compared as given.
    /// </summary>
    private static bool IsSelectedSensor(HardwareTemperatureSensorSelection sensor, string normalizedSelection)
    {
        return !string.IsNullOrWhiteSpace(normalizedSelection) &&
               !string.IsNullOrWhiteSpace(sensor.StableSensorKey) &&
               string.Equals(sensor.StableSensorKey, normalizedSelection, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any domain not listed, including Unknown, is shown as "unknown domain", so this part of the
    /// display is never blank.
    /// </summary>
    private static string FormatPhysicalDomain(HardwareTemperaturePhysicalDomain domain)
    {
        return domain switch
        {
            HardwareTemperaturePhysicalDomain.CpuPackage => "CPU package",
            HardwareTemperaturePhysicalDomain.CpuDie => "CPU die",
            HardwareTemperaturePhysicalDomain.CpuCore => "CPU core",
            HardwareTemperaturePhysicalDomain.CpuCoreMax => "CPU core max",
            HardwareTemperaturePhysicalDomain.CpuMotherboardFallback => "CPU motherboard fallback",
            HardwareTemperaturePhysicalDomain.GpuCore => "GPU core",
            HardwareTemperaturePhysicalDomain.GpuGlobal => "GPU global",
            HardwareTemperaturePhysicalDomain.GpuEdge => "GPU edge",
            HardwareTemperaturePhysicalDomain.GpuHotspot => "GPU hotspot",
            HardwareTemperaturePhysicalDomain.GpuJunction => "GPU junction",
            HardwareTemperaturePhysicalDomain.GpuMemory => "GPU memory",
            HardwareTemperaturePhysicalDomain.GpuVrm => "GPU VRM",
            HardwareTemperaturePhysicalDomain.GpuBoard => "GPU board",
            HardwareTemperaturePhysicalDomain.GpuPower => "GPU power",
            HardwareTemperaturePhysicalDomain.GpuFan => "GPU fan",
            HardwareTemperaturePhysicalDomain.GpuLoad => "GPU load",
            HardwareTemperaturePhysicalDomain.GpuClock => "GPU clock",
            _ => "unknown domain",
        };
    }

    /// <summary>
    /// Checked in order: key problems first, then domain eligibility, then GPU selection problems,
    /// and only then the value state. A duplicate-key sensor reads "duplicate key" even if its
    /// value is valid.
    /// </summary>
    private static string FormatValidationState(HardwareTemperatureSensorSelection sensor)
    {
        if (sensor.ManualFailureReason == HardwareTemperatureManualFailureReason.DuplicateStableKey)
        {
            return "duplicate key";
        }

        if (sensor.ManualFailureReason == HardwareTemperatureManualFailureReason.InvalidSelectionKey)
        {
            return "invalid key";
        }

        if (sensor.State == HardwareTemperatureSensorSelectionState.DomainIneligible)
        {
            return "domain-ineligible";
        }

        if (sensor.ManualFailureReason == HardwareTemperatureManualFailureReason.GpuSelectionMissing)
        {
            return "GPU selection required";
        }

        if (sensor.ManualFailureReason == HardwareTemperatureManualFailureReason.GpuSelectionMismatch)
        {
            return "GPU selection mismatch";
        }

        return sensor.ValueState switch
        {
            HardwareTemperatureSensorValueState.CurrentValid => "valid",
            HardwareTemperatureSensorValueState.MissingValue => "no current value",
            HardwareTemperatureSensorValueState.NullValue => "null value",
            HardwareTemperatureSensorValueState.InvalidValue => "invalid value",
            HardwareTemperatureSensorValueState.StaleValue => "stale value",
            HardwareTemperatureSensorValueState.SensorMissing => "missing",
            _ => "unknown value",
        };
    }

    /// <summary>
    /// Values not listed, including Unknown, read "unknown cache", which ResolveStatusBadge also
    /// treats as an issue.
    /// </summary>
    private static string FormatCacheState(HardwareTemperatureSensorCacheState cacheState)
    {
        return cacheState switch
        {
            HardwareTemperatureSensorCacheState.Current => "current",
            HardwareTemperatureSensorCacheState.Cached => "cached",
            HardwareTemperatureSensorCacheState.Stale => "stale",
            HardwareTemperatureSensorCacheState.Missing => "missing",
            _ => "unknown cache",
        };
    }

    /// <summary>
    /// hasSensors matters only for states outside the four listed, such as Fresh: with sensors
    /// there is no reason, without them NoSensorsAvailable.
    /// </summary>
    private static SettingsTemperatureSensorOptionReason ResolveFallbackReason(
        HardwareTemperatureSensorInventoryResultState state,
        bool hasSensors)
    {
        return state switch
        {
            HardwareTemperatureSensorInventoryResultState.InFlight => SettingsTemperatureSensorOptionReason.InventoryInFlight,
            HardwareTemperatureSensorInventoryResultState.TimedOut => SettingsTemperatureSensorOptionReason.InventoryTimedOut,
            HardwareTemperatureSensorInventoryResultState.Failed => SettingsTemperatureSensorOptionReason.InventoryFailed,
            HardwareTemperatureSensorInventoryResultState.Unavailable => SettingsTemperatureSensorOptionReason.InventoryUnavailable,
            _ => hasSensors ? SettingsTemperatureSensorOptionReason.None : SettingsTemperatureSensorOptionReason.NoSensorsAvailable,
        };
    }

    /// <summary>
    /// The InFlight text is used only when a caller passes that state here; BuildLoadingOptions
    /// uses GetLoadingDisplay instead.
    /// </summary>
    private static string GetFallbackDisplay(HardwareTemperatureMetricKind metricKind, HardwareTemperatureSensorInventoryResultState state)
    {
        return state switch
        {
            HardwareTemperatureSensorInventoryResultState.InFlight => "Temperature sensor refresh already in progress",
            HardwareTemperatureSensorInventoryResultState.TimedOut => "Temperature sensor refresh timed out",
            HardwareTemperatureSensorInventoryResultState.Failed => "Temperature sensor refresh failed",
            HardwareTemperatureSensorInventoryResultState.Unavailable => "Temperature sensor options unavailable",
            _ => metricKind == HardwareTemperatureMetricKind.GpuTemperature ? NoGpuSensorsDisplay : NoCpuSensorsDisplay,
        };
    }

    /// <summary>
    /// Any metric kind other than GPU temperature gets the CPU text;
    /// GetMissingSavedSelectionDisplay follows the same rule.
    /// </summary>
    private static string GetLoadingDisplay(HardwareTemperatureMetricKind metricKind)
    {
        return metricKind == HardwareTemperatureMetricKind.GpuTemperature ? LoadingGpuDisplay : LoadingCpuDisplay;
    }

    private static string GetMissingSavedSelectionDisplay(HardwareTemperatureMetricKind metricKind)
    {
        return metricKind == HardwareTemperatureMetricKind.GpuTemperature
            ? MissingGpuSavedSelectionDisplay
            : MissingCpuSavedSelectionDisplay;
    }

    /// <summary>
    /// Holds the overrides that were active before a push. Dispose can run more than once; each
    /// call writes the same saved pair back.
    /// </summary>
    private sealed class RestoreInventoryProviderOverrideScope : IDisposable
    {
        private readonly Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult>? _inventoryProvider;
        private readonly Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult>? _cachedInventoryProvider;

        public RestoreInventoryProviderOverrideScope(
            Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult>? inventoryProvider,
            Func<HardwareTemperatureMetricKind, HardwareTemperatureSensorInventoryResult>? cachedInventoryProvider)
        {
            _inventoryProvider = inventoryProvider;
            _cachedInventoryProvider = cachedInventoryProvider;
        }

        public void Dispose()
        {
            // Restores both fields together, so a scope that replaced only the live override still
            // brings back the earlier cached one.
            s_inventoryProviderOverride = _inventoryProvider;
            s_cachedInventoryProviderOverride = _cachedInventoryProvider;
        }
    }
}
