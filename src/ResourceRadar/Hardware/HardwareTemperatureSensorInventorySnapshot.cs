/*
 * Three records model temperature sensor data: a captured list of sensor selections for one metric
 * kind, a result that wraps that list with a request state and request time, and a sensor identity
 * whose text fields are normalized on construction. The cached result factories pass their
 * snapshot through WithCacheState. That method re-marks every selection and downgrades qualifying
 * manual selections to unavailable, recording a reason. The identity record offers fallback keys
 * built from its fields in a fixed order of preference.
 */
namespace ResourceRadar.Hardware;

internal sealed record HardwareTemperatureSensorInventorySnapshot(
    HardwareTemperatureMetricKind MetricKind,
    IReadOnlyList<HardwareTemperatureSensorSelection> Sensors,
    DateTime? CapturedAtUtc)
{
    /// <summary>
    /// The null capture time marks a snapshot in which nothing was captured.
    /// </summary>
    public static HardwareTemperatureSensorInventorySnapshot Empty(HardwareTemperatureMetricKind metricKind)
    {
        return new HardwareTemperatureSensorInventorySnapshot(
            metricKind,
            Array.Empty<HardwareTemperatureSensorSelection>(),
            null);
    }

    public HardwareTemperatureSensorInventorySnapshot WithCacheState(
        HardwareTemperatureSensorCacheState cacheState)
    {
        // An empty list returns this same instance, so no copy is made.
        if (Sensors.Count == 0)
        {
            return this;
        }

        // Builds a new array and leaves the original list unchanged. The with-expression keeps
        // MetricKind and CapturedAtUtc.
        var sensors = new HardwareTemperatureSensorSelection[Sensors.Count];
        for (var index = 0; index < Sensors.Count; index++)
        {
            sensors[index] = WithCacheState(Sensors[index], cacheState);
        }

        return this with { Sensors = sensors };
    }

    private static HardwareTemperatureSensorSelection WithCacheState(
        HardwareTemperatureSensorSelection selection,
        HardwareTemperatureSensorCacheState cacheState)
    {
        // When the selection already has this cache state, it is returned unchanged, so calling
        // again with the same state changes nothing.
        if (selection.CacheState == cacheState)
        {
            return selection;
        }

        // Cached downgrades only a manual selection that is currently publishable with a valid
        // current value and no failure reason. For example, Manual, ManualPublishable,
        // CurrentValid and None becomes ManualUnavailable with reason CachedValue. Its ValueState
        // is kept.
        if (cacheState == HardwareTemperatureSensorCacheState.Cached &&
            selection.SelectionMode == HardwareTemperatureSensorSelectionMode.Manual &&
            selection.State == HardwareTemperatureSensorSelectionState.ManualPublishable &&
            selection.ValueState == HardwareTemperatureSensorValueState.CurrentValid &&
            selection.ManualFailureReason == HardwareTemperatureManualFailureReason.None)
        {
            return selection with
            {
                CacheState = cacheState,
                State = HardwareTemperatureSensorSelectionState.ManualUnavailable,
                ManualFailureReason = HardwareTemperatureManualFailureReason.CachedValue
            };
        }

        // Stale applies to any manual selection whose value state is not SensorMissing, whatever
        // its current state. It also overwrites ValueState with StaleValue.
        if (cacheState == HardwareTemperatureSensorCacheState.Stale &&
            selection.SelectionMode == HardwareTemperatureSensorSelectionMode.Manual &&
            selection.ValueState != HardwareTemperatureSensorValueState.SensorMissing)
        {
            return selection with
            {
                CacheState = cacheState,
                ValueState = HardwareTemperatureSensorValueState.StaleValue,
                State = HardwareTemperatureSensorSelectionState.ManualUnavailable,
                ManualFailureReason = HardwareTemperatureManualFailureReason.StaleValue
            };
        }

        // All other cases, such as automatic selections or other cache states, only get the new
        // cache state.
        return selection with { CacheState = cacheState };
    }
}

