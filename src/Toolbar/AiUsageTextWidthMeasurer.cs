/*
 * Measures how wide a piece of text is when drawn on a single line with the font and
 * text-rendering settings of a template TextBlock. It reuses one off-screen TextBlock as a probe
 * and caches each result under a key built from the text and every template setting that is copied
 * onto the probe. Measure checks the cache first. On a miss it configures the probe, measures it
 * with no size limits, rounds the width up, adds padding and stores the result. Entries stay until
 * Clear is called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ResourceRadar.Toolbar;

internal sealed class AiUsageTextWidthMeasurer
{
    /// <summary>
    /// An unbounded size keeps the probe from wrapping or clipping, so DesiredSize reports the
    /// text's natural single-line width.
    /// </summary>
    private static readonly Size UnboundedMeasureSize = new(double.PositiveInfinity, double.PositiveInfinity);

    /// <summary>
    /// The probe is shared across calls, so every property it depends on must be reassigned on each
    /// miss. Otherwise a setting from an earlier call would carry over into the next measurement.
    /// </summary>
    private readonly TextBlock _probe = new();
    /// <summary>
    /// Grows by one entry per distinct key and has no eviction; only Clear empties it.
    /// </summary>
    private readonly Dictionary<MeasureCacheKey, double> _widthCache = new();

    /// <summary>
    /// Measures the rendered single-line text width from the XAML style template.
    /// Width caches must be cleared by the owner after font/theme changes.
    /// </summary>
    public double Measure(string text, TextBlock template)
    {
        var cacheKey = MeasureCacheKey.Create(text, template);
        if (_widthCache.TryGetValue(cacheKey, out double cachedWidth))
            return cachedWidth;

        _probe.Text = text;
        _probe.FontFamily = template.FontFamily;
        _probe.FontSize = template.FontSize;
        _probe.FontWeight = template.FontWeight;
        _probe.FontStyle = template.FontStyle;
        _probe.FontStretch = template.FontStretch;
        ApplyTextOptionsFromTemplate(template);

        _probe.Measure(UnboundedMeasureSize);
        // Example: a desired width of 57.3 rounds up to 58, then gets 2 added, giving 60.
        double width = Math.Ceiling(_probe.DesiredSize.Width) + 2;
        _widthCache[cacheKey] = width;
        return width;
    }

    public void Clear()
    {
        _widthCache.Clear();
    }

    private void ApplyTextOptionsFromTemplate(TextBlock template)
    {
        TextOptions.SetTextFormattingMode(_probe, TextOptions.GetTextFormattingMode(template));
        TextOptions.SetTextHintingMode(_probe, TextOptions.GetTextHintingMode(template));
        TextOptions.SetTextRenderingMode(_probe, TextOptions.GetTextRenderingMode(template));
        RenderOptions.SetClearTypeHint(_probe, RenderOptions.GetClearTypeHint(template));
    }

    /// <summary>
    /// FontFamily is keyed by its Source string, so separate FontFamily instances with the same
    /// source share a cache entry, and a null family keys as an empty string.
    /// </summary>
    private readonly record struct MeasureCacheKey(
        string Text,
        string FontFamilySource,
        double FontSize,
        FontWeight FontWeight,
        FontStyle FontStyle,
        FontStretch FontStretch,
        TextFormattingMode TextFormattingMode,
        TextHintingMode TextHintingMode,
        TextRenderingMode TextRenderingMode,
        ClearTypeHint ClearTypeHint)
    {
        public static MeasureCacheKey Create(string text, TextBlock template)
        {
            return new MeasureCacheKey(
                text,
                template.FontFamily?.Source ?? string.Empty,
                template.FontSize,
                template.FontWeight,
                template.FontStyle,
                template.FontStretch,
                TextOptions.GetTextFormattingMode(template),
                TextOptions.GetTextHintingMode(template),
                TextOptions.GetTextRenderingMode(template),
                RenderOptions.GetClearTypeHint(template));
        }
    }
}
