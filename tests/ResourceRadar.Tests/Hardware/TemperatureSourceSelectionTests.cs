/*
 * Covers how temperature sources are chosen. Tests check CPU vendor detection and vendor-specific
 * preference among named candidates, plus the motherboard fallback. Other tests check how
 * LibreHardwareMonitor CPU and GPU candidates are sorted into physical domains with reject
 * reasons, the rules that decide whether a manually chosen sensor is publishable, and the
 * HardwareReader freshness guard that carries a manual CPU reading across one missed read.
 */
using ResourceRadar.Hardware;
using Xunit;

namespace ResourceRadar.Tests.Hardware;

public sealed class TemperatureSourceSelectionTests
{
    [Fact]
    public void CpuResolverPicksTheVendorsBestPlausibleSensor()
    {
        // The Intel list mixes a GPU sensor, a 200 °C package reading and several core sensors.
        // The expected pick is "Core Max" with High confidence and reason "core-max", ahead of
        // "Core Average", "Core #1" and the package.
        CpuTemperatureCandidate[] intel =
        [
            new("Core Average", 50f), new("GPU Core", 70f), new("Core #1", 65f), new("CPU Package", 200f), new("Core Max", 66f)
        ];
        Assert.Equal(CpuVendor.Intel, CpuTemperaturePreferenceResolver.DetectVendor("Intel Core i7-12700H"));
        Assert.True(CpuTemperaturePreferenceResolver.TrySelectBestCandidate(CpuVendor.Intel, intel, out var selected, out var confidence, out var reason));
        Assert.Equal(("Core Max", TemperatureConfidence.High, "core-max"), (selected.Name, confidence, reason));

        // For AMD, "Tccd1" wins with reason "tccd" over both Tctl-style names. A list holding only
        // "Tctl" returns false with "no-match", so Tctl alone is never accepted here.
        CpuTemperatureCandidate[] amd = [new("Tctl", 80f), new("Core (Tctl/Tdie)", 70f), new("Tccd1", 68f), new("SoC", 50f)];
        Assert.Equal(CpuVendor.Amd, CpuTemperaturePreferenceResolver.DetectVendor("AMD Ryzen 7 7840U"));
        Assert.True(CpuTemperaturePreferenceResolver.TrySelectBestCandidate(CpuVendor.Amd, amd, out selected, out _, out reason));
        Assert.Equal(("Tccd1", "tccd"), (selected.Name, reason));
        Assert.False(CpuTemperaturePreferenceResolver.TrySelectBestCandidate(CpuVendor.Amd, [new("Tctl", 80f)], out _, out _, out reason));
        Assert.Equal("no-match", reason);

        // From motherboard sensors, "PECI 0" is preferred over the generic "CPU" and "Motherboard"
        // names, with Medium confidence and reason "cpu-peci".
        Assert.True(CpuTemperaturePreferenceResolver.TrySelectBestMotherboardFallbackCandidate(
            [new("Motherboard", 35f), new("CPU", 55f), new("PECI 0", 57f)], out selected, out confidence, out reason));
        Assert.Equal(("PECI 0", TemperatureConfidence.Medium, "cpu-peci"), (selected.Name, confidence, reason));
    }

