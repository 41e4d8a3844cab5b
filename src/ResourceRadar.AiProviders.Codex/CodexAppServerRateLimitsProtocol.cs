using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// The read response and the updated notification carry the same payload shape, so both go through
/// ParseRateLimitsPayload.
/// </summary>
internal static class CodexAppServerRateLimitsProtocol
{
    internal const string RateLimitsReadMethod = "account/rateLimits/read";
    internal const string RateLimitsUpdatedMethod = "account/rateLimits/updated";

    public static CodexJsonRpcRequest CreateRateLimitsReadRequest(string requestId)
    {
        return new CodexJsonRpcRequest(requestId, RateLimitsReadMethod);
    }

    public static CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload> ParseRateLimitsReadResponse(
        CodexJsonRpcIncomingMessage message)
    {
        return CodexAppServerProtocolParsing.ParseResponse(
            message,
            RateLimitsReadMethod,
            ParseRateLimitsPayload);
    }

    public static CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload> ParseRateLimitsUpdatedNotification(
        CodexJsonRpcIncomingMessage message)
    {
        return CodexAppServerProtocolParsing.ParseNotification(
            message,
            RateLimitsUpdatedMethod,
            ParseRateLimitsPayload);
    }

    /// <summary>
    /// Top-level planType and the timestamps are optional. At least one of 'rateLimits' or
    /// 'rateLimitsByLimitId' must be present, and a key with a null value still counts as present.
    /// Any malformed bucket or window fails the whole payload.
    /// </summary>
    private static CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload> ParseRateLimitsPayload(
        JsonElement payload)
    {
        if (payload.ValueKind is not JsonValueKind.Object)
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.InvalidPayload(
                "Rate limits payload must be an object.");
        }

