/*
 * Compares two AppSettings snapshots and reports what changed in two layers: a bit set with one
 * flag per persisted field or field group, and a set of per-domain booleans derived from those
 * flags. Create is the only entry point: DetectChangedFields builds the flags, and
 * BuildDomainImpact runs only when at least one flag is set. Collections are compared so that null
 * and empty count as equal. Palette and appearance sections are normalized before comparing, so
 * both sides are checked in the same form.
 */
using System;
using System.Collections.Generic;
using ResourceRadar.Toolbar;

namespace ResourceRadar;

/// <summary>
/// Captures the structured impact of a set of updated persisted app settings.
/// Bit flags identify the exact fields whose persisted values changed.
/// </summary>
public sealed record AppSettingsDiff(
    AppSettingsFieldChanges ChangedFields,
    AppSettingsDomainImpact Domains)
{
    /// <summary>
    /// All-false impact used only by None, so an unchanged diff never reports work for any domain;
    /// the five positional falses match the five HardwareMonitorSettingsImpact arguments built in
    /// BuildDomainImpact.
    /// </summary>
    private static readonly AppSettingsDomainImpact EmptyDomains = new(
        StartupRegistration: false,
        ClaudeServiceState: false,
        CodexServiceState: false,
        HardwareMonitor: new HardwareMonitorSettingsImpact(
            false,
            false,
            false,
            false,
            false),
        Toolbar: new ToolbarSettingsImpact(
            WindowBehavior: false,
            Layout: false,
            Visibility: false,
            DisplayModes: false,
            Sources: false,
            LineAreaScale: false,
            Rendering: false,
            AiState: false,
            Placement: false));

    /// <summary>
    /// Shared result that Create returns whenever no flag differs; its domains are EmptyDomains, so
    /// callers see no impact anywhere.
    /// </summary>
    public static AppSettingsDiff None { get; } = new(
        AppSettingsFieldChanges.None,
        EmptyDomains);

    /// <summary>
    /// False only for None, because Create never builds a new diff with an empty flag set.
    /// </summary>
    public bool HasChanges => ChangedFields != AppSettingsFieldChanges.None;

    /// <summary>
    /// Indicates whether every requested flag changed in the persisted settings.
    /// This preserves semantics for multi-field change flags.
    /// </summary>
    public bool HasChanged(AppSettingsFieldChanges fields) =>
        fields != AppSettingsFieldChanges.None &&
        (ChangedFields & fields) == fields;

    /// <summary>
    /// Indicates whether at least one of the requested flags changed in the persisted settings.
    /// </summary>
    public bool Intersects(AppSettingsFieldChanges fields) =>
        fields != AppSettingsFieldChanges.None &&
        (ChangedFields & fields) != AppSettingsFieldChanges.None;

    /// <summary>
    /// Argument order matters: the startup and hardware-polling checks read raw properties of
    /// previous and current, not just the flags, so swapping them can change the domain result.
    /// </summary>
    public static AppSettingsDiff Create(AppSettings previous, AppSettings current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        // The polling-requirements comparison inside BuildDomainImpact is reached only from here,
        // after at least one flag is set; with no flag set, HardwareMonitor stays all false even
        // if those requirements would differ.
        AppSettingsFieldChanges changedFields = DetectChangedFields(previous, current);
        if (changedFields == AppSettingsFieldChanges.None)
        {
            return None;
        }

        return new AppSettingsDiff(
            changedFields,
            BuildDomainImpact(previous, current, changedFields));
    }

    /// <summary>
    /// Starts from None and ORs in one flag per check. Several flags cover more than one property:
    /// GPU selection covers three, temperature sensor selection four, visibility nine Show
    /// properties, and placement two coordinates.
    /// </summary>
    private static AppSettingsFieldChanges DetectChangedFields(
        AppSettings previous,
        AppSettings current)
    {
        AppSettingsFieldChanges changedFields = AppSettingsFieldChanges.None;

        if (previous.StartWithWindows != current.StartWithWindows)
        {
            changedFields |= AppSettingsFieldChanges.StartWithWindows;
        }

        if (previous.StartElevatedForHardwareSensors != current.StartElevatedForHardwareSensors)
        {
            changedFields |= AppSettingsFieldChanges.StartElevatedForHardwareSensors;
        }

        if (previous.AlwaysOnTop != current.AlwaysOnTop)
        {
            changedFields |= AppSettingsFieldChanges.AlwaysOnTop;
        }

        if (previous.DisplayTemperatureInFahrenheit != current.DisplayTemperatureInFahrenheit)
        {
            changedFields |= AppSettingsFieldChanges.DisplayTemperatureUnit;
        }

        // Disk and network source names ignore case, so "C:" versus "c:" sets no flag, whereas the
        // GPU ids and sensor keys below are compared case-sensitively. With string.Equals, two
        // nulls are equal but null versus an empty string is a change.
        if (!string.Equals(
                previous.SelectedDiskInstance,
                current.SelectedDiskInstance,
                StringComparison.OrdinalIgnoreCase))
        {
            changedFields |= AppSettingsFieldChanges.SelectedDiskSource;
        }

        if (!string.Equals(
                previous.SelectedNetworkAdapter,
                current.SelectedNetworkAdapter,
                StringComparison.OrdinalIgnoreCase))
        {
            changedFields |= AppSettingsFieldChanges.SelectedNetworkSource;
        }

        // Any one of policy, adapter id or legacy stable id differing sets the single
        // PreferredGpuSelection flag.
        if (previous.PreferredGpuPolicy != current.PreferredGpuPolicy ||
            !string.Equals(previous.PreferredGpuAdapterId, current.PreferredGpuAdapterId, StringComparison.Ordinal) ||
            !string.Equals(previous.LegacyPreferredGpuStableId, current.LegacyPreferredGpuStableId, StringComparison.Ordinal))
        {
            changedFields |= AppSettingsFieldChanges.PreferredGpuSelection;
        }

        if (previous.CpuTemperatureSensorSelectionMode != current.CpuTemperatureSensorSelectionMode ||
            !string.Equals(previous.CpuTemperatureManualSensorKey, current.CpuTemperatureManualSensorKey, StringComparison.Ordinal) ||
            previous.GpuTemperatureSensorSelectionMode != current.GpuTemperatureSensorSelectionMode ||
            !string.Equals(previous.GpuTemperatureManualSensorKey, current.GpuTemperatureManualSensorKey, StringComparison.Ordinal))
        {
            changedFields |= AppSettingsFieldChanges.TemperatureSensorSelection;
        }

        // A change to any one of the nine Show flags sets MetricVisibility; which box changed is
        // not recorded.
        if (!VisibilitySettingsEqual(previous, current))
        {
            changedFields |= AppSettingsFieldChanges.MetricVisibility;
        }

        // Order-sensitive: ["Cpu","Ram"] versus ["Ram","Cpu"] counts as a change, while a null
        // list versus an empty list does not.
        if (!StringListsEqual(previous.MetricBoxOrder, current.MetricBoxOrder))
        {
            changedFields |= AppSettingsFieldChanges.MetricOrder;
        }

        // Compares values with the default equality comparer and looks keys up through the current
        // dictionary's own comparer.
        if (!DictionariesEqual(
                previous.MetricDisplayModes,
                current.MetricDisplayModes))
        {
            changedFields |= AppSettingsFieldChanges.MetricDisplayModes;
        }

        if (previous.MaxTemperatureScaleC != current.MaxTemperatureScaleC)
        {
            changedFields |= AppSettingsFieldChanges.MaxTemperatureScale;
        }

        // A missing palette is replaced by a default instance before normalizing, so a null
        // section and a default one are compared in the same form.
        MetricColorPaletteSettings normalizedPreviousPalette =
            (previous.MetricColors ?? new MetricColorPaletteSettings()).CloneNormalized();
        MetricColorPaletteSettings normalizedCurrentPalette =
            (current.MetricColors ?? new MetricColorPaletteSettings()).CloneNormalized();

        if (!MetricColorPaletteSettingsEqual(normalizedPreviousPalette, normalizedCurrentPalette))
        {
            changedFields |= AppSettingsFieldChanges.MetricPalette;
        }

        PerMetricAppearanceSettings normalizedPreviousAppearance =
            (previous.MetricAppearance ?? new PerMetricAppearanceSettings()).CloneNormalized();
        PerMetricAppearanceSettings normalizedCurrentAppearance =
            (current.MetricAppearance ?? new PerMetricAppearanceSettings()).CloneNormalized();

        if (!PerMetricAppearanceSettingsEqual(
                normalizedPreviousAppearance,
                normalizedCurrentAppearance))
        {
            changedFields |= AppSettingsFieldChanges.MetricAppearance;
        }

        // Nullable.Equals treats two unset coordinates as equal but an unset versus a set
        // coordinate as a change.
        if (!Nullable.Equals(previous.ToolbarLeft, current.ToolbarLeft) ||
            !Nullable.Equals(previous.ToolbarTop, current.ToolbarTop))
        {
            changedFields |= AppSettingsFieldChanges.ToolbarPlacement;
        }

        // The browserless recovery and Claude auto-connect suppression flags set below are not
        // read by BuildDomainImpact, so they only appear in ChangedFields.
        if (previous.ClaudeServiceEnabled != current.ClaudeServiceEnabled)
        {
            changedFields |= AppSettingsFieldChanges.ClaudeServiceEnabled;
        }

        if (previous.ClaudeBrowserlessRecoveryEnabled != current.ClaudeBrowserlessRecoveryEnabled)
        {
            changedFields |= AppSettingsFieldChanges.ClaudeBrowserlessRecoveryEnabled;
        }

        if (previous.ClaudeAutoConnectSuppressed != current.ClaudeAutoConnectSuppressed)
        {
            changedFields |= AppSettingsFieldChanges.ClaudeAutoConnectSuppressed;
        }

        if (previous.ClaudeShowRemaining != current.ClaudeShowRemaining)
        {
            changedFields |= AppSettingsFieldChanges.ClaudeShowRemaining;
        }

        if (previous.CodexServiceEnabled != current.CodexServiceEnabled)
        {
            changedFields |= AppSettingsFieldChanges.CodexServiceEnabled;
        }

        if (previous.CodexAutoConnectSuppressed != current.CodexAutoConnectSuppressed)
        {
            changedFields |= AppSettingsFieldChanges.CodexAutoConnectSuppressed;
        }

        if (previous.CodexShowRemaining != current.CodexShowRemaining)
        {
            changedFields |= AppSettingsFieldChanges.CodexShowRemaining;
        }

        // Scales are compared with a 0.0001 tolerance, so 100.00005 versus 100.0 is no change. The
        // last-used timestamp maps below use exact equality.
        if (!FloatDictionariesEqual(
                previous.PersistedDiskLineAreaScaleMBpsBySource,
                current.PersistedDiskLineAreaScaleMBpsBySource))
        {
            changedFields |= AppSettingsFieldChanges.PersistedDiskLineAreaScales;
        }

        if (!FloatDictionariesEqual(
                previous.PersistedNetworkLineAreaScaleMbpsBySource,
                current.PersistedNetworkLineAreaScaleMbpsBySource))
        {
            changedFields |= AppSettingsFieldChanges.PersistedNetworkLineAreaScales;
        }

        if (!DictionariesEqual(
                previous.PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource,
                current.PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource))
        {
            changedFields |= AppSettingsFieldChanges.PersistedDiskLineAreaTimestamps;
        }

        if (!DictionariesEqual(
                previous.PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource,
                current.PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource))
        {
            changedFields |= AppSettingsFieldChanges.PersistedNetworkLineAreaTimestamps;
        }

        return changedFields;
    }

    /// <summary>
    /// Maps flags to domain booleans with HasAny, so each boolean is true when any of its listed
    /// flags changed. One flag can feed several domains. For example, SelectedDiskSource sets the
    /// monitor's disk input plus toolbar Layout, Sources and LineAreaScale.
    /// </summary>
    private static AppSettingsDomainImpact BuildDomainImpact(
        AppSettings previous,
        AppSettings current,
        AppSettingsFieldChanges changedFields)
    {
        // Positional arguments in order: disk source, network source, GPU selection, temperature
        // sensor selection, then whether polling requirements differ. The last one is computed
        // from both snapshots rather than from the flags.
        HardwareMonitorSettingsImpact hardwareMonitor = new(
            HasAny(changedFields, AppSettingsFieldChanges.SelectedDiskSource),
            HasAny(
                changedFields,
                AppSettingsFieldChanges.SelectedNetworkSource),
            HasAny(
                changedFields,
                AppSettingsFieldChanges.PreferredGpuSelection),
            HasAny(
                changedFields,
                AppSettingsFieldChanges.TemperatureSensorSelection),
            HaveHardwarePollingRequirementsChanged(
                previous,
                current));

        // MetricDisplayModes feeds Layout, DisplayModes and LineAreaScale together. Every
        // persisted line-area scale or timestamp flag feeds only LineAreaScale.
        ToolbarSettingsImpact toolbar = new(
            WindowBehavior: HasAny(changedFields, AppSettingsFieldChanges.AlwaysOnTop),
            Layout: HasAny(
                changedFields,
                AppSettingsFieldChanges.SelectedDiskSource |
                AppSettingsFieldChanges.SelectedNetworkSource |
                AppSettingsFieldChanges.PreferredGpuSelection |
                AppSettingsFieldChanges.MetricVisibility |
                AppSettingsFieldChanges.MetricOrder |
                AppSettingsFieldChanges.MetricDisplayModes),
            Visibility: HasAny(
                changedFields,
                AppSettingsFieldChanges.MetricVisibility),
            DisplayModes: HasAny(
                changedFields,
                AppSettingsFieldChanges.MetricDisplayModes),
            Sources: HasAny(
                changedFields,
                AppSettingsFieldChanges.SelectedDiskSource |
                AppSettingsFieldChanges.SelectedNetworkSource |
                AppSettingsFieldChanges.PreferredGpuSelection),
            LineAreaScale: HasAny(
                changedFields,
                AppSettingsFieldChanges.SelectedDiskSource |
                AppSettingsFieldChanges.SelectedNetworkSource |
                AppSettingsFieldChanges.MetricDisplayModes |
                AppSettingsFieldChanges.PersistedDiskLineAreaScales |
                AppSettingsFieldChanges.PersistedNetworkLineAreaScales |
                AppSettingsFieldChanges.PersistedDiskLineAreaTimestamps |
                AppSettingsFieldChanges.PersistedNetworkLineAreaTimestamps),
            Rendering: HasAny(
                changedFields,
                AppSettingsFieldChanges.DisplayTemperatureUnit |
                AppSettingsFieldChanges.MaxTemperatureScale |
                AppSettingsFieldChanges.MetricPalette |
                AppSettingsFieldChanges.MetricAppearance),
            AiState: HasAny(
                changedFields,
                AppSettingsFieldChanges.ClaudeServiceEnabled |
                AppSettingsFieldChanges.ClaudeShowRemaining |
                AppSettingsFieldChanges.CodexServiceEnabled |
                AppSettingsFieldChanges.CodexShowRemaining),
            Placement: HasAny(
                changedFields,
                AppSettingsFieldChanges.ToolbarPlacement));

        // Claude service state reacts only to the enabled flag. Codex service state also reacts to
        // its auto-connect suppression flag.
        return new AppSettingsDomainImpact(
            StartupRegistration: HasStartupRegistrationImpact(
                previous,
                current,
                changedFields),
            ClaudeServiceState: HasAny(
                changedFields,
                AppSettingsFieldChanges.ClaudeServiceEnabled),
            CodexServiceState: HasAny(
                changedFields,
                AppSettingsFieldChanges.CodexServiceEnabled |
                AppSettingsFieldChanges.CodexAutoConnectSuppressed),
            HardwareMonitor: hardwareMonitor,
            Toolbar: toolbar);
    }

    /// <summary>
    /// A StartWithWindows change always counts. An elevation change counts only if startup is on
    /// before or after. Example: StartWithWindows false in both snapshots and elevation flipped
    /// gives false, while true in either snapshot gives true.
    /// </summary>
    private static bool HasStartupRegistrationImpact(
        AppSettings previous,
        AppSettings current,
        AppSettingsFieldChanges changedFields)
    {
        if (HasAny(changedFields, AppSettingsFieldChanges.StartWithWindows))
        {
            return true;
        }

        return HasAny(changedFields, AppSettingsFieldChanges.StartElevatedForHardwareSensors) &&
               (previous.StartWithWindows || current.StartWithWindows);
    }

    private static bool VisibilitySettingsEqual(AppSettings previous, AppSettings current)
    {
        return previous.ShowCpuBox == current.ShowCpuBox &&
               previous.ShowCpuTempBox == current.ShowCpuTempBox &&
               previous.ShowRamBox == current.ShowRamBox &&
               previous.ShowGpuBox == current.ShowGpuBox &&
               previous.ShowGpuTempBox == current.ShowGpuTempBox &&
               previous.ShowDiskBox == current.ShowDiskBox &&
               previous.ShowNetworkBox == current.ShowNetworkBox &&
               previous.ShowClaudeBox == current.ShowClaudeBox &&
               previous.ShowCodexBox == current.ShowCodexBox;
    }

    /// <summary>
    /// Builds requirements from each snapshot and compares them with the type's inequality
    /// operator, so this can be true even when no hardware-monitor source flag is set.
    /// </summary>
    private static bool HaveHardwarePollingRequirementsChanged(
        AppSettings previous,
        AppSettings current)
    {
        HardwarePollingRequirements previousRequirements =
            HardwarePollingRequirements.FromSettings(previous);
        HardwarePollingRequirements currentRequirements =
            HardwarePollingRequirements.FromSettings(current);

        return previousRequirements != currentRequirements;
    }

    /// <summary>
    /// Compares the five palette hex strings ordinally, so a case difference is a change unless
    /// normalization already unified it.
    /// </summary>
    private static bool MetricColorPaletteSettingsEqual(
        MetricColorPaletteSettings left,
        MetricColorPaletteSettings right)
    {
        return string.Equals(left.LowColorHex, right.LowColorHex, StringComparison.Ordinal) &&
               string.Equals(left.MediumColorHex, right.MediumColorHex, StringComparison.Ordinal) &&
               string.Equals(left.OrangeColorHex, right.OrangeColorHex, StringComparison.Ordinal) &&
               string.Equals(left.HighColorHex, right.HighColorHex, StringComparison.Ordinal) &&
               string.Equals(left.UnavailableColorHex, right.UnavailableColorHex, StringComparison.Ordinal);
    }

    /// <summary>
    /// Compares the nine per-metric entries in turn and stops at the first one that differs.
    /// </summary>
    private static bool PerMetricAppearanceSettingsEqual(
        PerMetricAppearanceSettings left,
        PerMetricAppearanceSettings right)
    {
        return MetricAppearanceEntryEqual(left.Cpu, right.Cpu) &&
               MetricAppearanceEntryEqual(left.CpuTemp, right.CpuTemp) &&
               MetricAppearanceEntryEqual(left.Ram, right.Ram) &&
               MetricAppearanceEntryEqual(left.Gpu, right.Gpu) &&
               MetricAppearanceEntryEqual(left.GpuTemp, right.GpuTemp) &&
               MetricAppearanceEntryEqual(left.Network, right.Network) &&
               MetricAppearanceEntryEqual(left.Disk, right.Disk) &&
               MetricAppearanceEntryEqual(left.Claude, right.Claude) &&
               MetricAppearanceEntryEqual(left.Codex, right.Codex);
    }

    /// <summary>
    /// Nine string properties per entry, all compared ordinally and case-sensitively, including the
    /// title name.
    /// </summary>
    private static bool MetricAppearanceEntryEqual(
        MetricAppearanceEntry left,
        MetricAppearanceEntry right)
    {
        return string.Equals(left.LineAreaColorHex, right.LineAreaColorHex, StringComparison.Ordinal) &&
               string.Equals(left.SecondaryLineAreaColorHex, right.SecondaryLineAreaColorHex, StringComparison.Ordinal) &&
               string.Equals(left.TitleBackgroundColorHex, right.TitleBackgroundColorHex, StringComparison.Ordinal) &&
               string.Equals(left.TitleFontColorHex, right.TitleFontColorHex, StringComparison.Ordinal) &&
               string.Equals(left.TitleName, right.TitleName, StringComparison.Ordinal) &&
               string.Equals(left.LowColorHex, right.LowColorHex, StringComparison.Ordinal) &&
               string.Equals(left.MediumColorHex, right.MediumColorHex, StringComparison.Ordinal) &&
               string.Equals(left.OrangeColorHex, right.OrangeColorHex, StringComparison.Ordinal) &&
               string.Equals(left.HighColorHex, right.HighColorHex, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null list counts as zero items, so null and empty are equal. When the counts match and are
    /// nonzero, both lists are non-null, which makes the null-forgiving indexing below valid.
    /// </summary>
    private static bool StringListsEqual(
        IReadOnlyList<string>? left,
        IReadOnlyList<string>? right)
    {
        int leftCount = left?.Count ?? 0;
        int rightCount = right?.Count ?? 0;

        if (leftCount != rightCount)
        {
            return false;
        }

        for (int index = 0; index < leftCount; index++)
        {
            if (!string.Equals(left![index], right![index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Delegates to the general comparer with an absolute tolerance of 0.0001 per value.
    /// </summary>
    private static bool FloatDictionariesEqual(
        IReadOnlyDictionary<string, float>? left,
        IReadOnlyDictionary<string, float>? right)
    {
        return DictionariesEqual(
            left,
            right,
            static (current, other) => Math.Abs(current - other) <= 0.0001f);
    }

    /// <summary>
    /// Uses EqualityComparer&lt;TValue&gt;.Default, so exact equality for floats and longs alike.
    /// </summary>
    private static bool DictionariesEqual<TKey, TValue>(
        IReadOnlyDictionary<TKey, TValue>? left,
        IReadOnlyDictionary<TKey, TValue>? right)
        where TKey : notnull
    {
        return DictionariesEqual(left, right, EqualityComparer<TValue>.Default.Equals);
    }

    /// <summary>
    /// Counts are compared first, so null and empty both have count zero and are equal. With equal
    /// counts, finding every left key in right means the key sets match. A null value found in
    /// right is treated as a difference even when the left value is also null.
    /// </summary>
    private static bool DictionariesEqual<TKey, TValue>(
        IReadOnlyDictionary<TKey, TValue>? left,
        IReadOnlyDictionary<TKey, TValue>? right,
        Func<TValue, TValue, bool> valueComparer)
        where TKey : notnull
    {
        int leftCount = left?.Count ?? 0;
        int rightCount = right?.Count ?? 0;

        if (leftCount != rightCount)
        {
            return false;
        }

        // Returning early here also keeps the null-forgiving dereferences below from running on a
        // null dictionary.
        if (leftCount == 0)
        {
            return true;
        }

        foreach (KeyValuePair<TKey, TValue> entry in left!)
        {
            if (!right!.TryGetValue(entry.Key, out TValue? otherValue) || otherValue is null)
            {
                return false;
            }

            if (!valueComparer(entry.Value, otherValue))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Overlap test: true if any bit of target is set. With a None target it is always false, the
    /// same result HasChanged and Intersects give through their explicit guards.
    /// </summary>
    private static bool HasAny(
        AppSettingsFieldChanges changedFields,
        AppSettingsFieldChanges target) =>
        (changedFields & target) != AppSettingsFieldChanges.None;
}
