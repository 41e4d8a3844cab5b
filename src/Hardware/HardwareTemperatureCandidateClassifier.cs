/*
 * Turns raw LibreHardwareMonitor CPU and GPU temperature readings into classified candidates and
 * picks one reading per device. Each reading is first checked for a plausible value. It is then
 * mapped to a physical domain from its sensor name (plus its context name for GPUs) and given a
 * confidence and, when unusable, a reject reason. CPU readings are scored by
 * CpuTemperaturePreferenceResolver, which also picks the best one; that pick is matched back to
 * its classified form. GPU selection takes the first unrejected reading in input order. The
 * manual-selection helpers reuse the same domain classifiers to decide whether a user-chosen
 * sensor fits a CPU or GPU metric, and the class keeps no state of its own.
 */
using ResourceRadar.Hardware;

namespace ResourceRadar.Hardware;

/// <summary>
/// One classified reading: rejected readings still carry their name, value and best-guess domain,
/// so callers can show why a sensor was skipped.
/// </summary>
internal readonly record struct HardwareTemperatureCandidate(
    string Name,
    float? TemperatureC,
    string ContextName,
    HardwareTemperatureProviderKind ProviderKind,
    HardwareTemperaturePhysicalDomain PhysicalDomain,
    TemperatureConfidence Confidence,
    bool IsCoarse,
    DateTime? TimestampUtc,
    HardwareTemperatureRejectReason RejectReason)
{
    public bool HasTimestamp => TimestampUtc.HasValue;

    public bool IsRejected => RejectReason != HardwareTemperatureRejectReason.None;

    /// <summary>
    /// Joins context and sensor name the same way the GPU classifier does, so this is the string
    /// that GPU domain matching actually saw.
    /// </summary>
    public string SelectionName => HardwareTemperatureCandidateClassifier.GetSensorSelectionName(Name, ContextName);
}

/// <summary>
/// Candidates holds every classified reading, rejected ones included; RejectedCandidates is the
/// subset with a reject reason, and SelectedCandidate is null when nothing usable was chosen.
/// </summary>
internal sealed record HardwareTemperatureSelectionResult(
    HardwareTemperatureCandidate? SelectedCandidate,
    IReadOnlyList<HardwareTemperatureCandidate> Candidates,
    IReadOnlyList<HardwareTemperatureCandidate> RejectedCandidates)
{
    public bool HasSelectedCandidate => SelectedCandidate is not null;
}

internal static class HardwareTemperatureCandidateClassifier
{
    /// <summary>
    /// CPU readings never carry a context name, so domains come from the sensor name alone;
    /// IsCoarse mirrors isMotherboardFallback for every outcome, rejected or not.
    /// </summary>
    internal static HardwareTemperatureCandidate ClassifyLhmCpuCandidate(
        CpuVendor vendor,
        CpuTemperatureCandidate candidate,
        bool isMotherboardFallback,
        DateTime? timestampUtc = null)
    {
        // An out-of-range value is rejected before scoring, so the resolver is never asked about
        // readings such as 0 or NaN.
        if (!IsPlausibleTemperature(candidate.TemperatureC))
        {
            return CreateRejectedCandidate(
                candidate.Name,
                candidate.TemperatureC,
                contextName: string.Empty,
                ClassifyCpuDomain(candidate.Name),
                isMotherboardFallback,
                timestampUtc,
                HardwareTemperatureRejectReason.InvalidValue);
        }

        // The fallback path scores against motherboard-style sensor names and ignores the vendor;
        // a failed score means the name is not one the resolver accepts for this path.
        if (isMotherboardFallback
            ? !CpuTemperaturePreferenceResolver.TryScoreMotherboardFallbackCandidate(candidate.Name, out _, out var resolvedConfidence, out var fallbackReason)
            : !CpuTemperaturePreferenceResolver.TryScoreCandidate(vendor, candidate.Name, out _, out resolvedConfidence, out fallbackReason))
        {
            return CreateRejectedCandidate(
                candidate.Name,
                candidate.TemperatureC,
                contextName: string.Empty,
                ClassifyCpuDomain(candidate.Name),
                isMotherboardFallback,
                timestampUtc,
                HardwareTemperatureRejectReason.UnsupportedDomain);
        }

        // On the normal path the domain comes from the resolver's reason string rather than from
        // ClassifyCpuDomain, so both must agree on names for rejected and accepted readings to
        // line up.
        var classification = isMotherboardFallback
            ? HardwareTemperaturePhysicalDomain.CpuMotherboardFallback
            : MapCpuReasonToDomain(fallbackReason!);
        var confidence = ResolveCpuConfidence(resolvedConfidence, isMotherboardFallback);

        return new HardwareTemperatureCandidate(
            Name: candidate.Name,
            TemperatureC: candidate.TemperatureC,
            ContextName: string.Empty,
            ProviderKind: HardwareTemperatureProviderKind.LibreHardwareMonitor,
            PhysicalDomain: classification,
            Confidence: confidence,
            IsCoarse: isMotherboardFallback,
            TimestampUtc: timestampUtc,
            RejectReason: HardwareTemperatureRejectReason.None);
    }

