/*
 * Runs a one-off hardware temperature capture and writes the report as indented JSON, by default
 * under local application data in a ResourceRadar folder. IsRequested detects the command-line
 * switch. CaptureToFile catches exceptions from capture and writing and returns them in its result
 * instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace ResourceRadar.Hardware;

internal static class HardwareTemperatureDiagnosticsCommand
{
    internal const string CommandLineSwitch = "--hardware-temperature-diagnostics";
    internal const string OutputFileName = "hardware-temperature-diagnostics.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static bool IsRequested(string[]? args)
    {
        // Matches any argument equal to the switch after trimming, ignoring case. A null array or
        // null entries give false rather than an error.
        return args?.Any(arg => string.Equals(arg?.Trim(), CommandLineSwitch, StringComparison.OrdinalIgnoreCase)) == true;
    }

    public static string GetDefaultOutputPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ResourceRadar",
            OutputFileName);
    }

    public static HardwareTemperatureDiagnosticsCommandResult CaptureToFile(
        string? outputPath = null,
        HardwareTemperatureDiagnosticsCaptureOptions? options = null)
    {
        // A null, empty or whitespace-only path falls back to the default location.
        string path = string.IsNullOrWhiteSpace(outputPath) ? GetDefaultOutputPath() : outputPath;
        HardwareTemperatureDiagnosticsReport? report = null;
        try
        {
            AppSettings settings = options?.Settings ?? new SettingsService().Current;
            // The monitoring service is disposed as soon as capture returns, before anything is
            // written to disk.
            using (HardwareMonitorService service = new(500, (SettingsService?)null))
            {
                report = service.CaptureHardwareTemperatureDiagnostics(settings, options);
            }

            // A bare file name has no directory part, so no directory is created and the file is
            // written relative to the current directory.
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, JsonSerializer.Serialize(report, JsonOptions));
            return new HardwareTemperatureDiagnosticsCommandResult(true, path, "written", report, null!);
        }
        catch (Exception ex)
        {
            // The status shows which stage threw. It is "captureFailed" when no report exists yet,
            // and "writeFailed" when capture finished but creating the directory, serializing or
            // writing failed.
            return new HardwareTemperatureDiagnosticsCommandResult(
                false,
                path,
                report is null ? "captureFailed" : "writeFailed",
                report!,
                ex);
        }
    }
}
