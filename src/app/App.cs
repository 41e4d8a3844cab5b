using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Linq;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;
using ResourceRadar.SettingsUi;
using ResourceRadar.Security;
using ResourceRadar.Tray;

namespace ResourceRadar;

public partial class App : Application
{
    private const string MutexName = "Global\\ResourceRadar_SingleInstance";
    private readonly List<FileSystemWatcher> _claudeCredentialWatchers = new();
    private readonly object _claudeCredentialWatcherLock = new();
    private readonly object _codexWatcherLock = new();
    private DateTime _lastCodexWatcherRefreshStartedUtc = DateTime.MinValue;
    private readonly object _lifecycleRecoveryLock = new();
    private string _previousSessionExitState = "unknown";
    private Mutex? _singleInstanceMutex;
    private ResourceRadar.Tray.ResourceRadarTrayIcon? _trayIcon;
    private HardwareMonitorService? _monitor;
    private ToolbarWindow? _toolbar;
    private SettingsService? _settingsService;
    private IStartupRegistrationService? _startupRegistrationService;
    private IStartupRegistrationService? _settingsStartupRegistrationService;
    private SettingsWindow? _settingsWindow;
    private DetectedDeviceIdentityProvider? _detectedDeviceIdentityProvider;
    private ClaudeCredentialProvider? _claudeCredentialProvider;
    private ClaudeCliDiscoveryCoordinator? _claudeCliDiscoveryCoordinator;
    private ClaudeUsageService? _claudeUsageService;
    private CodexUsageService? _codexUsageService;
    private CodexCredentialProvider? _codexCredentialProvider;
    private ICodexAppServerLifecycleService? _codexAppServerLifecycleService;
    private ICodexAppServerAccountBootstrapClient? _codexAppServerAccountBootstrapClient;
    private ICodexAppServerRuntimeAuthClient? _codexAppServerRuntimeAuthClient;
    private ICodexAppServerRuntimeSessionClient? _codexAppServerRuntimeSessionClient;
    private ICodexAppServerRuntimeDiagnosticService? _codexAppServerRuntimeDiagnosticService;
    private ICodexAppServerAuthUsageSyncService? _codexAppServerAuthUsageSyncService;
    private CodexLocalStateWatcher? _codexLocalStateWatcher;
    private object? _codexAuthoritativeRefreshLock;
    private System.Threading.Timer? _claudeCredentialRefreshTimer;
    private ICodexRefreshTimer? _codexRefreshTimer;
    private ICodexRefreshTimerFactory? _codexRefreshTimerFactory;
    private ICodexExecutableLocator? _codexExecutableLocator;
    private CancellationTokenSource? _claudeAutomaticRecoveryCts;
    private object? _claudeAutomaticRecoveryLock;
    private Task<ClaudeBrowserlessCredentialRecoveryResult?>? _claudeAutomaticRecoveryTask;
    private ClaudeAutomaticBrowserlessRecoveryDiagnostic? _lastClaudeAutomaticBrowserlessRecoveryDiagnostic;
    private CodexAppServerStartupState? _codexNoExecutableStartupState;
    private Action<Action>? _codexServiceReferenceDispatcher;
    private Action<Action>? _claudeCredentialRefreshDispatcher;
    private Action<Action>? _codexRefreshDispatcher;
    private ICodexWatcherRefreshHandler? _codexWatcherRefreshHandler;
    private bool _isCodexWatcherRefreshRunning;
    private bool _codexWatcherRefreshDirty;
    private bool _hasPendingCodexWatcherRefresh;
    private CodexLocalStateChangeKind _pendingCodexWatcherChangeKind;
    private CodexUsageRefreshOptions _pendingCodexWatcherRefreshOptions;
    private object? _codexServiceStateUpdateLock;
    private int _codexAppServerStartupRequestVersion;
    private bool _suppressNextQueuedCodexAppServerStartup;
    private object? _hardwareMonitorStartLock;
    private int _hardwareMonitorStartRequestVersion;
    private HardwareMonitorService? _startingHardwareMonitor;
    private HardwareMonitorService? _startedHardwareMonitor;
    private Action<HardwareMonitorService>? _hardwareMonitorStartAction;
    private object? _startupRegistrationUpdateLock;
    private int _startupRegistrationRequestVersion;
    private bool _startupRegistrationPreAppliedForNextSettingsChange;
    private StartupRegistrationRequest _startupRegistrationPreAppliedRequest;
    private IAppLifecycleRecoveryEventSource? _lifecycleRecoveryEventSource;
    private System.Threading.Timer? _lifecycleRecoveryTimer;
    private AppLifecycleRecoverySignal _pendingLifecycleRecoverySignals;
    private bool _isLifecycleRecoveryRunning;
    private DiagnosticsEventBuffer? _diagnosticsEventBuffer;
    private bool _sessionMarkerActive;
    private volatile EnvironmentCapabilitySnapshot? _environmentCapability;
    private volatile PerformanceCounterHealthSnapshot? _performanceCounterHealth;
    private CloudReportingClient? _cloudReportingClient;
    private CloudReportingHeartbeatService? _cloudReportingHeartbeatService;
    private bool _isExiting;
    private string? _startupLogPath;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        RegisterUnhandledExceptionHandlers();

        // The temperature diagnostics command runs before the single-instance check, so it works
        // while another instance is running.
        if (ShouldRunHardwareTemperatureDiagnostics(e.Args))
        {
            var result = HardwareTemperatureDiagnosticsCommand.CaptureToFile();
            Shutdown(result.Succeeded ? 0 : 1);
            return;
        }

        bool createdNew;

        try
        {
            // The mutex name carries the Global prefix, so one instance holds across all sessions
            // on the machine. The mutex is requested as initially owned.
            _singleInstanceMutex = new Mutex(true, MutexName, out createdNew);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is taken as permission to run. If the constructor throws here,
            // _singleInstanceMutex stays null and RequestExit has nothing to release.
            createdNew = true;
        }
        catch (UnauthorizedAccessException)
        {
            // A mutex that exists but cannot be opened is treated as another instance already
            // running.
            createdNew = false;
        }

        if (!createdNew)
        {
            MessageBox.Show(
                "Resource Radar is already running.",
                "Resource Radar",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // The trace session starts only after the mutex is held, so a second instance does not
        // start a new session on the shared log. WriteStartupTrace is a no-op before this call.
        StartStartupTraceSession();

        // BeginSession returns how the previous session ended. OnExit marks a clean exit only when
        // this flag is set, so the diagnostics and second-instance paths never touch the marker.
        _previousSessionExitState = SessionExitSentinel.BeginSession(SessionExitSentinel.GetDefaultMarkerPath());
        _sessionMarkerActive = true;
        WriteStartupTrace($"SessionExitSentinel: previousExit={_previousSessionExitState}");

        try
        {
            _settingsService = new SettingsService();
            _settingsService.SaveFailed += OnSettingsSaveFailed;
            WriteStartupTrace("SettingsService: initialized");

            _codexCredentialProvider = new CodexCredentialProvider();
            // Codex auto-connect runs before SettingsChanged is subscribed, so its settings update
            // does not reach OnSettingsChanged. ApplyCodexStartupServiceState creates the service
            // instead.
            ApplyCodexStartupAutoConnectIfEligible();
            _startupRegistrationService = new StartupRegistrationService();
            _settingsService.SettingsChanged += OnSettingsChanged;
            WriteStartupTrace("StartupRegistrationService: initialized");

            _monitor = new HardwareMonitorService(
                settingsService: _settingsService,
                diagnosticsEventSink: RecordHardwareMonitorDiagnosticsEvent);
            WriteStartupTrace("HardwareMonitorService: initialized");

            _claudeCliDiscoveryCoordinator = EnsureClaudeCliDiscoveryCoordinator();
            _claudeCredentialProvider = EnsureClaudeCredentialProvider();
            InitializeClaudeCredentialWatching();
            // Claude auto-connect runs after the subscription. It also calls
            // UpdateClaudeServiceState directly, and that call does nothing until the usage
            // service can run.
            ApplyClaudeStartupAutoConnectIfEligible();
            // Claude usage inspection is deferred until after the toolbar window is created and shown.
            WriteStartupTrace("ClaudeUsageService: inspection deferred to background start");
            InitializeCodexWatching();
            ApplyCodexStartupServiceState();
            InitializeLifecycleRecoveryEvents();
            InitializeCloudReporting();

            _toolbar = new ToolbarWindow(_monitor, _settingsService, _codexCredentialProvider);
            _toolbar.SetDiagnosticsEventSink(RecordDiagnosticsEvent);
            _toolbar.SetClaudeCredentialProvider(_claudeCredentialProvider);
            _toolbar.SetClaudeService(_claudeUsageService);
            _toolbar.SetCodexService(_codexUsageService);
            MainWindow = _toolbar;
            // Recovery is started and not awaited. Its continuation may finish before or after the
            // toolbar is shown.
            ApplyClaudeStartupBrowserlessRecoveryIfEligibleAsync();
            WriteStartupTrace("ToolbarWindow: constructed");
            EnsureToolbarVisible();
            WriteStartupTrace($"ToolbarWindow: shown (IsVisible={_toolbar?.IsVisible ?? false})");
            QueueHardwareMonitorStart();
            QueueClaudeStartupUsageServiceStart();
            QueueEnvironmentCapabilityProbe();
            QueuePerformanceCounterHealthProbe();
            QueueStartupRegistrationReconciliation();

            CreateTrayIcon();
            WriteStartupTrace("Tray icon: created");
            // This check runs without being awaited, after the rest of startup. It closes the app
            // if the toolbar never got a live window handle.
            _ = ValidateToolbarStartupAsync();
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"OnStartup: exception {ex.GetType().Name}: {ex.Message}");
            throw;
        }
    }

    internal static bool ShouldRunHardwareTemperatureDiagnostics(string[]? args)
    {
        return HardwareTemperatureDiagnosticsCommand.IsRequested(args);
    }

    internal bool ApplyCodexStartupAutoConnectIfEligible()
    {
        return TryEnableCodexAutoConnectFromLocalCredential("startup");
    }

    internal bool ApplyClaudeStartupAutoConnectIfEligible()
    {
        return TryEnableClaudeAutoConnectFromLocalCredential("startup");
    }

    internal Task<ClaudeBrowserlessCredentialRecoveryResult?> ApplyClaudeStartupBrowserlessRecoveryIfEligibleAsync()
    {
        return TryRunClaudeAutomaticBrowserlessRecoveryAsync("startup");
    }

    internal Task<ClaudeBrowserlessCredentialRecoveryResult?> ApplyClaudeLifecycleBrowserlessRecoveryIfEligibleAsync()
    {
        // A lifecycle event clears the transport cooldown for the current boundary first, so a
        // resume can retry right away.
        _claudeCredentialProvider?.TryClearBrowserlessTransportCooldownForCurrentBoundary();
        return TryRunClaudeAutomaticBrowserlessRecoveryAsync("lifecycle");
    }

    internal CodexUsageService? TryAutoConnectCodexFromWatcher(CodexUsageRefreshOptions refreshOptions)
    {
        if (_settingsService is null || _codexCredentialProvider is null)
        {
            return null;
        }

        if (refreshOptions.InvalidateCredentialCache)
        {
            _codexCredentialProvider.InvalidateCache();
        }

        // The watcher variant returns null when Codex is already enabled and only acts when
        // auto-connect newly enables it.
        if (_settingsService.Current.CodexServiceEnabled)
        {
            return null;
        }

        if (!TryEnableCodexAutoConnectFromLocalCredential("watcher"))
        {
            return null;
        }

        // The settings change raised by auto-connect may already have created the service. It is
        // only created here if that did not happen.
        if (_codexUsageService is null && _settingsService.Current.CodexServiceEnabled)
        {
            UpdateCodexServiceState();
        }

        return _codexUsageService;
    }

    private bool TryEnableCodexAutoConnectFromLocalCredential(string source)
    {
        if (_settingsService is null || _codexCredentialProvider is null)
        {
            return false;
        }

        var settings = _settingsService.Current;
        if (settings.CodexServiceEnabled || settings.CodexAutoConnectSuppressed)
        {
            return false;
        }

        var status = _codexCredentialProvider.InspectStatus();
        var metadata = _codexCredentialProvider.InspectAuthMetadata();
        if (!CodexConnectionState.CanAutoConnectFromLocalCredential(status, metadata))
        {
            return false;
        }

        var nextSettings = settings.Clone();
        nextSettings.CodexServiceEnabled = true;
        nextSettings.CodexAutoConnectSuppressed = false;
        if (!_settingsService.TryUpdate(nextSettings))
        {
            WriteStartupTrace($"CodexUsageService: {source} auto-connect settings update failed");
            return false;
        }

        WriteStartupTrace($"CodexUsageService: {source} auto-connect enabled from local credential");
        return true;
    }

    private bool TryEnableClaudeAutoConnectFromLocalCredential(string source)
    {
        if (_settingsService is null || _claudeCredentialProvider is null)
        {
            return false;
        }

        var settings = _settingsService.Current;
        if (settings.ClaudeServiceEnabled || settings.ClaudeAutoConnectSuppressed)
        {
            return false;
        }

        var status = _claudeCredentialProvider.InspectStatus();
        var boundary = _claudeCredentialProvider.CaptureBrowserlessPreRecoveryBoundary();
        if (!ClaudeConnectionState.CanAutoConnectFromLocalCredential(
            settings,
            status,
            boundary))
        {
            return false;
        }

        var nextSettings = settings.Clone();
        nextSettings.ClaudeServiceEnabled = true;
        nextSettings.ClaudeAutoConnectSuppressed = false;
        if (!_settingsService.TryUpdate(nextSettings))
        {
            WriteStartupTrace($"ClaudeUsageService: {source} auto-connect settings update failed");
            return false;
        }

        WriteStartupTrace($"ClaudeUsageService: {source} auto-connect enabled from local credential");
        UpdateClaudeServiceState();
        return true;
    }

    private Task<ClaudeBrowserlessCredentialRecoveryResult?> TryRunClaudeAutomaticBrowserlessRecoveryAsync(string source)
    {
        // Recovery is never started once exit has begun, and a completed null task is returned
        // instead.
        if (_isExiting)
        {
            return Task.FromResult<ClaudeBrowserlessCredentialRecoveryResult?>(null);
        }

        lock (GetClaudeAutomaticRecoveryLock())
        {
            // Concurrent triggers share the recovery already running, so only one browserless
            // recovery runs at a time.
            if (_claudeAutomaticRecoveryTask is { IsCompleted: false } existing)
            {
                return existing;
            }

            _claudeAutomaticRecoveryTask = RunClaudeAutomaticBrowserlessRecoveryAsync(
                source,
                GetClaudeAutomaticRecoveryCancellationToken());
            return _claudeAutomaticRecoveryTask;
        }
    }

