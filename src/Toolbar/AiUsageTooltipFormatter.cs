/*
 * Builds multi-line tooltip text for two usage windows, Claude's 5h and 7d or Codex's primary and
 * secondary, each showing its reset time or a hint that it starts after first use. Public
 * overloads supply the current UTC time, and internal overloads accept utcNow so results can be
 * computed for a fixed instant. A window with a known reset time gets a line with its local reset
 * time and the time remaining. A window with no reset time and no usage gets a start hint, and any
 * other window is left out. If both windows are unstarted, one combined hint replaces the
 * per-window lines; otherwise the lines appear under a "Resets:" header. BuildTooltip then returns
 * null when there is nothing to show, or appends a line saying whether used or remaining values
 * are displayed.
 */
using System.Collections.Generic;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar.Toolbar;

internal static class AiUsageTooltipFormatter
{
    /// <summary>
    /// Five hours in minutes; passed to the reset-time formatter as the window length.
    /// </summary>
    private const int ClaudeFiveHourWindowMinutes = 300;
    /// <summary>
    /// Seven days in minutes, 10080.
    /// </summary>
    private const int ClaudeSevenDayWindowMinutes = 7 * 24 * 60;

    public static string? FormatClaudeResetTooltip(ClaudeUsageSnapshot snapshot, bool showRemaining = false)
    {
        return FormatClaudeResetTooltip(snapshot, DateTime.UtcNow, showRemaining);
    }

    internal static string? FormatClaudeResetTooltip(ClaudeUsageSnapshot snapshot, DateTime utcNow, bool showRemaining = false)
    {
        List<string> lines = [];
        // The unstarted flags are computed up front because they control both each window's line
        // and whether one combined hint replaces all lines.
        bool fiveHourUnstarted = IsUnstartedClaudeWindow(snapshot.FiveHourResetsAt, snapshot.FiveHourUtilization);
        bool sevenDayUnstarted = IsUnstartedClaudeWindow(snapshot.SevenDayResetsAt, snapshot.SevenDayUtilization);
        AddClaudeResetOrStartLine(
            lines,
            "5h",
            snapshot.FiveHourResetsAt,
            ClaudeFiveHourWindowMinutes,
            utcNow,
            fiveHourUnstarted);
        AddClaudeResetOrStartLine(
            lines,
            "7d",
            snapshot.SevenDayResetsAt,
            ClaudeSevenDayWindowMinutes,
            utcNow,
            sevenDayUnstarted);
        List<string> hintLines = [];
        // In this case each window has already added its own start hint to lines; those are
        // discarded in favour of a single hint naming both windows.
        if (fiveHourUnstarted && sevenDayUnstarted)
        {
            hintLines.Add(UsageWindowStartHintFormatter.FormatStartAfterFirstUse("5h", "7d"));
        }
        else if (lines.Count > 0)
        {
            hintLines.Add("Resets:");
            hintLines.AddRange(lines);
        }

        return BuildTooltip(hintLines, showRemaining);
    }

    public static string? FormatCodexResetTooltip(CodexUsageSnapshot snapshot, bool showRemaining = false)
    {
        return FormatCodexResetTooltip(snapshot, DateTime.UtcNow, showRemaining, default(DateTime?));
    }

    internal static string? FormatCodexResetTooltip(CodexUsageSnapshot snapshot, DateTime utcNow, bool showRemaining = false)
    {
        return FormatCodexResetTooltip(snapshot, utcNow, showRemaining, default(DateTime?));
    }

    internal static string? FormatCodexResetTooltip(
        CodexUsageSnapshot snapshot,
        DateTime utcNow,
        bool showRemaining,
        DateTime? lastSuccessfulRefreshUtc)
    {
        // Window labels come from the snapshot, so the line text and the combined hint use
        // whatever names CodexWindowLabelFormatter derives.
        var labels = CodexWindowLabelFormatter.GetLabels(snapshot);
        var hintLines = new List<string>();
        var lines = new List<string>();
        bool primaryUnstarted = IsUnstartedCodexWindow(
            snapshot.PrimaryResetsAtUtc,
            snapshot.PrimaryUsedPercent);
        bool secondaryUnstarted = IsUnstartedCodexWindow(
            snapshot.SecondaryResetsAtUtc,
            snapshot.SecondaryUsedPercent);

        AddCodexResetOrStartLine(
            lines,
            labels.Primary,
            snapshot.PrimaryResetsAtUtc,
            snapshot.PrimaryWindowMinutes,
            utcNow,
            primaryUnstarted);

        AddCodexResetOrStartLine(
            lines,
            labels.Secondary,
            snapshot.SecondaryResetsAtUtc,
            snapshot.SecondaryWindowMinutes,
            utcNow,
            secondaryUnstarted);

        if (primaryUnstarted && secondaryUnstarted)
        {
            hintLines.Add(UsageWindowStartHintFormatter.FormatStartAfterFirstUse(labels.Primary, labels.Secondary));
        }
        else if (lines.Count > 0)
        {
            hintLines.Add("Resets:");
            hintLines.AddRange(lines);
        }

        return BuildTooltip(hintLines, showRemaining);
    }

