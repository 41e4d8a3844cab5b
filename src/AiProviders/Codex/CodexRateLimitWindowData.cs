/*
 * Usage percent, reset time and window length for one rate-limit window.
 */
namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexRateLimitWindowData(
    double? UsedPercent,
    DateTime? ResetsAtUtc,
    int? WindowMinutes)
{
    public bool HasUsageData => UsedPercent.HasValue;
}
