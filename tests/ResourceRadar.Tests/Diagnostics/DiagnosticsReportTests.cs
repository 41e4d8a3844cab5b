using System.IO;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;
using Xunit;

namespace ResourceRadar.Tests.Diagnostics;

public sealed class DiagnosticsReportTests : IDisposable
{
    private static readonly DateTime GeneratedUtc = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
    private readonly string _root = Directory.CreateTempSubdirectory("rr-report-").FullName;
    private readonly FixedDiagnosticsClock _clock = new(GeneratedUtc.AddMinutes(-1));

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void ReportTextHasItsSectionsAndRedactsTokensEmailAddressesAndUserPaths()
    {
        var events = new DiagnosticsEventBuffer(_clock);
        events.Add(DiagnosticsEventLevel.Warning, "Claude", "TokenRefresh", "Refresh failed for sk-ant-oat01-Zx9yW8vU7tS6");
        events.Add(DiagnosticsEventLevel.Info, "Codex", "Account", "Signed in as alice.smith@example.com");
        events.Add(DiagnosticsEventLevel.Error, "Settings", "SaveFailed", @"Could not write C:\Users\alice\AppData\Local\ResourceRadar\settings.json");
        events.Add(DiagnosticsEventLevel.Error, "Settings", "SaveFailed", @"Could not write C:\Users\alice\AppData\Local\ResourceRadar\settings.json");
        events.Add(DiagnosticsEventLevel.Info, "Toolbar", "Shown", "Toolbar shown on the primary display.");
        var store = new CloudReportingStateStore(Path.Combine(_root, CloudReportingStateStore.FileName));
        var anonymousUserId = store.LoadOrCreate().AnonymousUserId;
        var loaded = store.TryLoadWithStatus();

        var report = new DiagnosticsSnapshotBuilder(_clock).BuildText(new DiagnosticsSnapshotBuilderInput
        {
            GeneratedAtUtc = GeneratedUtc,
            AppEnvironment = new DiagnosticsAppEnvironmentProjectionInput { PersistedSettings = new AppSettings() },
            CloudReporting = CloudReportingInstallIdentity.FromState(loaded.State, stateAvailable: true, loaded.ReadStatus),
            RecentEvents = events.Snapshot(),
        });

        var text = report.Text;
        string[] sections = ["App", "User Identity", "System", "Resource Radar State", "External Service Checks",
            "Recent Events", "Application-Specific Diagnostics", "Redaction And Limits"];
        var position = 0;
        foreach (var section in sections)
        {
            position = text.IndexOf("\n" + section + "\n---", position, StringComparison.Ordinal);
            Assert.True(position > 0, section);
        }

        Assert.StartsWith("Resource Radar Diagnostics\n", text);
        Assert.Contains("Generated UTC: 2026-01-02T03:04:05Z", text);
        Assert.Contains("Anonymous User ID: " + anonymousUserId.ToString("D"), text);
        Assert.Contains("Install Identity State: loaded", text);
        Assert.Contains("Claude Summary", text);
        Assert.Contains("Codex Summary", text);
        Assert.DoesNotContain("Subsection Error", text);

        Assert.DoesNotContain("sk-ant-", text);
        Assert.DoesNotContain("alice", text);
        Assert.Contains("[WARN] [Claude] TokenRefresh: redacted", text);
        Assert.Contains("[ERROR] [Settings] SaveFailed: redacted (repeated 2 times)", text);
        Assert.Contains("[INFO] [Toolbar] Shown: Toolbar shown on the primary display.", text);
        Assert.Contains("Tokens Collected: false", text);
    }

