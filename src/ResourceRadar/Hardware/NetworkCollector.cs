/*
 * Reports download and upload throughput in megabits per second for one adapter selected through
 * Configure. TryRead first tries "Network Interface" performance counters, held in two
 * dictionaries keyed by instance name. InitializeTaskManagerCounters fills those dictionaries, and
 * TryReadTaskManagerMetrics re-syncs them on a doubling schedule. If that path gives no sample,
 * TryRead diffs the IPv4 byte totals of every NetworkInterface against the totals stored on the
 * previous call. A blank or "Auto" selection, or disposal, makes TryRead return false. Exceptions
 * are passed to the injected non-fatal logger and are not rethrown.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace ResourceRadar.Hardware;

/// <summary>
/// Holds the byte totals and the time of an interface's last fallback reading, which serve as the
/// baseline for the next rate.
/// </summary>
internal readonly record struct FallbackInterfaceState(long BytesReceived, long BytesSent, DateTime TimestampUtc);

internal sealed class NetworkCollector : IDisposable
{
    private readonly Action<string, string, Exception, TimeSpan?> _logNonFatal;
    private readonly HardwarePerformanceCounterFactory _createPerformanceCounter;
    /// <summary>
    /// Keys are compared case-insensitively. ReadCounterReadings only reports an instance whose key
    /// is present in both this dictionary and _netSentCounters.
    /// </summary>
    private readonly Dictionary<string, IHardwarePerformanceCounter> _netReceivedCounters = new(NetworkCounterCapacity, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IHardwarePerformanceCounter> _netSentCounters = new(NetworkCounterCapacity, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by snapshot StableKey. It is cleared on Configure, so the first fallback read after
    /// reconfiguring has no baseline and reports null rates.
    /// </summary>
    private readonly Dictionary<string, FallbackInterfaceState> _fallbackInterfaceStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only InitializeTaskManagerCounters and the periodic refresh set this flag. Once it is false,
    /// TryReadTaskManagerMetrics returns early and never refreshes, so only another
    /// InitializeTaskManagerCounters call can turn it back on.
    /// </summary>
    private bool _networkTaskManagerCountersAvailable;
    private int _networkCounterRefreshTicks;
    /// <summary>
    /// The refresh interval starts at the minimum and doubles after each refresh that finds no
    /// instance changes: 10, 20, 40, 80, then capped at 120 reads.
    /// </summary>
    private int _networkCounterRefreshIntervalTicks = NetworkCounterRefreshMinTicks;
    private volatile bool _disposed;
    private string _selectedAdapterInstance = string.Empty;

    private const int NetworkCounterRefreshMinTicks = 10;
    private const int NetworkCounterRefreshMaxTicks = 120;
    private const int NetworkCounterCapacity = 32;
    private const string NoAdapter = "None";
    private const string NetworkLogCategory = "Network";
    private const string NetworkInterfaceCategory = "Network Interface";
    private const string NetworkBytesReceivedCounter = "Bytes Received/sec";
    private const string NetworkBytesSentCounter = "Bytes Sent/sec";

    public NetworkCollector(
        Action<string, string, Exception, TimeSpan?> logNonFatal,
        HardwarePerformanceCounterFactory? createPerformanceCounter = null)
    {
        _logNonFatal = logNonFatal ?? throw new ArgumentNullException(nameof(logNonFatal));
        // When no factory is given, HardwarePerformanceCounter.Create builds the real counters.
        _createPerformanceCounter = createPerformanceCounter ?? HardwarePerformanceCounter.Create;
    }

    public string Configure(string? selectedAdapter)
    {
        // Blank and "Auto" both normalize to empty, which makes TryRead return false until a named
        // adapter is configured.
        _selectedAdapterInstance = NormalizeAdapterSelection(selectedAdapter);
        _fallbackInterfaceStates.Clear();
        return _selectedAdapterInstance;
    }

    public void InitializeTaskManagerCounters()
    {
        try
        {
            if (!PerformanceCounterCategory.Exists(NetworkInterfaceCategory))
            {
                // If the category is missing, no counters are created and every read goes to the
                // fallback path.
                _networkTaskManagerCountersAvailable = false;
                return;
            }

            RefreshNetworkTaskManagerCounters();
            // Availability requires at least one counter in each of the received and sent
            // dictionaries.
            _networkTaskManagerCountersAvailable = HasNetworkTaskManagerCounters();
        }
        catch (Exception ex)
        {
            _networkTaskManagerCountersAvailable = false;
            _logNonFatal(NetworkLogCategory, "Task Manager counter initialization", ex, TimeSpan.FromSeconds(60));
        }
    }

    public bool TryRead(out NetworkSample sample)
    {
        if (_disposed)
        {
            sample = default;
            return false;
        }

        if (_selectedAdapterInstance.Length == 0)
        {
            sample = default;
            return false;
        }

        // Counters are tried first. The interface-statistics path runs only when the counter path
        // is unavailable, fails, or has no instance with the selected name.
        if (TryReadTaskManagerMetrics(out sample))
        {
            return true;
        }

        if (TryReadFallbackMetrics(out sample))
        {
            return true;
        }

        // TrySelectFallbackSample returns true whenever the selection is non-empty, so this line
        // runs when the fallback read throws, and it still yields a sample with null rates.
        sample = CreateUnavailableSelectionSample(_selectedAdapterInstance);
        return true;
    }

    public void Dispose()
    {
        _disposed = true;
        // After this, TryRead returns false because _disposed is set.
        DisposeCounterSet(_netReceivedCounters);
        DisposeCounterSet(_netSentCounters);
        _fallbackInterfaceStates.Clear();
    }

    private bool RefreshNetworkTaskManagerCounters()
    {
        try
        {
            var category = new PerformanceCounterCategory(NetworkInterfaceCategory);
            var instanceNames = category.GetInstanceNames();
            var countersChanged = SyncCounterSet(
                _netReceivedCounters,
                instanceNames,
                NetworkInterfaceCategory,
                NetworkBytesReceivedCounter);
            // The non-short-circuit |= makes sure the sent set is synced even when the received
            // set already changed.
            countersChanged |= SyncCounterSet(
                _netSentCounters,
                instanceNames,
                NetworkInterfaceCategory,
                NetworkBytesSentCounter);
            return countersChanged;
        }
        catch (Exception ex)
        {
            _logNonFatal(NetworkLogCategory, "Task Manager counter refresh", ex, TimeSpan.FromSeconds(60));
            // A failed refresh counts as "unchanged", so the refresh interval keeps doubling.
            return false;
        }
    }

    private bool TryReadTaskManagerMetrics(out NetworkSample sample)
    {
        sample = default;
        if (!_networkTaskManagerCountersAvailable)
        {
            return false;
        }

        try
        {
            // Each counter-path read counts as one tick. With an interval of 10, the tenth read
            // re-syncs the counters and resets the tick count to 0.
            _networkCounterRefreshTicks++;
            if (_networkCounterRefreshTicks >= _networkCounterRefreshIntervalTicks)
            {
                var countersChanged = RefreshNetworkTaskManagerCounters();
                // A refresh can leave one set empty. That turns off the counter path for later
                // reads.
                _networkTaskManagerCountersAvailable = HasNetworkTaskManagerCounters();
                _networkCounterRefreshIntervalTicks = NextRefreshIntervalTicks(
                    _networkCounterRefreshIntervalTicks,
                    NetworkCounterRefreshMinTicks,
                    NetworkCounterRefreshMaxTicks,
                    countersChanged);
                _networkCounterRefreshTicks = 0;
            }

            var readings = ReadCounterReadings();
            return TrySelectTaskManagerSample(_selectedAdapterInstance, readings, out sample);
        }
        catch (Exception ex)
        {
            _logNonFatal(NetworkLogCategory, "Task Manager metric read", ex, TimeSpan.FromSeconds(30));
            return false;
        }
    }

    private List<NetworkCounterReading> ReadCounterReadings()
    {
        var readings = new List<NetworkCounterReading>(_netReceivedCounters.Count);
        foreach (var pair in _netReceivedCounters)
        {
            // An instance that has a received counter but no sent counter is skipped.
            if (!_netSentCounters.TryGetValue(pair.Key, out var netSentCounter))
            {
                continue;
            }

            try
            {
                // Each counter was already read once when it was created, so this NextValue
                // returns a rate measured since the previous read.
                var down = pair.Value.NextValue();
                var up = netSentCounter.NextValue();
                readings.Add(new NetworkCounterReading(pair.Key, down, up));
            }
            catch (Exception)
            {
                // Ignore transient counter read errors.
            }
        }

        return readings;
    }

    private bool TryReadFallbackMetrics(out NetworkSample sample)
    {
        try
        {
            var netInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            var interfaceSnapshots = new List<FallbackInterfaceSnapshot>(netInterfaces.Length);
            // Snapshots are built for all interfaces, including down, loopback and tunnel ones, so
            // that every interface's baseline stays current.
            foreach (var netInterface in netInterfaces)
            {
                var statistics = netInterface.GetIPv4Statistics();
                interfaceSnapshots.Add(new FallbackInterfaceSnapshot(
                    netInterface.Id,
                    netInterface.Description ?? string.Empty,
                    netInterface.Name ?? string.Empty,
                    netInterface.OperationalStatus == OperationalStatus.Up,
                    netInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback,
                    netInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel,
                    statistics.BytesReceived,
                    statistics.BytesSent));
            }

            return TrySelectFallbackSample(
                _selectedAdapterInstance,
                interfaceSnapshots,
                _fallbackInterfaceStates,
                DateTime.UtcNow,
                out sample);
        }
        catch (Exception ex)
        {
            sample = default;
            _logNonFatal(NetworkLogCategory, "Fallback adapter metric read", ex, TimeSpan.FromSeconds(30));
            return false;
        }
    }

    /// <summary>
    /// Finds the first reading whose adapter equals the normalized selection, ignoring case. Unlike
    /// the fallback path, it does not strip a " #n" suffix. A negative, NaN or infinite rate
    /// becomes a null value.
    /// </summary>
    internal static bool TrySelectTaskManagerSample(
        string? selectedAdapter,
        IReadOnlyList<NetworkCounterReading> readings,
        out NetworkSample sample)
    {
        ArgumentNullException.ThrowIfNull(readings);
        sample = default;

        var normalizedSelection = NormalizeAdapterSelection(selectedAdapter);
        // With a blank or "Auto" selection, or no readings, it returns false so that the caller
        // tries the fallback.
        if (normalizedSelection.Length == 0 || readings.Count == 0)
        {
            return false;
        }

        foreach (var reading in readings)
        {
            if (!string.Equals(reading.Adapter, normalizedSelection, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            sample = new NetworkSample(
                reading.Adapter,
                ConvertBytesPerSecondToMbps(reading.DownBytesPerSec),
                ConvertBytesPerSecondToMbps(reading.UpBytesPerSec));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false only for a blank or "Auto" selection. Otherwise it returns either the first
    /// eligible matching interface or an unavailable sample with null rates.
    /// </summary>
    internal static bool TrySelectFallbackSample(
        string? selectedAdapter,
        IReadOnlyList<FallbackInterfaceSnapshot> interfaceSnapshots,
        IDictionary<string, FallbackInterfaceState> previousSamples,
        DateTime nowUtc,
        out NetworkSample sample)
    {
        ArgumentNullException.ThrowIfNull(interfaceSnapshots);
        ArgumentNullException.ThrowIfNull(previousSamples);
        sample = default;

        var normalizedSelection = NormalizeAdapterSelection(selectedAdapter);
        if (normalizedSelection.Length == 0)
        {
            return false;
        }

        // Drops baselines for interfaces that are no longer present, so a removed interface that
        // comes back starts fresh.
        SyncFallbackStateKeys(interfaceSnapshots, previousSamples);
        foreach (var interfaceSnapshot in interfaceSnapshots)
        {
            // Throughput is computed before the eligibility and name checks, so every interface's
            // baseline advances on each call. If this were moved after the filter, skipped
            // interfaces would keep old baselines.
            var hasThroughput = TryReadInterfaceThroughput(
                interfaceSnapshot,
                previousSamples,
                nowUtc,
                out var down,
                out var up);

            if (!IsEligibleFallbackInterface(interfaceSnapshot) ||
                !MatchesSelectedAdapter(normalizedSelection, interfaceSnapshot))
            {
                continue;
            }

            sample = new NetworkSample(
                normalizedSelection,
                hasThroughput ? down : null,
                hasThroughput ? up : null);
            return true;
        }

        // The selection is not among the up, non-loopback, non-tunnel interfaces. The sample still
        // reports the selection, but with null rates.
        sample = CreateUnavailableSelectionSample(normalizedSelection);
        return true;
    }

    private bool HasNetworkTaskManagerCounters()
    {
        return _netReceivedCounters.Count > 0 && _netSentCounters.Count > 0;
    }

    private bool SyncCounterSet(
        Dictionary<string, IHardwarePerformanceCounter> counterSet,
        string[] instanceNames,
        string categoryName,
        string counterName)
    {
        var changed = false;
        // The comparer matches the dictionaries' case-insensitive keys. Without it, an instance
        // whose casing changed would be removed and then re-added.
        var live = new HashSet<string>(instanceNames, StringComparer.OrdinalIgnoreCase);
        // Keys to remove are collected first, because removing entries while enumerating Keys
        // would throw.
        var toRemove = new List<string>();
        foreach (var key in counterSet.Keys)
        {
            if (!live.Contains(key))
            {
                toRemove.Add(key);
            }
        }

        foreach (var key in toRemove)
        {
            try { counterSet[key].Dispose(); }
            catch (Exception)
            {
                // Best effort cleanup.
            }
            counterSet.Remove(key);
            changed = true;
        }

        foreach (var instance in instanceNames)
        {
            if (counterSet.ContainsKey(instance))
            {
                continue;
            }

            IHardwarePerformanceCounter? counter = null;
            try
            {
                // An instance whose counter cannot be created or first read is left out. A later
                // refresh tries it again.
                counter = _createPerformanceCounter(categoryName, counterName, instance);
                // This first NextValue primes the rate counter, so that the first real read in
                // ReadCounterReadings measures an interval.
                counter.NextValue();
                counterSet[instance] = counter;
                changed = true;
            }
            catch (Exception)
            {
                // The counter is still null if the factory itself threw.
                DisposeCounter(counter);
            }
        }

        return changed;
    }

    private static void DisposeCounterSet(Dictionary<string, IHardwarePerformanceCounter> counterSet)
    {
        foreach (var counter in counterSet.Values)
        {
            try { counter.Dispose(); }
            catch (Exception)
            {
                // Best effort cleanup.
            }
        }

        counterSet.Clear();
    }

    private static void DisposeCounter(IHardwarePerformanceCounter? counter)
    {
        try
        {
            counter?.Dispose();
        }
        catch (Exception)
        {
            // Best effort cleanup.
        }
    }

    /// <summary>
    /// A change resets the interval to min. Otherwise the interval doubles up to max. For example,
    /// current 80 with max 120 gives 160, which is capped to 120.
    /// </summary>
    private static int NextRefreshIntervalTicks(int current, int min, int max, bool changed)
    {
        if (changed)
        {
            return min;
        }

        // The multiplication is done in long so that a large current value cannot overflow before
        // it is compared with max.
        var next = current * 2L;
        return next > max ? max : (int)next;
    }

    private static void SyncFallbackStateKeys(
        IReadOnlyList<FallbackInterfaceSnapshot> interfaceSnapshots,
        IDictionary<string, FallbackInterfaceState> previousSamples)
    {
        var activeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var snapshot in interfaceSnapshots)
        {
            // Snapshots with a blank StableKey are never tracked, so any baseline stored under
            // such a key would be pruned.
            if (!string.IsNullOrWhiteSpace(snapshot.StableKey))
            {
                activeKeys.Add(snapshot.StableKey);
            }
        }

        var staleKeys = new List<string>();
        foreach (var key in previousSamples.Keys)
        {
            if (!activeKeys.Contains(key))
            {
                staleKeys.Add(key);
            }
        }

        foreach (var key in staleKeys)
        {
            previousSamples.Remove(key);
        }
    }

    private static bool TryReadInterfaceThroughput(
        FallbackInterfaceSnapshot snapshot,
        IDictionary<string, FallbackInterfaceState> previousSamples,
        DateTime nowUtc,
        out float downMbps,
        out float upMbps)
    {
        downMbps = 0f;
        upMbps = 0f;

        if (string.IsNullOrWhiteSpace(snapshot.StableKey))
        {
            return false;
        }

        try
        {
            // Rate equals the byte difference divided by the elapsed seconds, then by 125,000
            // bytes per megabit. For example, 2,500,000 more bytes received over 2 s gives
            // 1,250,000 B/s, which is 10 Mbps.
            if (previousSamples.TryGetValue(snapshot.StableKey, out var previous))
            {
                var deltaSeconds = (nowUtc - previous.TimestampUtc).TotalSeconds;
                // When the elapsed time is zero or negative, for example when the clock stepped
                // back, the code falls through to rebaseline and reports no rate.
                if (deltaSeconds > 0)
                {
                    // A counter that dropped, for example after an interface reset, gives a
                    // negative difference, which is clamped to 0.
                    downMbps = Math.Max(0f, (float)((snapshot.BytesReceived - previous.BytesReceived) / deltaSeconds / 125000.0));
                    upMbps = Math.Max(0f, (float)((snapshot.BytesSent - previous.BytesSent) / deltaSeconds / 125000.0));
                    previousSamples[snapshot.StableKey] = new FallbackInterfaceState(
                        snapshot.BytesReceived,
                        snapshot.BytesSent,
                        nowUtc);
                    return true;
                }
            }

            // This runs on the first sighting, or when no time has passed. It records the baseline
            // only, so the next call can compute a rate.
            previousSamples[snapshot.StableKey] = new FallbackInterfaceState(
                snapshot.BytesReceived,
                snapshot.BytesSent,
                nowUtc);
            return false;
        }
        catch (Exception)
        {
            // Even when the calculation fails, the baseline is replaced, so the next call measures
            // from this point.
            previousSamples[snapshot.StableKey] = new FallbackInterfaceState(
                snapshot.BytesReceived,
                snapshot.BytesSent,
                nowUtc);
            downMbps = 0;
            upMbps = 0;
            return false;
        }
    }

    private static bool MatchesSelectedAdapter(string normalizedSelection, FallbackInterfaceSnapshot snapshot)
    {
        if (normalizedSelection.Length == 0)
        {
            return false;
        }

        var description = NormalizeDisplayName(snapshot.Description);
        var name = NormalizeDisplayName(snapshot.Name);
        if (string.Equals(normalizedSelection, description, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalizedSelection, name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The selection may be a performance-counter instance name such as "Adapter #2". Stripping
        // the numeric suffix lets it match an interface described as "Adapter".
        var selectionWithoutCounterSuffix = StripCounterDuplicateSuffix(normalizedSelection);
        return string.Equals(selectionWithoutCounterSuffix, description, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(selectionWithoutCounterSuffix, name, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEligibleFallbackInterface(FallbackInterfaceSnapshot snapshot)
    {
        return snapshot.IsOperational &&
               !snapshot.IsLoopback &&
               !snapshot.IsTunnel;
    }

    private static string NormalizeAdapterSelection(string? selectedAdapter)
    {
        if (string.IsNullOrWhiteSpace(selectedAdapter))
        {
            return string.Empty;
        }

        var trimmed = selectedAdapter.Trim();
        // "Auto" is treated the same as no selection.
        return string.Equals(trimmed, "Auto", StringComparison.OrdinalIgnoreCase) ? string.Empty : trimmed;
    }

    private static string NormalizeDisplayName(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    private static float? ConvertBytesPerSecondToMbps(double value)
    {
        // Multiplying by 8 and dividing by 1,000,000 gives Mbps, so 125,000 B/s becomes 1 Mbps,
        // the same factor as the fallback divisor.
        return IsFiniteNonNegative(value) ? (float)(value * 8 / 1_000_000.0) : null;
    }

    private static bool IsFiniteNonNegative(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
    }

    private static NetworkSample CreateUnavailableSelectionSample(string selectedAdapter)
    {
        var adapterName = NormalizeDisplayName(selectedAdapter);
        return new NetworkSample(
            adapterName.Length > 0 ? adapterName : NoAdapter,
            null,
            null);
    }

    /// <summary>
    /// Removes a trailing " #" followed by one or more digits. "Adapter #2" becomes "Adapter".
    /// "Adapter #" and "Adapter #x2" are returned unchanged.
    /// </summary>
    private static string StripCounterDuplicateSuffix(string instanceName)
    {
        var nSuffix = instanceName.LastIndexOf(" #", StringComparison.Ordinal);
        if (nSuffix < 0)
        {
            return instanceName;
        }

        var suffix = instanceName[(nSuffix + 2)..];
        foreach (var ch in suffix)
        {
            if (ch is < '0' or > '9')
            {
                return instanceName;
            }
        }

        // The digit loop passes trivially when nothing follows " #", so this length check is what
        // keeps such a name unchanged.
        return suffix.Length > 0 ? instanceName[..nSuffix] : instanceName;
    }
}
