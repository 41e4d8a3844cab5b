using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Web;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Security;
using ResourceRadar.Tests.Diagnostics;
using Xunit;

namespace ResourceRadar.Tests.Codex;

public sealed class CodexCredentialTests : IDisposable
{
    private readonly CodexTestHome _home = new();

    public void Dispose()
    {
        _home.Dispose();
    }

    [Fact]
    public async Task AutoDetectShowsTheStatusOfTheLocalAuthFile()
    {
        var provider = new CodexCredentialProvider(_home.Root);
        var checker = new CodexAutoDetectStatusChecker(provider);
        var noUsage = new CodexUsageSnapshot(0, 0, false);

        var missing = await checker.CheckAsync(noUsage, serviceEnabled: false, CancellationToken.None);
        Assert.Equal(CodexCredentialStatusKind.AuthFileMissing, provider.InspectStatus().Kind);
        Assert.Equal((CodexAutoDetectStatusTone.Neutral, "Auth file missing", false), (missing.Tone, missing.StatusText, missing.ShowUseAutoButton));

        _home.WriteAuth(DateTime.UtcNow.AddHours(1));
        provider.InvalidateCache();
        var signedIn = await checker.CheckAsync(noUsage, serviceEnabled: false, CancellationToken.None);
        Assert.Equal(CodexAutoDetectStatusTone.Active, signedIn.Tone);
        Assert.StartsWith("Token found (Codex)", signedIn.StatusText);
        Assert.True(signedIn.ShowUseAutoButton);
        Assert.Equal("acct-1", provider.InspectAuthMetadata().AccountId);

        _home.WriteAuth(DateTime.UtcNow.AddHours(-1));
        provider.InvalidateCache();
        var expired = await checker.CheckAsync(noUsage, serviceEnabled: false, CancellationToken.None);
        Assert.Equal(CodexCredentialStatusKind.OAuthTokenExpired, provider.InspectStatus().Kind);
        Assert.Equal((CodexAutoDetectStatusTone.Warning, false), (expired.Tone, expired.ShowUseAutoButton));

        File.WriteAllText(_home.AuthFilePath, "{\"tokens\": ");
        provider.InvalidateCache();
        var malformed = await checker.CheckAsync(noUsage, serviceEnabled: false, CancellationToken.None);
        Assert.Equal(CodexCredentialStatusKind.AuthFileCorrupt, provider.InspectStatus().Kind);
        Assert.Equal((CodexAutoDetectStatusTone.Warning, false), (malformed.Tone, malformed.ShowUseAutoButton));
        Assert.Null(provider.GetAccessToken());
    }

    [Fact]
    public async Task AnExpiredTokenIsRefreshedAtTheTokenEndpointAndSaved()
    {
        _home.WriteAuth(DateTime.UtcNow.AddHours(-1));
        using var server = new LoopbackReportingServer();
        var provider = new CodexCredentialProvider(_home.Root);
        using var oauth = new CodexOAuthService(provider, new CodexTokenRefreshClient(null, server.Endpoint));
        var newToken = CodexTestHome.Jwt(new { exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() });

        var refreshing = oauth.GetAccessTokenAsync();
        var request = await server.AnswerNextAsync(200, JsonSerializer.Serialize(new { access_token = newToken, refresh_token = "refresh-2", expires_in = 3600, token_type = "Bearer" }));

        Assert.Equal(newToken, await refreshing);
        Assert.Equal(("POST", "/oauth/token"), (request.Method, request.Path));
        Assert.StartsWith("grant_type=refresh_token&refresh_token=refresh-1&", Encoding.UTF8.GetString(request.Body));
        Assert.Equal(CodexCredentialStatusKind.OAuthTokenValid, provider.InspectStatus().Kind);
        Assert.Equal("refresh-2", JsonDocument.Parse(File.ReadAllText(_home.AuthFilePath)).RootElement.GetProperty("tokens").GetProperty("refresh_token").GetString());
        Assert.Equal("acct-1", provider.InspectAuthMetadata().AccountId);
    }

    [Fact]
    public async Task RejectedTokensAreNoLongerOffered()
    {
        _home.WriteAuth(DateTime.UtcNow.AddHours(-1));
        using var server = new LoopbackReportingServer();
        var provider = new CodexCredentialProvider(_home.Root);
        using var oauth = new CodexOAuthService(provider, new CodexTokenRefreshClient(null, server.Endpoint));

        var refreshing = oauth.GetAccessTokenAsync();
        await server.AnswerNextAsync(400, "{\"error\":\"invalid_grant\"}");

        Assert.Null(await refreshing);
        var status = provider.InspectStatus();
        Assert.Equal(CodexCredentialStatusKind.OAuthTokenRejected, status.Kind);
        Assert.True(status.IsRefreshTokenRejected);
        Assert.False(CodexConnectionState.CanUseSavedRefreshToken(status));
        Assert.Null(await oauth.GetAccessTokenAsync());

        _home.WriteAuth(DateTime.UtcNow.AddHours(1), refreshToken: "refresh-3");
        provider.InvalidateCache();
        var token = provider.GetAccessToken();
        Assert.NotNull(token);
        oauth.HandleApiError(401, token);
        Assert.Equal(CodexCredentialStatusKind.OAuthTokenRejected, provider.InspectStatus().Kind);
        Assert.True(CodexConnectionState.CanUseSavedRefreshToken(provider.InspectStatus()));
        Assert.Null(provider.GetAccessToken());
    }

