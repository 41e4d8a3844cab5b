/*
 * Reads account quota utilization for a bearer access token over HTTP and turns every outcome into
 * a ClaudeUsageSnapshot instead of throwing. There are two independent paths. FetchUsageAsync GETs
 * a usage JSON document and maps its five-hour and seven-day windows through ToSnapshot, while
 * FetchUsageViaHeadersAsync POSTs a fixed token-count request and reads utilization and reset
 * times from response headers. Both classify 401 and 403 bodies with
 * ClaudeProviderErrorClassifier, reset and then record a status code and failure evidence in
 * properties, and rethrow only cancellation requested through the caller's token. The shared
 * HttpClient carries the base address, timeout and User-Agent for every request and is released by
 * Dispose.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ResourceRadar.AiProviders.Claude;

public sealed class ClaudeUsageClient : IDisposable
{
    /// <summary>
    /// One client reused by both fetch methods, so its base address, timeout and default headers
    /// apply to every request.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Uses the platform's default handler and the default base address.
    /// </summary>
    public ClaudeUsageClient() : this(null)
    {
    }

    /// <summary>
    /// A supplied handler becomes owned by the client (disposeHandler true), so Dispose also
    /// releases it. Relative request paths resolve against baseAddress, which lets a caller
    /// redirect both endpoints.
    /// </summary>
    public ClaudeUsageClient(HttpMessageHandler? handler, Uri? baseAddress = null)
    {
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        _http.BaseAddress = baseAddress ?? new Uri("https://api.anthropic.com/");
        // A request that exceeds 15 seconds ends in a TaskCanceledException not tied to the
        // caller's token. The fetch methods then report RequestFailed rather than rethrowing.
        _http.Timeout = TimeSpan.FromSeconds(15);
        _http.DefaultRequestHeaders.Add("User-Agent", "claude-code/1.0.0");
    }

    /// <summary>
    /// Produces a snapshot for every outcome. 401 and 403 responses first check for a billing
    /// status, then fall back to TokenExpired, InsufficientScope or Forbidden. 429 maps to
    /// RateLimited. Any other failure or exception maps to RequestFailed, and a JSON null body maps
    /// to EmptyResponse.
    /// </summary>
    public async Task<ClaudeUsageSnapshot> FetchUsageAsync(string accessToken, CancellationToken ct = default)
    {
        // Resetting first means a send that throws before any response leaves LastStatusCode at 0
        // and no evidence left over from an earlier call.
        LastStatusCode = 0;
        LastProviderEvidence = null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/oauth/usage");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Add("anthropic-beta", "oauth-2025-04-20");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            LastStatusCode = response.StatusCode;

            // The 401 body is read with ReadFailureBodyAsync, so a read error gives an empty body
            // rather than a failure. A billing classification takes precedence over the
            // token-expired result.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                string unauthorizedBody = await ReadFailureBodyAsync(response, ct).ConfigureAwait(false);
                var billingStatus = ClaudeProviderErrorClassifier.ClassifyBillingStatus(unauthorizedBody);
                LastProviderEvidence = ClaudeProviderFailureEvidence.FromHttpResponse(
                    ClaudeProviderFailureEvidenceSource.UsageResponse,
                    (int)response.StatusCode,
                    unauthorizedBody,
                    GetContentType(response),
                    billingStatus);
                if (billingStatus.IsBillingStatus)
                {
                    return new ClaudeUsageSnapshot(
                        0, 0, null, null, null, false,
                        ClaudeUsageErrorKind.BillingStatus,
                        billingStatus.ErrorMessage)
                    {
                        ProviderEvidence = LastProviderEvidence
                    };
                }

                return new ClaudeUsageSnapshot(
                    0, 0, null, null, null, false,
                    ClaudeUsageErrorKind.TokenExpired,
                    "Token expired")
                {
                    ProviderEvidence = LastProviderEvidence
                };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // Unlike the 401 branch, this read is direct, so a failure reading the body
                // reaches the outer catch and yields RequestFailed.
                string forbiddenBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var billingStatus = ClaudeProviderErrorClassifier.ClassifyBillingStatus(forbiddenBody);
                LastProviderEvidence = ClaudeProviderFailureEvidence.FromHttpResponse(
                    ClaudeProviderFailureEvidenceSource.UsageResponse,
                    (int)response.StatusCode,
                    forbiddenBody,
                    GetContentType(response),
                    billingStatus);
                if (billingStatus.IsBillingStatus)
                {
                    return new ClaudeUsageSnapshot(
                        0, 0, null, null, null, false,
                        ClaudeUsageErrorKind.BillingStatus,
                        billingStatus.ErrorMessage)
                    {
                        ProviderEvidence = LastProviderEvidence
                    };
                }

                // This is a case-insensitive substring test, so any body mentioning "scope"
                // anywhere, such as "missing scope", counts as InsufficientScope.
                bool scopeError = forbiddenBody.Contains("user:profile", StringComparison.OrdinalIgnoreCase) ||
                                  forbiddenBody.Contains("scope", StringComparison.OrdinalIgnoreCase);
                string message = scopeError ? "user:profile scope required" : "Forbidden";
                return new ClaudeUsageSnapshot(
                    0, 0, null, null, null, false,
                    scopeError ? ClaudeUsageErrorKind.InsufficientScope : ClaudeUsageErrorKind.Forbidden,
                    message)
                {
                    ProviderEvidence = LastProviderEvidence
                };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                // The 429 body is never read, so the evidence carries a null body and the keyword
                // "None".
                LastProviderEvidence = new ClaudeProviderFailureEvidence(
                    ClaudeProviderFailureEvidenceSource.UsageResponse,
                    (int)response.StatusCode,
                    null,
                    detectedKeyword: "None");
                return new ClaudeUsageSnapshot(
                    0, 0, null, null, null, false,
                    ClaudeUsageErrorKind.RateLimited,
                    "Rate limited")
                {
                    ProviderEvidence = LastProviderEvidence
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                // Evidence is recorded before EnsureSuccessStatusCode throws HttpRequestException.
                // The catch below returns RequestFailed with that exception's message; the
                // snapshot there has no evidence attached, but LastProviderEvidence keeps it.
                LastProviderEvidence = new ClaudeProviderFailureEvidence(
                    ClaudeProviderFailureEvidenceSource.UsageResponse,
                    (int)response.StatusCode,
                    null,
                    detectedKeyword: "None");
            }
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body of literal JSON null deserializes to null and gives EmptyResponse. Malformed
            // JSON throws JsonException and becomes RequestFailed.
            var data = JsonSerializer.Deserialize<ClaudeUsageResponse>(body);
            if (data == null)
            {
                return new ClaudeUsageSnapshot(0, 0, null, null, null, false, ClaudeUsageErrorKind.EmptyResponse, "Empty response");
            }

            return ToSnapshot(data);
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller propagates. A timeout cancellation falls
            // through to the general catch.
            throw;
        }
        catch (Exception ex)
        {
            return new ClaudeUsageSnapshot(
                0, 0, null, null, null, false,
                ClaudeUsageErrorKind.RequestFailed,
                ex.Message);
        }
    }

    /// <summary>
    /// Alternative read path: sends a minimal token-count request and reads the unified five-hour
    /// and seven-day headers. Error mapping matches FetchUsageAsync, except that the catch also
    /// attaches any evidence recorded before the exception.
    /// </summary>
    public async Task<ClaudeUsageSnapshot> FetchUsageViaHeadersAsync(string accessToken, CancellationToken ct = default)
    {
        // Only LastHeaderStatusCode is reset, so LastStatusCode from the other path stays
        // available for comparison.
        LastHeaderStatusCode = 0;
        LastProviderEvidence = null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "v1/messages/count_tokens");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Add("anthropic-beta", "oauth-2025-04-20");
            request.Headers.Add("anthropic-version", "2023-06-01");
            // The request body is constant; on success only response headers are used and the body
            // is never read.
            request.Content = new StringContent(
                "{\"model\":\"claude-sonnet-4-20250514\",\"messages\":[{\"role\":\"user\",\"content\":\"x\"}]}",
                Encoding.UTF8,
                "application/json");

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            LastHeaderStatusCode = response.StatusCode;

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                string unauthorizedBody = await ReadFailureBodyAsync(response, ct).ConfigureAwait(false);
                var billingStatus = ClaudeProviderErrorClassifier.ClassifyBillingStatus(unauthorizedBody);
                LastProviderEvidence = ClaudeProviderFailureEvidence.FromHttpResponse(
                    ClaudeProviderFailureEvidenceSource.HeaderUsageResponse,
                    (int)response.StatusCode,
                    unauthorizedBody,
                    GetContentType(response),
                    billingStatus);
                if (billingStatus.IsBillingStatus)
                {
                    return new ClaudeUsageSnapshot(
                        0, 0, null, null, null, false,
                        ClaudeUsageErrorKind.BillingStatus,
                        billingStatus.ErrorMessage)
                    {
                        ProviderEvidence = LastProviderEvidence
                    };
                }

                return new ClaudeUsageSnapshot(
                    0, 0, null, null, null, false,
                    ClaudeUsageErrorKind.TokenExpired,
                    "Token expired")
                {
                    ProviderEvidence = LastProviderEvidence
                };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                LastProviderEvidence = new ClaudeProviderFailureEvidence(
                    ClaudeProviderFailureEvidenceSource.HeaderUsageResponse,
                    (int)response.StatusCode,
                    null,
                    detectedKeyword: "None");
                return new ClaudeUsageSnapshot(
                    0, 0, null, null, null, false,
                    ClaudeUsageErrorKind.RateLimited,
                    "Rate limited")
                {
                    ProviderEvidence = LastProviderEvidence
                };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                string forbiddenBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var billingStatus = ClaudeProviderErrorClassifier.ClassifyBillingStatus(forbiddenBody);
                LastProviderEvidence = ClaudeProviderFailureEvidence.FromHttpResponse(
                    ClaudeProviderFailureEvidenceSource.HeaderUsageResponse,
                    (int)response.StatusCode,
                    forbiddenBody,
                    GetContentType(response),
                    billingStatus);
                if (billingStatus.IsBillingStatus)
                {
                    return new ClaudeUsageSnapshot(
                        0, 0, null, null, null, false,
                        ClaudeUsageErrorKind.BillingStatus,
                        billingStatus.ErrorMessage)
                    {
                        ProviderEvidence = LastProviderEvidence
                    };
                }

                bool scopeError = forbiddenBody.Contains("user:profile", StringComparison.OrdinalIgnoreCase) ||
                                  forbiddenBody.Contains("scope", StringComparison.OrdinalIgnoreCase);
                string message = scopeError ? "user:profile scope required" : "Forbidden";
                return new ClaudeUsageSnapshot(
                    0, 0, null, null, null, false,
                    scopeError ? ClaudeUsageErrorKind.InsufficientScope : ClaudeUsageErrorKind.Forbidden,
                    message)
                {
                    ProviderEvidence = LastProviderEvidence
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                // count_tokens request body is static, so non-success here is not token-invalidation by default.
                // Preserve status for diagnostics without mapping to TokenExpired.
                LastProviderEvidence = new ClaudeProviderFailureEvidence(
                    ClaudeProviderFailureEvidenceSource.HeaderUsageResponse,
                    (int)response.StatusCode,
                    null,
                    detectedKeyword: "None");
                // The throw lands in the catch below, whose snapshot carries the evidence just
                // recorded.
                response.EnsureSuccessStatusCode();
            }

            // Each header may be absent or invalid, giving null. The first value that parses and
            // normalizes wins.
            double? fiveHour = TryParseUtilizationHeader(response.Headers, "anthropic-ratelimit-unified-5h-utilization");
            double? sevenDay = TryParseUtilizationHeader(response.Headers, "anthropic-ratelimit-unified-7d-utilization");

            // When neither window can be read, the result is EmptyResponse with IsAvailable false.
            if (fiveHour == null && sevenDay == null)
            {
                return new ClaudeUsageSnapshot(0, 0, null, null, null, false, ClaudeUsageErrorKind.EmptyResponse, "No unified headers in response");
            }

            var fiveHourReset = TryParseUnixResetHeader(response.Headers, "anthropic-ratelimit-unified-5h-reset");
            var sevenDayReset = TryParseUnixResetHeader(response.Headers, "anthropic-ratelimit-unified-7d-reset");

            // A missing window is reported as 0. HasSevenDayUtilizationData tells a real 0 from an
            // absent seven-day header, and PlanName is null because headers carry no tier.
            return new ClaudeUsageSnapshot(
                fiveHour ?? 0,
                sevenDay ?? 0,
                fiveHourReset,
                sevenDayReset,
                null,
                true,
                ClaudeUsageErrorKind.None,
                null)
            {
                IsFromHeaderFallback = true,
                HasSevenDayUtilizationData = sevenDay != null,
                QuotaReadPath = ClaudeQuotaReadPath.HeaderFallback
            };
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Evidence is present when the exception came from the non-success branch, and null
            // when the send itself failed.
            return new ClaudeUsageSnapshot(
                0, 0, null, null, null, false,
                ClaudeUsageErrorKind.RequestFailed,
                ex.Message)
            {
                ProviderEvidence = LastProviderEvidence
            };
        }
    }

    /// <summary>
    /// Status of the latest FetchUsageAsync response, or 0 when that call never got one. It is
    /// unaffected by the header path.
    /// </summary>
    public System.Net.HttpStatusCode LastStatusCode { get; private set; }
    public System.Net.HttpStatusCode LastHeaderStatusCode { get; private set; }
    /// <summary>
    /// Shared by both methods: each call clears it, and only failure branches set it.
    /// </summary>
    internal ClaudeProviderFailureEvidence? LastProviderEvidence { get; private set; }

    /// <summary>
    /// Maps the JSON payload without throwing. A missing window gives utilization 0 and a null
    /// reset.
    /// </summary>
    private ClaudeUsageSnapshot ToSnapshot(ClaudeUsageResponse data)
    {
        double fiveHour = NormalizePrimaryUtilization(data.FiveHour?.Utilization);
        double sevenDay = NormalizePrimaryUtilization(data.SevenDay?.Utilization);
        DateTime? fiveHourReset = ParseIso8601(data.FiveHour?.ResetsAt);
        DateTime? sevenDayReset = ParseIso8601(data.SevenDay?.ResetsAt);
        string? planName = ResolvePlanName(data.RateLimitTier);
        // The raw tier is kept only when present but unrecognised, e.g. "basic" gives PlanName
        // null and RawPlanTier "basic"; "pro" gives "Pro" and a null raw tier.
        string? rawTier = !string.IsNullOrEmpty(data.RateLimitTier) && planName == null ? data.RateLimitTier : null;

        // HasSevenDayUtilizationData is true whenever the seven_day object exists, even if its
        // utilization was null and normalized to 0.
        return new ClaudeUsageSnapshot(
            fiveHour, sevenDay,
            fiveHourReset, sevenDayReset,
            planName,
            true,
            ClaudeUsageErrorKind.None,
            null)
        {
            HasSevenDayUtilizationData = data.SevenDay != null,
            RawPlanTier = rawTier
        };
    }

    /// <summary>
    /// Returns a UTC DateTime or null. Strings without an offset are taken as UTC; offsets are
    /// converted to UTC.
    /// </summary>
    private static DateTime? ParseIso8601(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsedOffset))
        {
            return parsedOffset.UtcDateTime;
        }

        // Second attempt with DateTime for strings DateTimeOffset rejects, still normalizing the
        // result to UTC.
        if (DateTime.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed))
        {
            return parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
        }

        return null;
    }

    /// <summary>
    /// Matching is a case-insensitive substring search checked in a fixed order, so a tier
    /// containing both "pro" and "max" resolves to "Max".
    /// </summary>
    private static string? ResolvePlanName(string? tier)
    {
        if (string.IsNullOrEmpty(tier))
        {
            return null;
        }

        var lower = tier.ToLowerInvariant();
        if (lower.Contains("max"))
            return "Max";
        if (lower.Contains("pro"))
            return "Pro";
        if (lower.Contains("team"))
            return "Team";
        if (lower.Contains("enterprise"))
            return "Enterprise";

        return null;
    }

    private static double? TryParseUtilizationHeader(HttpResponseHeaders headers, string headerName)
    {
        if (headers.TryGetValues(headerName, out var values))
        {
            foreach (var value in values)
            {
                // NumberStyles.Float accepts exponents, so "4.2e1" parses as 42. Unparsable or
                // out-of-range values are skipped and the next value is tried.
                if (double.TryParse(
                    value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsed))
                {
                    if (TryNormalizeHeaderUtilization(parsed, out var normalized))
                    {
                        return normalized;
                    }
                }
            }
        }

        return null;
    }

    private static DateTime? TryParseUnixResetHeader(HttpResponseHeaders headers, string headerName)
    {
        if (headers.TryGetValues(headerName, out var values))
        {
            foreach (var value in values)
            {
                // NumberStyles.None accepts digits only, so a sign, whitespace or decimal point
                // makes the value unusable.
                if (long.TryParse(
                    value,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var unixSeconds))
                {
                    // A value of 0 is rejected as no reset time.
                    if (unixSeconds > 0)
                    {
                        try
                        {
                            // Seconds beyond the supported DateTimeOffset range throw, and the
                            // loop moves on to the next value.
                            var parsed = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
                            return parsed.UtcDateTime;
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            // Invalid unix epoch value from API response.
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts only finite values from 0 to 100 inclusive and converts fractions to percent.
    /// </summary>
    private static bool TryNormalizeHeaderUtilization(double value, out double normalized)
    {
        normalized = 0;
        if (!double.IsFinite(value) || value < 0 || value > 100)
        {
            return false;
        }

        // Values up to 1 are read as fractions: 0.42 becomes 42 and 1 becomes 100, while 1.5 stays
        // 1.5 and 100.5 was already rejected.
        normalized = value <= 1 ? value * 100 : value;
        return true;
    }

    /// <summary>
    /// Unlike the header path, no fraction scaling is applied. Null, NaN, infinity and negatives
    /// become 0, and anything over 100 is capped, e.g. 150 becomes 100.
    /// </summary>
    private static double NormalizePrimaryUtilization(double? value)
    {
        if (!value.HasValue || !double.IsFinite(value.Value) || value.Value < 0)
        {
            return 0;
        }

        return Math.Min(value.Value, 100);
    }

    /// <summary>
    /// Reads a failure body for classification. A read error yields an empty string, but
    /// caller-requested cancellation still propagates.
    /// </summary>
    private static async Task<string> ReadFailureBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Full media type including parameters such as charset, or null when the response declares
    /// none.
    /// </summary>
    private static string? GetContentType(HttpResponseMessage response)
    {
        return response.Content.Headers.ContentType?.ToString();
    }

    /// <summary>
    /// Also disposes a handler passed to the constructor, because it was attached with
    /// disposeHandler true.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
    }
}
