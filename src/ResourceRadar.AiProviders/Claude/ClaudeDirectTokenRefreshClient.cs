/*
 * Sends one refresh-token grant as a JSON POST to the provider's token endpoint and returns a
 * ClaudeDirectTokenRefreshResult. HTTP failures, timeouts and success bodies that are not JSON
 * become results, not exceptions. A non-success status is checked for billing wording and reduced
 * to failure evidence. A success body must carry a string access token and an integer lifetime.
 * Each instance owns its HttpClient and releases it in Dispose.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ResourceRadar.AiProviders.Claude;

/// <summary>
/// Exchanges a Claude Code refresh token for a new access token at the Anthropic OAuth token endpoint.
/// </summary>
internal sealed class ClaudeDirectTokenRefreshClient : IClaudeDirectTokenRefreshClient, IDisposable
{
    private readonly HttpClient _http;

    /// <summary>
    /// The relative path in RefreshAsync resolves against this base, so a supplied base whose path
    /// lacks a trailing slash loses its last segment. Requests give up after 15 seconds.
    /// </summary>
    public ClaudeDirectTokenRefreshClient(Uri? baseAddress = null)
    {
        _http = new HttpClient();
        _http.BaseAddress = baseAddress ?? new Uri("https://console.anthropic.com/");
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<ClaudeDirectTokenRefreshResult> RefreshAsync(
        string refreshToken,
        IReadOnlyCollection<string> scopes,
        string clientId,
        CancellationToken cancellationToken)
    {
        // Scopes go out as one space-separated string, so {"a", "b"} becomes "a b", and an empty
        // collection sends an empty scope.
        var payload = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = clientId,
            ["scope"] = string.Join(' ', scopes),
        });

        try
        {
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync("v1/oauth/token", content, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var classification = ClaudeProviderErrorClassifier.ClassifyBillingStatus(body);
                var evidence = ClaudeProviderFailureEvidence.FromHttpResponse(
                    ClaudeProviderFailureEvidenceSource.DirectTokenRefreshFailure,
                    (int)response.StatusCode,
                    body,
                    response.Content.Headers.ContentType?.ToString(),
                    classification);
                // Only 400, 401 and 403 count as the refresh token itself being refused. Any other
                // failure status, such as 429 or 500, is reported as RequestFailed.
                var rejected = (int)response.StatusCode is 400 or 401 or 403;
                return new ClaudeDirectTokenRefreshResult(
                    rejected ? ClaudeDirectTokenRefreshOutcome.RefreshTokenRejected : ClaudeDirectTokenRefreshOutcome.RequestFailed,
                    null, null, default, null, evidence);
            }

            // Only success bodies are parsed. A body that is not JSON lands in the JsonException
            // handler below as InvalidResponse with InvalidJson evidence.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (!root.TryGetProperty("access_token", out var accessToken) ||
                accessToken.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("expires_in", out var expiresIn) ||
                !expiresIn.TryGetInt64(out var expiresInSeconds))
            {
                return InvalidResponse(response, body);
            }

            var newRefreshToken = root.TryGetProperty("refresh_token", out var refresh) && refresh.ValueKind == JsonValueKind.String
                ? refresh.GetString()
                : null;
            // Granted scopes are split on spaces with empty entries dropped, so "a  b" gives ["a",
            // "b"]. A missing or non-string scope gives null rather than failing.
            var grantedScopes = root.TryGetProperty("scope", out var scope) && scope.ValueKind == JsonValueKind.String
                ? scope.GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                : null;
            // Expiry counts from when the response is handled, so expires_in 3600 gives UtcNow
            // plus one hour.
            return new ClaudeDirectTokenRefreshResult(
                ClaudeDirectTokenRefreshOutcome.Succeeded,
                accessToken.GetString(),
                newRefreshToken,
                DateTime.UtcNow.AddSeconds(expiresInSeconds),
                grantedScopes,
                null!);
        }
        catch (JsonException)
        {
            return new ClaudeDirectTokenRefreshResult(
                ClaudeDirectTokenRefreshOutcome.InvalidResponse,
                null, null, default, null,
                new ClaudeProviderFailureEvidence(ClaudeProviderFailureEvidenceSource.DirectTokenRefreshFailure, null, null, "InvalidJson"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The filter admits these only while the caller's token is not cancelled. That covers
            // network errors and the client's own timeout, while caller cancellation still
            // propagates as an exception.
            return new ClaudeDirectTokenRefreshResult(
                ClaudeDirectTokenRefreshOutcome.RequestFailed,
                null, null, default, null,
                new ClaudeProviderFailureEvidence(ClaudeProviderFailureEvidenceSource.DirectTokenRefreshFailure, null, null, "RequestFailed"));
        }
    }

    /// <summary>
    /// Used when a success body parses but lacks the required fields. No body is passed to the
    /// classifier, so this evidence reads NotBillingStatus with keyword None.
    /// </summary>
    private static ClaudeDirectTokenRefreshResult InvalidResponse(HttpResponseMessage response, string body)
        => new(
            ClaudeDirectTokenRefreshOutcome.InvalidResponse,
            null, null, default, null,
            ClaudeProviderFailureEvidence.FromHttpResponse(
                ClaudeProviderFailureEvidenceSource.DirectTokenRefreshFailure,
                (int)response.StatusCode,
                body,
                response.Content.Headers.ContentType?.ToString(),
                ClaudeProviderErrorClassifier.ClassifyBillingStatus(null)));

    public void Dispose()
    {
        _http.Dispose();
    }
}
