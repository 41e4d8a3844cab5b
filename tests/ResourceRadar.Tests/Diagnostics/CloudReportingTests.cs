using System.IO;
using System.IO.Compression;
using System.Text.Json;
using ResourceRadar.Diagnostics;
using Xunit;

namespace ResourceRadar.Tests.Diagnostics;

public sealed class CloudReportingTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rr-cloud-").FullName;

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task SendingAReportPostsCompressedJsonAndShowsTheAcceptedReportId()
    {
        using var server = new LoopbackReportingServer();
        using var client = new CloudReportingClient(new CloudReportingOptions { Endpoint = server.Endpoint });
        var anonymousUserId = Guid.NewGuid();
        var request = new CloudDiagnosticsSendRequest(
            "Resource Radar Diagnostics\nApp",
            "  The toolbar froze.  ",
            "user@example.com",
            new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc),
            anonymousUserId);

        var sending = client.SendDiagnosticsAsync(request, CancellationToken.None);
        var received = await server.AnswerNextAsync(202, "{\"reportId\":\"RR-1234\"}");
        var result = await sending;

        Assert.Equal("POST", received.Method);
        Assert.Equal("/v1/diagnostics", received.Path);
        Assert.Equal("gzip", received.ContentEncoding);
        Assert.StartsWith("application/json", received.ContentType);
        using var gzip = new GZipStream(new MemoryStream(received.Body), CompressionMode.Decompress);
        var body = JsonDocument.Parse(gzip).RootElement;
        Assert.Equal(anonymousUserId.ToString("D"), body.GetProperty("anonymousUserId").GetString());
        Assert.Equal("2026-03-04T05:06:07Z", body.GetProperty("reportGeneratedAtUtc").GetString());
        Assert.Equal("The toolbar froze.", body.GetProperty("userMessage").GetString());
        Assert.Equal("user@example.com", body.GetProperty("replyEmail").GetString());
        Assert.Equal("Resource Radar Diagnostics\nApp", body.GetProperty("report").GetString());

        Assert.True(result.Succeeded);
        Assert.Equal("RR-1234", result.ReportId);
    }

    [Fact]
    public async Task RefusedSendsReportTheReasonAndTheRetryDelay()
    {
        using var server = new LoopbackReportingServer();
        using var client = new CloudReportingClient(new CloudReportingOptions { Endpoint = server.Endpoint });
        var request = new CloudDiagnosticsSendRequest("report", "message", "a@example.com", DateTime.UtcNow, Guid.NewGuid());

        var sending = client.SendDiagnosticsAsync(request, CancellationToken.None);
        await server.AnswerNextAsync(429, "{}", retryAfter: "120");
        var throttled = await sending;
        Assert.False(throttled.Succeeded);
        Assert.Equal(TimeSpan.FromSeconds(120), throttled.RetryAfter);
        Assert.False(string.IsNullOrWhiteSpace(throttled.Message));

        sending = client.SendDiagnosticsAsync(request, CancellationToken.None);
        await server.AnswerNextAsync(500, "not json");
        var failed = await sending;
        Assert.False(failed.Succeeded);
        Assert.Null(failed.ReportId);
        Assert.Contains("500", failed.Message);

        using var unconfigured = new CloudReportingClient(CloudReportingOptions.Production);
        Assert.False((await unconfigured.SendDiagnosticsAsync(request, CancellationToken.None)).Succeeded);
    }

    [Fact]
    public async Task TheProductionOptionsReachTheReportingServiceThatTheEnvironmentNames()
    {
        using var server = new LoopbackReportingServer();
        var request = new CloudDiagnosticsSendRequest("report", "message", "a@example.com", DateTime.UtcNow, Guid.NewGuid());
        try
        {
            Environment.SetEnvironmentVariable(CloudReportingOptions.EndpointEnvironmentVariable, server.Endpoint.ToString());
            using var client = new CloudReportingClient(CloudReportingOptions.Production);
            var sending = client.SendDiagnosticsAsync(request, CancellationToken.None);
            await server.AnswerNextAsync(202, "{\"reportId\":\"RR-77\"}");
            Assert.Equal("RR-77", (await sending).ReportId);

            Environment.SetEnvironmentVariable(CloudReportingOptions.EndpointEnvironmentVariable, "/srv/reports");
            Assert.Null(CloudReportingOptions.Production.Endpoint);
        }
        finally
        {
            Environment.SetEnvironmentVariable(CloudReportingOptions.EndpointEnvironmentVariable, null);
        }
    }

    [Fact]
    public void MessageAndReplyEmailAreCheckedBeforeSending()
    {
        Assert.True(CloudReportingInputValidation.IsValidUserMessage("The GPU box says unavailable."));
        Assert.False(CloudReportingInputValidation.IsValidUserMessage("   "));
        Assert.False(CloudReportingInputValidation.IsValidUserMessage(null));
        Assert.False(CloudReportingInputValidation.IsValidUserMessage(new string('x', CloudReportingInputValidation.MaxUserMessageLength + 1)));

        Assert.True(CloudReportingInputValidation.IsValidReplyEmail("first.last@example.co.uk"));
        Assert.False(CloudReportingInputValidation.IsValidReplyEmail(""));
        Assert.False(CloudReportingInputValidation.IsValidReplyEmail("user@localhost"));
        Assert.False(CloudReportingInputValidation.IsValidReplyEmail("not an email"));
        Assert.False(CloudReportingInputValidation.IsValidReplyEmail("Name <user@example.com>"));
    }

    [Fact]
    public async Task HeartbeatIsSentWhenDueWithTheInstallIdentityKeptAcrossRuns()
    {
        using var server = new LoopbackReportingServer();
        var options = new CloudReportingOptions { Endpoint = server.Endpoint };
        var statePath = Path.Combine(_root, CloudReportingStateStore.FileName);
        var clock = new FixedDiagnosticsClock(new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc));
        using var client = new CloudReportingClient(options);

        using (var firstRun = new CloudReportingHeartbeatService(client, new CloudReportingStateStore(statePath), options, clock))
        {
            firstRun.Start();
            var received = await server.AnswerNextAsync(204, string.Empty);
            Assert.Equal("/v1/heartbeat", received.Path);
            var firstId = JsonDocument.Parse(received.Body).RootElement.GetProperty("anonymousUserId").GetString();
            var saved = new CloudReportingStateStore(statePath).TryLoadWithStatus();
            for (var attempt = 0; attempt < 100 && saved.State?.LastHeartbeatSentAtUtc is null; attempt++)
            {
                await Task.Delay(50);
                saved = new CloudReportingStateStore(statePath).TryLoadWithStatus();
            }

            Assert.Equal(CloudReportingStateReadStatus.Loaded, saved.ReadStatus);
            Assert.Equal(firstId, saved.State!.AnonymousUserId.ToString("D"));
            Assert.Equal(clock.UtcNow, saved.State.LastHeartbeatSentAtUtc);
        }

        clock.UtcNow = clock.UtcNow.AddHours(23);
        using var secondRun = new CloudReportingHeartbeatService(client, new CloudReportingStateStore(statePath), options, clock);
        Assert.False(await secondRun.SendHeartbeatIfDueAsync(CancellationToken.None));

        clock.UtcNow = clock.UtcNow.AddHours(2);
        var due = secondRun.SendHeartbeatIfDueAsync(CancellationToken.None);
        var second = await server.AnswerNextAsync(200, "{}");
        Assert.True(await due);
        var identity = CloudReportingInstallIdentity.FromState(
            new CloudReportingStateStore(statePath).LoadOrCreate(), stateAvailable: true, CloudReportingStateReadStatus.Loaded);
        Assert.Equal(
            identity.AnonymousUserId!.Value.ToString("D"),
            JsonDocument.Parse(second.Body).RootElement.GetProperty("anonymousUserId").GetString());
        Assert.Equal(clock.UtcNow, identity.LastHeartbeatSentAtUtc);
    }

    [Fact]
    public void StateFileProblemsAreReportedAndAFreshIdentityReplacesABrokenFile()
    {
        var statePath = Path.Combine(_root, "state", CloudReportingStateStore.FileName);
        var store = new CloudReportingStateStore(statePath);
        Assert.Equal(CloudReportingStateReadStatus.Missing, store.TryLoadWithStatus().ReadStatus);

        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        File.WriteAllText(statePath, "{ not json");
        Assert.Equal(CloudReportingStateReadStatus.ParseFailed, store.TryLoadWithStatus().ReadStatus);
        File.WriteAllText(statePath, "{\"schemaVersion\":2,\"anonymousUserId\":\"" + Guid.NewGuid() + "\"}");
        Assert.Equal(CloudReportingStateReadStatus.InvalidSchema, store.TryLoadWithStatus().ReadStatus);
        File.WriteAllText(statePath, "{\"schemaVersion\":1,\"anonymousUserId\":\"00000000-0000-0000-0000-000000000000\"}");
        Assert.Equal(CloudReportingStateReadStatus.InvalidAnonymousUserId, store.TryLoadWithStatus().ReadStatus);

        var created = store.LoadOrCreate();
        Assert.NotEqual(Guid.Empty, created.AnonymousUserId);
        Assert.Equal(created.AnonymousUserId, store.LoadOrCreate().AnonymousUserId);
    }
}
