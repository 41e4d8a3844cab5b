/*
 * Builds the toolbar window: it wires the named sections from the window markup into per-metric
 * lookup tables, gives each value text block its own brush, and creates the refresh, I/O refresh
 * and save-debounce timers. The constructor subscribes to window and settings events and applies
 * the window behavior and placement from its own clone of the current settings. The constructor
 * does not start the timers; OnLoaded starts them after it has read the native window handle and
 * installed the message and foreground hooks. Claude and Codex snapshot subscriptions call back
 * into the window's refresh methods. The native declarations at the end give the other parts of
 * the class window positioning, window style and foreground-change access.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Diagnostics;
using ResourceRadar.Security;
using ResourceRadar.Toolbar;

namespace ResourceRadar;

public partial class ToolbarWindow
{
    /// <summary>
    /// Fixed section widths in device-independent units, one per layout kind, so a section keeps a
    /// stable width whatever value it shows.
    /// </summary>
    private const double SingleBarSectionWidth = 58;
    private const double SingleBarLineAreaSectionWidth = 76;
    private const double DualTextSectionWidth = 89;
    private const double NetworkLineAreaSectionWidth = 85;
    private const double DualTextLineAreaSectionWidth = 85;
    private const double AiSectionWidth = 112;
    private const double AiUsageTwoBarSectionWidth = 112;
    /// <summary>
    /// Wider than the plain two-bar width (127 against 112) for the two-bar AI usage layout when
    /// estimated values are visible.
    /// </summary>
    private const double AiUsageEstimatedVisibleTwoBarSectionWidth = 127;
    private const double AiUsageValueTextMaxWidth = 44;
    /// <summary>
    /// Keys that distinguish the available and unavailable render states of a line-area graph.
    /// </summary>
    private const string LineAreaAvailableStateKey = "Available";
    private const string LineAreaUnavailableStateKey = "Unavailable";
    private const string AiToolTipPlacementAboveTag = "Above";
    private const string AiToolTipPlacementBelowTag = "Below";
    /// <summary>
    /// Speed colour thresholds, ordered so the red level (500) sits above the orange level (100).
    /// </summary>
    private const float SpeedOrangeThreshold = 100f;
    private const float SpeedRedThreshold = 500f;
    /// <summary>
    /// Win32 values used with the window message hook, the extended-style query, SetWindowPos flags
    /// and SetWinEventHook.
    /// </summary>
    private const int WmDpiChanged = 0x02E0;
    private const int GwlExStyle = -20;
    private const int WsExTopmost = 0x00000008;
    /// <summary>
    /// SetWindowPos flags are OR-ed together, so a z-order-only change can combine no-size, no-move
    /// and no-activate and leave the window's geometry and focus as they are.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpNoOwnerZOrder = 0x0200;
    private const uint EventSystemForeground = 0x0003;
    private const uint WinEventOutOfContext = 0x0000;
    private static readonly TimeSpan MetricsRenderCadence = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Position changes are saved only after 500 ms with no further move, so dragging the window
    /// does not write settings on every LocationChanged.
    /// </summary>
    private static readonly TimeSpan PositionSaveDebounce = TimeSpan.FromMilliseconds(500);

    private readonly HardwareMonitorService _monitorService;
    private readonly SettingsService _settingsService;
    private readonly CodexCredentialProvider _codexCredentialProvider;
    private readonly ClaudeToolbarSnapshotSubscription _claudeSnapshotSubscription;
    private readonly CodexToolbarSnapshotSubscription _codexSnapshotSubscription;
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _ioRefreshTimer;
    private readonly DispatcherTimer _positionSaveTimer;
    private readonly DispatcherTimer _lineAreaScaleSaveTimer;
    /// <summary>
    /// The window reads from this working settings object rather than from settingsService.Current
    /// directly.
    /// </summary>
    private AppSettings _activeSettings;
    private ClaudeUsageService? _claudeService;
    private CodexUsageService? _codexService;
    private ClaudeCredentialProvider? _claudeCredentialProvider;
    /// <summary>
    /// Receives diagnostic events as level, two strings and an optional third string; it stays null
    /// until something assigns it.
    /// </summary>
    private Action<DiagnosticsEventLevel, string, string, string?>? _diagnosticsEventSink;

    /// <summary>
    /// These four tables are keyed by metric, so code that loops over metrics can find each
    /// section, its title border, its title text and its last applied display mode without naming
    /// controls.
    /// </summary>
    private readonly Dictionary<ToolbarMetricKey, Border> _metricSections = new();
    private readonly Dictionary<ToolbarMetricKey, Border> _titleBorders = new();
    private readonly Dictionary<ToolbarMetricKey, TextBlock> _titleTexts = new();
    private readonly Dictionary<ToolbarMetricKey, MetricDisplayMode> _appliedDisplayModes = new();
    /// <summary>
    /// Measure samples for the two-bar AI sections, one per metric.
    /// </summary>
    private readonly Dictionary<ToolbarMetricKey, string> _aiUsageTwoBarWidthMeasureSamples = new();
    private readonly AiUsageTextWidthMeasurer _aiUsageTextWidthMeasurer = new();
    private readonly HorizontalBarRenderer _barRenderer = new();
    private readonly LineAreaRenderer _lineAreaRenderer = new();

    /// <summary>
    /// One history buffer per plotted series. Network and disk each have two (down/up, read/write)
    /// because their sections draw two series.
    /// </summary>
    private readonly MetricDataBuffer _cpuBuffer = new();
    private readonly MetricDataBuffer _cpuTempBuffer = new();
    private readonly MetricDataBuffer _ramBuffer = new();
    private readonly MetricDataBuffer _gpuBuffer = new();
    private readonly MetricDataBuffer _gpuTempBuffer = new();
    private readonly MetricDataBuffer _netDownBuffer = new();
    private readonly MetricDataBuffer _netUpBuffer = new();
    private readonly MetricDataBuffer _diskReadBuffer = new();
    private readonly MetricDataBuffer _diskWriteBuffer = new();
    /// <summary>
    /// Transition state for the single-series line-area graphs only; network and disk use the scale
    /// controllers below instead.
    /// </summary>
    private readonly LineAreaTransitionState _cpuLineAreaState = new();
    private readonly LineAreaTransitionState _cpuTempLineAreaState = new();
    private readonly LineAreaTransitionState _ramLineAreaState = new();
    private readonly LineAreaTransitionState _gpuLineAreaState = new();
    private readonly LineAreaTransitionState _gpuTempLineAreaState = new();
    /// <summary>
    /// Both I/O scale controllers start from 10f. Disk and network each keep a separate persisted
    /// scale and a separate render scale.
    /// </summary>
    private readonly PersistedLineAreaScaleController _diskLineAreaScale = new(10f);
    private readonly PersistedLineAreaScaleController _networkLineAreaScale = new(10f);
    private readonly IoLineAreaRenderScaleState _diskLineAreaRenderScale = new();
    private readonly IoLineAreaRenderScaleState _networkLineAreaRenderScale = new();
    /// <summary>
    /// Pre-sized to the buffer capacity so that copying a full history into these reusable lists
    /// does not grow them.
    /// </summary>
    private readonly List<float> _ioPrimaryRenderHistory = new(MetricDataBuffer.Capacity);
    private readonly List<float> _ioSecondaryRenderHistory = new(MetricDataBuffer.Capacity);
    /// <summary>
    /// The pending scale writes and touches are keyed case-insensitively, so source keys that
    /// differ only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, float> _pendingDiskScaleWrites = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, float> _pendingNetworkScaleWrites = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _pendingDiskScaleTouches = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _pendingNetworkScaleTouches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Warm-up windows for the disk and network graphs, each with a start time, an end time in UTC
    /// and a pending flag.
    /// </summary>
    private DateTime _diskLineAreaWarmupStartedUtc;
    private DateTime _diskLineAreaWarmupUntilUtc;
    private DateTime _networkLineAreaWarmupStartedUtc;
    private DateTime _networkLineAreaWarmupUntilUtc;
    private bool _isDiskLineAreaWarmupPending;
    private bool _isNetworkLineAreaWarmupPending;

    /// <summary>
    /// Each value text gets its own brush instance, so changing one metric's colour does not affect
    /// the others.
    /// </summary>
    private readonly SolidColorBrush _cpuTextBrush = new(Colors.White);
    private readonly SolidColorBrush _cpuTempTextBrush = new(Colors.White);
    private readonly SolidColorBrush _ramTextBrush = new(Colors.White);
    private readonly SolidColorBrush _gpuTextBrush = new(Colors.White);
    private readonly SolidColorBrush _gpuTempTextBrush = new(Colors.White);
    private readonly SolidColorBrush _netDownTextBrush = new(Colors.White);
    private readonly SolidColorBrush _netUpTextBrush = new(Colors.White);
    private readonly SolidColorBrush _diskReadTextBrush = new(Colors.White);
    private readonly SolidColorBrush _diskWriteTextBrush = new(Colors.White);
    private readonly SolidColorBrush _claude5hTextBrush = new(Colors.White);
    private readonly SolidColorBrush _claude7dTextBrush = new(Colors.White);
    private readonly SolidColorBrush _codex5hTextBrush = new(Colors.White);
    private readonly SolidColorBrush _codex7dTextBrush = new(Colors.White);
    /// <summary>
    /// Graph and unavailable-state colours. They hold the default Color until the palette is
    /// applied.
    /// </summary>
    private Color _unavailableMetricColor;
    private Color _cpuLineAreaColor;
    private Color _cpuTempLineAreaColor;
    private Color _ramLineAreaColor;
    private Color _gpuLineAreaColor;
    private Color _gpuTempLineAreaColor;
    private Color _networkLineAreaColor;
    private Color _networkSecondaryLineAreaColor;
    private Color _diskLineAreaColor;
    private Color _diskSecondaryLineAreaColor;

    /// <summary>
    /// Tooltip bookkeeping: the tooltip attached to each element, the cached AI tooltip placement
    /// per tooltip, and the set of AI tooltips currently open.
    /// </summary>
    private readonly Dictionary<FrameworkElement, ToolTip> _toolbarToolTipByTarget = new();
    private readonly Dictionary<ToolTip, AiToolTipPlacementSessionCacheEntry> _aiToolTipPlacementSessionCache = new();
    private readonly HashSet<ToolTip> _openAiToolTips = new();
    private readonly object _codexUiRefreshLock = new();
    private Border? _lastVisibleSectionForMarginAdjust;
    /// <summary>
    /// Availability state from the last visibility pass, kept so the next pass can see whether GPU
    /// or CPU-temperature availability changed.
    /// </summary>
    private bool _hasAppliedMetricVisibility;
    private bool _lastAppliedGpuAvailability;
    private bool _lastAppliedCpuTempAvailability;
    private bool _isClosing;
    private bool _isContextMenuOpen;
    /// <summary>
    /// The Codex refresh flags are set from a subscription callback. The "before load" flag holds a
    /// request that arrived before OnLoaded so OnLoaded can replay it.
    /// </summary>
    private bool _isCodexUiRefreshQueued;
    private bool _hasPendingCodexUiRefreshBeforeLoad;
    private bool _isImmediateMetricsRenderQueued;
    private bool _isRuntimeDpiRefreshQueued;
    private bool _suppressPositionPersistence;
    private bool _toolbarTopmostRestorePending;
    /// <summary>
    /// Starts at DateTime.MinValue, so no render error is on record until one is stored.
    /// </summary>
    private DateTime _lastRenderErrorUtc = DateTime.MinValue;
    private IntPtr _windowHandle;
    private HwndSource? _windowMessageSource;
    private IntPtr _foregroundHookHandle;
    /// <summary>
    /// Holds the hook callback delegate in a field so the garbage collector cannot collect it while
    /// native code still holds a pointer to it.
    /// </summary>
    private WinEventDelegate? _foregroundHookCallback;
    /// <summary>
    /// Optional replacements for the native topmost and window-position calls and for the AI
    /// tooltip placement metrics. While a replacement is null, no override is set.
    /// </summary>
    private Func<IntPtr, bool>? _toolbarTopmostWindowPosOverride;
    private Func<nint, bool>? _contextMenuTopmostStateOverride;
    private Func<nint, bool>? _contextMenuTopmostWindowPosOverride;
    private Func<nint, bool>? _toolTipTopmostStateOverride;
    private Func<nint, bool>? _toolTipTopmostWindowPosOverride;
    private Func<FrameworkElement, Size, AiToolTipPlacementMetrics?>? _aiToolTipPlacementMetricsOverride;

    public ToolbarWindow(
        HardwareMonitorService monitorService,
        SettingsService settingsService,
        CodexCredentialProvider codexCredentialProvider)
    {
        _monitorService = monitorService;
        _settingsService = settingsService;
        _codexCredentialProvider = codexCredentialProvider;
        // The window keeps the clone as its working copy rather than the service's live settings
        // object.
        _activeSettings = settingsService.Current.Clone();
        _claudeSnapshotSubscription = new ClaudeToolbarSnapshotSubscription(RequestClaudeUiRefresh);
        _codexSnapshotSubscription = new CodexToolbarSnapshotSubscription(QueueCodexUiRefresh);

        // Must run before AddMetricSection and the brush assignments, because the named elements
        // from the window markup are null until InitializeComponent runs.
        InitializeComponent();

        // Registers all nine metric sections. A later call with the same key would overwrite the
        // entry rather than throw.
        AddMetricSection(ToolbarMetricKey.Cpu, CpuSection, CpuTitleBorder, CpuTitleText);
        AddMetricSection(ToolbarMetricKey.CpuTemp, CpuTempSection, CpuTempTitleBorder, CpuTempTitleText);
        AddMetricSection(ToolbarMetricKey.Ram, RamSection, RamTitleBorder, RamTitleText);
        AddMetricSection(ToolbarMetricKey.Gpu, GpuSection, GpuTitleBorder, GpuTitleText);
        AddMetricSection(ToolbarMetricKey.GpuTemp, GpuTempSection, GpuTempTitleBorder, GpuTempTitleText);
        AddMetricSection(ToolbarMetricKey.Network, NetworkSection, NetworkTitleBorder, NetworkTitleText);
        AddMetricSection(ToolbarMetricKey.Disk, DiskSection, DiskTitleBorder, DiskTitleText);
        AddMetricSection(ToolbarMetricKey.Claude, ClaudeSection, ClaudeTitleBorder, ClaudeTitleText);
        AddMetricSection(ToolbarMetricKey.Codex, CodexSection, CodexTitleBorder, CodexTitleText);

        CpuText.Foreground = _cpuTextBrush;
        CpuTempText.Foreground = _cpuTempTextBrush;
        RamText.Foreground = _ramTextBrush;
        GpuText.Foreground = _gpuTextBrush;
        GpuTempText.Foreground = _gpuTempTextBrush;
        NetDownText.Foreground = _netDownTextBrush;
        NetUpText.Foreground = _netUpTextBrush;
        DiskReadText.Foreground = _diskReadTextBrush;
        DiskWriteText.Foreground = _diskWriteTextBrush;
        Claude5hText.Foreground = _claude5hTextBrush;
        Claude7dText.Foreground = _claude7dTextBrush;
        Codex5hText.Foreground = _codex5hTextBrush;
        Codex7dText.Foreground = _codex7dTextBrush;

        ConfigureAiResetToolTip(ClaudeSection, ClaudeResetToolTip);
        ConfigureAiResetToolTip(CodexSection, CodexResetToolTip);

        // Creates the timers without starting them; OnLoaded starts the two refresh timers.
        _refreshTimer = CreateTimer(MetricsRenderCadence, OnRefreshTimerTick);
        _ioRefreshTimer = CreateTimer(IoRenderCadence, OnIoRefreshTimerTick);
        _positionSaveTimer = CreateTimer(PositionSaveDebounce, OnPositionSaveTimerTick);
        _lineAreaScaleSaveTimer = CreateTimer(LineAreaScaleSaveDebounce, OnLineAreaScaleSaveTimerTick);

        Closing += OnClosing;
        Deactivated += OnDeactivated;
        LocationChanged += OnLocationChanged;
        Loaded += OnLoaded;
        _settingsService.SettingsChanged += OnSettingsChanged;

        // Applies window behavior and placement in the constructor so the window opens in its
        // saved position and mode.
        ApplyWindowBehavior(_activeSettings);
        ApplyToolbarPlacementFromActiveSettings();
    }

    /// <summary>
    /// Stores the section, title border and title text under the same key, so the three lookup
    /// tables always hold matching entries for every registered metric.
    /// </summary>
    private void AddMetricSection(ToolbarMetricKey metricKey, Border section, Border titleBorder, TextBlock titleText)
    {
        _metricSections[metricKey] = section;
        _titleBorders[metricKey] = titleBorder;
        _titleTexts[metricKey] = titleText;
    }

    /// <summary>
    /// Returns a stopped timer. DispatcherTimer raises Tick on the dispatcher thread, so tick
    /// handlers can touch controls directly.
    /// </summary>
    private static DispatcherTimer CreateTimer(TimeSpan interval, EventHandler onTick)
    {
        var timer = new DispatcherTimer { Interval = interval };
        timer.Tick += onTick;
        return timer;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The window handle exists only once the window has loaded, so the native-handle work
        // starts here and not in the constructor.
        _windowHandle = new WindowInteropHelper(this).Handle;
        ApplyToolbarDpiTextOptions();
        InstallWindowMessageHook();
        InstallForegroundHook();
        // The timers start only after the handle and hooks are in place, so no tick runs against a
        // window that has no handle.
        _refreshTimer.Start();
        _ioRefreshTimer.Start();
        // Replays a Codex refresh that was requested before the window loaded; otherwise that
        // request would be lost until the next snapshot arrives.
        if (ConsumePendingCodexUiRefreshBeforeLoad())
        {
            QueueCodexUiRefresh();
        }

        // Renders metrics at once instead of waiting for the first timer tick, which comes one
        // second later.
        QueueImmediateMetricsRender();
    }

    /// <summary>
    /// Matches the native WinEventProc callback that SetWinEventHook calls.
    /// </summary>
    private delegate void WinEventDelegate(
        IntPtr hWinEventHook,
        uint eventType,
        IntPtr hwnd,
        int idObject,
        int idChild,
        uint dwEventThread,
        uint dwmsEventTime);

    /// <summary>
    /// Sequential layout matches the Win32 RECT, four ints in left, top, right, bottom order, which
    /// GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

    /// <summary>
    /// GetWindowLongPtrW is the 64-bit entry point; the 32-bit user32 exports only GetWindowLongW,
    /// so both are declared.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hWnd, int index);

    /// <summary>
    /// With the out-of-context flag, the callback runs on the thread that installed the hook, so
    /// that thread must pump messages.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWinEventHook(
        uint eventMin,
        uint eventMax,
        IntPtr hmodWinEventProc,
        WinEventDelegate? callback,
        uint idProcess,
        uint idThread,
        uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWinEvent(IntPtr hWinEventHook);
}
