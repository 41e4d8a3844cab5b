/*
 * Builds the settings window, wiring its injected services, defaulting the optional ones, loading
 * options and current settings, and tearing everything down across the Closing and Closed events.
 * Its metric list is rebuilt from a pending-state snapshot, which is created lazily and replaced
 * whenever the list or its selection changes. Items can be reordered by mouse drag or by Alt/Ctrl
 * plus Up/Down. A drag arms on mouse-down and starts once the pointer passes the system drag
 * thresholds. While dragging, it moves a ghost and an insertion marker, records a drop index, and
 * applies that index only when the drag completes. The drag flags, the dragged item and the
 * pending drop index are shared by the mouse handlers and are reset together in
 * EndSettingsShellMetricDrag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Hardware;
using ResourceRadar.Security;
using ResourceRadar.SettingsUi;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfStatusBarItem = System.Windows.Controls.Primitives.StatusBarItem;
using WpfTextDecorations = System.Windows.TextDecorations;

namespace ResourceRadar;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Forwards to the internal constructor with a null Codex credential provider, so a default
    /// CodexCredentialProvider is created and every later optional dependency takes its fallback.
    /// </summary>
    public SettingsWindow(
        SettingsService settingsService,
        ClaudeCredentialProvider claudeCredentialProvider,
        CodexUsageService? codexService = null,
        ClaudeUsageService? claudeService = null)
        : this(settingsService, claudeCredentialProvider, codexService, claudeService, null)
    {
    }

    private DetectedDevicePresentationSnapshot _detectedDeviceSnapshot = DetectedDevicePresentationSnapshot.Empty;
    private readonly ObservableCollection<SettingsShellMetricItem> _settingsShellMetricItems = new();
    private MetricColorPaletteSettings _pendingMetricColors = new();
    /// <summary>
    /// These three sources are readonly and are only cancelled once, in OnWindowClosed; after that,
    /// any work started with their tokens sees cancellation.
    /// </summary>
    private readonly CancellationTokenSource _optionsLoadCts = new();
    private readonly CancellationTokenSource _temperatureOptionsLoadCts = new();
    private readonly CancellationTokenSource _claudeSettingsWorkCts = new();
    private string _pendingDiskSelection = string.Empty;
    private string _pendingNetworkSelection = string.Empty;
    private string _pendingGpuSelection = string.Empty;
    private string _pendingCpuTemperatureManualSensorKey = string.Empty;
    private string _pendingGpuTemperatureManualSensorKey = string.Empty;
    private List<SettingsTemperatureSensorOptionItem> _cpuTemperatureSensorOptions = new();
    private List<SettingsTemperatureSensorOptionItem> _gpuTemperatureSensorOptions = new();
    private GpuTemperatureProviderAttemptMatrix _gpuTemperatureProviderAttempts = GpuTemperatureProviderAttemptMatrix.Empty;
    private CodexCredentialStatus _lastCodexCredentialStatus = new(CodexCredentialStatusKind.AuthFileMissing, string.Empty, null, false, null, null, false, CodexCredentialSource.None);
    private readonly DiagnosticsHardwareTemperatureSupportProbeCoordinator _diagnosticsHardwareTemperatureSupportProbeCoordinator
        = new();
    /// <summary>
    /// Unlike the other sources this one is not readonly, so it can be replaced; OnWindowClosed
    /// cancels whichever instance is current at that moment.
    /// </summary>
    private CancellationTokenSource _cloudDiagnosticsSendCts = new();
    private double _currentInspectorShadePosition = 0.5;
    /// <summary>
    /// -1 marks "no valid drop position"; CompleteSettingsShellMetricDrag moves an item only when
    /// this is zero or greater.
    /// </summary>
    private int _pendingSettingsShellMetricDropIndex = -1;
    private IToolbarMetricBoxPreviewRenderer _toolbarMetricBoxPreviewRenderer = new ToolbarMetricBoxPreviewRenderer();
    private readonly Toolbar.MetricDataBuffer _settingsPreviewCpuBuffer = new(100f, 60);
    private readonly Toolbar.MetricDataBuffer _settingsPreviewCpuTempBuffer = new(110f, 60);
    private readonly Toolbar.MetricDataBuffer _settingsPreviewRamBuffer = new(100f, 60);
    private readonly Toolbar.MetricDataBuffer _settingsPreviewGpuBuffer = new(100f, 60);
    private readonly Toolbar.MetricDataBuffer _settingsPreviewGpuTempBuffer = new(110f, 60);
    private readonly Toolbar.MetricDataBuffer _settingsPreviewNetworkDownBuffer = new(10f, 60);
    private readonly Toolbar.MetricDataBuffer _settingsPreviewNetworkUpBuffer = new(10f, 60);
    private readonly Toolbar.MetricDataBuffer _settingsPreviewDiskWriteBuffer = new(10f, 60);
    private readonly Toolbar.MetricDataBuffer _settingsPreviewDiskReadBuffer = new(10f, 60);
    /// <summary>
    /// Both history lists are pre-sized to 60, the same count passed to every preview buffer above.
    /// </summary>
    private readonly List<float> _settingsPreviewPrimaryIoHistory = new(60);
    private readonly List<float> _settingsPreviewSecondaryIoHistory = new(60);
    private string _rateLimitInfoMessage = string.Empty;

    internal SettingsWindow(
        SettingsService settingsService,
        ClaudeCredentialProvider claudeCredentialProvider,
        CodexUsageService? codexService,
        ClaudeUsageService? claudeService,
        CodexCredentialProvider? codexCredentialProvider,
        ClaudeAuthStatusReader? authStatusReader = null,
        IStartupRegistrationService? startupRegistrationService = null,
        Func<DetectedDevicePresentationSnapshot>? detectedDeviceSnapshotProvider = null,
        Func<MetricSnapshot>? diagnosticsSnapshotProvider = null,
        Diagnostics.IDiagnosticsClock? diagnosticsClock = null,
        Diagnostics.ICloudDiagnosticsReporter? cloudDiagnosticsReporter = null,
        Func<Diagnostics.CloudReportingInstallIdentity>? cloudInstallIdentityProvider = null,
        Action<DateTime>? cloudDiagnosticsAcceptedTimestampRecorder = null,
        Func<HardwareTemperatureMetricKind, Task>? temperatureSelectionCommitApplier = null)
    {
        // Must come first: the later setup steps read named XAML elements such as MetricListBox,
        // which exist only after this call.
        InitializeComponent();
        ApplyContentAwareHeightBounds();
        InitializeVersionPresentation();

        _settingsService = settingsService;
        // Each window creates its own inventory service sampling every 500 ms; it is disposed in
        // OnWindowClosed.
        _temperatureSensorInventoryService = new HardwareMonitorService(intervalMs: 500, settingsService: settingsService);
        _startupRegistrationService = startupRegistrationService;
        // Fallback delegates mean callers of these providers never need a null check: an empty
        // device snapshot and a default metric snapshot.
        _detectedDeviceSnapshotProvider = detectedDeviceSnapshotProvider ?? (() => DetectedDevicePresentationSnapshot.Empty);
        _diagnosticsMetricSnapshotProvider = diagnosticsSnapshotProvider ?? (() => default);
        _temperatureSensorSelectionCommittedAfterModalClose = temperatureSelectionCommitApplier;
        _diagnosticsClock = diagnosticsClock ?? new Diagnostics.DiagnosticsSystemClock();
        _cloudDiagnosticsReporter = cloudDiagnosticsReporter;
        _cloudReportingInstallIdentityProvider = cloudInstallIdentityProvider;
        _cloudDiagnosticsAcceptedAtUtcRecorder = cloudDiagnosticsAcceptedTimestampRecorder;
        // Bound to this window's Dispatcher at Background priority, so ticks run on the UI thread
        // behind input and rendering work; started in Loaded and stopped in OnWindowClosing.
        _previewRefreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _previewRefreshTimer.Tick += OnPreviewRefreshTimerTick;

        _claudeCredentialProvider = claudeCredentialProvider;
        _claudeAuthStatusReader = authStatusReader ?? new ClaudeAuthStatusReader(claudeCredentialProvider);
        _codexService = codexService;
        _claudeService = claudeService;
        _codexCredentialProvider = codexCredentialProvider ?? new CodexCredentialProvider();
        _codexAutoDetectStatusChecker = new CodexAutoDetectStatusChecker(_codexCredentialProvider);
        // The lambda captures the provider chosen just above, either the injected one or the new
        // default.
        _codexTokenRefreshFunc = ct => TryRefreshCodexAccessTokenAsync(_codexCredentialProvider, ct, null);

        // Each subscription attached here has a matching detach call in OnWindowClosed.
        AttachClaudeCliDiscoverySubscription();
        AttachClaudeServiceSubscription(_claudeService);
        AttachCodexServiceSubscription(_codexService);

        ConfigureNumericInputRestrictions();
        SubscribeToPendingTemperaturePreviewChanges();
        // Binds the list and seeds _pendingState from the current settings before the load steps
        // run, so GetPendingState already has a value when they read it.
        InitializeSettingsShell();
        LoadOptions();
        LoadCurrentSettings();
        ApplyAdminStatus();

        InitializeClaudeAiStatus();
        InitializeCodexStatus();
        CloseSettingsModal();

        // Teardown is split: Closing stops timers, drag and OAuth flows, while Closed cancels
        // tokens and disposes services.
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;
        PreviewKeyDown += OnSettingsWindowPreviewKeyDown;

        // Subscribe live-updates once the window is loaded and the VisualTree is active
        Loaded += (_, _) =>
        {
            SubscribeToSettingsDirtyTracking();
            TryFocusPendingSourceCombo(false);
            _previewRefreshTimer.Start();
        };
    }

    /// <summary>
    /// Sets the closing flag before stopping anything. It never sets e.Cancel, so this handler does
    /// not block the close.
    /// </summary>
    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _isWindowClosingOrClosed = true;
        CancelSettingsShellMetricDrag();
        StopTemperatureSensorModalSampler();
        _previewRefreshTimer.Stop();
        _refreshButtonLockTimer?.Stop();
        _oauthService?.Cancel();
        _codexOAuthService?.Cancel();
    }

    /// <summary>
    /// The flag is set again because Closed only fires once the close has gone through. The tokens
    /// are cancelled here but not disposed.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _isWindowClosingOrClosed = true;
        _optionsLoadCts.Cancel();
        _temperatureOptionsLoadCts.Cancel();
        _claudeSettingsWorkCts.Cancel();
        _cloudDiagnosticsSendCts.Cancel();
        DetachClaudeCliDiscoverySubscription();
        DetachClaudeServiceSubscription(_claudeService);
        DetachCodexServiceSubscription(_codexService);
        // Nulling after Dispose makes later null-conditional calls on these fields do nothing.
        _oauthService?.Dispose();
        _oauthService = null;
        _codexOAuthService?.Dispose();
        _codexOAuthService = null;
        _temperatureSensorInventoryService.Dispose();
    }

    /// <summary>
    /// Caps MaxHeight at the work-area height minus a margin, but never below MinHeight. For
    /// example, with a 1040 work area and a margin of 40 the cap is 1000; if MinHeight were 1100,
    /// MaxHeight stays 1100.
    /// </summary>
    private void ApplyContentAwareHeightBounds()
    {
        double compactMaxHeight = SystemParameters.WorkArea.Height - SettingsWindowWorkAreaHeightMargin;
        MaxHeight = Math.Max(MinHeight, compactMaxHeight);
    }

    private void InitializeSettingsShell()
    {
        // The list is bound to the observable collection once; later rebuilds mutate the
        // collection in place rather than resetting ItemsSource.
        if (MetricListBox != null)
        {
            MetricListBox.ItemsSource = _settingsShellMetricItems;
        }

        _pendingState = SettingsWindowPendingState.Create(_settingsService.Current);
    }

    /// <summary>
    /// Lazily creates the pending state if it was never seeded, using a fresh AppSettings when the
    /// service or its Current value is null.
    /// </summary>
    private SettingsWindowPendingState GetPendingState()
    {
        if (_pendingState is not null)
        {
            return _pendingState;
        }

        var settings = _settingsService?.Current ?? new AppSettings();
        _pendingState = SettingsWindowPendingState.Create(settings);
        return _pendingState;
    }

    /// <summary>
    /// Rebuilds every list item from the given settings in normalized order, then restores the
    /// selection. If the previously selected key is gone, it falls back to the first item, or to
    /// "Cpu" when the list is empty. For example, with a selected "Gpu" and rebuilt items [Cpu,
    /// Ram], the selection becomes "Cpu".
    /// </summary>
    private void RefreshSettingsShellState(AppSettings settings)
    {
        if (MetricListBox == null || _settingsShellMetricItems == null)
        {
            return;
        }

        var modelSnapshot = GetPendingState().WithRepresentedSettings(settings);
        var selectedMetricKey = modelSnapshot.SelectedMetricKey;
        // Clear followed by Add raises a collection notification for each change, so the bound
        // ListBox regenerates its containers.
        _settingsShellMetricItems.Clear();
        foreach (var metricKey in SettingsMetricCatalog.NormalizeMetricOrder(settings.MetricBoxOrder))
        {
            var key = Toolbar.ToolbarMetricCatalog.ToAppSettingsKey(metricKey);
            _settingsShellMetricItems.Add(CreateSettingsShellMetricItem(settings, metricKey, key));
        }

        UpdateSettingsShellMoveStates();
        if (!_settingsShellMetricItems.Any(item => string.Equals(item.Key, selectedMetricKey, StringComparison.Ordinal)))
        {
            selectedMetricKey = _settingsShellMetricItems.FirstOrDefault()?.Key ?? "Cpu";
        }

        // The new pending state, carrying the resolved selection, is stored before
        // SelectSettingsShellMetric runs.
        _pendingState = modelSnapshot.WithSelectedMetric(selectedMetricKey);
        SelectSettingsShellMetric(selectedMetricKey);
    }

    /// <summary>
    /// Brushes fall back to "#505050" for the title background and "#FFFFFF" for the title text
    /// when the stored colour cannot be used; both are frozen by CreateFrozenBrush.
    /// </summary>
    private static SettingsWindow.SettingsShellMetricItem CreateSettingsShellMetricItem(
        AppSettings settings,
        Toolbar.ToolbarMetricKey metricKey,
        string key)
    {
        var appearance = ResolveMetricAppearance(settings, key);
        var shortTitle = ResolveMetricShortTitle(key, appearance);
        var title = ResolveMetricDisplayTitle(key, appearance);
        var displayName = SettingsMetricCatalog.GetDisplayName(metricKey);
        var summary = ResolveMetricSummary(key);
        var icon = ResolveMetricIconGeometry(key);
        var isVisible = IsMetricVisible(settings, key);
        var displayMode = settings.GetDisplayMode(key);
        var titleBackgroundBrush = CreateFrozenBrush(
            appearance.TitleBackgroundColorHex,
            "#505050");
        var titleFontBrush = CreateFrozenBrush(
            appearance.TitleFontColorHex,
            "#FFFFFF");

        return new SettingsShellMetricItem(
            metricKey,
            key,
            displayName,
            shortTitle,
            summary,
            icon,
            isVisible,
            displayMode,
            title,
            appearance.TitleBackgroundColorHex,
            appearance.TitleFontColorHex,
            appearance.LineAreaColorHex,
            appearance.SecondaryLineAreaColorHex,
            appearance.LowColorHex,
            appearance.MediumColorHex,
            appearance.OrangeColorHex,
            appearance.HighColorHex,
            titleBackgroundBrush,
            titleFontBrush);
    }

    /// <summary>
    /// Unknown keys fall back to the CPU icon, and both temperature metrics share one icon. Each
    /// call parses a new geometry; freezing makes it immutable so items can share it without change
    /// tracking.
    /// </summary>
    private static Geometry ResolveMetricIconGeometry(string key)
    {
        var data = key switch
        {
            "Cpu" => CpuMetricIconGeometry,
            "CpuTemp" => TemperatureMetricIconGeometry,
            "Ram" => RamMetricIconGeometry,
            "Gpu" => GpuMetricIconGeometry,
            "GpuTemp" => TemperatureMetricIconGeometry,
            "Disk" => DiskMetricIconGeometry,
            "Network" => NetworkMetricIconGeometry,
            "Claude" => ClaudeMetricIconGeometry,
            "Codex" => CodexMetricIconGeometry,
            _ => CpuMetricIconGeometry,
        };

        var geometry = Geometry.Parse(data);
        geometry.Freeze();
        return geometry;
    }

    private static MetricAppearanceEntry ResolveMetricAppearance(AppSettings settings, string key)
    {
        // A null MetricAppearance is replaced with a default instance before the normalized copy
        // is taken. Unknown keys get a fresh default entry rather than null.
        var metricAppearance = (settings.MetricAppearance ?? new PerMetricAppearanceSettings()).CloneNormalized();
        return key switch
        {
            "Cpu" => metricAppearance.Cpu,
            "CpuTemp" => metricAppearance.CpuTemp,
            "Ram" => metricAppearance.Ram,
            "Gpu" => metricAppearance.Gpu,
            "GpuTemp" => metricAppearance.GpuTemp,
            "Disk" => metricAppearance.Disk,
            "Network" => metricAppearance.Network,
            "Claude" => metricAppearance.Claude,
            "Codex" => metricAppearance.Codex,
            _ => new MetricAppearanceEntry(),
        };
    }

    /// <summary>
    /// A non-blank normalized TitleName wins; otherwise a fixed three-letter code is used. For
    /// example, "CpuTemp" with a blank title gives "CTP", and an unknown key returns itself.
    /// </summary>
    private static string ResolveMetricShortTitle(string key, MetricAppearanceEntry appearance)
    {
        var titleName = MetricAppearanceEntry.NormalizeTitleName(appearance.TitleName);
        if (!string.IsNullOrWhiteSpace(titleName))
        {
            return titleName;
        }

        return key switch
        {
            "Cpu" => "CPU",
            "CpuTemp" => "CTP",
            "Ram" => "RAM",
            "Gpu" => "GPU",
            "GpuTemp" => "GTP",
            "Disk" => "DRV",
            "Network" => "NET",
            "Claude" => "CLD",
            "Codex" => "CDX",
            _ => key,
        };
    }

    /// <summary>
    /// Uses the same title-name precedence as the short title, but falls back to
    /// GetMetricDefaultTitle instead of the three-letter code.
    /// </summary>
    private static string ResolveMetricDisplayTitle(string key, MetricAppearanceEntry appearance)
    {
        var titleName = MetricAppearanceEntry.NormalizeTitleName(appearance.TitleName);
        return string.IsNullOrWhiteSpace(titleName)
            ? GetMetricDefaultTitle(key)
            : titleName;
    }

    private static string ResolveMetricSummary(string key)
    {
        return key switch
        {
            "Cpu" => "Processor load and responsiveness",
            "CpuTemp" => "Processor thermal reading",
            "Ram" => "Memory pressure and capacity",
            "Gpu" => "Graphics processor load",
            "GpuTemp" => "Graphics thermal reading",
            "Disk" => "Read and write throughput",
            "Network" => "Upload and download traffic",
            "Claude" => "Claude Code quota windows",
            "Codex" => "Codex quota windows",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Unknown keys count as hidden.
    /// </summary>
    private static bool IsMetricVisible(AppSettings settings, string key)
    {
        return key switch
        {
            "Cpu" => settings.ShowCpuBox,
            "CpuTemp" => settings.ShowCpuTempBox,
            "Ram" => settings.ShowRamBox,
            "Gpu" => settings.ShowGpuBox,
            "GpuTemp" => settings.ShowGpuTempBox,
            "Disk" => settings.ShowDiskBox,
            "Network" => settings.ShowNetworkBox,
            "Claude" => settings.ShowClaudeBox,
            "Codex" => settings.ShowCodexBox,
            _ => false,
        };
    }

    /// <summary>
    /// Normalizes the raw value against the fallback first. If the result still fails to parse, the
    /// fallback itself is parsed. Only FormatException is handled here.
    /// </summary>
    private static Brush CreateFrozenBrush(string raw, string fallback)
    {
        var hex = MetricColorPaletteSettings.NormalizeHexColor(raw, fallback);
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        catch (FormatException)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Ignores changes raised while the selection is being synchronized. During a drag, any
    /// selection is cleared instead of acted on. Otherwise it selects the metric and queues a
    /// provider status refresh for it.
    /// </summary>
    private void OnShellMetricSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSyncingSettingsShellSelection)
        {
            return;
        }

        if (_isDraggingSettingsShellMetric)
        {
            if (!_isClearingSettingsShellDragSelection &&
                MetricListBox?.SelectedItem != null)
            {
                // Setting SelectedItem to null re-raises SelectionChanged; this flag stops that
                // nested call from clearing again.
                _isClearingSettingsShellDragSelection = true;
                MetricListBox.SelectedItem = null;
                _isClearingSettingsShellDragSelection = false;
            }

            return;
        }

        if (MetricListBox?.SelectedItem is SettingsWindow.SettingsShellMetricItem item)
        {
            SelectSettingsShellMetric(item.Key);
            QueueProviderStatusRefreshForMetric(item.Key);
        }
    }

    /// <summary>
    /// Walks upward from the start node, which itself is returned if it matches. Non-Visual nodes,
    /// such as text elements inside templates, have no visual parent, so the logical parent is used
    /// for them. Returns null at the root.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child)
        where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T match)
            {
                return match;
            }

            child = child is Visual
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        }

        return null;
    }

    /// <summary>
    /// Records where the press happened and arms a drag on the pressed ListBoxItem. Presses inside
    /// any button leave the drag unarmed, so clicking a row's button never starts a reorder.
    /// </summary>
    private void OnMetricListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _settingsShellMetricDragStartPoint = e.GetPosition(relativeTo: null);
        _settingsShellMetricDragSourceItem = null;

        if (e.OriginalSource is not DependencyObject source ||
            FindVisualParent<System.Windows.Controls.Primitives.ButtonBase>(source) != null)
        {
            return;
        }

        _settingsShellMetricDragSourceItem = FindVisualParent<ListBoxItem>(source);
    }

    private void OnMetricListPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (MetricListBox == null)
        {
            return;
        }

        // With the button already released, an active drag is completed here too, covering a
        // release whose MouseUp was not seen.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            if (_isDraggingSettingsShellMetric)
            {
                CompleteSettingsShellMetricDrag();
            }

            _settingsShellMetricDragSourceItem = null;
            return;
        }

        if (_isDraggingSettingsShellMetric)
        {
            UpdateSettingsShellMetricDragFeedback(
                e.GetPosition(this),
                e.GetPosition(MetricListBox));
            e.Handled = true;
            return;
        }

        if (_settingsShellMetricDragSourceItem == null)
        {
            return;
        }

        var position = e.GetPosition(relativeTo: null);
        // Stays armed without starting until the pointer moves at least the system minimum on
        // either axis. For example, with a minimum of 4, a 5-pixel horizontal move starts the drag
        // even with no vertical movement.
        if (Math.Abs(position.X - _settingsShellMetricDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _settingsShellMetricDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        if (_settingsShellMetricDragSourceItem.DataContext is not SettingsWindow.SettingsShellMetricItem item)
        {
            return;
        }

        BeginSettingsShellMetricDrag(item, e.GetPosition(this));
        // Capturing the mouse keeps move and up events flowing to the list while the pointer is
        // outside it.
        MetricListBox.CaptureMouse();
        UpdateSettingsShellMetricDragFeedback(
            e.GetPosition(this),
            e.GetPosition(MetricListBox));
        e.Handled = true;
    }

    /// <summary>
    /// Without an active drag, this only disarms the pending source, so a plain click never turns
    /// into a later drag.
    /// </summary>
    private void OnMetricListPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingSettingsShellMetric)
        {
            _settingsShellMetricDragSourceItem = null;
            return;
        }

        CompleteSettingsShellMetricDrag();
        e.Handled = true;
    }

    /// <summary>
    /// Alt or Ctrl with Up or Down moves the selected item by one. With Alt held, WPF reports
    /// Key.System and puts the real key in SystemKey.
    /// </summary>
    private void OnMetricListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) == 0)
        {
            return;
        }

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var delta = key switch
        {
            Key.Up => -1,
            Key.Down => 1,
            _ => 0,
        };

        if (delta == 0)
        {
            return;
        }

        if (TryMoveSelectedSettingsShellMetric(delta))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The dragging flag is set before the selection is cleared, so the resulting SelectionChanged
    /// returns early. The stale drop index is reset so an old target cannot be applied.
    /// </summary>
    private void BeginSettingsShellMetricDrag(SettingsWindow.SettingsShellMetricItem item, Point pointerPosition)
    {
        _isDraggingSettingsShellMetric = true;
        _draggedSettingsShellMetricItem = item;
        _pendingSettingsShellMetricDropIndex = -1;
        SetSettingsShellMetricDragFeedbackActive(true);
        _isClearingSettingsShellDragSelection = true;
        if (MetricListBox != null)
        {
            MetricListBox.SelectedItem = null;
        }
        _isClearingSettingsShellDragSelection = false;
        item.IsDragging = true;
        HideSettingsShellMetricInsertionIndicator();
        PopulateSettingsShellMetricDragGhost(item);
        if (MetricDragGhost != null)
        {
            MetricDragGhost.Visibility = Visibility.Visible;
        }
        UpdateSettingsShellMetricDragGhost(pointerPosition);
    }

    /// <summary>
    /// Applies a move only when a dragged item exists and the last feedback produced a valid drop
    /// index; the drag is ended either way.
    /// </summary>
    private void CompleteSettingsShellMetricDrag()
    {
        var draggedItem = _draggedSettingsShellMetricItem;
        if (draggedItem is not null && _pendingSettingsShellMetricDropIndex >= 0)
        {
            MoveSettingsShellMetricOrderItemToInsertionIndex(draggedItem.Key, _pendingSettingsShellMetricDropIndex);
        }

        EndSettingsShellMetricDrag();
    }

    /// <summary>
    /// Cancelling is an end without applying the pending drop index.
    /// </summary>
    private void CancelSettingsShellMetricDrag()
    {
        EndSettingsShellMetricDrag();
    }

    /// <summary>
    /// The dragged key is read before the fields are cleared, so the dragged item can be selected
    /// again at the end; the selection was cleared when the drag began. Capture is released only if
    /// the list still holds it.
    /// </summary>
    private void EndSettingsShellMetricDrag()
    {
        var selectedKey = _draggedSettingsShellMetricItem?.Key;
        if (_draggedSettingsShellMetricItem is not null)
        {
            _draggedSettingsShellMetricItem.IsDragging = false;
        }

        _draggedSettingsShellMetricItem = null;
        _settingsShellMetricDragSourceItem = null;
        _pendingSettingsShellMetricDropIndex = -1;
        _isDraggingSettingsShellMetric = false;
        if (MetricListBox?.IsMouseCaptured == true)
        {
            MetricListBox.ReleaseMouseCapture();
        }
        HideSettingsShellMetricInsertionIndicator();
        if (MetricDragGhost != null)
        {
            MetricDragGhost.Visibility = Visibility.Collapsed;
        }
        SetSettingsShellMetricDragFeedbackActive(false);
        if (selectedKey is not null)
        {
            SelectSettingsShellMetric(selectedKey);
        }
    }

    /// <summary>
    /// Toggles the drag-feedback state on every item, not only the dragged one.
    /// </summary>
    private void SetSettingsShellMetricDragFeedbackActive(bool isActive)
    {
        if (_settingsShellMetricItems == null)
        {
            return;
        }

        foreach (var item in _settingsShellMetricItems)
        {
            item.IsDragFeedbackActive = isActive;
        }
    }

    private void PopulateSettingsShellMetricDragGhost(SettingsWindow.SettingsShellMetricItem item)
    {
        if (DragGhostIconPath != null)
        {
            DragGhostIconPath.Data = item.IconGeometry;
        }

        if (DragGhostTitleText != null)
        {
            DragGhostTitleText.Text = item.DisplayName;
        }

        if (DragGhostSummaryText != null)
        {
            DragGhostSummaryText.Text = item.Summary;
        }

    }

    /// <summary>
    /// Moves the ghost on every update. When no drop placement can be resolved, the index goes back
    /// to -1 and the marker is hidden, so releasing there changes nothing.
    /// </summary>
    private void UpdateSettingsShellMetricDragFeedback(Point windowPointerPosition, Point listPointerPosition)
    {
        UpdateSettingsShellMetricDragGhost(windowPointerPosition);

        if (!TryResolveSettingsShellMetricDropPlacement(listPointerPosition, out var insertIndex))
        {
            _pendingSettingsShellMetricDropIndex = -1;
            HideSettingsShellMetricInsertionIndicator();
            return;
        }

        _pendingSettingsShellMetricDropIndex = insertIndex;
        ShowSettingsShellMetricInsertionIndicator(insertIndex);
    }

    private void UpdateSettingsShellMetricDragGhost(Point pointerPosition)
    {
        if (!_isDraggingSettingsShellMetric || MetricDragGhost == null)
        {
            return;
        }

        // The ghost sits 14 px right and 12 px below the pointer, clamped to stay 6 px inside the
        // window. For example, with a 400 px window and a 200 px ghost, maxLeft is 194, so pointer
        // X 300 gives 314, which is clamped to 194. Math.Max keeps the range valid when the window
        // is smaller than the ghost.
        var maxLeft = Math.Max(0, ActualWidth - MetricDragGhost.Width - 6d);
        var maxTop = Math.Max(0, ActualHeight - MetricDragGhost.Height - 6d);
        var left = Math.Clamp(pointerPosition.X + 14d, 0, maxLeft);
        var top = Math.Clamp(pointerPosition.Y + 12d, 0, maxTop);
        Canvas.SetLeft(MetricDragGhost, left);
        Canvas.SetTop(MetricDragGhost, top);
    }

    /// <summary>
    /// Places the marker at the top of the first row for index 0, and midway between the previous
    /// row's bottom and the target row's top for a middle index. For example, a bottom of 80 and a
    /// top of 86 give 83. Past the last row, the marker sits 3 px below its bottom. If any needed
    /// row bounds cannot be resolved, the marker is hidden.
    /// </summary>
    private void ShowSettingsShellMetricInsertionIndicator(int insertIndex)
    {
        if (MetricInsertionIndicator == null ||
            MetricListBox == null ||
            insertIndex < 0 ||
            _settingsShellMetricItems.Count == 0)
        {
            HideSettingsShellMetricInsertionIndicator();
            return;
        }

        var boundedInsertIndex = Math.Clamp(insertIndex, 0, _settingsShellMetricItems.Count);
        double markerY;
        if (boundedInsertIndex < _settingsShellMetricItems.Count)
        {
            if (!TryGetSettingsShellMetricRowBounds(boundedInsertIndex, out var itemTop, out _))
            {
                HideSettingsShellMetricInsertionIndicator();
                return;
            }

            if (boundedInsertIndex == 0)
            {
                markerY = itemTop;
            }
            else
            {
                if (!TryGetSettingsShellMetricRowBounds(boundedInsertIndex - 1, out _, out var previousBottom))
                {
                    HideSettingsShellMetricInsertionIndicator();
                    return;
                }

                markerY = previousBottom + (itemTop - previousBottom) / 2d;
            }
        }
        else
        {
            if (!TryGetSettingsShellMetricRowBounds(_settingsShellMetricItems.Count - 1, out _, out var bottom))
            {
                HideSettingsShellMetricInsertionIndicator();
                return;
            }

            markerY = bottom + 3d;
        }

        MetricInsertionIndicator.Width = Math.Max(0, MetricListBox.ActualWidth);
        Canvas.SetLeft(MetricInsertionIndicator, 0);
        // Subtracting half the marker's height centres it on markerY; the Max keeps it from going
        // above the canvas top.
        Canvas.SetTop(
            MetricInsertionIndicator,
            Math.Max(0, markerY - MetricInsertionIndicator.Height / 2d));
        MetricInsertionIndicator.Visibility = Visibility.Visible;
    }

    private void HideSettingsShellMetricInsertionIndicator()
    {
        if (MetricInsertionIndicator != null)
        {
            MetricInsertionIndicator.Visibility = Visibility.Collapsed;
        }
    }
}
