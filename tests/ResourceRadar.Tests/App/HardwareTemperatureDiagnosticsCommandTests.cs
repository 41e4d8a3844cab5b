using System.IO;
using System.Text.Json;
using ResourceRadar.Hardware;
using Xunit;

namespace ResourceRadar.Tests.App;

public sealed class HardwareTemperatureDiagnosticsCommandTests
{
    [Fact]
    public void TheStartupSwitchWritesTheTemperatureReportWithoutSensors()
    {
        Assert.True(HardwareTemperatureDiagnosticsCommand.IsRequested(["--x", " --Hardware-Temperature-Diagnostics "]));
        Assert.False(HardwareTemperatureDiagnosticsCommand.IsRequested(null));

        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out", "report.json");
        var options = new HardwareTemperatureDiagnosticsCaptureOptions { Settings = new AppSettings() };
        var result = HardwareTemperatureDiagnosticsCommand.CaptureToFile(path, options);

        Assert.True(result.Succeeded, result.Exception?.ToString());
        Assert.Equal(path, result.OutputPath);
        Assert.Equal(JsonValueKind.Object, JsonDocument.Parse(File.ReadAllText(path)).RootElement.ValueKind);

        // A folder that can't be made (its parent is a file) fails the command (App exits with 1).
        var failed = HardwareTemperatureDiagnosticsCommand.CaptureToFile(Path.Combine(path, "report.json"), options);
        Assert.False(failed.Succeeded);
        Assert.Equal("writeFailed", failed.Result);
    }
}
