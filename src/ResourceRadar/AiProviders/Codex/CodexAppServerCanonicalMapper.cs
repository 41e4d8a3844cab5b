/*
 * Translates app-server payloads for account reads, account-updated notifications and rate limits
 * into canonical records. Auth mode strings are trimmed and matched case-insensitively against
 * fixed spellings. Variants such as "API-Key" or "chatgpt_auth_tokens" therefore collapse into one
 * kind with one canonical name, while the trimmed raw text is kept alongside. Rate-limit buckets
 * keep their payload order, and each window carries its bucket's id and name. Timestamps come out
 * in UTC, with the observed time preferred over the update time.
 */
namespace ResourceRadar.AiProviders.Codex;

internal static class CodexAppServerCanonicalMapper
{
    public static CodexCanonicalAccountState MapAccountState(CodexAppServerAccountReadPayload payload)
    {
        if (payload is null)
        {
            throw new ArgumentNullException(nameof(payload));
        }

        // The auth mode is resolved from the whole payload, not only AuthMode, because an account
        // type can stand in for a missing mode. Account identity stays null when the payload has
        // no account.
        return new(
            ResolveAccountReadAuthMode(payload),
            payload.RequiresOpenaiAuth,
            payload.Account is null ? null : MapAccountIdentity(payload.Account));
    }

    public static CodexCanonicalAuthMode MapAccountUpdatedAuthMode(CodexAppServerAccountUpdatedPayload payload)
    {
        if (payload is null)
        {
            throw new ArgumentNullException(nameof(payload));
        }

        return NormalizeAuthMode(payload.AuthMode);
    }

    public static CodexCanonicalRateLimitsState MapRateLimitsState(CodexAppServerRateLimitsPayload payload)
    {
        if (payload is null)
        {
            throw new ArgumentNullException(nameof(payload));
        }

        // Buckets are copied in payload order into a new array.
        var buckets = new List<CodexCanonicalRateLimitBucket>(payload.Buckets.Count);
        foreach (var bucket in payload.Buckets)
        {
            buckets.Add(MapBucket(bucket));
        }

        // The backward-compatible bucket is mapped separately and never added to the bucket array,
        // so the same limit can appear in both places.
        return new(
            payload.BackwardCompatibleBucket is null ? null : MapBucket(payload.BackwardCompatibleBucket),
            buckets.ToArray(),
            payload.PlanType,
            SelectObservedAtUtc(payload));
    }

    private static CodexCanonicalAccountIdentity MapAccountIdentity(CodexAppServerAccountIdentity account) =>
        new(account.AccountType, account.AccountId, account.Email, account.PlanType);

    private static CodexCanonicalRateLimitBucket MapBucket(CodexAppServerRateLimitBucket bucket)
    {
        var windows = new List<CodexCanonicalRateLimitWindow>(bucket.Windows.Count);
        foreach (var window in bucket.Windows)
        {
            // The bucket is passed along so every window is stamped with its parent's LimitId and
            // LimitName and can stand on its own once flattened.
            windows.Add(MapWindow(bucket, window));
        }

        return new(bucket.LimitId, bucket.LimitName, bucket.PlanType, windows.ToArray());
    }

    private static CodexCanonicalRateLimitWindow MapWindow(
        CodexAppServerRateLimitBucket bucket,
        CodexAppServerRateLimitWindow window) =>
        new(
            bucket.LimitId,
            bucket.LimitName,
            window.SlotName,
            window.UsedPercent,
            window.WindowDurationMins,
            window.ResetsAtUtc,
            window.AllowedLimit);

