/*
 * Runs HardwareMonitorService through a real start, read and dispose cycle. The service reads a
 * settings file kept in a temp folder that belongs to each test. It also checks that the CPU
 * temperature sensor options report a refresh in progress while the reader's busy flag is set. The
 * last test writes a hardware temperature diagnostics capture to a file and reads it back with the
 * artifact summary collector, covering stale, unsupported-schema, unparsable, write-failure and
 * absent-file results.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using ResourceRadar.Hardware;
using Xunit;

namespace ResourceRadar.Tests.Hardware;

public sealed class HardwareMonitorCycleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh directory under
    /// the system temp path.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("rr-hardware-").FullName;

    /// <summary>
    /// The recursive delete also removes the settings and diagnostics output that the tests write
    /// below the root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void ReadingCycleReportsWhatThisMachineLacksAndReadsTheConfiguredAdapter()
    {
        // Takes the first adapter that is up and is neither loopback nor tunnel. If none exists,
        // it uses the sentinel "none-here", and the later assertions branch on that value so the
        // test also passes on machines without a usable adapter.
        string adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(candidate =>
            candidate.OperationalStatus == OperationalStatus.Up &&
            candidate.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel)?.Name ?? "none-here";
        string settingsPath = Path.Combine(_root, "settings.json");
        // With the double-dollar raw string, single braces stay literal JSON and only {{adapter}}
        // is interpolated.
        File.WriteAllText(settingsPath, $$"""{ "SelectedNetworkAdapter": "{{adapter}}", "ShowCpuTempBox": true, "ShowGpuTempBox": true }""");
        var events = new List<string>();

        var service = new HardwareMonitorService(
            intervalMs: 100,
            settingsService: new SettingsService(settingsPath),
            diagnosticsEventSink: (_, _, code, _) => events.Add(code));
        service.Start();
        // A second Start while the service is running must throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(service.Start);
        // Polls for up to 10 seconds until a snapshot has a GPU temperature reason other than None
        // and an adapter other than "None". When a real adapter was found, both network directions
        // must also be available. On timeout SpinUntil returns false, which fails the assertion.
        Assert.True(SpinWait.SpinUntil(
            () => service.GetSnapshot() is { GpuTemperatureUnavailableReason: not GpuTemperatureUnavailableReason.None, NetAdapter: not "None" } read
                && (adapter == "none-here" || read.NetDownAvailable && read.NetUpAvailable),
            TimeSpan.FromSeconds(10)));
        // At a 100 ms interval, the extra second lets roughly ten more read cycles run, so the
        // snapshot checked below is not just the first one that met the wait condition.
        Thread.Sleep(1000);
        MetricSnapshot snapshot = service.GetSnapshot();
        // The service is disposed before the checks; its configured adapter is still readable
        // afterwards.
        service.Dispose();

        Assert.Equal(adapter, service.GetConfiguredNetworkAdapter());
        Assert.Equal(adapter, snapshot.NetAdapter);
        Assert.Equal(adapter != "none-here", snapshot.NetDownAvailable && snapshot.NetUpAvailable);
        Assert.False(snapshot.CpuUsageAvailable || snapshot.RamUsageAvailable || snapshot.DiskReadAvailable || snapshot.GpuAvailable);
        Assert.False(snapshot.CpuTemperatureAvailable || snapshot.GpuTemperatureAvailable);
        Assert.Equal(CpuTemperatureSource.Unavailable, snapshot.CpuTemperatureSource);
        // The settings enable the GPU temperature box, but no GPU is selected, so the reason is
        // SourceSelectionRequired and SelectedGpu stays Empty.
        Assert.Equal(GpuTemperatureUnavailableReason.SourceSelectionRequired, snapshot.GpuTemperatureUnavailableReason);
        Assert.Equal(TemperatureUnavailableReason.SourceSelectionRequired, snapshot.GpuTemperatureMetadata.UnavailableReason);
        Assert.Equal(SelectedGpuIdentity.Empty, snapshot.SelectedGpu);
        // After Dispose, Start throws ObjectDisposedException, not the already-running
        // InvalidOperationException.
        Assert.Throws<ObjectDisposedException>(service.Start);
    }

    [Fact]
    public void SensorListWhileTheReaderIsBusySaysARefreshIsRunning()
    {
        using var service = new HardwareMonitorService(intervalMs: 500, settingsService: new SettingsService(Path.Combine(_root, "settings.json")));
        // Setting the private int flag to 1 through reflection simulates a reader operation in
        // flight without starting one.
        typeof(HardwareMonitorService).GetField("_hardwareReaderOperationInFlight", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(service, 1);

        var options = ResourceRadar.SettingsUi.SettingsTemperatureSensorOptionsProvider.BuildCpuTemperatureOptions(service, null);

        // While that flag is set, the options list holds exactly one entry, and its text is the
        // refresh-in-progress message.
        Assert.Equal("Temperature sensor refresh already in progress", Assert.Single(options).Display);
    }

    [Fact]
    public void DiagnosticsCaptureWritesTheReportAndItsSummaryOrReportsTheWriteFailure()
    {
        // The flag still matches when it is padded with spaces, cased differently and mixed with
        // other arguments. Null arguments give false.
        Assert.True(HardwareTemperatureDiagnosticsCommand.IsRequested(["--minimized", " --Hardware-Temperature-Diagnostics "]));
        Assert.False(HardwareTemperatureDiagnosticsCommand.IsRequested(null));
        // Forcing the support requirements is what the summary later reports as CpuRequired "true"
        // and requirement source "supportProbeForced".
        var options = new HardwareTemperatureDiagnosticsCaptureOptions { Settings = new AppSettings(), ForceTemperatureSupportRequirements = true };
        // The "out" folder does not exist yet, so a successful capture shows that CaptureToFile
        // creates the missing directory.
        string path = Path.Combine(_root, "out", HardwareTemperatureDiagnosticsCommand.OutputFileName);

        HardwareTemperatureDiagnosticsCommandResult result = HardwareTemperatureDiagnosticsCommand.CaptureToFile(path, options);

        // If the capture fails, the captured exception text becomes the assertion message.
        Assert.True(result.Succeeded, result.Exception?.ToString());
        Assert.Equal(("written", path), (result.Result, result.OutputPath));
        Assert.True(result.Report.Lhm.Open.Succeeded);
        var summary = ResourceRadar.Diagnostics.DiagnosticsHardwareTemperatureArtifactSummaryCollector.CollectFromFile(path, DateTime.UtcNow);
        // Read with the current time, the capture falls in the "under1Hour" age bucket. The same
        // file read two days later reports "stale".
        Assert.Equal(("parsed", "artifact", "under1Hour"), (summary.SummaryStatus, summary.SummarySource, summary.CaptureAge));
        Assert.Equal(("succeeded", "true", "false", "false"), (summary.LhmOpenState, summary.CpuRequired, summary.CpuAvailable, summary.LhmGpuFound));
        Assert.Equal(("cpuHardwareMissing", "gpuHardwareMissing"), (summary.CpuTemperatureDiagnosisCategory, summary.GpuTemperatureDiagnosisCategory));
        Assert.Equal("supportProbeForced", summary.TemperatureRequirementSource);
        Assert.Equal("stale", ResourceRadar.Diagnostics.DiagnosticsHardwareTemperatureArtifactSummaryCollector
            .CollectFromFile(path, DateTime.UtcNow.AddDays(2)).SummaryStatus);

        // Overwriting the artifact with schema version 2 yields "unsupportedSchema", and text that
        // is not JSON yields "parseFailed".
        File.WriteAllText(path, "{ \"SchemaVersion\": 2 }");
        Assert.Equal("unsupportedSchema", ResourceRadar.Diagnostics.DiagnosticsHardwareTemperatureArtifactSummaryCollector.CollectFromFile(path, DateTime.UtcNow).SummaryStatus);
        File.WriteAllText(path, "{ not json");
        Assert.Equal("parseFailed", ResourceRadar.Diagnostics.DiagnosticsHardwareTemperatureArtifactSummaryCollector.CollectFromFile(path, DateTime.UtcNow).SummaryStatus);

        // This path treats the existing artifact file as a directory, so the write fails with an
        // IOException and the result is "writeFailed". Summarising a path that was never written
        // gives "absent".
        string blocked = Path.Combine(path, "below-a-file.json");
        result = HardwareTemperatureDiagnosticsCommand.CaptureToFile(blocked, options);
        Assert.False(result.Succeeded);
        Assert.Equal("writeFailed", result.Result);
        Assert.IsAssignableFrom<IOException>(result.Exception);
        Assert.Equal("absent", ResourceRadar.Diagnostics.DiagnosticsHardwareTemperatureArtifactSummaryCollector.CollectFromFile(blocked, DateTime.UtcNow).SummaryStatus);
    }
}
