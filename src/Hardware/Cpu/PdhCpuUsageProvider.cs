/*
 * Samples total CPU usage through a PDH query. The constructor opens a query and tries two counter
 * modes in an order chosen from the file version of Taskmgr.exe, keeping the first counter that
 * can be added. If no counter can be added, the query is released and every read returns an
 * invalid sample. ReadSample collects data under a lock, throws away the first successful
 * collection as a baseline, and then reads a formatted double clamped to 0–100. Dispose takes the
 * same lock to release the counter and then the query, so reads after disposal return invalid
 * samples.
 */
using System.Diagnostics;
using System.IO;
using Windows.Win32.Foundation;

namespace ResourceRadar.Hardware.Cpu;

public sealed class PdhCpuUsageProvider : ICpuUsageProvider, IDisposable
{
    /// <summary>
    /// A PDH per-value status that TryReadCounter accepts just like ERROR_SUCCESS.
    /// </summary>
    private const uint PdhCStatusNewData = 1u;

    /// <summary>
    /// Both candidates use the Processor Information object; TryAddCounter tries the second only if
    /// the first cannot be added.
    /// </summary>
    private static readonly string[] UtilityCounterPaths =
    {
        @"\Processor Information(_Total)\% Processor Utility",
        @"\Processor Information(0,_Total)\% Processor Utility"
    };

    private static readonly string[] ProcessorTimeCounterPaths =
    {
        @"\Processor(_Total)\% Processor Time"
    };

    /// <summary>
    /// This stays null if the open failed or no counter could be added, and ReadSample then returns
    /// invalid samples.
    /// </summary>
    private PdhQuerySafeHandle? _query;
    private PdhCounterSafeHandle? _counter;
    /// <summary>
    /// This keeps its default value when no counter was added, and invalid samples are still tagged
    /// with it.
    /// </summary>
    private CpuMetricMode _activeMode;
    /// <summary>
    /// Set by the first successful Collect; the sample from that call is reported as invalid.
    /// </summary>
    private bool _hasWarmupSample;
    private bool _disposed;
    /// <summary>
    /// Serializes ReadSample and Dispose so a collect never overlaps the release of the handles.
    /// </summary>
    private readonly object _sync = new();

    public PdhCpuUsageProvider()
    {
        if (PdhSafeHandles.OpenQuery(out var query) != (uint)WIN32_ERROR.ERROR_SUCCESS ||
            query is null)
        {
            // _query stays null here, so the provider yields only invalid samples.
            return;
        }

        _query = query;

        foreach (var mode in GetModePreferenceOrder())
        {
            var candidatePaths = mode == CpuMetricMode.ProcessorTime
                ? ProcessorTimeCounterPaths
                : UtilityCounterPaths;

            var counter = TryAddCounter(query, candidatePaths);
            if (counter is not null)
            {
                _counter = counter;
                _activeMode = mode;
                return;
            }
        }

        // Neither mode produced a counter, so the open query is released instead of being kept
        // with nothing to read.
        _query.Dispose();
        _query = null;
    }

    public CpuMetricMode ConfiguredMode => _activeMode;

    internal static CpuMetricMode SelectPreferredModeForTaskManagerVersion(Version? taskManagerVersion)
    {
        // Task Manager switched CPU utilization to % Processor Time
        // starting from build 26100.5061 and 26120.4161; all later builds use it too.
        // Earlier builds keep % Processor Utility.
        if (taskManagerVersion is null)
        {
            return CpuMetricMode.Utility;
        }

        var build = taskManagerVersion.Build;
        var revision = taskManagerVersion.Revision;

        // Examples: 26200.1 → ProcessorTime; 26120.4160 → Utility; 26100.5061 → ProcessorTime;
        // 26110.9999 reaches the final return → Utility.
        if (build > 26120)
        {
            return CpuMetricMode.ProcessorTime;
        }

        if (build == 26120)
        {
            return revision >= 4161 ? CpuMetricMode.ProcessorTime : CpuMetricMode.Utility;
        }

        if (build == 26100)
        {
            return revision >= 5061 ? CpuMetricMode.ProcessorTime : CpuMetricMode.Utility;
        }

        return CpuMetricMode.Utility;
    }