    [Fact]
    public void ClassifierRecordsDomainsAndRejectReasons()
    {
        // "CPU Package" is selected in the CpuPackage domain. Rejections keep input order:
        // "Distance to TjMax" is an unsupported domain, and the NaN core value is invalid.
        HardwareTemperatureSelectionResult cpu = HardwareTemperatureCandidateClassifier.CreateLhmCpuSelectionResult(
            CpuVendor.Intel,
            [new("CPU Package", 61f), new("Distance to TjMax", 39f), new("Core #2", float.NaN)]);
        Assert.Equal(HardwareTemperaturePhysicalDomain.CpuPackage, cpu.SelectedCandidate!.Value.PhysicalDomain);
        Assert.Equal(
            [HardwareTemperatureRejectReason.UnsupportedDomain, HardwareTemperatureRejectReason.InvalidValue],
            cpu.RejectedCandidates.Select(candidate => candidate.RejectReason));

        // In fallback mode, a plain "CPU" sensor maps to CpuMotherboardFallback, is marked coarse,
        // and gets Medium confidence even though the vendor is Unknown.
        HardwareTemperatureSelectionResult fallback = HardwareTemperatureCandidateClassifier.CreateLhmCpuSelectionResult(
            CpuVendor.Unknown,
            [new("CPU", 52f)],
            isMotherboardFallback: true);
        Assert.Equal(
            (HardwareTemperaturePhysicalDomain.CpuMotherboardFallback, TemperatureConfidence.Medium, true),
            (fallback.SelectedCandidate!.Value.PhysicalDomain, fallback.SelectedCandidate.Value.Confidence, fallback.SelectedCandidate.Value.IsCoarse));

        // Only "GPU Core" is selected. In input order, memory junction and hot spot are rejected
        // as unsupported domains, and the bare "Temperature" name is rejected as ambiguous.
        HardwareTemperatureSelectionResult gpu = HardwareTemperatureCandidateClassifier.CreateLhmGpuSelectionResult(
            [new("GPU Memory Junction", 90f), new("Temperature", 60f), new("GPU Core", 58f), new("GPU Hot Spot", 71f)]);
        Assert.Equal("GPU Core", gpu.SelectedCandidate!.Value.Name);
        Assert.Equal(
            [HardwareTemperatureRejectReason.UnsupportedDomain, HardwareTemperatureRejectReason.AmbiguousDomain, HardwareTemperatureRejectReason.UnsupportedDomain],
            gpu.RejectedCandidates.Select(candidate => candidate.RejectReason));
    }

    [Fact]
    public void ManualSelectionIsPublishableOnlyForAnEligibleCurrentSensorOfTheSelectedGpu()
    {
        var gpu = new SelectedGpuIdentity { StableId = "gpu-0", DisplayName = "NVIDIA GeForce RTX 3060", IsDiscrete = true };
        // The local helper builds a manual GPU selection with a fixed LibreHardwareMonitor
        // identity. By default the value is current, the RTX GPU above is selected and the sensor
        // still matches. A default(SelectedGpuIdentity) argument is replaced by that GPU, so each
        // case below changes exactly one input.
        HardwareTemperatureSensorSelection Manual(
            HardwareTemperaturePhysicalDomain domain,
            float? value,
            HardwareTemperatureSensorCacheState cache = HardwareTemperatureSensorCacheState.Current,
            SelectedGpuIdentity selectedGpu = default,
            bool stillMatches = true) =>
            HardwareTemperatureSensorSelection.CreateManual(
                HardwareTemperatureMetricKind.GpuTemperature,
                new HardwareTemperatureSensorIdentity(
                    HardwareTemperatureProviderKind.LibreHardwareMonitor, "GpuNvidia", "/gpu-nvidia/0", "RTX 3060",
                    "/gpu-nvidia/0", string.Empty, "/gpu-nvidia/0/temperature/0", "GPU Core", "Temperature", string.Empty, 0),
                domain,
                TemperatureConfidence.High,
                hasCurrentValue: true,
                value,
                DateTime.UtcNow,
                cache,
                selectedGpu == default ? gpu : selectedGpu,
                stillMatches);

        HardwareTemperatureSensorSelection publishable = Manual(HardwareTemperaturePhysicalDomain.GpuCore, 58f);
        Assert.True(publishable.IsManualPublishable);
        // The stable key is checked against a GPU identity: the same GPU gives false, and the same
        // GPU with another StableId gives true.
        Assert.False(HardwareTemperatureSensorSelection.HasDifferentSelectedGpuKey(publishable.StableSensorKey, gpu));
        Assert.True(HardwareTemperatureSensorSelection.HasDifferentSelectedGpuKey(publishable.StableSensorKey, gpu with { StableId = "gpu-1" }));

        // Starting from the publishable case, each change maps to one failure. An empty GPU gives
        // GpuSelectionMissing and stillMatches false gives GpuSelectionMismatch. A memory-domain
        // sensor becomes DomainIneligible with None confidence. Cached and Stale values, a null
        // value, and 150 °C each have their own reason.
        Assert.Equal(HardwareTemperatureManualFailureReason.GpuSelectionMissing,
            Manual(HardwareTemperaturePhysicalDomain.GpuCore, 58f, selectedGpu: SelectedGpuIdentity.Empty with { DisplayName = "" }).ManualFailureReason);
        Assert.Equal(HardwareTemperatureManualFailureReason.GpuSelectionMismatch,
            Manual(HardwareTemperaturePhysicalDomain.GpuCore, 58f, stillMatches: false).ManualFailureReason);
        HardwareTemperatureSensorSelection memory = Manual(HardwareTemperaturePhysicalDomain.GpuMemory, 80f);
        Assert.Equal((HardwareTemperatureSensorSelectionState.DomainIneligible, TemperatureConfidence.None), (memory.State, memory.Confidence));
        Assert.Equal(HardwareTemperatureManualFailureReason.CachedValue,
            Manual(HardwareTemperaturePhysicalDomain.GpuCore, 58f, HardwareTemperatureSensorCacheState.Cached).ManualFailureReason);
        Assert.Equal(HardwareTemperatureManualFailureReason.StaleValue,
            Manual(HardwareTemperaturePhysicalDomain.GpuCore, 58f, HardwareTemperatureSensorCacheState.Stale).ManualFailureReason);
        Assert.Equal(HardwareTemperatureManualFailureReason.NullValue, Manual(HardwareTemperaturePhysicalDomain.GpuCore, null).ManualFailureReason);
        Assert.Equal(HardwareTemperatureManualFailureReason.InvalidValue, Manual(HardwareTemperaturePhysicalDomain.GpuCore, 150f).ManualFailureReason);

        // Both copies of the duplicated selection are marked DuplicateStableKey, not just the
        // second one.
        IReadOnlyList<HardwareTemperatureSensorSelection> marked =
            HardwareTemperatureSensorSelection.MarkDuplicateStableKeys([publishable, publishable]);
        Assert.All(marked, selection => Assert.Equal(HardwareTemperatureManualFailureReason.DuplicateStableKey, selection.ManualFailureReason));
        // A manual selection built only from a key, with no live sensor behind it, reports
        // SensorMissing.
        Assert.Equal(HardwareTemperatureManualFailureReason.SensorMissing,
            HardwareTemperatureSensorSelection.CreateMissingManualSelection(HardwareTemperatureMetricKind.CpuTemperature, "rr-temp-v1|x").ManualFailureReason);
    }

