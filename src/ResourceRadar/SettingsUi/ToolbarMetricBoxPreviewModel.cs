/*
 * Builds the immutable data behind one toolbar metric box preview in settings. Both Create
 * overloads funnel into the full one, which picks a preview kind from the metric key and display
 * mode and replaces blank or null inputs with per-metric defaults. Source state is collapsed to
 * three outcomes, and the bar percent is clamped. The two computed properties then tell the view
 * whether to show a source prompt or a two-series line chart.
 */
using ResourceRadar.Toolbar;

namespace ResourceRadar.SettingsUi;

/// <summary>
/// Construct through Create rather than directly, because only Create applies the defaults,
/// clamping and null replacement that the view relies on.
/// </summary>
internal sealed record ToolbarMetricBoxPreviewModel(
    ToolbarMetricKey MetricKey,
    ToolbarMetricBoxPreviewKind PreviewKind,
    bool IsVisible,
    string TitleText,
    string TitleBackgroundHex,
    string TitleForegroundHex,
    string LineAreaColorHex,
    string SecondaryLineAreaColorHex,
    MetricColorPaletteSettings MetricColors,
    ToolbarMetricBoxPreviewSourceState SourceState,
    string BarValueText,
    float BarNormalizedPercent,
    bool IsBarValueAvailable,
    IReadOnlyList<ToolbarMetricBoxPreviewTextRow> TextRows,
    MetricDataBuffer? LineAreaBuffer,
    IReadOnlyList<float> DualLineAreaPrimaryHistory,
    IReadOnlyList<float> DualLineAreaSecondaryHistory,
    IReadOnlyList<ToolbarMetricBoxPreviewAiUsageRow> AiUsageRows)
{
    /// <summary>
    /// Overload for callers that have no live values: the bar shows the unavailable text at 0 and
    /// is marked unavailable, and every row list and history is empty.
    /// </summary>
    public static ToolbarMetricBoxPreviewModel Create(
        ToolbarMetricKey metricKey,
        bool isVisible,
        MetricDisplayMode displayMode,
        string titleText,
        string titleBackgroundHex,
        string titleForegroundHex,
        string lineAreaColorHex,
        string secondaryLineAreaColorHex,
        MetricColorPaletteSettings metricColors,
        ToolbarMetricBoxPreviewSourceState sourceState)
    {
        // Delegates so that these empty values pass through the same normalization as live data.
        return Create(
            metricKey,
            isVisible,
            displayMode,
            titleText,
            titleBackgroundHex,
            titleForegroundHex,
            lineAreaColorHex,
            secondaryLineAreaColorHex,
            metricColors,
            sourceState,
            UsagePercentDisplay.Unavailable.Text,
            0f,
            false,
            Array.Empty<ToolbarMetricBoxPreviewTextRow>(),
            null,
            Array.Empty<float>(),
            Array.Empty<float>(),
            Array.Empty<ToolbarMetricBoxPreviewAiUsageRow>());
    }

    public static ToolbarMetricBoxPreviewModel Create(
        ToolbarMetricKey metricKey,
        bool isVisible,
        MetricDisplayMode displayMode,
        string titleText,
        string titleBackgroundHex,
        string titleForegroundHex,
        string lineAreaColorHex,
        string secondaryLineAreaColorHex,
        MetricColorPaletteSettings metricColors,
        ToolbarMetricBoxPreviewSourceState sourceState,
        string barValueText,
        float barNormalizedPercent,
        bool isBarValueAvailable,
        IReadOnlyList<ToolbarMetricBoxPreviewTextRow> textRows,
        MetricDataBuffer? lineAreaBuffer,
        IReadOnlyList<float> dualLineAreaPrimaryHistory,
        IReadOnlyList<float> dualLineAreaSecondaryHistory,
        IReadOnlyList<ToolbarMetricBoxPreviewAiUsageRow> aiUsageRows)
    {
        // The kind depends only on key and mode, so AI keys always get their own layout whatever
        // mode was chosen.
        ToolbarMetricBoxPreviewKind previewKind = ResolvePreviewKind(metricKey, displayMode);
        // A null palette is replaced by a default-constructed one before CloneNormalized, so the
        // stored palette is never null.
        MetricColorPaletteSettings effectiveMetricColors = (metricColors ?? new MetricColorPaletteSettings())
            .CloneNormalized();

        // Each hex color falls back to its metric's default. A blank bar text becomes the
        // unavailable text, and the percent is clamped, so 1.4 is stored as 1 and -0.2 as 0. Null
        // lists become empty arrays, while a null line buffer is kept as null.
        return new ToolbarMetricBoxPreviewModel(
            metricKey,
            previewKind,
            isVisible,
            ResolveTitle(metricKey, titleText),
            MetricColorPaletteSettings.NormalizeHexColor(
                titleBackgroundHex,
                GetDefaultTitleBackground(metricKey)),
            MetricColorPaletteSettings.NormalizeHexColor(
                titleForegroundHex,
                GetDefaultTitleForeground(metricKey)),
            MetricColorPaletteSettings.NormalizeHexColor(
                lineAreaColorHex,
                GetDefaultLineAreaColor(metricKey)),
            ResolveSecondaryLineAreaColor(metricKey, secondaryLineAreaColorHex),
            effectiveMetricColors,
            NormalizeSourceState(metricKey, sourceState),
            string.IsNullOrWhiteSpace(barValueText)
                ? UsagePercentDisplay.Unavailable.Text
                : barValueText,
            Math.Clamp(barNormalizedPercent, 0f, 1f),
            isBarValueAvailable,
            textRows ?? Array.Empty<ToolbarMetricBoxPreviewTextRow>(),
            lineAreaBuffer,
            dualLineAreaPrimaryHistory ?? Array.Empty<float>(),
            dualLineAreaSecondaryHistory ?? Array.Empty<float>(),
            aiUsageRows ?? Array.Empty<ToolbarMetricBoxPreviewAiUsageRow>());
    }

    /// <summary>
    /// GPU is a source-bearing key but is left out here, so a missing GPU source does not trigger
    /// the prompt.
    /// </summary>
    public bool UsesSourcePrompt =>
        SourceState == ToolbarMetricBoxPreviewSourceState.Missing
        && (MetricKey == ToolbarMetricKey.Disk || MetricKey == ToolbarMetricKey.Network);

    /// <summary>
    /// Disk and Network in line mode plot two series, read from the two dual histories rather than
    /// from LineAreaBuffer.
    /// </summary>
    public bool UsesDualSeriesLineArea =>
        PreviewKind == ToolbarMetricBoxPreviewKind.LineArea
        && (MetricKey == ToolbarMetricKey.Disk || MetricKey == ToolbarMetricKey.Network);

    private static ToolbarMetricBoxPreviewKind ResolvePreviewKind(
        ToolbarMetricKey metricKey,
        MetricDisplayMode displayMode)
    {
        // Checked first, so Claude or Codex with LineArea mode still yields AiTwoBar.
        if (metricKey is ToolbarMetricKey.Claude or ToolbarMetricKey.Codex)
        {
            return ToolbarMetricBoxPreviewKind.AiTwoBar;
        }

        if (displayMode == MetricDisplayMode.LineArea)
        {
            return ToolbarMetricBoxPreviewKind.LineArea;
        }

        // Reached only outside line mode: Disk in LineArea gives LineArea, while Disk in any other
        // mode gives Text.
        if (metricKey is ToolbarMetricKey.Network or ToolbarMetricKey.Disk)
        {
            return ToolbarMetricBoxPreviewKind.Text;
        }

        // Every other key outside line mode, such as Cpu or Ram, draws a bar.
        return ToolbarMetricBoxPreviewKind.Bar;
    }

    private static ToolbarMetricBoxPreviewSourceState NormalizeSourceState(
        ToolbarMetricKey metricKey,
        ToolbarMetricBoxPreviewSourceState sourceState)
    {
        // Only GPU, Disk and Network have a selectable source.
        bool isGpu = metricKey == ToolbarMetricKey.Gpu;
        bool isSourceKey = isGpu || metricKey is ToolbarMetricKey.Disk or ToolbarMetricKey.Network;
        if (!isSourceKey)
        {
            // Other keys ignore the caller's value entirely.
            return ToolbarMetricBoxPreviewSourceState.NotApplicable;
        }

        // Any value other than Selected, including NotApplicable passed for a source key, counts
        // as Missing.
        if (sourceState != ToolbarMetricBoxPreviewSourceState.Selected)
        {
            return ToolbarMetricBoxPreviewSourceState.Missing;
        }

        return ToolbarMetricBoxPreviewSourceState.Selected;
    }

    private static string ResolveTitle(ToolbarMetricKey metricKey, string? rawTitle)
    {
        // A title that normalizes to an empty string falls back to the metric's short default.
        string title = MetricAppearanceEntry.NormalizeTitleName(rawTitle);
        return title.Length > 0 ? title : GetDefaultTitle(metricKey);
    }

    private static string GetDefaultTitle(ToolbarMetricKey metricKey)
    {
        // Keys without a case use their enum name as the title.
        return metricKey switch
        {
            ToolbarMetricKey.Cpu => "CPU",
            ToolbarMetricKey.CpuTemp => "CTP",
            ToolbarMetricKey.Ram => "RAM",
            ToolbarMetricKey.Gpu => "GPU",
            ToolbarMetricKey.GpuTemp => "GTP",
            ToolbarMetricKey.Network => "NET",
            ToolbarMetricKey.Disk => "DRV",
            ToolbarMetricKey.Claude => "CLD",
            ToolbarMetricKey.Codex => "CDX",
            _ => metricKey.ToString(),
        };
    }

    private static string GetDefaultTitleBackground(ToolbarMetricKey metricKey)
    {
        // Only the two AI keys get brand-colored title backgrounds, and every other key shares one
        // gray.
        return metricKey switch
        {
            ToolbarMetricKey.Claude => "#D97757",
            ToolbarMetricKey.Codex => "#0D6EFD",
            _ => "#505050",
        };
    }

    private static string GetDefaultTitleForeground(ToolbarMetricKey metricKey)
    {
        // Claude is the only key whose default title text is black.
        return metricKey == ToolbarMetricKey.Claude ? "#000000" : "#FFFFFF";
    }

    private static string GetDefaultLineAreaColor(ToolbarMetricKey metricKey)
    {
        // Keys without a case reuse the CPU color.
        return metricKey switch
        {
            ToolbarMetricKey.Cpu => "#2288FF",
            ToolbarMetricKey.CpuTemp => "#FF7848",
            ToolbarMetricKey.Ram => "#B478FF",
            ToolbarMetricKey.Gpu => "#00D8B0",
            ToolbarMetricKey.GpuTemp => "#FF4A82",
            ToolbarMetricKey.Network => "#00FF64",
            ToolbarMetricKey.Disk => "#FF3C3C",
            ToolbarMetricKey.Claude => "#FF8C00",
            ToolbarMetricKey.Codex => "#00D090",
            _ => "#2288FF",
        };
    }

    private static string ResolveSecondaryLineAreaColor(ToolbarMetricKey metricKey, string? rawHex)
    {
        // Network and Disk swap each other's primary colors as their second series color, so the
        // two lines stay distinguishable.
        string fallback = metricKey switch
        {
            ToolbarMetricKey.Network => "#FF3C3C",
            ToolbarMetricKey.Disk => "#00FF64",
            _ => string.Empty,
        };

        // Keys without a second series always get an empty string, and rawHex is ignored for them.
        return fallback.Length == 0
            ? string.Empty
            : MetricColorPaletteSettings.NormalizeHexColor(rawHex, fallback);
    }
}