    public CpuSample ReadSample()
    {
        lock (_sync)
        {
            var capturedAt = DateTime.UtcNow;
            if (_disposed || _query is null)
            {
                return CpuSample.Invalid(_activeMode);
            }

            if (PdhSafeHandles.Collect(_query) != (uint)WIN32_ERROR.ERROR_SUCCESS)
            {
                return CpuSample.Invalid(_activeMode);
            }

            // PDH percentage counters are computed from two collections, so the first collection
            // only sets the baseline.
            if (!_hasWarmupSample)
            {
                _hasWarmupSample = true;
                return CpuSample.Invalid(_activeMode);
            }

            return TryReadCounter(_counter, out var value)
                ? new CpuSample(value, _activeMode, isValid: true, capturedAt)
                : CpuSample.Invalid(_activeMode);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The counter is released before its owning query, and the fields are cleared so later
            // reads take the early return.
            _counter?.Dispose();
            _query?.Dispose();
            _counter = null;
            _query = null;
        }
    }

    /// <summary>
    /// The preferred mode comes first and the other mode follows as a fallback, so the constructor
    /// tries both.
    /// </summary>
    private static CpuMetricMode[] GetModePreferenceOrder()
    {
        var preferredMode = SelectPreferredModeForTaskManagerVersion(GetTaskManagerVersion());
        return preferredMode == CpuMetricMode.ProcessorTime ?
        [
            CpuMetricMode.ProcessorTime,
            CpuMetricMode.Utility
        ] :
        [
            CpuMetricMode.Utility,
            CpuMetricMode.ProcessorTime
        ];
    }

    /// <summary>
    /// Returns null if the file is missing, if a version part is negative, or if any exception
    /// occurs; SelectPreferredModeForTaskManagerVersion maps null to Utility.
    /// </summary>
    private static Version? GetTaskManagerVersion()
    {
        try
        {
            var taskManagerPath = Path.Combine(Environment.SystemDirectory, "Taskmgr.exe");
            if (!File.Exists(taskManagerPath))
            {
                return null;
            }

            var versionInfo = FileVersionInfo.GetVersionInfo(taskManagerPath);
            if (versionInfo.FileBuildPart < 0 || versionInfo.FilePrivatePart < 0)
            {
                return null;
            }

            return new Version(
                versionInfo.FileMajorPart,
                versionInfo.FileMinorPart,
                versionInfo.FileBuildPart,
                versionInfo.FilePrivatePart);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// For each path, the English counter name is tried first and then the localized name, and the
    /// first handle obtained is returned. An EntryPointNotFoundException from the English call is
    /// swallowed so the localized attempt still runs, while any exception from the localized call
    /// moves on to the next path.
    /// </summary>
    private static PdhCounterSafeHandle? TryAddCounter(
        PdhQuerySafeHandle query,
        string[] candidatePaths)
    {
        foreach (var counterPath in candidatePaths)
        {
            try
            {
                if (PdhSafeHandles.AddCounter(
                        query,
                        counterPath,
                        useEnglishName: true,
                        out var counter) == (uint)WIN32_ERROR.ERROR_SUCCESS &&
                    counter is not null)
                {
                    return counter;
                }
            }
            catch (EntryPointNotFoundException)
            {
                // Some trimmed/custom Windows runtimes may expose fewer exports.
            }

            try
            {
                if (PdhSafeHandles.AddCounter(
                        query,
                        counterPath,
                        useEnglishName: false,
                        out var localizedCounter) == (uint)WIN32_ERROR.ERROR_SUCCESS &&
                    localizedCounter is not null)
                {
                    return localizedCounter;
                }
            }
            catch
            {
                // Try the next candidate.
            }
        }

        return null;
    }

    /// <summary>
    /// Fails on a null counter, an API error, a per-value status other than success or new data,
    /// NaN, or infinity. Otherwise the value is clamped, for example 103.7 → 100 and -0.2 → 0.
    /// </summary>
    private static bool TryReadCounter(PdhCounterSafeHandle? counter, out float value)
    {
        value = 0;

        if (counter is null)
        {
            return false;
        }

        if (PdhSafeHandles.GetDoubleValue(
                counter,
                out var rawValue,
                out var counterStatus) != (uint)WIN32_ERROR.ERROR_SUCCESS)
        {
            return false;
        }

        if ((counterStatus != (uint)WIN32_ERROR.ERROR_SUCCESS &&
             counterStatus != PdhCStatusNewData) ||
            double.IsNaN(rawValue) ||
            double.IsInfinity(rawValue))
        {
            return false;
        }

        value = Math.Clamp((float)rawValue, 0f, 100f);
        return true;
    }
}
