/*
 * Holds the small value types that HardwareMonitorService uses when choosing a GPU to report. They
 * cover an adapter's identity with its software flag, the result of a selection, candidates for
 * live selection and for legacy migration, and a legacy identity that can say whether it holds any
 * usable data.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using ResourceRadar.Hardware;

namespace ResourceRadar;

public sealed partial class HardwareMonitorService : IDisposable
{
    internal readonly partial record struct HardwareReaderTelemetrySnapshot;

    /// <summary>
    /// Passes the identity's fields through, replacing a null display name or vendor with an empty
    /// string so callers never see null text.
    /// </summary>
    internal readonly record struct GpuTaskManagerAdapterInfo(
        SelectedGpuIdentity Identity,
        bool IsSoftware)
    {
        public string Description => Identity.DisplayName ?? string.Empty;

        public GpuHardwareType HardwareType => Identity.HardwareType;

        public bool IsIntegrated => Identity.IsIntegrated;

        public bool IsDiscrete => Identity.IsDiscrete;

        public string Vendor => Identity.Vendor ?? string.Empty;
    }

    internal readonly record struct GpuTaskManagerSelectionResult
    {
        /// <summary>
        /// Shared result for when no adapter was mapped: both flags are false, the identity is
        /// empty and every reading is zero.
        /// </summary>
        public static GpuTaskManagerSelectionResult Unmapped { get; } = new(false, false, SelectedGpuIdentity.Empty, 0f, 0d, 0d);

        /// <summary>
        /// Uses hasSelectedAdapter for both flags, so a selected adapter is assumed to come with a
        /// usage sample.
        /// </summary>
        public GpuTaskManagerSelectionResult(
            bool hasSelectedAdapter,
            SelectedGpuIdentity selectedGpu,
            float usagePercent,
            double dedicatedUsageBytes,
            double dedicatedBudgetBytes)
            : this(hasSelectedAdapter, hasSelectedAdapter, selectedGpu, usagePercent, dedicatedUsageBytes, dedicatedBudgetBytes)
        {
        }

        /// <summary>
        /// Lets a caller mark an adapter as selected without a usage sample, so a zero UsagePercent
        /// is not read as a real reading.
        /// </summary>
        public GpuTaskManagerSelectionResult(
            bool hasSelectedAdapter,
            bool hasUsageSample,
            SelectedGpuIdentity selectedGpu,
            float usagePercent,
            double dedicatedUsageBytes,
            double dedicatedBudgetBytes)
        {
            HasSelectedAdapter = hasSelectedAdapter;
            HasUsageSample = hasUsageSample;
            SelectedGpu = selectedGpu;
            UsagePercent = usagePercent;
            DedicatedUsageBytes = dedicatedUsageBytes;
            DedicatedBudgetBytes = dedicatedBudgetBytes;
        }

        public bool HasSelectedAdapter { get; }

        public bool HasUsageSample { get; }

        public SelectedGpuIdentity SelectedGpu { get; }

        public float UsagePercent { get; }

        public double DedicatedUsageBytes { get; }

        public double DedicatedBudgetBytes { get; }

        /// <summary>
        /// Builds a new key from the identity's LUID parts and physical index on every read.
        /// </summary>
        public GpuAdapterKey AdapterKey =>
            new(
                SelectedGpu.AdapterKey.LuidLow,
                SelectedGpu.AdapterKey.LuidHigh,
                SelectedGpu.AdapterKey.PhysicalIndex);
    }

    /// <summary>
    /// UsagePercent is nullable, so a candidate can exist without a usage reading.
    /// </summary>
    private readonly record struct GpuTaskManagerSelectionCandidate(
        GpuAdapterKey AdapterKey,
        SelectedGpuIdentity Identity,
        float? UsagePercent);

    private readonly record struct LegacyGpuMigrationCandidate(
        WindowsGpuAdapterId AdapterId,
        int TotalScore,
        int NameScore);

    private readonly partial record struct LegacyGpuSelectionIdentity(
        GpuHardwareType HardwareType,
        string Vendor,
        bool IsIntegrated,
        bool IsDiscrete,
        string NormalizedName)
    {
        /// <summary>
        /// True if any of the type, vendor or name is set; a record with only the integrated or
        /// discrete flags counts as unknown.
        /// </summary>
        public bool IsKnown =>
            HardwareType != GpuHardwareType.Unknown ||
            !string.IsNullOrWhiteSpace(Vendor) ||
            !string.IsNullOrWhiteSpace(NormalizedName);
    }

}
