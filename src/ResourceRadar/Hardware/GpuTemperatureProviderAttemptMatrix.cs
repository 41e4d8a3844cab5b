/*
 * Holds an ordered list of provider attempts, with factories for an empty, single or combined
 * matrix and a lookup for the first usable selected reading. The LibreHardwareMonitor path turns a
 * hardware snapshot's GPU temperature fields into exactly one attempt. That attempt is a skip when
 * no temperature is required, a source must first be selected, or no GPU is selected. Otherwise it
 * is built from the metadata, with availability taken from the source and the reading.
 */
using System.Text.Json.Serialization;

namespace ResourceRadar.Hardware;

internal sealed class GpuTemperatureProviderAttemptMatrix
{
    /// <summary>
    /// Attempts has no setter, so Populate lets System.Text.Json fill this existing list when
    /// deserializing.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<GpuTemperatureProviderAttempt> Attempts { get; } = new();

    public GpuTemperatureProviderAttemptMatrix()
    {
    }

    public GpuTemperatureProviderAttemptMatrix(IEnumerable<GpuTemperatureProviderAttempt> attempts)
    {
        Attempts.AddRange(attempts);
    }

    /// <summary>
    /// A new instance is made on each access, so adding to one caller's Attempts never affects
    /// another's.
    /// </summary>
    public static GpuTemperatureProviderAttemptMatrix Empty => new();

    public static GpuTemperatureProviderAttemptMatrix FromSingle(GpuTemperatureProviderAttempt attempt)
    {
        return new GpuTemperatureProviderAttemptMatrix(new[] { attempt });
    }

    /// <summary>
    /// Keeps order, with all of first's attempts before second's. Neither input is changed.
    /// </summary>
    public static GpuTemperatureProviderAttemptMatrix Combine(
        GpuTemperatureProviderAttemptMatrix first,
        GpuTemperatureProviderAttemptMatrix second)
    {
        var combined = new List<GpuTemperatureProviderAttempt>(first.Attempts.Count + second.Attempts.Count);
        combined.AddRange(first.Attempts);
        combined.AddRange(second.Attempts);

        return new GpuTemperatureProviderAttemptMatrix(combined);
    }

    /// <summary>
    /// The first attempt in list order that was attempted, available, selected and has a
    /// temperature wins. If none qualifies, attempt is the default struct and the result is false.
    /// </summary>
    public bool TryGetSelectedTemperature(out GpuTemperatureProviderAttempt attempt)
    {
        foreach (GpuTemperatureProviderAttempt current in Attempts)
        {
            if (current.Attempted
                && current.Available
                && current.Selected
                && current.TemperatureC != null)
            {
                attempt = current;
                return true;
            }
        }

        attempt = default;
        return false;
    }

    public static GpuTemperatureProviderAttemptMatrix FromLhmSnapshot(
        HardwareReadSnapshot snapshot,
        bool gpuTemperatureRequired)
    {
        return FromLhmTemperatureState(
            gpuTemperatureRequired,
            snapshot.GpuTemperatureSource,
            snapshot.GpuTemperatureC,
            snapshot.GpuTemperatureUnavailableReason,
            snapshot.GpuTemperatureMetadata);
    }

    public static GpuTemperatureProviderAttemptMatrix FromLhmTemperatureState(
        bool gpuTemperatureRequired,
        GpuTemperatureSource source,
        float? temperatureC,
        GpuTemperatureUnavailableReason unavailableReason,
        TemperatureMetadata metadata)
    {
        // The checks run in order, so not being required outranks either unavailable reason.
        if (!gpuTemperatureRequired)
        {
            return FromSingle(GpuTemperatureProviderAttempt.Skipped(
                HardwareTemperatureProviderKind.LibreHardwareMonitor,
                GpuTemperatureProviderSkippedReason.NotRequired));
        }

        if (unavailableReason == GpuTemperatureUnavailableReason.SourceSelectionRequired)
        {
            return FromSingle(GpuTemperatureProviderAttempt.Skipped(
                HardwareTemperatureProviderKind.LibreHardwareMonitor,
                GpuTemperatureProviderSkippedReason.SourceSelectionRequired));
        }

        if (unavailableReason == GpuTemperatureUnavailableReason.NoSelectedGpu)
        {
            return FromSingle(GpuTemperatureProviderAttempt.Skipped(
                HardwareTemperatureProviderKind.LibreHardwareMonitor,
                GpuTemperatureProviderSkippedReason.NoSelectedGpu));
        }

        // When unavailable, ReadFailure is passed, so the metadata-derived error is never used on
        // this path. When available but the metadata has no accepted sensor, None is passed and
        // the error comes from the metadata.
        bool available = source == GpuTemperatureSource.LhmSensor && temperatureC != null;
        return FromSingle(GpuTemperatureProviderAttempt.FromTemperatureMetadata(
            HardwareTemperatureProviderKind.LibreHardwareMonitor,
            available,
            metadata,
            temperatureC,
            available
                ? GpuTemperatureProviderErrorType.None
                : GpuTemperatureProviderErrorType.ReadFailure));
    }
}
