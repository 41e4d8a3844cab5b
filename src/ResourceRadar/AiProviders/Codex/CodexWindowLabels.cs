/*
 * Turns usage window lengths in minutes into short labels such as "5h" or "7d", falling back to
 * "Primary" or "Secondary" when the length is missing or not positive, and hands reset-time text
 * to UsageResetTimeFormatter.
 */
namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexWindowLabels(string Primary, string Secondary);

internal static class CodexWindowLabelFormatter
{
    public static CodexWindowLabels GetLabels(CodexUsageSnapshot snapshot)
        => new(
            Format(snapshot.PrimaryWindowMinutes, "Primary"),
            Format(snapshot.SecondaryWindowMinutes, "Secondary"));

    public static string FormatPrimary(int? windowMinutes) => Format(windowMinutes, "Primary");

    public static string FormatSecondary(int? windowMinutes) => Format(windowMinutes, "Secondary");

    public static string FormatResetTime(DateTime localResetTime, int? windowMinutes)
        => UsageResetTimeFormatter.FormatResetTime(localResetTime, windowMinutes);

    private static string Format(int? windowMinutes, string fallbackLabel)
    {
        if (!windowMinutes.HasValue || windowMinutes.Value <= 0)
            return fallbackLabel;

        // Day rule runs before hour rule, so 2880 gives "2d" not "48h"; 1500 is not whole days but
        // is 25 hours, giving "25h"; 90 gives "90m".
        return windowMinutes.Value switch
        {
            60 => "60m",
            300 => "5h",
            1440 => "24h",
            10080 => "7d",
            _ when windowMinutes.Value >= 2880 && windowMinutes.Value % 1440 == 0 => $"{windowMinutes.Value / 1440}d",
            _ when windowMinutes.Value >= 120 && windowMinutes.Value % 60 == 0 => $"{windowMinutes.Value / 60}h",
            _ => $"{windowMinutes.Value}m"
        };
    }
}
