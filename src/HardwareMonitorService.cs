/*
 * Turns a raw hardware-reader snapshot into display-ready CPU and GPU telemetry, and decides when
 * Windows task-manager GPU data should replace or relabel the reader's GPU. Temperatures must be
 * strictly between 0 and 130 °C and usage within 0–100, and metadata must pass normalization,
 * before a value is marked available; otherwise a state carrying an unavailable reason and a zero
 * value is produced. GPU identities are compared by persisted adapter id, then adapter key, then
 * legacy stable id, with a looser name-based fallback for usage and identity decisions. Recovery
 * tracking counts consecutive polls with a missing selection, missing usage or stale temperature,
 * and asks the reader to recover after two in a row outside a shared backoff window. A refresh
 * request resets that tracking, recovers, and publishes usage and identity into the shared
 * snapshot fields under _snapshotLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;

namespace ResourceRadar
{
    public sealed partial class HardwareMonitorService : System.IDisposable
    {
        /// <summary>
        /// Builds one poll's telemetry. CPU temperature, GPU usage and the data-presence flag are
        /// resolved first. When a usable GPU temperature reading exists, its value, source,
        /// confidence and metadata are used with reason None. Otherwise the availability state
        /// supplies source, reason and metadata, and the temperature is reported as 0.
        /// </summary>
        static HardwareReaderTelemetrySnapshot CreateHardwareReaderTelemetrySnapshot(HardwareReadSnapshot hardware)
        {
            CpuTemperatureAvailabilityState cpuTemperature = ResolveCpuTemperatureAvailabilityState(hardware);

            float gpuUsagePercent;
            // TryCreateGpuUsageReading sets the out value to 0 before any check, so a rejected
            // usage still passes a defined 0 into the snapshot.
            bool gpuUsageAvailable = TryCreateGpuUsageReading(hardware, out gpuUsagePercent);

            bool hasHardwareReadData = HasHardwareReadData(hardware);

            if (TryCreateGpuTemperatureReading(hardware, out GpuTemperatureReading gpuTemperature))
            {
                return new HardwareReaderTelemetrySnapshot(
                    hasHardwareReadData,
                    cpuTemperature,
                    hardware.CpuName,
                    hardware.SelectedGpu,
                    ResolveGpuName(hardware.SelectedGpu),
                    gpuUsageAvailable,
                    gpuUsagePercent,
                    true,
                    gpuTemperature.TemperatureC,
                    gpuTemperature.Source,
                    GpuTemperatureUnavailableReason.None,
                    gpuTemperature.Confidence,
                    gpuTemperature.Metadata);
            }

            // Only reached when no usable GPU temperature reading exists. The state built here has
            // IsAvailable false, because the snapshot overload copies it from the reason-only
            // overload, which never reports available.
            GpuTemperatureAvailabilityState gpuTemperatureAvailability =
                ResolveGpuTemperatureAvailabilityState(hardware);
            return new HardwareReaderTelemetrySnapshot(
                hasHardwareReadData,
                cpuTemperature,
                hardware.CpuName,
                hardware.SelectedGpu,
                ResolveGpuName(hardware.SelectedGpu),
                gpuUsageAvailable,
                gpuUsagePercent,
                gpuTemperatureAvailability.IsAvailable,
                0f,
                gpuTemperatureAvailability.Source,
                gpuTemperatureAvailability.UnavailableReason,
                gpuTemperatureAvailability.Confidence,
                gpuTemperatureAvailability.Metadata);
        }

        /// <summary>
        /// Placeholder used when no hardware snapshot exists: no-data flag, CPU temperature
        /// resolved from a null value (NoSupportedSource metadata), empty CPU name, empty GPU
        /// identity shown as "Detecting...", no usage, and GPU temperature unavailable with reason
        /// NoSelectedGpu. The (float?)null cast selects the nullable-value overload of
        /// ResolveCpuTemperatureAvailabilityState rather than the snapshot overload.
        /// </summary>
        static HardwareReaderTelemetrySnapshot CreateUnavailableHardwareReaderTelemetrySnapshot()
        {
            GpuTemperatureAvailabilityState gpuTemperature =
                ResolveGpuTemperatureAvailabilityState(GpuTemperatureUnavailableReason.NoSelectedGpu);

            return new HardwareReaderTelemetrySnapshot(
                false,
                ResolveCpuTemperatureAvailabilityState((float?)null),
                string.Empty,
                SelectedGpuIdentity.Empty,
                "Detecting...",
                false,
                0f,
                gpuTemperature.IsAvailable,
                0f,
                gpuTemperature.Source,
                gpuTemperature.UnavailableReason,
                gpuTemperature.Confidence,
                gpuTemperature.Metadata);
        }

        /// <summary>
        /// Any single piece of evidence counts: a non-blank CPU name, a known GPU, any temperature
        /// or usage value, or an explicit GPU temperature reason. Values are not range-checked
        /// here, so a snapshot whose only content is a 150 °C reading still counts as having data.
        /// </summary>
        static bool HasHardwareReadData(HardwareReadSnapshot hardware)
        {
            return !string.IsNullOrWhiteSpace(hardware.CpuName) ||
                hardware.SelectedGpu.IsKnown ||
                hardware.CpuTemperatureC.HasValue ||
                hardware.GpuUsagePercent.HasValue ||
                hardware.GpuTemperatureC.HasValue ||
                hardware.GpuTemperatureUnavailableReason != GpuTemperatureUnavailableReason.None;
        }

        /// <summary>
        /// Opens a window lasting GpuReaderRecoveryBackoff from now. While it is open,
        /// ShouldPreserveHardwareSnapshotValuesDuringTemperatureSelection may keep the published
        /// values instead of letting an empty snapshot blank them.
        /// </summary>
        void MarkTemperatureSelectionHardwareSnapshotPreservationWindow()
        {
            _temperatureSelectionHardwareSnapshotPreserveUntilUtc =
                DateTime.UtcNow + GpuReaderRecoveryBackoff;
        }

        /// <summary>
        /// Returns true only when all of these hold: the new telemetry is completely empty, the
        /// current time has not passed the window end, the requirements still need the hardware
        /// reader, and the published snapshot holds at least one meaningful value. For example, an
        /// empty poll inside the window with GpuAvailable already true keeps the old values. The
        /// same poll after the window ends returns false.
        /// </summary>
        bool ShouldPreserveHardwareSnapshotValuesDuringTemperatureSelection(
            HardwarePollingRequirements requirements,
            HardwareReaderTelemetrySnapshot hardwareTelemetry,
            DateTime nowUtc)
        {
            if (hardwareTelemetry.HasHardwareReadData ||
                nowUtc > _temperatureSelectionHardwareSnapshotPreserveUntilUtc ||
                !RequiresHardwareReader(requirements))
            {
                return false;
            }

            // The published fields are read under _snapshotLock so this check sees the same
            // consistent set that publishing code writes under that lock.
            lock (_snapshotLock)
            {
                return CpuTemperatureAvailable ||
                    GpuAvailable ||
                    GpuTemperatureAvailable ||
                    SelectedGpu.IsKnown ||
                    !string.IsNullOrWhiteSpace(CpuName);
            }
        }

        /// <summary>
        /// Both bounds are exclusive: 0 and 130 fail, as do NaN and the infinities, while 129.9
        /// passes.
        /// </summary>
        static bool IsValidTemperature(float value) =>
            !float.IsNaN(value) &&
            !float.IsInfinity(value) &&
            value > 0f &&
            value < 130f;

        /// <summary>
        /// Overload for a bare sensor value. A valid value is reported as an LhmSensor reading with
        /// High confidence and no metadata. A null or out-of-range value gives an unavailable state
        /// with NoSupportedSource metadata, no reject reason and zero counts.
        /// </summary>
        internal static CpuTemperatureAvailabilityState ResolveCpuTemperatureAvailabilityState(float? lhmTemperatureC)
        {
            if (lhmTemperatureC.HasValue && IsValidTemperature(lhmTemperatureC.Value))
            {
                return new CpuTemperatureAvailabilityState(
                    true,
                    lhmTemperatureC.Value,
                    CpuTemperatureSource.LhmSensor,
                    TemperatureConfidence.High,
                    false,
                    TemperatureMetadata.None);
            }

            return new CpuTemperatureAvailabilityState(
                false,
                0f,
                CpuTemperatureSource.Unavailable,
                TemperatureConfidence.None,
                false,
                TemperatureMetadata.Unavailable(
                    TemperatureUnavailableReason.NoSupportedSource,
                    HardwareTemperatureRejectReason.None,
                    0,
                    0));
        }

        /// <summary>
        /// Snapshot overload; the gates are checked in order. A missing value gives
        /// NoSupportedSource, and an out-of-range value gives InvalidSensorValue. Normalized
        /// metadata still carrying an unavailable or reject state gives unavailable with that
        /// metadata. Finally the source and confidence must be attributable. Every failure reports
        /// value 0 and source Unavailable, so consumers never receive a rejected number.
        /// </summary>
        internal static CpuTemperatureAvailabilityState ResolveCpuTemperatureAvailabilityState(HardwareReadSnapshot hardware)
        {
            if (!hardware.CpuTemperatureC.HasValue)
            {
                // Normalization is given the reader's own metadata plus a fallback reason, so a
                // reason the reader already recorded can be kept for display.
                TemperatureMetadata unavailableMetadata = TemperatureMetadata.NormalizeForDisplay(
                    false,
                    false,
                    hardware.CpuTemperatureMetadata,
                    TemperatureUnavailableReason.NoSupportedSource);
                return new CpuTemperatureAvailabilityState(
                    false,
                    0f,
                    CpuTemperatureSource.Unavailable,
                    TemperatureConfidence.None,
                    false,
                    unavailableMetadata);
            }

            float value = hardware.CpuTemperatureC.Value;
            if (!IsValidTemperature(value))
            {
                TemperatureMetadata invalidMetadata = TemperatureMetadata.NormalizeForDisplay(
                    false,
                    false,
                    hardware.CpuTemperatureMetadata,
                    TemperatureUnavailableReason.InvalidSensorValue);
                return new CpuTemperatureAvailabilityState(
                    false,
                    0f,
                    CpuTemperatureSource.Unavailable,
                    TemperatureConfidence.None,
                    false,
                    invalidMetadata);
            }

            // The value has passed the range check, so normalization is asked with both flags
            // true. If the reader's metadata still reports an unavailable or reject state, the
            // next check drops the value.
            TemperatureMetadata validMetadata = TemperatureMetadata.NormalizeForDisplay(
                true,
                true,
                hardware.CpuTemperatureMetadata,
                TemperatureUnavailableReason.NoSupportedSource);
            if (validMetadata.HasUnavailableOrRejectState)
            {
                return new CpuTemperatureAvailabilityState(
                    false,
                    0f,
                    CpuTemperatureSource.Unavailable,
                    TemperatureConfidence.None,
                    false,
                    validMetadata);
            }

            CpuTemperatureSource source = hardware.CpuTemperatureSource;
            TemperatureConfidence confidence = hardware.CpuTemperatureConfidence;
            bool isCoarse = hardware.CpuTemperatureIsCoarse;
            // A snapshot that sets only the value (source None, confidence None, not coarse) is
            // treated as a plain LHM sensor reading with High confidence. A coarse value with no
            // source is not upgraded and fails the next check.
            if (source == CpuTemperatureSource.None &&
                confidence == TemperatureConfidence.None &&
                !isCoarse)
            {
                source = CpuTemperatureSource.LhmSensor;
                confidence = TemperatureConfidence.High;
            }

            // What remains here is partial attribution, such as a source with confidence None or a
            // confidence without a source. It is reported unavailable, with the metadata passed
            // through ClearUnsafe and reason NoSupportedSource.
            if (source == CpuTemperatureSource.None || confidence == TemperatureConfidence.None)
            {
                return new CpuTemperatureAvailabilityState(
                    false,
                    0f,
                    CpuTemperatureSource.Unavailable,
                    TemperatureConfidence.None,
                    false,
                    validMetadata.ClearUnsafe(TemperatureUnavailableReason.NoSupportedSource));
            }

            // This is the only available result of this overload. The reader's source, confidence
            // and coarse flag pass through unchanged.
            return new CpuTemperatureAvailabilityState(
                true,
                value,
                source,
                confidence,
                isCoarse,
                validMetadata);
        }

        /// <summary>
        /// GPU counterpart with fewer gates: the value must be present, lie in the same exclusive
        /// 0–130 range, come from a source with non-None confidence, and have normalized metadata
        /// without an unavailable or reject state. On any failure the reading stays default and the
        /// caller falls back to an availability state.
        /// </summary>
        internal static bool TryCreateGpuTemperatureReading(HardwareReadSnapshot hardware, out GpuTemperatureReading reading)
        {
            reading = default;
            if (!hardware.GpuTemperatureC.HasValue)
            {
                return false;
            }

            float value = hardware.GpuTemperatureC.Value;
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value <= 0f ||
                value >= 130f)
            {
                return false;
            }

            // Confidence depends only on the source. Any source outside the four listed in
            // GetGpuTemperatureConfidence, including Unavailable, rejects the reading here.
            TemperatureConfidence confidence = GetGpuTemperatureConfidence(hardware.GpuTemperatureSource);
            if (confidence == TemperatureConfidence.None)
            {
                return false;
            }

            TemperatureMetadata metadata = TemperatureMetadata.NormalizeForDisplay(
                true,
                true,
                hardware.GpuTemperatureMetadata,
                TemperatureUnavailableReason.NoSupportedSource);
            if (metadata.HasUnavailableOrRejectState)
            {
                return false;
            }

            reading = new GpuTemperatureReading(value, hardware.GpuTemperatureSource, confidence, metadata);
            return true;
        }

        /// <summary>
        /// Usage outside 0–100 is rejected rather than clamped. For example, 104 returns false with
        /// usagePercent 0, while 0 and 100 are both accepted.
        /// </summary>
        internal static bool TryCreateGpuUsageReading(HardwareReadSnapshot hardware, out float usagePercent)
        {
            usagePercent = 0f;
            if (!hardware.GpuUsagePercent.HasValue)
            {
                return false;
            }

            float raw = hardware.GpuUsagePercent.Value;
            if (!IsValidGpuUsagePercent(raw))
            {
                return false;
            }

            usagePercent = Math.Clamp(raw, 0f, 100f);
            return true;
        }

        /// <summary>
        /// Task-manager data is read whenever GPU usage is required. For temperature it is read
        /// only when the reader has no known GPU, since it can then supply an identity.
        /// </summary>
        internal static bool ShouldUseGpuTaskManagerFallback(
            HardwarePollingRequirements requirements,
            HardwareReaderTelemetrySnapshot hardwareTelemetry)
        {
            if (requirements.GpuUsage)
            {
                return true;
            }

            return requirements.GpuTemperature && !hardwareTelemetry.SelectedGpu.IsKnown;
        }

        /// <summary>
        /// Needs a mapped adapter, a usage sample and an in-range percentage. Otherwise it returns
        /// false with 0.
        /// </summary>
        internal static bool TryCreateGpuTaskManagerUsageReading(
            GpuTaskManagerSelectionResult taskManagerTelemetry,
            out float usagePercent)
        {
            usagePercent = 0f;
            if (!taskManagerTelemetry.HasSelectedAdapter ||
                !taskManagerTelemetry.HasUsageSample ||
                !IsValidGpuUsagePercent(taskManagerTelemetry.UsagePercent))
            {
                return false;
            }

            usagePercent = Math.Clamp(taskManagerTelemetry.UsagePercent, 0f, 100f);
            return true;
        }

        /// <summary>
        /// Decision order: with no usable task-manager sample or identity, the answer is no. If the
        /// reader has no GPU, yes. If both name the same GPU, the task manager is used only to fill
        /// missing reader usage. If they name different GPUs, yes when the reader has neither usage
        /// nor temperature, and otherwise only under AutoDynamic when the task-manager GPU is busy.
        /// Example: reader on GPU A with usage and task manager on GPU B at 40% under AutoDynamic
        /// gives true; at 0% it gives false.
        /// </summary>
        static bool ShouldUseTaskManagerGpuUsage(
            PreferredGpuPolicy preferredGpuPolicy,
            HardwareReaderTelemetrySnapshot hardwareTelemetry,
            GpuTaskManagerSelectionResult taskManagerTelemetry,
            bool taskManagerGpuUsageAvailable,
            float taskManagerGpuUsagePercent)
        {
            if (!taskManagerGpuUsageAvailable || !taskManagerTelemetry.SelectedGpu.IsKnown)
            {
                return false;
            }

            if (!hardwareTelemetry.SelectedGpu.IsKnown)
            {
                return true;
            }

            if (AreGpuIdentitiesEquivalent(hardwareTelemetry.SelectedGpu, taskManagerTelemetry.SelectedGpu))
            {
                return !hardwareTelemetry.GpuUsageAvailable;
            }

            if (!hardwareTelemetry.GpuUsageAvailable && !hardwareTelemetry.GpuTemperatureAvailable)
            {
                return true;
            }

            return preferredGpuPolicy == PreferredGpuPolicy.AutoDynamic &&
                taskManagerGpuUsagePercent > 0f;
        }

        /// <summary>
        /// Decides whether the shown identity switches to the task-manager GPU. It requires
        /// useTaskManagerGpuUsage, so identity never switches without usage switching. A same-GPU
        /// match returns true so the task-manager identity is shown for that GPU. For differing
        /// GPUs outside the busy AutoDynamic case, it switches only when the reader has no GPU data
        /// and the task-manager GPU has a non-blank name.
        /// </summary>
        static bool ShouldUseTaskManagerGpuIdentity(
            PreferredGpuPolicy preferredGpuPolicy,
            HardwareReaderTelemetrySnapshot hardwareTelemetry,
            GpuTaskManagerSelectionResult taskManagerTelemetry,
            bool useTaskManagerGpuUsage,
            float taskManagerGpuUsagePercent)
        {
            if (!useTaskManagerGpuUsage || !taskManagerTelemetry.SelectedGpu.IsKnown)
            {
                return false;
            }

            if (!hardwareTelemetry.SelectedGpu.IsKnown)
            {
                return true;
            }

            if (AreGpuIdentitiesEquivalent(hardwareTelemetry.SelectedGpu, taskManagerTelemetry.SelectedGpu))
            {
                return true;
            }

            if (preferredGpuPolicy == PreferredGpuPolicy.AutoDynamic &&
                taskManagerGpuUsagePercent > 0f)
            {
                return true;
            }

            return !hardwareTelemetry.GpuUsageAvailable &&
                !hardwareTelemetry.GpuTemperatureAvailable &&
                !string.IsNullOrWhiteSpace(taskManagerTelemetry.SelectedGpu.DisplayName);
        }

        /// <summary>
        /// Both bounds are inclusive, unlike the temperature range, so 0% is a valid idle reading.
        /// </summary>
        static bool IsValidGpuUsagePercent(float usagePercent) =>
            !float.IsNaN(usagePercent) &&
            !float.IsInfinity(usagePercent) &&
            usagePercent >= 0f &&
            usagePercent <= 100f;

        internal static TemperatureConfidence GetGpuTemperatureConfidence(GpuTemperatureSource source)
        {
            switch (source)
            {
                case GpuTemperatureSource.LhmSensor:
                case GpuTemperatureSource.NvidiaNvml:
                case GpuTemperatureSource.AmdAdlx:
                case GpuTemperatureSource.IntelLevelZeroSysman:
                    return TemperatureConfidence.High;
                default:
                    return TemperatureConfidence.None;
            }
        }

        /// <summary>
        /// Builds an unavailable state from a reader reason. None is replaced with
        /// ProviderUnavailable so the state carries a concrete reason, and the metadata is derived
        /// from that final reason. The result never reports available.
        /// </summary>
        internal static GpuTemperatureAvailabilityState ResolveGpuTemperatureAvailabilityState(
            GpuTemperatureUnavailableReason readerUnavailableReason)
        {
            GpuTemperatureUnavailableReason unavailableReason =
                readerUnavailableReason == GpuTemperatureUnavailableReason.None
                    ? GpuTemperatureUnavailableReason.ProviderUnavailable
                    : readerUnavailableReason;
            return new GpuTemperatureAvailabilityState(
                false,
                GpuTemperatureSource.Unavailable,
                unavailableReason,
                TemperatureConfidence.None,
                TemperatureMetadata.FromGpuUnavailableReason(unavailableReason));
        }

        /// <summary>
        /// Snapshot overload. A missing reason is inferred from the selection: a known GPU gives
        /// ProviderUnavailable and an unknown one gives NoSelectedGpu. The reader's own metadata is
        /// kept but passed through ClearUnsafe with the resolved reason, replacing the reason-only
        /// metadata.
        /// </summary>
        static GpuTemperatureAvailabilityState ResolveGpuTemperatureAvailabilityState(HardwareReadSnapshot hardware)
        {
            GpuTemperatureUnavailableReason unavailableReason =
                hardware.GpuTemperatureUnavailableReason;
            if (unavailableReason == GpuTemperatureUnavailableReason.None)
            {
                unavailableReason = hardware.SelectedGpu.IsKnown
                    ? GpuTemperatureUnavailableReason.ProviderUnavailable
                    : GpuTemperatureUnavailableReason.NoSelectedGpu;
            }

            GpuTemperatureAvailabilityState state = ResolveGpuTemperatureAvailabilityState(unavailableReason);
            return new GpuTemperatureAvailabilityState(
                state.IsAvailable,
                state.Source,
                state.UnavailableReason,
                state.Confidence,
                hardware.GpuTemperatureMetadata.ClearUnsafe(state.Metadata.UnavailableReason));
        }

        /// <summary>
        /// Converts a GPU-specific reason to the general temperature reason through the same
        /// metadata mapping used by the unavailable state.
        /// </summary>
        static TemperatureUnavailableReason ResolveTemperatureUnavailableReason(
            GpuTemperatureUnavailableReason unavailableReason) =>
            TemperatureMetadata.FromGpuUnavailableReason(unavailableReason).UnavailableReason;

        /// <summary>
        /// Unlike the reason-only resolver, this one replaces a None or contradictory reason using
        /// the selection. NoSelectedGpu with a known GPU becomes NoSupportedSource. None becomes
        /// NoSupportedSource or NoSelectedGpu. All other reasons pass through. Example:
        /// (NoSelectedGpu, true) gives NoSupportedSource, and (None, false) gives NoSelectedGpu.
        /// </summary>
        static GpuTemperatureUnavailableReason ResolveEffectiveGpuTemperatureUnavailableReason(
            GpuTemperatureUnavailableReason readerUnavailableReason,
            bool selectedGpuKnown)
        {
            return readerUnavailableReason switch
            {
                GpuTemperatureUnavailableReason.NoSelectedGpu when selectedGpuKnown =>
                    GpuTemperatureUnavailableReason.NoSupportedSource,
                GpuTemperatureUnavailableReason.None =>
                    selectedGpuKnown
                        ? GpuTemperatureUnavailableReason.NoSupportedSource
                        : GpuTemperatureUnavailableReason.NoSelectedGpu,
                _ => readerUnavailableReason
            };
        }

        /// <summary>
        /// An unknown GPU or a blank display name falls back to the "Detecting..." placeholder,
        /// which IsUnavailableHardwareName also treats as no name.
        /// </summary>
        static string ResolveGpuName(SelectedGpuIdentity selectedGpu)
        {
            return selectedGpu.IsKnown && !string.IsNullOrWhiteSpace(selectedGpu.DisplayName)
                ? selectedGpu.DisplayName
                : "Detecting...";
        }

        /// <summary>
        /// Loose equivalence used for usage and identity decisions. A strong identifier match is
        /// tried first, then equal normalized names when the hardware types agree or either side is
        /// Other. The name step also runs when both ids are known but differ, so two adapters of
        /// the same model and vendor compare equal here.
        /// </summary>
        static bool AreGpuIdentitiesEquivalent(SelectedGpuIdentity left, SelectedGpuIdentity right)
        {
            if (!left.IsKnown || !right.IsKnown)
            {
                return false;
            }

            if (AreGpuIdentitiesStronglyEquivalent(left, right))
            {
                return true;
            }

            string leftName = NormalizeGpuName(left.DisplayName);
            string rightName = NormalizeGpuName(right.DisplayName);
            // An empty normalized name on either side blocks a name-based match, so two nameless
            // identities never match here.
            if (leftName.Length == 0 || rightName.Length == 0 ||
                !string.Equals(leftName, rightName, StringComparison.Ordinal))
            {
                return false;
            }

            return left.HardwareType == GpuHardwareType.Other ||
                right.HardwareType == GpuHardwareType.Other ||
                left.HardwareType == right.HardwareType;
        }

        /// <summary>
        /// Temperature tracking uses only strong matching, so an adapter with the same name but
        /// different identifiers is not treated as the same temperature source.
        /// </summary>
        static bool AreGpuTemperatureIdentitiesEquivalent(
            SelectedGpuIdentity left,
            SelectedGpuIdentity right)
        {
            return AreGpuIdentitiesStronglyEquivalent(left, right);
        }

        /// <summary>
        /// The first identifier known on both sides decides the result, and later ones are not
        /// consulted. When both PersistedAdapterId values are known, AdapterId strings are compared
        /// case-insensitively. Otherwise AdapterKey values are compared, and otherwise non-blank
        /// LegacyStableId values. With none shared, the result is false.
        /// </summary>
        static bool AreGpuIdentitiesStronglyEquivalent(
            SelectedGpuIdentity left,
            SelectedGpuIdentity right)
        {
            if (!left.IsKnown || !right.IsKnown)
            {
                return false;
            }

            if (left.PersistedAdapterId.IsKnown && right.PersistedAdapterId.IsKnown)
            {
                return string.Equals(left.AdapterId, right.AdapterId, StringComparison.OrdinalIgnoreCase);
            }

            if (left.AdapterKey.IsKnown && right.AdapterKey.IsKnown)
            {
                return left.AdapterKey == right.AdapterKey;
            }

            return !string.IsNullOrWhiteSpace(left.LegacyStableId) &&
                !string.IsNullOrWhiteSpace(right.LegacyStableId) &&
                string.Equals(left.LegacyStableId, right.LegacyStableId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the task-manager identity only when it is mapped, is equivalent to the reader's
        /// GPU and carries a Windows adapter identity. The published identity then gains those
        /// Windows details while reader usage and temperature are kept.
        /// </summary>
        static bool TryUseMatchedWindowsGpuIdentity(
            SelectedGpuIdentity lhmSelectedGpu,
            GpuTaskManagerSelectionResult taskManagerTelemetry,
            out SelectedGpuIdentity matchedWindowsGpu)
        {
            matchedWindowsGpu = SelectedGpuIdentity.Empty;
            if (!taskManagerTelemetry.HasSelectedAdapter ||
                !lhmSelectedGpu.IsKnown ||
                !taskManagerTelemetry.SelectedGpu.IsKnown ||
                !taskManagerTelemetry.SelectedGpu.HasWindowsAdapterIdentity ||
                !AreGpuIdentitiesEquivalent(lhmSelectedGpu, taskManagerTelemetry.SelectedGpu))
            {
                return false;
            }

            matchedWindowsGpu = taskManagerTelemetry.SelectedGpu;
            return true;
        }

        /// <summary>
        /// A configured override replaces both system queries. An override that returns null or an
        /// unknown identity yields false without trying DXGI or WMI.
        /// </summary>
        bool TryReadIndependentGpuIdentity(out SelectedGpuIdentity identity)
        {
            identity = SelectedGpuIdentity.Empty;
            if (_independentGpuIdentityReadOverride != null)
            {
                SelectedGpuIdentity? overridden = _independentGpuIdentityReadOverride();
                if (overridden != null && overridden.Value.IsKnown)
                {
                    identity = overridden.Value;
                    return true;
                }

                return false;
            }

            // DXGI is tried first and WMI only when DXGI finds nothing. WMI then writes its own
            // result into the same out parameter.
            return TryReadDxgiGpuIdentity(out identity) ||
                TryReadWmiGpuIdentity(out identity);
        }

        bool TryReadDxgiGpuIdentity(out SelectedGpuIdentity identity)
        {
            return TryReadDxgiGpuIdentity(
                CreateRuntimeHardwareReaderPreferences(_hardwareReaderPreferences),
                out identity);
        }

        /// <summary>
        /// Any exception from enumeration or selection is passed to LogNonFatal with a 60-second
        /// TimeSpan and reported as no identity.
        /// </summary>
        bool TryReadDxgiGpuIdentity(HardwareSensorPreferences preferences, out SelectedGpuIdentity identity)
        {
            identity = SelectedGpuIdentity.Empty;
            try
            {
                return TrySelectDxgiGpuIdentity(EnumerateDxgiAdapters(), preferences, out identity);
            }
            catch (Exception ex)
            {
                LogNonFatal(
                    "GPU",
                    "DXGI identity fallback",
                    ex,
                    TimeSpan.FromSeconds(60));
                return false;
            }
        }

        /// <summary>
        /// Software adapters are skipped. The remaining adapters become candidates without usage,
        /// so the resolver chooses among them by the given preferences. The return value is whether
        /// the chosen identity is known.
        /// </summary>
        static bool TrySelectDxgiGpuIdentity(
            IReadOnlyList<DxgiAdapterInfo> dxgiAdapters,
            HardwareSensorPreferences preferences,
            out SelectedGpuIdentity identity)
        {
            var candidates = new List<GpuSelectionCandidate>(dxgiAdapters.Count);
            foreach (DxgiAdapterInfo adapter in dxgiAdapters)
            {
                if (!adapter.IsSoftware)
                {
                    candidates.Add(new GpuSelectionCandidate(
                        CreateWindowsSelectedGpuIdentity(adapter.AdapterKey, adapter),
                        UsagePercent: null));
                }
            }

            identity = GpuSelectionResolver.SelectPreferredGpuIdentity(candidates, preferences);
            return identity.IsKnown;
        }

        /// <summary>
        /// Takes the first WMI adapter whose trimmed name is meaningful and not a software display
        /// adapter. The identity it builds has only a display name, a vendor and a hardware type
        /// derived from the name. Query failures are logged and reported as no identity.
        /// </summary>
        bool TryReadWmiGpuIdentity(out SelectedGpuIdentity identity)
        {
            identity = SelectedGpuIdentity.Empty;
            try
            {
                using var searcher = new ManagementObjectSearcher(GpuWmiQuery);
                using var results = searcher.Get();
                foreach (ManagementObject adapter in results)
                {
                    using ManagementObject _ = adapter;
                    string name = NormalizeHardwareName(
                        Convert.ToString(adapter["Name"], CultureInfo.InvariantCulture));
                    if (name.Length == 0 || IsSoftwareDisplayAdapter(name))
                    {
                        continue;
                    }

                    GpuHardwareType type = ResolveGpuHardwareTypeFromName(name);
                    identity = new SelectedGpuIdentity
                    {
                        DisplayName = name,
                        Vendor = GetGpuVendorName(type),
                        HardwareType = type
                    };
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogNonFatal(
                    "GPU",
                    "WMI identity fallback",
                    ex,
                    TimeSpan.FromSeconds(60));
            }

            return false;
        }

        /// <summary>
        /// Trims the value and maps placeholder strings to empty, so callers only need to test
        /// Length.
        /// </summary>
        static string NormalizeHardwareName(string? value)
        {
            string normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            return IsUnavailableHardwareName(normalized) ? string.Empty : normalized;
        }

        /// <summary>
        /// Whole-string matches only, after trimming: "unknown" is rejected but "Unknown GPU" is
        /// kept. "--" and "0" are compared case-sensitively; the other strings ignore case.
        /// </summary>
        static bool IsUnavailableHardwareName(string value) =>
            value.Length == 0 ||
            string.Equals(value, "--", StringComparison.Ordinal) ||
            string.Equals(value, "0", StringComparison.Ordinal) ||
            string.Equals(value, "None", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Not Available", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Not Specified", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Default string", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Detecting...", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Case-insensitive substring checks, so any name containing one of these phrases is
        /// treated as a software adapter.
        /// </summary>
        static bool IsSoftwareDisplayAdapter(string value) =>
            value.Contains("Microsoft Basic Display", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Microsoft Remote Display", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Microsoft Basic Render", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Checks run in this order, so a name containing "Intel" resolves to Intel before the
        /// NVIDIA or AMD checks. Any name containing "RTX" counts as NVIDIA. Example: "AMD Radeon
        /// RX 6800" resolves to Amd, and a name matching nothing resolves to Other.
        /// </summary>
        static GpuHardwareType ResolveGpuHardwareTypeFromName(string name)
        {
            if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            {
                return GpuHardwareType.Intel;
            }

            if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Quadro", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("RTX", StringComparison.OrdinalIgnoreCase))
            {
                return GpuHardwareType.Nvidia;
            }

            if (name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            {
                return GpuHardwareType.Amd;
            }

            return GpuHardwareType.Other;
        }

        /// <summary>
        /// Three conditions are checked in priority order, each with its own streak. A successful
        /// recovery for one returns early, so the lower conditions are not evaluated on that poll.
        /// </summary>
        void TrackGpuReaderRecovery(
            HardwarePollingRequirements requirements,
            HardwareReaderTelemetrySnapshot hardwareTelemetry,
            SelectedGpuIdentity effectiveSelectedGpu,
            bool useTaskManagerGpuUsage)
        {
            // Missing selection: the reader found no GPU while the effective identity from the
            // task manager or the independent lookup is known.
            bool shouldRecoverForMissingSelection =
                (requirements.GpuUsage || requirements.GpuTemperature) &&
                !hardwareTelemetry.SelectedGpu.IsKnown &&
                effectiveSelectedGpu.IsKnown;
            if (TrackGpuReaderRecoveryCondition(
                shouldRecoverForMissingSelection,
                ref _gpuMissingSelectionStreak))
            {
                return;
            }

            // Missing usage: the reader has a GPU but no usage, and task-manager usage is not
            // covering for it.
            bool shouldRecoverForMissingUsage =
                requirements.GpuUsage &&
                hardwareTelemetry.SelectedGpu.IsKnown &&
                !hardwareTelemetry.GpuUsageAvailable &&
                !useTaskManagerGpuUsage;
            if (TrackGpuReaderRecoveryCondition(
                shouldRecoverForMissingUsage,
                ref _gpuMissingUsageStreak))
            {
                return;
            }

            // Without a temperature requirement the streak resets, so a later requirement starts
            // counting from zero.
            if (!requirements.GpuTemperature)
            {
                _gpuMissingTemperatureStreak = 0;
                return;
            }

            bool sameTemperatureIdentity =
                hardwareTelemetry.SelectedGpu.IsKnown &&
                effectiveSelectedGpu.IsKnown &&
                AreGpuTemperatureIdentitiesEquivalent(
                    hardwareTelemetry.SelectedGpu,
                    effectiveSelectedGpu);
            // A healthy temperature records which GPU last reported one. That record is what later
            // makes an outage count as stale rather than as never supported.
            if (sameTemperatureIdentity && hardwareTelemetry.GpuTemperatureAvailable)
            {
                _lastGpuTemperatureAvailableGpu = hardwareTelemetry.SelectedGpu;
                _gpuMissingTemperatureStreak = 0;
                return;
            }

            // Recovery for temperature is sought only when the same GPU is still selected and
            // previously reported a temperature. A GPU that never reported one does not trigger
            // repeated recoveries.
            bool shouldRecoverForStaleTemperature =
                sameTemperatureIdentity &&
                _lastGpuTemperatureAvailableGpu.IsKnown &&
                AreGpuTemperatureIdentitiesEquivalent(
                    _lastGpuTemperatureAvailableGpu,
                    hardwareTelemetry.SelectedGpu);
            if (TrackGpuReaderRecoveryCondition(
                shouldRecoverForStaleTemperature,
                ref _gpuMissingTemperatureStreak))
            {
                // Cleared after a successful recovery, so another temperature recovery needs the
                // temperature to come back and drop again first.
                _lastGpuTemperatureAvailableGpu = SelectedGpuIdentity.Empty;
            }
        }

        /// <summary>
        /// Shared debounce for every condition: it needs two consecutive true polls, and all
        /// conditions share _nextGpuReaderRecoveryUtc. The backoff is set before the attempt, so a
        /// failed recovery also waits. On failure the streak is kept, so the next poll after the
        /// backoff retries at once. Example: poll 1 true gives streak 1 and no attempt; poll 2 true
        /// gives streak 2 and an attempt; if that fails, poll 3 is blocked until the backoff
        /// expires.
        /// </summary>
        bool TrackGpuReaderRecoveryCondition(bool shouldRecover, ref int streak)
        {
            if (!shouldRecover)
            {
                streak = 0;
                return false;
            }

            streak++;
            if (streak < 2)
            {
                return false;
            }

            DateTime nowUtc = DateTime.UtcNow;
            // DateTime.MinValue means no recovery has been attempted yet, so the first eligible
            // poll is not delayed.
            if (_nextGpuReaderRecoveryUtc != DateTime.MinValue && nowUtc < _nextGpuReaderRecoveryUtc)
            {
                return false;
            }

            _nextGpuReaderRecoveryUtc = nowUtc + GpuReaderRecoveryBackoff;
            if (TryRecoverHardwareReaderForMissingGpu())
            {
                streak = 0;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when the display-mode field changed, the GPU box is shown, and the "Gpu" mode
        /// actually differs between the previous and new settings.
        /// </summary>
        static bool ShouldRecoverGpuReaderAfterDisplayModeChange(AppSettingsChangedEventArgs e)
        {
            return e.Diff.HasChanged(AppSettingsFieldChanges.MetricDisplayModes) &&
                e.Settings.ShowGpuBox &&
                e.PreviousSettings.GetDisplayMode("Gpu") != e.Settings.GetDisplayMode("Gpu");
        }

        /// <summary>
        /// Refresh path. It clears recovery tracking first and skips when no GPU device selection
        /// is configured. Without a recovery override it also skips when the service is disposed,
        /// stopping, or not running (no cancellation source, poll tasks or reader), checked under
        /// _lifecycleLock. A successful recovery publishes usage at once rather than waiting for
        /// the next poll.
        /// </summary>
        void RecoverGpuReaderAfterGpuUsageRefreshRequested()
        {
            ResetGpuReaderRecoveryState();

            if (!HasConfiguredGpuDeviceSelection(_hardwareReaderPreferences))
            {
                return;
            }

            if (_hardwareReaderRecoveryOverride is null)
            {
                lock (_lifecycleLock)
                {
                    if (_disposed || _isStopping ||
                        (_cts is null && _pollTasks.Length == 0 && _hardwareReader is null))
                    {
                        return;
                    }
                }
            }

            if (TryRecoverHardwareReaderForMissingGpu())
            {
                TryPublishRecoveredGpuUsageSnapshot();
            }
        }

        /// <summary>
        /// Repeats the poll's GPU decisions on fresh reader and task-manager data, in the same
        /// order: usage source, identity source, then identity fallbacks. Only usage, identity and
        /// name are published.
        /// </summary>
        void TryPublishRecoveredGpuUsageSnapshot()
        {
            HardwarePollingRequirements requirements = ReadPollingRequirements();
            if (!requirements.GpuUsage ||
                !HasConfiguredGpuDeviceSelection(_hardwareReaderPreferences) ||
                _isStopping ||
                _disposed)
            {
                return;
            }

            HardwareReaderTelemetrySnapshot hardwareTelemetry =
                ReadHardwareReaderTelemetrySnapshot(requirements);
            GpuTaskManagerSelectionResult taskManagerTelemetry =
                ShouldUseGpuTaskManagerFallback(requirements, hardwareTelemetry)
                    ? ReadTaskManagerGpuTelemetry()
                    : GpuTaskManagerSelectionResult.Unmapped;
            bool taskManagerGpuUsageAvailable =
                TryCreateGpuTaskManagerUsageReading(
                    taskManagerTelemetry,
                    out float taskManagerGpuUsagePercent);
            PreferredGpuPolicy preferredGpuPolicy = CreateRuntimeHardwareReaderPreferences(_hardwareReaderPreferences).PreferredGpuPolicy;
            bool useTaskManagerGpuUsage =
                ShouldUseTaskManagerGpuUsage(
                    preferredGpuPolicy,
                    hardwareTelemetry,
                    taskManagerTelemetry,
                    taskManagerGpuUsageAvailable,
                    taskManagerGpuUsagePercent);
            bool useTaskManagerGpuIdentity =
                ShouldUseTaskManagerGpuIdentity(
                    preferredGpuPolicy,
                    hardwareTelemetry,
                    taskManagerTelemetry,
                    useTaskManagerGpuUsage,
                    taskManagerGpuUsagePercent);

            // Identity precedence: the switched task-manager identity, then the matched Windows
            // identity of the same GPU, then, when the reader has none, any mapped task-manager
            // adapter, then a DXGI or WMI lookup.
            SelectedGpuIdentity effectiveSelectedGpu = hardwareTelemetry.SelectedGpu;
            string effectiveGpuName = hardwareTelemetry.GpuName;
            if (useTaskManagerGpuIdentity)
            {
                effectiveSelectedGpu = taskManagerTelemetry.SelectedGpu;
                effectiveGpuName = ResolveGpuName(effectiveSelectedGpu);
            }
            else if (TryUseMatchedWindowsGpuIdentity(
                         hardwareTelemetry.SelectedGpu,
                         taskManagerTelemetry,
                         out SelectedGpuIdentity matchedWindowsGpu))
            {
                effectiveSelectedGpu = matchedWindowsGpu;
                effectiveGpuName = ResolveGpuName(effectiveSelectedGpu);
            }
            else if (!effectiveSelectedGpu.IsKnown)
            {
                if (taskManagerTelemetry.HasSelectedAdapter)
                {
                    effectiveSelectedGpu = taskManagerTelemetry.SelectedGpu;
                    effectiveGpuName = ResolveGpuName(effectiveSelectedGpu);
                }
                else if (TryReadIndependentGpuIdentity(out SelectedGpuIdentity independentGpu))
                {
                    effectiveSelectedGpu = independentGpu;
                    effectiveGpuName = ResolveGpuName(effectiveSelectedGpu);
                }
            }

            // If usage is still unavailable, a warning event is recorded and nothing is published,
            // so the previous snapshot values remain.
            bool gpuUsageAvailable = useTaskManagerGpuUsage || hardwareTelemetry.GpuUsageAvailable;
            if (!gpuUsageAvailable)
            {
                RecordHardwareReaderEvent(
                    DiagnosticsEventLevel.Warning,
                    "RecoveredUsageUnavailable",
                    "GPU usage remained unavailable after hardware reader recovery.");
                return;
            }

            float effectiveGpuUsage = useTaskManagerGpuUsage
                ? taskManagerGpuUsagePercent
                : hardwareTelemetry.GpuUsagePercent;

            // Written together under _snapshotLock, so readers of the snapshot do not see the new
            // usage paired with an old identity. Memory fields are set to 0 because this path has
            // no memory reading.
            lock (_snapshotLock)
            {
                GpuAvailable = true;
                GpuUsage = effectiveGpuUsage;
                GpuMemUsedMB = 0f;
                GpuMemTotalMB = 0f;
                SelectedGpu = effectiveSelectedGpu;
                GpuName = effectiveGpuName;
            }

            RecordHardwareReaderEvent(
                DiagnosticsEventLevel.Info,
                "RecoveredUsagePublished",
                "GPU usage was published after hardware reader recovery.");
        }
    }
}