    [Fact]
    public void SettingsPanelReadsTheStatesTheFormatterDerives()
    {
        var provider = new CodexCredentialProvider(_home.Root);
        var noUsage = new CodexUsageSnapshot(0, 0, false);
        File.WriteAllText(_home.AuthFilePath, "{\"auth_mode\":\"apikey\",\"OPENAI_API_KEY\":\"sk-proj-1\"}");
        var apiKeyOnly = CodexRefreshPresentationBuilder.Build(provider.InspectStatus(), noUsage, serviceEnabled: true, null, null);
        Assert.Equal("Disconnected", CodexRefreshPresentationBuilder.BuildSettingsStatusPresentation(apiKeyOnly).HeaderText);

        _home.WriteAuth(DateTime.UtcNow.AddHours(1));
        provider.InvalidateCache();
        var runtime = new CodexAppServerAuthoritativeUsageState(
            new CodexAppServerAuthoritativeAuthSnapshot(CodexAppServerAuthoritativeAuthSnapshotKind.ManagedChatGptMissingAccount, "chatgpt", null!, null!, "chatgpt"), null);
        var noAccount = CodexRefreshPresentationBuilder.Build(
            provider.InspectStatus(), noUsage, serviceEnabled: true, null, null,
            diagnosticContext: new CodexSettingsDiagnosticContext { AuthoritativeUsageState = runtime });
        Assert.Equal(CredentialHealthKind.NeedsAccountAlignment, noAccount.CredentialHealth);
        Assert.True(noAccount.ShowSignInButton);
    }

    [Fact]
    public async Task SignInTakesTheCodeFromTheLoopbackCallbackAndRefusesAWrongState()
    {
        using var browserClient = new HttpClient();
        var callbackAnswers = new List<HttpStatusCode>();
        Task browser = Task.CompletedTask;
        string? tokenRequest = null;
        string? savedAccessToken = null;
        var tokenEndpoint = new CheckingHandler(async request =>
        {
            Assert.Equal("https://auth.openai.com/oauth/token", request.RequestUri!.ToString());
            tokenRequest = await request.Content!.ReadAsStringAsync();
            return JsonSerializer.Serialize(new
            {
                access_token = "access-1",
                refresh_token = "refresh-1",
                id_token = CodexTestHome.Jwt(new Dictionary<string, object> { ["sub"] = "user-9", ["https://api.openai.com/auth"] = new { chatgpt_account_id = "acct-9" } }),
                token_type = "Bearer",
                expires_in = 3600,
                scope = "openid profile email offline_access api.connectors.read api.connectors.invoke",
            });
        });
        using var service = new CodexOAuthService(
            null,
            null,
            tokenEndpoint,
            CodexOAuthService.FindAvailablePort,
            CodexOAuthService.CreateDefaultListener,
            authorizeUrl =>
            {
                var query = HttpUtility.ParseQueryString(new Uri(authorizeUrl).Query);
                var callback = query["redirect_uri"] + "?code=code-1&state=";
                browser = Task.Run(async () =>
                {
                    callbackAnswers.Add((await browserClient.GetAsync(callback + "forged")).StatusCode);
                    callbackAnswers.Add((await browserClient.GetAsync(callback + Uri.EscapeDataString(query["state"]!))).StatusCode);
                });
            },
            (accessToken, refreshToken, idToken) =>
            {
                savedAccessToken = accessToken;
                return CodexOAuthService.WriteCredentialsFile(
                    accessToken, refreshToken, idToken, _home.CodexRoot, File.Exists, File.ReadAllText, path => Directory.CreateDirectory(path), File.WriteAllText, () => DateTime.UtcNow);
            },
            TimeSpan.FromSeconds(20));

        var result = await service.SignInAsync();
        await browser;

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("access-1", savedAccessToken);
        Assert.Equal("acct-9", (string?)System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(_home.AuthFilePath))!["tokens"]!["account_id"]);
        Assert.Equal(new[] { HttpStatusCode.BadRequest, HttpStatusCode.OK }, callbackAnswers);
        Assert.Contains("grant_type=authorization_code&code=code-1&", tokenRequest);
        var withoutScope = CodexOAuthService.CreateTokenExchangeResult(
            new CodexTokenResponse { AccessToken = "access-2", RefreshToken = "refresh-2", TokenType = "Bearer" });
        Assert.True(withoutScope.Success, withoutScope.ErrorMessage);
    }

    private sealed class CheckingHandler(Func<HttpRequestMessage, Task<string>> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(await answer(request)) };
        }
    }
}
