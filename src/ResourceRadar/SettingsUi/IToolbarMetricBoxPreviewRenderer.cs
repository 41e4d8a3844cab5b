/*
 * Draws toolbar metric-box previews onto a WPF Canvas: a palette-colored horizontal bar, a
 * single-series line area from a metric buffer, or a dual line area from two histories. It also
 * measures text width against a template and clears the drawing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ResourceRadar.SettingsUi;

internal interface IToolbarMetricBoxPreviewRenderer
{
    /// <summary>
    /// activeColorOverride is optional, and when omitted it defaults to null.
    /// </summary>
    void DrawHorizontalBar(Canvas canvas, float normalizedPercent, MetricColorPaletteSettings palette, Color? activeColorOverride = null);

    void DrawLineArea(Canvas canvas, Toolbar.MetricDataBuffer buffer, Color lineColor);

    void DrawDualLineArea(Canvas canvas, IReadOnlyList<float> firstHistory, IReadOnlyList<float> secondHistory, Color firstColor, Color secondColor);

    double MeasureAiUsageTextWidth(string measureSample, TextBlock template);

    void Clear();
}
