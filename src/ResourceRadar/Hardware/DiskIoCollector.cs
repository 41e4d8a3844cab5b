/*
 * Samples physical-disk read and write throughput from Windows performance counters. Configure
 * builds a read/write counter pair for the chosen instance, falling back to "_Total". TryRead
 * converts the counters' byte rates to megabytes per second. Configure, TryRead and Dispose all
 * reach the counter fields under one lock, and failures go to the injected log callback instead of
 * being thrown.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct DiskIoSample(float? ReadMBps, float? WriteMBps);

/// <summary>
/// Default factory that wraps a read-only System.Diagnostics.PerformanceCounter and forwards
/// NextValue and Dispose to it.
/// </summary>
internal static class HardwarePerformanceCounter
{
    internal static IHardwarePerformanceCounter Create(string categoryName, string counterName, string instanceName)
    {
        return new SystemPerformanceCounter(categoryName, counterName, instanceName);
    }

    private sealed class SystemPerformanceCounter : IHardwarePerformanceCounter
    {
        private readonly System.Diagnostics.PerformanceCounter _counter;

        public SystemPerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            _counter = new System.Diagnostics.PerformanceCounter(categoryName, counterName, instanceName, readOnly: true);
        }

        public float NextValue()
        {
            return _counter.NextValue();
        }

        public void Dispose()
        {
            _counter.Dispose();
        }
    }
}

internal sealed class DiskIoCollector : IDisposable
{
    private readonly Action<string, string, Exception, TimeSpan?> _logNonFatal;
    private readonly HardwarePerformanceCounterFactory _createPerformanceCounter;
    private readonly object _counterLock = new();
    private IHardwarePerformanceCounter? _diskReadCounter;
    private IHardwarePerformanceCounter? _diskWriteCounter;
    public DiskIoCollector(
        Action<string, string, Exception, TimeSpan?> logNonFatal,
        HardwarePerformanceCounterFactory? createPerformanceCounter = null)
    {
        _logNonFatal = logNonFatal ?? throw new ArgumentNullException(nameof(logNonFatal));
        _createPerformanceCounter = createPerformanceCounter ?? HardwarePerformanceCounter.Create;
    }

    /// <summary>
    /// Disposes the current pair first, so if every candidate fails no counters remain and TryRead
    /// returns false. Returns the first instance whose counters were created. If none succeeds it
    /// returns the normalized selection, which is empty for null, blank or "_Total" input. Example:
    /// " 1 " tries "1", then "_Total"; if only "_Total" succeeds, the result is "_Total".
    /// </summary>
    public string Configure(string? selectedInstance)
    {
        lock (_counterLock)
        {
            DisposeCounters();

            foreach (string candidate in GetCandidateInstances(selectedInstance))
            {
                if (TryCreateCounters(candidate, out string configured))
                {
                    return configured;
                }
            }

            return NormalizeSelectedInstance(selectedInstance);
        }
    }

    /// <summary>
    /// Returns false with a default sample when no counters exist, when both values are negative or
    /// non-finite, or when a read throws. One valid value is enough for true, and the other stays
    /// null.
    /// </summary>
    public bool TryRead(out DiskIoSample sample)
    {
        try
        {
            float? readMBps = null;
            float? writeMBps = null;

            lock (_counterLock)
            {
                if (_diskReadCounter is not null)
                {
                    readMBps = ConvertBytesPerSecondToMBps(_diskReadCounter.NextValue());
                }

                if (_diskWriteCounter is not null)
                {
                    writeMBps = ConvertBytesPerSecondToMBps(_diskWriteCounter.NextValue());
                }
            }

            if (!readMBps.HasValue && !writeMBps.HasValue)
            {
                sample = default;
                return false;
            }

            sample = new DiskIoSample(readMBps, writeMBps);
            return readMBps.HasValue || writeMBps.HasValue;
        }
        catch (Exception ex)
        {
            sample = default;
            // Any exception from reading is logged under "Disk", with a 30-second interval passed
            // to the logger.
            _logNonFatal("Disk", "I/O metric read", ex, TimeSpan.FromSeconds(30));
            return false;
        }
    }

    public void Dispose()
    {
        lock (_counterLock)
        {
            DisposeCounters();
        }
    }

    /// <summary>
    /// Creates and primes both counters before either field is assigned. A failure on either one
    /// leaves the fields untouched and disposes whatever was already created.
    /// </summary>
    private bool TryCreateCounters(string instanceName, out string configuredInstance)
    {
        IHardwarePerformanceCounter? readCounter = null;
        IHardwarePerformanceCounter? writeCounter = null;

        try
        {
            readCounter = _createPerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", instanceName);
            writeCounter = _createPerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", instanceName);

            // A rate counter's first NextValue returns 0 because it needs two samples. This
            // priming read sets the baseline so the first TryRead reports a real rate. It also
            // raises errors for a bad instance here, inside the try.
            readCounter.NextValue();
            writeCounter.NextValue();

            _diskReadCounter = readCounter;
            _diskWriteCounter = writeCounter;
            configuredInstance = instanceName;
            return true;
        }
        catch (Exception ex)
        {
            DisposeCounter(readCounter);
            DisposeCounter(writeCounter);
            configuredInstance = instanceName;
            _logNonFatal("Disk", $"Counter creation for instance '{instanceName}'", ex, TimeSpan.FromSeconds(30));
            return false;
        }
    }

    private void DisposeCounters()
    {
        DisposeCounter(_diskReadCounter);
        DisposeCounter(_diskWriteCounter);
        _diskReadCounter = null;
        _diskWriteCounter = null;
    }

    /// <summary>
    /// Swallows dispose errors so the second counter is still released and Configure can continue.
    /// </summary>
    private static void DisposeCounter(IHardwarePerformanceCounter? counter)
    {
        try
        {
            counter?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the ordered list that Configure tries: the trimmed selection if there is one, then
    /// "_Total". Because "_Total" normalizes to empty, it never appears twice.
    /// </summary>
    internal static IReadOnlyList<string> GetCandidateInstances(
        string? selectedInstance,
        IEnumerable<string>? availableInstances = null)
    {
        List<string> candidates = [];
        string candidate = NormalizeSelectedInstance(selectedInstance);
        if (candidate.Length > 0)
        {
            candidates.Add(candidate);
        }

        candidates.Add("_Total");
        return candidates;
    }

    private static string NormalizeSelectedInstance(string? selectedInstance)
    {
        if (string.IsNullOrWhiteSpace(selectedInstance))
        {
            return string.Empty;
        }

        string trimmed = selectedInstance.Trim();
        return string.Equals(trimmed, "_Total", StringComparison.OrdinalIgnoreCase) ? string.Empty : trimmed;
    }

    /// <summary>
    /// Uses decimal megabytes, so 25,000,000 bytes/s gives 25. Negative, NaN or infinite input
    /// gives null.
    /// </summary>
    internal static float? ConvertBytesPerSecondToMBps(float bytesPerSecond)
    {
        if (!IsFiniteNonNegative(bytesPerSecond))
        {
            return null;
        }

        return bytesPerSecond / 1_000_000f;
    }

    private static bool IsFiniteNonNegative(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
    }
}