    [Fact]
    public void ManualSensorKeepsItsLastValueThroughOneMissedRead()
    {
        // A real HardwareReader is needed because the freshness guard keeps its last-value state
        // in the reader instance across calls.
        using var reader = new HardwareReader();
        HardwareTemperatureSensorSelection Read(bool hasValue) => HardwareTemperatureSensorSelection.CreateManual(
            HardwareTemperatureMetricKind.CpuTemperature,
            new HardwareTemperatureSensorIdentity(
                HardwareTemperatureProviderKind.LibreHardwareMonitor, "Cpu", "/intelcpu/0", "Intel Core i7",
                "/intelcpu/0", string.Empty, "/intelcpu/0/temperature/0", "CPU Package", "Temperature", string.Empty, 0),
            HardwareTemperaturePhysicalDomain.CpuPackage,
            TemperatureConfidence.High,
            hasValue,
            hasValue ? 61f : null,
            DateTime.UtcNow,
            HardwareTemperatureSensorCacheState.Current);
        // The key comes from a reading that has a value; the same key is reused for every Apply,
        // so all calls refer to one sensor.
        string key = Read(true).StableSensorKey;
        // Each Apply resolves the selection from a single new read, then passes it through the
        // guard at the current time.
        HardwareReader.CpuManualTemperatureResolution Apply(bool hasValue) => reader.ApplyCpuManualTemperatureFreshnessGuard(
            key, HardwareReader.ResolveCpuManualTemperatureSelection(key, [Read(hasValue)]), DateTime.UtcNow);

        Assert.True(Apply(true).IsAvailable);
        HardwareReader.CpuManualTemperatureResolution missed = Apply(false);
        // Sequence: a read with a value gives available. The first missed read still reports
        // available with the last value, 61 °C. A second consecutive miss reports unavailable.
        Assert.Equal((true, 61f), (missed.IsAvailable, missed.TemperatureC));
        Assert.False(Apply(false).IsAvailable);
    }
}
