/*
 * Holds a usage reading ready for display: whether it is available, the clamped used percent, the
 * percent shown and the bar fill. It also derives a 0–1 bar fraction and text, which reads "--"
 * when unavailable.
 */
namespace ResourceRadar.Toolbar;

internal readonly record struct UsagePercentDisplay(
    bool IsAvailable,
    float UsedPercent,
    float DisplayPercent,
    float BarFillPercent)
{
    public static UsagePercentDisplay Unavailable { get; } = new(
        IsAvailable: false,
        UsedPercent: 0f,
        DisplayPercent: 0f,
        BarFillPercent: 0f);

    public float NormalizedBarPercent => Math.Clamp(BarFillPercent / 100f, 0f, 1f);

    public string Text => IsAvailable
        ? DisplayPercent.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%"
        : "--";
}
