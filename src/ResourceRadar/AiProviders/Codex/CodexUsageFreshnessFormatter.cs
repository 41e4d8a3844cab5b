/*
 * Builds the user-facing text that describes Codex quota reads: a failure marker, the two settings
 * timestamps, which read path produced the data, and a hint when token activity is newer than the
 * last rate-limit snapshot. Every timestamp is normalized to UTC and then shown in local time in
 * the invariant "ddd HH:mm:ss" form. Strings that may carry credentials are replaced before
 * display. Also defines two small option records: a read scope with an optional switch boundary,
 * and refresh options that Merge can combine.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Codex
{
    internal static class CodexUsageFreshnessFormatter
    {
        public static string? BuildSourceText(
            CodexUsageSnapshot snapshot,
            DateTime? lastSuccessfulRefreshUtc,
            CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome = default)
        {
            // A failed authoritative read wins over everything else, whether or not a snapshot is
            // held.
            if (authoritativeReadOutcome.HasFailure)
            {
                return "Last read failed";
            }

            if (!snapshot.HasUsageData)
            {
                return null;
            }

            return null;
        }

        public static string? BuildSettingsTimestampText(
            DateTime? lastCheckedUtc,
            DateTime? lastSuccessfulRefreshUtc)
        {
            // Normalization converts Local and Unspecified kinds, so values of mixed origin
            // compare and format consistently.
            var normalizedLastChecked = lastCheckedUtc.HasValue
                ? NormalizeUtc(lastCheckedUtc.Value)
                : (DateTime?)null;
            var normalizedLastSuccessful = lastSuccessfulRefreshUtc.HasValue
                ? NormalizeUtc(lastSuccessfulRefreshUtc.Value)
                : (DateTime?)null;

            // Always two lines, each with a placeholder when its time is missing, so the result is
            // never actually null. Example: "Account Data Check: Mon 14:05:09" then "Last Quota
            // Read: No successful quota read yet".
            return
                $"Account Data Check: {FormatNullableTimestamp(normalizedLastChecked, "No account check yet")}{Environment.NewLine}" +
                $"Last Quota Read: {FormatNullableTimestamp(normalizedLastSuccessful, "No successful quota read yet")}";
        }

        public static string? BuildSettingsMetadataText(
            string? sourceText,
            DateTime? lastCheckedUtc,
            DateTime? lastSuccessfulRefreshUtc)
        {
            // Source text, when present, comes first and the timestamps follow on new lines.
            var timestampText = BuildSettingsTimestampText(lastCheckedUtc, lastSuccessfulRefreshUtc);
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                return timestampText;
            }

            if (string.IsNullOrWhiteSpace(timestampText))
            {
                return sourceText;
            }

            return sourceText + Environment.NewLine + timestampText;
        }

        public static string? BuildAuthoritativeReadFailureText(
            CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome)
        {
            // Returns null when there is no failure, or when the failure has no summary to show.
            // Example: summary "Quota read failed" with suffix "timeout" gives "Quota read failed
            // (timeout)".
            if (!authoritativeReadOutcome.HasFailure ||
                string.IsNullOrWhiteSpace(authoritativeReadOutcome.FailureSummary))
            {
                return null;
            }

            return string.IsNullOrWhiteSpace(authoritativeReadOutcome.FailureTechnicalSuffix)
                ? authoritativeReadOutcome.FailureSummary
                : authoritativeReadOutcome.FailureSummary + " (" +
                  authoritativeReadOutcome.FailureTechnicalSuffix + ")";
        }

        public static string? BuildQuotaReadPathText(
            CodexUsageSnapshot snapshot,
            CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome,
            string? knownReadPath = null)
        {
            // Order of precedence is the caller-supplied path after sanitizing, then the refresh
            // origin, then the snapshot's data status; the first non-null one wins.
            var readPath =
                SanitizeDiagnosticText(knownReadPath) ??
                BuildQuotaReadPathText(authoritativeReadOutcome.Origin) ??
                BuildQuotaReadPathText(snapshot.UsageDataStatus);
            if (string.IsNullOrWhiteSpace(readPath))
            {
                return null;
            }

            // Example: "Codex app-server rateLimits read, watcher" with retained data and a failed
            // read becomes "Codex retained snapshot after failed app-server rateLimits read,
            // watcher".
            if (snapshot.HasUsageData && authoritativeReadOutcome.HasFailure)
            {
                return "Codex retained snapshot after failed " + TrimCodexPrefix(readPath);
            }

            return readPath;
        }

        public static string? BuildQuotaUnchangedHint(CodexUsageSnapshot snapshot)
        {
            if (!TryGetQuotaUnchangedActivity(
                    snapshot,
                    out var latestActivityUtc,
                    out var observedAtUtc))
            {
                return null;
            }

            return $"Newer Codex activity was seen at {FormatTimestamp(latestActivityUtc)}, but the latest quota snapshot is still from {FormatTimestamp(observedAtUtc)}. A newer rate limits snapshot has not arrived yet.";
        }

        internal static bool TryGetQuotaUnchangedActivity(
            CodexUsageSnapshot snapshot,
            out DateTime latestActivityUtc,
            out DateTime observedAtUtc)
        {
            // The out values are set to default first, so they hold DateTime.MinValue whenever the
            // method returns false.
            latestActivityUtc = default;
            observedAtUtc = default;

            if (!snapshot.HasUsageData ||
                !snapshot.LatestTokenActivityAtUtc.HasValue ||
                !snapshot.RateLimitsObservedAtUtc.HasValue)
            {
                return false;
            }

            latestActivityUtc = NormalizeUtc(snapshot.LatestTokenActivityAtUtc.Value);
            observedAtUtc = NormalizeUtc(snapshot.RateLimitsObservedAtUtc.Value);
            // Strictly later only: equal activity and observation times produce no hint.
            return latestActivityUtc > observedAtUtc;
        }

        internal static string FormatTimestamp(DateTime valueUtc)
        {
            // Example: a UTC value of Monday 12:00:00 shown on a UTC+2 machine becomes "Mon
            // 14:00:00".
            var normalized = NormalizeUtc(valueUtc).ToLocalTime();
            return normalized.ToString("ddd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static string FormatNullableTimestamp(DateTime? valueUtc, string unavailableText)
        {
            return valueUtc.HasValue
                ? FormatTimestamp(valueUtc.Value)
                : unavailableText;
        }

        private static DateTime NormalizeUtc(DateTime value)
        {
            // ToUniversalTime treats an Unspecified kind as local time.
            return value.Kind == DateTimeKind.Utc
                ? value
                : value.ToUniversalTime();
        }

        private static string? BuildQuotaReadPathText(CodexUsageRefreshOrigin origin)
        {
            // Unknown or unlisted origins return null, so BuildQuotaReadPathText falls through to
            // the data status.
            return origin switch
            {
                CodexUsageRefreshOrigin.Manual => "Codex app-server rateLimits read, manual",
                CodexUsageRefreshOrigin.Watcher => "Codex app-server rateLimits read, watcher",
                CodexUsageRefreshOrigin.OnDemand => "Codex app-server rateLimits read, on-demand",
                CodexUsageRefreshOrigin.Periodic => "Codex app-server rateLimits read, background service",
                _ => null
            };
        }

        private static string? BuildQuotaReadPathText(CodexUsageDataStatus usageDataStatus)
        {
            return usageDataStatus switch
            {
                CodexUsageDataStatus.AppServerRateLimits => "Codex app-server rateLimits read",
                _ => null
            };
        }

        private static string TrimCodexPrefix(string value)
        {
            // Ordinal match including the trailing space, so only the exact leading word "Codex "
            // is removed.
            return value.StartsWith("Codex ", StringComparison.Ordinal)
                ? value.Substring("Codex ".Length)
                : value;
        }

        private static string? SanitizeDiagnosticText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            // Any one match replaces the whole text with "redacted" rather than masking only the
            // matched part.
            if (trimmed.Contains("access_token", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains("refresh_token", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains("accessToken", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains("refreshToken", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains("Bearer", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains("OPENAI_API_KEY", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains("api key", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains("sk-", StringComparison.OrdinalIgnoreCase))
            {
                return "redacted";
            }

            return trimmed;
        }
    }

    internal readonly record struct CodexUsageReadScope(
        DateTime? SwitchBoundaryUtc,
        bool SuppressUsage = false)
    {
        public bool HasSwitchBoundary => SwitchBoundaryUtc.HasValue;

        /// <summary>
        /// True only when a boundary exists and usage is not being suppressed.
        /// </summary>
        public bool ShouldPresentPendingBoundary => SwitchBoundaryUtc.HasValue && !SuppressUsage;
    }

    internal readonly record struct CodexUsageRefreshOptions(
        bool InvalidateCredentialCache = false,
        CodexUsageRefreshOrigin Origin = CodexUsageRefreshOrigin.Unknown,
        bool UseFirstEstablishmentSemantics = false)
    {
        /// <summary>
        /// True only for watcher refreshes that also ask for the credential cache to be
        /// invalidated.
        /// </summary>
        public bool IsAuthInvalidatingWatcherRefresh =>
            InvalidateCredentialCache &&
            Origin == CodexUsageRefreshOrigin.Watcher;

        /// <summary>
        /// Each access creates a new value with cache invalidation on and a Manual origin.
        /// </summary>
        public static CodexUsageRefreshOptions ManualRescan =>
            new(InvalidateCredentialCache: true, Origin: CodexUsageRefreshOrigin.Manual);

        public static CodexUsageRefreshOptions Merge(
            CodexUsageRefreshOptions left,
            CodexUsageRefreshOptions right)
        {
            // Flags are combined with OR, and the right-hand origin wins unless it is Unknown.
            // Example: (true, Watcher, false) merged with (false, Unknown, true) gives (true,
            // Watcher, true).
            return new CodexUsageRefreshOptions(
                InvalidateCredentialCache: left.InvalidateCredentialCache || right.InvalidateCredentialCache,
                Origin: right.Origin != CodexUsageRefreshOrigin.Unknown ? right.Origin : left.Origin,
                UseFirstEstablishmentSemantics: left.UseFirstEstablishmentSemantics || right.UseFirstEstablishmentSemantics);
        }
    }
}
