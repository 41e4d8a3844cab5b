/*
 * Immutable carriers for a Codex account and its rate limits in canonical form, consumed by the
 * usage snapshot adapter. Constructors reject null only for required references (auth mode,
 * account type, limit IDs, slot names and window lists); every other field may be null. The
 * rate-limit state flattens the windows of all its buckets once, at construction, so Windows keeps
 * bucket order and then window order.
 */
using System;
using System.Collections.Generic;

namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Stores kind, value and raw value exactly as given, with no null checks or normalization.
/// </summary>
internal sealed class CodexCanonicalAuthMode
{
    public CodexCanonicalAuthMode(
        CodexCanonicalAuthModeKind kind,
        string? value,
        string? rawValue)
    {
        Kind = kind;
        Value = value;
        RawValue = rawValue;
    }

    public CodexCanonicalAuthModeKind Kind { get; }

    public string? Value { get; }

    public string? RawValue { get; }
}

/// <summary>
/// A null Account means no account identity is known; PlanType then reads as null.
/// </summary>
internal sealed class CodexCanonicalAccountState
{
    public CodexCanonicalAccountState(
        CodexCanonicalAuthMode authMode,
        bool requiresOpenaiAuth,
        CodexCanonicalAccountIdentity? account)
    {
        AuthMode = authMode
            ?? throw new ArgumentNullException(nameof(authMode));
        RequiresOpenaiAuth = requiresOpenaiAuth;
        Account = account;
    }

    public CodexCanonicalAuthMode AuthMode { get; }

    public bool RequiresOpenaiAuth { get; }

    public CodexCanonicalAccountIdentity? Account { get; }

    /// <summary>
    /// Derived on each read from Account, so the plan type has a single source.
    /// </summary>
    public string? PlanType => Account?.PlanType;
}

internal sealed class CodexCanonicalAccountIdentity
{
    public CodexCanonicalAccountIdentity(
        string accountType,
        string? accountId,
        string? email,
        string? planType)
    {
        AccountType = accountType
            ?? throw new ArgumentNullException(nameof(accountType));
        AccountId = accountId;
        Email = email;
        PlanType = planType;
    }

    public string AccountType { get; }

    public string? AccountId { get; }

    public string? Email { get; }

    public string? PlanType { get; }
}

/// <summary>
/// BackwardCompatibleBucket is stored separately and is not part of Buckets, so its windows are not
/// included in Windows.
/// </summary>
internal sealed class CodexCanonicalRateLimitsState
{
    public CodexCanonicalRateLimitsState(
        CodexCanonicalRateLimitBucket? backwardCompatibleBucket,
        IReadOnlyList<CodexCanonicalRateLimitBucket> buckets,
        string? planType,
        DateTime? observedAtUtc)
    {
        BackwardCompatibleBucket = backwardCompatibleBucket;
        Buckets = buckets
            ?? throw new ArgumentNullException(nameof(buckets));
        PlanType = planType;
        ObservedAtUtc = observedAtUtc;
        // Windows is copied into a new array at construction. Buckets is stored by reference, so
        // windows added to a bucket's list afterwards do not appear in Windows.
        Windows = FlattenWindows(Buckets);
    }

    public CodexCanonicalRateLimitBucket? BackwardCompatibleBucket { get; }

    public IReadOnlyList<CodexCanonicalRateLimitBucket> Buckets { get; }

    public IReadOnlyList<CodexCanonicalRateLimitWindow> Windows { get; }

    public string? PlanType { get; }

    public DateTime? ObservedAtUtc { get; }

    private static IReadOnlyList<CodexCanonicalRateLimitWindow> FlattenWindows(
        IReadOnlyList<CodexCanonicalRateLimitBucket> buckets)
    {
        var windows = new List<CodexCanonicalRateLimitWindow>();
        foreach (CodexCanonicalRateLimitBucket bucket in buckets)
        {
            foreach (CodexCanonicalRateLimitWindow window in bucket.Windows)
            {
                windows.Add(window);
            }
        }

        return windows.ToArray();
    }
}

internal sealed class CodexCanonicalRateLimitBucket
{
    /// <summary>
    /// Convenience overload for buckets that carry no plan type.
    /// </summary>
    public CodexCanonicalRateLimitBucket(
        string limitId,
        string? limitName,
        IReadOnlyList<CodexCanonicalRateLimitWindow> windows)
        : this(limitId, limitName, planType: null, windows)
    {
    }

    public CodexCanonicalRateLimitBucket(
        string limitId,
        string? limitName,
        string? planType,
        IReadOnlyList<CodexCanonicalRateLimitWindow> windows)
    {
        LimitId = limitId
            ?? throw new ArgumentNullException(nameof(limitId));
        LimitName = limitName;
        PlanType = planType;
        Windows = windows
            ?? throw new ArgumentNullException(nameof(windows));
    }

    public string LimitId { get; }

    public string? LimitName { get; }

    public string? PlanType { get; }

    public IReadOnlyList<CodexCanonicalRateLimitWindow> Windows { get; }
}

/// <summary>
/// UsedPercent and WindowDurationMins are stored without range checks. The adapter matches
/// WindowDurationMins exactly against the five-hour and seven-day constants, so any other duration
/// is never selected.
/// </summary>
internal sealed class CodexCanonicalRateLimitWindow
{
    public CodexCanonicalRateLimitWindow(
        string limitId,
        string? limitName,
        string slotName,
        double usedPercent,
        int windowDurationMins,
        DateTime? resetsAtUtc,
        long? allowedLimit = null)
    {
        LimitId = limitId
            ?? throw new ArgumentNullException(nameof(limitId));
        LimitName = limitName;
        SlotName = slotName
            ?? throw new ArgumentNullException(nameof(slotName));
        UsedPercent = usedPercent;
        WindowDurationMins = windowDurationMins;
        ResetsAtUtc = resetsAtUtc;
        AllowedLimit = allowedLimit;
    }

    public string LimitId { get; }

    public string? LimitName { get; }

    public string SlotName { get; }

    public double UsedPercent { get; }

    public int WindowDurationMins { get; }

    public DateTime? ResetsAtUtc { get; }

    public long? AllowedLimit { get; }
}
