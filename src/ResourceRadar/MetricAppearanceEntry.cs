/*
 * Holds one metric's appearance overrides, a short title and hex colors, and builds normalized
 * copies without changing the original. CloneNormalized gives the title and line colors
 * caller-supplied defaults. It leaves the Low, Medium, Orange and High colors empty when they are
 * invalid. ResolveMetricColorPalette then fills each empty level from the shared palette
 * separately, so one metric can override a single level and inherit the rest.
 */
using System;

namespace ResourceRadar;

public sealed class MetricAppearanceEntry
{
    /// <summary>
    /// Titles are cut to this many characters after trimming.
    /// </summary>
    private const int MaxTitleNameLength = 3;

    public string TitleName { get; set; } = string.Empty;

    public string TitleFontColorHex { get; set; } = string.Empty;

    public string TitleBackgroundColorHex { get; set; } = string.Empty;

    public string LowColorHex { get; set; } = string.Empty;

    public string MediumColorHex { get; set; } = string.Empty;

    public string OrangeColorHex { get; set; } = string.Empty;

    public string HighColorHex { get; set; } = string.Empty;

    public string LineAreaColorHex { get; set; } = string.Empty;

    public string SecondaryLineAreaColorHex { get; set; } = string.Empty;

    /// <summary>
    /// Null or whitespace gives an empty title. Anything else is trimmed and then truncated; for
    /// example, "  Temp " becomes "Tem".
    /// </summary>
    public static string NormalizeTitleName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string trimmed = value.Trim();
        return trimmed.Length > MaxTitleNameLength
            ? trimmed.Substring(0, MaxTitleNameLength)
            : trimmed;
    }

    // Per-metric Low/Medium/Orange/High colors override the shared palette; empty ones inherit it.
    public MetricColorPaletteSettings ResolveMetricColorPalette(MetricColorPaletteSettings? palette)
    {
        // The shared palette is normalized first, so an invalid shared color becomes its built-in
        // default before it serves as a fallback here.
        MetricColorPaletteSettings shared = (palette ?? new MetricColorPaletteSettings()).CloneNormalized();
        // The unavailable color always comes from the shared palette, because an entry has no
        // override for it.
        return new MetricColorPaletteSettings
        {
            LowColorHex = MetricColorPaletteSettings.NormalizeHexColor(LowColorHex, shared.LowColorHex),
            MediumColorHex = MetricColorPaletteSettings.NormalizeHexColor(MediumColorHex, shared.MediumColorHex),
            OrangeColorHex = MetricColorPaletteSettings.NormalizeHexColor(OrangeColorHex, shared.OrangeColorHex),
            HighColorHex = MetricColorPaletteSettings.NormalizeHexColor(HighColorHex, shared.HighColorHex),
            UnavailableColorHex = shared.UnavailableColorHex
        };
    }

    internal MetricAppearanceEntry CloneNormalized(
        string defaultTitleBackgroundColorHex,
        string defaultTitleFontColorHex,
        string defaultLineAreaColorHex,
        string defaultSecondaryLineAreaColorHex)
    {
        // The four level colors fall back to empty rather than to a default, which keeps "no
        // override" visible to ResolveMetricColorPalette. An empty default for the secondary line
        // area clears that color even if a valid value was stored; otherwise an invalid stored
        // value takes the default.
        return new MetricAppearanceEntry
        {
            TitleName = NormalizeTitleName(TitleName),
            TitleFontColorHex = MetricColorPaletteSettings.NormalizeHexColor(TitleFontColorHex, defaultTitleFontColorHex),
            TitleBackgroundColorHex = MetricColorPaletteSettings.NormalizeHexColor(TitleBackgroundColorHex, defaultTitleBackgroundColorHex),
            LowColorHex = MetricColorPaletteSettings.NormalizeHexColor(LowColorHex, string.Empty),
            MediumColorHex = MetricColorPaletteSettings.NormalizeHexColor(MediumColorHex, string.Empty),
            OrangeColorHex = MetricColorPaletteSettings.NormalizeHexColor(OrangeColorHex, string.Empty),
            HighColorHex = MetricColorPaletteSettings.NormalizeHexColor(HighColorHex, string.Empty),
            LineAreaColorHex = MetricColorPaletteSettings.NormalizeHexColor(LineAreaColorHex, defaultLineAreaColorHex),
            SecondaryLineAreaColorHex = defaultSecondaryLineAreaColorHex.Length == 0
                ? string.Empty
                : MetricColorPaletteSettings.NormalizeHexColor(SecondaryLineAreaColorHex, defaultSecondaryLineAreaColorHex)
        };
    }
}
