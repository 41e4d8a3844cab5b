/*
 * Holds the inputs and result of a temperature diagnostics capture. The options supply settings, a
 * forcing flag and delegates for the clock, process details, the LibreHardwareMonitor-side read
 * and the Windows GPU read. This lets each capture source be replaced by a caller-supplied
 * function. The command result records success, the output path and a result string.
 */
using System;

namespace ResourceRadar.Hardware;

/// <summary>
/// Pairs the LHM diagnostic data with the hardware read snapshot taken alongside it.
/// </summary>
internal readonly record struct HardwareReaderTemperatureDiagnosticCapture(
    HardwareTemperatureDiagnosticsLhm Lhm,
    HardwareReadSnapshot Snapshot);

internal sealed class HardwareTemperatureDiagnosticsCaptureOptions
{
    public AppSettings Settings { get; init; }

    public bool ForceTemperatureSupportRequirements { get; init; }

    /// <summary>
    /// An injected clock, so the capture time comes from the caller rather than from a direct
    /// system call.
    /// </summary>
    public Func<DateTime> GetUtcNow { get; init; }

    public Func<HardwareTemperatureDiagnosticsProcess> CaptureProcess { get; init; }

    public Func<HardwareReaderTemperatureDiagnosticCapture> CaptureLhm { get; init; }

    /// <summary>
    /// The Windows GPU capture receives the sensor preferences and polling requirements to decide
    /// which adapter to describe.
    /// </summary>
    public Func<HardwareSensorPreferences, HardwarePollingRequirements, HardwareTemperatureDiagnosticsWindowsGpu> CaptureWindowsGpu { get; init; }
}

internal sealed class HardwareTemperatureDiagnosticsCommandResult
{
    public HardwareTemperatureDiagnosticsCommandResult(
        bool succeeded,
        string outputPath,
        string result,
        HardwareTemperatureDiagnosticsReport report,
        Exception exception)
    {
        Succeeded = succeeded;
        OutputPath = outputPath;
        Result = result;
        Report = report;
        Exception = exception;
    }

    public bool Succeeded { get; }

    public string OutputPath { get; }

    public string Result { get; }

    /// <summary>
    /// Report and Exception are excluded from JSON, so a serialized result carries only Succeeded,
    /// OutputPath and Result.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public HardwareTemperatureDiagnosticsReport Report { get; }

    [System.Text.Json.Serialization.JsonIgnore]
    public Exception Exception { get; }
}