    [Fact]
    public void ReportKeepsTheLatestEventsUpToItsLimitAndNoneAfterItsGenerationTime()
    {
        var events = new DiagnosticsEventBuffer(_clock, capacity: 400);
        for (var index = 0; index < 320; index++)
        {
            events.Add(DiagnosticsEventLevel.Info, "Hardware", "Reopen" + index, "Hardware reader reopened.");
        }

        _clock.UtcNow = GeneratedUtc.AddMinutes(1);
        events.Add(DiagnosticsEventLevel.Info, "Hardware", "AfterReport", "Recorded after the report time.");

        var builder = new DiagnosticsSnapshotBuilder(_clock);
        var capped = builder.BuildSnapshot(new DiagnosticsSnapshotBuilderInput
        {
            GeneratedAtUtc = GeneratedUtc,
            RecentEvents = events.Snapshot(),
            RecentEventLimit = 1000,
        }).RecentEvents;
        Assert.Equal(DiagnosticsSnapshotBuilder.MaximumRecentEventLimit, capped.Count);
        Assert.Equal("Reopen20", capped[0].Code);
        Assert.Equal("Reopen319", capped[^1].Code);

        var single = builder.BuildSnapshot(new DiagnosticsSnapshotBuilderInput
        {
            GeneratedAtUtc = GeneratedUtc,
            RecentEvents = events.Snapshot(),
            RecentEventLimit = 0,
        }).RecentEvents;
        Assert.Equal("Reopen319", Assert.Single(single).Code);
    }

    [Fact]
    public void SavedReportIsNamedAfterItsGenerationTimeInUtc()
    {
        var report = new DiagnosticsSnapshotBuilder(new FixedDiagnosticsClock(GeneratedUtc.ToLocalTime()))
            .BuildText(new DiagnosticsSnapshotBuilderInput());

        Assert.Equal(GeneratedUtc, report.GeneratedUtc);
        Assert.Equal("ResourceRadar-Diagnostics-20260102-030405.txt", DiagnosticsReportFileName.Create(report.GeneratedUtc));
        Assert.Equal("ResourceRadar-Diagnostics-20260102-030405.txt", DiagnosticsReportFileName.Create(GeneratedUtc.ToLocalTime()));
    }

    [Fact]
    public void ReportShowsHowThePreviousSessionEnded()
    {
        var markerPath = Path.Combine(_root, "app", SessionExitSentinel.FileName);
        SessionExitSentinel.BeginSession(markerPath);
        var afterCrash = SessionExitSentinel.BeginSession(markerPath);
        SessionExitSentinel.MarkCleanExit(markerPath);
        var afterCleanExit = SessionExitSentinel.BeginSession(markerPath);

        Assert.Contains("Previous Session Exit: unexpectedExit", BuildReportText(afterCrash));
        Assert.Contains("Previous Session Exit: cleanExit", BuildReportText(afterCleanExit));
        Assert.Contains("Previous Session Exit: unknown", BuildReportText(SessionExitSentinel.BeginSession(" ")));
    }

    [Fact]
    public void StartupTraceIsSummarizedInTheReportWithoutCopyingItsLines()
    {
        var summary = CollectStartupTrace(
            "OnStartup: begin",
            @"Loading profile from C:\Users\alice\AppData",
            "ToolbarWindow: shown (IsVisible=True)",
            "Startup guard passed.");

        var text = BuildReportText(DiagnosticsLocalDataProjection.Unknown with { StartupTraceSummary = summary });

        Assert.Contains("Startup Trace Summary Status: parsed", text);
        Assert.Contains("Startup Trace Latest Session Outcome: startupGuardPassed", text);
        Assert.Contains("Startup Trace Toolbar Shown: true", text);
        Assert.Contains("Startup Trace Skipped Unsafe Line Count Bucket: 1-5", text);
        Assert.DoesNotContain("alice", text);
        Assert.Equal(DiagnosticsStartupTraceSummary.Absent, DiagnosticsStartupTraceSummaryCollector.CollectFromRoot(_root));
    }

    [Fact]
    public void ACleanStartTraceLeavesLocalDataHealthy()
    {
        var localData = DiagnosticsLocalDataProjection.Unknown with
        {
            LocalDataHealth = "healthy",
            StartupTraceSummary = CollectStartupTrace(
                "OnStartup: begin",
                "RuntimeIdentity: processElevation=standardUser, singleInstance=owned",
                "SessionExitSentinel: previousExit=cleanExit",
                "SettingsService: initialized",
                "ToolbarWindow: shown (IsVisible=True)",
                "Startup guard passed."),
        };

        Assert.Equal("healthy", DiagnosticsLocalDataHealthClassifier.ResolveHealth("lastSaveSucceeded", localData));
    }

