/*
 * Reduces a hardware temperature diagnostics report to a summary of short tokens, count ranges and
 * flags. CollectFromFile checks the file in order (missing, over 2 MiB, bad JSON, other read
 * failure, null result, wrong schema version) and returns a preset summary for each case.
 * Otherwise it passes the parsed report to CollectFromReport and relabels the source as
 * "artifact". CollectFromReport flattens sensors per hardware group and picks the first selected
 * sensor. Small formatters then turn free text into trimmed tokens or "unknown". The Diagnose
 * methods each reduce CPU, GPU or fallback state to one category, checking the lhm open and read
 * results before the sensors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ResourceRadar.Hardware;

namespace ResourceRadar.Diagnostics;

internal static class DiagnosticsHardwareTemperatureArtifactSummaryCollector
{
    /// <summary>
    /// Limit of 2,097,152 bytes. Only a file strictly longer is rejected as TooLarge, so a file of
    /// exactly this size is still parsed.
    /// </summary>
    private const long MaxArtifactBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Any report whose SchemaVersion differs from this value is returned as UnsupportedSchema
    /// before any of its fields are summarized.
    /// </summary>
    private const int SupportedSchemaVersion = 1;
    /// <summary>
    /// Caps the rejected-candidate list: with 8 tuples, FormatRejectedCandidates emits the first 5
    /// and then ",+3".
    /// </summary>
    private const int MaxRejectedCandidateTuples = 5;
    private const string Unknown = "unknown";
    /// <summary>
    /// SummaryStatus becomes "stale" only when the age is strictly greater than one day. An age of
    /// exactly 24 hours stays "parsed", even though FormatAge already reports it as "under7Days".
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(1);

    /// <summary>
    /// Reads the report from the path HardwareTemperatureDiagnosticsCommand.GetDefaultOutputPath
    /// returns. generatedUtc is the reference time the capture age is measured against.
    /// </summary>
    internal static DiagnosticsHardwareTemperatureArtifactSummary CollectFromDefaultLocation(DateTime generatedUtc)
    {
        return CollectFromFile(HardwareTemperatureDiagnosticsCommand.GetDefaultOutputPath(), generatedUtc);
    }

    internal static DiagnosticsHardwareTemperatureArtifactSummary CollectFromFile(string path, DateTime generatedUtc)
    {
        HardwareTemperatureDiagnosticsReport? report;
        try
        {
            // The existence check comes first because FileInfo.Length throws FileNotFoundException
            // for a missing file. Without it, a missing file would be reported as Unreadable
            // instead of Absent.
            FileInfo fileInfo = new(path);
            if (!fileInfo.Exists)
            {
                return DiagnosticsHardwareTemperatureArtifactSummary.Absent;
            }

            // The size comes from file metadata before the file is opened, so an oversized file is
            // never streamed into the deserializer.
            if (fileInfo.Length > MaxArtifactBytes)
            {
                return DiagnosticsHardwareTemperatureArtifactSummary.TooLarge;
            }

            using FileStream stream = fileInfo.OpenRead();
            // Deserializes straight from the stream. A document holding only the JSON literal null
            // yields a null report, which is handled below.
            report = JsonSerializer.Deserialize<HardwareTemperatureDiagnosticsReport>(stream);
        }
        catch (JsonException)
        {
            // Malformed or mistyped JSON. This handler comes before the general one so that a
            // parse error is told apart from an I/O failure.
            return DiagnosticsHardwareTemperatureArtifactSummary.ParseFailed;
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // Any other failure, such as access denied or a sharing violation, maps to Unreadable.
            // Cancellation and out-of-memory are excluded by the filter and propagate to the
            // caller.
            return DiagnosticsHardwareTemperatureArtifactSummary.Unreadable;
        }

        if (report is null)
        {
            return DiagnosticsHardwareTemperatureArtifactSummary.ParseFailed;
        }

        // The schema check runs only after a successful parse and a non-null result.
        if (report.SchemaVersion != SupportedSchemaVersion)
        {
            return DiagnosticsHardwareTemperatureArtifactSummary.UnsupportedSchema;
        }

        // CollectFromReport sets SummarySource to "liveProbe" in its initializer. This overwrite
        // marks summaries that were built from a file.
        DiagnosticsHardwareTemperatureArtifactSummary summary = CollectFromReport(report, generatedUtc);
        summary.SummarySource = "artifact";
        return summary;
    }

    /// <summary>
    /// Shared by the live path and the file path; every field is derived from report and
    /// generatedUtc alone. A null report throws ArgumentNullException.
    /// </summary>
    internal static DiagnosticsHardwareTemperatureArtifactSummary CollectFromReport(
        HardwareTemperatureDiagnosticsReport report,
        DateTime generatedUtc)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Both times pass through DiagnosticsTimestamp.NormalizeUtc before subtracting. A capture
        // time later than generatedUtc gives a negative age: FormatAge reports it as "future", and
        // SummaryStatus stays "parsed" because the age is not greater than StaleAfter.
        TimeSpan age = DiagnosticsTimestamp.NormalizeUtc(generatedUtc) - DiagnosticsTimestamp.NormalizeUtc(report.CapturedAtUtc);
        HardwareTemperatureDiagnosticsLhm lhm = report.Lhm;
        HardwareTemperatureDiagnosticsTemperatureState cpu = report.Temperatures.Cpu;
        HardwareTemperatureDiagnosticsTemperatureState gpu = report.Temperatures.Gpu;
        // The sensors of every CPU hardware entry are flattened into one list, so counts and
        // finite-value checks span all CPU devices. The fallback and GPU lists below are built the
        // same way.
        List<HardwareTemperatureDiagnosticsSensor> cpuSensors = lhm.CpuHardware.SelectMany(hardware => hardware.TemperatureSensors).ToList();
        List<HardwareTemperatureDiagnosticsSensor> fallbackSensors =
            lhm.CpuTemperatureFallback.Hardware.SelectMany(hardware => hardware.TemperatureSensors).ToList();
        List<HardwareTemperatureDiagnosticsSensor> gpuSensors = lhm.GpuHardware.SelectMany(hardware => hardware.TemperatureSensors).ToList();
        // Takes the first hardware entry whose selection is marked Selected. When there is none,
        // the ?? substitutes HardwareTemperatureDiagnosticsSensorSelection.None for the null that
        // FirstOrDefault returns.
        HardwareTemperatureDiagnosticsSensorSelection cpuSelection = lhm.CpuHardware
            .Select(hardware => hardware.TemperatureSelection)
            .FirstOrDefault(selection => selection.Selected) ?? HardwareTemperatureDiagnosticsSensorSelection.None;
        // The fallback carries a single selection object, so it is used directly rather than
        // searched.
        HardwareTemperatureDiagnosticsSensorSelection fallbackSelection = lhm.CpuTemperatureFallback.TemperatureSelection;
        HardwareTemperatureDiagnosticsSensorSelection gpuSelection = lhm.GpuHardware
            .Select(hardware => hardware.TemperatureSelection)
            .FirstOrDefault(selection => selection.Selected) ?? HardwareTemperatureDiagnosticsSensorSelection.None;
        HardwareTemperatureDiagnosticsWindowsGpu windowsGpu = report.WindowsGpu;

        // ProcessElevated is "unknown" when IsElevated is null, and both unavailable reasons
        // default to "none" rather than "unknown". DxgiState checks Attempted before Succeeded.
        // LhmGpuFound inverts NoLhmGpuFound. The composite strings join bucketed counts: for
        // example, 3 CPU temperature sensors, no GPU temperature sensors and 2 GPU load sensors
        // give "cpuTempSensors=2-5,gpuTempSensors=0,gpuLoadSensors=2-5".
        return new DiagnosticsHardwareTemperatureArtifactSummary(
            SummaryStatus: age > StaleAfter ? "stale" : "parsed",
            CaptureAge: FormatAge(age),
            ProcessElevated: report.Process.IsElevated is { } elevated ? FormatBool(elevated) : Unknown,
            LhmOpenState: FormatOperation(lhm.Open),
            LhmReadState: FormatOperation(lhm.Read),
            CpuRequired: FormatBool(cpu.Required),
            CpuAvailable: FormatBool(cpu.Available),
            CpuSource: Token(cpu.Source),
            CpuConfidence: Token(cpu.Confidence),
            CpuUnavailableReason: Token(cpu.UnavailableReason, "none"),
            GpuRequired: FormatBool(gpu.Required),
            GpuAvailable: FormatBool(gpu.Available),
            GpuSource: Token(gpu.Source),
            GpuConfidence: Token(gpu.Confidence),
            GpuUnavailableReason: Token(gpu.UnavailableReason, "none"),
            EffectiveGpuSelectionSource: Token(report.Selection.EffectiveSelectionSource),
            WindowsGpuDetected: FormatBool(report.Selection.WindowsGpuDetected),
            LhmGpuFound: FormatBool(!lhm.NoLhmGpuFound),
            DxgiState: !windowsGpu.Dxgi.Attempted ? "notAttempted" : windowsGpu.Dxgi.Succeeded ? "succeeded" : "failed",
            GpuCounterState: windowsGpu.CountersAvailable ? "available" : "unavailable",
            SensorCountBuckets:
                $"cpuTempSensors={CountBucket(cpuSensors.Count)},gpuTempSensors={CountBucket(gpuSensors.Count)}," +
                $"gpuLoadSensors={CountBucket(lhm.GpuHardware.Sum(hardware => hardware.LoadSensors.Count))}",
            AdapterCountBuckets:
                $"visible={CountBucket(windowsGpu.VisibleAdapterKeys.Count)},mapped={CountBucket(windowsGpu.MappedAdapters.Count)}," +
                $"dxgi={CountBucket(windowsGpu.Dxgi.Adapters.Count)}",
            RedactionFlags:
                $"credentialFilesRead={FormatBool(report.Redaction.CredentialFilesRead)}," +
                $"tokensCollected={FormatBool(report.Redaction.TokensCollected)}," +
                $"credentialMaterialCollected={FormatBool(report.Redaction.CredentialMaterialCollected)}")
        {
            // The initializer defaults SummarySource to "liveProbe". The CPU selected category
            // comes from the sensor name via CpuSensorNameCategory, while the GPU category comes
            // from the physical domain token; both are "unknown" when nothing is selected.
            // Rejected counts sum RejectedCandidateCount across hardware, whereas the tuple lists
            // come from the RejectedCandidates collections, so the two are taken from separate
            // members.
            SummarySource = "liveProbe",
            TemperatureRequirementSource = Token(report.SettingsRequirements.TemperatureRequirementSource),
            CpuHardwarePresence = FormatPresence(lhm.CpuHardware.Count),
            CpuTemperatureSensorCountBucket = CountBucket(cpuSensors.Count),
            CpuValuedTemperatureSensorCountBucket = CountBucket(cpuSensors.Count(HasFiniteValue)),
            CpuMissingValueTemperatureSensorCountBucket = CountBucket(cpuSensors.Count(sensor => !sensor.HasValue)),
            CpuSelectedSensorState = FormatSelected(cpuSelection),
            CpuSelectedSensorCategory = cpuSelection.Selected ? CpuSensorNameCategory(cpuSelection.Name) : Unknown,
            CpuSelectedCandidateProviderKind = Token(cpuSelection.ProviderKind),
            CpuSelectedCandidatePhysicalDomain = Token(cpuSelection.PhysicalDomain),
            CpuRejectedCandidateCountBucket = CountBucket(lhm.CpuHardware.Sum(hardware => hardware.TemperatureSelection.RejectedCandidateCount)),
            CpuRejectedCandidates = FormatRejectedCandidates(lhm.CpuHardware.SelectMany(hardware => hardware.TemperatureSelection.RejectedCandidates)),
            CpuTemperatureDiagnosisCategory = DiagnoseCpu(report, cpuSensors, cpuSelection),
            CpuTemperatureSelectionMode = Token(cpu.ManualSelection.Mode),
            CpuTemperatureSelectedKeyState = Token(cpu.ManualSelection.SelectedKeyState),
            CpuTemperatureManualSensorState = Token(cpu.ManualSelection.SelectedSensorState),
            CpuTemperatureManualValueState = Token(cpu.ManualSelection.SelectedSensorValueState),
            CpuTemperatureManualCacheState = Token(cpu.ManualSelection.SelectedSensorCacheState),
            CpuTemperatureManualProviderKind = Token(cpu.ManualSelection.ProviderKind),
            CpuTemperatureManualPhysicalDomain = Token(cpu.ManualSelection.PhysicalDomain),
            CpuTemperatureManualConfidence = Token(cpu.ManualSelection.Confidence),
            CpuTemperatureManualFailureReason = Token(cpu.ManualSelection.FailureReason),
            CpuFallbackAttempted = FormatBool(lhm.CpuTemperatureFallback.Attempted),
            CpuFallbackHardwarePresence = FormatPresence(lhm.CpuTemperatureFallback.Hardware.Count),
            CpuFallbackHardwareCountBucket = CountBucket(lhm.CpuTemperatureFallback.Hardware.Count),
            CpuFallbackTemperatureSensorCountBucket = CountBucket(fallbackSensors.Count),
            CpuFallbackValuedCandidateCountBucket = CountBucket(fallbackSensors.Count(HasFiniteValue)),
            CpuFallbackSelectedSensorState = FormatSelected(fallbackSelection),
            CpuFallbackSelectedSensorCategory = fallbackSelection.Selected ? CpuSensorNameCategory(fallbackSelection.Name) : Unknown,
            CpuFallbackSelectedCandidateProviderKind = Token(fallbackSelection.ProviderKind),
            CpuFallbackSelectedCandidatePhysicalDomain = Token(fallbackSelection.PhysicalDomain),
            CpuFallbackRejectedCandidateCountBucket = CountBucket(fallbackSelection.RejectedCandidateCount),
            CpuFallbackRejectedCandidates = FormatRejectedCandidates(fallbackSelection.RejectedCandidates),
            CpuFallbackSelectedSensorReason = Token(fallbackSelection.Reason),
            CpuFallbackDiagnosisCategory = DiagnoseCpuFallback(lhm.CpuTemperatureFallback, fallbackSensors),
            GpuHardwarePresence = FormatPresence(lhm.GpuHardware.Count),
            GpuTemperatureSensorCountBucket = CountBucket(gpuSensors.Count),
            GpuValuedTemperatureSensorCountBucket = CountBucket(gpuSensors.Count(HasFiniteValue)),
            GpuSelectedSensorState = FormatSelected(gpuSelection),
            GpuSelectedSensorCategory = gpuSelection.Selected ? Token(gpuSelection.PhysicalDomain) : Unknown,
            GpuSelectedCandidateProviderKind = Token(gpuSelection.ProviderKind),
            GpuSelectedCandidatePhysicalDomain = Token(gpuSelection.PhysicalDomain),
            GpuRejectedCandidateCountBucket = CountBucket(lhm.GpuHardware.Sum(hardware => hardware.TemperatureSelection.RejectedCandidateCount)),
            GpuTemperatureDiagnosisCategory = DiagnoseGpu(report, gpuSensors, gpuSelection),
            GpuTemperatureSelectionMode = Token(gpu.ManualSelection.Mode),
            GpuTemperatureSelectedKeyState = Token(gpu.ManualSelection.SelectedKeyState),
            GpuTemperatureManualSensorState = Token(gpu.ManualSelection.SelectedSensorState),
            GpuTemperatureManualValueState = Token(gpu.ManualSelection.SelectedSensorValueState),
            GpuTemperatureManualCacheState = Token(gpu.ManualSelection.SelectedSensorCacheState),
            GpuTemperatureManualProviderKind = Token(gpu.ManualSelection.ProviderKind),
            GpuTemperatureManualPhysicalDomain = Token(gpu.ManualSelection.PhysicalDomain),
            GpuTemperatureManualConfidence = Token(gpu.ManualSelection.Confidence),
            GpuTemperatureManualFailureReason = Token(gpu.ManualSelection.FailureReason),
            GpuTemperatureManualMismatchState = Token(gpu.ManualSelection.GpuMismatchState),
            GpuProviderAttemptStates = FormatProviderAttempts(gpu.ProviderAttempts, FormatAttemptState),
            GpuProviderFailureReasons = FormatProviderAttempts(gpu.ProviderAttempts, FormatAttemptFailureReason)
        };
    }

    /// <summary>
    /// Returns the first matching category, checked in this order: the shared lhm state check,
    /// missing CPU hardware, no temperature sensors, sensors with no finite value, and a selection
    /// that still left the reading unavailable; anything else is "cpuCandidatesPolicyRejected". In
    /// the no-finite-value case, "processNotElevated" requires IsElevated to be exactly false, so a
    /// null IsElevated falls into the elevated category. For example, a required and unavailable
    /// CPU with lhm opened and read, 4 valueless sensors and IsElevated false gives
    /// "processNotElevated".
    /// </summary>
    private static string DiagnoseCpu(
        HardwareTemperatureDiagnosticsReport report,
        IReadOnlyCollection<HardwareTemperatureDiagnosticsSensor> sensors,
        HardwareTemperatureDiagnosticsSensorSelection selection)
    {
        HardwareTemperatureDiagnosticsTemperatureState cpu = report.Temperatures.Cpu;
        return DiagnoseLhmState(cpu, report.Lhm)
            ?? (report.Lhm.CpuHardware.Count == 0 ? "cpuHardwareMissing"
                : sensors.Count == 0 ? "cpuTemperatureSensorsMissing"
                : !sensors.Any(HasFiniteValue)
                    ? report.Process.IsElevated == false ? "processNotElevated" : "cpuTemperatureSensorsPresentNoValuesElevated"
                : selection.Selected ? "invalidSensorValue"
                : "cpuCandidatesPolicyRejected");
    }

    /// <summary>
    /// Same ladder as DiagnoseCpu, except that GPU sensors present without finite values always
    /// give "gpuTemperatureSensorsPresentNoValues", whatever the elevation state.
    /// </summary>
    private static string DiagnoseGpu(
        HardwareTemperatureDiagnosticsReport report,
        IReadOnlyCollection<HardwareTemperatureDiagnosticsSensor> sensors,
        HardwareTemperatureDiagnosticsSensorSelection selection)
    {
        return DiagnoseLhmState(report.Temperatures.Gpu, report.Lhm)
            ?? (report.Lhm.GpuHardware.Count == 0 ? "gpuHardwareMissing"
                : sensors.Count == 0 ? "gpuTemperatureSensorsMissing"
                : !sensors.Any(HasFiniteValue) ? "gpuTemperatureSensorsPresentNoValues"
                : selection.Selected ? "invalidSensorValue"
                : "gpuCandidatesPolicyRejected");
    }

    /// <summary>
    /// Returns a final category, or null so the caller goes on to inspect hardware and sensors.
    /// Order matters: a state that is not required gives "notRequired" even when Available is true.
    /// </summary>
    private static string? DiagnoseLhmState(
        HardwareTemperatureDiagnosticsTemperatureState state,
        HardwareTemperatureDiagnosticsLhm lhm)
    {
        if (!state.Required)
        {
            return "notRequired";
        }

        if (state.Available)
        {
            return "available";
        }

        if (!lhm.Open.Attempted)
        {
            return "notAttempted";
        }

        if (!lhm.Open.Succeeded)
        {
            return "lhmOpenFailed";
        }

        // Returns null when the read succeeded, or when it was never attempted after a successful
        // open. For example, Open attempted and succeeded with Read not attempted gives null, and
        // the caller continues.
        return lhm.Read.Attempted && !lhm.Read.Succeeded ? "lhmReadFailed" : null;
    }

    /// <summary>
    /// Ignores the lhm open state and the Required flag. Only the fallback's own Attempted flag,
    /// its selection and its sensor list decide the category.
    /// </summary>
    private static string DiagnoseCpuFallback(
        HardwareTemperatureDiagnosticsLhmCpuTemperatureFallback fallback,
        IReadOnlyCollection<HardwareTemperatureDiagnosticsSensor> sensors)
    {
        if (!fallback.Attempted)
        {
            return "notAttempted";
        }

        if (fallback.TemperatureSelection.Selected)
        {
            // A selected fallback sensor with no Value is reported as invalid rather than being
            // walked through the hardware checks.
            return fallback.TemperatureSelection.Value.HasValue ? "available" : "cpuTemperatureFallbackInvalidSensorValue";
        }

        // Same descending checks as the main CPU path, without the split on elevation.
        return fallback.Hardware.Count == 0 ? "cpuTemperatureFallbackHardwareMissing"
            : sensors.Count == 0 ? "cpuTemperatureFallbackSensorsMissing"
            : !sensors.Any(HasFiniteValue) ? "cpuTemperatureFallbackSensorsPresentNoValues"
            : "cpuTemperatureFallbackCandidatesPolicyRejected";
    }

    /// <summary>
    /// Returns raw enum names via ToString, such as "BackoffActive", which are PascalCase unlike
    /// the camelCase tokens elsewhere. Precedence: the skip reason, then "available", then a
    /// non-None error type, then a non-None reject reason, and otherwise "unavailable".
    /// </summary>
    private static string FormatAttemptState(GpuTemperatureProviderAttempt attempt)
    {
        if (!attempt.Attempted)
        {
            return attempt.SkippedReason.ToString();
        }

        if (attempt.Available)
        {
            return "available";
        }

        if (attempt.ErrorType != GpuTemperatureProviderErrorType.None)
        {
            return attempt.ErrorType.ToString();
        }

        return attempt.RejectReason != HardwareTemperatureRejectReason.None ? attempt.RejectReason.ToString() : "unavailable";
    }

    /// <summary>
    /// Maps each attempt to a fixed camelCase reason. NoSelectedGpu and SourceSelectionRequired
    /// both become "gpuDeviceNotSelected", and any other skip reason becomes
    /// "providerNotApplicable".
    /// </summary>
    private static string FormatAttemptFailureReason(GpuTemperatureProviderAttempt attempt)
    {
        if (!attempt.Attempted)
        {
            return attempt.SkippedReason switch
            {
                GpuTemperatureProviderSkippedReason.NotRequired => "notRequired",
                GpuTemperatureProviderSkippedReason.NoSelectedGpu or GpuTemperatureProviderSkippedReason.SourceSelectionRequired => "gpuDeviceNotSelected",
                GpuTemperatureProviderSkippedReason.BackoffActive => "providerBackoffActive",
                GpuTemperatureProviderSkippedReason.InFlight => "providerProbeInFlight",
                _ => "providerNotApplicable"
            };
        }

        if (attempt.Available)
        {
            return "none";
        }

        // The listed error types win first. The when guards run only when ErrorType matched none
        // of them (None included) and are checked top down, so an attempt with
        // SensorPresentButNull and an AmbiguousDomain reject reason yields
        // "sensorNamesPresentAllValuesNull".
        return attempt.ErrorType switch
        {
            GpuTemperatureProviderErrorType.MissingRuntime => "providerRuntimeMissing",
            GpuTemperatureProviderErrorType.UnsupportedSensor => "providerUnsupportedSensor",
            GpuTemperatureProviderErrorType.DeviceLost => "providerDeviceLost",
            GpuTemperatureProviderErrorType.DependencyUnavailable => "providerDependencyUnavailable",
            GpuTemperatureProviderErrorType.Timeout => "providerTimeout",
            GpuTemperatureProviderErrorType.SelectedAdapterMismatch => "selectedAdapterMismatch",
            GpuTemperatureProviderErrorType.SleepingGpu => "selectedGpuSleepingLowPower",
            GpuTemperatureProviderErrorType.Exception => "providerException",
            _ when attempt.SensorPresentButNull => "sensorNamesPresentAllValuesNull",
            _ when attempt.RejectReason == HardwareTemperatureRejectReason.AmbiguousDomain => "ambiguousSensorDomain",
            _ when attempt.RejectReason != HardwareTemperatureRejectReason.None => "rejectedSensorDomain",
            _ => "unavailable"
        };
    }

    /// <summary>
    /// Each entry is the attempt's Provider, then "=", then the formatter's output; entries are
    /// joined with commas in collection order. An empty collection gives "none".
    /// </summary>
    private static string FormatProviderAttempts(
        IReadOnlyCollection<GpuTemperatureProviderAttempt> attempts,
        Func<GpuTemperatureProviderAttempt, string> format)
    {
        return attempts.Count == 0
            ? "none"
            : string.Join(",", attempts.Select(attempt => attempt.Provider + "=" + format(attempt)));
    }

    /// <summary>
    /// Each tuple is the sensor category, physical domain and reject reason joined by "=", with
    /// blank parts shown as "unknown". Empty input gives "none".
    /// </summary>
    private static string FormatRejectedCandidates(IEnumerable<HardwareTemperatureDiagnosticsRejectedCandidate> candidates)
    {
        List<string> tuples = candidates
            .Select(candidate => CpuSensorNameCategory(candidate.Name) + "=" + Token(candidate.PhysicalDomain) + "=" + Token(candidate.RejectReason))
            .ToList();
        if (tuples.Count == 0)
        {
            return "none";
        }

        return tuples.Count <= MaxRejectedCandidateTuples
            ? string.Join(",", tuples)
            : string.Join(",", tuples.Take(MaxRejectedCandidateTuples)) + ",+" + (tuples.Count - MaxRejectedCandidateTuples);
    }

    /// <summary>
    /// Matches substrings of the trimmed, lowercased name, and the first matching arm wins, so the
    /// order matters. "CPU Package" is cpuPackage rather than cpuGeneric, and "Tctl/Tdie" is
    /// amdTctlTdie before the separate tdie and tctl arms. "CPU Core #2" is individualCore because
    /// "core #" is tested before "cpu". A null name becomes empty and yields "unknown".
    /// </summary>
    private static string CpuSensorNameCategory(string name)
    {
        string normalized = (name ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            _ when normalized.Contains("package") => "cpuPackage",
            _ when normalized.Contains("core max") => "coreMax",
            _ when normalized.Contains("core average") => "coreAverage",
            _ when normalized.Contains("tccd") => "amdTccd",
            _ when normalized.Contains("tctl/tdie") => "amdTctlTdie",
            _ when normalized.Contains("tdie") => "amdTdie",
            _ when normalized.Contains("tctl") => "amdTctl",
            _ when normalized.Contains("peci") => "cpuPeci",
            _ when normalized.Contains("tsi") => "cpuTsi",
            _ when normalized.Contains("tcase") => "cpuTcase",
            _ when normalized.Contains("core #") => "individualCore",
            _ when normalized.Contains("cpu") => "cpuGeneric",
            _ => Unknown
        };
    }

    /// <summary>
    /// A sensor counts as valued only if it has a reading and that reading is finite. This one rule
    /// backs the valued counts and every no-values diagnosis.
    /// </summary>
    private static bool HasFiniteValue(HardwareTemperatureDiagnosticsSensor sensor) => sensor.HasValue && sensor.IsFinite;

    private static string FormatSelected(HardwareTemperatureDiagnosticsSensorSelection selection) =>
        selection.Selected ? "selected" : "none";

    private static string FormatPresence(int count) => count > 0 ? "present" : "missing";

    private static string FormatOperation(HardwareTemperatureDiagnosticsOperation operation) =>
        !operation.Attempted ? "notAttempted" : operation.Succeeded ? "succeeded" : "failed";

    /// <summary>
    /// Gives lowercase "true" and "false", unlike bool.ToString, which yields "True" and "False".
    /// </summary>
    private static string FormatBool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Null, empty or whitespace-only text becomes the fallback, "unknown" by default. Other text
    /// is trimmed, so " x " becomes "x".
    /// </summary>
    private static string Token(string? value, string fallback = Unknown) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Negative counts fall into "0". For example, 5 gives "2-5", 6 gives "6-20" and 21 gives
    /// "over20".
    /// </summary>
    private static string CountBucket(int count) => count switch
    {
        <= 0 => "0",
        1 => "1",
        <= 5 => "2-5",
        <= 20 => "6-20",
        _ => "over20"
    };

    /// <summary>
    /// Each band uses strict less-than, so exactly one hour is "under1Day" and exactly seven days
    /// is "over7Days". A negative age is "future".
    /// </summary>
    private static string FormatAge(TimeSpan age)
    {
        return age < TimeSpan.Zero ? "future"
            : age < TimeSpan.FromHours(1) ? "under1Hour"
            : age < TimeSpan.FromDays(1) ? "under1Day"
            : age < TimeSpan.FromDays(7) ? "under7Days"
            : "over7Days";
    }
}
