/*
 * Projects canonical account and rate-limit state onto an existing usage snapshot by copying it
 * with `with`. Without rate limits, only the plan type can change, taken from the account. With
 * rate limits, a five-hour window becomes the primary and a seven-day window the secondary, and
 * together they set the usage status, percentages, reset times and window lengths. The plan type
 * is chosen in this order: the state-level value, then agreeing plans of the buckets that own the
 * chosen windows, then agreeing plans of any bucket with a known window. A disagreement anywhere
 * yields null.
 */
using System;
using System.Collections.Generic;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexCanonicalUsageSnapshotAdapter
{
    public static CodexUsageSnapshot ProjectOnto(
        CodexUsageSnapshot baseSnapshot,
        CodexCanonicalAccountState? accountState,
        CodexCanonicalRateLimitsState? rateLimitsState,
        DateTime? readAtUtc = null)
    {
        // With no rate limits and only an account, PlanType is overwritten even when the account's
        // plan is blank, which makes it null.
        if (rateLimitsState is null)
        {
            if (accountState is null)
            {
                return baseSnapshot;
            }

            return baseSnapshot with
            {
                PlanType = NormalizeMetadataValue(accountState.PlanType)
            };
        }

        // This plan type only steers window choice between competing buckets; the account's plan
        // is used only when the rate-limit state has none.
        string? relevantPlanType = string.IsNullOrWhiteSpace(rateLimitsState.PlanType)
            ? accountState?.PlanType
            : rateLimitsState.PlanType;

        CodexCanonicalRateLimitWindow? primaryWindow =
            SelectWindowFromBuckets(rateLimitsState.Buckets, relevantPlanType, CodexRateLimitWindowNormalizer.FiveHourWindowMinutes);
        CodexCanonicalRateLimitWindow? secondaryWindow =
            SelectWindowFromBuckets(rateLimitsState.Buckets, relevantPlanType, CodexRateLimitWindowNormalizer.SevenDayWindowMinutes);

        // Unavailable still overwrites the usage fields, so old percentages and reset times from
        // the base snapshot are cleared to null.
        bool hasUsageData = primaryWindow is not null || secondaryWindow is not null;

        return baseSnapshot with
        {
            UsageDataStatus = hasUsageData
                ? CodexUsageDataStatus.AppServerRateLimits
                : CodexUsageDataStatus.Unavailable,
            RateLimitsObservedAtUtc = rateLimitsState.ObservedAtUtc,
            PlanType = SelectPlanMetadata(
                rateLimitsState,
                primaryWindow,
                secondaryWindow),
            PrimaryUsedPercent = primaryWindow?.UsedPercent,
            SecondaryUsedPercent = secondaryWindow?.UsedPercent,
            PrimaryResetsAtUtc =
                CodexRateLimitWindowNormalizer.NormalizeProjectedResetTime(
                    primaryWindow,
                    rateLimitsState.ObservedAtUtc,
                    readAtUtc),
            SecondaryResetsAtUtc =
                CodexRateLimitWindowNormalizer.NormalizeProjectedResetTime(
                    secondaryWindow,
                    rateLimitsState.ObservedAtUtc,
                    readAtUtc),
            PrimaryWindowMinutes = primaryWindow?.WindowDurationMins,
            SecondaryWindowMinutes = secondaryWindow?.WindowDurationMins
        };
    }

    /// <summary>
    /// The account's plan type is not consulted here. For example, with no state-level plan, a
    /// primary bucket of "plus" and a secondary bucket of "pro", the step-two conflict returns null
    /// and the bucket scan never runs.
    /// </summary>
    private static string? SelectPlanMetadata(
        CodexCanonicalRateLimitsState rateLimitsState,
        CodexCanonicalRateLimitWindow? primaryWindow,
        CodexCanonicalRateLimitWindow? secondaryWindow)
    {
        string? rateLimitsPlanType =
            NormalizeMetadataValue(rateLimitsState.PlanType);
        if (rateLimitsPlanType is not null)
        {
            return rateLimitsPlanType;
        }

        string? selectedBucketPlanType = SelectPlanMetadataFromSelectedBuckets(
            rateLimitsState,
            primaryWindow,
            secondaryWindow,
            out bool hasSelectedPlanMetadata);
        if (hasSelectedPlanMetadata)
        {
            return selectedBucketPlanType;
        }

        return SelectUnambiguousRelevantBucketPlanMetadata(rateLimitsState);
    }

    /// <summary>
    /// The out flag becomes true as soon as one selected window's bucket has a plan, and it stays
    /// true through a conflict. A conflict therefore returns null rather than letting the caller
    /// fall back to the bucket scan.
    /// </summary>
    private static string? SelectPlanMetadataFromSelectedBuckets(
        CodexCanonicalRateLimitsState rateLimitsState,
        CodexCanonicalRateLimitWindow? primaryWindow,
        CodexCanonicalRateLimitWindow? secondaryWindow,
        out bool hasSelectedPlanMetadata)
    {
        hasSelectedPlanMetadata = false;
        string? selectedPlanType = null;
        bool hasConflict = false;

        AddSelectedBucketPlanMetadata(
            rateLimitsState,
            primaryWindow,
            ref selectedPlanType,
            ref hasSelectedPlanMetadata,
            ref hasConflict);
        AddSelectedBucketPlanMetadata(
            rateLimitsState,
            secondaryWindow,
            ref selectedPlanType,
            ref hasSelectedPlanMetadata,
            ref hasConflict);

        return hasConflict ? null : selectedPlanType;
    }

    /// <summary>
    /// Plans are compared without regard to case, and the first value keeps its original spelling.
    /// After a conflict, selectedPlanType is null, so any later plan compares as unequal and the
    /// conflict stays set.
    /// </summary>
    private static void AddSelectedBucketPlanMetadata(
        CodexCanonicalRateLimitsState rateLimitsState,
        CodexCanonicalRateLimitWindow? selectedWindow,
        ref string? selectedPlanType,
        ref bool hasSelectedPlanMetadata,
        ref bool hasConflict)
    {
        if (selectedWindow is null)
        {
            return;
        }

        string? bucketPlanType = NormalizeMetadataValue(
            FindBucketForWindow(rateLimitsState.Buckets, selectedWindow)?.PlanType);
        if (bucketPlanType is null)
        {
            return;
        }

        if (!hasSelectedPlanMetadata)
        {
            selectedPlanType = bucketPlanType;
            hasSelectedPlanMetadata = true;
            return;
        }

        if (!string.Equals(
                selectedPlanType,
                bucketPlanType,
                StringComparison.OrdinalIgnoreCase))
        {
            hasConflict = true;
            selectedPlanType = null;
        }
    }

    /// <summary>
    /// Skips buckets with no five-hour or seven-day window, and buckets with no plan. Returns null
    /// on the first disagreement or when no bucket has a plan.
    /// </summary>
    private static string? SelectUnambiguousRelevantBucketPlanMetadata(
        CodexCanonicalRateLimitsState rateLimitsState)
    {
        string? selectedPlanType = null;
        bool hasSelectedPlanMetadata = false;
        foreach (CodexCanonicalRateLimitBucket bucket in rateLimitsState.Buckets)
        {
            if (!HasKnownUsageWindow(bucket))
            {
                continue;
            }

            string? bucketPlanType = NormalizeMetadataValue(bucket.PlanType);
            if (bucketPlanType is null)
            {
                continue;
            }

            if (!hasSelectedPlanMetadata)
            {
                selectedPlanType = bucketPlanType;
                hasSelectedPlanMetadata = true;
                continue;
            }

            if (!string.Equals(
                    selectedPlanType,
                    bucketPlanType,
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        return selectedPlanType;
    }

    /// <summary>
    /// Matches by object identity first, so the exact owning bucket wins. The LimitId fallback
    /// returns the first bucket whose ID equals the window's, for windows not held by reference in
    /// any bucket.
    /// </summary>
    private static CodexCanonicalRateLimitBucket? FindBucketForWindow(
        IReadOnlyList<CodexCanonicalRateLimitBucket> buckets,
        CodexCanonicalRateLimitWindow selectedWindow)
    {
        foreach (CodexCanonicalRateLimitBucket bucket in buckets)
        {
            foreach (CodexCanonicalRateLimitWindow window in bucket.Windows)
            {
                if (ReferenceEquals(window, selectedWindow))
                {
                    return bucket;
                }
            }
        }

        foreach (CodexCanonicalRateLimitBucket bucket in buckets)
        {
            if (string.Equals(
                    bucket.LimitId,
                    selectedWindow.LimitId,
                    StringComparison.Ordinal))
            {
                return bucket;
            }
        }

        return null;
    }

    private static bool HasKnownUsageWindow(CodexCanonicalRateLimitBucket bucket)
    {
        foreach (CodexCanonicalRateLimitWindow window in bucket.Windows)
        {
            if (window.WindowDurationMins == CodexRateLimitWindowNormalizer.FiveHourWindowMinutes ||
                window.WindowDurationMins == CodexRateLimitWindowNormalizer.SevenDayWindowMinutes)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each bucket contributes at most its first window of the wanted length. With several
    /// candidates, a bucket whose LimitId equals the plan type (ignoring case) wins. Otherwise the
    /// largest AllowedLimit wins, with null counted as 0, and ties go to the ordinally smallest
    /// LimitId. For example, "b" at 100 and "a" at 100 pick "a", while "c" with null loses to "a"
    /// at 50.
    /// </summary>
    private static CodexCanonicalRateLimitWindow? SelectWindowFromBuckets(
        IReadOnlyList<CodexCanonicalRateLimitBucket> buckets,
        string? planType,
        int expectedWindowMinutes)
    {
        var candidates = new List<(string LimitId, CodexCanonicalRateLimitWindow Window)>();
        foreach (CodexCanonicalRateLimitBucket bucket in buckets)
        {
            foreach (CodexCanonicalRateLimitWindow window in bucket.Windows)
            {
                if (window.WindowDurationMins != expectedWindowMinutes)
                {
                    continue;
                }

                candidates.Add((bucket.LimitId, window));
                break;
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        if (candidates.Count == 1)
        {
            return candidates[0].Window;
        }

        if (!string.IsNullOrWhiteSpace(planType))
        {
            foreach ((string limitId, CodexCanonicalRateLimitWindow window) candidate in candidates)
            {
                string limitId = candidate.limitId;
                CodexCanonicalRateLimitWindow window = candidate.window;
                if (string.Equals(limitId, planType, StringComparison.OrdinalIgnoreCase))
                {
                    return window;
                }
            }
        }

        (string LimitId, CodexCanonicalRateLimitWindow Window) selected = candidates[0];
        for (int index = 1; index < candidates.Count; index++)
        {
            (string LimitId, CodexCanonicalRateLimitWindow Window) candidate = candidates[index];
            long selectedAllowedLimit = selected.Window.AllowedLimit ?? 0;
            long candidateAllowedLimit = candidate.Window.AllowedLimit ?? 0;
            int limitComparison = candidateAllowedLimit.CompareTo(selectedAllowedLimit);
            if (limitComparison > 0)
            {
                selected = candidate;
                continue;
            }

            if (limitComparison == 0 &&
                string.Compare(candidate.LimitId, selected.LimitId, StringComparison.Ordinal) < 0)
            {
                selected = candidate;
            }
        }

        return selected.Window;
    }

    /// <summary>
    /// Blank or whitespace-only values become null, so "not given" is always null.
    /// </summary>
    private static string? NormalizeMetadataValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
