/*
 * Reads the Codex auth file under the user profile, derives a credential status from it, and
 * writes rotated tokens back after a refresh. One lock guards the cached parse of the file, the
 * rejected access and refresh tokens, and the authoritative usage state. Status checks reuse the
 * cached parse until InvalidateCache or a refresh clears it. Rejections are remembered in memory
 * by exact token text, so a different token found in the file is judged afresh.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ResourceRadar.Security;

namespace ResourceRadar.AiProviders.Codex;

/// <summary>
/// Reads the local Codex credentials (~/.codex/auth.json) and refreshes their tokens.
/// </summary>
public sealed class CodexCredentialProvider
{
    private const string RefreshTokenRejectedMessage = "Saved refresh token was rejected";
    private readonly string _authFilePath;
    private readonly string? _codexHomePath;
    private readonly object _lock = new();
    private CodexAuthFileRead? _cachedRead;
    /// <summary>
    /// Set by MarkTokenRejected. InspectStatus reports OAuthTokenRejected while the file still
    /// holds this exact access token.
    /// </summary>
    private string? _rejectedAccessToken;
    private string? _rejectedDetailMessage;
    /// <summary>
    /// Set when the refresh endpoint answers InvalidRefreshToken. While the file holds this exact
    /// token, further refresh attempts are blocked and an expired access token reads as rejected.
    /// </summary>
    private string? _rejectedRefreshToken;
    private CodexAppServerAuthoritativeUsageState _authoritativeUsageState;

    public CodexCredentialProvider()
        : this(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetEnvironmentVariable("CODEX_HOME"))
    {
    }

    /// <summary>
    /// The auth file is always taken from the profile's .codex folder. CODEX_HOME is only checked,
    /// in CreateStatus, for an auth.json there when the profile file is missing, and a blank value
    /// counts as unset.
    /// </summary>
    internal CodexCredentialProvider(string userProfilePath, string? codexHomePath = null)
    {
        _authFilePath = Path.Combine(userProfilePath, ".codex", "auth.json");
        _codexHomePath = string.IsNullOrWhiteSpace(codexHomePath) ? null : codexHomePath;
    }

    /// <summary>
    /// Checks run in this order: a read that is not OAuthTokenValid returns its own kind, then a
    /// rejected access token, then a missing exp claim (UnknownExpiry), then expiry against now. An
    /// expired token reads as OAuthTokenRejected only if its refresh token was already refused, and
    /// otherwise as OAuthTokenExpired.
    /// </summary>
    internal CodexCredentialStatus InspectStatus()
    {
        var read = Read();
        if (read.Kind != CodexCredentialStatusKind.OAuthTokenValid)
        {
            return CreateStatus(read, read.Kind, read.DetailMessage);
        }

        lock (_lock)
        {
            if (_rejectedAccessToken != null && string.Equals(_rejectedAccessToken, read.AccessToken, StringComparison.Ordinal))
            {
                return CreateStatus(read, CodexCredentialStatusKind.OAuthTokenRejected, _rejectedDetailMessage);
            }
        }

        if (read.ExpiresAtUtc is not DateTime expiresAtUtc)
        {
            return CreateStatus(read, CodexCredentialStatusKind.OAuthTokenUnknownExpiry, null);
        }

        // Expiry is compared to UtcNow with no margin, so a token one second from expiry still
        // counts as valid.
        if (expiresAtUtc > DateTime.UtcNow)
        {
            return CreateStatus(read, CodexCredentialStatusKind.OAuthTokenValid, null);
        }

        return IsRefreshTokenRejected(read.RefreshToken)
            ? CreateStatus(read, CodexCredentialStatusKind.OAuthTokenRejected, RefreshTokenRejectedMessage)
            : CreateStatus(read, CodexCredentialStatusKind.OAuthTokenExpired, null);
    }

    /// <summary>
    /// Reports presence flags for the tokens, not the token values themselves.
    /// </summary>
    public CodexAuthMetadataSnapshot InspectAuthMetadata()
    {
        var read = Read();
        return new CodexAuthMetadataSnapshot(
            _authFilePath,
            read.AuthMode!,
            read.HasApiKey,
            !string.IsNullOrEmpty(read.AccessToken),
            !string.IsNullOrEmpty(read.RefreshToken),
            read.AccountId!,
            !string.IsNullOrWhiteSpace(read.AccountId),
            read.LastRefreshUtc,
            read.LastWriteUtc,
            read.DetailMessage!,
            read.AccountEmail);
    }

    public string? GetAccessToken()
    {
        var status = InspectStatus();
        return CodexConnectionState.CanUseDetectedCredential(status) ? Read().AccessToken : null;
    }

    public void InvalidateCache()
    {
        lock (_lock)
        {
            _cachedRead = null;
        }
    }

    /// <summary>
    /// A later call replaces the stored token and message, so only one rejected access token is
    /// tracked at a time.
    /// </summary>
    internal void MarkTokenRejected(string token, CodexCredentialFailureKind failureKind, string detailMessage)
    {
        lock (_lock)
        {
            _rejectedAccessToken = token;
            _rejectedDetailMessage = detailMessage;
        }
    }

    public async Task<(bool Refreshed, string? AccessToken, CodexTokenRefreshErrorKind ErrorKind, string? ErrorMessage)> TryRefreshCredentialsFileTokenAsync(
        CodexTokenRefreshClient refreshClient,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(refreshClient);
        // Dropping the cache first makes the refresh use the file as it is now, including tokens
        // written there by another process.
        InvalidateCache();
        var read = Read();
        // Root is null for every failed read, so a missing, unreadable or malformed file also
        // reports InvalidRefreshToken.
        if (string.IsNullOrEmpty(read.RefreshToken) || read.Root == null)
        {
            return (false, null, CodexTokenRefreshErrorKind.InvalidRefreshToken, "No refresh token in ~/.codex/auth.json");
        }

        // A refresh token that was already refused is not sent again, so this returns without a
        // network request.
        if (IsRefreshTokenRejected(read.RefreshToken))
        {
            return (false, null, CodexTokenRefreshErrorKind.InvalidRefreshToken, RefreshTokenRejectedMessage);
        }

        var result = await refreshClient.RefreshAsync(read.RefreshToken, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            // Only an InvalidRefreshToken answer marks the token. Network or server errors leave
            // it usable for the next attempt.
            if (result.ErrorKind == CodexTokenRefreshErrorKind.InvalidRefreshToken)
            {
                lock (_lock)
                {
                    _rejectedRefreshToken = read.RefreshToken;
                }
            }

            return (false, null, result.ErrorKind, result.ErrorMessage);
        }

        // The parsed document is edited in place so that unrelated fields survive the rewrite, and
        // a missing tokens object is created. last_refresh is written in round-trip ("o") format.
        var tokens = read.Root["tokens"] as JsonObject ?? new JsonObject();
        read.Root["tokens"] = tokens;
        tokens["access_token"] = result.AccessToken;
        tokens["refresh_token"] = result.RefreshToken;
        read.Root["last_refresh"] = DateTime.UtcNow.ToString("o");
        var written = AtomicJsonFileWriter.TryWrite(_authFilePath, read.Root, new JsonSerializerOptions { WriteIndented = true });
        // The cached read's Root was just mutated, so the cache is dropped and the next Read
        // reparses the file as written.
        InvalidateCache();
        // A failed write returns UnexpectedResponse and no access token, even though the endpoint
        // accepted the refresh.
        return written
            ? (true, result.AccessToken, CodexTokenRefreshErrorKind.None, null)
            : (false, null, CodexTokenRefreshErrorKind.UnexpectedResponse, "Failed to write ~/.codex/auth.json");
    }

    internal CodexAppServerAuthoritativeUsageState GetAuthoritativeUsageState()
    {
        lock (_lock)
        {
            return _authoritativeUsageState;
        }
    }

    internal void SetAuthoritativeUsageState(CodexAppServerAuthoritativeUsageState state)
    {
        lock (_lock)
        {
            _authoritativeUsageState = state;
        }
    }

    private bool IsRefreshTokenRejected(string? refreshToken)
    {
        lock (_lock)
        {
            return refreshToken != null && string.Equals(_rejectedRefreshToken, refreshToken, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Source is None only when the file is missing. UninspectedStorage flags an auth.json under
    /// CODEX_HOME only in that same case.
    /// </summary>
    private CodexCredentialStatus CreateStatus(CodexAuthFileRead read, CodexCredentialStatusKind kind, string? detailMessage)
    {
        return new CodexCredentialStatus(
            kind,
            _authFilePath,
            read.AuthMode,
            read.HasApiKey,
            detailMessage,
            read.ExpiresAtUtc,
            !string.IsNullOrEmpty(read.RefreshToken),
            read.Kind == CodexCredentialStatusKind.AuthFileMissing ? CodexCredentialSource.None : CodexCredentialSource.AuthFile)
        {
            IsRefreshTokenRejected = IsRefreshTokenRejected(read.RefreshToken),
            UninspectedStorage = read.Kind == CodexCredentialStatusKind.AuthFileMissing && _codexHomePath != null &&
                File.Exists(Path.Combine(_codexHomePath, "auth.json"))
                    ? CodexUninspectedCredentialStorage.CodexHomeAuthFile
                    : CodexUninspectedCredentialStorage.None,
        };
    }

    /// <summary>
    /// The file is read while holding the lock, so concurrent first callers wait for one read and
    /// then share it. Failed reads are cached as well.
    /// </summary>
    private CodexAuthFileRead Read()
    {
        lock (_lock)
        {
            return _cachedRead ??= ReadAuthFile(_authFilePath);
        }
    }

    /// <summary>
    /// Each failure gets its own kind. A missing file is AuthFileMissing and denied access is
    /// AuthFilePermissionDenied. Other I/O errors and bad JSON are AuthFileCorrupt. A non-object
    /// root or non-object tokens value is AuthFileInvalid. JSON and shape failures keep the file's
    /// last write time.
    /// </summary>
    private static CodexAuthFileRead ReadAuthFile(string path)
    {
        string json;
        DateTime lastWriteUtc;
        try
        {
            if (!File.Exists(path))
            {
                return CodexAuthFileRead.Failed(CodexCredentialStatusKind.AuthFileMissing, "~/.codex/auth.json was not found.");
            }

            json = File.ReadAllText(path);
            lastWriteUtc = File.GetLastWriteTimeUtc(path);
        }
        catch (UnauthorizedAccessException ex)
        {
            return CodexAuthFileRead.Failed(CodexCredentialStatusKind.AuthFilePermissionDenied, ex.Message);
        }
        catch (IOException ex)
        {
            return CodexAuthFileRead.Failed(CodexCredentialStatusKind.AuthFileCorrupt, ex.Message);
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException ex)
        {
            return CodexAuthFileRead.Failed(CodexCredentialStatusKind.AuthFileCorrupt, ex.Message) with { LastWriteUtc = lastWriteUtc };
        }

        // An explicit JSON null for tokens reads as absent and passes this check.
        if (root == null || root["tokens"] is JsonNode tokensNode && tokensNode is not JsonObject)
        {
            return CodexAuthFileRead.Failed(CodexCredentialStatusKind.AuthFileInvalid, "~/.codex/auth.json has an unsupported shape.") with { LastWriteUtc = lastWriteUtc };
        }

        var tokens = root["tokens"] as JsonObject;
        var accessToken = ReadString(tokens, "access_token");
        var hasApiKey = !string.IsNullOrWhiteSpace(ReadString(root, "OPENAI_API_KEY"));
        // An explicit auth_mode wins. Otherwise a tokens object implies chatgpt, an API key alone
        // implies apikey, and neither leaves the mode null.
        var authMode = ReadString(root, "auth_mode") ?? (tokens != null ? "chatgpt" : hasApiKey ? "apikey" : null);
        // apikey mode (in any case) is unsupported even when tokens exist. OAuthTokenValid here
        // only means an access token is present, and InspectStatus checks its expiry.
        var kind = string.Equals(authMode, "apikey", StringComparison.OrdinalIgnoreCase)
            ? CodexCredentialStatusKind.UnsupportedApiKeyMode
            : string.IsNullOrEmpty(accessToken)
                ? CodexCredentialStatusKind.NotConnected
                : CodexCredentialStatusKind.OAuthTokenValid;

        // last_refresh is parsed with the current culture, taken as UTC when it has no offset and
        // converted to UTC. An unparsable value gives null.
        return new CodexAuthFileRead(
            kind,
            null,
            root,
            authMode,
            hasApiKey,
            accessToken,
            ReadString(tokens, "refresh_token"),
            ReadString(tokens, "account_id"),
            ReadJwtClaim(ReadString(tokens, "id_token"), "email"),
            ReadJwtExpiry(accessToken),
            DateTime.TryParse(ReadString(root, "last_refresh"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var lastRefreshUtc) ? lastRefreshUtc : null,
            lastWriteUtc);
    }

    /// <summary>
    /// Only JSON string values are returned. Numbers, booleans, objects, JSON null and a null node
    /// all give null.
    /// </summary>
    private static string? ReadString(JsonObject? node, string name)
    {
        return node?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// exp must be whole Unix seconds. A fractional or absent claim yields null, which
    /// InspectStatus reports as UnknownExpiry.
    /// </summary>
    private static DateTime? ReadJwtExpiry(string? jwt)
    {
        return long.TryParse(ReadJwtClaim(jwt, "exp"), out var exp) ? DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime : null;
    }

    /// <summary>
    /// Decodes the second dot-separated segment from base64url. '-' and '_' become '+' and '/',
    /// then '=' pads the text to a multiple of four, so length 10 gets two and length 12 none.
    /// String claims return their text and other kinds their raw JSON. Bad base64 or bad JSON gives
    /// null.
    /// </summary>
    private static string? ReadJwtClaim(string? jwt, string claim)
    {
        var parts = jwt?.Split('.');
        if (parts == null || parts.Length < 2)
        {
            return null;
        }

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return document.RootElement.TryGetProperty(claim, out var value)
                ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    private sealed record CodexAuthFileRead(
        CodexCredentialStatusKind Kind,
        string? DetailMessage,
        JsonObject? Root = null,
        string? AuthMode = null,
        bool HasApiKey = false,
        string? AccessToken = null,
        string? RefreshToken = null,
        string? AccountId = null,
        string? AccountEmail = null,
        DateTime? ExpiresAtUtc = null,
        DateTime? LastRefreshUtc = null,
        DateTime? LastWriteUtc = null)
    {
        public static CodexAuthFileRead Failed(CodexCredentialStatusKind kind, string detailMessage) => new(kind, detailMessage);
    }
}
