/*
 * Runs an OAuth 2.0 authorization-code sign-in with PKCE through the user's browser and a loopback
 * HTTP listener, then saves the resulting tokens into a JSON credentials file. SignInAsync creates
 * the verifier, challenge, port and state, starts the listener held in _listener, opens the
 * authorize URL, waits for a matching callback, exchanges the code, validates the token response
 * and writes the file. StopListener tears the listener down on every exit path, and Cancel and
 * Dispose also call it. GetAccessTokenAsync and HandleApiError hand reading, refreshing and
 * rejecting stored tokens to an optional credential provider. The static helpers for callback
 * classification, token validation, log redaction, file writing and PKCE values are internal and
 * take injected clocks and file operations.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar.Security;

/// <summary>
/// Handles ChatGPT OAuth 2.0 + PKCE authentication flow for Codex/ChatGPT tokens.
/// </summary>
public sealed class CodexOAuthService : IDisposable
{
    private const string ClientId = "<codex-oauth-client-id>";
    private const string AuthorizeUrl = "https://auth.openai.com/oauth/authorize";
    private const string TokenUrl = "https://auth.openai.com/oauth/token";
    private const string RequiredScopes = "openid profile email offline_access api.connectors.read api.connectors.invoke";
    /// <summary>
    /// Split once so HasRequiredScopes and the empty-scope fallback in CreateTokenExchangeResult
    /// share one ordinal list of the seven required names.
    /// </summary>
    private static readonly string[] RequiredScopeNames = RequiredScopes.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private readonly HttpClient _http;
    private readonly CodexCredentialProvider? _credentialProvider;
    private readonly CodexTokenRefreshClient? _refreshClient;
    private readonly Func<int> _findAvailablePort;
    private readonly Func<int, ICodexOAuthCallbackListener> _createListener;
    private readonly Action<string> _openBrowser;
    private readonly Func<string, string, string, bool> _writeCredentialsFile;
    private readonly TimeSpan _signInTimeout;
    /// <summary>
    /// Set by SignInAsync and cleared by StopListener. WaitForCallbackAsync relies on it being
    /// non-null while a flow is running.
    /// </summary>
    private ICodexOAuthCallbackListener? _listener;

    /// <summary>
    /// With no credential provider and no refresh client, GetAccessTokenAsync on this instance
    /// always returns null and HandleApiError does nothing. Only SignInAsync is useful here.
    /// </summary>
    public CodexOAuthService()
        : this((CodexCredentialProvider?)null, (CodexTokenRefreshClient?)null)
    {
    }

    /// <summary>
    /// Wires the real port finder, HttpListener, shell browser launch and file writer, with a
    /// two-minute limit on waiting for the browser callback.
    /// </summary>
    internal CodexOAuthService(CodexCredentialProvider? credentialProvider, CodexTokenRefreshClient? refreshClient)
        : this(credentialProvider, refreshClient, CreateDefaultHttpClient(), FindAvailablePort, CreateDefaultListener, OpenBrowser, WriteCredentialsFile, TimeSpan.FromMinutes(2))
    {
    }

    /// <summary>
    /// Same wiring, but with a caller-supplied HTTP handler for the token exchange and injected
    /// seams for every side effect.
    /// </summary>
    internal CodexOAuthService(
        CodexCredentialProvider? credentialProvider,
        CodexTokenRefreshClient? refreshClient,
        HttpMessageHandler signInHttpHandler,
        Func<int> findAvailablePort,
        Func<int, ICodexOAuthCallbackListener> createListener,
        Action<string> openBrowser,
        Func<string, string, string, bool> writeCredentialsFile,
        TimeSpan signInTimeout)
        : this(credentialProvider, refreshClient, CreateDefaultHttpClient(signInHttpHandler), findAvailablePort, createListener, openBrowser, writeCredentialsFile, signInTimeout)
    {
    }

    private CodexOAuthService(
        CodexCredentialProvider? credentialProvider,
        CodexTokenRefreshClient? refreshClient,
        HttpClient http,
        Func<int> findAvailablePort,
        Func<int, ICodexOAuthCallbackListener> createListener,
        Action<string> openBrowser,
        Func<string, string, string, bool> writeCredentialsFile,
        TimeSpan signInTimeout)
    {
        // The HTTP client and every delegate are required. The provider and refresh client may be
        // null, and the members that use them check for that.
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _credentialProvider = credentialProvider;
        _refreshClient = refreshClient;
        _findAvailablePort = findAvailablePort ?? throw new ArgumentNullException(nameof(findAvailablePort));
        _createListener = createListener ?? throw new ArgumentNullException(nameof(createListener));
        _openBrowser = openBrowser ?? throw new ArgumentNullException(nameof(openBrowser));
        _writeCredentialsFile = writeCredentialsFile ?? throw new ArgumentNullException(nameof(writeCredentialsFile));
        _signInTimeout = signInTimeout;
    }

    /// <summary>
    /// Runs the browser sign-in flow with a local callback server and stores the resulting tokens
    /// in the Codex credentials file.
    /// </summary>
    public async Task<OAuthFlowResult> SignInAsync(CancellationToken ct = default)
    {
        var codeVerifier = GenerateCodeVerifier();
        var codeChallenge = GenerateCodeChallenge(codeVerifier);
        // The loopback port is chosen before the listener exists, and the same number goes into
        // both the listener prefix and redirect_uri, so the two always agree.
        var port = _findAvailablePort();
        var redirectUri = $"http://127.0.0.1:{port}/auth/callback";
        var state = GenerateState();

        // The listener starts before the browser opens, so the redirect can never reach a port
        // that is not yet accepting requests.
        _listener = _createListener(port);
        try
        {
            _listener.Start();
        }
        catch (Exception ex)
        {
            // The failed listener is still closed and cleared, so a later Cancel or Dispose does
            // not act on a half-started instance.
            StopListener();
            return OAuthFlowResult.Failure($"Could not start local server on port {port}: {ex.Message}", OAuthFlowFailureKind.None);
        }

        try
        {
            // Every dynamic value is escaped with EscapeDataString. For example, the spaces in the
            // scope list become %20.
            var authorizeUri = $"{AuthorizeUrl}?response_type=code" +
                $"&client_id={Uri.EscapeDataString(ClientId)}" +
                $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                $"&code_challenge={Uri.EscapeDataString(codeChallenge)}" +
                "&code_challenge_method=S256" +
                $"&scope={Uri.EscapeDataString(RequiredScopes)}" +
                $"&state={Uri.EscapeDataString(state)}" +
                "&id_token_add_organizations=true" +
                "&codex_cli_simplified_flow=true";
            _openBrowser(authorizeUri);

            using var timeoutCts = new CancellationTokenSource(_signInTimeout);
            // The wait ends when either the caller cancels or _signInTimeout elapses, whichever
            // comes first.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            var code = await WaitForCallbackAsync(state, linkedCts.Token).ConfigureAwait(false);
            if (string.IsNullOrEmpty(code))
            {
                return OAuthFlowResult.Failure("Authentication was cancelled or timed out.", OAuthFlowFailureKind.None);
            }

            // The exchange takes the caller's token, not the linked one. From here on it is
            // bounded by the HttpClient's 30-second timeout rather than the sign-in timeout.
            var exchange = await ExchangeCodeAsync(code, redirectUri, codeVerifier, ct).ConfigureAwait(false);
            if (!exchange.Success)
            {
                return OAuthFlowResult.Failure(exchange.ErrorMessage ?? "Token exchange failed.", OAuthFlowFailureKind.None);
            }

            if (!_writeCredentialsFile(exchange.AccessToken, exchange.RefreshToken, exchange.IdToken))
            {
                return OAuthFlowResult.Failure("Failed to write credentials file.", OAuthFlowFailureKind.None);
            }

            return OAuthFlowResult.Ok(exchange.AccessToken);
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation that surfaces as an exception instead of a null code from
            // WaitForCallbackAsync.
            return OAuthFlowResult.Failure("Authentication was cancelled or timed out.", OAuthFlowFailureKind.None);
        }
        catch (Exception ex)
        {
            return OAuthFlowResult.Failure("Sign-in error: " + ex.Message, OAuthFlowFailureKind.None);
        }
        finally
        {
            // Runs on success, failure and exception alike, so the port is released after every
            // attempt.
            StopListener();
        }
    }

    /// <summary>
    /// Tries to discover a usable access token from Codex credentials or refresh an expired credentials-file token.
    /// Returns null if no token can be found or refreshed.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // Checks in a fixed order: first a token the provider already holds, then one refresh
        // attempt through the refresh client, and otherwise null.
        if (_credentialProvider == null)
        {
            return null;
        }

        var token = _credentialProvider.GetAccessToken();
        if (!string.IsNullOrEmpty(token))
        {
            return token;
        }

        if (_refreshClient == null)
        {
            return null;
        }

        var (refreshed, refreshedToken, _, _) = await _credentialProvider.TryRefreshCredentialsFileTokenAsync(_refreshClient, ct).ConfigureAwait(false);
        // A refresh that reports success but returns an empty token still yields null.
        return refreshed && !string.IsNullOrEmpty(refreshedToken) ? refreshedToken : null;
    }

    /// <summary>
    /// Marks a token as rejected when the API returns 401/403.
    /// This triggers re-authentication on next use.
    /// </summary>
    public void HandleApiError(int statusCode, string token)
    {
        // Only 401 and 403 mark the token. Any other status, a null provider or an empty token
        // leaves the stored state untouched.
        if (_credentialProvider == null || string.IsNullOrEmpty(token))
        {
            return;
        }

        switch (statusCode)
        {
            case 401:
                _credentialProvider.MarkTokenRejected(token, CodexCredentialFailureKind.TokenExpired, "API returned 401 Unauthorized");
                break;
            case 403:
                _credentialProvider.MarkTokenRejected(token, CodexCredentialFailureKind.Forbidden, "API returned 403 Forbidden");
                break;
        }
    }

    /// <summary>
    /// Cancels any ongoing OAuth flow.
    /// </summary>
    public void Cancel()
    {
        StopListener();
    }

    /// <summary>
    /// Loops so that stray requests, such as a browser asking for /favicon.ico, get a 404 while the
    /// wait continues. Invalid-state and missing-code callbacks also get their error page and keep
    /// the loop going. Only a provider error or a successful code ends it.
    /// </summary>
    private async Task<string?> WaitForCallbackAsync(string expectedState, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var contextTask = _listener!.GetContextAsync();
            // The infinite delay completes only when ct is cancelled. Whichever task wins, WhenAny
            // returns without throwing, and the cancelled case is told apart by reference.
            var completedTask = await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, ct)).ConfigureAwait(false);
            if (!ReferenceEquals(completedTask, contextTask))
            {
                return null;
            }

            // The context task has already completed here, so reading Result does not block. A
            // fault from the listener is rethrown and reaches SignInAsync's general catch.
            if (contextTask.Result is not { } context)
            {
                return null;
            }

            var classification = ClassifyCallback(context.AbsolutePath, context.Code, context.State, context.Error, expectedState);
            switch (classification.Kind)
            {
                case CodexOAuthCallbackKind.WrongPath:
                    await context.CompleteAsync(404, null).ConfigureAwait(false);
                    break;
                case CodexOAuthCallbackKind.ProviderError:
                    // The provider's error text is HTML-encoded before it is echoed into the page.
                    await context.CompleteAsync(200, "<html><body><h2>Authentication failed</h2><p>Error: " + WebUtility.HtmlEncode(context.Error) + "</p><p>You can close this tab.</p></body></html>").ConfigureAwait(false);
                    return null;
                case CodexOAuthCallbackKind.InvalidState:
                    await context.CompleteAsync(400, "<html><body><h2>Invalid state</h2><p>Security validation failed. Please try again.</p></body></html>").ConfigureAwait(false);
                    break;
                case CodexOAuthCallbackKind.MissingCode:
                    await context.CompleteAsync(400, "<html><body><h2>Missing authorization code</h2><p>Please try again.</p></body></html>").ConfigureAwait(false);
                    break;
                case CodexOAuthCallbackKind.Success:
                    await context.CompleteAsync(200, "<html><body><h2>Authentication successful!</h2><p>You can close this tab and return to Resource Radar.</p></body></html>").ConfigureAwait(false);
                    return classification.Code;
            }
        }

        return null;
    }

    /// <summary>
    /// The checks run in a fixed order: path, then provider error, then state, then code. So a
    /// request carrying error=access_denied with a wrong state is reported as ProviderError and
    /// ends the flow instead of being ignored. State is compared ordinally and exactly, and a null
    /// returned state never matches.
    /// </summary>
    internal static CodexOAuthCallbackClassification ClassifyCallback(string? absolutePath, string? code, string? returnedState, string? error, string expectedState)
    {
        if (!string.Equals(absolutePath, "/auth/callback", StringComparison.Ordinal))
        {
            return new CodexOAuthCallbackClassification(CodexOAuthCallbackKind.WrongPath, null);
        }

        if (!string.IsNullOrEmpty(error))
        {
            return new CodexOAuthCallbackClassification(CodexOAuthCallbackKind.ProviderError, null);
        }

        if (!string.Equals(returnedState, expectedState, StringComparison.Ordinal))
        {
            return new CodexOAuthCallbackClassification(CodexOAuthCallbackKind.InvalidState, null);
        }

        if (string.IsNullOrEmpty(code))
        {
            return new CodexOAuthCallbackClassification(CodexOAuthCallbackKind.MissingCode, null);
        }

        // Only the Success kind carries the code. Every other kind returns null for it.
        return new CodexOAuthCallbackClassification(CodexOAuthCallbackKind.Success, code);
    }

    /// <summary>
    /// Posts a form-encoded authorization_code grant that includes the PKCE verifier matching the
    /// challenge sent in the authorize URL.
    /// </summary>
    private async Task<CodexTokenExchangeResult> ExchangeCodeAsync(string code, string redirectUri, string codeVerifier, CancellationToken ct)
    {
        try
        {
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("redirect_uri", redirectUri),
                new KeyValuePair<string, string>("client_id", ClientId),
                new KeyValuePair<string, string>("code_verifier", codeVerifier),
            });

            using var response = await _http.PostAsync(TokenUrl, content, ct).ConfigureAwait(false);
            // The body is read before the status is checked, but on failure only the numeric
            // status goes into the message.
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return CodexTokenExchangeResult.Fail($"Token exchange failed: HTTP {(int)response.StatusCode}");
            }

            var data = JsonSerializer.Deserialize<CodexTokenResponse>(json);
            return CreateTokenExchangeResult(data);
        }
        catch (JsonException)
        {
            // This catch comes before the general one, so malformed JSON gets its own message.
            // Network errors and timeouts fall through to the general catch and keep their
            // exception message.
            return CodexTokenExchangeResult.Fail("Token exchange returned invalid JSON.");
        }
        catch (Exception ex)
        {
            return CodexTokenExchangeResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Validation stops at the first failure: a missing access token, a token type other than
    /// Bearer, a missing refresh token, then a missing required scope. utcNow lets callers fix the
    /// clock when computing the expiry.
    /// </summary>
    internal static CodexTokenExchangeResult CreateTokenExchangeResult(CodexTokenResponse? data, Func<DateTime>? utcNow = null)
    {
        if (data == null || string.IsNullOrWhiteSpace(data.AccessToken))
        {
            return CodexTokenExchangeResult.Fail("Empty token response");
        }

        if (!IsBearerTokenType(data.TokenType))
        {
            return CodexTokenExchangeResult.Fail("Token response token_type must be Bearer");
        }

        if (string.IsNullOrWhiteSpace(data.RefreshToken))
        {
            return CodexTokenExchangeResult.Fail("Token response did not include required refresh token");
        }

        // An absent scope field counts as granting exactly the required set. The static array is
        // cloned so a caller cannot change RequiredScopeNames through the result.
        var scopes = string.IsNullOrWhiteSpace(data.Scope) ? (string[])RequiredScopeNames.Clone() : ParseScopes(data.Scope);
        if (!HasRequiredScopes(scopes))
        {
            return CodexTokenExchangeResult.Fail("Token response is missing required scopes");
        }

        var now = utcNow?.Invoke() ?? DateTime.UtcNow;
        // For example, ExpiresIn 3600 at 12:00 UTC gives 13:00. Zero or negative values fall back
        // to one hour.
        var expiresAt = data.ExpiresIn > 0 ? now.AddSeconds(data.ExpiresIn) : now.AddHours(1);

        return new CodexTokenExchangeResult(
            Success: true,
            AccessToken: data.AccessToken,
            RefreshToken: data.RefreshToken,
            IdToken: data.IdToken,
            ExpiresAtUtc: expiresAt,
            Scopes: scopes,
            ErrorMessage: null);
    }

    private static bool IsBearerTokenType(string? tokenType)
    {
        // Trims and ignores case, so " bearer " passes. A null or missing token_type fails.
        return string.Equals(tokenType?.Trim(), "Bearer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a log line from the status plus only the error and error_description fields of a JSON
    /// body. For a 400 whose description mentions a code, the result is "HTTP 400;
    /// error=invalid_grant; error_description=[redacted]".
    /// </summary>
    internal static string BuildTokenExchangeFailureLogDetail(int statusCode, string? responseBody)
    {
        var safeFields = new List<string>();
        AddSafeErrorField(safeFields, responseBody, "error");
        AddSafeErrorField(safeFields, responseBody, "error_description");

        return safeFields.Count == 0
            ? $"HTTP {statusCode}"
            : $"HTTP {statusCode}; {string.Join("; ", safeFields)}";
    }

    /// <summary>
    /// The body is parsed again for each field. A non-object root, an absent field, a non-scalar
    /// value or invalid JSON all add nothing and never throw.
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
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(fieldName, out var element))
            {
                return;
            }

            var rawValue = GetScalarLogValue(element);
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return;
            }

            // A value is hidden if either the field name or the value contains a credential-like
            // word, for example a description such as "authorization code expired".
            var redactedValue = ContainsCredentialTerm(fieldName) || ContainsCredentialTerm(rawValue)
                ? "[redacted]"
                : rawValue;
            fields.Add(fieldName + "=" + redactedValue);
        }
        catch (JsonException)
        {
        }
    }

    private static string? GetScalarLogValue(JsonElement element)
    {
        // Arrays, objects and null map to null, and AddSafeErrorField skips them.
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
        // Matching is a case-insensitive substring test, so words that only contain these terms,
        // such as "encoded", are redacted too.
        return value.Contains("token", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("code", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("authorization", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("credential", StringComparison.OrdinalIgnoreCase);
    }

    private static string[] ParseScopes(string? scope)
    {
        // Splits on spaces and drops empty and whitespace-only entries. A null scope gives an
        // empty array, which then fails the required-scope check.
        return scope?.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            ?? Array.Empty<string>();
    }

    private static bool HasRequiredScopes(string[] scopes)
    {
        // Matching is ordinal. Duplicates and extra scopes are harmless, but a granted "openid
        // profile" alone fails because the other five are absent.
        var granted = new HashSet<string>(scopes, StringComparer.Ordinal);
        foreach (var requiredScope in RequiredScopeNames)
        {
            if (!granted.Contains(requiredScope))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Targets the .codex folder under the user profile, using real file operations and the system
    /// clock.
    /// </summary>
    internal static bool WriteCredentialsFile(string accessToken, string? refreshToken, string? idToken)
    {
        var codexDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        return WriteCredentialsFile(
            accessToken,
            refreshToken,
            idToken,
            codexDir,
            File.Exists,
            File.ReadAllText,
            path => Directory.CreateDirectory(path),
            AtomicJsonFileWriter.WriteAllTextUtf8,
            () => DateTime.UtcNow);
    }

    internal static bool WriteCredentialsFile(
        string accessToken,
        string? refreshToken,
        string? idToken,
        string codexDir,
        Func<string, bool> fileExists,
        Func<string, string> readAllText,
        Action<string> createDirectory,
        Action<string, string> writeAllText,
        Func<DateTime> utcNow)
    {
        try
        {
            // These argument checks sit inside the try, so a bad argument makes the method return
            // false instead of throwing.
            ArgumentException.ThrowIfNullOrWhiteSpace(codexDir);
            ArgumentNullException.ThrowIfNull(fileExists);
            ArgumentNullException.ThrowIfNull(readAllText);
            ArgumentNullException.ThrowIfNull(createDirectory);
            ArgumentNullException.ThrowIfNull(writeAllText);
            ArgumentNullException.ThrowIfNull(utcNow);

            var filePath = Path.Combine(codexDir, "auth.json");

            // Preserve whatever the user already has in auth.json - only auth_mode, the tokens object and last_refresh are changed.
            JsonObject root;
            if (fileExists(filePath))
            {
                try
                {
                    var existing = JsonNode.Parse(readAllText(filePath));
                    // An unreadable or non-object file is replaced with a fresh object, and its
                    // previous contents are not kept.
                    root = existing as JsonObject ?? new JsonObject();
                }
                catch
                {
                    root = new JsonObject();
                }
            }
            else
            {
                // The directory is only created when the file does not exist yet, since an
                // existing file implies the folder is there.
                createDirectory(codexDir);
                root = new JsonObject();
            }

            root["auth_mode"] = "chatgpt";

            // A tokens value that is not an object is replaced. Other keys inside an existing
            // tokens object survive.
            var tokens = root["tokens"] as JsonObject ?? new JsonObject();
            root["tokens"] = tokens;

            tokens["access_token"] = accessToken;
            if (!string.IsNullOrEmpty(refreshToken))
            {
                tokens["refresh_token"] = refreshToken;
            }
            else
            {
                // Removing the key when no refresh token is given stops an older refresh token
                // from staying next to a new access token.
                tokens.Remove("refresh_token");
            }

            // id_token carries the account claims; read them and keep only account_id.
            string? accountId = null;
            if (!string.IsNullOrEmpty(idToken))
            {
                accountId = ExtractAccountIdFromIdToken(idToken);
            }

            if (!string.IsNullOrEmpty(accountId))
            {
                tokens["account_id"] = accountId;
            }
            else
            {
                // The key is also dropped when the id token is absent or has no account claim, so
                // a stale account id from an earlier sign-in is not kept.
                tokens.Remove("account_id");
            }

            // Never persist the id_token itself.
            tokens.Remove("id_token");

            // Round-trip "o" format, for example 2000-01-01T00:00:00.0000000Z, so the timestamp
            // parses back exactly.
            root["last_refresh"] = utcNow().ToString("o");

            // Hands the serialized write to AtomicJsonFileWriter together with the injected
            // existence, directory and write operations plus File.Replace, File.Move and
            // File.Delete. Its boolean result becomes this method's result.
            return AtomicJsonFileWriter.TryWrite(
                filePath,
                root,
                new JsonSerializerOptions { WriteIndented = true },
                fileExists,
                createDirectory,
                writeAllText,
                (sourcePath, destinationPath, backupPath) => File.Replace(sourcePath, destinationPath, backupPath, ignoreMetadataErrors: true),
                File.Move,
                File.Delete);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Decodes only the middle JWT segment. Any malformed input, such as too few segments, bad
    /// base64, non-JSON or a non-string claim, ends up as null through the catch.
    /// </summary>
    private static string? ExtractAccountIdFromIdToken(string idToken)
    {
        try
        {
            // id_token is "header.payload.signature" - the payload is a JSON object of claims
            var parts = idToken.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }

            // base64url payload -> claims object
            var payload = parts[1];
            // Restores the base64 padding that base64url omits. A 22-character payload has
            // remainder 2 and becomes 24 with "==". Remainder 1 is left alone, and
            // FromBase64String then throws.
            switch (payload.Length % 4)
            {
                case 2:
                    payload += "==";
                    break;
                case 3:
                    payload += "=";
                    break;
            }

            payload = payload.Replace('-', '+').Replace('_', '/');
            var jsonBytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(jsonBytes));
            // The account id sits in the auth claim, apart from the user subject.
            if (doc.RootElement.TryGetProperty("https://api.openai.com/auth", out var authEl)
                && authEl.TryGetProperty("chatgpt_account_id", out var accountEl))
            {
                return accountEl.GetString();
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// ContentLength64 must be set before anything is written to the output stream. Close then ends
    /// the response so the browser stops waiting.
    /// </summary>
    private static async Task SendResponseAsync(HttpListenerResponse response, int statusCode, string html)
    {
        response.StatusCode = statusCode;
        response.ContentType = "text/html; charset=utf-8";
        var buffer = Encoding.UTF8.GetBytes(html);
        response.ContentLength64 = buffer.Length;
        await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
        response.Close();
    }

    /// <summary>
    /// Can be called any number of times: Stop runs only while listening, Close runs whenever a
    /// listener exists, errors are swallowed, and the field is cleared so later calls do nothing.
    /// </summary>
    private void StopListener()
    {
        try
        {
            if (_listener?.IsListening == true)
            {
                _listener.Stop();
            }
            _listener?.Close();
        }
        catch
        {
        }
        _listener = null;
    }

    private static HttpClient CreateDefaultHttpClient(HttpMessageHandler? handler = null)
    {
        // Both constructor paths get the same 30-second timeout and User-Agent header, whether or
        // not a test handler is supplied.
        var client = handler == null ? new HttpClient() : new HttpClient(handler);
        client.Timeout = TimeSpan.FromSeconds(30);
        client.DefaultRequestHeaders.Add("User-Agent", "ResourceRadar/1.0");
        return client;
    }

    internal static ICodexOAuthCallbackListener CreateDefaultListener(int port)
    {
        return new HttpListenerCallbackListener(port);
    }

    private static void OpenBrowser(string authorizeUri)
    {
        // With UseShellExecute, the URL opens in the system's default browser instead of being run
        // as an executable.
        Process.Start(new ProcessStartInfo(authorizeUri) { UseShellExecute = true });
    }

    /// <summary>
    /// 64 random bytes encode to 86 base64url characters, within the 43 to 128 range that RFC 7636
    /// allows for a verifier.
    /// </summary>
    internal static string GenerateCodeVerifier()
    {
        var bytes = new byte[64];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        return Base64UrlEncode(bytes);
    }

    /// <summary>
    /// This is the S256 method: the SHA-256 of the ASCII verifier, 32 bytes, becomes a 43-character
    /// base64url challenge.
    /// </summary>
    internal static string GenerateCodeChallenge(string codeVerifier)
    {
        var verifierBytes = Encoding.ASCII.GetBytes(codeVerifier);
        var hashBytes = SHA256.HashData(verifierBytes);
        return Base64UrlEncode(hashBytes);
    }

    /// <summary>
    /// 16 random bytes give a 22-character value. ClassifyCallback compares the returned state
    /// against it exactly.
    /// </summary>
    private static string GenerateState()
    {
        var bytes = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        return Base64UrlEncode(bytes);
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        // Base64url without padding. For example, "ab+/==" becomes "ab-_".
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port. The socket is released straight
    /// away so HttpListener can bind that same number.
    /// </summary>
    internal static int FindAvailablePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Disposes the HTTP client and refresh client this instance was given. The credential provider
    /// is not disposed here.
    /// </summary>
    public void Dispose()
    {
        StopListener();

        _http.Dispose();
        _refreshClient?.Dispose();
    }

    private sealed class HttpListenerCallbackListener : ICodexOAuthCallbackListener
    {
        private readonly HttpListener _listener;

        public HttpListenerCallbackListener(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public bool IsListening => _listener.IsListening;

        public void Start()
        {
            _listener.Start();
        }

        /// <summary>
        /// Waits for one request and exposes its path and its code, state and error query values.
        /// The live response is captured in CompleteAsync so the caller decides how to answer.
        /// </summary>
        public async Task<CodexOAuthCallbackContext?> GetContextAsync()
        {
            var context = await _listener.GetContextAsync().ConfigureAwait(false);
            var request = context.Request;
            var response = context.Response;
            return new CodexOAuthCallbackContext(
                AbsolutePath: request.Url?.AbsolutePath,
                Code: request.QueryString["code"],
                State: request.QueryString["state"],
                Error: request.QueryString["error"],
                CompleteAsync: (statusCode, html) =>
                {
                    // A null body means status only with no content, as used for the 404 reply to
                    // unrelated paths.
                    if (html == null)
                    {
                        response.StatusCode = statusCode;
                        response.Close();
                        return Task.CompletedTask;
                    }

                    return SendResponseAsync(response, statusCode, html);
                });
        }

        public void Stop()
        {
            _listener.Stop();
        }

        public void Close()
        {
            _listener.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

/// <summary>
/// Carries one callback request's parsed values and a completion delegate. WaitForCallbackAsync
/// calls CompleteAsync exactly once per request it handles, so the browser always gets a reply.
/// </summary>
internal readonly record struct CodexOAuthCallbackContext(string? AbsolutePath, string? Code, string? State, string? Error, Func<int, string?, Task> CompleteAsync);