    private async Task<ClaudeBrowserlessCredentialRecoveryResult?> RunClaudeAutomaticBrowserlessRecoveryAsync(string source, CancellationToken cancellationToken)
    {
        if (!TryPrepareClaudeAutomaticBrowserlessRecovery(out var provider))
        {
            return null;
        }

        try
        {
            WriteStartupTrace($"ClaudeUsageService: {source} browserless recovery started");
            // The continuation resumes on the captured context. When started from the dispatcher,
            // the settings and window work below runs on the UI thread.
            var result = await provider.TryRecoverCredentialsFileTokenWithBrowserlessProvisioningAsync(cancellationToken)
                .ConfigureAwait(true);
            var providerEvidence = provider.LastRefreshProviderEvidence;
            // The diagnostic is recorded before the exit check, so the last outcome is kept even
            // when nothing else is applied.
            RememberClaudeAutomaticBrowserlessRecoveryDiagnostic(result, providerEvidence);

            if (_isExiting || cancellationToken.IsCancellationRequested)
            {
                return result;
            }

            ApplyLastClaudeAutomaticBrowserlessRecoveryDiagnosticToActiveSettingsWindow();
            provider.InvalidateCredentialCache();
            var status = provider.InspectStatus();
            if (result.Success && ClaudeConnectionState.CanRunBackgroundService(status)
                && TryEnableClaudeServiceAfterAutomaticBrowserlessRecovery(source))
            {
                // The current service is captured before UpdateClaudeServiceState. If that call
                // replaces the service, the new instance is cleared too, so no retained snapshot
                // from before recovery survives.
                var recoveredUsageService = _claudeUsageService;
                recoveredUsageService?.ClearSnapshotsAfterCredentialRecovery();
                UpdateClaudeServiceState();
                if (!ReferenceEquals(recoveredUsageService, _claudeUsageService))
                {
                    _claudeUsageService?.ClearSnapshotsAfterCredentialRecovery();
                }
                _claudeUsageService?.Start();
                _claudeUsageService?.TriggerImmediatePoll();
                WriteStartupTrace($"ClaudeUsageService: {source} browserless recovery queued usage read");
                return result;
            }

            // Outcomes that forbid reuse of the retained snapshot tell the running service that
            // its credential source changed.
            if (result.PreventsRetainedSnapshotReuse)
            {
                _claudeUsageService?.HandleCredentialSourceChanged();
            }

            if (_settingsService?.Current.ClaudeServiceEnabled == true)
            {
                UpdateClaudeServiceState();
            }
            WriteStartupTrace($"ClaudeUsageService: {source} browserless recovery finished with {result.Outcome}");
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            var result = new ClaudeBrowserlessCredentialRecoveryResult(
                ClaudeBrowserlessCredentialRecoveryOutcome.Cancelled,
                ProcessStarted: false,
                ProvisioningOutcome: ClaudeBrowserlessProvisioningOutcome.Cancelled,
                BoundaryComparisonKind: null,
                CooldownUntilUtc: null);
            RememberClaudeAutomaticBrowserlessRecoveryDiagnostic(
                result,
                provider?.LastRefreshProviderEvidence);
            ApplyLastClaudeAutomaticBrowserlessRecoveryDiagnosticToActiveSettingsWindow();
            return result;
        }
    }

    private void RememberClaudeAutomaticBrowserlessRecoveryDiagnostic(
        ClaudeBrowserlessCredentialRecoveryResult result,
        ClaudeProviderFailureEvidence? providerEvidence)
    {
        _lastClaudeAutomaticBrowserlessRecoveryDiagnostic = new ClaudeAutomaticBrowserlessRecoveryDiagnostic(
            result,
            providerEvidence,
            DateTime.UtcNow);
    }

    private void ApplyLastClaudeAutomaticBrowserlessRecoveryDiagnosticToActiveSettingsWindow()
    {
        if (TryGetActiveSettingsWindow(out var settingsWindow) && settingsWindow is not null)
        {
            ApplyLastClaudeAutomaticBrowserlessRecoveryDiagnosticToSettingsWindow(settingsWindow);
        }
    }

    private void ApplyLastClaudeAutomaticBrowserlessRecoveryDiagnosticToSettingsWindow(
        SettingsWindow settingsWindow)
    {
        if (_lastClaudeAutomaticBrowserlessRecoveryDiagnostic is not { } diagnostic)
        {
            return;
        }

        settingsWindow.ApplyClaudeAutomaticBrowserlessRecoveryDiagnostic(
            diagnostic.Result,
            diagnostic.ProviderEvidence,
            diagnostic.CompletedAtUtc);
    }

    private bool TryPrepareClaudeAutomaticBrowserlessRecovery(out ClaudeCredentialProvider? provider)
    {
        provider = null;
        if (_settingsService is null || _claudeCredentialProvider is null || _isExiting)
        {
            return false;
        }

        var settings = _settingsService.Current;
        if (settings.ClaudeAutoConnectSuppressed
            || !settings.ClaudeBrowserlessRecoveryEnabled)
        {
            return false;
        }

        var status = _claudeCredentialProvider.InspectStatus();
        var boundary = _claudeCredentialProvider.CaptureBrowserlessPreRecoveryBoundary();
        if (!CanRunClaudeAutomaticBrowserlessRecovery(settings, status, boundary))
        {
            return false;
        }

        provider = _claudeCredentialProvider;
        return true;
    }

    private static bool CanRunClaudeAutomaticBrowserlessRecovery(
        AppSettings settings,
        ClaudeCredentialStatus status,
        ClaudeCredentialBoundary boundary)
    {
        // Disabled service is connection intent, not a reason to skip automatic recovery
        // of a same-file silently expired Claude Code OAuth credential.
        var canRecoverFromDisabledStartup = !settings.ClaudeServiceEnabled ||
            (settings.ClaudeServiceEnabled &&
             status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenExpired &&
             !ClaudeConnectionState.CanRunBackgroundService(status));
        var normalizedActivePath = ClaudeCredentialBoundary.NormalizeCredentialPath(
            status.ActiveCredentialFilePath);

        return canRecoverFromDisabledStartup &&
               !settings.ClaudeAutoConnectSuppressed &&
               settings.ClaudeBrowserlessRecoveryEnabled &&
               status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenExpired &&
               status.Source == CredentialSource.ClaudeCodeFile &&
               status.HasClaudeCredentialsFile &&
               status.HasRefreshToken &&
               ClaudeConnectionState.CanAttemptBrowserlessRecovery(boundary, settings) &&
               !string.IsNullOrWhiteSpace(normalizedActivePath) &&
               string.Equals(
                   normalizedActivePath,
                   boundary.NormalizedActiveCredentialFilePath,
                   StringComparison.OrdinalIgnoreCase);
    }

    private bool TryEnableClaudeServiceAfterAutomaticBrowserlessRecovery(string source)
    {
        if (_settingsService is null)
        {
            return false;
        }

        var settings = _settingsService.Current;
        if (settings.ClaudeAutoConnectSuppressed
            || !settings.ClaudeBrowserlessRecoveryEnabled)
        {
            return false;
        }

        if (settings.ClaudeServiceEnabled)
        {
            return true;
        }

        var nextSettings = settings.Clone();
        nextSettings.ClaudeServiceEnabled = true;
        nextSettings.ClaudeAutoConnectSuppressed = false;
        if (!_settingsService.TryUpdate(nextSettings))
        {
            WriteStartupTrace($"ClaudeUsageService: {source} browserless recovery settings update failed");
            return false;
        }

        WriteStartupTrace($"ClaudeUsageService: {source} browserless recovery enabled service");
        return true;
    }

    private object GetClaudeAutomaticRecoveryLock()
    {
        // EnsureInitialized publishes a single lock object even under concurrent first calls. The
        // throw only satisfies the nullable annotation.
        return LazyInitializer.EnsureInitialized(ref _claudeAutomaticRecoveryLock)
            ?? throw new InvalidOperationException("Claude automatic recovery lock could not be initialized.");
    }

    private CancellationToken GetClaudeAutomaticRecoveryCancellationToken()
    {
        // The token source is created lazily and is only ever cancelled. After exit starts it
        // stays cancelled, and TryRunClaudeAutomaticBrowserlessRecoveryAsync also returns early
        // then.
        return LazyInitializer.EnsureInitialized(ref _claudeAutomaticRecoveryCts)?.Token ?? CancellationToken.None;
    }

