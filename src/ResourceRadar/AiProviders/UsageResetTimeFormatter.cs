using System.Globalization;

namespace ResourceRadar.AiProviders;

/// <summary>
/// Formats when a usage window resets: the time of day for windows of a day or less, weekday and time for longer ones.
/// </summary>
internal static class UsageResetTimeFormatter
{
    private const int MinutesPerDay = 24 * 60;

    public static string FormatResetTime(DateTime localResetTime, int? windowMinutes)
    {
        var format = windowMinutes is > MinutesPerDay ? "ddd HH:mm" : "HH:mm";
        return localResetTime.ToString(format, CultureInfo.CurrentCulture);
    }

    public static string FormatResetSlot(string label, DateTime? resetTimeUtc, int? windowMinutes)
    {
        if (!resetTimeUtc.HasValue)
        {
            return $"{label}: --";
        }

        var utc = DateTime.SpecifyKind(resetTimeUtc.Value, DateTimeKind.Utc);
        return $"{label}: resets {FormatResetTime(utc.ToLocalTime(), windowMinutes)}";
    }
}