    [Fact]
    public void ClaudeStartLinesOfTheAppGiveTheClaudeStartupState()
    {
        foreach (var (line, state) in new[]
        {
            ("ClaudeUsageService: started (deferred)", "started"),
            ("ClaudeUsageService: already started (deferred)", "alreadyStarted"),
            ("ClaudeUsageService: no usable Claude credential or disabled, skipped (deferred)", "skipped"),
        })
        {
            var localData = DiagnosticsLocalDataProjection.Unknown with { StartupTraceSummary = CollectStartupTrace("OnStartup: begin", line) };

            Assert.Contains("Startup Trace Claude Startup State: " + state + "\n", BuildReportText(localData));
        }
    }

    [Fact]
    public void RejectedSensorCountsAgreeWithTheRejectsListedWhenNothingWasSelected()
    {
        static HardwareTemperatureDiagnosticsSensorSelection Rejected(params string[] names)
        {
            var selection = new HardwareTemperatureDiagnosticsSensorSelection { RejectedCandidateCount = names.Length };
            selection.RejectedCandidates.AddRange(names.Select(name =>
                new HardwareTemperatureDiagnosticsRejectedCandidate { Name = name, PhysicalDomain = "Unknown", RejectReason = "InvalidValue" }));
            return selection;
        }

        var report = new HardwareTemperatureDiagnosticsReport { CapturedAtUtc = GeneratedUtc };
        report.Lhm.CpuHardware.Add(new HardwareTemperatureDiagnosticsLhmCpuHardware { TemperatureSelection = Rejected("Core #1", "Core #2", "CPU Package") });
        report.Lhm.GpuHardware.Add(new HardwareTemperatureDiagnosticsLhmGpuHardware { TemperatureSelection = Rejected("GPU Core", "GPU Hot Spot") });

        var text = BuildReportText(DiagnosticsLocalDataProjection.Unknown with
        {
            HardwareTemperatureSummary = DiagnosticsHardwareTemperatureArtifactSummaryCollector.CollectFromReport(report, GeneratedUtc),
        });

        Assert.Contains("Hardware Temperature CPU Rejected Candidates: individualCore=Unknown=InvalidValue,individualCore=Unknown=InvalidValue,cpuPackage=Unknown=InvalidValue\n", text);
        Assert.Contains("Hardware Temperature CPU Rejected Candidate Count Bucket: 2-5\n", text);
        Assert.Contains("Hardware Temperature GPU Rejected Candidate Count Bucket: 2-5\n", text);
    }

    private DiagnosticsStartupTraceSummary CollectStartupTrace(params string[] messages)
    {
        var traceRoot = Path.Combine(_root, "trace");
        var logPath = StartupTraceLog.GetActiveLogPath(traceRoot);
        StartupTraceLog.StartNewSession(logPath);
        foreach (var message in messages)
        {
            StartupTraceLog.WriteEntry(logPath, message);
        }

        return DiagnosticsStartupTraceSummaryCollector.CollectFromRoot(traceRoot);
    }

    private string BuildReportText(string previousSessionExitState)
    {
        return new DiagnosticsSnapshotBuilder(_clock).BuildText(new DiagnosticsSnapshotBuilderInput
        {
            GeneratedAtUtc = GeneratedUtc,
            AppEnvironment = new DiagnosticsAppEnvironmentProjectionInput { PreviousSessionExitState = previousSessionExitState },
        }).Text;
    }

    private string BuildReportText(DiagnosticsLocalDataProjection localData)
    {
        return new DiagnosticsSnapshotBuilder(_clock).BuildText(new DiagnosticsSnapshotBuilderInput
        {
            GeneratedAtUtc = GeneratedUtc,
            AppEnvironment = new DiagnosticsAppEnvironmentProjectionInput { LocalData = localData },
        }).Text;
    }
}
