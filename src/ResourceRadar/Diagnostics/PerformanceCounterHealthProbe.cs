using System;
using System.Diagnostics;

namespace ResourceRadar.Diagnostics;

/// <summary>
/// Health of the local performance-counter registry hive, measured by attempting to touch the same
/// built-in counter categories the initial health snapshot asks about.  A corrupted counter
/// registry makes category reads throw even while the hive still reports a healthy status.
/// </summary>
internal sealed record PerformanceCounterHealthSnapshot(string CounterRegistryHealth)
{
    public static PerformanceCounterHealthSnapshot Unknown { get; } = new("unknown");
}

internal static class PerformanceCounterHealthProbe
{
    // The built-in perf-counter categories checked for existence.
    internal static readonly string[] ProbedCategories =
    {
        "Processor Information",
        "Memory",
        "PhysicalDisk",
        "Network Interface",
    };

    // One registry-entry API failure can be transient access contention; two or more mean the
    // counter registry itself throws for categories that exist in its hive listing.
    private const int CorruptionErrorThreshold = 2;

    internal static PerformanceCounterHealthSnapshot Probe()
    {
        var errorCount = 0;
        foreach (var category in ProbedCategories)
        {
            if (CategoryLookupThrew(category))
                errorCount++;
        }

        return new PerformanceCounterHealthSnapshot(
            InterpretCounterRegistryHealth(errorCount, ProbedCategories.Length));
    }

    internal static string InterpretCounterRegistryHealth(int errorCount, int probedCount)
    {
        // Guards against an empty category list, which would otherwise read as "healthy".
        if (probedCount <= 0)
            return "unknown";

        // The threshold is an absolute count, not a share of probedCount. With four categories, 0
        // throws gives "healthy", 1 gives "degraded" and 2 to 4 give "corrupted".
        if (errorCount >= CorruptionErrorThreshold)
            return "corrupted";

        return errorCount > 0 ? "degraded" : "healthy";
    }

    // An exception from PerformanceCounterCategory.Exists means the counter registry cannot
    // even list the entry.
    private static bool CategoryLookupThrew(string category)
    {
        try
        {
            // The boolean result is ignored. A category that is simply absent is not an error, and
            // only an exception counts.
            PerformanceCounterCategory.Exists(category);
            return false;
        }
        catch
        {
            return true;
        }
    }
}