internal sealed record HardwareTemperatureSensorInventoryResult(
    HardwareTemperatureSensorInventoryResultState State,
    HardwareTemperatureSensorInventorySnapshot Snapshot,
    DateTime RequestedAtUtc)
{
    public HardwareTemperatureMetricKind MetricKind => Snapshot.MetricKind;

    public IReadOnlyList<HardwareTemperatureSensorSelection> Sensors => Snapshot.Sensors;

    public DateTime? CapturedAtUtc => Snapshot.CapturedAtUtc;

    public bool HasSensors => Sensors.Count > 0;

    public static HardwareTemperatureSensorInventoryResult Fresh(
        HardwareTemperatureSensorInventorySnapshot snapshot,
        DateTime requestedAtUtc)
    {
        return new HardwareTemperatureSensorInventoryResult(
            HardwareTemperatureSensorInventoryResultState.Fresh,
            snapshot,
            requestedAtUtc);
    }

    /// <summary>
    /// The stored snapshot is re-marked as Cached, so manual selections that were publishable
    /// become unavailable in this result.
    /// </summary>
    public static HardwareTemperatureSensorInventoryResult Cached(
        HardwareTemperatureSensorInventorySnapshot snapshot,
        DateTime requestedAtUtc)
    {
        return new HardwareTemperatureSensorInventoryResult(
            HardwareTemperatureSensorInventoryResultState.Cached,
            snapshot.WithCacheState(HardwareTemperatureSensorCacheState.Cached),
            requestedAtUtc);
    }

    /// <summary>
    /// The state is taken as given. A null cached snapshot becomes an empty snapshot for metricKind
    /// with no capture time, and a non-null one is re-marked as Cached.
    /// </summary>
    public static HardwareTemperatureSensorInventoryResult WithState(
        HardwareTemperatureSensorInventoryResultState state,
        HardwareTemperatureMetricKind metricKind,
        HardwareTemperatureSensorInventorySnapshot? cachedSnapshot,
        DateTime requestedAtUtc)
    {
        var snapshot = cachedSnapshot is null
            ? HardwareTemperatureSensorInventorySnapshot.Empty(metricKind)
            : cachedSnapshot.WithCacheState(HardwareTemperatureSensorCacheState.Cached);
        return new HardwareTemperatureSensorInventoryResult(state, snapshot, requestedAtUtc);
    }
}

internal sealed record HardwareTemperatureSensorIdentity(
    HardwareTemperatureProviderKind ProviderKind,
    string HardwareType,
    string HardwareIdentifier,
    string HardwareContext,
    string HardwarePath,
    string SubHardwarePath,
    string SensorIdentifier,
    string SensorName,
    string SensorType,
    string SensorPath,
    int? SensorIndex)
{
    /// <summary>
    /// Each property shadows its positional parameter and stores the parameter passed through
    /// Normalize. A value set later through a with-expression goes straight to the init setter and
    /// is not normalized.
    /// </summary>
    public string HardwareType { get; init; } = TemperatureSensorSelectionText.Normalize(HardwareType);

    public string HardwareIdentifier { get; init; } = TemperatureSensorSelectionText.Normalize(HardwareIdentifier);

    public string HardwareContext { get; init; } = TemperatureSensorSelectionText.Normalize(HardwareContext);

    public string HardwarePath { get; init; } = TemperatureSensorSelectionText.Normalize(HardwarePath);

    public string SubHardwarePath { get; init; } = TemperatureSensorSelectionText.Normalize(SubHardwarePath);

    public string SensorIdentifier { get; init; } = TemperatureSensorSelectionText.Normalize(SensorIdentifier);

    public string SensorName { get; init; } = TemperatureSensorSelectionText.Normalize(SensorName);

    public string SensorType { get; init; } = TemperatureSensorSelectionText.Normalize(SensorType);

    public string SensorPath { get; init; } = TemperatureSensorSelectionText.Normalize(SensorPath);

    /// <summary>
    /// A negative index is stored as null. For example, -1 becomes null and 3 stays 3.
    /// </summary>
    public int? SensorIndex { get; init; } = SensorIndex.HasValue && SensorIndex.Value >= 0 ? SensorIndex.Value : null;

    public static HardwareTemperatureSensorIdentity Empty { get; } = new(
        HardwareTemperatureProviderKind.Unknown,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        null);

    /// <summary>
    /// The candidates are passed in order of preference: the identifier, then the hardware path,
    /// then the sub-hardware path.
    /// </summary>
    public string StableHardwareIdentity => TemperatureSensorSelectionText.FirstNonEmpty(
        HardwareIdentifier,
        HardwarePath,
        SubHardwarePath);

    /// <summary>
    /// The index is formatted with the invariant culture, and a null index is passed as an empty
    /// string.
    /// </summary>
    public string StableSensorIdentity => TemperatureSensorSelectionText.FirstNonEmpty(
        SensorIdentifier,
        SensorPath,
        SensorIndex?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
}
