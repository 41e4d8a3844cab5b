/*
 * Provides the real UTC clock behind IDiagnosticsClock and a helper that converts Local times to
 * UTC but only relabels Unspecified ones, without shifting them.
 */
using System.Management;

namespace ResourceRadar.Diagnostics;

internal sealed class DiagnosticsSystemClock : IDiagnosticsClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

internal static class DiagnosticsTimestamp
{
    public static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }
}
