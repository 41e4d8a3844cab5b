
/*
 * Models one chosen temperature sensor for a metric, either accepted automatically or picked by
 * the user, and decides whether a manual pick may be published. Both factories build a
 * pipe-separated stable key from the metric, hardware, optional sub-hardware, selected GPU and
 * sensor identity. For manual picks, a value state is first derived from the reading and cache
 * state, and then ordered checks reduce everything to one selection state and one failure reason.
 * MarkDuplicateStableKeys is applied to a finished batch to turn manual entries that share a key
 * into failures. HasDifferentSelectedGpuKey reads the GPU token back out of a stored key so it can
 * be compared with the currently selected GPU.
 */
namespace ResourceRadar.Hardware;

/// <summary>
/// The three properties redeclared below replace their positional versions, so values are
/// normalized or defaulted in the constructor. A with-expression that assigns one of them directly
/// skips that normalization.
/// </summary>
internal sealed record HardwareTemperatureSensorSelection(
    HardwareTemperatureMetricKind MetricKind,
    HardwareTemperatureSensorSelectionMode SelectionMode,
    string StableSensorKey,
    HardwareTemperatureSensorIdentity Identity,
    HardwareTemperaturePhysicalDomain PhysicalDomain,
    TemperatureConfidence Confidence,
    HardwareTemperatureSensorValueState ValueState,
    float? CurrentValueC,
    DateTime? TimestampUtc,
    HardwareTemperatureSensorCacheState CacheState,
    HardwareTemperatureSensorSelectionState State,
    HardwareTemperatureManualFailureReason ManualFailureReason,
    string DisplayLabel)
{
    /// <summary>
    /// The key is stored normalized, so HasStableSensorKey, duplicate counting and GPU-token
    /// extraction all work on the same form.
    /// </summary>
    public string StableSensorKey { get; init; } = TemperatureSensorSelectionText.Normalize(StableSensorKey);

    /// <summary>
    /// A null identity becomes Empty, so the forwarding properties below can read Identity without
    /// null checks.
    /// </summary>
    public HardwareTemperatureSensorIdentity Identity { get; init; } = Identity ?? HardwareTemperatureSensorIdentity.Empty;

    public string DisplayLabel { get; init; } = TemperatureSensorSelectionText.Normalize(DisplayLabel);

    /// <summary>
    /// This property and the ones down to SensorIndex only forward to Identity, so they change only
    /// when Identity is replaced.
    /// </summary>
    public HardwareTemperatureProviderKind ProviderKind => Identity.ProviderKind;

    public string HardwareType => Identity.HardwareType;

    public string HardwareIdentifier => Identity.HardwareIdentifier;

    public string HardwareContext => Identity.HardwareContext;

    public string HardwarePath => Identity.HardwarePath;

    public string SubHardwarePath => Identity.SubHardwarePath;

    public string SensorIdentifier => Identity.SensorIdentifier;

    public string SensorName => Identity.SensorName;

    public string SensorType => Identity.SensorType;

    public string SensorPath => Identity.SensorPath;

    public int? SensorIndex => Identity.SensorIndex;

    /// <summary>
    /// A whitespace-only key counts as absent. BuildStableSensorKey returns an empty string for
    /// unsupported metrics, providers or incomplete identities, so such selections report false
    /// here.
    /// </summary>
    public bool HasStableSensorKey => !string.IsNullOrWhiteSpace(StableSensorKey);

    /// <summary>
    /// These are structural checks only; value, cache and State are ignored. A failure reason from
    /// the structural set, including DuplicateStableKey added by MarkDuplicateStableKeys, blocks
    /// selection, while value reasons such as StaleValue or CachedValue do not. For example, a GPU
    /// metric whose hardware type is "Cpu" fails IsManualHardwareTypeEligible.
    /// </summary>
    public bool IsManualStructurallySelectable =>
        SelectionMode == HardwareTemperatureSensorSelectionMode.Manual
        && MetricKind != HardwareTemperatureMetricKind.Unknown
        && HasStableSensorKey
        && ProviderKind == HardwareTemperatureProviderKind.LibreHardwareMonitor
        && string.Equals(SensorType, "Temperature", StringComparison.OrdinalIgnoreCase)
        && IsManualHardwareTypeEligible(MetricKind, HardwareType)
        && HardwareTemperatureCandidateClassifier.IsManualLhmTemperatureDomainEligible(MetricKind, PhysicalDomain)
        && !IsStructuralManualFailureReason(ManualFailureReason);

    /// <summary>
    /// Combines the structural checks with the runtime checks: ManualPublishable state, a currently
    /// valid value, a current cache and no failure reason. A selection marked as a duplicate
    /// already has State set to ManualUnavailable, so it fails here for two reasons.
    /// </summary>
    public bool IsManualPublishable =>
        SelectionMode == HardwareTemperatureSensorSelectionMode.Manual
        && IsManualStructurallySelectable
        && State == HardwareTemperatureSensorSelectionState.ManualPublishable
        && ValueState == HardwareTemperatureSensorValueState.CurrentValid
        && CacheState == HardwareTemperatureSensorCacheState.Current
        && CurrentValueC.HasValue
        && ManualFailureReason == HardwareTemperatureManualFailureReason.None;

    /// <summary>
    /// The auto path skips ResolveValueState and ResolveManualState. It always records CurrentValid
    /// and Current, so currentValueC is not checked for plausibility here. The key can still be
    /// empty if the identity lacks stable parts.
    /// </summary>
    public static HardwareTemperatureSensorSelection CreateAutoAccepted(
        HardwareTemperatureMetricKind metricKind,
        HardwareTemperatureSensorIdentity identity,
        HardwareTemperaturePhysicalDomain physicalDomain,
        TemperatureConfidence confidence,
        float currentValueC,
        DateTime? timestampUtc,
        SelectedGpuIdentity selectedGpuAtSelection = default)
    {
        // This must run before BuildStableSensorKey and BuildDisplayLabel, because both read
        // identity members directly.
        identity ??= HardwareTemperatureSensorIdentity.Empty;
        var stableKey = BuildStableSensorKey(metricKind, identity, selectedGpuAtSelection);
        return new HardwareTemperatureSensorSelection(
            metricKind,
            HardwareTemperatureSensorSelectionMode.Auto,
            stableKey,
            identity,
            physicalDomain,
            confidence,
            HardwareTemperatureSensorValueState.CurrentValid,
            currentValueC,
            timestampUtc,
            HardwareTemperatureSensorCacheState.Current,
            HardwareTemperatureSensorSelectionState.AutoAccepted,
            HardwareTemperatureManualFailureReason.None,
            BuildDisplayLabel(identity));
    }

    public static HardwareTemperatureSensorSelection CreateManual(
        HardwareTemperatureMetricKind metricKind,
        HardwareTemperatureSensorIdentity identity,
        HardwareTemperaturePhysicalDomain physicalDomain,
        TemperatureConfidence confidence,
        bool hasCurrentValue,
        float? currentValueC,
        DateTime? timestampUtc,
        HardwareTemperatureSensorCacheState cacheState,
        SelectedGpuIdentity selectedGpuAtSelection = default,
        bool selectedGpuStillMatches = true)
    {
        identity ??= HardwareTemperatureSensorIdentity.Empty;
        // The value state is resolved first because ResolveManualState maps it to a failure
        // reason. A stale cache therefore shows up as StaleValue and not as a cache failure.
        var valueState = ResolveValueState(hasCurrentValue, currentValueC, cacheState);
        var stableKey = BuildStableSensorKey(metricKind, identity, selectedGpuAtSelection);
        // The GPU-match inputs are used only for the GPU metric. For other metrics they have no
        // effect on the result.
        var resolved = ResolveManualState(
            metricKind,
            stableKey,
            physicalDomain,
            valueState,
            cacheState,
            selectedGpuAtSelection,
            selectedGpuStillMatches);
        // Confidence is cleared only for a DomainIneligible result. Every other failure keeps the
        // caller's confidence.
        return new HardwareTemperatureSensorSelection(
            metricKind,
            HardwareTemperatureSensorSelectionMode.Manual,
            stableKey,
            identity,
            physicalDomain,
            resolved.State == HardwareTemperatureSensorSelectionState.DomainIneligible ? TemperatureConfidence.None : confidence,
            valueState,
            currentValueC,
            timestampUtc,
            cacheState,
            resolved.State,
            resolved.FailureReason,
            BuildDisplayLabel(identity));
    }

    /// <summary>
    /// Represents a stored key that matched no live sensor. A blank key gives InvalidSelectionKey
    /// and any other key gives SensorMissing. Both reasons are structural, so
    /// IsManualStructurallySelectable is false for the result.
    /// </summary>
    public static HardwareTemperatureSensorSelection CreateMissingManualSelection(
        HardwareTemperatureMetricKind metricKind,
        string stableSensorKey)
    {
        var normalizedKey = TemperatureSensorSelectionText.Normalize(stableSensorKey);
        var reason = string.IsNullOrWhiteSpace(normalizedKey)
            ? HardwareTemperatureManualFailureReason.InvalidSelectionKey
            : HardwareTemperatureManualFailureReason.SensorMissing;
        return new HardwareTemperatureSensorSelection(
            metricKind,
            HardwareTemperatureSensorSelectionMode.Manual,
            normalizedKey,
            HardwareTemperatureSensorIdentity.Empty,
            HardwareTemperaturePhysicalDomain.Unknown,
            TemperatureConfidence.None,
            HardwareTemperatureSensorValueState.SensorMissing,
            null,
            null,
            HardwareTemperatureSensorCacheState.Missing,
            HardwareTemperatureSensorSelectionState.ManualUnavailable,
            reason,
            "Missing selected temperature sensor");
    }

    /// <summary>
    /// Makes two passes: the first counts keys and the second rewrites manual entries whose key
    /// occurs more than once.
    /// </summary>
    public static IReadOnlyList<HardwareTemperatureSensorSelection> MarkDuplicateStableKeys(
        IReadOnlyList<HardwareTemperatureSensorSelection> selections)
    {
        ArgumentNullException.ThrowIfNull(selections);

        // Counting ignores case, so keys that differ only in letter case count as duplicates of
        // each other.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < selections.Count; index++)
        {
            var key = selections[index].StableSensorKey;
            // Blank keys are never counted, so selections without a key are never marked as
            // duplicates.
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            // Auto selections are counted too. One manual and one auto selection with the same key
            // give a count of 2, so the manual one is marked.
            counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;
        }

        // The output has the same length and order as the input, and the input list is not
        // modified. Unmarked entries are placed in the output as the same instances.
        var result = new HardwareTemperatureSensorSelection[selections.Count];
        for (var index = 0; index < selections.Count; index++)
        {
            var selection = selections[index];
            // Only manual selections are rewritten. Duplicated auto selections pass through
            // unchanged.
            if (selection.SelectionMode == HardwareTemperatureSensorSelectionMode.Manual
                && !string.IsNullOrWhiteSpace(selection.StableSensorKey)
                && counts.TryGetValue(selection.StableSensorKey, out var count)
                && count > 1)
            {
                result[index] = selection.WithManualFailure(HardwareTemperatureManualFailureReason.DuplicateStableKey);
                continue;
            }

            result[index] = selection;
        }

        return result;
    }

    /// <summary>
    /// Non-GPU metrics always pass. A GPU metric needs a hardware type that starts with "Gpu",
    /// ignoring case, so a null or blank type fails.
    /// </summary>
    private static bool IsManualHardwareTypeEligible(HardwareTemperatureMetricKind metricKind, string hardwareType)
    {
        return metricKind != HardwareTemperatureMetricKind.GpuTemperature
            || (!string.IsNullOrWhiteSpace(hardwareType)
                && hardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reasons that are not listed here, such as CachedValue, MissingValue, NullValue,
    /// InvalidValue, StaleValue, UnknownCacheState and MissingCacheState, count as runtime failures
    /// and leave structural selectability intact.
    /// </summary>
    private static bool IsStructuralManualFailureReason(HardwareTemperatureManualFailureReason failureReason)
    {
        return failureReason is
            HardwareTemperatureManualFailureReason.InvalidSelectionKey
            or HardwareTemperatureManualFailureReason.SensorMissing
            or HardwareTemperatureManualFailureReason.GpuSelectionMissing
            or HardwareTemperatureManualFailureReason.GpuSelectionMismatch
            or HardwareTemperatureManualFailureReason.DuplicateStableKey
            or HardwareTemperatureManualFailureReason.HardwareClassMismatch
            or HardwareTemperatureManualFailureReason.DomainIneligible
            or HardwareTemperatureManualFailureReason.UnknownDomain;
    }

    /// <summary>
    /// Copies every field except State, which becomes ManualUnavailable, and the failure reason.
    /// The copy goes through the constructor, so the key and label pass through Normalize again.
    /// </summary>
    private HardwareTemperatureSensorSelection WithManualFailure(HardwareTemperatureManualFailureReason failureReason)
    {
        return new HardwareTemperatureSensorSelection(
            MetricKind,
            SelectionMode,
            StableSensorKey,
            Identity,
            PhysicalDomain,
            Confidence,
            ValueState,
            CurrentValueC,
            TimestampUtc,
            CacheState,
            HardwareTemperatureSensorSelectionState.ManualUnavailable,
            failureReason,
            DisplayLabel);
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins. For example, an ineligible domain
    /// combined with a stale reading reports DomainIneligible, and a GPU metric with no known GPU
    /// reports GpuSelectionMissing even when the key is blank.
    /// </summary>
    private static (
        HardwareTemperatureSensorSelectionState State,
        HardwareTemperatureManualFailureReason FailureReason) ResolveManualState(
        HardwareTemperatureMetricKind metricKind,
        string stableSensorKey,
        HardwareTemperaturePhysicalDomain physicalDomain,
        HardwareTemperatureSensorValueState valueState,
        HardwareTemperatureSensorCacheState cacheState,
        SelectedGpuIdentity selectedGpuAtSelection,
        bool selectedGpuStillMatches)
    {
        if (metricKind == HardwareTemperatureMetricKind.GpuTemperature && !selectedGpuAtSelection.IsKnown)
        {
            return (HardwareTemperatureSensorSelectionState.ManualUnavailable, HardwareTemperatureManualFailureReason.GpuSelectionMissing);
        }

        // For a GPU metric whose GPU is known but yields no key from ResolveSelectedGpuKey,
        // BuildStableSensorKey returns an empty key, so the selection lands here as
        // InvalidSelectionKey.
        if (string.IsNullOrWhiteSpace(stableSensorKey))
        {
            return (HardwareTemperatureSensorSelectionState.ManualUnavailable, HardwareTemperatureManualFailureReason.InvalidSelectionKey);
        }

        if (metricKind == HardwareTemperatureMetricKind.GpuTemperature && !selectedGpuStillMatches)
        {
            return (HardwareTemperatureSensorSelectionState.ManualUnavailable, HardwareTemperatureManualFailureReason.GpuSelectionMismatch);
        }

        if (!HardwareTemperatureCandidateClassifier.IsManualLhmTemperatureDomainEligible(metricKind, physicalDomain))
        {
            return (HardwareTemperatureSensorSelectionState.DomainIneligible, HardwareTemperatureManualFailureReason.DomainIneligible);
        }

        // A Cached state is rejected before the value is examined, so a cached reading never
        // becomes publishable, even when it is plausible.
        if (cacheState == HardwareTemperatureSensorCacheState.Cached)
        {
            return (HardwareTemperatureSensorSelectionState.ManualUnavailable, HardwareTemperatureManualFailureReason.CachedValue);
        }

        // CurrentValid maps to None, as does any value state not listed, and either one falls
        // through to the remaining cache checks.
        var valueFailure = valueState switch
        {
            HardwareTemperatureSensorValueState.MissingValue => HardwareTemperatureManualFailureReason.MissingValue,
            HardwareTemperatureSensorValueState.NullValue => HardwareTemperatureManualFailureReason.NullValue,
            HardwareTemperatureSensorValueState.InvalidValue => HardwareTemperatureManualFailureReason.InvalidValue,
            HardwareTemperatureSensorValueState.StaleValue => HardwareTemperatureManualFailureReason.StaleValue,
            HardwareTemperatureSensorValueState.SensorMissing => HardwareTemperatureManualFailureReason.SensorMissing,
            _ => HardwareTemperatureManualFailureReason.None
        };
        if (valueFailure != HardwareTemperatureManualFailureReason.None)
        {
            return (HardwareTemperatureSensorSelectionState.ManualUnavailable, valueFailure);
        }

        // The Unknown and Missing cache states are checked only after the value, so a missing or
        // invalid value is reported first. Only a cache state that none of these checks reject,
        // such as Current, reaches ManualPublishable.
        if (cacheState == HardwareTemperatureSensorCacheState.Unknown)
        {
            return (HardwareTemperatureSensorSelectionState.ManualUnavailable, HardwareTemperatureManualFailureReason.UnknownCacheState);
        }

        if (cacheState == HardwareTemperatureSensorCacheState.Missing)
        {
            return (HardwareTemperatureSensorSelectionState.ManualUnavailable, HardwareTemperatureManualFailureReason.MissingCacheState);
        }

        return (HardwareTemperatureSensorSelectionState.ManualPublishable, HardwareTemperatureManualFailureReason.None);
    }

    /// <summary>
    /// A Stale cache takes precedence over everything, even a valid value. Next, hasCurrentValue
    /// false gives MissingValue even if currentValueC holds a number. Then a null value gives
    /// NullValue. For example, (true, 25.0, Current) gives CurrentValid and (true, 130.0, Current)
    /// gives InvalidValue.
    /// </summary>
    private static HardwareTemperatureSensorValueState ResolveValueState(
        bool hasCurrentValue,
        float? currentValueC,
        HardwareTemperatureSensorCacheState cacheState)
    {
        if (cacheState == HardwareTemperatureSensorCacheState.Stale)
        {
            return HardwareTemperatureSensorValueState.StaleValue;
        }

        if (!hasCurrentValue)
        {
            return HardwareTemperatureSensorValueState.MissingValue;
        }

        if (!currentValueC.HasValue)
        {
            return HardwareTemperatureSensorValueState.NullValue;
        }

        return IsPlausibleTemperature(currentValueC.Value)
            ? HardwareTemperatureSensorValueState.CurrentValid
            : HardwareTemperatureSensorValueState.InvalidValue;
    }

    private static string BuildStableSensorKey(
        HardwareTemperatureMetricKind metricKind,
        HardwareTemperatureSensorIdentity identity,
        SelectedGpuIdentity selectedGpuAtSelection)
    {
        // An Unknown metric or any other provider kind produces an empty key. Callers treat an
        // empty key as having no key.
        if (metricKind == HardwareTemperatureMetricKind.Unknown
            || identity.ProviderKind != HardwareTemperatureProviderKind.LibreHardwareMonitor)
        {
            return string.Empty;
        }

        var stableHardware = identity.StableHardwareIdentity;
        var stableSensor = identity.StableSensorIdentity;
        if (string.IsNullOrWhiteSpace(stableHardware) || string.IsNullOrWhiteSpace(stableSensor))
        {
            return string.Empty;
        }

        // For a CPU sensor the result reads
        // "rr-temp-v1|metric=cpu|provider=lhm|hardwareType=…|hardware=…|sensor=…". Any metric
        // other than CPU that reaches this point is written as "gpu". The hardwareType value may
        // be empty, and the key is still built.
        var parts = new List<string>
        {
            "rr-temp-v1",
            "metric=" + EscapeKeyPart(metricKind == HardwareTemperatureMetricKind.CpuTemperature ? "cpu" : "gpu"),
            "provider=lhm",
            "hardwareType=" + EscapeKeyPart(identity.HardwareType),
            "hardware=" + EscapeKeyPart(stableHardware)
        };
        // The optional subHardware token and selectedGpu token are inserted before sensor, in that
        // order, so the token order stays fixed for equal inputs.
        if (!string.IsNullOrWhiteSpace(identity.SubHardwarePath))
        {
            parts.Add("subHardware=" + EscapeKeyPart(identity.SubHardwarePath));
        }

        if (metricKind == HardwareTemperatureMetricKind.GpuTemperature)
        {
            var selectedGpuKey = ResolveSelectedGpuKey(selectedGpuAtSelection);
            // A GPU key is meaningless without the selected GPU, so no partial key is produced.
            if (string.IsNullOrWhiteSpace(selectedGpuKey))
            {
                return string.Empty;
            }

            parts.Add("selectedGpu=" + EscapeKeyPart(selectedGpuKey));
        }

        parts.Add("sensor=" + EscapeKeyPart(stableSensor));
        // EscapeKeyPart percent-escapes each value, so a '|' or '=' inside a value cannot create
        // extra tokens. This is what lets TryExtractSelectedGpuKey split on '|'.
        return string.Join("|", parts);
    }

    /// <summary>
    /// Returns true only when the stored key has a GPU token, the current GPU resolves to a key,
    /// and the two differ. The stored token was lowercased by EscapeKeyPart while the current key
    /// keeps its original case, so the comparison must ignore case.
    /// </summary>
    internal static bool HasDifferentSelectedGpuKey(string stableSensorKey, SelectedGpuIdentity selectedGpu)
    {
        if (!TryExtractSelectedGpuKey(stableSensorKey, out var storedSelectedGpuKey))
        {
            return false;
        }

        var currentSelectedGpuKey = ResolveSelectedGpuKey(selectedGpu);
        return !string.IsNullOrWhiteSpace(currentSelectedGpuKey)
               && !string.Equals(storedSelectedGpuKey, currentSelectedGpuKey, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryExtractSelectedGpuKey(string stableSensorKey, out string selectedGpuKey)
    {
        selectedGpuKey = string.Empty;
        var normalized = TemperatureSensorSelectionText.Normalize(stableSensorKey);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        // Only the first selectedGpu token is examined. If its value is empty, the method returns
        // false and does not look for a later token.
        foreach (var token in normalized.Split('|'))
        {
            if (!token.StartsWith("selectedGpu=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var encoded = token["selectedGpu=".Length..];
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return false;
            }

            // If unescaping throws UriFormatException, the raw token text is used as the key.
            try
            {
                selectedGpuKey = TemperatureSensorSelectionText.Normalize(Uri.UnescapeDataString(encoded));
            }
            catch (UriFormatException)
            {
                selectedGpuKey = TemperatureSensorSelectionText.Normalize(encoded);
            }

            return !string.IsNullOrWhiteSpace(selectedGpuKey);
        }

        return false;
    }

    /// <summary>
    /// The persisted adapter id takes precedence over the adapter key, and the adapter key over the
    /// legacy id. Each source gets its own prefix, so equal raw values from different sources never
    /// compare equal. When none is available, the result is empty.
    /// </summary>
    private static string ResolveSelectedGpuKey(SelectedGpuIdentity selectedGpu)
    {
        if (selectedGpu.PersistedAdapterId.IsKnown)
        {
            return "adapter-id:" + selectedGpu.AdapterId;
        }

        if (selectedGpu.AdapterKey.IsKnown)
        {
            return "adapter-key:" + selectedGpu.AdapterKey.ToString();
        }

        return !string.IsNullOrWhiteSpace(selectedGpu.LegacyStableId)
            ? "legacy:" + selectedGpu.LegacyStableId
            : string.Empty;
    }

    /// <summary>
    /// Falls back to "Temperature sensor" when the name is blank, and to the hardware type when the
    /// context is blank. For example, name "Core", context "Cpu" and index 2 give "Core - Cpu #2".
    /// With no context at all, only the name is returned.
    /// </summary>
    private static string BuildDisplayLabel(HardwareTemperatureSensorIdentity identity)
    {
        var sensorName = TemperatureSensorSelectionText.FirstNonEmpty(identity.SensorName, "Temperature sensor");
        var context = TemperatureSensorSelectionText.FirstNonEmpty(identity.HardwareContext, identity.HardwareType);
        if (string.IsNullOrWhiteSpace(context))
        {
            return sensorName;
        }

        if (identity.SensorIndex.HasValue)
        {
            // Invariant formatting keeps the index digits the same under every culture.
            return FormattableString.Invariant($"{sensorName} - {context} #{identity.SensorIndex.Value}");
        }

        return sensorName + " - " + context;
    }

    /// <summary>
    /// Lowercasing makes keys case-insensitive by construction. A blank value becomes an empty
    /// string, so whitespace is not escaped into the key.
    /// </summary>
    private static string EscapeKeyPart(string value)
    {
        var normalized = TemperatureSensorSelectionText.Normalize(value).ToLowerInvariant();
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : Uri.EscapeDataString(normalized);
    }

    /// <summary>
    /// The range is open at both ends: 0.0 and 130.0 are both rejected, while 0.1 and 129.9 pass.
    /// NaN and infinities are rejected before the range test.
    /// </summary>
    private static bool IsPlausibleTemperature(float value)
    {
        return !float.IsNaN(value)
               && !float.IsInfinity(value)
               && value > 0.0f
               && value < 130.0f;
    }
}
