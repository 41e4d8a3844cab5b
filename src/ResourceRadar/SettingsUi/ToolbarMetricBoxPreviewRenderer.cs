/*
 * Draws preview graphics onto WPF canvases by delegating to a bar renderer, a line-area renderer
 * and a text-width measurer. Each draw call builds a new renderer instance before drawing, so
 * nothing carries over from an earlier draw. The measurer is kept for the renderer's lifetime
 * until Clear resets it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ResourceRadar.Toolbar;
using WpfColors = System.Windows.Media.Colors;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace ResourceRadar.SettingsUi;

internal sealed class ToolbarMetricBoxPreviewRenderer : IToolbarMetricBoxPreviewRenderer
{
    private HorizontalBarRenderer _barRenderer = new();
    private LineAreaRenderer _lineAreaRenderer = new();
    private readonly AiUsageTextWidthMeasurer _aiTextWidthMeasurer = new();

    public void DrawHorizontalBar(
        WpfCanvas canvas,
        float normalizedPercent,
        MetricColorPaletteSettings palette,
        Color? activeColorOverride = null)
    {
        // A fresh instance per call means the previous bar drawing's renderer state is discarded.
        _barRenderer = new HorizontalBarRenderer();
        _barRenderer.Draw(canvas, normalizedPercent, palette, activeColorOverride);
    }

    public void DrawLineArea(WpfCanvas canvas, MetricDataBuffer buffer, Color lineColor)
    {
        _lineAreaRenderer = new LineAreaRenderer();
        _lineAreaRenderer.Draw(canvas, buffer, lineColor);
    }

    public void DrawDualLineArea(
        WpfCanvas canvas,
        IReadOnlyList<float> firstHistory,
        IReadOnlyList<float> secondHistory,
        Color firstColor,
        Color secondColor)
    {
        // Both series go through DrawDualUniform on one new renderer, so they are drawn together
        // in a single call.
        _lineAreaRenderer = new LineAreaRenderer();
        _lineAreaRenderer.DrawDualUniform(
            canvas,
            firstHistory,
            secondHistory,
            firstColor,
            secondColor);
    }

    public double MeasureAiUsageTextWidth(string measureSample, TextBlock template)
    {
        return _aiTextWidthMeasurer.Measure(measureSample, template);
    }

    public void Clear()
    {
        _barRenderer = new HorizontalBarRenderer();
        _lineAreaRenderer = new LineAreaRenderer();
        // The measurer field is readonly, so it is cleared in place rather than replaced, unlike
        // the two renderers.
        _aiTextWidthMeasurer.Clear();
    }
}
