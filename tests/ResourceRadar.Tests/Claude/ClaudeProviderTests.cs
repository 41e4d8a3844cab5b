using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.Security;
using Xunit;

namespace ResourceRadar.Tests.Claude;

public sealed class ClaudeProviderTests : IDisposable
{
    private const string UsageReply =
        "{\"five_hour\":{\"utilization\":42.5,\"resets_at\":\"2030-01-01T05:00:00Z\"}," +
        "\"seven_day\":{\"utilization\":12,\"resets_at\":\"2030-01-07T00:00:00+00:00\"},\"rate_limit_tier\":\"default_claude_max_5x\"}";

    private readonly string _home = Directory.CreateTempSubdirectory("rr-claude-").FullName;

    public void Dispose()
    {
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public async Task AutoDetectReadsTheClaudeCodeCredentialsFile()
    {
        var provider = CreateProvider();
        var missing = provider.InspectStatus();
        Assert.Equal(ClaudeCredentialStatusKind.None, missing.Kind);
        Assert.False(missing.HasClaudeCredentialsFile);
        Assert.Null(provider.GetAccessToken());

        var path = WriteCredentials(TimeSpan.FromHours(1), refreshToken: "sk-ant-ort01-r");
        provider.InvalidateCredentialCache();
        var valid = provider.InspectStatus();
        Assert.Equal(ClaudeCredentialStatusKind.ClaudeCodeTokenValid, valid.Kind);
        Assert.Equal(CredentialSource.ClaudeCodeFile, valid.Source);
        Assert.Equal(path, valid.ActiveCredentialFilePath);
        Assert.True(valid.HasRefreshToken);
        Assert.Equal("pro", valid.SubscriptionType);
        Assert.Equal("sk-ant-oat01-a", provider.GetAccessToken());

        WriteCredentials(TimeSpan.FromHours(-1), refreshToken: "sk-ant-ort01-r");
        provider.InvalidateCredentialCache();
        Assert.Equal(ClaudeCredentialStatusKind.ClaudeCodeTokenExpired, provider.InspectStatus().Kind);
        Assert.Null(provider.GetAccessToken());

        WriteCredentials(TimeSpan.FromHours(-1), refreshToken: null);
        provider.InvalidateCredentialCache();
        var noRefresh = provider.InspectStatus();
        Assert.Equal(ClaudeCredentialStatusKind.ClaudeCodeTokenExpired, noRefresh.Kind);
        Assert.False(noRefresh.HasRefreshToken);
        var recovery = await provider.TryRecoverCredentialsFileTokenWithBrowserlessProvisioningAsync(CancellationToken.None);
        Assert.Equal(ClaudeBrowserlessCredentialRecoveryOutcome.RefreshTokenMissing, recovery.Outcome);

        File.WriteAllText(path, "{not json");
        provider.InvalidateCredentialCache();
        Assert.Equal(ClaudeCredentialStatusKind.CredentialsFileCorrupt, provider.InspectStatus().Kind);
        Assert.Null(provider.GetAccessToken());
    }

    [Fact]
    public async Task BrowserlessRecoveryRenewsAnExpiredTokenAndBlocksARejectedRefreshToken()
    {
        using var server = new LoopbackServer();
        using var refreshClient = new ClaudeDirectTokenRefreshClient(server.Endpoint);
        var provider = CreateProvider(refreshClient);
        var path = WriteCredentials(TimeSpan.FromHours(-1), refreshToken: "sk-ant-ort01-r");

        var renewal = provider.TryRecoverCredentialsFileTokenWithBrowserlessProvisioningAsync(CancellationToken.None);
        var request = await server.AnswerNextAsync(
            200,
            "{\"access_token\":\"sk-ant-oat01-b\",\"refresh_token\":\"sk-ant-ort01-s\",\"expires_in\":3600,\"scope\":\"user:inference user:profile\"}");
        Assert.Equal("POST", request.HttpMethod);
        Assert.Equal("/v1/oauth/token", request.Url!.AbsolutePath);
        Assert.Equal(ClaudeBrowserlessCredentialRecoveryOutcome.Succeeded, (await renewal).Outcome);
        Assert.Equal("sk-ant-oat01-b", provider.GetAccessToken());
        Assert.Contains("sk-ant-ort01-s", File.ReadAllText(path));

        WriteCredentials(TimeSpan.FromHours(-1), refreshToken: "sk-ant-ort01-old");
        var rejected = provider.TryRecoverCredentialsFileTokenWithBrowserlessProvisioningAsync(CancellationToken.None);
        await server.AnswerNextAsync(400, "{\"error\":\"invalid_grant\"}");
        Assert.Equal(ClaudeBrowserlessCredentialRecoveryOutcome.RefreshTokenRejected, (await rejected).Outcome);
        Assert.Equal(400, provider.LastRefreshProviderEvidence!.HttpStatusCode);
        Assert.Equal(ClaudeCredentialStatusKind.ClaudeCodeTokenRejected, provider.InspectStatus().Kind);
        var blocked = await provider.TryRecoverCredentialsFileTokenWithBrowserlessProvisioningAsync(CancellationToken.None);
        Assert.Equal(ClaudeBrowserlessCredentialRecoveryOutcome.RejectedRefreshTokenBlocked, blocked.Outcome);

        WriteCredentials(TimeSpan.FromHours(1), refreshToken: "sk-ant-ort01-new");
        provider.InvalidateCredentialCache();
        Assert.True(provider.TryClearLocalRejectionsForChangedClaudeCodeCredential());
        Assert.Equal(ClaudeCredentialStatusKind.ClaudeCodeTokenValid, provider.InspectStatus().Kind);
    }

    [Fact]
    public void UseAutoAfterLogOutCanGoOnWithAValidCredentialThatWasNeverRejected()
    {
        var provider = CreateProvider();
        Assert.False(provider.CanClearRejectionsForChangedClaudeCodeCredential());

        WriteCredentials(TimeSpan.FromHours(1), refreshToken: "sk-ant-ort01-r");
        provider.InvalidateCredentialCache();

        Assert.True(provider.CanClearRejectionsForChangedClaudeCodeCredential());
        Assert.True(provider.TryClearRejectionsForChangedClaudeCodeCredential());
        Assert.Equal(ClaudeCredentialStatusKind.ClaudeCodeTokenValid, provider.InspectStatus().Kind);
    }

    [Fact]
    public async Task TheRealClaudeCliIsDiscoveredOnPathAndReadsAuthStatus()
    {
        using var coordinator = new ClaudeCliDiscoveryCoordinator();
        var snapshot = await coordinator.RefreshAsync();
        Assert.Equal(ClaudeCliDiscoverySnapshotState.Available, snapshot.State);
        Assert.Equal("PATH", snapshot.Source);
        Assert.Matches(@"^\d+\.\d+", snapshot.Version);

        WriteCredentials(TimeSpan.FromHours(1), refreshToken: "sk-ant-ort01-r");
        var provider = new ClaudeCredentialProvider(coordinator, () => true, userProfilePath: _home);
        Assert.True(provider.InspectStatus().IsClaudeCliAvailable);

        var reader = new ClaudeAuthStatusReader(
            () => ClaudeCliExecutablePathResolver.GetValidatedExecutablePath(provider.CurrentClaudeCliDiscoverySnapshot),
            (path, timeout, ct) => ClaudeAuthStatusReader.RunClaudeAuthStatus(path, timeout, new TempHomeRunner(_home), ct),
            TimeSpan.FromSeconds(60));
        var authStatus = await reader.ReadAsync();
        Assert.NotNull(authStatus);
        Assert.True(authStatus.Value.LoggedIn);
        Assert.Equal("pro", authStatus.Value.SubscriptionType);

        File.Delete(Path.Combine(_home, ".claude", ".credentials.json"));
        Assert.Null(await reader.ReadAsync());
    }

    [Fact]
    public async Task UsagePollSendsTheBearerRequestAndReadsBothWindows()
    {
        WriteCredentials(TimeSpan.FromHours(1), refreshToken: "sk-ant-ort01-r");
        using var server = new LoopbackServer();
        using var service = new ClaudeUsageService(CreateProvider(), null, new ClaudeUsageClient(null, server.Endpoint));
        var updated = new TaskCompletionSource();
        service.SnapshotUpdated += (_, _) => updated.TrySetResult();

        service.Start();
        var request = await server.AnswerNextAsync(200, UsageReply);
        await updated.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var snapshot = service.GetSnapshot();

        Assert.Equal("GET", request.HttpMethod);
        Assert.Equal("/api/oauth/usage", request.Url!.AbsolutePath);
        Assert.Equal("Bearer sk-ant-oat01-a", request.Headers["Authorization"]);
        Assert.Equal("oauth-2025-04-20", request.Headers["anthropic-beta"]);
        Assert.True(snapshot.IsAvailable);
        Assert.Equal(42.5, snapshot.FiveHourUtilization);
        Assert.Equal(12, snapshot.SevenDayUtilization);
        Assert.Equal(new DateTime(2030, 1, 1, 5, 0, 0, DateTimeKind.Utc), snapshot.FiveHourResetsAt);
        Assert.Equal(new DateTime(2030, 1, 7, 0, 0, 0, DateTimeKind.Utc), snapshot.SevenDayResetsAt);
        Assert.Equal("Max", snapshot.PlanName);
        Assert.Equal(ClaudeQuotaReadPath.BackgroundServiceSnapshot, snapshot.QuotaReadPath);
        Assert.NotNull(service.GetLastSuccessfulPollUtc());
    }

    [Fact]
    public async Task UsageFailuresAreClassifiedWithSafeEvidence()
    {
        using var server = new LoopbackServer();
        using var client = new ClaudeUsageClient(null, server.Endpoint);

        var expired = await FetchAsync(server, client, 401, "{\"error\":{\"type\":\"authentication_error\",\"message\":\"OAuth token has expired\"}}");
        Assert.Equal(ClaudeUsageErrorKind.TokenExpired, expired.ErrorKind);
        Assert.Equal(401, expired.ProviderEvidence!.HttpStatusCode);
        Assert.Equal("NotBillingStatus", expired.ProviderEvidence.ClassifierResult);
        Assert.Equal("Parsed", expired.ProviderEvidence.ResponseBodyMetadata!.JsonParseStatus);
        Assert.Contains("error.type:string", expired.ProviderEvidence.ResponseBodyMetadata.JsonFieldShapes);
        Assert.DoesNotContain("expired", expired.ProviderEvidence.FormatSummary());

        var billing = await FetchAsync(server, client, 401, "{\"error\":{\"message\":\"Your credit balance is too low\"}}");
        Assert.Equal(ClaudeUsageErrorKind.BillingStatus, billing.ErrorKind);
        Assert.Equal("BillingStatus", billing.ProviderEvidence!.ClassifierResult);

        var limited = await FetchAsync(server, client, 429, "{}");
        Assert.Equal(ClaudeUsageErrorKind.RateLimited, limited.ErrorKind);
        Assert.True(limited.IsRateLimited);
        Assert.False(limited.IsAvailable);

        var notJson = await FetchAsync(server, client, 200, "<html>maintenance</html>");
        Assert.Equal(ClaudeUsageErrorKind.RequestFailed, notJson.ErrorKind);
        Assert.False(notJson.IsAvailable);
    }

    [Fact]
    public async Task RefreshPresentationShowsTheMainStates()
    {
        var provider = CreateProvider();
        var notDetected = ClaudeRefreshPresentationBuilder.CreateCredentialStatus(provider.InspectStatus(), null, null);
        Assert.Equal(CredentialHealthKind.NeedsSignIn, notDetected.CredentialHealth);
        Assert.True(notDetected.ShowSignInButton);
        Assert.Equal("Sign in to display 5h and 7d usage.", notDetected.StatusText);

        WriteCredentials(TimeSpan.FromHours(-1), refreshToken: "sk-ant-ort01-r");
        provider.InvalidateCredentialCache();
        var expired = ClaudeRefreshPresentationBuilder.CreateCredentialStatus(provider.InspectStatus(), null, null);
        Assert.Equal(AiRefreshCredentialState.Expired, expired.Result.CredentialState);
        Assert.StartsWith("Claude Code sign-in expired", expired.StatusText);
        Assert.True(expired.ShowSignInButton);

        using var server = new LoopbackServer();
        using var client = new ClaudeUsageClient(null, server.Endpoint);
        var connected = ClaudeRefreshPresentationBuilder.CreateUsageSnapshot(
            await FetchAsync(server, client, 200, UsageReply), CredentialSource.ClaudeCodeFile, true, DateTime.UtcNow, DateTime.UtcNow, null);
        Assert.Equal(AiRefreshUsageState.Available, connected.Result.UsageState);
        Assert.True(connected.Result.IsConnected);
        Assert.Equal(CredentialHealthKind.Healthy, connected.CredentialHealth);
        Assert.Contains("5h: resets", connected.StatusText);
        Assert.False(connected.ShowSignInButton);

        var rateLimited = ClaudeRefreshPresentationBuilder.CreateUsageSnapshot(
            await FetchAsync(server, client, 429, "{}"), CredentialSource.ClaudeCodeFile, true, DateTime.UtcNow, null, DateTime.UtcNow.AddMinutes(2));
        Assert.Equal(AiRefreshUsageState.RateLimited, rateLimited.Result.UsageState);
        Assert.Contains("rate limited", rateLimited.StatusText);
        Assert.StartsWith("Claude quota read is backing off", rateLimited.HintText);
    }

    private ClaudeCredentialProvider CreateProvider(IClaudeDirectTokenRefreshClient? refreshClient = null)
        => new(
            new ClaudeCliDiscoveryCoordinator(
                () => string.Empty,
                () => DateTime.UtcNow,
                _ => new ClaudeCredentialProvider.ClaudeCliDiscoveryResult(false, null, null, null, 0)),
            () => true,
            refreshClient,
            _home);

    private string WriteCredentials(TimeSpan expiresIn, string? refreshToken)
    {
        var expiresAt = DateTimeOffset.UtcNow.Add(expiresIn).ToUnixTimeMilliseconds();
        var refresh = refreshToken is null ? string.Empty : $"\"refreshToken\":\"{refreshToken}\",";
        var path = Path.Combine(_home, ".claude", ".credentials.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(
            path,
            $"{{\"claudeAiOauth\":{{\"accessToken\":\"sk-ant-oat01-a\",{refresh}\"expiresAt\":{expiresAt}," +
            "\"scopes\":[\"user:inference\",\"user:profile\"],\"subscriptionType\":\"pro\"}}");
        return path;
    }

    private static async Task<ClaudeUsageSnapshot> FetchAsync(LoopbackServer server, ClaudeUsageClient client, int status, string body)
    {
        var fetch = client.FetchUsageAsync("sk-ant-oat01-a");
        await server.AnswerNextAsync(status, body);
        return await fetch;
    }

    // Starts the real Claude CLI with HOME (USERPROFILE on Windows) pointing at the test's folder.
    private sealed class TempHomeRunner(string home) : IClaudeAuthStatusProcessRunner
    {
        public IClaudeAuthStatusProcess Start(ProcessStartInfo startInfo)
        {
            startInfo.Environment["HOME"] = home;
            startInfo.Environment["USERPROFILE"] = home;
            return new ClaudeAuthStatusProcessRunner().Start(startInfo)!;
        }
    }

    // A listener on 127.0.0.1 that stands where the Anthropic usage endpoint would be.
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Endpoint = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(Endpoint.ToString());
            _listener.Start();
        }

        public Uri Endpoint { get; }

        public async Task<HttpListenerRequest> AnswerNextAsync(int statusCode, string body)
        {
            var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(20));
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            return context.Request;
        }

        public void Dispose() => _listener.Close();
    }
}
