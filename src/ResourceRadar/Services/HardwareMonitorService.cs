/*
 * Holds the latest CPU, RAM, GPU, temperature, disk and network readings as public properties, and
 * GetSnapshot copies them into one MetricSnapshot under _snapshotLock. Settings are applied once
 * at construction and again on each SettingsChanged event; they choose the disk and network
 * sources, the hardware reader preferences and which telemetry must be polled. Start builds the
 * counters, the CPU provider and a fresh hardware reader, resets GPU and temperature state, and
 * then launches a main telemetry loop and an I/O loop. Callers can also ask for an immediate
 * refresh: requests merge into one pending reason that at most one worker serves, and while the
 * hardware reader is busy a bounded wait is armed instead of a worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;

namespace ResourceRadar;

public sealed partial class HardwareMonitorService : IDisposable
{
    private readonly object _cpuLock = new();
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Guards _pollingRequirements; ApplySettings swaps it and ReadPollingRequirements copies it
    /// out under this lock.
    /// </summary>
    private readonly object _pollingRequirementsLock = new();
    /// <summary>
    /// Guards the pending and active refresh reasons, the shared completion source, the
    /// worker-running flag and the bounded-wait token source as one unit.
    /// </summary>
    private readonly object _immediateTelemetryRefreshLock = new();
    /// <summary>
    /// GetSnapshot and the disk and network reset in ApplySettings take this lock, so a snapshot
    /// never mixes values from before and after a reset.
    /// </summary>
    private readonly object _snapshotLock = new();
    private readonly object _nonFatalLogLock = new();
    private readonly SettingsService? _settingsService;
    private readonly RamCollector _ramCollector;
    private readonly DiskIoCollector _diskCollector;
    private readonly NetworkCollector _networkCollector;
    private readonly HardwarePerformanceCounterFactory _createPerformanceCounter;
    /// <summary>
    /// Non-null while the service is started; Start refuses to run again while this or _pollTasks
    /// is set.
    /// </summary>
    private CancellationTokenSource? _cts;
    private ICpuUsageProvider? _cpuProvider;
    /// <summary>
    /// Empty means no disk instance is selected; changes are detected with a case-insensitive
    /// comparison.
    /// </summary>
    private string _selectedDiskInstance = string.Empty;
    private string _selectedNetworkAdapter = string.Empty;
    private DateTime _lastCpuInvalidLogUtc = DateTime.MinValue;
    private bool _cpuWasValid = true;
    private int _cpuInvalidSampleCount;
    private volatile bool _gpuTaskManagerCountersAvailable;
    private Func<CpuSample?>? _cpuSampleReadOverride;
    private Func<RamMetrics?>? _ramMetricsReadOverride;
    private Func<DiskIoSample?>? _diskIoSampleReadOverride;
    private Func<NetworkSample?>? _networkSampleReadOverride;
    private Func<SelectedGpuIdentity, HardwareReadSnapshot>? _hardwareReadSnapshotOverride;
    private Func<HardwareReader>? _hardwareReaderCreateOverride;
    private Func<HardwareReader, SelectedGpuIdentity, bool, HardwareReadSnapshot>? _hardwareReaderSnapshotReadOverride;
    private Func<HardwareTemperatureMetricKind, SelectedGpuIdentity, HardwareTemperatureSensorInventorySnapshot>?
        _temperatureSensorInventoryCaptureOverride;
    private Func<GpuTaskManagerSelectionResult>? _gpuTaskManagerTelemetryReadOverride;
    private Func<SelectedGpuIdentity?>? _independentGpuIdentityReadOverride;
    private Action? _hardwareReaderRecoveryOverride;
    private readonly Action<DiagnosticsEventLevel, string?, string, string>? _diagnosticsEventSink;
    private int _gpuCounterRefreshTicks;
    /// <summary>
    /// Ranges from GpuCounterRefreshMinTicks to GpuCounterRefreshMaxTicks (5 to 60); Start resets
    /// it to the minimum.
    /// </summary>
    private int _gpuCounterRefreshIntervalTicks = GpuCounterRefreshMinTicks;
    private const int GpuCounterRefreshMinTicks = 5;
    private const int GpuCounterRefreshMaxTicks = 60;
    private const int GpuMissingSelectionRecoveryThreshold = 2;
    private const string GpuWmiQuery = "SELECT Name FROM Win32_VideoController";
    private const int GpuEngineCounterCapacity = 128;
    private const int GpuMemoryCounterCapacity = 32;
    private const int GpuAdapterCapacity = 16;
    /// <summary>
    /// unchecked lets the hex literal, which is above int.MaxValue, be reinterpreted as the
    /// negative int HRESULT.
    /// </summary>
    private const int DxgiErrorNotFound = unchecked((int)0x887A0002);
    private const int DxgiAdapterFlagSoftware = 2;

    /// <summary>
    /// Native entry point in dxgi.dll; the return value is an HRESULT and the factory comes back as
    /// a COM interface.
    /// </summary>
    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern int CreateDXGIFactory1(
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IDXGIFactory1 ppFactory);

    /// <summary>
    /// Counter dictionaries are keyed by instance name with case-insensitive lookup and are
    /// presized with the capacity constants to limit rehashing.
    /// </summary>
    private readonly Dictionary<string, IHardwarePerformanceCounter> _gpuEngineCounters =
        new(GpuEngineCounterCapacity, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GpuEngineKey> _gpuEngineParsedKeys =
        new(GpuEngineCounterCapacity, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IHardwarePerformanceCounter> _gpuDedicatedUsageCounters =
        new(GpuMemoryCounterCapacity, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IHardwarePerformanceCounter> _gpuSharedUsageCounters =
        new(GpuMemoryCounterCapacity, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IHardwarePerformanceCounter> _gpuDedicatedBudgetCounters =
        new(GpuMemoryCounterCapacity, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GpuAdapterKey> _gpuMemoryParsedKeys =
        new(GpuMemoryCounterCapacity, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike the string-keyed counter maps above, these aggregates are keyed by parsed engine and
    /// adapter keys.
    /// </summary>
    private readonly Dictionary<GpuEngineKey, float> _gpuEngineUsageSums = new(GpuEngineCounterCapacity);
    private readonly Dictionary<GpuAdapterKey, float> _gpuAdapterMaxUsage = new(GpuAdapterCapacity);
    private readonly Dictionary<GpuAdapterKey, GpuTaskManagerAdapterInfo> _gpuTaskManagerAdapterInfo =
        new(GpuAdapterCapacity);
    private readonly HashSet<GpuAdapterKey> _gpuTaskManagerVisibleAdapters = new();
    /// <summary>
    /// Empty until Start fills it with the two poll loop tasks.
    /// </summary>
    private Task[] _pollTasks = Array.Empty<Task>();
    private readonly Dictionary<string, DateTime> _lastNonFatalLogUtcByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile so the lock-free checks in RequestImmediateTelemetryRefreshAsync see writes made on
    /// other threads.
    /// </summary>
    private volatile bool _disposed;
    private volatile bool _isStopping;
    private readonly int _interval;
    private HardwareReader? _hardwareReader;
    private ResourceRadar.Hardware.HardwareSensorPreferences _hardwareReaderPreferences =
        ResourceRadar.Hardware.HardwareSensorPreferences.Default;
    private TimeSpan _hardwareReaderOperationTimeout = DefaultHardwareReaderOperationTimeout;
    private readonly object _temperatureSensorInventoryCacheLock = new();
    private HardwareTemperatureSensorInventorySnapshot _cachedCpuTemperatureSensorInventory;
    private HardwareTemperatureSensorInventorySnapshot _cachedGpuTemperatureSensorInventory;
    /// <summary>
    /// Used as a flag: non-zero means a hardware reader operation is running, and it is read with
    /// Volatile.Read.
    /// </summary>
    private int _hardwareReaderOperationInFlight;
    private int _pendingHardwareReaderPreferenceApply;
    private long _hardwareReaderInFlightSkipCount;
    private long _hardwareReaderOperationTimeoutCount;
    private long _hardwareReaderDeferredPreferenceApplyCount;
    /// <summary>
    /// Incremented each time an immediate refresh is deferred behind a bounded wait because the
    /// reader was busy.
    /// </summary>
    private long _hardwareReaderDeferredImmediateRefreshCount;
    private HardwarePollingRequirements _pollingRequirements = DefaultPollingRequirements;
    /// <summary>
    /// Pending is the merged reason waiting for the worker; active is the reason the worker is
    /// currently running.
    /// </summary>
    private HardwareTelemetryRefreshReason _pendingImmediateTelemetryRefreshReason;
    private HardwareTelemetryRefreshReason _activeImmediateTelemetryRefreshReason;
    /// <summary>
    /// One completion shared by every caller whose request is merged into the current batch; null
    /// when nothing is outstanding.
    /// </summary>
    private TaskCompletionSource<bool>? _immediateTelemetryRefreshCompletion;
    private CancellationTokenSource? _immediateTelemetryRefreshBoundedWaitCts;
    private bool _immediateTelemetryRefreshWorkerRunning;
    private DateTime _lastGpuAdapterMetadataRefreshUtc = DateTime.MinValue;
    private DateTime _nextGpuReaderRecoveryUtc = DateTime.MinValue;
    private DateTime _temperatureSelectionHardwareSnapshotPreserveUntilUtc = DateTime.MinValue;
    private int _gpuMissingSelectionStreak;
    private int _gpuMissingUsageStreak;
    private int _gpuMissingTemperatureStreak;
    private ResourceRadar.Hardware.SelectedGpuIdentity _lastGpuTemperatureAvailableGpu =
        ResourceRadar.Hardware.SelectedGpuIdentity.Empty;
    private readonly GpuTemperatureProviderHost _gpuTemperatureProviderHost;
    private readonly bool _gpuTemperatureProviderHostInjected;

    /// <summary>
    /// The *Available flags let consumers tell a genuine zero reading apart from a missing one.
    /// </summary>
    public float CpuUsage { get; private set; }
    public bool CpuUsageAvailable { get; private set; }
    public CpuMetricMode ActiveCpuMode { get; private set; }
    public float RamUsagePercent { get; private set; }
    public float RamUsedGB { get; private set; }
    public float RamTotalGB { get; private set; }
    public bool RamUsageAvailable { get; private set; }
    public float GpuUsage { get; private set; }
    public float CpuTemperature { get; private set; }
    public bool CpuTemperatureAvailable { get; private set; }
    public CpuTemperatureSource CpuTemperatureSource { get; private set; }
    public TemperatureConfidence CpuTemperatureConfidence { get; private set; }
    public bool CpuTemperatureIsCoarse { get; private set; }
    public float GpuTemperature { get; private set; }
    public bool GpuTemperatureAvailable { get; private set; }
    public GpuTemperatureSource GpuTemperatureSource { get; private set; }
    public GpuTemperatureUnavailableReason GpuTemperatureUnavailableReason { get; private set; }
    public TemperatureConfidence GpuTemperatureConfidence { get; private set; }
    public float GpuMemUsedMB { get; private set; }
    public float GpuMemTotalMB { get; private set; }
    public bool GpuAvailable { get; private set; }
    public string CpuName { get; private set; } = string.Empty;
    public TemperatureMetadata CpuTemperatureMetadata { get; private set; } = TemperatureMetadata.None;
    public TemperatureMetadata GpuTemperatureMetadata { get; private set; } = TemperatureMetadata.None;
    /// <summary>
    /// Placeholder text shown until a GPU is identified; Start puts it back on every start.
    /// </summary>
    public string GpuName { get; private set; } = "Detecting...";
    public SelectedGpuIdentity SelectedGpu { get; private set; } = SelectedGpuIdentity.Empty;
    public float DiskReadMBps { get; private set; }
    public float DiskWriteMBps { get; private set; }
    public bool DiskReadAvailable { get; private set; }
    public bool DiskWriteAvailable { get; private set; }
    public string NetAdapter { get; private set; } = "None";
    public float NetDownMbps { get; private set; }
    public float NetUpMbps { get; private set; }
    public bool NetDownAvailable { get; private set; }
    public bool NetUpAvailable { get; private set; }

    /// <summary>
    /// Forwards to the internal constructor, which then uses the default counter factory, no
    /// diagnostics sink and the built-in GPU temperature providers.
    /// </summary>
    public HardwareMonitorService(int intervalMs = 500, SettingsService? settingsService = null)
        : this(intervalMs, settingsService, null)
    {
    }

    internal HardwareMonitorService(
        int intervalMs = 500,
        SettingsService? settingsService = null,
        HardwarePerformanceCounterFactory? createPerformanceCounter = null,
        Action<DiagnosticsEventLevel, string?, string, string>? diagnosticsEventSink = null,
        GpuTemperatureProviderHost? gpuTemperatureProviderHost = null)
    {
        _interval = intervalMs;
        _settingsService = settingsService;
        _diagnosticsEventSink = diagnosticsEventSink;
        // Falls back to the real performance counter factory when none is supplied.
        _createPerformanceCounter = createPerformanceCounter ?? HardwarePerformanceCounter.Create;
        // With no injected host, one is built over the NVIDIA NVML, AMD ADLX and Intel Level Zero
        // Sysman providers.
        _gpuTemperatureProviderHost = gpuTemperatureProviderHost ?? new GpuTemperatureProviderHost(
            new IGpuTemperatureProviderClient[]
            {
                new NvidiaNvmlTemperatureProvider(),
                new AmdAdlxTemperatureProvider(),
                new IntelLevelZeroSysmanTemperatureProvider()
            });
        _gpuTemperatureProviderHostInjected = gpuTemperatureProviderHost != null;
        _ramCollector = new RamCollector();
        // Both collectors get LogNonFatal as their error callback.
        _diskCollector = new DiskIoCollector(LogNonFatal);
        _networkCollector = new NetworkCollector(LogNonFatal);

        // The current settings are applied once before subscribing, so the change handler cannot
        // run before the initial configuration is in place.
        if (_settingsService != null)
        {
            ApplySettings(_settingsService.Current);
            _settingsService.SettingsChanged += OnSettingsChanged;
        }
    }

    private void OnSettingsChanged(object? sender, AppSettingsChangedEventArgs e)
    {
        // Evaluated before ApplySettings runs, so any service state it looks at still holds the
        // previous settings.
        var shouldRecoverGpu = ShouldRecoverGpuReaderAfterDisplayModeChange(e);

        // Only the hardware-monitor part of the diff is passed, so sources whose settings did not
        // change are not reconfigured.
        ApplySettings(e.Settings, e.Diff.Domains.HardwareMonitor);
        if (shouldRecoverGpu)
        {
            RecoverGpuReaderAfterGpuUsageRefreshRequested();
        }
    }

    private void ApplySettings(AppSettings settings)
    {
        ApplySettings(settings, InitialHardwareSettingsImpact);
    }

    /// <summary>
    /// Each block runs only when its impact flag is set. Adapter and disk changes are compared
    /// case-insensitively, so a switch from "Ethernet" to "ethernet" is not a change and keeps the
    /// current readings.
    /// </summary>
    private void ApplySettings(AppSettings settings, HardwareMonitorSettingsImpact impact)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(impact);

        var networkAdapterChanged = false;
        if (impact.NetworkSource)
        {
            // What is stored is the name Configure returns, not the raw setting.
            var configuredNetworkAdapter = _networkCollector.Configure(settings.SelectedNetworkAdapter);
            networkAdapterChanged = !string.Equals(
                _selectedNetworkAdapter,
                configuredNetworkAdapter,
                StringComparison.OrdinalIgnoreCase);
            _selectedNetworkAdapter = configuredNetworkAdapter;
        }

        var diskInstanceChanged = false;
        if (impact.DiskSource)
        {
            var previousDiskInstance = _selectedDiskInstance;
            // ConfigureDiskCounters updates _selectedDiskInstance itself, so the result is
            // compared against the value captured just before the call.
            ConfigureDiskCounters(settings.SelectedDiskInstance);
            diskInstanceChanged = !string.Equals(
                previousDiskInstance,
                _selectedDiskInstance,
                StringComparison.OrdinalIgnoreCase);
        }

        // Rates measured on the old source are zeroed and marked unavailable, so a snapshot never
        // pairs a new adapter or disk with the previous one's rate.
        if (networkAdapterChanged || diskInstanceChanged)
        {
            lock (_snapshotLock)
            {
                if (networkAdapterChanged)
                {
                    NetDownMbps = 0f;
                    NetUpMbps = 0f;
                    NetDownAvailable = false;
                    NetUpAvailable = false;
                    // Uses "None" when no adapter is configured, the same as the property's
                    // initial value.
                    NetAdapter = _selectedNetworkAdapter.Length > 0 ? _selectedNetworkAdapter : "None";
                }

                if (diskInstanceChanged)
                {
                    DiskReadMBps = 0f;
                    DiskWriteMBps = 0f;
                    DiskReadAvailable = false;
                    DiskWriteAvailable = false;
                }
            }
        }

        // The preference set is rebuilt for either change, but the preservation window is marked
        // only when the temperature sensor selection changed, and always before the preferences
        // are applied.
        if (impact.GpuPreference || impact.TemperatureSensorSelection)
        {
            _hardwareReaderPreferences = BuildHardwareReaderPreferences(settings);
            if (impact.TemperatureSensorSelection)
            {
                MarkTemperatureSelectionHardwareSnapshotPreservationWindow();
            }

            ApplyHardwareReaderPreferences();
        }

        // The previous requirements are kept to detect GPU usage being switched on. For example,
        // if GPU usage goes from off to on while CPU temperature stays on, the reader is kept and
        // GPU recovery runs; if all three reader-backed metrics are off, the reader is released
        // instead.
        if (impact.PollingRequirements)
        {
            var nextPollingRequirements = HardwarePollingRequirements.FromSettings(settings);
            HardwarePollingRequirements previousPollingRequirements;

            lock (_pollingRequirementsLock)
            {
                previousPollingRequirements = _pollingRequirements;
                _pollingRequirements = nextPollingRequirements;
            }

            ResetSuppressedTelemetryState(nextPollingRequirements);
            if (!RequiresHardwareReader(nextPollingRequirements))
            {
                ReleaseHardwareReaderForSuppressedTelemetry();
            }
            else if (!previousPollingRequirements.GpuUsage && nextPollingRequirements.GpuUsage)
            {
                RecoverGpuReaderAfterGpuUsageRefreshRequested();
            }
        }
    }

    /// <summary>
    /// Everything runs under _lifecycleLock: counters and the CPU provider are set up first, then
    /// the reader is rebuilt, then GPU and temperature state is reset, and the poll loops start
    /// last so they begin from that reset state.
    /// </summary>
    public void Start()
    {
        lock (_lifecycleLock)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(HardwareMonitorService));

            if (_cts != null || _pollTasks.Length != 0)
                throw new InvalidOperationException("Hardware monitor service is already started.");

            _isStopping = false;

            InitCounters();
            ConfigureCpuProvider();
            try
            {
                // A reader left over from an earlier run is disposed, and any failure is swallowed
                // because it is replaced immediately.
                _hardwareReader?.Dispose();
            }
            catch (Exception)
            {
                // Reader teardown failure is non-recoverable at this point; a fresh reader is created below.
            }

            _hardwareReader = null;

            // If the reader cannot be created, the failure is logged with a 15-second interval and
            // the service starts without a reader.
            try
            {
                _hardwareReader = TryCreateOpenHardwareReader("Initialization");
            }
            catch (Exception ex)
            {
                _hardwareReader = null;
                LogNonFatal(
                    "HardwareReader",
                    "Initialization",
                    ex,
                    TimeSpan.FromSeconds(15));
            }

            CpuTemperature = 0f;
            CpuTemperatureAvailable = false;
            CpuTemperatureSource = CpuTemperatureSource.Unavailable;
            CpuTemperatureConfidence = TemperatureConfidence.None;
            CpuTemperatureIsCoarse = false;
            CpuTemperatureMetadata = TemperatureMetadata.None;
            CpuName = string.Empty;
            GpuUsage = 0f;
            GpuTemperature = 0f;
            GpuTemperatureAvailable = false;
            GpuTemperatureSource = GpuTemperatureSource.Unavailable;
            GpuTemperatureUnavailableReason = GpuTemperatureUnavailableReason.None;
            GpuTemperatureConfidence = TemperatureConfidence.None;
            GpuTemperatureMetadata = TemperatureMetadata.None;
            GpuMemUsedMB = 0f;
            GpuMemTotalMB = 0f;
            GpuAvailable = false;
            GpuName = "Detecting...";
            SelectedGpu = SelectedGpuIdentity.Empty;
            _gpuCounterRefreshTicks = 0;
            _gpuCounterRefreshIntervalTicks = GpuCounterRefreshMinTicks;
            _gpuTaskManagerAdapterInfo.Clear();
            _gpuTaskManagerVisibleAdapters.Clear();
            _lastGpuAdapterMetadataRefreshUtc = DateTime.MinValue;
            ResetGpuReaderRecoveryState();

            // The same token is passed into each loop and to Task.Run, so cancelling it affects
            // both pipelines.
            _cts = new CancellationTokenSource();
            _pollTasks = StartPollPipelines(_cts.Token);
        }
    }

    /// <summary>
    /// All properties are read inside one lock, so the returned snapshot is internally consistent
    /// against the locked resets in ApplySettings.
    /// </summary>
    public MetricSnapshot GetSnapshot()
    {
        lock (_snapshotLock)
        {
            return new MetricSnapshot(
                CpuUsage,
                ActiveCpuMode,
                RamUsagePercent,
                RamUsedGB,
                RamTotalGB,
                GpuUsage,
                CpuTemperature,
                CpuTemperatureAvailable,
                CpuTemperatureSource,
                CpuTemperatureConfidence,
                CpuTemperatureIsCoarse,
                GpuTemperature,
                GpuTemperatureAvailable,
                GpuTemperatureSource,
                GpuTemperatureUnavailableReason,
                GpuTemperatureConfidence,
                GpuMemUsedMB,
                GpuMemTotalMB,
                GpuName,
                GpuAvailable,
                DiskReadMBps,
                DiskWriteMBps,
                NetDownMbps,
                NetUpMbps,
                NetAdapter,
                CpuTemperatureMetadata,
                GpuTemperatureMetadata)
            {
                SelectedGpu = SelectedGpu,
                CpuName = CpuName,
                CpuUsageAvailable = CpuUsageAvailable,
                RamUsageAvailable = RamUsageAvailable,
                DiskReadAvailable = DiskReadAvailable,
                DiskWriteAvailable = DiskWriteAvailable,
                NetDownAvailable = NetDownAvailable,
                NetUpAvailable = NetUpAvailable
            };
        }
    }

    /// <summary>
    /// Whitespace-only values are reported as an empty string.
    /// </summary>
    public string GetConfiguredDiskInstance()
    {
        var configured = _selectedDiskInstance;
        return string.IsNullOrWhiteSpace(configured) ? string.Empty : configured;
    }

    public string GetConfiguredNetworkAdapter()
    {
        var configured = _selectedNetworkAdapter;
        return string.IsNullOrWhiteSpace(configured) ? string.Empty : configured;
    }

    private void InitCounters()
    {
        // Reapplies the currently stored disk instance, so a selection made before Start carries
        // over.
        ConfigureDiskCounters(_selectedDiskInstance);
        InitGpuTaskManagerCounters();
        _networkCollector.InitializeTaskManagerCounters();
    }

    /// <summary>
    /// The main loop starts with no delay and a cadence fixed at start time. The I/O loop waits
    /// half its 500 ms cadence (250 ms) and gets GetIoPollCadence as a method rather than a fixed
    /// value.
    /// </summary>
    private Task[] StartPollPipelines(CancellationToken ct)
    {
        return new[]
        {
            Task.Run(() => PollMetricLoop(
                "MainTelemetry",
                MainTelemetryLoop,
                TimeSpan.Zero,
                GetMainMetricCadence(),
                ct), ct),

            Task.Run(() => PollMetricLoop(
                "IO",
                IoLoop,
                TimeSpan.FromMilliseconds(GetIoMetricCadence().TotalMilliseconds / 2),
                GetIoPollCadence,
                ct), ct)
        };
    }

    private TimeSpan GetMainMetricCadence()
    {
        // The main cadence is never faster than one second: the default 500 ms interval gives 1000
        // ms, while 2000 ms stays 2000 ms.
        return TimeSpan.FromMilliseconds(Math.Max(1000, _interval));
    }

    private static TimeSpan GetIoMetricCadence()
    {
        // I/O counters are polled at 2 Hz while disk or network telemetry is needed.
        return TimeSpan.FromMilliseconds(500);
    }

    private TimeSpan GetIoPollCadence()
    {
        // Returns 500 ms when disk or network I/O is required, or when suppressed I/O state
        // remains; otherwise it returns the slower main cadence (for example, 1000 ms).
        var requirements = ReadPollingRequirements();
        if (requirements.DiskIo || requirements.NetworkIo)
        {
            return GetIoMetricCadence();
        }

        return HasSuppressedIoTelemetryState(requirements) ? GetIoMetricCadence() : GetMainMetricCadence();
    }

    private static string FormatPollingRequirements(HardwarePollingRequirements requirements)
    {
        // Builds a one-line summary of every requirement flag for diagnostics text.
        return
            $"cpu={requirements.CpuUsage}, ram={requirements.RamUsage}, gpu={requirements.GpuUsage}, cpuTemp={requirements.CpuTemperature}, gpuTemp={requirements.GpuTemperature}, diskIo={requirements.DiskIo}, networkIo={requirements.NetworkIo}";
    }

    private HardwarePollingRequirements ReadPollingRequirements()
    {
        lock (_pollingRequirementsLock)
        {
            return _pollingRequirements;
        }
    }

    private static bool RequiresHardwareReader(HardwarePollingRequirements requirements)
    {
        // Only CPU temperature, GPU usage and GPU temperature need the hardware reader; CPU usage,
        // RAM, disk and network do not.
        return requirements.CpuTemperature || requirements.GpuUsage || requirements.GpuTemperature;
    }

    private void RecordHardwareReaderEvent(DiagnosticsEventLevel level, string code, string message)
    {
        // Every event is recorded under the fixed source "HardwareReader", and exceptions thrown
        // by the sink are swallowed.
        try
        {
            _diagnosticsEventSink?.Invoke(level, "HardwareReader", code, message);
        }
        catch (Exception)
        {
            // Diagnostics recording is best-effort; hardware sampling must not depend on the recorder.
        }
    }

    private bool IsHardwareReaderOperationInFlight()
    {
        // Volatile.Read makes a flag written on another thread visible without taking a lock.
        return Volatile.Read(ref _hardwareReaderOperationInFlight) != 0;
    }

    // Requests an immediate background telemetry refresh without blocking the caller.
    // When the reader is already in flight, keeps at most one bounded pending request and one worker.
    internal Task RequestImmediateTelemetryRefreshAsync(HardwareTelemetryRefreshReason reason)
    {
        // A quick check before locking; it is repeated inside the lock because stopping or
        // disposal can begin between the two checks.
        if (reason == HardwareTelemetryRefreshReason.None || _isStopping || _disposed)
        {
            return Task.CompletedTask;
        }

        Task refreshTask;
        bool startWorker;
        lock (_immediateTelemetryRefreshLock)
        {
            if (_isStopping || _disposed)
            {
                return Task.CompletedTask;
            }

            // Several requests made before the worker picks them up collapse into one pending
            // reason.
            _pendingImmediateTelemetryRefreshReason = MergeImmediateTelemetryRefreshReason(
                _pendingImmediateTelemetryRefreshReason,
                reason);
            // RunContinuationsAsynchronously keeps callers' continuations from running inline on
            // the worker thread when it completes this task.
            _immediateTelemetryRefreshCompletion ??=
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            refreshTask = _immediateTelemetryRefreshCompletion.Task;

            // A worker starts only when none is running and the reader is idle; otherwise the
            // request stays pending and a bounded wait may be armed.
            startWorker = TryMarkImmediateTelemetryRefreshWorkerStartedUnsafe();
            if (!startWorker)
            {
                ArmImmediateTelemetryRefreshBoundedWaitIfReaderGuardedUnsafe();
            }
        }

        if (startWorker)
        {
            _ = Task.Run(ProcessImmediateTelemetryRefreshQueue);
        }

        return refreshTask;
    }

    /// <summary>
    /// The caller must hold _immediateTelemetryRefreshLock. This sets the running flag only if no
    /// worker runs, something is pending, the service is live and the reader is idle.
    /// </summary>
    private bool TryMarkImmediateTelemetryRefreshWorkerStartedUnsafe()
    {
        if (_immediateTelemetryRefreshWorkerRunning ||
            _pendingImmediateTelemetryRefreshReason == HardwareTelemetryRefreshReason.None ||
            _isStopping ||
            _disposed ||
            IsHardwareReaderOperationInFlight())
        {
            return false;
        }

        _immediateTelemetryRefreshWorkerRunning = true;
        return true;
    }

    /// <summary>
    /// Takes the lock and starts a worker only if
    /// TryMarkImmediateTelemetryRefreshWorkerStartedUnsafe allows it, launching it outside the
    /// lock.
    /// </summary>
    private void StartImmediateTelemetryRefreshWorkerIfPending()
    {
        bool startWorker;
        lock (_immediateTelemetryRefreshLock)
        {
            startWorker = TryMarkImmediateTelemetryRefreshWorkerStartedUnsafe();
        }

        if (startWorker)
        {
            _ = Task.Run(ProcessImmediateTelemetryRefreshQueue);
        }
    }

    /// <summary>
    /// Each pass decides under the lock and refreshes outside it. Requests that arrive during a
    /// refresh set the pending reason again and are served on the next pass. The shared completion
    /// is set to true only once nothing is pending, so callers wait for every merged request,
    /// including later ones.
    /// </summary>
    private void ProcessImmediateTelemetryRefreshQueue()
    {
        try
        {
            while (true)
            {
                TaskCompletionSource<bool>? completion = null;
                CancellationTokenSource? detachedBoundedWaitCts = null;
                var finishWithoutRefresh = false;
                var reason = HardwareTelemetryRefreshReason.None;

                lock (_immediateTelemetryRefreshLock)
                {
                    if (_pendingImmediateTelemetryRefreshReason == HardwareTelemetryRefreshReason.None)
                    {
                        _immediateTelemetryRefreshWorkerRunning = false;
                        _activeImmediateTelemetryRefreshReason = HardwareTelemetryRefreshReason.None;
                        completion = _immediateTelemetryRefreshCompletion;
                        _immediateTelemetryRefreshCompletion = null;
                        detachedBoundedWaitCts = DetachImmediateTelemetryRefreshBoundedWaitCtsUnsafe();
                        finishWithoutRefresh = true;
                    }
                    else if (_isStopping || _disposed)
                    {
                        _immediateTelemetryRefreshWorkerRunning = false;
                        _activeImmediateTelemetryRefreshReason = HardwareTelemetryRefreshReason.None;
                        return;
                    }
                    else if (IsHardwareReaderOperationInFlight())
                    {
                        // The reader guard is held elsewhere; keep the pending request and arm a bounded wait.
                        _immediateTelemetryRefreshWorkerRunning = false;
                        _activeImmediateTelemetryRefreshReason = HardwareTelemetryRefreshReason.None;
                        ArmImmediateTelemetryRefreshBoundedWaitIfReaderGuardedUnsafe();
                        finishWithoutRefresh = true;
                    }
                    else
                    {
                        // The pending reason is claimed and cleared, so anything merged from here
                        // on counts as a new request.
                        reason = _pendingImmediateTelemetryRefreshReason;
                        _pendingImmediateTelemetryRefreshReason = HardwareTelemetryRefreshReason.None;
                        _activeImmediateTelemetryRefreshReason = reason;
                    }
                }

                if (finishWithoutRefresh)
                {
                    detachedBoundedWaitCts?.Dispose();
                    completion?.TrySetResult(true);
                    return;
                }

                try
                {
                    RunImmediateTelemetryRefresh(reason);
                }
                finally
                {
                    lock (_immediateTelemetryRefreshLock)
                    {
                        // Cleared only if it still matches the reason this pass ran.
                        if (_activeImmediateTelemetryRefreshReason == reason)
                        {
                            _activeImmediateTelemetryRefreshReason = HardwareTelemetryRefreshReason.None;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On any failure all queue state is reset, and the shared task is faulted with the
            // exception so awaiting callers see it.
            TaskCompletionSource<bool>? completion = null;
            CancellationTokenSource? detachedBoundedWaitCts = null;
            lock (_immediateTelemetryRefreshLock)
            {
                _pendingImmediateTelemetryRefreshReason = HardwareTelemetryRefreshReason.None;
                _activeImmediateTelemetryRefreshReason = HardwareTelemetryRefreshReason.None;
                _immediateTelemetryRefreshWorkerRunning = false;
                completion = _immediateTelemetryRefreshCompletion;
                _immediateTelemetryRefreshCompletion = null;
                detachedBoundedWaitCts = DetachImmediateTelemetryRefreshBoundedWaitCtsUnsafe();
            }

            detachedBoundedWaitCts?.Dispose();
            completion?.TrySetException(ex);
        }
    }

    private void ArmImmediateTelemetryRefreshBoundedWaitIfReaderGuardedUnsafe()
    {
        // Arms a wait only when no worker runs, a request is pending and the reader is busy; the
        // caller must hold _immediateTelemetryRefreshLock.
        if (_immediateTelemetryRefreshWorkerRunning ||
            _pendingImmediateTelemetryRefreshReason == HardwareTelemetryRefreshReason.None ||
            !IsHardwareReaderOperationInFlight())
        {
            return;
        }

        // Needs an outstanding completion and allows at most one armed wait at a time.
        if (_immediateTelemetryRefreshCompletion == null ||
            _immediateTelemetryRefreshBoundedWaitCts != null)
        {
            return;
        }

        var boundedWaitCts = new CancellationTokenSource();
        _immediateTelemetryRefreshBoundedWaitCts = boundedWaitCts;
        Interlocked.Increment(ref _hardwareReaderDeferredImmediateRefreshCount);

        // The callback captures this specific token source instance and passes it to the elapsed
        // handler.
        boundedWaitCts.Token.Register(() =>
            OnImmediateTelemetryRefreshBoundedWaitElapsed(boundedWaitCts));
        boundedWaitCts.CancelAfter(ImmediateTelemetryRefreshBoundedWait);
    }

    /// <summary>
    /// Clears the field under the lock so a new wait can be armed; the caller disposes the returned
    /// source after leaving the lock.
    /// </summary>
    private CancellationTokenSource? DetachImmediateTelemetryRefreshBoundedWaitCtsUnsafe()
    {
        var cts = _immediateTelemetryRefreshBoundedWaitCts;
        _immediateTelemetryRefreshBoundedWaitCts = null;
        return cts;
    }
}
