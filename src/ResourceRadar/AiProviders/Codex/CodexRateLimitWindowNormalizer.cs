/*
 * Reorders a pair of rate-limit windows so the 300-minute window comes first and the 10,080-minute
 * one second, and decides whether a projected reset time should be kept. The reset check drops a
 * reset that falls exactly one window length after the observation time on a window with no usage.
 * Both public methods are pure and keep no state.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexRateLimitWindowNormalizer
{
    internal const int FiveHourWindowMinutes = 300;
    internal const int SevenDayWindowMinutes = 10_080;
    private static readonly TimeSpan SyntheticResetTolerance = TimeSpan.FromSeconds(1);

    /// <summary>
    /// For example, a primary of 10,080 and a secondary of 300 come back swapped, while a primary
    /// of 10,080 with a secondary of 60 gives (default, primary), dropping the 60-minute window. If
    /// neither window is known, the pair is returned untouched.
    /// </summary>
    public static (CodexRateLimitWindowData Primary, CodexRateLimitWindowData Secondary) NormalizeKnownWindows(
        CodexRateLimitWindowData primary,
        CodexRateLimitWindowData secondary)
    {
        if (!IsKnownWindow(primary, FiveHourWindowMinutes) &&
            !IsKnownWindow(primary, SevenDayWindowMinutes) &&
            !IsKnownWindow(secondary, FiveHourWindowMinutes) &&
            !IsKnownWindow(secondary, SevenDayWindowMinutes))
        {
            return (primary, secondary);
        }

        var normalizedPrimary = default(CodexRateLimitWindowData);
        var normalizedSecondary = default(CodexRateLimitWindowData);

        // If both windows are 300 minutes, the primary wins and the other is discarded.
        if (IsKnownWindow(primary, FiveHourWindowMinutes))
        {
            normalizedPrimary = primary;
        }
        else if (IsKnownWindow(secondary, FiveHourWindowMinutes))
        {
            normalizedPrimary = secondary;
        }

        if (IsKnownWindow(primary, SevenDayWindowMinutes))
        {
            normalizedSecondary = primary;
        }
        else if (IsKnownWindow(secondary, SevenDayWindowMinutes))
        {
            normalizedSecondary = secondary;
        }

        return (normalizedPrimary, normalizedSecondary);
    }

    public static DateTime? NormalizeProjectedResetTime(
        CodexCanonicalRateLimitWindow? window,
        DateTime? observedAtUtc,
        DateTime? readAtUtc)
    {
        if (window is null)
        {
            return null;
        }

        // The observation time is preferred and the read time is the fallback.
        var referenceAtUtc = observedAtUtc ?? readAtUtc;
        return IsSyntheticUnstartedReset(window, referenceAtUtc)
            ? null
            : window.ResetsAtUtc;
    }

    private static bool IsSyntheticUnstartedReset(
        CodexCanonicalRateLimitWindow window,
        DateTime? referenceAtUtc)
    {
        // Any usage above zero, a missing reset or reference time, or an unrecognized duration
        // keeps the real reset.
        if (window.UsedPercent > 0 ||
            !window.ResetsAtUtc.HasValue ||
            !referenceAtUtc.HasValue ||
            !IsKnownWindowDuration(window.WindowDurationMins))
        {
            return false;
        }

        var syntheticResetAtUtc = NormalizeUtc(referenceAtUtc.Value)
            .AddMinutes(window.WindowDurationMins);
        var normalizedResetAtUtc = NormalizeUtc(window.ResetsAtUtc.Value);
        // For example, an observation at 12:00:00Z on a 300-minute window with a reset at
        // 17:00:00.5Z is 0.5 s off, within the 1 s tolerance, so the reset is dropped; a reset at
        // 16:30Z is kept.
        return (normalizedResetAtUtc - syntheticResetAtUtc).Duration() <= SyntheticResetTolerance;
    }

    private static bool IsKnownWindow(CodexRateLimitWindowData window, int expectedWindowMinutes)
    {
        return window.HasUsageData && window.WindowMinutes == expectedWindowMinutes;
    }

    private static bool IsKnownWindowDuration(int windowMinutes)
    {
        return windowMinutes is FiveHourWindowMinutes or SevenDayWindowMinutes;
    }

    /// <summary>
    /// Local and Unspecified values both go through ToUniversalTime, so an Unspecified value is
    /// read as local time.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Utc
            ? value
            : value.ToUniversalTime();
    }
}
