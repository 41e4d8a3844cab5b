/*
 * Holds one rate-limit window reading as read-only values fixed in the constructor: a required
 * slot name, percentage used, window length in minutes, and an optional reset time and allowed
 * limit.
 */
using System;

namespace ResourceRadar.AiProviders.Codex;

internal sealed class CodexAppServerRateLimitWindow
{
    public CodexAppServerRateLimitWindow(
        string slotName,
        double usedPercent,
        int windowDurationMins,
        DateTime? resetsAtUtc,
        long? allowedLimit = null)
    {
        // Only the slot name is checked (null throws); the numeric values are stored as given.
        SlotName = slotName ?? throw new ArgumentNullException(nameof(slotName));
        UsedPercent = usedPercent;
        WindowDurationMins = windowDurationMins;
        ResetsAtUtc = resetsAtUtc;
        AllowedLimit = allowedLimit;
    }

    public string SlotName { get; }

    public double UsedPercent { get; }

    public int WindowDurationMins { get; }

    public DateTime? ResetsAtUtc { get; }

    public long? AllowedLimit { get; }
}