    private static CodexCanonicalAuthMode NormalizeAuthMode(string? rawAuthMode)
    {
        // Null, empty and whitespace-only input all give kind None, with both the canonical name
        // and the raw value null.
        if (string.IsNullOrWhiteSpace(rawAuthMode))
        {
            return new CodexCanonicalAuthMode(CodexCanonicalAuthModeKind.None, null, null);
        }

        var trimmed = rawAuthMode.Trim();
        // Checks run in order: API-key spellings, then exact "chatgpt", then the token spellings.
        // For example, " ChatGPT_Auth_Tokens " trims to "ChatGPT_Auth_Tokens", fails the first two
        // checks and matches the third. The result is ChatGptAuthTokens with canonical
        // "chatgptAuthTokens" and raw "ChatGPT_Auth_Tokens".
        if (IsApiKeyMode(trimmed))
        {
            return new CodexCanonicalAuthMode(
                CodexCanonicalAuthModeKind.ApiKey,
                "apikey",
                trimmed);
        }

        if (string.Equals(trimmed, "chatgpt", StringComparison.OrdinalIgnoreCase))
        {
            return new CodexCanonicalAuthMode(
                CodexCanonicalAuthModeKind.ChatGpt,
                "chatgpt",
                trimmed);
        }

        if (IsChatGptAuthTokensMode(trimmed))
        {
            return new CodexCanonicalAuthMode(
                CodexCanonicalAuthModeKind.ChatGptAuthTokens,
                "chatgptAuthTokens",
                trimmed);
        }

        // An unrecognized mode is kept as kind Other, with the trimmed text used as both the
        // canonical name and the raw value.
        return new CodexCanonicalAuthMode(CodexCanonicalAuthModeKind.Other, trimmed, trimmed);
    }

    private static CodexCanonicalAuthMode ResolveAccountReadAuthMode(CodexAppServerAccountReadPayload payload)
    {
        if (payload is null)
        {
            throw new ArgumentNullException(nameof(payload));
        }

        // An explicit auth mode always wins, even when the account type points elsewhere.
        if (!string.IsNullOrWhiteSpace(payload.AuthMode))
        {
            return NormalizeAuthMode(payload.AuthMode);
        }

        // When no mode is given, the mode is inferred as "chatgpt" only if auth is required and
        // the account type, trimmed and compared case-insensitively, is "chatgpt".
        if (payload.RequiresOpenaiAuth &&
            IsChatGptAccountType(payload.Account?.AccountType))
        {
            return NormalizeAuthMode("chatgpt");
        }

        // AuthMode is blank here, so this yields kind None.
        return NormalizeAuthMode(payload.AuthMode);
    }

    private static bool IsApiKeyMode(string authMode) =>
        string.Equals(authMode, "api_key", StringComparison.OrdinalIgnoreCase)
        || string.Equals(authMode, "api-key", StringComparison.OrdinalIgnoreCase)
        || string.Equals(authMode, "apikey", StringComparison.OrdinalIgnoreCase)
        || string.Equals(authMode, "openai_api_key", StringComparison.OrdinalIgnoreCase);

    private static bool IsChatGptAuthTokensMode(string authMode) =>
        string.Equals(authMode, "chatgptAuthTokens", StringComparison.OrdinalIgnoreCase)
        || string.Equals(authMode, "chatgpt_auth_tokens", StringComparison.OrdinalIgnoreCase)
        || string.Equals(authMode, "chatgpt-auth-tokens", StringComparison.OrdinalIgnoreCase);

    private static bool IsChatGptAccountType(string? accountType) =>
        string.Equals(accountType?.Trim(), "chatgpt", StringComparison.OrdinalIgnoreCase);

    private static DateTime? SelectObservedAtUtc(CodexAppServerRateLimitsPayload payload)
    {
        // A null ObservedAtUtc falls back to UpdatedAtUtc; if both are null, the result is null.
        if (payload.ObservedAtUtc is not null)
        {
            return NormalizeUtc(payload.ObservedAtUtc.Value);
        }

        return payload.UpdatedAtUtc is null
            ? null
            : NormalizeUtc(payload.UpdatedAtUtc.Value);
    }

    /// <summary>
    /// Utc values pass through unchanged. Local and Unspecified values go through ToUniversalTime,
    /// which treats Unspecified as local time.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) =>
        value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
}