    /// <summary>
    /// Classification and selection run separately: every reading is classified here, but the
    /// choice of best reading is left to the resolver working on the raw list.
    /// </summary>
    internal static HardwareTemperatureSelectionResult CreateLhmCpuSelectionResult(
        CpuVendor vendor,
        IReadOnlyList<CpuTemperatureCandidate> candidates,
        bool isMotherboardFallback = false,
        DateTime? timestampUtc = null)
    {
        var classifiedCandidates = new List<HardwareTemperatureCandidate>(candidates.Count);
        var rejectedCandidates = new List<HardwareTemperatureCandidate>();

        for (int i = 0; i < candidates.Count; i++)
        {
            var classified = ClassifyLhmCpuCandidate(vendor, candidates[i], isMotherboardFallback, timestampUtc);
            classifiedCandidates.Add(classified);
            if (classified.IsRejected)
            {
                rejectedCandidates.Add(classified);
            }
        }

        HardwareTemperatureCandidate? selectedCandidate = null;
        // If the resolver picks a reading whose classified form was rejected, or picks nothing,
        // SelectedCandidate stays null.
        if (isMotherboardFallback
            ? CpuTemperaturePreferenceResolver.TrySelectBestMotherboardFallbackCandidate(candidates, out var selectedFallback, out _, out _)
            : CpuTemperaturePreferenceResolver.TrySelectBestCandidate(vendor, candidates, out selectedFallback, out _, out _))
        {
            selectedCandidate = FindSelectedCandidate(classifiedCandidates, selectedFallback);
        }

        return new HardwareTemperatureSelectionResult(
            selectedCandidate,
            classifiedCandidates.ToArray(),
            rejectedCandidates.ToArray());
    }

    /// <summary>
    /// Unlike the CPU path, nothing outside this file is consulted: the domain decides both
    /// confidence and rejection. For example, context "GPU" with name "Memory Junction" becomes
    /// "gpu memory junction", which maps to GpuMemory and is rejected as UnsupportedDomain.
    /// </summary>
    internal static HardwareTemperatureCandidate ClassifyLhmGpuCandidate(
        HardwareReader.GpuTemperatureCandidate candidate,
        DateTime? timestampUtc = null)
    {
        var selectionName = GetSensorSelectionName(candidate.Name, candidate.ContextName);

        if (!IsPlausibleTemperature(candidate.TemperatureC))
        {
            return CreateRejectedCandidate(
                candidate.Name,
                candidate.TemperatureC,
                candidate.ContextName,
                ClassifyGpuDomain(selectionName),
                isCoarse: false,
                timestampUtc,
                HardwareTemperatureRejectReason.InvalidValue);
        }

        var domain = ClassifyGpuDomain(selectionName);
        var isPrimary = IsDefaultGpuTemperatureDomain(domain);

        return new HardwareTemperatureCandidate(
            Name: candidate.Name,
            TemperatureC: candidate.TemperatureC,
            ContextName: candidate.ContextName,
            ProviderKind: HardwareTemperatureProviderKind.LibreHardwareMonitor,
            PhysicalDomain: domain,
            Confidence: isPrimary ? TemperatureConfidence.High : TemperatureConfidence.None,
            IsCoarse: false,
            TimestampUtc: timestampUtc,
            RejectReason: isPrimary ? HardwareTemperatureRejectReason.None : ResolveGpuRejectReason(domain));
    }

