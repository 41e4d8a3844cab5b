namespace ResourceRadar.SettingsUi {
    /// <summary>
    /// Immutable preview row; as a record struct, equality compares all five fields.
    /// </summary>
    internal readonly record struct ToolbarMetricBoxPreviewTextRow(string Label, string Value, string Unit, bool IsAvailable, float RawSpeedValue);
    /// <summary>
    /// Carries a usage display object rather than preformatted text.
    /// </summary>
    internal readonly record struct ToolbarMetricBoxPreviewAiUsageRow(string Label, ResourceRadar.Toolbar.UsagePercentDisplay Usage);
}
