/*
 * Turns a settings diff into flags that say which parts of the toolbar window must be re-applied.
 * Initial sets every flag for the first full apply, and FromDiff sets only the flags whose
 * settings fields changed.
 */
namespace ResourceRadar;

/// <summary>
/// Which parts of the toolbar window a settings change has to re-apply.
/// </summary>
internal readonly record struct ToolbarWindowApplyActions(
    bool SyncActiveSettings,
    bool ApplyMetricPalette,
    bool ApplyPerMetricAppearance,
    bool ApplyWindowTopmost,
    bool ApplyMetricOrder,
    bool ApplyDisplayModes,
    bool ApplyMetricVisibility,
    bool ApplyLineAreaScaleState,
    bool UpdateClaudeSignInState,
    bool UpdateCodexSignInState,
    bool UpdateTempBufferFloors)
{
    /// <summary>
    /// Used when nothing has been applied yet, so every part of the window is applied once whatever
    /// the diff contains.
    /// </summary>
    public static ToolbarWindowApplyActions Initial { get; } = new(
        SyncActiveSettings: true,
        ApplyMetricPalette: true,
        ApplyPerMetricAppearance: true,
        ApplyWindowTopmost: true,
        ApplyMetricOrder: true,
        ApplyDisplayModes: true,
        ApplyMetricVisibility: true,
        ApplyLineAreaScaleState: true,
        UpdateClaudeSignInState: true,
        UpdateCodexSignInState: true,
        UpdateTempBufferFloors: true);

    /// <summary>
    /// Several flags listen to more than one field. For example, a diff that changes only
    /// MetricOrder sets ApplyMetricOrder and ApplyMetricVisibility, leaves ApplyDisplayModes unset,
    /// and sets SyncActiveSettings whenever HasChanges is true. Line-area scale is read from the
    /// toolbar domain flag rather than from a field mask.
    /// </summary>
    public static ToolbarWindowApplyActions FromDiff(AppSettingsDiff diff)
    {
        return new ToolbarWindowApplyActions(
            SyncActiveSettings: diff.HasChanges,
            ApplyMetricPalette: diff.Intersects(AppSettingsFieldChanges.MetricPalette),
            ApplyPerMetricAppearance: diff.Intersects(AppSettingsFieldChanges.MetricAppearance),
            ApplyWindowTopmost: diff.Intersects(AppSettingsFieldChanges.AlwaysOnTop),
            ApplyMetricOrder: diff.Intersects(AppSettingsFieldChanges.MetricOrder),
            ApplyDisplayModes: diff.Intersects(
                AppSettingsFieldChanges.MetricDisplayModes |
                AppSettingsFieldChanges.MetricVisibility |
                AppSettingsFieldChanges.SelectedDiskSource |
                AppSettingsFieldChanges.SelectedNetworkSource |
                AppSettingsFieldChanges.PreferredGpuSelection),
            ApplyMetricVisibility: diff.Intersects(
                AppSettingsFieldChanges.MetricVisibility |
                AppSettingsFieldChanges.MetricOrder),
            ApplyLineAreaScaleState: diff.Domains.Toolbar.LineAreaScale,
            UpdateClaudeSignInState: diff.Intersects(AppSettingsFieldChanges.ClaudeServiceEnabled),
            UpdateCodexSignInState: diff.Intersects(AppSettingsFieldChanges.CodexServiceEnabled),
            UpdateTempBufferFloors: diff.Intersects(AppSettingsFieldChanges.MaxTemperatureScale));
    }
}
