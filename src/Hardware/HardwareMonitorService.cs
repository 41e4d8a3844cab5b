/*
 * Gathers hardware telemetry and publishes it as one locked snapshot of CPU, RAM, GPU, temperature
 * and disk/network values. Poll loops run MainTelemetryLoop and IoLoop on a cadence. Each pass
 * reads the current polling requirements, takes Windows CPU/RAM samples, and reads a
 * hardware-reader snapshot merged with GPU temperature-provider results. It then chooses a GPU
 * identity and a usage source (Task Manager counters or the hardware reader) and writes every
 * published property under _snapshotLock. State is shared through _cpuLock, _snapshotLock,
 * _lifecycleLock and the _isStopping/_disposed flags, and override delegates, when set, replace
 * the real reads.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ResourceRadar.Hardware;
using ResourceRadar.Hardware.Cpu;

namespace ResourceRadar
{
    public sealed partial class HardwareMonitorService : IDisposable
    {
        /// <summary>
        /// Builds the diagnostics record for a temperature that has no reading: Available is always
        /// false and confidence is None. The validation outcome depends on whether the value was
        /// required, giving "missing"/"missing-value" when required and "not-required" for both
        /// fields otherwise.
        /// </summary>
        private static HardwareTemperatureDiagnosticsTemperatureState CreateUnavailableTemperatureDiagnostics(
            bool required,
            string unavailableReason,
            string source)
        {
            return new HardwareTemperatureDiagnosticsTemperatureState
            {
                Required = required,
                Available = false,
                Source = source,
                Confidence = TemperatureConfidence.None.ToString(),
                UnavailableReason = unavailableReason,
                Validation = new HardwareTemperatureDiagnosticsValidation
                {
                    IsValid = false,
                    Outcome = required ? "missing" : "not-required",
                    Reason = required ? "missing-value" : "not-required"
                }
            };
        }

        /// <summary>
        /// Checks run in a fixed order: NaN, infinity, at or below zero, at or above 130, else
        /// valid. NaN must be tested first because every comparison with NaN is false, so it would
        /// otherwise fall through to valid. For example, 0 gives "less-than-or-equal-zero", 129.9
        /// is valid, and 130 gives "greater-than-or-equal-maximum".
        /// </summary>
        internal static HardwareTemperatureDiagnosticsValidation CreateTemperatureValidation(float value)
        {
            if (float.IsNaN(value))
            {
                return CreateInvalidTemperatureValidation("nan");
            }

            if (float.IsInfinity(value))
            {
                return CreateInvalidTemperatureValidation("infinite");
            }

            if (value <= 0.0f)
            {
                return CreateInvalidTemperatureValidation("less-than-or-equal-zero");
            }

            if (value >= 130.0f)
            {
                return CreateInvalidTemperatureValidation("greater-than-or-equal-maximum");
            }

            return new HardwareTemperatureDiagnosticsValidation
            {
                IsValid = true,
                Outcome = "valid",
                Reason = "valid-temperature"
            };
        }

        /// <summary>
        /// Shared shape for every rejected reading: Outcome is always "invalid" and only Reason
        /// varies.
        /// </summary>
        private static HardwareTemperatureDiagnosticsValidation CreateInvalidTemperatureValidation(string reason)
        {
            return new HardwareTemperatureDiagnosticsValidation
            {
                IsValid = false,
                Outcome = "invalid",
                Reason = reason
            };
        }

        /// <summary>
        /// Returns null for NaN or either infinity and otherwise the value widened to double, so a
        /// non-finite raw reading is reported as absent rather than as a non-number.
        /// </summary>
        private static double? CreateFiniteValue(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value)
                ? null
                : value;
        }

        /// <summary>
        /// The "R" round-trip format with the invariant culture always uses '.' as the decimal
        /// separator and parses back to the same float.
        /// </summary>
        private static string FormatRawValue(float value)
        {
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prints with a "0x" prefix in upper-case hex, zero-padded to at least eight digits; for
        /// example, 255 becomes "0x000000FF".
        /// </summary>
        private static string FormatHex(uint value)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"0x{value:X8}");
        }

        /// <summary>
        /// X8 sets a minimum width only, so a 64-bit value above 32 bits prints with more digits;
        /// for example, 2^32 becomes "0x100000000".
        /// </summary>
        private static string FormatHex(ulong value)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"0x{value:X8}");
        }

        /// <summary>
        /// Collects process and runtime details plus an elevation check. A failure in the Windows
        /// identity lookup is recorded rather than thrown: IsElevated stays null, ElevationCheck
        /// stays "failed", and the exception is captured.
        /// </summary>
        private static HardwareTemperatureDiagnosticsProcess CaptureProcessDiagnostics()
        {
            // The initializer below reads Id and ProcessName before the using scope ends, so
            // disposing the Process handle afterwards does not affect the returned values.
            using var process = Process.GetCurrentProcess();
            bool? isElevated = null;
            string elevationCheck = "failed";
            HardwareTemperatureDiagnosticsException? elevationException = null;

            try
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                isElevated = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                elevationCheck = "succeeded";
            }
            catch (Exception exception)
            {
                elevationException = HardwareTemperatureDiagnosticsException.FromException(exception);
            }

            return new HardwareTemperatureDiagnosticsProcess
            {
                ProcessId = process.Id,
                ProcessName = process.ProcessName,
                Is64BitProcess = Environment.Is64BitProcess,
                FrameworkDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                OsDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                IsElevated = isElevated,
                ElevationCheck = elevationCheck,
                ElevationException = elevationException
            };
        }

        /// <summary>
        /// Without Task Manager GPU counters, GPU metadata follows the main metric cadence; with
        /// them, it uses the fixed GpuMetadataSlowCadence.
        /// </summary>
        private TimeSpan GetGpuMetadataCadence()
        {
            if (!_gpuTaskManagerCountersAvailable)
            {
                return GetMainMetricCadence();
            }

            return GpuMetadataSlowCadence;
        }

        /// <summary>
        /// Fixed-cadence overload: wraps the constant in a lambda so both overloads share one loop.
        /// </summary>
        private async Task PollMetricLoop(string metricName, Action readAction, TimeSpan initialDelay, TimeSpan cadence, CancellationToken ct)
        {
            await PollMetricLoop(metricName, readAction, initialDelay, () => cadence, ct);
        }

        /// <summary>
        /// Waits for the optional initial delay, then reads and waits in turn until cancellation or
        /// _isStopping. Cancellation during any wait ends the task normally instead of faulting it,
        /// so WaitForPollPipelinesToStop does not see these tasks as cancelled.
        /// </summary>
        private async Task PollMetricLoop(string metricName, Action readAction, TimeSpan initialDelay, Func<TimeSpan> cadenceProvider, CancellationToken ct)
        {
            if (initialDelay > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(initialDelay, ct);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }

            while (!ct.IsCancellationRequested)
            {
                // _isStopping is checked on every pass, so setting it stops the loop after the
                // current wait even without cancelling the token.
                if (_isStopping) break;

                // Exceptions from readAction are swallowed, so one failed read does not end the
                // loop; the next pass retries after the cadence.
                try
                {
                    readAction();
                }
                catch (Exception)
                {
                }

                // The cadence is asked for again after every read, so a provider such as
                // GetGpuMetadataCadence takes effect on the next wait. A result under 50 ms, for
                // example 10 ms, is raised to 50 ms.
                var cadence = cadenceProvider();
                if (cadence < TimeSpan.FromMilliseconds(50)) cadence = TimeSpan.FromMilliseconds(50); // Floor to prevent CPU spinning

                try
                {
                    await Task.Delay(cadence, ct);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Waits at most five seconds in total for all pipelines. Task.WaitAll with a timeout
        /// returns false on timeout rather than throwing, so a slow pipeline passes silently. A
        /// faulted task raises an AggregateException, which is logged as non-fatal.
        /// </summary>
        private void WaitForPollPipelinesToStop(Task[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            try
            {
                Task.WaitAll(tasks, TimeSpan.FromSeconds(5));
            }
            catch (Exception exception)
            {
                LogNonFatal("Shutdown", "Wait for poll pipelines", exception, TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// Replaces the CPU provider under _cpuLock. The old provider is disposed with any errors
        /// ignored, then a new PdhCpuUsageProvider is created; if construction throws, the provider
        /// stays null and TryReadCpuSample returns false until this runs again.
        /// </summary>
        private void ConfigureCpuProvider()
        {
            lock (_cpuLock)
            {
                try
                {
                    _cpuProvider?.Dispose();
                }
                catch (Exception)
                {
                }

                // Cleared before construction so that a failed constructor never leaves the
                // disposed provider referenced.
                _cpuProvider = null;
                try
                {
                    _cpuProvider = new PdhCpuUsageProvider();
                }
                catch (Exception ex)
                {
                    _cpuProvider = null;
                    LogNonFatal("CPU", "Provider configuration", ex, TimeSpan.FromSeconds(15));
                }

                // _snapshotLock is taken while holding _cpuLock, so any code needing both should
                // take them in this order. Published CPU values are reset so a reading from the
                // old provider is not shown until the next sample.
                lock (_snapshotLock)
                {
                    CpuUsage = 0;
                    CpuUsageAvailable = false;
                    ActiveCpuMode = CpuMetricMode.Utility;
                }
                // Resetting the counters and the throttle timestamp makes the new provider start
                // from a clean valid state.
                _cpuInvalidSampleCount = 0;
                _cpuWasValid = true;
                _lastCpuInvalidLogUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Runs one telemetry pass: it gathers every source first and only then takes _snapshotLock
        /// to publish, so slow reads happen outside the lock.
        /// </summary>
        private void MainTelemetryLoop()
        {
            if (_isStopping || _disposed)
            {
                return;
            }

            // Requirements are read once per pass so every decision below uses the same set of
            // enabled metrics.
            var requirements = ReadPollingRequirements();
            var windowsTelemetry = ReadWindowsTelemetrySnapshot(requirements);
            var hardwareTelemetry = ReadHardwareReaderTelemetrySnapshot(requirements);
            // When this flag is true, several published values below (CPU name, GPU usage, GPU
            // identity, temperatures) are kept if they are already available instead of being
            // overwritten by this pass.
            var preserveValuesDuringTemperatureSelection = ShouldPreserveHardwareSnapshotValuesDuringTemperatureSelection(
                requirements,
                hardwareTelemetry,
                DateTime.UtcNow);
            var hasConfiguredGpuSelection = HasConfiguredGpuDeviceSelection(_hardwareReaderPreferences);
            // Task Manager GPU counters are read only when a GPU selection is configured and the
            // fallback applies; otherwise the result is Unmapped and has no adapter.
            var taskManagerGpuSelection = hasConfiguredGpuSelection && ShouldUseGpuTaskManagerFallback(requirements, hardwareTelemetry)
                ? ReadTaskManagerGpuTelemetry()
                : GpuTaskManagerSelectionResult.Unmapped;
            var hasTaskManagerGpuUsageReading = TryCreateGpuTaskManagerUsageReading(
                taskManagerGpuSelection,
                out var taskManagerGpuUsage);
            var runtimePreferences = CreateRuntimeHardwareReaderPreferences(_hardwareReaderPreferences);
            // The usage-source decision comes first because the identity decision below takes it
            // as input.
            var useTaskManagerGpuUsage = ShouldUseTaskManagerGpuUsage(
                preferredGpuPolicy: runtimePreferences.PreferredGpuPolicy,
                hardwareTelemetry: hardwareTelemetry,
                taskManagerTelemetry: taskManagerGpuSelection,
                taskManagerGpuUsageAvailable: hasTaskManagerGpuUsageReading,
                taskManagerGpuUsagePercent: taskManagerGpuUsage);
            var useTaskManagerGpuIdentity = ShouldUseTaskManagerGpuIdentity(
                preferredGpuPolicy: runtimePreferences.PreferredGpuPolicy,
                hardwareTelemetry: hardwareTelemetry,
                taskManagerTelemetry: taskManagerGpuSelection,
                useTaskManagerGpuUsage: useTaskManagerGpuUsage,
                taskManagerGpuUsagePercent: taskManagerGpuUsage);
            var selectedGpu = hardwareTelemetry.SelectedGpu;
            var gpuName = hardwareTelemetry.GpuName;
            // Identity precedence: Task Manager identity, then a Windows identity matched to the
            // reader's GPU, then, only if the reader's GPU is unknown, the Task Manager adapter,
            // then an independent identity read. Each path that changes the identity also
            // re-resolves the display name from it.
            if (useTaskManagerGpuIdentity)
            {
                selectedGpu = taskManagerGpuSelection.SelectedGpu;
                gpuName = ResolveGpuName(selectedGpu);
            }
            else if (TryUseMatchedWindowsGpuIdentity(hardwareTelemetry.SelectedGpu, taskManagerGpuSelection, out var matchedWindowsGpuIdentity))
            {
                selectedGpu = matchedWindowsGpuIdentity;
                gpuName = ResolveGpuName(selectedGpu);
            }
            else if (!selectedGpu.IsKnown)
            {
                if (taskManagerGpuSelection.HasSelectedAdapter)
                {
                    selectedGpu = taskManagerGpuSelection.SelectedGpu;
                    gpuName = ResolveGpuName(selectedGpu);
                }
                else if (TryReadIndependentGpuIdentity(out var independentGpuIdentity))
                {
                    selectedGpu = independentGpuIdentity;
                    gpuName = ResolveGpuName(selectedGpu);
                }
            }

            // Recovery state is tracked only while a GPU selection is configured and is reset
            // otherwise.
            if (hasConfiguredGpuSelection)
            {
                TrackGpuReaderRecovery(requirements, hardwareTelemetry, selectedGpu, useTaskManagerGpuUsage);
            }
            else
            {
                ResetGpuReaderRecoveryState();
            }

            // Without a configured selection the reason is always SourceSelectionRequired,
            // whatever the reader reported.
            var gpuTemperatureUnavailableReason = hasConfiguredGpuSelection
                ? ResolveEffectiveGpuTemperatureUnavailableReason(
                    hardwareTelemetry.GpuTemperatureUnavailableReason,
                    selectedGpu.IsKnown)
                : GpuTemperatureUnavailableReason.SourceSelectionRequired;
            // A temperature is accepted only when the reader's GPU is equivalent to the GPU
            // finally chosen above, so a reading from one adapter is never published under another
            // adapter's identity.
            var temperatureIdentityMatchesSelectedGpu =
                hasConfiguredGpuSelection
                && hardwareTelemetry.SelectedGpu.IsKnown
                && selectedGpu.IsKnown
                && AreGpuTemperatureIdentitiesEquivalent(hardwareTelemetry.SelectedGpu, selectedGpu);
            var hasGpuTemperature =
                hardwareTelemetry.GpuTemperatureAvailable
                && temperatureIdentityMatchesSelectedGpu;
            var hasSampledCpu = requirements.CpuUsage
                && windowsTelemetry.HasCpuSample;
            var hasConfiguredGpu = requirements.GpuUsage || requirements.GpuTemperature;

            // Every published property is written inside one _snapshotLock block, so a reader that
            // holds the same lock sees values from a single pass.
            lock (_snapshotLock)
            {
                // An invalid sample still updates ActiveCpuMode but publishes usage as 0 and
                // unavailable; TryReadCpuSample returns true for such samples so that their mode
                // reaches this point.
                if (requirements.CpuUsage && hasSampledCpu)
                {
                    ActiveCpuMode = windowsTelemetry.CpuSample.ActiveMode;

                    if (windowsTelemetry.CpuSample.IsValid)
                    {
                        CpuUsage = windowsTelemetry.CpuSample.UsagePercent;
                        CpuUsageAvailable = true;
                    }
                    else
                    {
                        CpuUsage = 0;
                        CpuUsageAvailable = false;
                    }
                }
                else
                {
                    ActiveCpuMode = CpuMetricMode.Utility;
                    CpuUsage = 0;
                    CpuUsageAvailable = false;
                }

                // RAM values are published only when required and actually read; otherwise all are
                // zeroed and marked unavailable.
                if (requirements.RamUsage && windowsTelemetry.HasRamMetrics)
                {
                    RamTotalGB = windowsTelemetry.RamMetrics.TotalGB;
                    RamUsedGB = windowsTelemetry.RamMetrics.UsedGB;
                    RamUsagePercent = windowsTelemetry.RamMetrics.UsagePercent;
                    RamUsageAvailable = true;
                }
                else
                {
                    RamTotalGB = 0;
                    RamUsedGB = 0f;
                    RamUsagePercent = 0;
                    RamUsageAvailable = false;
                }

                // The CPU name is kept from the previous pass while values are being preserved.
                if (!preserveValuesDuringTemperatureSelection)
                {
                    CpuName = hardwareTelemetry.CpuName;
                }

                if (requirements.GpuUsage)
                {
                    // While preserving, existing GPU usage is overwritten only if none is
                    // available yet or Task Manager usage was chosen. For example, with preserve
                    // on, GpuAvailable true and Task Manager not chosen, the last GpuUsage stays.
                    if (!preserveValuesDuringTemperatureSelection || !GpuAvailable || useTaskManagerGpuUsage)
                    {
                        if (!hasConfiguredGpuSelection)
                        {
                            GpuAvailable = false;
                            GpuUsage = 0;
                        }
                        else if (useTaskManagerGpuUsage)
                        {
                            GpuAvailable = true;
                            GpuUsage = taskManagerGpuUsage;
                        }
                        else if (hardwareTelemetry.GpuUsageAvailable)
                        {
                            GpuAvailable = true;
                            GpuUsage = hardwareTelemetry.GpuUsagePercent;
                        }
                        else
                        {
                            GpuAvailable = false;
                            GpuUsage = 0;
                        }
                    }

                    // GPU memory is always published as zero here, even when usage is available.
                    GpuMemUsedMB = 0;
                    GpuMemTotalMB = 0;
                }
                else
                {
                    GpuAvailable = false;
                    GpuUsage = 0;
                    GpuMemUsedMB = 0;
                    GpuMemTotalMB = 0;
                }

                if (hasConfiguredGpu)
                {
                    // While preserving, a known published identity is replaced only by a known new
                    // identity, so a pass that lost the identity does not blank it.
                    if (!preserveValuesDuringTemperatureSelection || !SelectedGpu.IsKnown || selectedGpu.IsKnown)
                    {
                        // Without a configured selection the identity is Empty and the name shows
                        // "Detecting...".
                        SelectedGpu = hasConfiguredGpuSelection
                            ? selectedGpu
                            : Hardware.SelectedGpuIdentity.Empty;
                        GpuName = hasConfiguredGpuSelection
                            ? gpuName
                            : "Detecting...";
                    }
                }
                else
                {
                    SelectedGpu = Hardware.SelectedGpuIdentity.Empty;
                    GpuName = "Detecting...";
                }

                if (requirements.CpuTemperature)
                {
                    // While preserving, the CPU temperature and all its attributes are replaced
                    // together only if no temperature is available yet.
                    if (!preserveValuesDuringTemperatureSelection || !CpuTemperatureAvailable)
                    {
                        CpuTemperature = hardwareTelemetry.CpuTemperature.IsAvailable
                            ? hardwareTelemetry.CpuTemperature.TemperatureC
                            : 0f;
                        CpuTemperatureAvailable = hardwareTelemetry.CpuTemperature.IsAvailable;
                        CpuTemperatureSource = hardwareTelemetry.CpuTemperature.Source;
                        CpuTemperatureConfidence = hardwareTelemetry.CpuTemperature.Confidence;
                        CpuTemperatureIsCoarse = hardwareTelemetry.CpuTemperature.IsCoarse;
                        CpuTemperatureMetadata = hardwareTelemetry.CpuTemperature.Metadata;
                    }
                }
                else
                {
                    CpuTemperature = 0f;
                    CpuTemperatureAvailable = false;
                    CpuTemperatureSource = CpuTemperatureSource.Unavailable;
                    CpuTemperatureConfidence = TemperatureConfidence.None;
                    CpuTemperatureIsCoarse = false;
                    CpuTemperatureMetadata = TemperatureMetadata.Unavailable(
                        TemperatureUnavailableReason.NotRequired);
                }

                if (requirements.GpuTemperature)
                {
                    // As with the CPU, the GPU temperature fields are replaced as a group, only
                    // when not preserving or when none is available yet.
                    if (!preserveValuesDuringTemperatureSelection || !GpuTemperatureAvailable)
                    {
                        GpuTemperature = hasGpuTemperature ? hardwareTelemetry.GpuTemperatureC : 0f;
                        GpuTemperatureAvailable = hasGpuTemperature;
                        GpuTemperatureSource = hasGpuTemperature
                            ? hardwareTelemetry.GpuTemperatureSource
                            : GpuTemperatureSource.Unavailable;
                        GpuTemperatureUnavailableReason = hasGpuTemperature
                            ? GpuTemperatureUnavailableReason.None
                            : gpuTemperatureUnavailableReason;
                        GpuTemperatureConfidence = hasGpuTemperature
                            ? hardwareTelemetry.GpuTemperatureConfidence
                            : TemperatureConfidence.None;
                        // When no temperature is accepted, the reader's metadata is cleared with
                        // the mapped unavailable reason instead of being replaced, which keeps the
                        // same metadata object.
                        GpuTemperatureMetadata = hasGpuTemperature
                            ? hardwareTelemetry.GpuTemperatureMetadata
                            : hardwareTelemetry.GpuTemperatureMetadata.ClearUnsafe(
                                ResolveTemperatureUnavailableReason(gpuTemperatureUnavailableReason));
                    }
                }
                else
                {
                    // When not required, the unavailable reason is None, and the metadata carries
                    // the NotRequired reason instead.
                    GpuTemperature = 0f;
                    GpuTemperatureAvailable = false;
                    GpuTemperatureSource = GpuTemperatureSource.Unavailable;
                    GpuTemperatureUnavailableReason = GpuTemperatureUnavailableReason.None;
                    GpuTemperatureConfidence = TemperatureConfidence.None;
                    GpuTemperatureMetadata = TemperatureMetadata.Unavailable(
                        TemperatureUnavailableReason.NotRequired);
                }
            }
        }

        /// <summary>
        /// Disk and network reads run independently according to requirements. When either is
        /// disabled, leftover values from an earlier enabled period are cleared, but only if any
        /// remain.
        /// </summary>
        private void IoLoop()
        {
            if (_isStopping || _disposed)
            {
                return;
            }

            var requirements = ReadPollingRequirements();
            if (requirements.DiskIo)
            {
                ReadDiskIO();
            }

            if (requirements.NetworkIo)
            {
                ReadNetwork();
            }

            // Checking HasSuppressedIoTelemetryState first avoids a reset on every pass once the
            // disabled values are already cleared.
            if (!requirements.DiskIo || !requirements.NetworkIo)
            {
                if (HasSuppressedIoTelemetryState(requirements))
                {
                    ResetSuppressedTelemetryState(requirements);
                }
            }
        }

        /// <summary>
        /// Reports leftover state for a disabled category: any nonzero rate, any available flag, or
        /// a network adapter other than "None". For example, network disabled with NetAdapter
        /// "Ethernet" returns true even if both rates are 0.
        /// </summary>
        private bool HasSuppressedIoTelemetryState(HardwarePollingRequirements requirements)
        {
            lock (_snapshotLock)
            {
                var suppressedDiskState = !requirements.DiskIo
                    && (DiskReadMBps != 0f
                        || DiskWriteMBps != 0f
                        || DiskReadAvailable
                        || DiskWriteAvailable);
                var suppressedNetworkState = !requirements.NetworkIo
                    && (NetDownMbps != 0f
                        || NetUpMbps != 0f
                        || NetDownAvailable
                        || NetUpAvailable
                        || !string.Equals(NetAdapter, "None", StringComparison.Ordinal));
                return suppressedDiskState || suppressedNetworkState;
            }
        }

        /// <summary>
        /// Each sample is attempted only if its metric is required; a skipped or failed read leaves
        /// the default value with its Has flag false.
        /// </summary>
        private WindowsTelemetrySnapshot ReadWindowsTelemetrySnapshot(HardwarePollingRequirements requirements)
        {
            var cpuSample = default(CpuSample);
            var ramMetrics = default(Hardware.RamMetrics);
            var hasCpuSample = requirements.CpuUsage && TryReadCpuSample(out cpuSample);
            var hasRamMetrics = requirements.RamUsage && TryReadRamMetrics(out ramMetrics);
            return new WindowsTelemetrySnapshot(
                hasCpuSample,
                cpuSample,
                hasRamMetrics,
                ramMetrics);
        }

        /// <summary>
        /// Returns true whenever a sample was obtained, including an invalid one; the caller checks
        /// IsValid. An override delegate, when set, replaces the provider, and a null result from
        /// it means no sample.
        /// </summary>
        private bool TryReadCpuSample(out CpuSample sample)
        {
            sample = default;
            if (_isStopping || _disposed)
            {
                return false;
            }

            if (_cpuSampleReadOverride is not null)
            {
                var overriddenSample = _cpuSampleReadOverride();
                if (overriddenSample is null)
                {
                    return false;
                }

                sample = overriddenSample.Value;
                return true;
            }

            try
            {
                lock (_cpuLock)
                {
                    // The provider is read under _cpuLock so ConfigureCpuProvider cannot dispose
                    // it during ReadSample.
                    if (_cpuProvider is null) return false;
                    sample = _cpuProvider.ReadSample();
                }

                if (sample.IsValid)
                {
                    lock (_cpuLock)
                    {
                        _cpuWasValid = true;
                        _cpuInvalidSampleCount = 0;
                    }

                    return true;
                }

                // Invalid samples clear _cpuWasValid and count up; the next valid sample resets
                // the count to 0.
                lock (_cpuLock)
                {
                    _cpuWasValid = false;
                    _cpuInvalidSampleCount++;
                }

                // The timestamp advances at most once per CpuInvalidLogInterval; the MinValue
                // check handles the first invalid sample after a reset.
                var now = DateTime.UtcNow;
                if (_lastCpuInvalidLogUtc == DateTime.MinValue ||
                    now - _lastCpuInvalidLogUtc >= CpuInvalidLogInterval)
                {
                    _lastCpuInvalidLogUtc = now;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogNonFatal("CPU", "Sample read", ex, TimeSpan.FromSeconds(15));
                return false;
            }
        }

        /// <summary>
        /// Same pattern as the CPU read: an override replaces the collector, a null override result
        /// or any exception returns false, and metrics stay default.
        /// </summary>
        private bool TryReadRamMetrics(out Hardware.RamMetrics metrics)
        {
            metrics = default;
            if (_isStopping || _disposed)
            {
                return false;
            }

            if (_ramMetricsReadOverride is not null)
            {
                var overriddenMetrics = _ramMetricsReadOverride();
                if (overriddenMetrics is null)
                {
                    return false;
                }

                metrics = overriddenMetrics.Value;
                return true;
            }

            try
            {
                return _ramCollector.TryRead(out metrics);
            }
            catch (Exception ex)
            {
                LogNonFatal("RAM", "Memory status read", ex, TimeSpan.FromSeconds(30));
                return false;
            }
        }

        /// <summary>
        /// The hardware reader is used only for CPU temperature or GPU usage/temperature; if none
        /// of these is required, or the service is stopping, an unavailable snapshot is returned
        /// without touching the reader.
        /// </summary>
        private HardwareReaderTelemetrySnapshot ReadHardwareReaderTelemetrySnapshot(HardwarePollingRequirements requirements)
        {
            if (!requirements.CpuTemperature && !requirements.GpuUsage && !requirements.GpuTemperature)
            {
                return CreateUnavailableHardwareReaderTelemetrySnapshot();
            }

            if (_isStopping || _disposed)
            {
                return CreateUnavailableHardwareReaderTelemetrySnapshot();
            }

            try
            {
                // The pinned-GPU hint is resolved first so both the reader and the temperature
                // providers target the same adapter.
                var selectedGpu = ResolveHardwareReaderSelectedGpuHint(requirements);
                var hardware = ReadHardwareSnapshot(
                    selectedGpu,
                    requirements.CpuTemperature);
                hardware = IntegrateGpuTemperatureProviders(
                    hardware,
                    selectedGpu,
                    requirements.GpuTemperature,
                    _hardwareReaderPreferences);
                return CreateHardwareReaderTelemetrySnapshot(hardware);
            }
            catch (Exception ex)
            {
                LogNonFatal("HardwareReader", "Snapshot read", ex, TimeSpan.FromSeconds(15));
                return CreateUnavailableHardwareReaderTelemetrySnapshot();
            }
        }

        /// <summary>
        /// A snapshot override replaces the whole reader. Otherwise a missing reader is recreated
        /// on demand, and any failure yields HardwareReadSnapshot.Empty rather than an exception.
        /// </summary>
        private HardwareReadSnapshot ReadHardwareSnapshot(
            Hardware.SelectedGpuIdentity selectedGpu,
            bool allowCpuTemperatureFallback)
        {
            if (_hardwareReadSnapshotOverride is not null)
            {
                return TryRunHardwareReaderOperation(
                    "Snapshot read",
                    () => _hardwareReadSnapshotOverride(selectedGpu),
                    out var overriddenSnapshot)
                    ? overriddenSnapshot
                    : HardwareReadSnapshot.Empty;
            }

            var reader = _hardwareReader;
            if (reader is null)
            {
                reader = EnsureHardwareReaderAvailableForRequiredTelemetry();
                if (reader is null)
                {
                    return HardwareReadSnapshot.Empty;
                }
            }

            return TryRunHardwareReaderOperation(
                "Snapshot read",
                () => _hardwareReaderSnapshotReadOverride?.Invoke(reader, selectedGpu, allowCpuTemperatureFallback)
                    ?? reader.ReadSnapshot(selectedGpu, allowCpuTemperatureFallback),
                out var snapshot,
                operationCompleted: () => DisposeHardwareReaderIfDetached(reader))
                ? snapshot
                : HardwareReadSnapshot.Empty;
        }

        /// <summary>
        /// Creates the reader outside _lifecycleLock, then publishes it only if the service is
        /// still running and no other thread published one first. Otherwise the existing reader or
        /// null is returned and the new one is disposed.
        /// </summary>
        private Hardware.HardwareReader? EnsureHardwareReaderAvailableForRequiredTelemetry()
        {
            var existingReader = _hardwareReader;
            if (existingReader is not null)
            {
                return existingReader;
            }

            var recoveredReader = TryCreateOpenHardwareReader("Telemetry reader recovery");
            if (recoveredReader is null)
            {
                return null;
            }

            Hardware.HardwareReader? publishedReader;
            lock (_lifecycleLock)
            {
                if (_disposed || _isStopping)
                {
                    publishedReader = null;
                }
                else if (_hardwareReader is null)
                {
                    _hardwareReader = recoveredReader;
                    publishedReader = recoveredReader;
                    // Cleared so the dispose call below does not dispose the reader just
                    // published.
                    recoveredReader = null;
                }
                else
                {
                    publishedReader = _hardwareReader;
                }
            }

            DisposeHardwareReaderQuietly(recoveredReader);
            return publishedReader;
        }

        /// <summary>
        /// Adds dedicated GPU temperature-provider results to the reader snapshot. Manual sensor
        /// selection, a temperature that is not required, or a GPU without a provider-capable
        /// identity leaves the snapshot unchanged.
        /// </summary>
        private HardwareReadSnapshot IntegrateGpuTemperatureProviders(
            HardwareReadSnapshot hardware,
            Hardware.SelectedGpuIdentity requestedSelectedGpu,
            bool gpuTemperatureRequired,
            Hardware.HardwareSensorPreferences preferences)
        {
            if (IsManualGpuTemperatureSelectionMode(preferences))
            {
                return hardware;
            }

            if (!ShouldUseGpuTemperatureProviderHost(gpuTemperatureRequired))
            {
                return hardware;
            }

            if (!TryResolveGpuTemperatureProviderSelection(
                hardware,
                requestedSelectedGpu,
                out var providerSelectedGpu))
            {
                return hardware;
            }

            var providerAttempts = _gpuTemperatureProviderHost.ReadAttempts(providerSelectedGpu);
            // Provider attempts are merged with the reader's attempts whether or not a provider
            // succeeds, so diagnostics list both.
            var mergedAttempts = Hardware.GpuTemperatureProviderAttemptMatrix.Combine(
                providerAttempts,
                hardware.GpuTemperatureProviderAttempts);
            // A provider reading replaces the reader's temperature only when an attempt was
            // selected and its provider maps to a GPU temperature source; the snapshot's
            // SelectedGpu then becomes the provider's identity.
            if (providerAttempts.TryGetSelectedTemperature(out var attempt) &&
                TryResolveGpuTemperatureSource(attempt.Provider, out var providerSource))
            {
                var updatedHardware = hardware with
                {
                    GpuTemperatureC = attempt.TemperatureC,
                    GpuTemperatureSource = providerSource,
                    GpuTemperatureUnavailableReason = GpuTemperatureUnavailableReason.None,
                    GpuTemperatureMetadata = TemperatureMetadata.Accepted(
                        attempt.Provider,
                        attempt.Domain,
                        attempt.Confidence,
                        attempt.IsCoarse,
                        attempt.TimestampUtc,
                        attempt.CandidateCount,
                        attempt.RejectedCandidateCount),
                    GpuTemperatureProviderAttempts = mergedAttempts,
                    SelectedGpu = providerSelectedGpu
                };
                return updatedHardware;
            }

            var updatedFallbackHardware = hardware with
            {
                GpuTemperatureProviderAttempts = mergedAttempts
            };
            return updatedFallbackHardware;
        }

        /// <summary>
        /// Runtime preferences are resolved first, so the mode checked is the effective one and not
        /// the raw stored value.
        /// </summary>
        private static bool IsManualGpuTemperatureSelectionMode(Hardware.HardwareSensorPreferences preferences)
        {
            var effectivePreferences = CreateRuntimeHardwareReaderPreferences(preferences);
            return effectivePreferences.GpuTemperatureSensorSelectionMode ==
                   Hardware.HardwareTemperatureSensorSelectionMode.Manual;
        }

        /// <summary>
        /// With a snapshot override set, providers run only if a provider host was injected as
        /// well.
        /// </summary>
        private bool ShouldUseGpuTemperatureProviderHost(bool gpuTemperatureRequired)
        {
            if (!gpuTemperatureRequired)
            {
                return false;
            }

            return _hardwareReadSnapshotOverride is null || _gpuTemperatureProviderHostInjected;
        }

        /// <summary>
        /// The requested hint is preferred over the GPU the reader reported; if neither qualifies,
        /// Empty is returned with false.
        /// </summary>
        private static bool TryResolveGpuTemperatureProviderSelection(
            HardwareReadSnapshot hardware,
            Hardware.SelectedGpuIdentity requestedSelectedGpu,
            out Hardware.SelectedGpuIdentity providerSelectedGpu)
        {
            if (IsGpuTemperatureProviderSelection(requestedSelectedGpu))
            {
                providerSelectedGpu = requestedSelectedGpu;
                return true;
            }

            if (IsGpuTemperatureProviderSelection(hardware.SelectedGpu))
            {
                providerSelectedGpu = hardware.SelectedGpu;
                return true;
            }

            providerSelectedGpu = Hardware.SelectedGpuIdentity.Empty;
            return false;
        }

        /// <summary>
        /// Requires a known identity with a Windows adapter identity and a known persisted adapter
        /// ID. NVIDIA, AMD and Intel types qualify directly. An Unknown type falls back on the
        /// vendor string: "NVIDIA" must match exactly, ignoring case, while the others match as
        /// substrings, so "Advanced Micro Devices, Inc." qualifies.
        /// </summary>
        private static bool IsGpuTemperatureProviderSelection(Hardware.SelectedGpuIdentity selectedGpu)
        {
            if (!selectedGpu.IsKnown || !selectedGpu.HasWindowsAdapterIdentity || !selectedGpu.PersistedAdapterId.IsKnown)
            {
                return false;
            }

            if (selectedGpu.HardwareType == Hardware.GpuHardwareType.Nvidia)
            {
                return true;
            }

            if (selectedGpu.HardwareType == Hardware.GpuHardwareType.Amd)
            {
                return true;
            }

            if (selectedGpu.HardwareType == Hardware.GpuHardwareType.Intel)
            {
                return true;
            }

            return selectedGpu.HardwareType == Hardware.GpuHardwareType.Unknown && (
                string.Equals(selectedGpu.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                selectedGpu.Vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                selectedGpu.Vendor.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) ||
                selectedGpu.Vendor.Contains("Intel", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps the three supported provider kinds to sources; any other kind returns Unavailable
        /// and false, which keeps the reader's own temperature.
        /// </summary>
        private static bool TryResolveGpuTemperatureSource(
            HardwareTemperatureProviderKind providerKind,
            out GpuTemperatureSource source)
        {
            if (providerKind == HardwareTemperatureProviderKind.NvidiaNvml)
            {
                source = GpuTemperatureSource.NvidiaNvml;
                return true;
            }

            if (providerKind == HardwareTemperatureProviderKind.AmdAdlx)
            {
                source = GpuTemperatureSource.AmdAdlx;
                return true;
            }

            if (providerKind == HardwareTemperatureProviderKind.IntelLevelZeroSysman)
            {
                source = GpuTemperatureSource.IntelLevelZeroSysman;
                return true;
            }

            source = GpuTemperatureSource.Unavailable;
            return false;
        }

        private Hardware.SelectedGpuIdentity ResolveHardwareReaderSelectedGpuHint(HardwarePollingRequirements requirements)
        {
            return ResolveHardwareReaderSelectedGpuHint(requirements, _hardwareReaderPreferences);
        }

        /// <summary>
        /// A hint is produced only when a GPU metric is required and the effective policy is Pinned
        /// with a non-blank adapter ID. The identity read, from the override or DXGI, must then
        /// match that ID, otherwise Empty is returned.
        /// </summary>
        private Hardware.SelectedGpuIdentity ResolveHardwareReaderSelectedGpuHint(
            HardwarePollingRequirements requirements,
            Hardware.HardwareSensorPreferences preferences)
        {
            if (!requirements.GpuUsage && !requirements.GpuTemperature)
            {
                return Hardware.SelectedGpuIdentity.Empty;
            }

            var effectivePreferences = CreateRuntimeHardwareReaderPreferences(preferences);
            if (effectivePreferences.PreferredGpuPolicy != Hardware.PreferredGpuPolicy.Pinned ||
                string.IsNullOrWhiteSpace(effectivePreferences.PreferredGpuAdapterId))
            {
                return Hardware.SelectedGpuIdentity.Empty;
            }

            if (_independentGpuIdentityReadOverride is not null)
            {
                var overriddenIdentity = _independentGpuIdentityReadOverride();
                return IsPinnedAdapterIdentity(overriddenIdentity, effectivePreferences.PreferredGpuAdapterId)
                    ? overriddenIdentity!.Value
                    : Hardware.SelectedGpuIdentity.Empty;
            }

            return TryReadDxgiGpuIdentity(effectivePreferences, out var identity) &&
                   IsPinnedAdapterIdentity(identity, effectivePreferences.PreferredGpuAdapterId)
                ? identity
                : Hardware.SelectedGpuIdentity.Empty;
        }

        /// <summary>
        /// Null or unknown identities and blank adapter IDs never match; the ID comparison ignores
        /// case.
        /// </summary>
        private static bool IsPinnedAdapterIdentity(Hardware.SelectedGpuIdentity? identity, string adapterId)
        {
            return identity is { IsKnown: true } &&
                !string.IsNullOrWhiteSpace(identity.Value.AdapterId) &&
                string.Equals(identity.Value.AdapterId, adapterId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
