/*
 * Groups one appearance entry per toolbar metric and produces a normalized copy in which each
 * metric gets its own fallback title and line-area colors. Most metrics share the gray title
 * background and white title font. The Claude and Codex entries use their own title backgrounds,
 * and Claude also uses a black title font. Only Disk and Network pass a secondary line-area
 * default. MetricAppearanceEntry.CloneNormalized therefore clears the secondary color of every
 * other metric.
 */
namespace ResourceRadar;

public sealed class PerMetricAppearanceSettings
{
    private const string DefaultTitleBackgroundColorHex = "#505050";
    private const string DefaultTitleFontColorHex = "#FFFFFF";

    public MetricAppearanceEntry Cpu { get; set; } = new();

    public MetricAppearanceEntry CpuTemp { get; set; } = new();

    public MetricAppearanceEntry Ram { get; set; } = new();

    public MetricAppearanceEntry Gpu { get; set; } = new();

    public MetricAppearanceEntry GpuTemp { get; set; } = new();

    public MetricAppearanceEntry Disk { get; set; } = new();

    public MetricAppearanceEntry Network { get; set; } = new();

    public MetricAppearanceEntry Claude { get; set; } = new();

    public MetricAppearanceEntry Codex { get; set; } = new();

    public PerMetricAppearanceSettings CloneNormalized()
    {
        // Disk and Network swap the same two colors between their primary and secondary line
        // areas.
        return new PerMetricAppearanceSettings
        {
            Cpu = Normalize(Cpu, DefaultTitleBackgroundColorHex, DefaultTitleFontColorHex, "#2288FF", string.Empty),
            CpuTemp = Normalize(CpuTemp, DefaultTitleBackgroundColorHex, DefaultTitleFontColorHex, "#FF7848", string.Empty),
            Ram = Normalize(Ram, DefaultTitleBackgroundColorHex, DefaultTitleFontColorHex, "#B478FF", string.Empty),
            Gpu = Normalize(Gpu, DefaultTitleBackgroundColorHex, DefaultTitleFontColorHex, "#00D8B0", string.Empty),
            GpuTemp = Normalize(GpuTemp, DefaultTitleBackgroundColorHex, DefaultTitleFontColorHex, "#FF4A82", string.Empty),
            Disk = Normalize(Disk, DefaultTitleBackgroundColorHex, DefaultTitleFontColorHex, "#FF3C3C", "#00FF64"),
            Network = Normalize(Network, DefaultTitleBackgroundColorHex, DefaultTitleFontColorHex, "#00FF64", "#FF3C3C"),
            Claude = Normalize(Claude, "#D97757", "#000000", "#FF8C00", string.Empty),
            Codex = Normalize(Codex, "#0D6EFD", DefaultTitleFontColorHex, "#00D090", string.Empty)
        };
    }

    /// <summary>
    /// A null entry is replaced by an empty one, so every metric still comes back with fully
    /// defaulted colors.
    /// </summary>
    private static MetricAppearanceEntry Normalize(
        MetricAppearanceEntry? entry,
        string defaultTitleBackgroundColorHex,
        string defaultTitleFontColorHex,
        string defaultLineAreaColorHex,
        string defaultSecondaryLineAreaColorHex)
    {
        return (entry ?? new MetricAppearanceEntry()).CloneNormalized(
            defaultTitleBackgroundColorHex,
            defaultTitleFontColorHex,
            defaultLineAreaColorHex,
            defaultSecondaryLineAreaColorHex);
    }
}