    private void CancelClaudeAutomaticRecovery()
    {
        try
        {
            _claudeAutomaticRecoveryCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    internal void ApplyCodexStartupServiceState()
    {
        if (_settingsService?.Current.CodexServiceEnabled == true)
        {
            _codexUsageService ??= CreateCodexUsageService();

            QueueCodexAppServerStartup(_codexUsageService, suppressUsageEstablishmentRefresh: false);
            WriteStartupTrace("CodexUsageService: startup queued");
            return;
        }

        WriteStartupTrace("CodexUsageService: disabled, skipped");
    }

    private void CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();

        var showToolbar = new System.Windows.Forms.ToolStripMenuItem(GetToolbarToggleMenuText());
        showToolbar.Click += (s, e) =>
        {
            if (_toolbar is not null)
            {
                if (_toolbar.IsVisible)
                {
                    _toolbar.Hide();
                }
                else
                {
                    EnsureToolbarVisible();
                }
            }
            else
            {
                EnsureToolbarVisible();
            }

            showToolbar.Text = GetToolbarToggleMenuText();
        };

        var settings = new System.Windows.Forms.ToolStripMenuItem("Settings");
        settings.Click += (s, e) => OpenSettingsWindow();

        var exit = new System.Windows.Forms.ToolStripMenuItem("Exit");
        exit.Click += (s, e) => RequestExit();

        menu.Items.Add(showToolbar);
        menu.Items.Add(settings);
        menu.Items.Add(exit);

        // The menu text is refreshed when the menu opens, because toolbar visibility can change
        // outside this menu.
        menu.Opening += (s, e) => { showToolbar.Text = GetToolbarToggleMenuText(); };

        _trayIcon = new ResourceRadar.Tray.ResourceRadarTrayIcon(IconGenerator.CreateAppIcon(), menu, "Resource Radar", ShowToolbarFromTrayIcon);
    }

    private void ShowToolbarFromTrayIcon()
    {
        EnsureToolbarVisible();
    }

    private static string GetStartupLogPath()
    {
        return StartupTraceLog.GetActiveLogPath(StartupTraceLog.GetDefaultRootPath());
    }

    private void StartStartupTraceSession()
    {
        _startupLogPath = GetStartupLogPath();
        StartupTraceLog.StartNewSession(_startupLogPath);
        WriteStartupTrace("OnStartup: begin");
        WriteStartupTrace($"RuntimeIdentity: processElevation={ResolveStartupTraceProcessElevation()}, singleInstance=owned");
    }

    /// <summary>
    /// Any failure reading the process identity is reported as unknown and does not stop startup.
    /// </summary>
    private static string ResolveStartupTraceProcessElevation()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)
                ? "elevated"
                : "standardUser";
        }
        catch
        {
            return "unknown";
        }
    }

    private void WriteStartupTrace(string message)
    {
        var logPath = _startupLogPath;
        if (string.IsNullOrWhiteSpace(logPath))
        {
            return;
        }

        StartupTraceLog.WriteEntry(logPath!, message);
    }

    internal Task QueueHardwareMonitorStart()
    {
        var monitor = _monitor;
        if (monitor is null)
        {
            WriteStartupTrace("HardwareMonitorService: deferred start skipped (missing service)");
            return Task.CompletedTask;
        }

        int requestVersion;
        // Exiting, already-started and already-queued checks are made under the start lock, so two
        // callers cannot both queue a start for the same monitor.
        lock (GetHardwareMonitorStartLock())
        {
            if (_isExiting)
            {
                WriteStartupTrace("HardwareMonitorService: deferred start skipped (app exiting)");
                return Task.CompletedTask;
            }

            if (ReferenceEquals(_startedHardwareMonitor, monitor))
            {
                WriteStartupTrace("HardwareMonitorService: deferred start skipped (already started)");
                return Task.CompletedTask;
            }

            if (ReferenceEquals(_startingHardwareMonitor, monitor))
            {
                WriteStartupTrace("HardwareMonitorService: deferred start skipped (start already queued)");
                return Task.CompletedTask;
            }

            // Each queued start takes a new version. Only the latest request may run, and older
            // ones skip themselves as stale.
            requestVersion = BeginHardwareMonitorStartRequestUnsafe();
        }

        WriteStartupTrace("HardwareMonitorService: deferred start queued");
        return Task.Run(() => RunDeferredHardwareMonitorStart(monitor, requestVersion));
    }

    private void RunDeferredHardwareMonitorStart(HardwareMonitorService monitor, int requestVersion)
    {
        if (!TryBeginDeferredHardwareMonitorStart(monitor, requestVersion, out var skipReason))
        {
            WriteStartupTrace($"HardwareMonitorService: deferred start skipped ({skipReason})");
            return;
        }

        var started = false;
        try
        {
            StartHardwareMonitor(monitor);
            started = true;
            WriteStartupTrace("HardwareMonitorService: started");
        }
        catch (InvalidOperationException ex) when (IsHardwareMonitorAlreadyStartedException(ex))
        {
            // A start rejected as already started still counts as started, so later requests skip
            // instead of retrying.
            started = true;
            WriteStartupTrace("HardwareMonitorService: deferred start skipped (already started)");
        }
        catch (ObjectDisposedException ex) when (IsHardwareMonitorDisposedRace(monitor))
        {
            WriteStartupTrace($"HardwareMonitorService: deferred start skipped (disposed: {ex.ObjectName})");
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"HardwareMonitorService: deferred start failed: {FormatStartupTraceException(ex)}");
        }
        finally
        {
            // The starting marker is always released, even on failure, so a later request can
            // retry.
            CompleteDeferredHardwareMonitorStart(monitor, started);
        }
    }

    private bool TryBeginDeferredHardwareMonitorStart(
        HardwareMonitorService monitor,
        int requestVersion,
        out string skipReason)
    {
        // The deferred start re-checks everything because the thread-pool task may run after exit
        // began, after a newer request, or after the monitor was replaced.
        lock (GetHardwareMonitorStartLock())
        {
            if (_isExiting)
            {
                skipReason = "app exiting";
                return false;
            }

            if (requestVersion != _hardwareMonitorStartRequestVersion)
            {
                skipReason = "stale request";
                return false;
            }

            if (!ReferenceEquals(_monitor, monitor))
            {
                skipReason = "service replaced";
                return false;
            }

            if (ReferenceEquals(_startedHardwareMonitor, monitor))
            {
                skipReason = "already started";
                return false;
            }

            // Any monitor already starting blocks this one, not only the same instance, so two
            // starts never overlap.
            if (_startingHardwareMonitor is not null)
            {
                skipReason = "start already running";
                return false;
            }

            // A start counts as in progress only from here, so the start call itself runs outside
            // the lock.
            _startingHardwareMonitor = monitor;
            skipReason = string.Empty;
            return true;
        }
    }

    private void CompleteDeferredHardwareMonitorStart(HardwareMonitorService monitor, bool started)
    {
        lock (GetHardwareMonitorStartLock())
        {
            if (ReferenceEquals(_startingHardwareMonitor, monitor))
            {
                _startingHardwareMonitor = null;
            }

            // A monitor is recorded as started only while it is still the current one. A start
            // that finishes after replacement does not block starting the new monitor.
            if (started && ReferenceEquals(_monitor, monitor))
            {
                _startedHardwareMonitor = monitor;
            }
        }
    }

    private void StartHardwareMonitor(HardwareMonitorService monitor)
    {
        // An injected start action takes precedence over the monitor's own Start.
        var startAction = _hardwareMonitorStartAction;
        if (startAction is not null)
        {
            startAction(monitor);
            return;
        }

        monitor.Start();
    }

    private int BeginHardwareMonitorStartRequestUnsafe()
    {
        _hardwareMonitorStartRequestVersion++;
        return _hardwareMonitorStartRequestVersion;
    }

    private object GetHardwareMonitorStartLock()
    {
        return LazyInitializer.EnsureInitialized(ref _hardwareMonitorStartLock)
            ?? throw new InvalidOperationException("Hardware monitor start lock could not be initialized.");
    }

    private bool IsHardwareMonitorDisposedRace(HardwareMonitorService monitor)
    {
        lock (GetHardwareMonitorStartLock())
        {
            return _isExiting || !ReferenceEquals(_monitor, monitor);
        }
    }

    private static bool IsHardwareMonitorAlreadyStartedException(InvalidOperationException ex)
    {
        // This matches the service's exact message with an ordinal comparison. If that message
        // text changes, the already-started case falls through to the general failure trace.
        return string.Equals(ex.Message, "Hardware monitor service is already started.", StringComparison.Ordinal);
    }

    internal Task QueueStartupRegistrationReconciliation()
    {
        var requestVersion = BeginStartupRegistrationRequest();
        WriteStartupTrace("StartupRegistrationService: deferred reconciliation queued");
        return Task.Run(() => RunDeferredStartupRegistrationReconciliation(requestVersion));
    }

    private void RunDeferredStartupRegistrationReconciliation(int requestVersion)
    {
        try
        {
            StartupRegistrationApplyResult? result = null;
            StartupRegistrationRequest request = default;

            lock (GetStartupRegistrationUpdateLock())
            {
                // Reconciliation is skipped when any settings apply happened after it was queued,
                // because each apply takes a newer version. It then cannot overwrite a newer
                // registration with settings it read earlier.
                if (_isExiting || requestVersion != _startupRegistrationRequestVersion
                    || _settingsService is null
                    || _startupRegistrationService is null)
                {
                    return;
                }

                request = StartupRegistrationRequest.FromSettings(_settingsService.Current);
                // Apply runs inside the lock so it is serialized with settings-driven applies. It
                // uses the default elevation flag, so this path does not ask for an elevation
                // prompt.
                result = _startupRegistrationService.Apply(request);
            }

            if (result?.Succeeded == true)
            {
                WriteStartupTrace($"StartupRegistrationService: deferred reconciliation applied ({FormatStartupRegistrationRequest(request)})");
            }
            else
            {
                WriteStartupTrace(string.IsNullOrWhiteSpace(result?.FailureReason)
                    ? "StartupRegistrationService: deferred reconciliation failed"
                    : $"StartupRegistrationService: deferred reconciliation failed: {result?.FailureReason}");
            }
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"StartupRegistrationService: deferred reconciliation threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    private StartupRegistrationApplyResult ApplyStartupRegistrationFromSettings(AppSettings settings)
    {
        return ApplyStartupRegistrationFromSettingsCore(
            StartupRegistrationRequest.FromSettings(settings),
            preApplyForSettingsSave: false);
    }

    private StartupRegistrationApplyResult PreApplyStartupRegistrationForSettingsSave(StartupRegistrationRequest request)
    {
        return ApplyStartupRegistrationFromSettingsCore(request, preApplyForSettingsSave: true);
    }

    private StartupRegistrationApplyResult ApplyStartupRegistrationFromSettingsCore(
        StartupRegistrationRequest request,
        bool preApplyForSettingsSave)
    {
        try
        {
            lock (GetStartupRegistrationUpdateLock())
            {
                // The pre-applied marker is cleared before the attempt. A failed pre-apply then
                // does not leave an older successful one to be consumed.
                if (preApplyForSettingsSave)
                {
                    _startupRegistrationPreAppliedForNextSettingsChange = false;
                }

                // The version bump makes any queued deferred reconciliation stale.
                BeginStartupRegistrationRequestUnsafe();
                WriteStartupTrace($"StartupRegistrationService: settings apply requested ({FormatStartupRegistrationRequest(request)})");
                // The second argument fills the service's allowElevationPrompt parameter, so only
                // the pre-save path passes true. Without a registration service the apply counts
                // as succeeded.
                var result = _startupRegistrationService?.Apply(request, preApplyForSettingsSave)
                    ?? StartupRegistrationApplyResult.Success();
                if (result.Succeeded)
                {
                    if (preApplyForSettingsSave)
                    {
                        _startupRegistrationPreAppliedForNextSettingsChange = true;
                        _startupRegistrationPreAppliedRequest = request;
                    }

                    WriteStartupTrace($"StartupRegistrationService: settings apply succeeded ({FormatStartupRegistrationRequest(request)})");
                }
                else
                {
                    WriteStartupTrace(string.IsNullOrWhiteSpace(result.FailureReason)
                        ? "StartupRegistrationService: settings apply failed"
                        : $"StartupRegistrationService: settings apply failed: {result.FailureReason}");
                }

                return result;
            }
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"StartupRegistrationService: settings apply threw {ex.GetType().Name}: {ex.Message}");
            return StartupRegistrationApplyResult.Failed(ex.Message);
        }
    }

    private bool TryConsumePreAppliedStartupRegistrationFromSettings(AppSettings settings)
    {
        var request = StartupRegistrationRequest.FromSettings(settings);
        lock (GetStartupRegistrationUpdateLock())
        {
            if (!_startupRegistrationPreAppliedForNextSettingsChange)
            {
                return false;
            }

            // A settings change that differs from what was pre-applied clears the marker and falls
            // through to a normal apply.
            if (_startupRegistrationPreAppliedRequest != request)
            {
                _startupRegistrationPreAppliedForNextSettingsChange = false;
                return false;
            }

            _startupRegistrationPreAppliedForNextSettingsChange = false;
            // A pre-apply that is consumed still bumps the version, so deferred reconciliation
            // treats the settings change as newer.
            BeginStartupRegistrationRequestUnsafe();
        }

        WriteStartupTrace($"StartupRegistrationService: settings change apply skipped after pre-save apply ({FormatStartupRegistrationRequest(request)})");
        return true;
    }

    private IStartupRegistrationService? GetSettingsStartupRegistrationService()
    {
        if (_startupRegistrationService is null)
        {
            return null;
        }

        return _settingsStartupRegistrationService ??= new AppSettingsStartupRegistrationService(this);
    }

    private int BeginStartupRegistrationRequest()
    {
        lock (GetStartupRegistrationUpdateLock())
        {
            return BeginStartupRegistrationRequestUnsafe();
        }
    }

    private int BeginStartupRegistrationRequestUnsafe()
    {
        _startupRegistrationRequestVersion++;
        return _startupRegistrationRequestVersion;
    }

    private object GetStartupRegistrationUpdateLock()
    {
        return LazyInitializer.EnsureInitialized(ref _startupRegistrationUpdateLock)
            ?? throw new InvalidOperationException("Startup registration update lock could not be initialized.");
    }

    private static string FormatStartupRegistrationRequest(StartupRegistrationRequest request)
    {
        return $"StartWithWindows={request.StartWithWindows}, StartElevatedForHardwareSensors={request.StartElevatedForHardwareSensors}";
    }

    private async Task ValidateToolbarStartupAsync()
    {
        // Yielding at Background priority lets pending layout and render work run before the delay
        // starts. Awaiting on the UI context resumes this method on the dispatcher.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        await Task.Delay(1200);

        if (_isExiting)
        {
            return;
        }

        var toolbar = _toolbar;
        var isVisible = toolbar?.IsVisible == true;
        var isLoaded = toolbar?.IsLoaded == true;
        var handle = toolbar is null
            ? IntPtr.Zero
            : new WindowInteropHelper(toolbar).Handle;

        // A toolbar that exists but is hidden, not loaded or without a handle gets one more show
        // attempt, and a 250 ms wait before it is checked again.
        if (toolbar is null || !isVisible || !isLoaded || handle == IntPtr.Zero)
        {
            if (EnsureToolbarVisible())
            {
                await Task.Delay(250);
                toolbar = _toolbar;
                isVisible = toolbar?.IsVisible == true;
                isLoaded = toolbar?.IsLoaded == true;
                handle = toolbar is null
                    ? IntPtr.Zero
                    : new WindowInteropHelper(toolbar).Handle;
            }

            if (toolbar is not null && isVisible && isLoaded && handle != IntPtr.Zero)
            {
                WriteStartupTrace($"Startup guard recovered. IsVisible={isVisible}, IsLoaded={isLoaded}, Hwnd={handle.ToInt64()}");
                return;
            }

            WriteStartupTrace($"Startup guard failed. ToolbarNull={toolbar is null}, IsVisible={isVisible}, IsLoaded={isLoaded}, Hwnd={handle.ToInt64()}");
            try
            {
                MessageBox.Show(
                    "Resource Radar toolbar could not be created. The app will close to avoid running headless.",
                    "Resource Radar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }

            // When the toolbar cannot be brought up, the app exits instead of running with only a
            // tray icon.
            RequestExit();
            return;
        }

        WriteStartupTrace($"Startup guard passed. IsVisible={isVisible}, IsLoaded={isLoaded}, Hwnd={handle.ToInt64()}");
    }

    private bool EnsureToolbarVisible()
    {
        if (_monitor is null || _settingsService is null)
        {
            return false;
        }

        // A toolbar that is loaded but has no handle, or that throws on inspection, is replaced
        // before showing.
        if (_toolbar is null || ToolbarNeedsPreShowRecreate(_toolbar))
        {
            RecreateToolbarWindow();
        }

        var toolbar = _toolbar;
        if (toolbar is null)
        {
            return false;
        }

        // If Show throws, the window is recreated once. The result of the second attempt is
        // returned.
        if (!TryShowToolbarWindow(toolbar))
        {
            RecreateToolbarWindow();
            toolbar = _toolbar;
        }

        if (toolbar is null)
        {
            return false;
        }

        return TryShowToolbarWindow(toolbar);
    }

    private bool ToolbarNeedsPreShowRecreate(ToolbarWindow toolbar)
    {
        try
        {
            return toolbar.IsLoaded
                && new WindowInteropHelper(toolbar).Handle == IntPtr.Zero;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    private void RecreateToolbarWindow()
    {
        try
        {
            _toolbar?.Close();
        }
        catch
        {
        }

        // The null-forgiving operators rely on EnsureToolbarVisible having checked _monitor and
        // _settingsService.
        _toolbar = new ToolbarWindow(_monitor!, _settingsService!, _codexCredentialProvider);
        _toolbar.SetDiagnosticsEventSink(RecordDiagnosticsEvent);
        _toolbar.SetClaudeCredentialProvider(_claudeCredentialProvider!);
        _toolbar.SetClaudeService(_claudeUsageService);
        _toolbar.SetCodexService(_codexUsageService);
        MainWindow = _toolbar;
        WriteStartupTrace("ToolbarWindow: recreated");
    }

    private static bool TryShowToolbarWindow(ToolbarWindow toolbar)
    {
        try
        {
            toolbar.Show();
            toolbar.Activate();
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private void RegisterUnhandledExceptionHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        WriteStartupTrace($"DispatcherUnhandledException: {e.Exception.GetType().Name}: {e.Exception.Message}");
        // The exception is marked handled so the dispatcher keeps running long enough for
        // RequestExit to tear things down. The dialog is skipped for out-of-memory and
        // stack-overflow exceptions.
        e.Handled = true;

        if (e.Exception is not OutOfMemoryException and not StackOverflowException)
        {
            try
            {
                MessageBox.Show(
                    $"An unexpected error occurred and the application will close.\n\n{e.Exception.GetType().Name}: {e.Exception.Message}",
                    "Resource Radar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }
        }

        RequestExit();
    }

    private void OnCurrentDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // This handler only logs. It cannot stop a terminating unhandled exception.
        WriteStartupTrace($"AppDomainUnhandledException: {e.ExceptionObject}");
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteStartupTrace($"UnobservedTaskException: {e.Exception.GetType().Name}: {e.Exception.Message}");
        // The exception is marked observed after logging, so it is not raised again.
        e.SetObserved();
    }

    private string GetToolbarToggleMenuText()
    {
        return _toolbar?.IsVisible == true ? "Hide Toolbar" : "Show Toolbar";
    }

    private void EnsureCodexAppServerStartup(
        CodexUsageService usageService,
        bool suppressUsageEstablishmentRefresh = false,
        int? startupRequestVersion = null)
    {
        var syncResult = SyncCodexAppServerAuthUsageState(usageService);

        // With suppression on, auth is still synced but no first usage read is requested. The
        // caller is expected to refresh on its own.
        if (suppressUsageEstablishmentRefresh)
        {
            return;
        }

        RequestCodexUsageEstablishmentIfNeeded(usageService, syncResult, startupRequestVersion);
    }

    private void RequestCodexUsageEstablishmentIfNeeded(
        CodexUsageService usageService,
        CodexAppServerAuthUsageSyncResult syncResult,
        int? startupRequestVersion = null)
    {
        // An establishment refresh is skipped when the service already has usage data, when auth
        // sync suppresses usage, or when the request is no longer current.
        if (usageService is null ||
            usageService.HasUsageData ||
            syncResult.CurrentState.SuppressUsage ||
            !IsCurrentCodexUsageEstablishmentRequest(usageService, startupRequestVersion))
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                // The same conditions are checked again on the thread pool, because the startup or
                // service may have been superseded before the task ran.
                if (!IsCurrentCodexUsageEstablishmentRequest(usageService, startupRequestVersion) ||
                    usageService.HasUsageData)
                {
                    return;
                }

                _ = RunCodexAuthoritativeRefresh(
                    usageService,
                    new CodexUsageRefreshOptions(
                        InvalidateCredentialCache: false,
                        Origin: CodexUsageRefreshOrigin.OnDemand,
                        UseFirstEstablishmentSemantics: true));
            }
            catch (Exception ex)
            {
                WriteStartupTrace($"Codex usage establishment refresh failed: {FormatStartupTraceException(ex)}");
            }
        });
    }

    internal static string FormatStartupTraceException(Exception ex)
    {
        // The trace includes the full exception text with its stack trace. A null exception
        // throws.
        ArgumentNullException.ThrowIfNull(ex);

        return ex.ToString();
    }

    internal void SuppressNextQueuedCodexAppServerStartup()
    {
        lock (GetCodexServiceStateUpdateLock())
        {
            _suppressNextQueuedCodexAppServerStartup = true;
        }
    }

    internal void ClearNextQueuedCodexAppServerStartupSuppression()
    {
        lock (GetCodexServiceStateUpdateLock())
        {
            _suppressNextQueuedCodexAppServerStartup = false;
        }
    }

    internal void CancelQueuedCodexAppServerStartupForReconnect()
    {
        CancelQueuedCodexAppServerStartup();
    }

    private bool ConsumeQueuedCodexAppServerStartupSuppression(bool suppressQueuedStartup)
    {
        lock (GetCodexServiceStateUpdateLock())
        {
            // The one-shot suppression flag is cleared whether or not it was used, so it can
            // affect only the next service-state update.
            var suppressed = suppressQueuedStartup || _suppressNextQueuedCodexAppServerStartup;
            _suppressNextQueuedCodexAppServerStartup = false;
            return suppressed;
        }
    }

    private CodexUsageService CreateCodexUsageService()
    {
        _codexCredentialProvider ??= new CodexCredentialProvider();
        var locator = _codexExecutableLocator ?? new CodexExecutableLocator();
        var executableLocation = locator.Locate();
        // When no executable is found, the usage service is built without app-server sources and a
        // degraded startup state is recorded. GetCodexAppServerStartupState reports that state
        // until a lifecycle service exists.
        if (!executableLocation.IsFound)
        {
            _codexNoExecutableStartupState = new CodexAppServerStartupState(
                CodexAppServerStartupStatus.Degraded,
                CodexAppServerProcessStartStatus.Unsuitable,
                executableLocation,
                executableLocation.DetailMessage);
            return new CodexUsageService(_codexCredentialProvider);
        }

        _codexNoExecutableStartupState = null;
        var lifecycleService = GetCodexAppServerLifecycleService();
        // The rate-limit reader needs process access from the lifecycle service. An implementation
        // without ICodexAppServerProcessSource cannot serve usage reads, so this throws.
        if (lifecycleService is not ICodexAppServerProcessSource processSource)
        {
            throw new InvalidOperationException("Codex app-server lifecycle service must expose current process access for app-server rateLimits reads.");
        }

        // When an executable is found, the service reads usage through the app-server lifecycle.
        return new CodexUsageService(
            _codexCredentialProvider,
            new CodexAppServerUsageSnapshotSourceActivationBridge(lifecycleService),
            new CodexAppServerRateLimitsReadClient(processSource));
    }

    internal CodexAppServerStartupState? GetCodexAppServerStartupState()
    {
        // A lifecycle service's state takes precedence. The no-executable state is only a fallback
        // for when none was ever created.
        if (_codexAppServerLifecycleService is not null)
        {
            return _codexAppServerLifecycleService.CurrentState;
        }

        return _codexNoExecutableStartupState;
    }

    internal void RestartCodexAppServer(bool suppressUsageEstablishmentRefresh = false)
    {
        var lifecycleService = _codexAppServerLifecycleService;
        var usageService = _codexUsageService;
        if (lifecycleService is null || usageService is null)
        {
            return;
        }

        // The restart runs synchronously on the caller's thread. Auth sync goes through a new
        // app-server process that the lifecycle getters reach after Stop.
        lifecycleService.Stop();
        EnsureCodexAppServerStartup(usageService, suppressUsageEstablishmentRefresh);
    }

    private void StopCodexAppServerLifecycle()
    {
        try
        {
            _codexAppServerLifecycleService?.Stop();
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"Codex app-server stop failed: {ex.Message}");
        }
    }

    private void DisposeCodexAppServerLifecycle()
    {
        try
        {
            _codexAppServerLifecycleService?.Dispose();
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"Codex app-server lifecycle disposal failed: {ex.Message}");
        }
        finally
        {
            // The dependent clients are cleared along with the lifecycle service. The next getter
            // call then rebuilds the whole chain around a new lifecycle service instead of holding
            // a disposed one.
            _codexAppServerAuthUsageSyncService = null;
            _codexAppServerRuntimeDiagnosticService = null;
            _codexAppServerRuntimeSessionClient = null;
            _codexAppServerRuntimeAuthClient = null;
            _codexAppServerAccountBootstrapClient = null;
            _codexAppServerLifecycleService = null;
        }
    }

    private ICodexAppServerLifecycleService GetCodexAppServerLifecycleService()
    {
        return _codexAppServerLifecycleService ??= new CodexAppServerLifecycleService();
    }

    /// <summary>
    /// The getters form a chain built on demand: runtime diagnostic service, then session client,
    /// then auth client, then account bootstrap client, then lifecycle service. Each is cached once
    /// created.
    /// </summary>
    private ICodexAppServerAccountBootstrapClient GetCodexAppServerAccountBootstrapClient()
    {
        if (_codexAppServerAccountBootstrapClient is not null)
        {
            return _codexAppServerAccountBootstrapClient;
        }

        var lifecycleService = GetCodexAppServerLifecycleService();
        if (lifecycleService is not ICodexAppServerProcessSource processSource)
        {
            throw new InvalidOperationException("Codex app-server lifecycle service must expose current process access for account bootstrap.");
        }

        _codexAppServerAccountBootstrapClient = new CodexAppServerAccountBootstrapClient(
            lifecycleService,
            processSource);
        return _codexAppServerAccountBootstrapClient;
    }

    private ICodexAppServerRuntimeAuthClient GetCodexAppServerRuntimeAuthClient()
    {
        return _codexAppServerRuntimeAuthClient ??= new CodexAppServerRuntimeAuthClient(
            GetCodexAppServerAccountBootstrapClient());
    }

    private ICodexAppServerRuntimeSessionClient GetCodexAppServerRuntimeSessionClient()
    {
        return _codexAppServerRuntimeSessionClient ??= new CodexAppServerRuntimeSessionClient(
            GetCodexAppServerLifecycleService(),
            GetCodexAppServerRuntimeAuthClient());
    }

    private ICodexAppServerRuntimeDiagnosticService GetCodexAppServerRuntimeDiagnosticService()
    {
        return _codexAppServerRuntimeDiagnosticService ??= new CodexAppServerRuntimeDiagnosticService(
            GetCodexAppServerRuntimeSessionClient());
    }

    private ICodexAppServerAuthUsageSyncService GetCodexAppServerAuthUsageSyncService()
    {
        return _codexAppServerAuthUsageSyncService ??= new CodexAppServerAuthUsageSyncService();
    }

    public void RequestExit()
    {
        if (_isExiting)
        {
            return;
        }

        // The flag is set first, so timers, deferred starts and dispatcher callbacks that check it
        // stop before the services they touch are disposed.
        _isExiting = true;
        CancelClaudeAutomaticRecovery();

        if (_settingsWindow is not null)
        {
            _settingsWindow.Close();
            _settingsWindow = null;
        }

        if (_settingsService is not null)
        {
            // Settings events are unsubscribed before services are disposed, so a late settings
            // change cannot recreate a service during teardown.
            _settingsService.SettingsChanged -= OnSettingsChanged;
            _settingsService.SaveFailed -= OnSettingsSaveFailed;
        }

        DisposeLifecycleRecoveryEvents();
        DisposeCloudReporting();
        DisposeClaudeUsageService();
        _codexUsageService?.Stop();
        _codexUsageService?.Dispose();
        _codexUsageService = null;
        DisposeCodexAppServerLifecycle();
        DisposeCodexWatching();
        DisposeClaudeCredentialWatching();
        _claudeCliDiscoveryCoordinator?.CancelRefresh();
        _claudeCliDiscoveryCoordinator?.Dispose();
        _claudeCliDiscoveryCoordinator = null;
        _claudeCredentialProvider = null;
        _monitor?.Dispose();
        _monitor = null;

        if (_trayIcon is not null)
        {
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        _toolbar?.Close();
        _toolbar = null;

        if (_singleInstanceMutex is not null)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex. It is swallowed so the mutex is still disposed and Shutdown still
                // runs.
                _singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }

        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_sessionMarkerActive)
        {
            SessionExitSentinel.MarkCleanExit(
                SessionExitSentinel.GetDefaultMarkerPath());
        }

        base.OnExit(e);
    }

    private void OnSettingsChanged(object? sender, AppSettingsChangedEventArgs e)
    {
        DebugPerfTrace.StartStopwatch();
        var actions = AppSettingsChangedAppActions.FromDiff(e.Diff);

        // Actions come from the settings diff. Startup registration is applied first, then Claude,
        // then Codex.
        if (actions.ApplyStartupRegistration)
        {
            var startupStopwatch = DebugPerfTrace.StartStopwatch();
            // A registration already applied before the save is not applied again.
            if (!TryConsumePreAppliedStartupRegistrationFromSettings(e.Settings))
            {
                ApplyStartupRegistrationFromSettings(e.Settings);
            }
            _ = startupStopwatch?.ElapsedMilliseconds;
        }

        if (actions.UpdateClaudeServiceState)
        {
            var claudeStopwatch = DebugPerfTrace.StartStopwatch();
            UpdateClaudeServiceState();
            _ = claudeStopwatch?.ElapsedMilliseconds;
        }

        if (actions.UpdateCodexServiceState)
        {
            var codexStopwatch = DebugPerfTrace.StartStopwatch();
            UpdateCodexServiceState();
            _ = codexStopwatch?.ElapsedMilliseconds;
        }
    }

    public void UpdateClaudeServiceState()
    {
        if (_settingsService is null || _claudeCredentialProvider is null)
        {
            return;
        }

        // The cache is cleared before InspectStatus, so the decision below uses the credential on
        // disk now. The three branches create, notify or dispose. When the service should not run
        // and none exists, nothing changes.
        _claudeCredentialProvider.InvalidateCredentialCache();
        _claudeCredentialProvider.TryClearLocalRejectionsForChangedClaudeCodeCredential();
        var claudeStatus = _claudeCredentialProvider.InspectStatus();
        var shouldRunClaudeUsageService = _settingsService.Current.ClaudeServiceEnabled
            && ClaudeConnectionState.CanRunBackgroundService(claudeStatus);
        if (shouldRunClaudeUsageService && _claudeUsageService is null)
        {
            _claudeUsageService = CreateClaudeUsageService();
            _claudeUsageService.Start();
        }
        else if (shouldRunClaudeUsageService && _claudeUsageService is not null)
        {
            _claudeUsageService.HandleCredentialSourceChanged();
        }
        else if (!shouldRunClaudeUsageService && _claudeUsageService is not null)
        {
            DisposeClaudeUsageService();
        }

        _toolbar?.SetClaudeCredentialProvider(_claudeCredentialProvider);
        _toolbar?.SetClaudeService(_claudeUsageService);
        if (TryGetActiveSettingsWindow(out var settingsWindow) && settingsWindow is not null)
        {
            settingsWindow.SetClaudeService(_claudeUsageService);
        }
    }

    private ClaudeUsageService CreateClaudeUsageService()
    {
        if (_claudeCredentialProvider is null)
        {
            throw new InvalidOperationException("Claude credential provider must be initialized before creating the Claude usage service.");
        }

        var service = new ClaudeUsageService(_claudeCredentialProvider);
        service.SnapshotUpdated += OnClaudeUsageServiceSnapshotUpdated;
        return service;
    }

    private void DisposeClaudeUsageService()
    {
        if (_claudeUsageService is null)
        {
            return;
        }

        _claudeUsageService.SnapshotUpdated -= OnClaudeUsageServiceSnapshotUpdated;
        _claudeUsageService.Stop();
        _claudeUsageService.Dispose();
        _claudeUsageService = null;
    }

    private void QueueClaudeStartupUsageServiceStart()
    {
        _ = Task.Run(RunDeferredClaudeStartupUsageServiceStart);
    }

    private void RunDeferredClaudeStartupUsageServiceStart()
    {
        if (_isExiting)
        {
            WriteStartupTrace("ClaudeUsageService: deferred start skipped (app exiting)");
            return;
        }

        var credentialProvider = _claudeCredentialProvider;
        var settingsService = _settingsService;
        if (credentialProvider is null || settingsService is null)
        {
            WriteStartupTrace("ClaudeUsageService: deferred start skipped (missing dependency)");
            return;
        }

        bool shouldRunClaudeUsageService;
        try
        {
            var claudeStatus = credentialProvider.InspectStatus();
            shouldRunClaudeUsageService = settingsService.Current.ClaudeServiceEnabled
                && ClaudeConnectionState.CanRunBackgroundService(claudeStatus);
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"ClaudeUsageService: deferred inspection failed: {FormatStartupTraceException(ex)}");
            return;
        }

        ApplyClaudeStartupUsageServiceStateOnDispatcher(shouldRunClaudeUsageService);
    }

    private void ApplyClaudeStartupUsageServiceStateOnDispatcher(bool shouldRunClaudeUsageService)
    {
        if (_isExiting)
        {
            return;
        }

        var dispatcher = Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(
                new Action(() => ApplyClaudeStartupUsageServiceStateOnDispatcher(shouldRunClaudeUsageService)));
            return;
        }

        // Exit is checked again after marshalling, because shutdown may begin between the queue
        // and the dispatcher run.
        if (_isExiting)
        {
            return;
        }

        if (shouldRunClaudeUsageService)
        {
            // A service created meanwhile, for example by a settings change, is kept rather than
            // duplicated.
            if (_claudeUsageService is null)
            {
                _claudeUsageService = CreateClaudeUsageService();
                _claudeUsageService.Start();
                WriteStartupTrace("ClaudeUsageService: started (deferred)");
            }
            else
            {
                WriteStartupTrace("ClaudeUsageService: already started (deferred)");
            }
        }
        else
        {
            WriteStartupTrace("ClaudeUsageService: no usable Claude credential or disabled, skipped (deferred)");
        }

        _toolbar?.SetClaudeService(_claudeUsageService);
    }

    private void OnClaudeUsageServiceSnapshotUpdated(object? sender, EventArgs e)
    {
        if (_isExiting)
        {
            return;
        }

        var dispatcher = Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // The handler re-enters itself on the dispatcher, so the eligibility checks and the
            // recovery start always run on the UI thread.
            dispatcher.BeginInvoke(new Action(() => OnClaudeUsageServiceSnapshotUpdated(sender, e)));
            return;
        }

        if (sender is ClaudeUsageService usageService)
        {
            _ = ApplyClaudeUsageServiceBrowserlessRecoveryIfEligibleAsync(usageService);
        }
    }

    internal Task<ClaudeBrowserlessCredentialRecoveryResult?> ApplyClaudeUsageServiceBrowserlessRecoveryIfEligibleAsync(
        ClaudeUsageService usageService)
    {
        ArgumentNullException.ThrowIfNull(usageService);

        if (!ShouldRunClaudeUsageServiceBrowserlessRecovery(usageService))
        {
            return Task.FromResult<ClaudeBrowserlessCredentialRecoveryResult?>(null);
        }

        return TryRunClaudeAutomaticBrowserlessRecoveryAsync("service");
    }

    private bool ShouldRunClaudeUsageServiceBrowserlessRecovery(ClaudeUsageService usageService)
    {
        // Snapshots from a service that was already replaced, or that arrive while the service is
        // disabled, never trigger recovery.
        if (_isExiting
            || _settingsService?.Current.ClaudeServiceEnabled != true
            || !ReferenceEquals(_claudeUsageService, usageService))
        {
            return false;
        }

        var snapshot = usageService.GetSnapshot();
        if (snapshot.IsAvailable)
        {
            return false;
        }

        // Recovery from a snapshot runs only for TokenExpired, or for RequestFailed whose message
        // is exactly "No token", matched by ordinal comparison.
        var quotaWasObservedBeforeRecoveryFailure =
            snapshot.ErrorKind == ClaudeUsageErrorKind.TokenExpired ||
            (snapshot.ErrorKind == ClaudeUsageErrorKind.RequestFailed &&
             string.Equals(snapshot.ErrorMessage, "No token", StringComparison.Ordinal));
        return quotaWasObservedBeforeRecoveryFailure && TryPrepareClaudeAutomaticBrowserlessRecovery(out _);
    }

    private bool IsClaudeBrowserlessRecoveryEnabled()
    {
        // Browserless recovery defaults to enabled when the settings service is absent.
        return _settingsService?.Current.ClaudeBrowserlessRecoveryEnabled ?? true;
    }

    private DiagnosticsEventBuffer GetDiagnosticsEventBuffer()
    {
        return _diagnosticsEventBuffer ??= new DiagnosticsEventBuffer(new DiagnosticsSystemClock());
    }

    internal IReadOnlyList<DiagnosticsEventEntry> GetRecentDiagnosticsEvents()
    {
        return _diagnosticsEventBuffer?.Snapshot() ?? Array.Empty<DiagnosticsEventEntry>();
    }

    internal string GetPreviousSessionExitState()
    {
        return _previousSessionExitState;
    }

    internal EnvironmentCapabilitySnapshot GetEnvironmentCapability()
    {
        return _environmentCapability ?? EnvironmentCapabilitySnapshot.Unknown;
    }

    private void QueueEnvironmentCapabilityProbe()
    {
        _ = Task.Run(() =>
        {
            if (_isExiting)
            {
                return;
            }

            try
            {
                // The volatile field publishes the probe result to UI readers. Until it is set,
                // the getter returns Unknown.
                _environmentCapability = EnvironmentCapabilityProbe.Probe();
            }
            catch
            {
                // best-effort
            }
        });
    }

    internal PerformanceCounterHealthSnapshot GetPerformanceCounterHealth()
    {
        return _performanceCounterHealth ?? PerformanceCounterHealthSnapshot.Unknown;
    }

    private void QueuePerformanceCounterHealthProbe()
    {
        _ = Task.Run(() =>
        {
            if (_isExiting)
            {
                return;
            }

            try
            {
                _performanceCounterHealth = PerformanceCounterHealthProbe.Probe();
            }
            catch
            {
                // best-effort
            }
        });
    }

    internal HardwareReaderContentionCounters GetHardwareReaderContentionCounters()
    {
        return _monitor?.GetHardwareReaderContentionCounters() ?? HardwareReaderContentionCounters.Unknown;
    }

    internal CloudReportingInstallIdentity GetCloudReportingInstallIdentity()
    {
        try
        {
            var store = new CloudReportingStateStore();
            var result = store.TryLoadWithStatus();
            return CloudReportingInstallIdentity.FromState(result.State, stateAvailable: true, stateReadStatus: result.ReadStatus);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && ex is not OutOfMemoryException)
        {
            // A read failure still reports the state as available, with a readFailed status and no
            // state.
            return CloudReportingInstallIdentity.FromState(null, stateAvailable: true, stateReadStatus: "readFailed");
        }
    }

    internal void RecordCloudReportingDiagnosticsAcceptedAtUtc(DateTime acceptedAtUtc)
    {
        var store = new CloudReportingStateStore();
        var state = store.LoadOrCreate();
        // LoadOrCreate makes sure a state exists, and the copy changes only the accepted
        // timestamp, normalized to UTC.
        store.TrySave(state with { LastDiagnosticsAcceptedAtUtc = DiagnosticsTimestamp.NormalizeUtc(acceptedAtUtc) });
    }

    private void InitializeCloudReporting()
    {
        StartCloudReporting();
    }

    private void StartCloudReporting()
    {
        var client = GetCloudReportingClient();
        _cloudReportingHeartbeatService ??= new CloudReportingHeartbeatService(
            client,
            new CloudReportingStateStore(),
            CloudReportingOptions.Production,
            new DiagnosticsSystemClock());

        _cloudReportingHeartbeatService.Start();
    }

    private ICloudDiagnosticsReporter GetCloudDiagnosticsReporter()
    {
        return GetCloudReportingClient();
    }

    private CloudReportingClient GetCloudReportingClient()
    {
        return _cloudReportingClient ??= new CloudReportingClient(CloudReportingOptions.Production);
    }

    private void DisposeCloudReporting()
    {
        _cloudReportingHeartbeatService?.Dispose();
        _cloudReportingHeartbeatService = null;
        _cloudReportingClient?.Dispose();
        _cloudReportingClient = null;
    }

    public void OpenSettingsWindowAtAiServices()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OpenSettingsWindowAtAiServices));
            return;
        }

        OpenSettingsWindow();
        _settingsWindow?.ScrollToClaudeAiServices();
    }

    public void OpenSettingsWindowAtCodexAiServices()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OpenSettingsWindowAtCodexAiServices));
            return;
        }

        OpenSettingsWindow();
        _settingsWindow?.ScrollToCodexAiServices();
    }

    public void OpenSettingsWindowAtDiskSource()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OpenSettingsWindowAtDiskSource));
            return;
        }

        OpenSettingsWindow();
        _settingsWindow?.ShowDiskSourceSelection();
    }

    public void OpenSettingsWindowAtNetworkSource()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OpenSettingsWindowAtNetworkSource));
            return;
        }

        OpenSettingsWindow();
        _settingsWindow?.ShowNetworkSourceSelection();
    }

    public void OpenSettingsWindowAtGpuSource()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OpenSettingsWindowAtGpuSource));
            return;
        }

        OpenSettingsWindow();
        _settingsWindow?.ShowGpuSourceSelection();
    }

    public void OpenSettingsWindowAtMetric(string metricKey)
    {
        var normalized = AppSettings.NormalizeMetricKey(metricKey);
        // An empty normalized key opens the window without any selection. Normalizing happens
        // before marshalling, so the dispatcher call gets the normalized key.
        if (normalized.Length == 0)
        {
            OpenSettingsWindow();
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OpenSettingsWindowAtMetric(normalized)));
            return;
        }

        OpenSettingsWindow();
        _settingsWindow?.ShowMetricSelection(normalized);
    }

    public void OpenSettingsWindow()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OpenSettingsWindow));
            return;
        }

        if (_settingsService is null)
        {
            return;
        }

        if (TryActivateSettingsWindow())
        {
            return;
        }

        _settingsWindow = new SettingsWindow(
            _settingsService,
            EnsureClaudeCredentialProvider(),
            _codexUsageService,
            _claudeUsageService,
            _codexCredentialProvider,
            startupRegistrationService: GetSettingsStartupRegistrationService(),
            detectedDeviceSnapshotProvider: CaptureSettingsDetectedDeviceSnapshot,
            diagnosticsSnapshotProvider: CaptureSettingsDiagnosticsMetricSnapshot,
            cloudDiagnosticsReporter: GetCloudDiagnosticsReporter(),
            cloudInstallIdentityProvider: GetCloudReportingInstallIdentity,
            cloudDiagnosticsAcceptedTimestampRecorder: RecordCloudReportingDiagnosticsAcceptedAtUtc,
            temperatureSelectionCommitApplier: HandleTemperatureSensorSelectionCommittedAfterModalCloseAsync);
        if (TryGetSettingsOwner(out var settingsOwner))
        {
            _settingsWindow.Owner = settingsOwner;
        }

        _settingsWindow.Closed += OnSettingsWindowClosed;
        // The last recovery diagnostic is applied before the window is shown, so it never appears
        // without it.
        ApplyLastClaudeAutomaticBrowserlessRecoveryDiagnosticToSettingsWindow(_settingsWindow);
        _settingsWindow.Show();
        _settingsWindow.Activate();
        WriteStartupTrace("SettingsWindow: opened");
    }

    private DetectedDevicePresentationSnapshot CaptureSettingsDetectedDeviceSnapshot()
    {
        _detectedDeviceIdentityProvider ??= new DetectedDeviceIdentityProvider(
            CaptureSettingsDetectedDeviceHardwareSnapshot);
        return _detectedDeviceIdentityProvider.CaptureSnapshot();
    }

    private HardwareReadSnapshot CaptureSettingsDetectedDeviceHardwareSnapshot()
    {
        // Without a monitor, a default snapshot is returned rather than null.
        var snapshot = _monitor?.GetSnapshot() ?? default;
        return new HardwareReadSnapshot
        {
            CpuName = snapshot.CpuName,
            SelectedGpu = snapshot.SelectedGpu
        };
    }

    private MetricSnapshot CaptureSettingsDiagnosticsMetricSnapshot()
    {
        return _monitor?.GetSnapshot() ?? default;
    }

    private async Task HandleTemperatureSensorSelectionCommittedAfterModalCloseAsync(
        HardwareTemperatureMetricKind metricKind)
    {
        var monitor = _monitor;
        if (monitor is null)
        {
            return;
        }

        var refreshReason = ResolveHardwareTelemetryRefreshReason(metricKind);
        if (refreshReason == HardwareTelemetryRefreshReason.None)
        {
            return;
        }

        var refreshTask = monitor.RequestImmediateTelemetryRefreshAsync(refreshReason);
        // A render is queued before and after the refresh. The finally block ensures the second
        // render even when the refresh throws.
        _toolbar?.QueueImmediateMetricsRender();

        try
        {
            await refreshTask;
        }
        finally
        {
            _toolbar?.QueueImmediateMetricsRender();
        }
    }

    private static HardwareTelemetryRefreshReason ResolveHardwareTelemetryRefreshReason(
        HardwareTemperatureMetricKind metricKind)
    {
        return metricKind switch
        {
            HardwareTemperatureMetricKind.CpuTemperature =>
                HardwareTelemetryRefreshReason.CpuTemperatureSensorSelectionChanged,
            HardwareTemperatureMetricKind.GpuTemperature =>
                HardwareTelemetryRefreshReason.GpuTemperatureSensorSelectionChanged,
            _ => HardwareTelemetryRefreshReason.None
        };
    }

    private bool TryActivateSettingsWindow()
    {
        if (_settingsWindow is null)
        {
            return false;
        }

        if (!CanReuseSettingsWindow(_settingsWindow))
        {
            WriteStartupTrace("SettingsWindow: stale reference detected; recreating");
            _settingsWindow = null;
            return false;
        }

        if (_settingsWindow.WindowState == WindowState.Minimized)
        {
            _settingsWindow.WindowState = WindowState.Normal;
        }

        if (!_settingsWindow.IsVisible)
        {
            _settingsWindow.Show();
        }

        ApplyLastClaudeAutomaticBrowserlessRecoveryDiagnosticToSettingsWindow(_settingsWindow);
        _settingsWindow.Activate();
        return true;
    }

    /// <summary>
    /// A window that is closing, closed, or has no handle yet is not reusable. A window that was
    /// created but never shown has no handle, so it is rejected as well.
    /// </summary>
    internal static bool CanReuseSettingsWindow(Window window)
    {
        if (window is null)
        {
            return false;
        }

        if (window is SettingsWindow settingsWindow && settingsWindow.IsClosingOrClosed)
        {
            return false;
        }

        try
        {
            return new WindowInteropHelper(window).Handle != IntPtr.Zero;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private bool TryGetSettingsOwner(out Window owner)
    {
        // The null-forgiving assignment is checked on the next line. A toolbar that is not loaded
        // or has no handle is still returned through owner but rejected as owner.
        owner = _toolbar!;
        if (owner is null)
        {
            return false;
        }

        try
        {
            return owner.IsLoaded && new WindowInteropHelper(owner).Handle != IntPtr.Zero;
        }
        catch (InvalidOperationException)
        {
            owner = null!;
            return false;
        }
    }

    private void OnSettingsWindowClosed(object? sender, EventArgs e)
    {
        // Only the tracked window clears the reference. A late Closed from an older window does
        // not drop a newer one.
        if (ReferenceEquals(_settingsWindow, sender))
        {
            _settingsWindow = null;
            WriteStartupTrace("SettingsWindow: closed");
        }
    }

    private ClaudeCliDiscoveryCoordinator EnsureClaudeCliDiscoveryCoordinator()
    {
        if (_claudeCliDiscoveryCoordinator is null)
        {
            _claudeCliDiscoveryCoordinator = new ClaudeCliDiscoveryCoordinator();
            _claudeCliDiscoveryCoordinator.RequestRefresh();
        }

        return _claudeCliDiscoveryCoordinator;
    }

    private ClaudeCredentialProvider EnsureClaudeCredentialProvider()
    {
        return _claudeCredentialProvider ??= new ClaudeCredentialProvider(
            EnsureClaudeCliDiscoveryCoordinator(),
            IsClaudeBrowserlessRecoveryEnabled);
    }

    private bool TryGetActiveSettingsWindow(out SettingsWindow? settingsWindow)
    {
        settingsWindow = _settingsWindow;
        if (settingsWindow is null)
        {
            return false;
        }

        // A stale reference is cleared only if it is still the tracked window.
        if (settingsWindow.IsClosingOrClosed || !CanReuseSettingsWindow(settingsWindow))
        {
            if (ReferenceEquals(_settingsWindow, settingsWindow))
            {
                _settingsWindow = null;
            }

            settingsWindow = null;
            return false;
        }

        return true;
    }

    private void InitializeClaudeCredentialWatching()
    {
        DisposeClaudeCredentialWatching();

        if (_claudeCredentialProvider is null)
        {
            return;
        }

        foreach (var credentialFilePath in _claudeCredentialProvider.GetCredentialFilePaths())
        {
            var directoryPath = Path.GetDirectoryName(credentialFilePath);
            var fileName = Path.GetFileName(credentialFilePath);
            if (string.IsNullOrWhiteSpace(directoryPath) || string.IsNullOrWhiteSpace(fileName))
            {
                continue;
            }

            if (!Directory.Exists(directoryPath))
            {
                // For a missing credential directory, the nearest existing ancestor is watched
                // recursively for names only. Creating the directory or file then triggers a
                // refresh, and that refresh rebuilds the watchers so the direct watcher takes
                // over.
                var ancestorPath = FindNearestExistingAncestor(directoryPath, Directory.Exists);
                if (ancestorPath is null)
                {
                    continue;
                }

                var ancestorWatcher = new FileSystemWatcher(ancestorPath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                };
                ancestorWatcher.Created += (_, e) => OnClaudeCredentialAncestorPathCreated(
                    e,
                    directoryPath,
                    credentialFilePath);
                ancestorWatcher.EnableRaisingEvents = true;
                _claudeCredentialWatchers.Add(ancestorWatcher);
                continue;
            }

            var watcher = new FileSystemWatcher(directoryPath, fileName)
            {
                NotifyFilter = NotifyFilters.FileName
                               | NotifyFilters.Size
                               | NotifyFilters.LastWrite
                               | NotifyFilters.CreationTime
            };

            watcher.Changed += OnClaudeCredentialFileChanged;
            watcher.Created += OnClaudeCredentialFileChanged;
            watcher.Deleted += OnClaudeCredentialFileChanged;
            watcher.Renamed += OnClaudeCredentialFileRenamed;
            watcher.EnableRaisingEvents = true;
            _claudeCredentialWatchers.Add(watcher);
        }
    }

    /// <summary>
    /// The search starts at the parent, not the path itself. For C:\a\b\c with only C:\a existing,
    /// it checks C:\a\b and then returns C:\a. It returns null when nothing up to the root exists.
    /// </summary>
    internal static string? FindNearestExistingAncestor(string directoryPath, Func<string, bool> directoryExists)
    {
        var candidate = Path.GetDirectoryName(directoryPath);
        while (candidate is not null)
        {
            if (directoryExists(candidate))
            {
                return candidate;
            }

            var parent = Path.GetDirectoryName(candidate);
            // This also stops at a root whose parent resolves to itself, so the loop always ends.
            if (parent == candidate)
            {
                break;
            }

            candidate = parent;
        }

        return null;
    }

    internal static bool IsClaudeCredentialAncestorEventRelevant(
        string eventPath,
        string credentialDirectoryPath,
        string credentialFilePath)
    {
        if (string.IsNullOrWhiteSpace(eventPath)
            || string.IsNullOrWhiteSpace(credentialDirectoryPath)
            || string.IsNullOrWhiteSpace(credentialFilePath))
        {
            return false;
        }

        // Paths are made full and trailing separators are trimmed before a case-insensitive
        // comparison. Only the credential directory itself or the credential file counts, not
        // other creations under the ancestor.
        var normalizedEventPath = NormalizeWatcherPath(eventPath);
        return string.Equals(
                   normalizedEventPath,
                   NormalizeWatcherPath(credentialDirectoryPath),
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   normalizedEventPath,
                   NormalizeWatcherPath(credentialFilePath),
                   StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeWatcherPath(string path)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    private void DisposeClaudeCredentialWatching()
    {
        lock (_claudeCredentialWatcherLock)
        {
            _claudeCredentialRefreshTimer?.Dispose();
            _claudeCredentialRefreshTimer = null;
        }

        foreach (var watcher in _claudeCredentialWatchers)
        {
            watcher.Changed -= OnClaudeCredentialFileChanged;
            watcher.Created -= OnClaudeCredentialFileChanged;
            watcher.Deleted -= OnClaudeCredentialFileChanged;
            watcher.Renamed -= OnClaudeCredentialFileRenamed;
            watcher.Dispose();
        }

        _claudeCredentialWatchers.Clear();
    }

    private void OnClaudeCredentialFileChanged(object sender, FileSystemEventArgs e)
    {
        ScheduleClaudeCredentialRefresh();
    }

    private void OnClaudeCredentialAncestorPathCreated(
        FileSystemEventArgs e,
        string credentialDirectoryPath,
        string credentialFilePath)
    {
        if (!IsClaudeCredentialAncestorEventRelevant(e.FullPath, credentialDirectoryPath, credentialFilePath))
        {
            return;
        }

        ScheduleClaudeCredentialRefresh();
    }

    private void OnClaudeCredentialFileRenamed(object sender, RenamedEventArgs e)
    {
        ScheduleClaudeCredentialRefresh();
    }

    private void ScheduleClaudeCredentialRefresh()
    {
        if (_isExiting)
        {
            return;
        }

        lock (_claudeCredentialWatcherLock)
        {
            // Each event replaces the timer, so a burst of events collapses into one refresh 750
            // ms after the last event.
            _claudeCredentialRefreshTimer?.Dispose();
            _claudeCredentialRefreshTimer = new System.Threading.Timer(
                _ => RunClaudeCredentialRefreshTimerCallback(),
                null,
                dueTime: 750,
                period: Timeout.Infinite);
        }
    }

    private void RunClaudeCredentialRefreshTimerCallback()
    {
        if (_isExiting)
        {
            return;
        }

        try
        {
            GetClaudeCredentialRefreshDispatcher()(RunClaudeCredentialRefreshOnDispatcher);
        }
        catch (InvalidOperationException) when (_isExiting)
        {
            // Shutdown tore down the dispatcher between the check and the marshal.
        }
    }

    private void RunClaudeCredentialRefreshOnDispatcher()
    {
        if (_isExiting)
        {
            return;
        }

        WriteStartupTrace("Claude credential source changed; refreshing Claude service state");
        // The watchers are rebuilt first, so a directory that now exists gets a direct watcher.
        InitializeClaudeCredentialWatching();

        if (TryGetActiveSettingsWindow(out var settingsWindow) && settingsWindow is not null)
        {
            // While a sign-in in the settings window owns the credential change, this refresh
            // leaves the change to it.
            if (settingsWindow.DetectChangedClaudeCredentialsDuringActiveSignIn())
            {
                return;
            }

            _claudeCredentialProvider?.TryClearLocalRejectionsForChangedClaudeCodeCredential();
            TryEnableClaudeAutoConnectFromLocalCredential("watcher");
            if (TryPrepareClaudeAutomaticBrowserlessRecovery(out _))
            {
                settingsWindow.RefreshClaudeAiStatusForBrowserlessRecovery();
                return;
            }

            settingsWindow.RefreshClaudeAiStatus();
            return;
        }

        _claudeCredentialProvider?.TryClearLocalRejectionsForChangedClaudeCodeCredential();
        // When auto-connect succeeds it has already updated the service state. Otherwise recovery
        // is preferred, and a plain state update is the last resort.
        if (!TryEnableClaudeAutoConnectFromLocalCredential("watcher"))
        {
            if (TryPrepareClaudeAutomaticBrowserlessRecovery(out _))
            {
                _ = TryRunClaudeAutomaticBrowserlessRecoveryAsync("watcher");
                return;
            }

            UpdateClaudeServiceState();
        }
    }

    private void InitializeCodexWatching()
    {
        DisposeCodexWatching();

        _codexLocalStateWatcher = new CodexLocalStateWatcher(WriteStartupTrace);
        _codexLocalStateWatcher.Changed += OnCodexLocalStateChanged;
        _codexLocalStateWatcher.Start();
    }

    private void InitializeLifecycleRecoveryEvents()
    {
        lock (_lifecycleRecoveryLock)
        {
            _lifecycleRecoveryTimer?.Dispose();
            _lifecycleRecoveryTimer = null;
            _pendingLifecycleRecoverySignals = AppLifecycleRecoverySignal.None;
            _isLifecycleRecoveryRunning = false;
        }

        _lifecycleRecoveryEventSource ??= new AppLifecycleRecoveryEventSource();
        // Unsubscribing first keeps a re-initialized source from holding two subscriptions.
        _lifecycleRecoveryEventSource.SignalReceived -= OnLifecycleRecoverySignalReceived;
        _lifecycleRecoveryEventSource.SignalReceived += OnLifecycleRecoverySignalReceived;
        _lifecycleRecoveryEventSource.Start();
        RecordDiagnosticsEvent(
            DiagnosticsEventLevel.Info,
            "LifecycleRecovery",
            "Subscribed",
            "Lifecycle recovery event source subscribed.");
    }

    /// <summary>
    /// Replacing an existing source disposes it first, which also resets the recovery timer and
    /// pending signals.
    /// </summary>
    internal void SetLifecycleRecoveryEventSource(IAppLifecycleRecoveryEventSource eventSource)
    {
        if (_lifecycleRecoveryEventSource is not null)
        {
            DisposeLifecycleRecoveryEvents();
        }

        _lifecycleRecoveryEventSource = eventSource;
    }

    private void DisposeLifecycleRecoveryEvents()
    {
        lock (_lifecycleRecoveryLock)
        {
            _lifecycleRecoveryTimer?.Dispose();
            _lifecycleRecoveryTimer = null;
            _pendingLifecycleRecoverySignals = AppLifecycleRecoverySignal.None;
            _isLifecycleRecoveryRunning = false;
        }

        if (_lifecycleRecoveryEventSource is null)
        {
            return;
        }

        _lifecycleRecoveryEventSource.SignalReceived -= OnLifecycleRecoverySignalReceived;
        _lifecycleRecoveryEventSource.Dispose();
        _lifecycleRecoveryEventSource = null;
    }

    private void OnLifecycleRecoverySignalReceived(object? sender, AppLifecycleRecoveryEventArgs e)
    {
        QueueLifecycleRecovery(e.Signal);
    }

    internal void QueueLifecycleRecovery(AppLifecycleRecoverySignal signal)
    {
        if (_isExiting || signal == AppLifecycleRecoverySignal.None)
        {
            return;
        }

        lock (_lifecycleRecoveryLock)
        {
            // Signals are OR-ed together and the 1000 ms timer restarts on each one. Events close
            // together then give one recovery for all their signals.
            _pendingLifecycleRecoverySignals |= signal;
            _lifecycleRecoveryTimer?.Dispose();
            _lifecycleRecoveryTimer = new System.Threading.Timer(
                _ => DispatchLifecycleRecovery(),
                null,
                dueTime: 1000,
                period: Timeout.Infinite);
        }

        RecordDiagnosticsEvent(
            DiagnosticsEventLevel.Info,
            "LifecycleRecovery",
            "Queued",
            $"Queued lifecycle recovery for {signal}.");
    }

    private void DispatchLifecycleRecovery()
    {
        if (_isExiting)
        {
            return;
        }

        try
        {
            // Lifecycle recovery is sent through the same injectable dispatcher as Codex watcher
            // refreshes.
            GetCodexRefreshDispatcher()(RunLifecycleRecovery);
        }
        catch (InvalidOperationException) when (_isExiting)
        {
        }
    }

    private void RunLifecycleRecovery()
    {
        _ = RunLifecycleRecoveryAsync();
    }

    private async Task RunLifecycleRecoveryAsync()
    {
        AppLifecycleRecoverySignal signals;
        lock (_lifecycleRecoveryLock)
        {
            // A timer that fires during a run returns here without touching the pending signals.
            // The finally block of the running pass queues them again.
            if (_isExiting || _isLifecycleRecoveryRunning)
            {
                return;
            }

            signals = _pendingLifecycleRecoverySignals;
            _pendingLifecycleRecoverySignals = AppLifecycleRecoverySignal.None;
            _isLifecycleRecoveryRunning = true;
            // The timer is disposed after its signals are taken, so it cannot fire a duplicate
            // pass.
            _lifecycleRecoveryTimer?.Dispose();
            _lifecycleRecoveryTimer = null;
        }

        try
        {
            RecordDiagnosticsEvent(
                DiagnosticsEventLevel.Info,
                "LifecycleRecovery",
                "Started",
                $"Lifecycle recovery started for {signals}.");
            WriteStartupTrace($"Lifecycle recovery started ({signals})");
            // Claude runs before Codex, one after the other. A Claude failure skips Codex for this
            // pass and is reported as a single failure.
            await RunClaudeLifecycleRecoveryAsync().ConfigureAwait(true);
            await RunCodexLifecycleRecoveryAsync().ConfigureAwait(true);
            RecordDiagnosticsEvent(
                DiagnosticsEventLevel.Info,
                "LifecycleRecovery",
                "Completed",
                $"Lifecycle recovery completed for {signals}.");
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"Lifecycle recovery failed: {ex.GetType().Name}");
            RecordDiagnosticsEvent(
                DiagnosticsEventLevel.Warning,
                "LifecycleRecovery",
                "Failed",
                $"Lifecycle recovery failed with {ex.GetType().Name}.");
        }
        finally
        {
            AppLifecycleRecoverySignal queuedSignals;
            lock (_lifecycleRecoveryLock)
            {
                _isLifecycleRecoveryRunning = false;
                queuedSignals = _pendingLifecycleRecoverySignals;
            }

            // Signals that arrive during a run trigger another pass, which waits the usual 1000 ms
            // debounce.
            if (queuedSignals != AppLifecycleRecoverySignal.None)
            {
                QueueLifecycleRecovery(queuedSignals);
            }
        }
    }

    private async Task RunClaudeLifecycleRecoveryAsync()
    {
        if (_settingsService is null || _claudeCredentialProvider is null)
        {
            return;
        }

        // Browserless recovery takes priority. A stale-quota poll is tried only when recovery is
        // not eligible.
        if (TryPrepareClaudeAutomaticBrowserlessRecovery(out _))
        {
            var result = await ApplyClaudeLifecycleBrowserlessRecoveryIfEligibleAsync().ConfigureAwait(true);
            RecordDiagnosticsEvent(
                DiagnosticsEventLevel.Info,
                "LifecycleRecovery",
                "ClaudeRecovery",
                $"Claude lifecycle recovery outcome {result?.Outcome.ToString() ?? "NotRun"}.");
            return;
        }

        if (_settingsService.Current.ClaudeServiceEnabled)
        {
            UpdateClaudeServiceState();
            if (TryQueueClaudeLifecycleStaleQuotaPoll(_claudeUsageService))
            {
                return;
            }
        }

        RecordDiagnosticsEvent(
            DiagnosticsEventLevel.Info,
            "LifecycleRecovery",
            "ClaudeSkipped",
            "Claude lifecycle recovery was not eligible.");
    }

    private bool TryQueueClaudeLifecycleStaleQuotaPoll(ClaudeUsageService? usageService)
    {
        // A poll is triggered only for the current service with no backoff set. Recovery must not
        // be eligible and the credential must be able to run in the background.
        if (_settingsService?.Current.ClaudeServiceEnabled != true
            || _claudeCredentialProvider is null
            || usageService is null
            || !ReferenceEquals(_claudeUsageService, usageService)
            || usageService.GetBackoffUntilUtc() is not null
            || TryPrepareClaudeAutomaticBrowserlessRecovery(out _)
            || !ClaudeConnectionState.CanRunBackgroundService(_claudeCredentialProvider.InspectStatus()))
        {
            return false;
        }

        var snapshot = usageService.GetSnapshot();
        // A poll is sent for a retained snapshot marked exactly "Data stale" with no error, or for
        // any RequestFailed snapshot.
        var staleRetainedQuotaWaiting = !snapshot.IsAvailable
            && snapshot.QuotaReadPath == ClaudeQuotaReadPath.RetainedSnapshot
            && snapshot.ErrorKind == ClaudeUsageErrorKind.None
            && string.Equals(snapshot.ErrorMessage, "Data stale", StringComparison.Ordinal);
        var transientLifecycleFailureWaiting = !snapshot.IsAvailable
            && snapshot.ErrorKind == ClaudeUsageErrorKind.RequestFailed;
        if (!staleRetainedQuotaWaiting && !transientLifecycleFailureWaiting)
        {
            return false;
        }

        return usageService.TriggerImmediatePoll();
    }

    private async Task RunCodexLifecycleRecoveryAsync()
    {
        if (_settingsService is null || _codexCredentialProvider is null)
        {
            return;
        }

        var refreshOptions = new CodexUsageRefreshOptions(
            InvalidateCredentialCache: true,
            Origin: CodexUsageRefreshOrigin.LifecycleRecovery);
        var usageService = _codexUsageService;
        if (_settingsService.Current.CodexServiceEnabled && usageService is null)
        {
            // The queued startup is suppressed because a refresh follows right away, so creating
            // the service does not also queue an app-server startup.
            UpdateCodexServiceState(suppressQueuedStartup: true);
            usageService = _codexUsageService;
        }
        else if (!_settingsService.Current.CodexServiceEnabled)
        {
            usageService = TryAutoConnectCodexFromLifecycleRecovery(refreshOptions);
        }

        if (!ShouldRunCodexLifecycleRecovery(usageService))
        {
            RecordDiagnosticsEvent(
                DiagnosticsEventLevel.Info,
                "LifecycleRecovery",
                "CodexSkipped",
                "Codex lifecycle recovery was not eligible.");
            return;
        }

        CodexUsageSnapshot recoverySnapshot = default;
        // Eligibility is checked again on the thread pool, because the service may be replaced or
        // disabled before the task runs.
        await Task.Run(() =>
        {
            if (ShouldRunCodexLifecycleRecovery(usageService))
            {
                recoverySnapshot = RefreshCodexUsageFromSettings(usageService!, refreshOptions);
            }
        }).ConfigureAwait(true);
        var result = recoverySnapshot.HasUsageData
            ? "Codex lifecycle recovery refreshed app-server usage."
            : "Codex lifecycle recovery completed without current app-server usage.";
        RecordDiagnosticsEvent(
            DiagnosticsEventLevel.Info,
            "LifecycleRecovery",
            "CodexRecovery",
            result);
    }

    internal CodexUsageService? TryAutoConnectCodexFromLifecycleRecovery(CodexUsageRefreshOptions refreshOptions)
    {
        if (_settingsService is null || _codexCredentialProvider is null)
        {
            return null;
        }

        if (refreshOptions.InvalidateCredentialCache)
        {
            _codexCredentialProvider.InvalidateCache();
        }

        if (_settingsService.Current.CodexServiceEnabled)
        {
            // Unlike the watcher variant, this returns the existing service when Codex is already
            // enabled, so lifecycle recovery still refreshes it.
            return _codexUsageService;
        }

        if (!TryEnableCodexAutoConnectFromLocalCredential("lifecycle"))
        {
            return null;
        }

        if (_codexUsageService is null && _settingsService.Current.CodexServiceEnabled)
        {
            UpdateCodexServiceState(suppressQueuedStartup: true);
        }

        return _codexUsageService;
    }

    private bool ShouldRunCodexLifecycleRecovery(CodexUsageService? usageService)
    {
        if (_isExiting || _settingsService?.Current.CodexServiceEnabled != true)
        {
            return false;
        }

        return usageService is not null
            && ReferenceEquals(_codexUsageService, usageService);
    }

    internal void RecordDiagnosticsEvent(DiagnosticsEventLevel level, string category, string code, string message)
    {
        GetDiagnosticsEventBuffer().Add(level, category, code, message);
    }

    private void RecordHardwareMonitorDiagnosticsEvent(DiagnosticsEventLevel level, string category, string code, string message)
    {
        RecordDiagnosticsEvent(level, category, code, message);
        WriteStartupTrace($"{category}: {code}: {message}");
    }

    private void OnSettingsSaveFailed(object? sender, SettingsSaveFailedEventArgs e)
    {
        RecordDiagnosticsEvent(
            DiagnosticsEventLevel.Warning,
            "Settings",
            $"Save{e.Reason}",
            $"Settings file save failed ({e.ExceptionTypeName}).");
    }

    internal void SetCodexRefreshTimerFactory(ICodexRefreshTimerFactory timerFactory)
    {
        _codexRefreshTimerFactory = timerFactory;
    }

    internal void SetCodexRefreshDispatcher(Action<Action> dispatcher)
    {
        _codexRefreshDispatcher = dispatcher;
    }

    internal void SetClaudeCredentialRefreshDispatcher(Action<Action> dispatcher)
    {
        _claudeCredentialRefreshDispatcher = dispatcher;
    }

    internal void SetCodexWatcherRefreshHandler(ICodexWatcherRefreshHandler refreshHandler)
    {
        _codexWatcherRefreshHandler = refreshHandler;
    }

    internal void SetCodexExecutableLocator(ICodexExecutableLocator locator)
    {
        _codexExecutableLocator = locator;
    }

    internal void SetCodexServiceReferenceDispatcher(Action<Action> dispatcher)
    {
        _codexServiceReferenceDispatcher = dispatcher;
    }

    internal void SetCodexAppServerAuthUsageSyncService(ICodexAppServerAuthUsageSyncService syncService)
    {
        _codexAppServerAuthUsageSyncService = syncService;
    }

    internal CodexAppServerAuthUsageSyncResult SyncCodexAppServerAuthUsageState(
        CodexUsageService? usageService)
    {
        if (_codexCredentialProvider is null)
        {
            return CodexAppServerAuthUsageSyncResult.NotApplied(new CodexAppServerAuthoritativeUsageState());
        }

        try
        {
            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = DateTime.UtcNow,
                Kind = CodexRefreshDiagnosticKind.RefreshStarted,
                Origin = CodexUsageRefreshOrigin.Unknown,
                Detail = "codex-auth-sync:start"
            });

            // Live updates stay paused while auth is read and compared. Disposal at the end of the
            // try block resumes them even when the sync throws.
            using var comparisonPause = usageService?.PauseLiveUpdates();
            var runtimeReadResult = GetCodexAppServerRuntimeDiagnosticService().ReadInitialAuthState();
            foreach (var traceMessage in runtimeReadResult.TraceMessages)
            {
                WriteStartupTrace(traceMessage);
            }
            var authSyncResult = GetCodexAppServerAuthUsageSyncService().Sync(
                runtimeReadResult,
                _codexCredentialProvider,
                usageService);

            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = DateTime.UtcNow,
                Kind = CodexRefreshDiagnosticKind.RefreshCompleted,
                Origin = CodexUsageRefreshOrigin.Unknown,
                SessionStatus = runtimeReadResult.SessionResult.HasAuthResult
                    ? CodexSessionReadStatus.AppServer
                    : CodexSessionReadStatus.Unavailable,
                UsageDataStatus = authSyncResult.CurrentState.SuppressUsage || usageService is null
                    ? CodexUsageDataStatus.Unavailable
                    : usageService.GetSnapshot().UsageDataStatus,
                Detail =
                    $"codex-auth-sync:authoritative={authSyncResult.IsAuthoritative}, stateChanged={authSyncResult.StateChanged}, resetSnapshot={authSyncResult.ResetUsageSnapshot}, suppressUsage={authSyncResult.CurrentState.SuppressUsage}, readStatus={runtimeReadResult.SessionResult.Status}"
            });

            return authSyncResult;
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"Codex app-server auth sync: degraded by unexpected exception ({ex.GetType().Name}: {ex.Message})");

            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = DateTime.UtcNow,
                Kind = CodexRefreshDiagnosticKind.RefreshFailed,
                Origin = CodexUsageRefreshOrigin.Unknown,
                Detail = $"codex-auth-sync:failed:{ex.GetType().Name}:{ex.Message}"
            });

            // On failure the provider's current authoritative state is returned as not applied, so
            // callers keep the last known suppression decision.
            return CodexAppServerAuthUsageSyncResult.NotApplied(_codexCredentialProvider.GetAuthoritativeUsageState());
        }
    }

    internal CodexUsageSnapshot RefreshCodexUsageFromSettings(CodexUsageService usageService)
    {
        return RefreshCodexUsageFromSettings(usageService, CodexUsageRefreshOptions.ManualRescan);
    }

    internal CodexUsageSnapshot RefreshCodexUsageFromSettings(
        CodexUsageService usageService,
        CodexUsageRefreshOptions refreshOptions)
    {
        if (usageService is null)
        {
            throw new ArgumentNullException(nameof(usageService));
        }

        // Watcher-origin refreshes re-check eligibility inside the lock. Codex may have been
        // disabled or the service replaced while this caller waited behind another refresh.
        lock (GetCodexAuthoritativeRefreshLock())
        {
            if (refreshOptions.Origin == CodexUsageRefreshOrigin.Watcher
                && !ShouldRunCodexWatcherRefresh(usageService))
            {
                return usageService.GetSnapshot();
            }

            // Every refresh through this path starts the service and re-syncs app-server auth
            // before reading, so usage is never read against unsynced auth state.
            StartCodexUsageService(usageService);
            SyncCodexAppServerAuthUsageState(usageService);
            return usageService.RefreshNow(refreshOptions);
        }
    }

    internal bool ShouldRunCodexWatcherRefresh(CodexUsageService? usageService)
    {
        if (_isExiting || _settingsService?.Current.CodexServiceEnabled != true)
        {
            return false;
        }

        return usageService is null || ReferenceEquals(_codexUsageService, usageService);
    }

    internal CodexUsageRefreshOptions PreserveCodexFirstEstablishmentSemanticsIfNeeded(
        CodexUsageService usageService,
        CodexUsageRefreshOptions refreshOptions)
    {
        if (usageService is null)
        {
            throw new ArgumentNullException(nameof(usageService));
        }

        // First-establishment semantics are added only for an auth-invalidating watcher refresh on
        // the current service. That service must still be waiting for its first usage data and
        // have no backoff set. In every other case the options pass through unchanged.
        if (!refreshOptions.IsAuthInvalidatingWatcherRefresh ||
            refreshOptions.UseFirstEstablishmentSemantics ||
            !ShouldRunCodexWatcherRefresh(usageService) ||
            !usageService.IsFirstUsageEstablishmentPending ||
            usageService.GetBackoffUntilUtc().HasValue)
        {
            return refreshOptions;
        }

        return refreshOptions with { UseFirstEstablishmentSemantics = true };
    }

    private CodexUsageSnapshot RunCodexAuthoritativeRefresh(
        CodexUsageService usageService,
        CodexUsageRefreshOptions refreshOptions)
    {
        if (usageService is null)
        {
            throw new ArgumentNullException(nameof(usageService));
        }

        lock (GetCodexAuthoritativeRefreshLock())
        {
            return usageService.RefreshNow(refreshOptions);
        }
    }

    private object GetCodexAuthoritativeRefreshLock()
    {
        return LazyInitializer.EnsureInitialized(ref _codexAuthoritativeRefreshLock)
            ?? throw new InvalidOperationException("Codex authoritative refresh lock could not be initialized.");
    }

    private void DisposeCodexWatching()
    {
        lock (_codexWatcherLock)
        {
            _codexRefreshTimer?.Dispose();
            _codexRefreshTimer = null;
            _isCodexWatcherRefreshRunning = false;
            _codexWatcherRefreshDirty = false;
            _hasPendingCodexWatcherRefresh = false;
            _pendingCodexWatcherChangeKind = CodexLocalStateChangeKind.Unknown;
            _pendingCodexWatcherRefreshOptions = default;
            _lastCodexWatcherRefreshStartedUtc = DateTime.MinValue;
        }

        if (_codexLocalStateWatcher is null)
        {
            return;
        }

        _codexLocalStateWatcher.Changed -= OnCodexLocalStateChanged;
        _codexLocalStateWatcher.Dispose();
        _codexLocalStateWatcher = null;
    }

    private void OnCodexLocalStateChanged(object? sender, CodexLocalStateChangedEventArgs e)
    {
        ScheduleCodexRefresh(e.ChangeKind);
    }

    private void ScheduleCodexRefresh(CodexLocalStateChangeKind changeKind)
    {
        if (_isExiting)
        {
            return;
        }

        // Only changes that invalidate auth schedule a refresh. Every other change kind is
        // recorded as dropped and triggers nothing.
        if (!CodexWatcherRefreshDebouncePolicy.IsAuthInvalidatingChange(changeKind))
        {
            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = DateTime.UtcNow,
                Kind = CodexRefreshDiagnosticKind.WatcherEventDropped,
                Origin = CodexUsageRefreshOrigin.Watcher,
                ChangeKind = changeKind
            });
            return;
        }

        // Bumping the startup request version makes any app-server startup still queued on the
        // thread pool stale. The watcher refresh then owns the next sync instead of racing with
        // it.
        InvalidateQueuedCodexAppServerStartupRequest();
        var incomingRefreshOptions = CodexWatcherRefreshDebouncePolicy.ResolveRefreshOptions(changeKind);

        lock (_codexWatcherLock)
        {
            _pendingCodexWatcherChangeKind = changeKind;
            // Debounced events accumulate through Merge, so a burst of changes produces one
            // refresh carrying the combined options. Only the last change kind is kept.
            _pendingCodexWatcherRefreshOptions = CodexUsageRefreshOptions.Merge(
                _pendingCodexWatcherRefreshOptions,
                incomingRefreshOptions);
            _hasPendingCodexWatcherRefresh = true;

            if (_isCodexWatcherRefreshRunning)
            {
                _codexWatcherRefreshDirty = true;
                CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = CodexRefreshDiagnosticKind.MarkedDirty,
                    Origin = incomingRefreshOptions.Origin,
                    ChangeKind = changeKind,
                    InvalidateCredentialCache = incomingRefreshOptions.InvalidateCredentialCache,
                    Detail = "Watcher change arrived while a background refresh was already running."
                });
                return;
            }

            var remainingCooldownMs = GetRemainingCodexRefreshGapMsUnsafe();
            // The timer waits for the longer of the per-kind debounce and the remaining minimum
            // gap. A change right after a refresh started therefore still honours the gap.
            var delayMs = Math.Max(
                CodexWatcherRefreshDebouncePolicy.ResolveDelayMs(changeKind),
                remainingCooldownMs);
            ScheduleCodexRefreshTimerUnsafe(delayMs);
            CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
            {
                TimestampUtc = DateTime.UtcNow,
                Kind = CodexRefreshDiagnosticKind.Scheduled,
                Origin = incomingRefreshOptions.Origin,
                ChangeKind = changeKind,
                DelayMs = delayMs,
                RemainingCooldownMs = remainingCooldownMs <= 0 ? null : remainingCooldownMs,
                InvalidateCredentialCache = incomingRefreshOptions.InvalidateCredentialCache
            });
        }
    }

    /// <summary>
    /// This is async void because it runs as an Action through the refresh dispatcher. Errors from
    /// the awaited refresh are caught below and logged, so none of them reach the dispatcher. Only
    /// one watcher refresh runs at a time. A change that arrives meanwhile sets the dirty flag, and
    /// that flag turns into exactly one trailing refresh in the finally block.
    /// </summary>
    private async void RunScheduledCodexRefresh()
    {
        if (_isExiting)
        {
            return;
        }

        CodexLocalStateChangeKind changeKind;
        CodexUsageRefreshOptions refreshOptions;

        // The pending state is read and cleared in the same lock that ScheduleCodexRefresh writes
        // under. Without that, a change arriving between the read and the clear would be lost.
        lock (_codexWatcherLock)
        {
            if (_isExiting || !_hasPendingCodexWatcherRefresh)
            {
                return;
            }

            // A timer can fire while an earlier refresh is still awaiting. The pending options are
            // kept and only marked dirty, and the running refresh's finally block re-arms for
            // them.
            if (_isCodexWatcherRefreshRunning)
            {
                _codexWatcherRefreshDirty = true;
                CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = CodexRefreshDiagnosticKind.MarkedDirty,
                    Origin = _pendingCodexWatcherRefreshOptions.Origin,
                    ChangeKind = _pendingCodexWatcherChangeKind,
                    InvalidateCredentialCache = _pendingCodexWatcherRefreshOptions.InvalidateCredentialCache,
                    Detail = "Watcher timer fired while a previous refresh was still running."
                });
                return;
            }

            var remainingCooldownMs = GetRemainingCodexRefreshGapMsUnsafe();
            // A timer that fires early is not allowed to run. The pending options stay intact and
            // the timer is re-armed for the remaining gap, so the minimum gap is measured from the
            // previous start.
            if (remainingCooldownMs > 0)
            {
                // Keep the pending state intact and re-arm once the minimum refresh gap has elapsed.
                ScheduleCodexRefreshTimerUnsafe(remainingCooldownMs);
                CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = CodexRefreshDiagnosticKind.CooldownDeferred,
                    Origin = _pendingCodexWatcherRefreshOptions.Origin,
                    ChangeKind = _pendingCodexWatcherChangeKind,
                    DelayMs = remainingCooldownMs,
                    RemainingCooldownMs = remainingCooldownMs,
                    InvalidateCredentialCache = _pendingCodexWatcherRefreshOptions.InvalidateCredentialCache,
                    Detail = "Watcher refresh deferred to preserve the minimum background refresh gap."
                });
                return;
            }

            changeKind = _pendingCodexWatcherChangeKind;
            refreshOptions = _pendingCodexWatcherRefreshOptions;
            _pendingCodexWatcherChangeKind = CodexLocalStateChangeKind.Unknown;
            _pendingCodexWatcherRefreshOptions = default;
            _hasPendingCodexWatcherRefresh = false;
            _codexWatcherRefreshDirty = false;
            _isCodexWatcherRefreshRunning = true;
            // The gap is measured from the start of a refresh, not its end. A refresh that takes
            // longer than the gap therefore leaves no cooldown for its trailing refresh.
            _lastCodexWatcherRefreshStartedUtc = DateTime.UtcNow;
            _codexRefreshTimer?.Dispose();
            _codexRefreshTimer = null;
        }

        try
        {
            WriteStartupTrace($"Codex source changed ({changeKind}); refreshing Codex usage snapshot");
            // The settings window and usage service are read when the refresh runs, not when it
            // was scheduled. A refresh queued before the service was replaced acts on the current
            // one.
            await GetCodexWatcherRefreshHandler()
                .RefreshAsync(this, _settingsWindow, _codexUsageService, changeKind, refreshOptions)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"Codex watcher refresh failed: {ex.Message}");
        }
        finally
        {
            var hasCodexWatcherTrailingRefresh = false;
            var trailingChangeKind = CodexLocalStateChangeKind.Unknown;
            CodexUsageRefreshOptions trailingRefreshOptions = default;
            var trailingDelay = 0;
            var trailingRemainingCooldown = 0;

            // Running is cleared and the pending check is made under one lock. Either a concurrent
            // ScheduleCodexRefresh sees not-running and arms its own timer, or this block sees its
            // pending flag, so no change is dropped.
            lock (_codexWatcherLock)
            {
                _isCodexWatcherRefreshRunning = false;

                if (!_isExiting && (_codexWatcherRefreshDirty || _hasPendingCodexWatcherRefresh))
                {
                    _codexWatcherRefreshDirty = false;
                    trailingChangeKind = _pendingCodexWatcherChangeKind;
                    trailingRefreshOptions = _pendingCodexWatcherRefreshOptions;
                    // The trailing delay is the larger of the debounce for the last change kind
                    // and whatever is left of the gap since the refresh that just finished
                    // started.
                    trailingDelay = ComputeCodexRefreshDelayMsUnsafe(_pendingCodexWatcherChangeKind);
                    trailingRemainingCooldown = GetRemainingCodexRefreshGapMsUnsafe();
                    hasCodexWatcherTrailingRefresh = true;
                    ScheduleCodexRefreshTimerUnsafe(trailingDelay);
                }
            }

            if (hasCodexWatcherTrailingRefresh)
            {
                CodexRefreshDiagnostics.Record(new CodexRefreshDiagnosticEvent
                {
                    TimestampUtc = DateTime.UtcNow,
                    Kind = CodexRefreshDiagnosticKind.TrailingScheduled,
                    Origin = trailingRefreshOptions.Origin is CodexUsageRefreshOrigin.Unknown ? CodexUsageRefreshOrigin.Watcher : trailingRefreshOptions.Origin,
                    ChangeKind = trailingChangeKind,
                    DelayMs = trailingDelay,
                    RemainingCooldownMs = trailingRemainingCooldown <= 0 ? null : trailingRemainingCooldown,
                    InvalidateCredentialCache = trailingRefreshOptions.InvalidateCredentialCache,
                    Detail = "Queued one trailing watcher refresh because new local changes arrived during the previous refresh."
                });
            }
        }
    }

    private void ScheduleCodexRefreshTimerUnsafe(int dueTimeMs)
    {
        // A negative due time is clamped to 0 so the timer fires immediately.
        var normalizedDelayMs = Math.Max(0, dueTimeMs);
        // Each reschedule replaces the previous timer, so at most one watcher timer is armed at
        // any moment.
        _codexRefreshTimer?.Dispose();
        _codexRefreshTimer = GetCodexRefreshTimerFactory().Create(
            DispatchScheduledCodexRefresh,
            normalizedDelayMs);
    }

    private void DispatchScheduledCodexRefresh()
    {
        if (_isExiting)
        {
            return;
        }

        try
        {
            GetCodexRefreshDispatcher()(RunScheduledCodexRefresh);
        }
        catch (InvalidOperationException) when (_isExiting)
        {
        }
    }

    private int ComputeCodexRefreshDelayMsUnsafe(CodexLocalStateChangeKind changeKind)
    {
        return Math.Max(
            CodexWatcherRefreshDebouncePolicy.ResolveDelayMs(changeKind),
            GetRemainingCodexRefreshGapMsUnsafe());
    }

    /// <summary>
    /// Returns how many milliseconds remain before the minimum background refresh gap has passed
    /// since the last watcher refresh started. It returns 0 when no refresh has run yet, when the
    /// gap is exactly over, and when it has passed. A fraction is rounded up, so if the gap ends
    /// 3799.6 ms from now the result is 3800. Rounding down could let the timer fire a moment early
    /// and be deferred once more.
    /// </summary>
    private int GetRemainingCodexRefreshGapMsUnsafe()
    {
        // DateTime.MinValue is the "never started" value that DisposeCodexWatching restores, so
        // the first refresh after a reset waits for no gap.
        if (_lastCodexWatcherRefreshStartedUtc <= DateTime.MinValue)
        {
            return 0;
        }

        var remaining = (_lastCodexWatcherRefreshStartedUtc.AddMilliseconds(CodexWatcherRefreshDebouncePolicy.BackgroundRefreshMinimumGapMs) - DateTime.UtcNow).TotalMilliseconds;
        // This rejects both zero and negative remainders, so the cast below only ever sees a
        // positive value.
        if (!(remaining > 0))
        {
            return 0;
        }

        return (int)Math.Ceiling(remaining);
    }

    private ICodexRefreshTimerFactory GetCodexRefreshTimerFactory()
    {
        return _codexRefreshTimerFactory ??= new CodexRefreshTimerFactory();
    }

    private Action<Action> GetCodexRefreshDispatcher()
    {
        // The default dispatcher posts with BeginInvoke, so timer threads never block on the UI
        // thread.
        return _codexRefreshDispatcher ??= action => Dispatcher.BeginInvoke(action);
    }

    private Action<Action> GetClaudeCredentialRefreshDispatcher()
    {
        return _claudeCredentialRefreshDispatcher ??= action => Dispatcher.BeginInvoke(action);
    }

    private ICodexWatcherRefreshHandler GetCodexWatcherRefreshHandler()
    {
        return _codexWatcherRefreshHandler ??= new CodexWatcherRefreshHandler();
    }

    private object GetCodexServiceStateUpdateLock()
    {
        return LazyInitializer.EnsureInitialized(ref _codexServiceStateUpdateLock)
            ?? throw new InvalidOperationException("Codex service state update lock could not be initialized.");
    }

    private int BeginCodexAppServerStartupRequest()
    {
        lock (GetCodexServiceStateUpdateLock())
        {
            _codexAppServerStartupRequestVersion++;
            return _codexAppServerStartupRequestVersion;
        }
    }

    private void InvalidateQueuedCodexAppServerStartupRequest()
    {
        BeginCodexAppServerStartupRequest();
    }

    private void CancelQueuedCodexAppServerStartup()
    {
        InvalidateQueuedCodexAppServerStartupRequest();
        ClearNextQueuedCodexAppServerStartupSuppression();
    }

    /// <summary>
    /// A request is current only while the app is running, no newer startup has been queued, Codex
    /// is still enabled and the same usage service instance is installed.
    /// </summary>
    private bool IsCurrentCodexAppServerStartupRequest(
        CodexUsageService usageService,
        int requestVersion)
    {
        lock (GetCodexServiceStateUpdateLock())
        {
            return !_isExiting
                && requestVersion == _codexAppServerStartupRequestVersion
                && _settingsService?.Current.CodexServiceEnabled == true
                && ReferenceEquals(_codexUsageService, usageService);
        }
    }

    private bool IsCurrentCodexUsageEstablishmentRequest(
        CodexUsageService usageService,
        int? startupRequestVersion)
    {
        lock (GetCodexServiceStateUpdateLock())
        {
            return !_isExiting
                && (!startupRequestVersion.HasValue || startupRequestVersion.Value == _codexAppServerStartupRequestVersion)
                && _settingsService?.Current.CodexServiceEnabled == true
                && ReferenceEquals(_codexUsageService, usageService);
        }
    }

    private void QueueCodexAppServerStartup(
        CodexUsageService usageService,
        bool suppressUsageEstablishmentRefresh)
    {
        // The version is taken on the calling thread before Task.Run. A watcher change or a
        // disable that happens before the task runs will then make this request stale.
        var requestVersion = BeginCodexAppServerStartupRequest();
        _ = Task.Run(() => RunQueuedCodexAppServerStartup(
            usageService,
            requestVersion,
            suppressUsageEstablishmentRefresh));
    }

    private void RunQueuedCodexAppServerStartup(
        CodexUsageService usageService,
        int requestVersion,
        bool suppressUsageEstablishmentRefresh)
    {
        try
        {
            // The startup holds the same lock as authoritative refreshes, so a startup sync and a
            // manual or watcher refresh never interleave.
            lock (GetCodexAuthoritativeRefreshLock())
            {
                // The version is checked before and again after StartCodexUsageService. A watcher
                // change, a disable or a reconnect can supersede this request while the service
                // starts, and the second check stops a stale request from syncing auth.
                if (!IsCurrentCodexAppServerStartupRequest(usageService, requestVersion))
                {
                    return;
                }

                StartCodexUsageService(usageService);
                if (!IsCurrentCodexAppServerStartupRequest(usageService, requestVersion))
                {
                    return;
                }

                EnsureCodexAppServerStartup(
                    usageService,
                    suppressUsageEstablishmentRefresh,
                    requestVersion);
            }
        }
        catch (Exception ex)
        {
            WriteStartupTrace($"Codex app-server startup/auth sync failed: {FormatStartupTraceException(ex)}");
        }
    }

    private static void StartCodexUsageService(CodexUsageService usageService)
    {
        usageService.StartWithDeferredInitialPoll();
    }

    private void DispatchCodexServiceReferences(CodexUsageService? usageService)
    {
        if (_toolbar is null && _settingsWindow is null)
        {
            return;
        }

        // An injected dispatcher takes precedence. Otherwise references are set directly on the UI
        // thread or posted with BeginInvoke.
        if (_codexServiceReferenceDispatcher is not null)
        {
            _codexServiceReferenceDispatcher(() =>
            {
                _toolbar?.SetCodexService(usageService);
                _settingsWindow?.SetCodexService(usageService);
            });
            return;
        }

        if (Dispatcher.CheckAccess())
        {
            _toolbar?.SetCodexService(usageService);
            _settingsWindow?.SetCodexService(usageService);
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            _toolbar?.SetCodexService(usageService);
            _settingsWindow?.SetCodexService(usageService);
        }));
    }

    public void UpdateCodexServiceState(bool suppressQueuedStartup = false)
    {
        if (_settingsService is null)
        {
            return;
        }

        var codexEnabled = _settingsService.Current.CodexServiceEnabled;
        CodexUsageService? usageServiceToStart = null;
        var suppressQueuedStartupForUpdate = false;

        if (codexEnabled)
        {
            _codexCredentialProvider ??= new CodexCredentialProvider();
            _codexUsageService ??= CreateCodexUsageService();
            usageServiceToStart = _codexUsageService;
            // Suppression is only consumed on the enable path. A disable cancels the queued
            // startup and also clears the flag through CancelQueuedCodexAppServerStartup.
            suppressQueuedStartupForUpdate = ConsumeQueuedCodexAppServerStartupSuppression(suppressQueuedStartup);
        }
        else
        {
            // Disabling cancels any queued startup first, so a startup task already on the thread
            // pool fails its version check and does not restart the app-server after the stop
            // below.
            CancelQueuedCodexAppServerStartup();
            if (_codexUsageService is not null)
            {
                _codexUsageService.Stop();
                _codexUsageService.Dispose();
                _codexUsageService = null;
            }

            StopCodexAppServerLifecycle();
            // Disabling resets the provider to a fresh authoritative state, so stale app-server
            // auth does not suppress or allow usage on the next enable.
            _codexCredentialProvider?.SetAuthoritativeUsageState(
                new CodexAppServerAuthoritativeUsageState());
        }

        // References are pushed even when the service is null, so the toolbar and settings window
        // drop a disposed service.
        DispatchCodexServiceReferences(_codexUsageService);

        if (usageServiceToStart is not null && !suppressQueuedStartupForUpdate)
        {
            QueueCodexAppServerStartup(
                usageServiceToStart,
                suppressUsageEstablishmentRefresh: false);
        }
    }

    internal void InvalidateCodexReadPolicyState()
    {
        _codexCredentialProvider?.InvalidateCache();
    }

    internal CodexUsageService? GetCurrentCodexUsageService(SettingsService? settingsService)
    {
        if (settingsService is null)
        {
            throw new ArgumentNullException(nameof(settingsService));
        }

        // A settings service other than this app's own gets null, not the current usage service.
        return ReferenceEquals(_settingsService, settingsService) ? _codexUsageService : null;
    }

    /// <summary>
    /// This adapter is handed to the settings window in place of the real registration service.
    /// </summary>
    private sealed class AppSettingsStartupRegistrationService : IStartupRegistrationService
    {
        private readonly App _owner;

        public AppSettingsStartupRegistrationService(App owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// This adapter sends settings-window applies through the pre-save path, which records the
        /// request. OnSettingsChanged can then skip re-applying the same registration. The
        /// allowElevationPrompt argument is not passed on.
        /// </summary>
        public StartupRegistrationApplyResult Apply(StartupRegistrationRequest request, bool allowElevationPrompt = false)
        {
            return _owner.PreApplyStartupRegistrationForSettingsSave(request);
        }
    }

    /// <summary>
    /// This keeps the last automatic recovery outcome and when it completed, so a settings window
    /// opened later can show it.
    /// </summary>
    private readonly record struct ClaudeAutomaticBrowserlessRecoveryDiagnostic(
        ClaudeBrowserlessCredentialRecoveryResult Result,
        ClaudeProviderFailureEvidence? ProviderEvidence,
        DateTime CompletedAtUtc);
}