    /// <summary>
    /// The first unrejected reading in input order wins, so callers control priority through list
    /// order; a later GpuCore reading never replaces an earlier GpuEdge one.
    /// </summary>
    internal static HardwareTemperatureSelectionResult CreateLhmGpuSelectionResult(
        IReadOnlyList<HardwareReader.GpuTemperatureCandidate> candidates,
        DateTime? timestampUtc = null)
    {
        var classifiedCandidates = new List<HardwareTemperatureCandidate>(candidates.Count);
        var rejectedCandidates = new List<HardwareTemperatureCandidate>();
        HardwareTemperatureCandidate? selectedCandidate = null;

        for (int i = 0; i < candidates.Count; i++)
        {
            var classified = ClassifyLhmGpuCandidate(candidates[i], timestampUtc);
            classifiedCandidates.Add(classified);

            if (classified.IsRejected)
            {
                rejectedCandidates.Add(classified);
                continue;
            }

            selectedCandidate ??= classified;
        }

        return new HardwareTemperatureSelectionResult(
            selectedCandidate,
            classifiedCandidates.ToArray(),
            rejectedCandidates.ToArray());
    }

    /// <summary>
    /// Blank context gives the name (null becomes empty); blank name gives the context; otherwise
    /// the two are joined with one space, e.g. "GPU" and "Hot Spot" give "GPU Hot Spot".
    /// </summary>
    internal static string GetSensorSelectionName(string name, string contextName)
    {
        if (string.IsNullOrWhiteSpace(contextName))
        {
            return name ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return contextName;
        }

        return contextName + " " + name;
    }

    /// <summary>
    /// A CPU metric whose combined name mentions gpu, graphics or igpu is classified as a GPU
    /// domain, which IsManualLhmTemperatureDomainEligible then refuses for CPU; other CPU sensors
    /// are judged by their own name, without the context.
    /// </summary>
    internal static HardwareTemperaturePhysicalDomain ClassifyManualLhmTemperatureDomain(
        HardwareTemperatureMetricKind metricKind,
        string sensorName,
        string contextName)
    {
        var selectionName = GetSensorSelectionName(sensorName, contextName);
        return metricKind switch
        {
            HardwareTemperatureMetricKind.CpuTemperature when ContainsAny(selectionName, "gpu", "graphics", "igpu") =>
                ClassifyGpuDomain(selectionName),
            HardwareTemperatureMetricKind.CpuTemperature =>
                ClassifyCpuDomain(sensorName),
            HardwareTemperatureMetricKind.GpuTemperature =>
                ClassifyGpuDomain(selectionName),
            _ => HardwareTemperaturePhysicalDomain.Unknown
        };
    }

    /// <summary>
    /// Any metric kind other than CPU or GPU temperature is never eligible.
    /// </summary>
    internal static bool IsManualLhmTemperatureDomainEligible(
        HardwareTemperatureMetricKind metricKind,
        HardwareTemperaturePhysicalDomain domain)
    {
        return metricKind switch
        {
            HardwareTemperatureMetricKind.CpuTemperature =>
                domain is HardwareTemperaturePhysicalDomain.CpuPackage
                    or HardwareTemperaturePhysicalDomain.CpuDie
                    or HardwareTemperaturePhysicalDomain.CpuCore
                    or HardwareTemperaturePhysicalDomain.CpuCoreMax
                    or HardwareTemperaturePhysicalDomain.CpuMotherboardFallback,
            HardwareTemperatureMetricKind.GpuTemperature =>
                IsDefaultGpuTemperatureDomain(domain),
            _ => false
        };
    }

    private static HardwareTemperatureCandidate CreateRejectedCandidate(
        string name,
        float? temperatureC,
        string contextName,
        HardwareTemperaturePhysicalDomain domain,
        bool isCoarse,
        DateTime? timestampUtc,
        HardwareTemperatureRejectReason rejectReason)
    {
        return new HardwareTemperatureCandidate(
            Name: name,
            TemperatureC: temperatureC,
            ContextName: contextName,
            ProviderKind: HardwareTemperatureProviderKind.LibreHardwareMonitor,
            PhysicalDomain: domain,
            Confidence: TemperatureConfidence.None,
            IsCoarse: isCoarse,
            TimestampUtc: timestampUtc,
            RejectReason: rejectReason);
    }

