/*
 * Holds the data for one temperature-sensor choice on the settings screen, plus a small value type
 * that bundles the temperature display preferences with the metric color palette. The option item
 * receives all of its state through the constructor and exposes it only through read-only
 * properties, so any change means building a new item. Some of its properties are computed on
 * every read from the stored fields: the short state text, and the WPF Visibility values derived
 * from that text and from the option kind. The state text passes most status badges through
 * unchanged, but replaces the "Issue" badge with a word chosen from the option's reason.
 */
using System.Windows;

namespace ResourceRadar.SettingsUi;

/// <summary>
/// As a record struct it compares by value across all three members, so two instances with the same
/// flag, scale and palette are equal.
/// </summary>
internal readonly record struct SettingsTemperatureSensorDisplayOptions(
    bool DisplayTemperatureInFahrenheit,
    int MaxTemperatureScaleC,
    MetricColorPaletteSettings MetricColors);

internal sealed class SettingsTemperatureSensorOptionItem
{
    /// <summary>
    /// ResolveStateDisplay treats this exact badge text as a placeholder and replaces it with a
    /// word based on the option's reason.
    /// </summary>
    private const string IssueStatusBadge = "Issue";

    public SettingsTemperatureSensorOptionItem(
        ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind,
        SettingsTemperatureSensorOptionKind kind,
        string value,
        string display,
        bool isSelectable,
        bool isPublishable,
        SettingsTemperatureSensorOptionReason reason,
        ResourceRadar.Hardware.HardwareTemperatureSensorInventoryResultState inventoryState = ResourceRadar.Hardware.HardwareTemperatureSensorInventoryResultState.Unavailable,
        ResourceRadar.Hardware.HardwareTemperatureSensorSelectionState selectionState = ResourceRadar.Hardware.HardwareTemperatureSensorSelectionState.ManualUnavailable,
        ResourceRadar.Hardware.HardwareTemperatureSensorValueState valueState = ResourceRadar.Hardware.HardwareTemperatureSensorValueState.Unknown,
        ResourceRadar.Hardware.HardwareTemperatureSensorCacheState cacheState = ResourceRadar.Hardware.HardwareTemperatureSensorCacheState.Unknown,
        ResourceRadar.Hardware.HardwareTemperatureManualFailureReason manualFailureReason = ResourceRadar.Hardware.HardwareTemperatureManualFailureReason.None,
        ResourceRadar.Hardware.HardwareTemperaturePhysicalDomain physicalDomain = ResourceRadar.Hardware.HardwareTemperaturePhysicalDomain.Unknown,
        ResourceRadar.Hardware.HardwareTemperatureProviderKind providerKind = ResourceRadar.Hardware.HardwareTemperatureProviderKind.Unknown,
        float? currentValueC = null,
        string valueDisplay = "",
        string domainDisplay = "",
        string validationDisplay = "",
        string cacheDisplay = "",
        string label = "",
        string sourceOrHardwareDisplay = "",
        string statusBadge = "",
        string valueForegroundHex = "",
        bool isSelected = false)
    {
        MetricKind = metricKind;
        Kind = kind;
        // Value and Display are never null after construction, and Display is also the fallback
        // for Label and the result of ToString.
        Value = value ?? string.Empty;
        Display = display ?? string.Empty;
        // A null, empty or whitespace label falls back to Display; for example, label "  " with
        // display "CPU Package" gives Label "CPU Package".
        Label = string.IsNullOrWhiteSpace(label) ? Display : label;
        SourceOrHardwareDisplay = sourceOrHardwareDisplay ?? string.Empty;
        StatusBadge = statusBadge ?? string.Empty;
        // A null or blank hex falls back to the gray "#505050"; any other string is stored exactly
        // as given.
        ValueForegroundHex = string.IsNullOrWhiteSpace(valueForegroundHex) ? "#505050" : valueForegroundHex;
        IsSelected = isSelected;
        IsSelectable = isSelectable;
        IsPublishable = isPublishable;
        Reason = reason;
        InventoryState = inventoryState;
        SelectionState = selectionState;
        ValueState = valueState;
        CacheState = cacheState;
        ManualFailureReason = manualFailureReason;
        PhysicalDomain = physicalDomain;
        ProviderKind = providerKind;
        CurrentValueC = currentValueC;
        ValueDisplay = valueDisplay ?? string.Empty;
        DomainDisplay = domainDisplay ?? string.Empty;
        ValidationDisplay = validationDisplay ?? string.Empty;
        CacheDisplay = cacheDisplay ?? string.Empty;
    }

    public ResourceRadar.Hardware.HardwareTemperatureMetricKind MetricKind { get; }

    public SettingsTemperatureSensorOptionKind Kind { get; }