        if (!CodexAppServerProtocolJson.TryReadOptionalString(
                payload,
                out _,
                out var planType,
                out var planTypeError,
                "planType",
                "plan_type"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.InvalidPayload(
                $"Rate limits payload is invalid: {planTypeError}");
        }

        if (!CodexAppServerProtocolJson.TryReadOptionalDateTimeUtc(
                payload,
                out _,
                out var observedAtUtc,
                out var observedAtError,
                "observedAt",
                "observed_at",
                "observedAtUtc",
                "observed_at_utc",
                "timestamp"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.InvalidPayload(
                $"Rate limits payload is invalid: {observedAtError}");
        }

        if (!CodexAppServerProtocolJson.TryReadOptionalDateTimeUtc(
                payload,
                out _,
                out var updatedAtUtc,
                out var updatedAtError,
                "updatedAt",
                "updated_at",
                "updatedAtUtc",
                "updated_at_utc"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.InvalidPayload(
                $"Rate limits payload is invalid: {updatedAtError}");
        }

        // Despite its name, this flag is set by either container key. It means that at least one
        // container was present.
        var sawBackwardCompatibleBucket = false;
        CodexAppServerRateLimitBucket? backwardCompatibleBucket = null;
        // Only the exact name 'rateLimits' is looked up here; there is no snake_case alias.
        if (CodexAppServerProtocolJson.TryGetProperty(payload, out var rateLimitsElement, out _, "rateLimits"))
        {
            sawBackwardCompatibleBucket = true;
            if (rateLimitsElement.ValueKind is not JsonValueKind.Null)
            {
                var bucketResult = ParseRateLimitBucket(rateLimitsElement, "rateLimits");
                if (!bucketResult.IsParsed)
                {
                    return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.InvalidPayload(
                        bucketResult.DetailMessage ?? "Backward-compatible rate limits bucket was invalid.");
                }

                backwardCompatibleBucket = bucketResult.Payload;
            }
        }

        var buckets = new List<CodexAppServerRateLimitBucket>();
        if (CodexAppServerProtocolJson.TryGetProperty(payload, out var rateLimitsByLimitIdElement, out _, "rateLimitsByLimitId"))
        {
            sawBackwardCompatibleBucket = true;
            if (rateLimitsByLimitIdElement.ValueKind is not JsonValueKind.Null)
            {
                if (rateLimitsByLimitIdElement.ValueKind is not JsonValueKind.Object)
                {
                    return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.InvalidPayload(
                        "Rate limits payload is invalid: property 'rateLimitsByLimitId' must be an object or null.");
                }

                // Each entry is one bucket. The map key is used only in error paths, and the
                // bucket's own limitId is still required inside it.
                foreach (var limitProperty in rateLimitsByLimitIdElement.EnumerateObject())
                {
                    if (limitProperty.Value.ValueKind is not JsonValueKind.Object)
                    {
                        return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.InvalidPayload(
                            $"Rate limits payload is invalid: property 'rateLimitsByLimitId.{limitProperty.Name}' must be an object.");
                    }

                    var parsedBucket = ParseRateLimitBucket(limitProperty.Value, $"rateLimitsByLimitId.{limitProperty.Name}");
                    if (!parsedBucket.IsParsed)
                    {
                        return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.InvalidPayload(
                            parsedBucket.DetailMessage ?? $"Rate limits bucket '{limitProperty.Name}' was invalid.");
                    }

                    // IsParsed has already guaranteed that Payload is non-null.
                    buckets.Add(parsedBucket.Payload!);
                }
            }
        }

        if (!sawBackwardCompatibleBucket)
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.InvalidPayload(
                "Rate limits payload must include 'rateLimits' or 'rateLimitsByLimitId'.");
        }

        // The single 'rateLimits' bucket is a fallback only. If the map yields any bucket, Buckets
        // holds just the map entries, though BackwardCompatibleBucket is still returned. For
        // example, an empty map plus 'rateLimits' gives Buckets with that one bucket.
        if (buckets.Count == 0 && backwardCompatibleBucket is not null)
        {
            buckets.Add(backwardCompatibleBucket);
        }

        // Windows are concatenated in bucket order and then in slot order. Windows from different
        // buckets are not merged, so the same slot name can appear more than once.
        var flattenedWindows = FlattenWindows(buckets);
        return CodexAppServerPayloadParseResult<CodexAppServerRateLimitsPayload>.Parsed(
            new CodexAppServerRateLimitsPayload(
                backwardCompatibleBucket,
                buckets.ToArray(),
                flattenedWindows,
                planType,
                observedAtUtc,
                updatedAtUtc));
    }

    /// <summary>
    /// limitId is required and trimmed. The name and plan type are optional. Windows are found by
    /// scanning the bucket's other properties.
    /// </summary>
    private static CodexAppServerPayloadParseResult<CodexAppServerRateLimitBucket> ParseRateLimitBucket(
        JsonElement bucketElement,
        string bucketPath)
    {
        if (bucketElement.ValueKind is not JsonValueKind.Object)
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitBucket>.InvalidPayload(
                $"Property '{bucketPath}' must be an object.");
        }

        if (!CodexAppServerProtocolJson.TryReadRequiredNonEmptyString(
                bucketElement,
                out var limitId,
                out var limitIdError,
                "limitId",
                "limit_id"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitBucket>.InvalidPayload(
                $"{bucketPath}: {limitIdError}");
        }

        if (!CodexAppServerProtocolJson.TryReadOptionalString(
                bucketElement,
                out _,
                out var limitName,
                out var limitNameError,
                "limitName",
                "limit_name"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitBucket>.InvalidPayload(
                $"{bucketPath}: {limitNameError}");
        }

        if (!CodexAppServerProtocolJson.TryReadOptionalString(
                bucketElement,
                out _,
                out var planType,
                out var planTypeError,
                "planType",
                "plan_type"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitBucket>.InvalidPayload(
                $"{bucketPath}: {planTypeError}");
        }

        var windows = new List<CodexAppServerRateLimitWindow>();
        // Slots are not a fixed list. 'primary' and 'secondary' are always windows. Any other
        // property is a window only if it is an object holding a window field. Everything else is
        // ignored.
        foreach (var property in bucketElement.EnumerateObject())
        {
            if (IsBucketMetadataProperty(property.Name))
            {
                continue;
            }

            if (!ShouldTreatPropertyAsWindow(property.Name, property.Value))
            {
                continue;
            }

            // A null slot is skipped, so a bucket can end up with no windows at all.
            if (property.Value.ValueKind is JsonValueKind.Null)
            {
                continue;
            }

            // Only 'primary' or 'secondary' can reach here as a non-object, because other names
            // qualify only when they are objects.
            if (property.Value.ValueKind is not JsonValueKind.Object)
            {
                return CodexAppServerPayloadParseResult<CodexAppServerRateLimitBucket>.InvalidPayload(
                    $"{bucketPath}.{property.Name}: rate limits window must be an object or null.");
            }

            var parsedWindow = ParseRateLimitWindow(
                property.Name,
                property.Value,
                $"{bucketPath}.{property.Name}");
            if (!parsedWindow.IsParsed)
            {
                return CodexAppServerPayloadParseResult<CodexAppServerRateLimitBucket>.InvalidPayload(
                    parsedWindow.DetailMessage ?? $"{bucketPath}.{property.Name}: rate limits window was invalid.");
            }

            windows.Add(parsedWindow.Payload!);
        }

        return CodexAppServerPayloadParseResult<CodexAppServerRateLimitBucket>.Parsed(
            new CodexAppServerRateLimitBucket(limitId, limitName, planType, windows.ToArray()));
    }

    /// <summary>
    /// The slot name becomes the window's name. usedPercent and the duration are required, with no
    /// range check. resetsAt is optional.
    /// </summary>
    private static CodexAppServerPayloadParseResult<CodexAppServerRateLimitWindow> ParseRateLimitWindow(
        string slotName,
        JsonElement windowElement,
        string windowPath)
    {
        if (!CodexAppServerProtocolJson.TryReadRequiredDouble(
                windowElement,
                out var usedPercent,
                out var usedPercentError,
                "usedPercent",
                "used_percent"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitWindow>.InvalidPayload(
                $"{windowPath}: {usedPercentError}");
        }

        if (!CodexAppServerProtocolJson.TryReadRequiredInt32(
                windowElement,
                out var windowDurationMinutes,
                out var windowDurationError,
                "windowDurationMins",
                "window_duration_mins",
                "windowMinutes",
                "window_minutes"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitWindow>.InvalidPayload(
                $"{windowPath}: {windowDurationError}");
        }

        if (!CodexAppServerProtocolJson.TryReadOptionalDateTimeUtc(
                windowElement,
                out _,
                out var resetsAtUtc,
                out var resetsAtError,
                "resetsAt",
                "resets_at",
                "resetAt",
                "reset_at"))
        {
            return CodexAppServerPayloadParseResult<CodexAppServerRateLimitWindow>.InvalidPayload(
                $"{windowPath}: {resetsAtError}");
        }

        // The allowed limit is lenient. A non-number or non-integer value leaves it null instead
        // of failing. Because the first alias present wins, an 'allowed' string hides a later
        // 'limit'.
        long? allowedLimit = null;
        if (CodexAppServerProtocolJson.TryGetProperty(
                windowElement,
                out var allowedElement,
                out _,
                "allowed",
                "allowedLimit",
                "allowed_limit",
                "limit") &&
            allowedElement.ValueKind is JsonValueKind.Number &&
            allowedElement.TryGetInt64(out var parsedAllowedLimit))
        {
            allowedLimit = parsedAllowedLimit;
        }

        return CodexAppServerPayloadParseResult<CodexAppServerRateLimitWindow>.Parsed(
            new CodexAppServerRateLimitWindow(
                slotName,
                usedPercent,
                windowDurationMinutes,
                resetsAtUtc,
                allowedLimit));
    }

    /// <summary>
    /// Metadata names are skipped before window detection, so they are never inspected as windows.
    /// </summary>
    private static bool IsBucketMetadataProperty(string propertyName)
    {
        return string.Equals(propertyName, "limitId", StringComparison.Ordinal) ||
               string.Equals(propertyName, "limit_id", StringComparison.Ordinal) ||
               string.Equals(propertyName, "limitName", StringComparison.Ordinal) ||
               string.Equals(propertyName, "limit_name", StringComparison.Ordinal) ||
               string.Equals(propertyName, "planType", StringComparison.Ordinal) ||
               string.Equals(propertyName, "plan_type", StringComparison.Ordinal);
    }

    private static bool ShouldTreatPropertyAsWindow(string propertyName, JsonElement propertyValue)
    {
        if (string.Equals(propertyName, "primary", StringComparison.Ordinal) ||
            string.Equals(propertyName, "secondary", StringComparison.Ordinal))
        {
            return true;
        }

        return propertyValue.ValueKind is JsonValueKind.Object &&
               CodexAppServerProtocolJson.HasAnyProperty(
                   propertyValue,
                   "usedPercent",
                   "used_percent",
                   "windowDurationMins",
                   "window_duration_mins",
                   "windowMinutes",
                   "window_minutes",
                   "resetsAt",
                   "resets_at",
                   "resetAt",
                   "reset_at");
    }

    private static IReadOnlyList<CodexAppServerRateLimitWindow> FlattenWindows(
        IReadOnlyList<CodexAppServerRateLimitBucket> buckets)
    {
        var flattened = new List<CodexAppServerRateLimitWindow>();
        foreach (var bucket in buckets)
        {
            foreach (var window in bucket.Windows)
            {
                flattened.Add(window);
            }
        }

        return flattened.ToArray();
    }
}

internal sealed class CodexAppServerRateLimitsPayload
{
    public CodexAppServerRateLimitsPayload(
        CodexAppServerRateLimitBucket? backwardCompatibleBucket,
        IReadOnlyList<CodexAppServerRateLimitBucket> buckets,
        IReadOnlyList<CodexAppServerRateLimitWindow> windows,
        string? planType,
        DateTime? observedAtUtc,
        DateTime? updatedAtUtc)
    {
        BackwardCompatibleBucket = backwardCompatibleBucket;
        Buckets = buckets ?? throw new ArgumentNullException(nameof(buckets));
        Windows = windows ?? throw new ArgumentNullException(nameof(windows));
        PlanType = planType;
        ObservedAtUtc = observedAtUtc;
        UpdatedAtUtc = updatedAtUtc;
    }

    public CodexAppServerRateLimitBucket? BackwardCompatibleBucket { get; }

    public IReadOnlyList<CodexAppServerRateLimitBucket> Buckets { get; }

    public IReadOnlyList<CodexAppServerRateLimitWindow> Windows { get; }

    public string? PlanType { get; }

    public DateTime? ObservedAtUtc { get; }

    public DateTime? UpdatedAtUtc { get; }
}

internal sealed class CodexAppServerRateLimitBucket
{
    /// <summary>
    /// Builds a bucket with no plan type.
    /// </summary>
    public CodexAppServerRateLimitBucket(
        string limitId,
        string? limitName,
        IReadOnlyList<CodexAppServerRateLimitWindow> windows)
        : this(limitId, limitName, null, windows)
    {
    }

    public CodexAppServerRateLimitBucket(
        string limitId,
        string? limitName,
        string? planType,
        IReadOnlyList<CodexAppServerRateLimitWindow> windows)
    {
        LimitId = limitId ?? throw new ArgumentNullException(nameof(limitId));
        LimitName = limitName;
        PlanType = planType;
        Windows = windows ?? throw new ArgumentNullException(nameof(windows));
    }

    public string LimitId { get; }

    public string? LimitName { get; }

    public string? PlanType { get; }

    public IReadOnlyList<CodexAppServerRateLimitWindow> Windows { get; }
}