    /// <summary>
    /// Matches on exact ordinal name and equal temperature; with duplicate name and value pairs the
    /// first unrejected one in list order is returned.
    /// </summary>
    private static HardwareTemperatureCandidate? FindSelectedCandidate(
        IReadOnlyList<HardwareTemperatureCandidate> classifiedCandidates,
        CpuTemperatureCandidate selected)
    {
        for (int i = 0; i < classifiedCandidates.Count; i++)
        {
            var candidate = classifiedCandidates[i];
            if (!candidate.IsRejected
                && string.Equals(candidate.Name, selected.Name, StringComparison.Ordinal)
                && candidate.TemperatureC.HasValue
                && candidate.TemperatureC.Value.Equals(selected.TemperatureC))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Fallback readings the resolver accepted are always reported as Medium, whatever confidence
    /// it gave; None passes through unchanged.
    /// </summary>
    private static TemperatureConfidence ResolveCpuConfidence(
        TemperatureConfidence confidence,
        bool isMotherboardFallback)
    {
        if (!isMotherboardFallback || confidence == TemperatureConfidence.None)
        {
            return confidence;
        }

        return TemperatureConfidence.Medium;
    }

    /// <summary>
    /// The reason strings come from the resolver's normal scoring path; any string not listed maps
    /// to Unknown.
    /// </summary>
    private static HardwareTemperaturePhysicalDomain MapCpuReasonToDomain(string reason)
    {
        return reason switch
        {
            "cpu-package" => HardwareTemperaturePhysicalDomain.CpuPackage,
            "tdie" => HardwareTemperaturePhysicalDomain.CpuDie,
            "tctl-tdie" => HardwareTemperaturePhysicalDomain.CpuDie,
            "tccd" => HardwareTemperaturePhysicalDomain.CpuDie,
            "core-max" => HardwareTemperaturePhysicalDomain.CpuCoreMax,
            "cpu-core" => HardwareTemperaturePhysicalDomain.CpuCore,
            "core-average" => HardwareTemperaturePhysicalDomain.CpuCore,
            _ => HardwareTemperaturePhysicalDomain.Unknown
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins, so reordering them changes results. GPU
    /// words go first. PECI and TSI names go next, ahead of the exclusion list. Broad exclusions
    /// such as "board" or "power" then stop names like "CPU Power" from reaching the "cpu"
    /// catch-all at the end. For example, "Core (Tctl/Tdie)" misses every exclusion and lands on
    /// CpuDie, and plain "CPU" lands on CpuMotherboardFallback.
    /// </summary>
    private static HardwareTemperaturePhysicalDomain ClassifyCpuDomain(string name)
    {
        var normalized = Normalize(name);

        if (ContainsAny(normalized, "gpu", "graphics", "igpu"))
        {
            return ClassifyGpuDomain(normalized);
        }

        if (ContainsAny(normalized, "peci", "tsi"))
        {
            return HardwareTemperaturePhysicalDomain.CpuMotherboardFallback;
        }

        if (ContainsAny(
            normalized,
            "distance to tjmax",
            "memory",
            "dimm",
            "vram",
            "hbm",
            "vrm",
            "mos",
            "hot spot",
            "hotspot",
            "junction",
            "nvidia",
            "geforce",
            "radeon",
            "pch",
            "chipset",
            "storage",
            "fan",
            "voltage",
            "power",
            "load",
            "clock",
            "socket",
            "cputin",
            "tmpin",
            "motherboard",
            "mainboard",
            "system",
            "ambient",
            "board",
            "aux",
            "coolant",
            "liquid",
            "water",
            "temperature #",
            "temp #",
            "acpi",
            "wmi",
            "ec",
            "smbus",
            "super i/o",
            "iod",
            "soc"))
        {
            return HardwareTemperaturePhysicalDomain.Unknown;
        }

        // Only an exact "package" or a name containing "cpu package" counts, so names that merely
        // contain "package" elsewhere are not treated as package readings.
        if (string.Equals(normalized, "package", StringComparison.Ordinal)
            || ContainsAny(normalized, "cpu package"))
        {
            return HardwareTemperaturePhysicalDomain.CpuPackage;
        }

        if (ContainsAny(normalized, "tccd")
            || (ContainsAny(normalized, "ccd") && ContainsAny(normalized, "tdie"))
            || ContainsAny(normalized, "tdie", "tctl/tdie", "tcase"))
        {
            return HardwareTemperaturePhysicalDomain.CpuDie;
        }

        if (ContainsAny(normalized, "core max"))
        {
            return HardwareTemperaturePhysicalDomain.CpuCoreMax;
        }

        if (ContainsAny(normalized, "cpu core", "core #", "p-core #", "e-core #"))
        {
            return HardwareTemperaturePhysicalDomain.CpuCore;
        }

        if (ContainsAny(normalized, "peci", "cpu"))
        {
            return HardwareTemperaturePhysicalDomain.CpuMotherboardFallback;
        }

        return HardwareTemperaturePhysicalDomain.Unknown;
    }

    /// <summary>
    /// Order matters here too: memory, VRM, board, power, fan, load and clock come before hotspot
    /// and junction, so "Memory Junction" is GpuMemory. The bare word "core" is tried last, after
    /// edge, so "Core Edge" is GpuEdge.
    /// </summary>
    private static HardwareTemperaturePhysicalDomain ClassifyGpuDomain(string selectionName)
    {
        var normalized = Normalize(selectionName);

        if (ContainsAny(normalized, "memory", "vram", "hbm"))
        {
            return HardwareTemperaturePhysicalDomain.GpuMemory;
        }

        if (ContainsAny(normalized, "vrm", "mos"))
        {
            return HardwareTemperaturePhysicalDomain.GpuVrm;
        }

        if (ContainsAny(normalized, "board", "intake"))
        {
            return HardwareTemperaturePhysicalDomain.GpuBoard;
        }

        if (ContainsAny(normalized, "power"))
        {
            return HardwareTemperaturePhysicalDomain.GpuPower;
        }

        if (ContainsAny(normalized, "fan"))
        {
            return HardwareTemperaturePhysicalDomain.GpuFan;
        }

        if (ContainsAny(normalized, "load"))
        {
            return HardwareTemperaturePhysicalDomain.GpuLoad;
        }

        if (ContainsAny(normalized, "clock"))
        {
            return HardwareTemperaturePhysicalDomain.GpuClock;
        }

        if (ContainsAny(normalized, "hot spot", "hotspot"))
        {
            return HardwareTemperaturePhysicalDomain.GpuHotspot;
        }

        if (ContainsAny(normalized, "junction"))
        {
            return HardwareTemperaturePhysicalDomain.GpuJunction;
        }

        if (ContainsAny(normalized, "global"))
        {
            return HardwareTemperaturePhysicalDomain.GpuGlobal;
        }

        if (ContainsAny(normalized, "edge"))
        {
            return HardwareTemperaturePhysicalDomain.GpuEdge;
        }

        // The exact names "gpu" and "gpu temperature" carry no domain words, so they are treated
        // as the core reading.
        if (string.Equals(normalized, "gpu", StringComparison.Ordinal)
            || string.Equals(normalized, "gpu temperature", StringComparison.Ordinal))
        {
            return HardwareTemperaturePhysicalDomain.GpuCore;
        }

        if (ContainsAny(normalized, "gpu core", "graphics", "core"))
        {
            return HardwareTemperaturePhysicalDomain.GpuCore;
        }

        return HardwareTemperaturePhysicalDomain.Unknown;
    }

    /// <summary>
    /// Only these three domains count as the main GPU temperature; hotspot, junction and memory
    /// readings are rejected even when plausible.
    /// </summary>
    private static bool IsDefaultGpuTemperatureDomain(HardwareTemperaturePhysicalDomain domain)
    {
        return domain is HardwareTemperaturePhysicalDomain.GpuCore
            or HardwareTemperaturePhysicalDomain.GpuGlobal
            or HardwareTemperaturePhysicalDomain.GpuEdge;
    }

    /// <summary>
    /// Unknown means the name matched no rule, so the reading is reported as ambiguous rather than
    /// as a recognised but unsupported domain.
    /// </summary>
    private static HardwareTemperatureRejectReason ResolveGpuRejectReason(HardwareTemperaturePhysicalDomain domain)
    {
        return domain == HardwareTemperaturePhysicalDomain.Unknown
            ? HardwareTemperatureRejectReason.AmbiguousDomain
            : HardwareTemperatureRejectReason.UnsupportedDomain;
    }

    /// <summary>
    /// Open range: 0 and 130 are both rejected, as are NaN and infinities; 25.5 passes.
    /// </summary>
    private static bool IsPlausibleTemperature(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0 && value < 130;

    /// <summary>
    /// Case-insensitive substring test that stops at the first matching token; it matters for the
    /// unnormalized names passed in by ClassifyManualLhmTemperatureDomain. No tokens means false.
    /// </summary>
    private static bool ContainsAny(string value, params string[] tokens)
    {
        for (int i = 0; i < tokens.Length; i++)
        {
            if (value.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes an empty string, so the classifiers can call
    /// ContainsAny without a null check.
    /// </summary>
    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
}