    private static void AddCodexResetOrStartLine(
        List<string> lines,
        string label,
        DateTime? resetTimeUtc,
        int? windowMinutes,
        DateTime utcNow,
        bool isUnstarted)
    {
        // A known reset time takes priority. Without one, a line is added only when the window is
        // unstarted, so a window with usage but no reset time produces no line.
        if (resetTimeUtc.HasValue)
        {
        AddResetLine(lines, label, resetTimeUtc, windowMinutes, utcNow);
            return;
        }

        if (isUnstarted)
        {
            lines.Add(UsageWindowStartHintFormatter.FormatStartAfterFirstUse(label));
        }
    }

    private static void AddClaudeResetOrStartLine(
        List<string> lines,
        string label,
        DateTime? resetTimeUtc,
        int? windowMinutes,
        DateTime utcNow,
        bool isUnstarted)
    {
        if (resetTimeUtc.HasValue)
        {
            AddResetLine(lines, label, resetTimeUtc, windowMinutes, utcNow);
            return;
        }

        if (isUnstarted)
        {
            lines.Add(UsageWindowStartHintFormatter.FormatStartAfterFirstUse(label));
        }
    }

    private static void AddResetLine(List<string> lines, string label, DateTime? resetTimeUtc, int? windowMinutes, DateTime utcNow)
    {
        if (!resetTimeUtc.HasValue)
        {
            return;
        }

        // The reset is normalized to UTC before ToLocalTime so a value of any Kind ends up shown
        // in local time.
        DateTime normalizedReset = NormalizeUtc(resetTimeUtc.Value);
        lines.Add(
            $"{label}: {UsageResetTimeFormatter.FormatResetTime(normalizedReset.ToLocalTime(), windowMinutes)} ({FormatRemaining(normalizedReset, utcNow)})");
    }

    /// <summary>
    /// Appends the display-mode line to the caller's list, so the list passed in is modified.
    /// </summary>
    private static string? BuildTooltip(List<string> lines, bool showRemaining)
    {
        if (lines.Count == 0)
        {
            return null;
        }

        lines.Add($"Displayed Values: {(showRemaining ? "Remaining" : "Used")}");
        return string.Join(Environment.NewLine, lines);
    }

    private static bool IsUnstartedClaudeWindow(DateTime? resetTimeUtc, double utilization)
    {
        // Utilization of zero or below with no reset time counts as not started.
        return resetTimeUtc is null && utilization <= 0;
    }

    private static bool IsUnstartedCodexWindow(DateTime? resetTimeUtc, double? usedPercent)
    {
        // The pattern `is <= 0` fails on null, so a Codex window with an unknown percentage is
        // never treated as unstarted.
        return resetTimeUtc is null && usedPercent is <= 0;
    }

    private static string FormatRemaining(DateTime resetTimeUtc, DateTime utcNow)
    {
        DateTime normalizedReset = NormalizeUtc(resetTimeUtc);
        DateTime normalizedNow = NormalizeUtc(utcNow);
        // Partial minutes round up, and resets already in the past clamp to 0. Example: 90.2
        // minutes left becomes 91, shown as "1h 31m"; 1500 minutes becomes 1 day with 60 minutes
        // left, shown as "1d 1h 0m".
        int totalMinutes = Math.Max(0, (int)Math.Ceiling((normalizedReset - normalizedNow).TotalMinutes));

        if (totalMinutes < 60)
        {
            return $"{totalMinutes}m";
        }

        if (totalMinutes < 24 * 60)
        {
            int hours = totalMinutes / 60;
            int minutes = totalMinutes % 60;
            return $"{hours}h {minutes}m";
        }

        int days = totalMinutes / (24 * 60);
        int remainingMinutes = totalMinutes % (24 * 60);
        int remainingHours = remainingMinutes / 60;
        int remainingMinutesAfterHours = remainingMinutes % 60;
        return $"{days}d {remainingHours}h {remainingMinutesAfterHours}m";
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        // A value of Local or Unspecified Kind is converted with ToUniversalTime, which treats
        // Unspecified as local time.
        return value.Kind == DateTimeKind.Utc
            ? value
            : value.ToUniversalTime();
    }
}
