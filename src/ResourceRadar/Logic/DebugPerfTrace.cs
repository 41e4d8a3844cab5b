using System.Diagnostics;

namespace ResourceRadar;

/// <summary>
/// Compiles to a no-op in release builds. In DEBUG, trace output is contentless and opt-in
/// at the call site. It never reads or writes resource telemetry JSON contracts.
/// </summary>
internal static class DebugPerfTrace
{
    /// <summary>
    /// Always returns null, so a LogCompletion call given this stopwatch exits at its null check.
    /// </summary>
    internal static Stopwatch? StartStopwatch()
    {
        return null;
    }

    /// <summary>
    /// When DEBUG is not defined, calls and their argument evaluation are removed at the call site.
    /// </summary>
    [Conditional("DEBUG")]
    internal static void Log(string area, string message)
    {
        if (!string.IsNullOrWhiteSpace(area))
        {
            _ = string.IsNullOrWhiteSpace(message);
        }
    }

    [Conditional("DEBUG")]
    internal static void LogCompletion(string area, string operation, Stopwatch? stopwatch, string? detail = null)
    {
        if (stopwatch == null || string.IsNullOrWhiteSpace(area) || string.IsNullOrWhiteSpace(operation))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(detail))
        {
            string.Concat(", ", detail);
            return;
        }

        _ = string.Empty;
    }
}
