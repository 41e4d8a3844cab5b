/*
 * CodexTokenResponse maps the token endpoint's snake_case JSON fields. CodexTokenExchangeResult is
 * a separate record for the outcome of an exchange, and its Fail factory builds the failed case.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ResourceRadar.Security;

/// <summary>
/// Response from OpenAI token endpoint.
/// </summary>
public sealed class CodexTokenResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("id_token")]
    public string? IdToken { get; set; }

    /// <summary>
    /// Non-nullable, so a reply without expires_in leaves this at 0 rather than null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("scope")]
    public string? Scope { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("token_type")]
    public string? TokenType { get; set; }
}

/// <summary>
/// Result of token exchange.
/// </summary>
public readonly record struct CodexTokenExchangeResult(
    bool Success,
    string? AccessToken,
    string? RefreshToken,
    string? IdToken,
    DateTime ExpiresAtUtc,
    string[]? Scopes,
    string? ErrorMessage)
{
    /// <summary>
    /// Every token field and Scopes are null and the expiry is DateTime.MinValue, so callers must
    /// check Success before reading them.
    /// </summary>
    public static CodexTokenExchangeResult Fail(string error) =>
        new(false, null, null, null, DateTime.MinValue, null, error);
}
