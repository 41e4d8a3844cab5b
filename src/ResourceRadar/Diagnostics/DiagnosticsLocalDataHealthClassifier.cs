/*
 * Reduces a settings-save state and a local-data projection to a single health token: "degraded",
 * "healthy" or "unknown". ResolveHealth first runs the settings, app-data write and artifact
 * predicates below, and any one of them forces "degraded". Only after that does it fall back to
 * the projection's own LocalDataHealth token. Every string goes through SafeToken first, so blank,
 * overlong or oddly charactered input counts as "unknown" rather than as a problem.
 */
namespace ResourceRadar.Diagnostics;

internal static class DiagnosticsLocalDataHealthClassifier
{
    /// <summary>
    /// The checks short-circuit in order. For example, settingsSaveHealth "writeFailed" returns
    /// "degraded" without the artifacts being inspected.
    /// </summary>
    internal static string ResolveHealth(string settingsSaveHealth, DiagnosticsLocalDataProjection localData)
    {
        if (IsSettingsSaveProblem(settingsSaveHealth)
            || IsSettingsFileStateProblem(localData.SettingsFileHealth)
            || IsSettingsFileStateProblem(localData.SettingsTempState)
            || IsSettingsFileStateProblem(localData.SettingsBackupState)
            || IsAppDataWriteProblem(localData.AppDataWriteHealth)
            || IsStartupTraceProblem(localData.StartupTrace, localData.StartupTraceSummary)
            || IsHardwareTemperatureProblem(localData.HardwareTemperatureDiagnostics, localData.HardwareTemperatureSummary))
        {
            return "degraded";
        }

        var safeLocalDataHealth = SafeToken(localData.LocalDataHealth, "unknown");

        // A LocalDataHealth of "healthy" or "unknown" passes through unchanged. Any other token is
        // "degraded" only if it contains a problem word, so "corruptIndex" gives "degraded" while
        // "partial" gives "healthy".
        return safeLocalDataHealth is "healthy" or "unknown"
            ? safeLocalDataHealth
            : ContainsProblemToken(safeLocalDataHealth) ? "degraded" : "healthy";
    }

    /// <summary>
    /// States on the allow list are never a problem. Any other state is flagged only if it contains
    /// a problem word, so an unlisted neutral token such as "saving" is not flagged.
    /// </summary>
    internal static bool IsSettingsSaveProblem(string state)
    {
        return IsStateProblem(state, ["lastSaveSucceeded", "notObserved", "unknown"]);
    }

    internal static bool IsAppDataWriteProblem(string state)
    {
        return IsStateProblem(state, ["healthy", "notObserved", "unknown"]);
    }

    /// <summary>
    /// Only these two exact tokens count here. A state like "corrupt" is not flagged, even though
    /// ContainsProblemToken would match it.
    /// </summary>
    internal static bool IsSettingsFileStateProblem(string state)
    {
        var safeState = SafeToken(state, "unknown");

        return safeState is "permissionDenied" or "readFailed";
    }

    /// <summary>
    /// Exact, case-sensitive list of failing read statuses. "unknown", blank input and any unlisted
    /// token are not problems.
    /// </summary>
    internal static bool IsArtifactReadStatusProblem(string readStatus)
    {
        var safeReadStatus = SafeToken(readStatus, "unknown");

        return safeReadStatus is "permissionDenied"
            or "readFailed"
            or "unreadable"
            or "parseFailed"
            or "summaryParseFailed"
            or "summaryPartial"
            or "tooLarge"
            or "unsupportedSchema"
            or "unsafe";
    }

    internal static bool IsActionableStartupTraceSummaryStatus(string status)
    {
        var safeStatus = SafeToken(status, "unknown");

        return safeStatus is "partial" or "parseFailed" or "unreadable" or "tooLarge" or "unsupportedSchema" or "unsafe";
    }

    internal static bool HasUnsafeStartupTraceLines(DiagnosticsStartupTraceSummary summary)
    {
        return IsPositiveCountBucket(summary.SkippedUnsafeLineCountBucket);
    }

