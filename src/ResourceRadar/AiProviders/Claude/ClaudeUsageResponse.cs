/*
 * Maps the JSON usage reply onto objects by snake_case property names: optional five-hour and
 * seven-day buckets plus a rate-limit tier.
 */
using System.Text.Json.Serialization;

namespace ResourceRadar.AiProviders.Claude;

public sealed class ClaudeUsageResponse
{
    [JsonPropertyName("five_hour")]
    public UsageBucket? FiveHour { get; set; }

    [JsonPropertyName("seven_day")]
    public UsageBucket? SevenDay { get; set; }

    [JsonPropertyName("rate_limit_tier")]
    public string? RateLimitTier { get; set; }
}

public sealed class UsageBucket
{
    [JsonPropertyName("utilization")]
    public double Utilization { get; set; }

    /// <summary>
    /// Kept as raw text; no date parsing happens here.
    /// </summary>
    [JsonPropertyName("resets_at")]
    public string? ResetsAt { get; set; }
}
