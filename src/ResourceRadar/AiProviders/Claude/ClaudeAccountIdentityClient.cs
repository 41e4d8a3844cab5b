/*
 * Reads account identity (email, organization id, subject, organization name) from the payload
 * segment of a JWT access token, locally and with no network call. ResolveAsync caches each
 * non-null result under a short SHA-256 hash of the token, guarded by a lock it shares with
 * ThrottledLog, and turns any failure other than requested cancellation into a null result.
 * ResolveLocalIdentity does the same decoding with no cache. Plan is never filled from the token.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Claude;

public sealed record ClaudeAccountIdentity(
    string? Email,
    string? OrganizationId,
    string? SubjectId,
    string? OrganizationName,
    string? Plan)
{
}

public sealed class ClaudeAccountIdentityClient
{
    /// <summary>
    /// Keyed by ComputeTokenHash output and never pruned; tokens that decode to null are not
    /// stored, so they are decoded again on every call.
    /// </summary>
    private readonly Dictionary<string, ClaudeAccountIdentity> _cache = new();
    private readonly Dictionary<string, DateTime> _lastLogTimes = new();
    private static readonly TimeSpan LogThrottleInterval = TimeSpan.FromSeconds(30);

    public Task<ClaudeAccountIdentity?> ResolveAsync(
        string? accessToken,
        CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
            return Task.FromCanceled<ClaudeAccountIdentity?>(ct);

        if (string.IsNullOrWhiteSpace(accessToken))
            return Task.FromResult<ClaudeAccountIdentity?>(null);

        var cacheKey = ComputeTokenHash(accessToken);
        // Plain Dictionary is not thread-safe, so every read and write of it and _lastLogTimes
        // goes through the same _lock.
        lock (_lock)
        {
            if (_cache.TryGetValue(cacheKey, out var cached))
                return Task.FromResult<ClaudeAccountIdentity?>(cached);
        }

        try
        {
            var jwtIdentity = ExtractFromJwtPayload(accessToken);
            if (jwtIdentity is not null)
            {
                lock (_lock)
                {
                    _cache[cacheKey] = jwtIdentity;
                }
            }

            // Completes synchronously; the returned task is already finished.
            return Task.FromResult(jwtIdentity);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Covers failures such as a JsonException from a payload that is not JSON, or an
            // InvalidOperationException when a claim is not a string.
            ThrottledLog(cacheKey, ex);
            return Task.FromResult<ClaudeAccountIdentity?>(null);
        }
    }

    /// <summary>
    /// Static, so it neither reads nor fills the cache, and any exception becomes null.
    /// </summary>
    internal static ClaudeAccountIdentity? ResolveLocalIdentity(string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            return null;

        try
        {
            return ExtractFromJwtPayload(accessToken);
        }
        catch
        {
            return null;
        }
    }

    private static ClaudeAccountIdentity? ExtractFromJwtPayload(string token)
    {
        // JWT has three parts separated by dots: header.payload.signature
        var parts = token.Split('.');
        if (parts.Length < 2)
            return null;

        var payload = parts[1];
        // Base64url decode: replace URL-safe chars and pad
        var padding = (4 - payload.Length % 4) % 4;
        // Restores stripped base64 padding: a 10-character payload gets (4 - 2) % 4 = 2 '='
        // characters, a 12-character one gets none.
        payload = payload.PadRight(payload.Length + padding, '=');
        payload = payload.Replace('-', '+').Replace('_', '/');

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(payload);
        }
        catch (FormatException)
        {
            return null;
        }

        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;

        // GetString returns null for a JSON null and throws for numbers or objects.
        var sub = root.TryGetProperty("sub", out var subProp) ? subProp.GetString() : null;
        var email = root.TryGetProperty("email", out var emailProp) ? emailProp.GetString() : null;

        string? orgId = null;
        if (root.TryGetProperty("org_id", out var orgIdProp))
        {
            orgId = orgIdProp.GetString();
        }
        else if (root.TryGetProperty("organization_id", out var orgIdAltProp))
        {
            orgId = orgIdAltProp.GetString();
        }
        // Without explicit org claims, the subject (sub) serves as the
        // stable account identifier.
        if (string.IsNullOrEmpty(orgId))
            orgId = sub;

        string? orgName = null;
        if (root.TryGetProperty("org_name", out var orgNameProp))
        {
            orgName = orgNameProp.GetString();
        }
        else if (root.TryGetProperty("organization_name", out var orgNameAltProp))
        {
            orgName = orgNameAltProp.GetString();
        }

        // Because orgId falls back to sub, this is null only when email, both org claims and sub
        // are all missing or empty.
        if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(orgId) && string.IsNullOrEmpty(sub))
            return null;

        // SubjectId carries the raw sub even when it was also copied into OrganizationId.
        return new ClaudeAccountIdentity(email, orgId, sub, orgName, null);
    }

    internal static string ComputeTokenHash(string token)
    {
        // SHA-256 gives 32 bytes, 64 hex characters; only the first 16 (8 bytes) are kept,
        // lowercased.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..16].ToLowerInvariant();
    }

    private void ThrottledLog(string key, Exception ex)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // The timestamp moves only for a new key or after 30 seconds have passed.
            if (!_lastLogTimes.TryGetValue(key, out var lastTime) || now - lastTime >= LogThrottleInterval)
            {
                _lastLogTimes[key] = now;
            }
        }
    }

    private readonly object _lock = new();
}
