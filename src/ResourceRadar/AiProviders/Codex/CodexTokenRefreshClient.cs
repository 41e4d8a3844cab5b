/*
 * Exchanges a refresh token for a new access token by POSTing a form-encoded refresh_token grant
 * to an OAuth token endpoint, and reports the outcome as a CodexTokenRefreshResult instead of
 * throwing; the one exception is cancellation requested by the caller. RefreshAsync treats 400,
 * 401 and 403 as an unusable refresh token. On success it checks the JSON payload's access token,
 * token type and scopes, then turns expires_in into an absolute UTC expiry. The static helpers
 * summarise an error response as its HTTP status plus scalar error fields, redacting any value
 * that mentions credential terms. The instance owns its HttpClient, and any handler passed in,
 * until Dispose is called.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ResourceRadar.AiProviders.Codex
{
    /// <summary>
    /// Every failure path returns null tokens and DateTime.MinValue for ExpiresAtUtc, so callers
    /// should branch on Success or ErrorKind before reading the other fields.
    /// </summary>
    public readonly record struct CodexTokenRefreshResult(
        bool Success,
        string? AccessToken,
        string? RefreshToken,
        DateTime ExpiresAtUtc,
        CodexTokenRefreshErrorKind ErrorKind,
        string? ErrorMessage);

    public sealed class CodexTokenRefreshClient : IDisposable
    {
        internal const string CodexClientId = "YOUR_CODEX_CLIENT_ID";
        private const string DefaultTokenPath = "oauth/token";
        private const string RequiredScopes = "openid profile email offline_access api.connectors.read api.connectors.invoke";
        /// <summary>
        /// Built once from RequiredScopes; HasRequiredScopes requires each of these six names in
        /// the granted scope string.
        /// </summary>
        private static readonly string[] RequiredScopeNames = RequiredScopes.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        private readonly HttpClient _http;
        private readonly string _tokenPath;

        /// <summary>
        /// Shape of the token endpoint's JSON body. A missing expires_in deserializes to 0, which
        /// RefreshAsync treats as no expiry given.
        /// </summary>
        private sealed class TokenRefreshResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("access_token")]
            public string? AccessToken { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
            public string? RefreshToken { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
            public int ExpiresIn { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("scope")]
            public string? Scope { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("token_type")]
            public string? TokenType { get; set; }
        }

        public CodexTokenRefreshClient()
            : this(handler: null)
        {
        }

        public CodexTokenRefreshClient(HttpMessageHandler? handler, Uri? baseAddress = null, string? tokenPath = null)
        {
            // With disposeHandler true the HttpClient takes ownership of the supplied handler, and
            // Dispose releases both.
            _http = handler != null ? new HttpClient(handler, disposeHandler: true) : new HttpClient();
            _http.BaseAddress = baseAddress ?? new Uri("https://auth.openai.com/");
            // When this timeout fires, HttpClient throws TaskCanceledException while ct is not
            // cancelled, so the catch filter below reports it as NetworkError.
            _http.Timeout = TimeSpan.FromSeconds(20);
            _http.DefaultRequestHeaders.Add("User-Agent", "ResourceRadar/1.0");
            _tokenPath = tokenPath ?? DefaultTokenPath;
        }

        public async Task<CodexTokenRefreshResult> RefreshAsync(
            string refreshToken,
            CancellationToken ct = default)
        {
            // Rejects empty input before any network call, using the same error kind as a
            // server-side rejection.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return new CodexTokenRefreshResult(
                    Success: false,
                    AccessToken: null,
                    RefreshToken: null,
                    ExpiresAtUtc: DateTime.MinValue,
                    ErrorKind: CodexTokenRefreshErrorKind.InvalidRefreshToken,
                    ErrorMessage: "No refresh token provided");
            }

            try
            {
                var form = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "refresh_token"),
                    new KeyValuePair<string, string>("refresh_token", refreshToken),
                    new KeyValuePair<string, string>("client_id", CodexClientId),
                });

                using var response = await _http.PostAsync(_tokenPath, form, ct).ConfigureAwait(false);

                // 400 and 401 are both mapped to InvalidRefreshToken rather than NetworkError, so
                // callers treat the token as unusable and do not retry it.
                if (response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.BadRequest)
                {
                    // Reads the error body through the redacting summarizer before the result is
                    // built.
                    await BuildRefreshFailureLogDetailAsync(response, ct).ConfigureAwait(false);
                    return new CodexTokenRefreshResult(
                        Success: false,
                        AccessToken: null,
                        RefreshToken: null,
                        ExpiresAtUtc: DateTime.MinValue,
                        ErrorKind: CodexTokenRefreshErrorKind.InvalidRefreshToken,
                        ErrorMessage: "Refresh token is invalid or expired");
                }

                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    await BuildRefreshFailureLogDetailAsync(response, ct).ConfigureAwait(false);
                    return new CodexTokenRefreshResult(
                        Success: false,
                        AccessToken: null,
                        RefreshToken: null,
                        ExpiresAtUtc: DateTime.MinValue,
                        ErrorKind: CodexTokenRefreshErrorKind.InvalidRefreshToken,
                        ErrorMessage: "Refresh token rejected (403 Forbidden)");
                }

                // Any other non-success status, for example 500, throws HttpRequestException here,
                // and the general catch reports it as NetworkError.
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A malformed body throws JsonException, which also ends up as NetworkError. A
                // literal JSON null yields a null payload, which the next check handles.
                var payload = JsonSerializer.Deserialize<TokenRefreshResponse>(content);

                if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken))
                {
                    return new CodexTokenRefreshResult(
                        Success: false,
                        AccessToken: null,
                        RefreshToken: null,
                        ExpiresAtUtc: DateTime.MinValue,
                        ErrorKind: CodexTokenRefreshErrorKind.UnexpectedResponse,
                        ErrorMessage: "Empty or invalid token refresh response");
                }

                // A missing token_type is accepted. If the field is present, it must be Bearer.
                if (payload.TokenType is not null && !IsBearerTokenType(payload.TokenType))
                {
                    return new CodexTokenRefreshResult(
                        Success: false,
                        AccessToken: null,
                        RefreshToken: null,
                        ExpiresAtUtc: DateTime.MinValue,
                        ErrorKind: CodexTokenRefreshErrorKind.UnexpectedResponse,
                        ErrorMessage: "Token refresh response token_type must be Bearer");
                }

                // A missing scope is accepted. If the field is present, it must contain every
                // required scope, and extra scopes are allowed.
                if (payload.Scope is not null && !HasRequiredScopes(payload.Scope))
                {
                    return new CodexTokenRefreshResult(
                        Success: false,
                        AccessToken: null,
                        RefreshToken: null,
                        ExpiresAtUtc: DateTime.MinValue,
                        ErrorKind: CodexTokenRefreshErrorKind.UnexpectedResponse,
                        ErrorMessage: "Token refresh response is missing required scopes");
                }

                // expires_in 3600 gives now plus one hour. A value of 0 or a negative value falls
                // back to the same one hour.
                var expiresAt = payload.ExpiresIn > 0
                    ? DateTime.UtcNow.AddSeconds(payload.ExpiresIn)
                    : DateTime.UtcNow.AddHours(1);

                // If the server does not rotate the refresh token, the caller's token is returned
                // so it can be stored again unchanged.
                var newRefreshToken = string.IsNullOrWhiteSpace(payload.RefreshToken)
                    ? refreshToken
                    : payload.RefreshToken;

                return new CodexTokenRefreshResult(
                    Success: true,
                    AccessToken: payload.AccessToken,
                    RefreshToken: newRefreshToken,
                    ExpiresAtUtc: expiresAt,
                    ErrorKind: CodexTokenRefreshErrorKind.None,
                    ErrorMessage: null);
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested through ct propagates to the caller; a timeout is
                // handled by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                // HttpRequestException, timeouts and JsonException are all reported here, with the
                // exception's message as the error text.
                return new CodexTokenRefreshResult(
                    Success: false,
                    AccessToken: null,
                    RefreshToken: null,
                    ExpiresAtUtc: DateTime.MinValue,
                    ErrorKind: CodexTokenRefreshErrorKind.NetworkError,
                    ErrorMessage: ex.Message);
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        private static bool IsBearerTokenType(string tokenType)
        {
            // Comparison ignores surrounding whitespace and case, so " bearer" passes.
            return string.Equals(tokenType?.Trim(), "Bearer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reading the body is best-effort: a failed read leaves it empty, and the summary then
        /// falls back to just the status code.
        /// </summary>
        private static async Task<string> BuildRefreshFailureLogDetailAsync(
            HttpResponseMessage response,
            CancellationToken ct)
        {
            var body = string.Empty;
            try
            {
                body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Auth diagnostics are best-effort; the refresh result remains authoritative.
            }

            return BuildRefreshFailureLogDetail((int)response.StatusCode, body);
        }

        /// <summary>
        /// Example: status 400 with body {"error":"invalid_grant","error_description":"Refresh
        /// token expired"} gives "HTTP 400; error=invalid_grant; error_description=[redacted]",
        /// because the description value contains "token".
        /// </summary>
        internal static string BuildRefreshFailureLogDetail(int statusCode, string? responseBody)
        {
            var fields = new List<string>();
            AddSafeErrorField(fields, responseBody, "error");
            AddSafeErrorField(fields, responseBody, "error_description");

            // If the body is empty, is not JSON, or has neither field, the result is just "HTTP
            // 400".
            return fields.Count == 0
                ? $"HTTP {statusCode}"
                : $"HTTP {statusCode}; {string.Join("; ", fields)}";
        }

        /// <summary>
        /// Parses the whole body on each call, so the body is parsed once per requested field. A
        /// field is appended only if it is a non-blank scalar.
        /// </summary>
        private static void AddSafeErrorField(List<string> fields, string? responseBody, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return;
            }

            try
            {
                using var document = JsonDocument.Parse(responseBody);
                // Arrays, strings and other non-object roots contribute nothing, even when they
                // are valid JSON.
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty(fieldName, out var fieldValue))
                {
                    return;
                }

                // Nested objects, arrays and null values map to null and are skipped.
                var rawValue = GetScalarLogValue(fieldValue);
                if (string.IsNullOrWhiteSpace(rawValue))
                {
                    return;
                }

                // Both the field name and its value are checked, so either one matching a
                // credential term hides the value while keeping the field name.
                var safeValue = ContainsCredentialTerm(fieldName) || ContainsCredentialTerm(rawValue)
                    ? "[redacted]"
                    : rawValue;

                fields.Add($"{fieldName}={safeValue}");
            }
            catch (JsonException)
            {
                // Non-JSON responses may contain credential-bearing debris; do not surface them.
            }
        }

        private static string? GetScalarLogValue(JsonElement element)
        {
            // Numbers keep their raw JSON text, so 1.50 is logged as written rather than
            // reformatted.
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null,
            };
        }

        private static bool ContainsCredentialTerm(string value)
        {
            // Substring, case-insensitive matching, so any value containing these letters anywhere
            // is redacted.
            return value.Contains("token", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("code", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("authorization", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("credential", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasRequiredScopes(string scope)
        {
            // Splits on spaces, drops blanks and compares case-sensitively. For example, "openid
            // profile email offline_access api.connectors.read" fails because
            // api.connectors.invoke is missing, and the order of names does not matter.
            var grantedScopes = new HashSet<string>(
                scope.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.Ordinal);

            foreach (var requiredScope in RequiredScopeNames)
            {
                if (!grantedScopes.Contains(requiredScope))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
