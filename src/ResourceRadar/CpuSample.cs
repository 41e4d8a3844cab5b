using System;

namespace ResourceRadar;

/// <summary>
/// A single overall CPU usage reading with the mode that produced it.
/// </summary>
public readonly struct CpuSample
{
    public CpuSample(
        float usagePercent,
        CpuMetricMode activeMode,
        bool isValid,
        DateTime timestampUtc)
    {
        UsagePercent = usagePercent;
        ActiveMode = activeMode;
        IsValid = isValid;
        TimestampUtc = timestampUtc;
    }

    public float UsagePercent { get; }

    public CpuMetricMode ActiveMode { get; }

    public bool IsValid { get; }

    public DateTime TimestampUtc { get; }

    /// <summary>
    /// Invalid readings report 0% and the current UTC time, so callers must check IsValid rather
    /// than trust the percentage.
    /// </summary>
    public static CpuSample Invalid(CpuMetricMode mode) =>
        new(0f, mode, isValid: false, timestampUtc: DateTime.UtcNow);
}
