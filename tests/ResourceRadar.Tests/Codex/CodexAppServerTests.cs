using System.IO;
using System.Text;
using System.Text.Json;
using ResourceRadar.AiProviders.Codex;
using Xunit;

namespace ResourceRadar.Tests.Codex;

public sealed class CodexAppServerTests
{
    [Fact]
    public void TheRealAppServerReportsThatNoOneIsSignedIn()
    {
        var codex = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(directory => Path.Combine(directory, "codex"))
            .FirstOrDefault(File.Exists);
        Assert.True(codex is not null, "The codex CLI must be on PATH (.ci/run installs it).");
        using var home = new CodexTestHome();
        Environment.SetEnvironmentVariable("CODEX_HOME", home.CodexRoot);
        var executable = Path.Combine(home.Root, CodexExecutableLocator.ExecutableName);
        File.CreateSymbolicLink(executable, codex);
        var provider = new CodexCredentialProvider(home.Root);

        using var lifecycle = new CodexAppServerLifecycleService();
        var session = new CodexAppServerRuntimeSessionClient(
            lifecycle,
            new CodexAppServerRuntimeAuthClient(new CodexAppServerAccountBootstrapClient(lifecycle, lifecycle)));
        var read = new CodexAppServerRuntimeDiagnosticService(session).ReadInitialAuthState(executable);
        var sync = new CodexAppServerAuthUsageSyncService().Sync(read, provider, null!);

        Assert.True(lifecycle.CurrentState.IsStarted);
        Assert.Equal(CodexAppServerRuntimeAuthStateKind.LoggedOut, read.SessionResult.AuthResult?.RuntimeAuthState);
        Assert.Equal(CodexAppServerAuthoritativeAuthSnapshotKind.LoggedOut, provider.GetAuthoritativeUsageState().Snapshot?.Kind);
        Assert.True(sync.IsAuthoritative);
        var scope = CodexUsageReadScopeResolver.Resolve(provider);
        Assert.True(scope.SuppressUsage);
        var presentation = CodexSettingsStatusFormatter.Format(
            provider.InspectStatus(),
            CodexUsageSnapshotFactory.CreateUnavailable(scope),
            default,
            new CodexSettingsDiagnosticContext { AuthoritativeUsageState = provider.GetAuthoritativeUsageState(), AppServerStartupState = lifecycle.CurrentState });
        Assert.Equal("Auth file missing", presentation.StatusText);
        Assert.Equal("Runtime auth: logged out from ChatGPT session", presentation.DiagnosticDetail?.LifecycleFailureStep);

        var rateLimits = new CodexAppServerRateLimitsReadClient(lifecycle);
        rateLimits.StartListening();
        Assert.ThrowsAny<OperationCanceledException>(() => rateLimits.ReadRateLimits(new CancellationToken(canceled: true)));
        var refused = rateLimits.ReadRateLimits();
        rateLimits.StopListening();
        Assert.Equal((CodexAppServerRateLimitsReadStatus.ErrorResponse, CodexAppServerRateLimitsReadTransport.Listener), (refused.Status, refused.Transport));
    }

    [Fact]
    public async Task ARateLimitsPayloadBecomesTheFiveHourAndWeeklySnapshot()
    {
        var observedAt = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);
        var notification = new
        {
            method = "account/rateLimits/updated",
            @params = new
            {
                observedAt = observedAt.ToUnixTimeSeconds(),
                rateLimitsByLimitId = new
                {
                    codex = new
                    {
                        limitId = "codex",
                        planType = "plus",
                        primary = new { usedPercent = 12.5, windowDurationMins = 10080, resetsAt = observedAt.AddDays(3).ToUnixTimeSeconds() },
                        secondary = new { usedPercent = 0, windowDurationMins = 300, resetsAt = observedAt.AddMinutes(300).ToUnixTimeSeconds() },
                    },
                },
            },
        };

        var snapshot = await ReadSnapshotAsync(JsonSerializer.Serialize(notification), observedAt.UtcDateTime);

        Assert.Equal(CodexUsageDataStatus.AppServerRateLimits, snapshot.UsageDataStatus);
        Assert.Equal((0d, null, 300), (snapshot.PrimaryUsedPercent, snapshot.PrimaryResetsAtUtc, snapshot.PrimaryWindowMinutes));
        Assert.Equal((12.5d, observedAt.AddDays(3).UtcDateTime, 10080), (snapshot.SecondaryUsedPercent, snapshot.SecondaryResetsAtUtc, snapshot.SecondaryWindowMinutes));
        Assert.Equal("plus", snapshot.PlanType);
        Assert.Equal(new CodexWindowLabels("5h", "7d"), CodexWindowLabelFormatter.GetLabels(snapshot));

        var unknownWindows = await ReadSnapshotAsync(
            "{\"method\":\"account/rateLimits/updated\",\"params\":{\"rateLimitsByLimitId\":{\"codex\":{\"limitId\":\"codex\",\"primary\":{\"usedPercent\":5,\"windowDurationMins\":60}}}}}",
            observedAt.UtcDateTime);
        Assert.False(unknownWindows.HasUsageData);
        Assert.Equal(CodexUsageDataStatus.Unavailable, unknownWindows.UsageDataStatus);
        Assert.Equal(new CodexWindowLabels("Primary", "Secondary"), CodexWindowLabelFormatter.GetLabels(unknownWindows));
    }

    [Fact]
    public async Task ALineWithNonAsciiTextKeepsItsCharacters()
    {
        const string text = "Sign in to see your limits — café";
        var line = "{\"id\":\"7\",\"error\":{\"code\":-32600,\"message\":\"" + text + "\"}}\n";
        var channel = new CodexJsonRpcStdioChannel(new MemoryStream(), new MemoryStream(Encoding.UTF8.GetBytes(line)));

        var read = await channel.ReadAsync();

        Assert.Equal(text, read.Message?.Response?.Error?.Message);
    }

    private static async Task<CodexUsageSnapshot> ReadSnapshotAsync(string line, DateTime readAtUtc)
    {
        var channel = new CodexJsonRpcStdioChannel(new MemoryStream(), new MemoryStream(Encoding.UTF8.GetBytes(line + "\n")));
        var read = await channel.ReadAsync();
        var parsed = CodexAppServerRateLimitsProtocol.ParseRateLimitsUpdatedNotification(read.Message!);
        Assert.Equal(CodexAppServerPayloadParseStatus.Parsed, parsed.Status);
        return CodexCanonicalUsageSnapshotAdapter.ProjectOnto(
            new CodexUsageSnapshot(0, 0, true),
            null,
            CodexAppServerCanonicalMapper.MapRateLimitsState(parsed.Payload!),
            readAtUtc);
    }
}