    public string Value { get; }

    public string Display { get; }

    public string Label { get; }

    public string SourceOrHardwareDisplay { get; }

    public string StatusBadge { get; }

    /// <summary>
    /// This is recomputed on each read from StatusBadge, Reason and ValidationDisplay, since all
    /// three are fixed at construction.
    /// </summary>
    public string StateDisplay => ResolveStateDisplay(this);

    /// <summary>
    /// Hidden, rather than Collapsed, keeps the element's layout space when there is no state text,
    /// so rows stay aligned.
    /// </summary>
    public Visibility StateVisibility => string.IsNullOrWhiteSpace(StateDisplay) ? Visibility.Hidden : Visibility.Visible;

    public string ValueForegroundHex { get; }

    public bool IsSelected { get; }

    public bool IsSelectable { get; }

    /// <summary>
    /// This mirrors IsSelectable and gives bindings an enabled flag without a separate stored
    /// field.
    /// </summary>
    public bool IsEnabled => IsSelectable;

    public bool IsPublishable { get; }

    /// <summary>
    /// The selector is shown only for Sensor and MissingSavedSelection options; every other kind
    /// hides it but keeps its space.
    /// </summary>
    public Visibility SelectorVisibility => Kind == SettingsTemperatureSensorOptionKind.Sensor ||
                                             Kind == SettingsTemperatureSensorOptionKind.MissingSavedSelection
                                                ? Visibility.Visible
                                                : Visibility.Hidden;

    public SettingsTemperatureSensorOptionReason Reason { get; }

    public ResourceRadar.Hardware.HardwareTemperatureSensorInventoryResultState InventoryState { get; }

    public ResourceRadar.Hardware.HardwareTemperatureSensorSelectionState SelectionState { get; }

    public ResourceRadar.Hardware.HardwareTemperatureSensorValueState ValueState { get; }

    public ResourceRadar.Hardware.HardwareTemperatureSensorCacheState CacheState { get; }

    public ResourceRadar.Hardware.HardwareTemperatureManualFailureReason ManualFailureReason { get; }

    public ResourceRadar.Hardware.HardwareTemperaturePhysicalDomain PhysicalDomain { get; }

    public ResourceRadar.Hardware.HardwareTemperatureProviderKind ProviderKind { get; }

    public float? CurrentValueC { get; }

    public string ValueDisplay { get; }

    public string DomainDisplay { get; }

    public string ValidationDisplay { get; }

    public string CacheDisplay { get; }

    /// <summary>
    /// A control that shows the item without a template displays the Display text.
    /// </summary>
    public override string ToString() => Display;

    private static string ResolveStateDisplay(SettingsTemperatureSensorOptionItem option)
    {
        // The comparison is ordinal and case-sensitive, so "issue" in lowercase is returned
        // unchanged. An empty badge returns empty text, which makes StateVisibility Hidden.
        if (!string.Equals(option.StatusBadge, IssueStatusBadge, System.StringComparison.Ordinal))
        {
            return option.StatusBadge;
        }

        // Both MissingSavedSelection and SensorMissing map to "Missing". Any reason not listed
        // falls back to ValidationDisplay when that has text, and otherwise to "Issue" itself.
        return option.Reason switch
        {
            SettingsTemperatureSensorOptionReason.MissingSavedSelection => "Missing",
            SettingsTemperatureSensorOptionReason.MissingSelectionKey => "Missing key",
            SettingsTemperatureSensorOptionReason.SensorMissing => "Missing",
            SettingsTemperatureSensorOptionReason.DuplicateStableKey => "Duplicate",
            SettingsTemperatureSensorOptionReason.InvalidValue => "Invalid",
            SettingsTemperatureSensorOptionReason.CachedValue => "Cached",
            SettingsTemperatureSensorOptionReason.StaleValue => "Stale",
            SettingsTemperatureSensorOptionReason.GpuSelectionMissing => "GPU required",
            SettingsTemperatureSensorOptionReason.GpuSelectionMismatch => "GPU mismatch",
            SettingsTemperatureSensorOptionReason.DomainIneligible => "Unsupported",
            SettingsTemperatureSensorOptionReason.InvalidSelectionKey => "Invalid key",
            SettingsTemperatureSensorOptionReason.InventoryTimedOut => "Timed out",
            SettingsTemperatureSensorOptionReason.InventoryFailed => "Failed",
            SettingsTemperatureSensorOptionReason.InventoryUnavailable => "Unavailable",
            SettingsTemperatureSensorOptionReason.InventoryInFlight => "Loading",
            _ => !string.IsNullOrWhiteSpace(option.ValidationDisplay) ? option.ValidationDisplay : IssueStatusBadge,
        };
    }
}
