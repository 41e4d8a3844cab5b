/*
 * Builds the report's .txt file name from the generation time, normalized to UTC and formatted
 * with the invariant culture.
 */
using System.Globalization;

namespace ResourceRadar.Diagnostics;

internal static class DiagnosticsReportFileName
{
    public static string Create(DateTime generatedAt)
    {
        DateTime normalized = DiagnosticsTimestamp.NormalizeUtc(generatedAt);
        // HH is the 24-hour clock, and the pattern contains no colons.
        return $"ResourceRadar-Diagnostics-{normalized.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.txt";
    }
}
