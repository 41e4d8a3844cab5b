/*
 * Turns an exception into a diagnostics error record whose category, code and message pass through
 * DiagnosticsRedactionGuard, with any null result replaced by "Unavailable". The stack trace is
 * reduced to at most twelve application frames with source paths removed, then redacted and capped
 * at 2048 characters.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace ResourceRadar.Diagnostics;

internal sealed class DiagnosticsErrorEntry
{
    private const int MaxStackTraceLength = 2048;

    public DateTime TimeUtc { get; init; }
    public DiagnosticsEventLevel Level { get; init; } = DiagnosticsEventLevel.Warning;
    public string Category { get; init; } = "Unknown";
    public string Code { get; init; } = "Unknown";
    public string Message { get; init; } = "Unavailable";
    public string ExceptionType { get; init; } = "Unavailable";
    public string StackTrace { get; init; } = "Unavailable";

    public static DiagnosticsErrorEntry FromException(
        DateTime time,
        DiagnosticsEventLevel level,
        string category,
        string code,
        Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        return new DiagnosticsErrorEntry
        {
            TimeUtc = DiagnosticsTimestamp.NormalizeUtc(time),
            Level = level,
            Category = SanitizeRequired(category),
            Code = SanitizeRequired(code),
            Message = SanitizeRequired(exception.Message),
            ExceptionType = exception.GetType().Name,
            StackTrace = SanitizeStackTrace(exception.StackTrace)
        };
    }

    /// <summary>
    /// A null or blank trace, a trace with no frames left after filtering, or a redaction result of
    /// null or exactly "redacted" all give "Unavailable".
    /// </summary>
    public static string SanitizeStackTrace(string stackTrace)
    {
        if (string.IsNullOrWhiteSpace(stackTrace))
        {
            return "Unavailable";
        }

        string[] frames = stackTrace
            .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Select(StripSourcePath)
            .Where(IsSafeStackFrame)
            .Take(12)
            .ToArray();
        if (frames.Length == 0)
        {
            return "Unavailable";
        }

        // Frames are joined with " | " and redacted as one string, not frame by frame.
        string value = DiagnosticsRedactionGuard.Sanitize(string.Join(" | ", frames)).Value;
        if (value is null || value == "redacted")
        {
            return "Unavailable";
        }

        // Truncation counts characters, so a trace of 3000 characters keeps its first 2048.
        return value.Length <= MaxStackTraceLength
            ? value
            : value[..MaxStackTraceLength];
    }

    private static string SanitizeRequired(string value)
    {
        return DiagnosticsRedactionGuard.Sanitize(value).Value ?? "Unavailable";
    }

    private static string StripSourcePath(string frame)
    {
        return Regex.Replace(frame.Trim(), @"\s+in\s+.*:line\s+\d+", string.Empty, RegexOptions.IgnoreCase);
    }

    private static bool IsSafeStackFrame(string frame)
    {
        return frame.Contains("ResourceRadar.", StringComparison.Ordinal) &&
            !frame.Contains(":\\", StringComparison.Ordinal) &&
            !frame.Contains(" at <0x", StringComparison.OrdinalIgnoreCase);
    }
}