    internal static bool HasStartupTraceFailure(DiagnosticsStartupTraceSummary summary)
    {
        return string.Equals(SafeToken(summary.LatestSessionOutcome, "unknown"), "startupFailed", StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlike the startup-trace list, "partial" is not actionable for the hardware summary.
    /// </summary>
    internal static bool IsActionableHardwareTemperatureSummaryStatus(string status)
    {
        var safeStatus = SafeToken(status, "unknown");

        return safeStatus is "unreadable" or "parseFailed" or "tooLarge" or "unsupportedSchema" or "unsafe";
    }

    /// <summary>
    /// Only these three credential-related keys matter; any other key set to true is ignored.
    /// </summary>
    internal static bool HasUnsafeHardwareTemperatureRedactionFlags(DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        return HasTrueFlag(summary.RedactionFlags, ["credentialFilesRead", "tokensCollected", "credentialMaterialCollected"]);
    }

    private static bool IsStartupTraceProblem(DiagnosticsKnownArtifactMetadata metadata, DiagnosticsStartupTraceSummary summary)
    {
        return IsArtifactReadStatusProblem(metadata.ReadStatusBucket)
            || IsActionableStartupTraceSummaryStatus(summary.SummaryStatus)
            || HasStartupTraceFailure(summary)
            || HasUnsafeStartupTraceLines(summary);
    }

    private static bool IsHardwareTemperatureProblem(
        DiagnosticsKnownArtifactMetadata metadata,
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        return IsArtifactReadStatusProblem(metadata.ReadStatusBucket)
            || IsActionableHardwareTemperatureSummaryStatus(summary.SummaryStatus)
            || HasUnsafeHardwareTemperatureRedactionFlags(summary);
    }

    private static bool IsStateProblem(string state, IReadOnlyList<string> healthyValues)
    {
        var safeState = SafeToken(state, "unknown");

        foreach (var healthyValue in healthyValues)
        {
            if (string.Equals(safeState, healthyValue, StringComparison.Ordinal))
            {
                return false;
            }
        }

        // A state that is not on the allow list is flagged only when a problem word appears
        // anywhere within it.
        return ContainsProblemToken(safeState);
    }

    private static bool ContainsProblemToken(string value)
    {
        // This is a case-insensitive substring match, so both "ReadFailed" and "failover" match
        // "fail".
        return value.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || value.Contains("error", StringComparison.OrdinalIgnoreCase)
            || value.Contains("denied", StringComparison.OrdinalIgnoreCase)
            || value.Contains("corrupt", StringComparison.OrdinalIgnoreCase)
            || value.Contains("unavailable", StringComparison.OrdinalIgnoreCase)
            || value.Contains("degraded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only these exact bucket spellings count as positive. "0", "unknown" or a raw number such as
    /// "3" return false.
    /// </summary>
    private static bool IsPositiveCountBucket(string value)
    {
        return SafeToken(value, "unknown") is "1" or "1-5" or "2-5" or "6-20" or "over5" or "over20";
    }

    private static bool HasTrueFlag(string value, IReadOnlyList<string> allowedKeys)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Parses a comma-separated key=value list. For example, "tokensCollected=true,
        // other=false" returns true at the first entry.
        var entries = value.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var entry in entries)
        {
            var separatorIndex = entry.IndexOf('=');
            // Skips entries with no '=', an empty key ("=true") or an empty value ("key=").
            if (separatorIndex <= 0 || separatorIndex == entry.Length - 1)
            {
                continue;
            }

            // The split is at the first '=', so "a=b=c" gives the value "b=c". SafeToken rejects
            // '=' and turns that value into "unknown".
            var key = entry[..separatorIndex];
            var flagValue = entry[(separatorIndex + 1)..];

            // Both the key match and the lowercase "true" are case-sensitive, so "True" is not
            // flagged.
            if (ContainsAllowedKey(allowedKeys, key)
                && string.Equals(SafeToken(flagValue, "unknown"), "true", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsAllowedKey(IReadOnlyList<string> allowedKeys, string key)
    {
        foreach (var allowedKey in allowedKeys)
        {
            if (string.Equals(key, allowedKey, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the trimmed value only if it is nonblank, at most 64 characters long, and made only
    /// of letters, digits, '_', '-' and '.'. Otherwise it returns the fallback.
    /// char.IsLetterOrDigit also accepts non-ASCII Unicode letters and digits.
    /// </summary>
    private static string SafeToken(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        if (trimmed.Length > 64)
        {
            return fallback;
        }

        foreach (var item in trimmed)
        {
            if (!char.IsLetterOrDigit(item) && item != '_' && item != '-' && item != '.')
            {
                return fallback;
            }
        }

        return trimmed;
    }
}
