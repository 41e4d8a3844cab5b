/*
 * Holds the settings window's shared state: UI text, vector icon path data, injected services, and
 * the flags, version counters, timestamps and cached snapshots for Claude and Codex sign-in and
 * refresh, temperature sensor selection, diagnostics sending and shell metric drag-and-drop.
 * Readonly fields are assigned once, at construction. The mutable fields are state that the
 * class's other members read and update while the window is open. Several nullable delegate fields
 * named as overrides, hooks or fetch functions sit beside the concrete services. The class ends
 * with Win32 interop declarations for power status and system metrics.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;
using ResourceRadar.Security;
using ResourceRadar.SettingsUi;

namespace ResourceRadar;

public partial class SettingsWindow : Window
{
    private const string ProductWebsiteUrl = "https://resourceradar.example";
    private const string PrivacyPolicyUrl = "https://resourceradar.example/privacy.html";
    /// <summary>
    /// The Claude and Codex idle refresh labels have the same text but are separate constants, so
    /// either label can change without affecting the other.
    /// </summary>
    private const string ClaudeRefreshButtonIdleText = "Refresh";
    private const string CodexRefreshButtonIdleText = "Refresh";
    private const string ClaudeCliCheckingHintText = "Checking for Claude Code before sign-in can start.";
    private const string ClaudeCliUnavailableHintText = "Claude Code was not found. Install or sign in to Claude Code, then try again.";
    private const string DiagnosticsSendButtonIdleText = "Send to Support";
    private const string DiagnosticsSendButtonBusyText = "Sending...";
    /// <summary>
    /// Codex has two action labels: "Disable" goes with the configured state and "Disconnect" with
    /// the connected state. Each automation name adds "Codex" to the visible word, so assistive
    /// technology hears which provider the button acts on.
    /// </summary>
    private const string CodexConfiguredActionText = "Disable";
    private const string CodexConfiguredActionAutomationName = "Disable Codex";
    private const string CodexConnectedActionText = "Disconnect";
    private const string CodexConnectedActionAutomationName = "Disconnect Codex";
    private const string RefreshButtonBusyText = "Refreshing...";
    private const string ConnectButtonBusyText = "Connecting...";
    /// <summary>
    /// A character count held as an int. The trim marker below is three characters long.
    /// </summary>
    private const int TemperatureSensorManualButtonSensorNameMaxLength = 32;
    private const string TextTrimMarker = "...";
    private const string ProviderStatusNotCheckedText = "Provider status not checked yet.";
    private const string ProviderAccountNotCheckedText = "Account: No account data";
    private const string ClaudeAccessUnavailableWarningText =
        "Warning: Claude Code access unavailable. Check account and billing status or organization access.";
    private const string SettingsWarningLabel = "Warning:";
    private const string CodexReconnectReusedQuotaReadPathText =
        "Codex app-server rateLimits snapshot reused, reconnect";
    /// <summary>
    /// The rows line height is the text line height plus the row gap (20 + 4 = 24). It is computed
    /// at compile time, so changing either constant updates it.
    /// </summary>
    private const double SettingsProviderSummaryTextLineHeight = 20d;
    private const double SettingsProviderSummaryRowGap = 4d;
    private const double SettingsProviderSummaryRowsLineHeight =
        SettingsProviderSummaryTextLineHeight + SettingsProviderSummaryRowGap;
    private const double SettingsWindowWorkAreaHeightMargin = 24d;
    private const string DiagnosticsCopiedText = "Diagnostics copied.";
    private const string DiagnosticsCopyFailedText = "Could not copy diagnostics.";
    private const string DiagnosticsSendUnavailableText = "Diagnostics sending is unavailable.";
    private const string DiagnosticsSendInvalidEmailText = "Enter a valid email address.";
    private const string DiagnosticsSendInvalidMessageText = "Enter a message.";
    private const string DiagnosticsSendingText = "Sending diagnostics...";
    private const string DiagnosticsSendFailedText = "Could not send diagnostics.";
    private const string DiagnosticCopyDialogTitle = "Diagnostics";

    /// <summary>
    /// The icon geometries are WPF path markup. M starts a figure, L draws a line, Z closes the
    /// figure, and A draws an arc given radii, rotation, large-arc flag, sweep flag and end point.
    /// Every coordinate in these strings lies between 3 and 21, inside a 24-unit square.
    /// </summary>
    private const string DiagnosticsIconGeometry = "M5,5 L19,5 L19,17 L8,17 L5,20 Z M8,9 L16,9 M8,12 L14,12";
    /// <summary>
    /// The gear draws eight spokes plus a radius-4 circle centred on (12,12). The circle is two
    /// half-arcs, from (8,12) to (16,12) and back, because a single arc that ends at its own start
    /// point draws nothing.
    /// </summary>
    private const string SettingsIconGeometry =
        "M12,4 L12,7 M12,17 L12,20 M4,12 L7,12 M17,12 L20,12 " +
        "M6.4,6.4 L8.5,8.5 M15.5,15.5 L17.6,17.6 M17.6,6.4 L15.5,8.5 M8.5,15.5 L6.4,17.6 " +
        "M8,12 A4,4 0 1,0 16,12 A4,4 0 1,0 8,12";
    /// <summary>
    /// The circle is split into two radius-7 arcs between (12,5) and (12,19), for the same reason
    /// as the gear. The two inner strokes form the stem and the dot.
    /// </summary>
    private const string AboutIconGeometry = "M12,5 A7,7 0 1,0 12,19 A7,7 0 1,0 12,5 M12,11 L12,16 M12,8 L12,9";
    private const string CpuMetricIconGeometry =
        "M7,7 L17,7 L17,17 L7,17 Z M10,10 L14,10 L14,14 L10,14 Z M9,4 L9,7 M12,4 L12,7 M15,4 L15,7 " +
        "M9,17 L9,20 M12,17 L12,20 M15,17 L15,20 M4,9 L7,9 M4,12 L7,12 M4,15 L7,15 M17,9 L20,9 M17,12 L20,12 M17,15 L20,15";
    /// <summary>
    /// The first figure is a thermometer outline that ends in a radius-5 bulb arc. The second
    /// circle repeats the two-arc pattern to fill the bulb.
    /// </summary>
    private const string TemperatureMetricIconGeometry =
        "M10,5 A2,2 0 0,1 14,5 L14,14 A5,5 0 1,1 10,14 Z M12,5 L12,15 M10,17 A2,2 0 1,0 14,17 A2,2 0 1,0 10,17";
    private const string RamMetricIconGeometry =
        "M5,9 L19,9 L19,16 L5,16 Z M7,7 L7,9 M10,7 L10,9 M13,7 L13,9 M16,7 L16,9 " +
        "M7,16 L7,18 M10,16 L10,18 M13,16 L13,18 M16,16 L16,18 M8,12 L10,12 M12,12 L14,12 M16,12 L17,12";
    private const string GpuMetricIconGeometry =
        "M4,8 L18,8 L18,16 L4,16 Z M18,11 L21,11 M18,13 L21,13 M7,11 L10,11 L10,14 L7,14 Z " +
        "M13,11 L15,11 L15,14 L13,14 Z M8,19 L15,19 M11,16 L11,19";
    private const string NetworkMetricIconGeometry =
        "M7,7 L3,11 L7,15 M3,11 L15,11 M17,9 L21,13 L17,17 M9,13 L21,13";
    private const string DiskMetricIconGeometry =
        "M5,7 L19,7 L19,17 L5,17 Z M7,13 L17,13 M8,16 L10,16 M14,16 L16,16 M8,10 L16,10";
    private const string ClaudeMetricIconGeometry = "M8,8 L4,12 L8,16 M16,8 L20,12 L16,16 M13,6 L11,18";
    private const string CodexMetricIconGeometry = "M4,6 L20,6 L20,18 L4,18 Z M7,10 L10,12 L7,14 M12,14 L17,14";
    /// <summary>
    /// Readonly dependencies are assigned in a constructor and cannot be replaced afterwards.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly IStartupRegistrationService _startupRegistrationService;
    private readonly Func<ResourceRadar.SettingsUi.DetectedDevicePresentationSnapshot> _detectedDeviceSnapshotProvider;
    private readonly Func<MetricSnapshot> _diagnosticsMetricSnapshotProvider;
    private readonly Func<ResourceRadar.Hardware.HardwareTemperatureMetricKind, Task> _temperatureSensorSelectionCommittedAfterModalClose;
    private readonly IDiagnosticsClock _diagnosticsClock;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher's thread, so its handler can touch window
    /// controls directly.
    /// </summary>
    private readonly DispatcherTimer _previewRefreshTimer;
    /// <summary>
    /// The queued and started flags are separate, so a capture that is scheduled but not yet begun
    /// can be told apart from one that is already running.
    /// </summary>
    private bool _detectedDeviceSnapshotCaptureQueued;
    private bool _detectedDeviceSnapshotCaptureStarted;
    private ResourceRadar.Hardware.HardwareTemperatureSensorSelectionMode _pendingCpuTemperatureSensorMode;
    private ResourceRadar.Hardware.HardwareTemperatureSensorSelectionMode _pendingGpuTemperatureSensorMode;
    private SourceFocusTarget _pendingSourceFocusTarget;
    private SourceFocusTarget _pendingSourceDropDownReopenTarget;
    /// <summary>
    /// Each option list has a Started and a Loaded flag, so a load still in progress can be told
    /// apart from one that has finished.
    /// </summary>
    private bool _sourceOptionsLoadStarted;
    private bool _sourceOptionsLoaded;
    private bool _cpuTemperatureOptionsLoadStarted;
    private bool _cpuTemperatureOptionsLoaded;
    private bool _gpuTemperatureOptionsLoadStarted;
    private bool _gpuTemperatureOptionsLoaded;
    private int _gpuTemperatureOptionsRevision;
    private bool _cpuTemperatureNoSensorHintVisible;
    /// <summary>
    /// Starts at None, so no GPU temperature hint state applies until one is assigned.
    /// </summary>
    private GpuTemperatureUnavailableHintState _gpuTemperatureUnavailableHintState = GpuTemperatureUnavailableHintState.None;
    private AppSettings _controlBaselineSettings;
    private bool _isClaudeRefreshing;
    private bool _isCodexRefreshing;
    private bool _isClaudeSigningIn;
    private bool _claudeSignInChangedCredentialDetected;
    private long? _claudeExplicitRefreshAcceptedTickCount64;
    /// <summary>
    /// Operation and request versions are long counters. The active-version fields are nullable, so
    /// they can also hold null, a value a plain counter has no way to express.
    /// </summary>
    private long _claudeOperationVersion;
    private long? _activeClaudeSignInOperationVersion;
    private long _activeClaudeRefreshRequestVersion;
    private long _latestClaudeRefreshRequestVersion;
    private long? _codexExplicitRefreshAcceptedTickCount64;
    private long _codexOperationVersion;
    private long? _activeCodexSignInOperationVersion;
    private long _latestCodexRefreshRequestVersion;
    private readonly ClaudeCredentialProvider _claudeCredentialProvider;
    private readonly ClaudeAuthStatusReader _claudeAuthStatusReader;
    private readonly CodexCredentialProvider _codexCredentialProvider;
    private readonly CodexAutoDetectStatusChecker _codexAutoDetectStatusChecker;
    private readonly HardwareMonitorService _temperatureSensorInventoryService;
    /// <summary>
    /// Pending fields hold options for a refresh that has been requested. The pending and active
    /// origin fields are separate, so a new request's origin can be stored without overwriting the
    /// origin of the running one.
    /// </summary>
    private bool _pendingClaudeAllowTokenRefresh;
    private ClaudeRefreshOrigin _pendingClaudeRefreshOrigin;
    private ClaudeRefreshOrigin _activeClaudeRefreshOrigin;
    private bool _pendingClaudeBillingRecoveryValidation;
    private bool _pendingCodexAllowTokenRefresh;
    private bool _pendingCodexVisibleRefreshRequest;
    private CodexRefreshOrigin _pendingCodexRefreshOrigin;
    private bool _isCodexStateCleanupRunning;
    private bool _isWindowClosingOrClosed;
    private bool _forceNextCodexCleanupInspection;
    private bool _isClaudeProviderStatusRefreshQueued;
    private bool _isCodexProviderStatusRefreshQueued;
    private ClaudeAuthStatusSnapshot? _lastClaudeAuthStatus;
    private ClaudeAuthStatusCacheIdentity? _lastClaudeAuthStatusIdentity;
    private DateTime? _lastClaudeAuthStatusReadAttemptUtc;
    private ClaudeAuthStatusReadIdentity? _lastClaudeAuthStatusReadAttemptIdentity;
    /// <summary>
    /// The active and pending read requests are separate slots beside an in-flight flag, so a
    /// second request can be kept while one read is running.
    /// </summary>
    private ClaudeAuthStatusReadRequest? _activeClaudeAuthStatusReadRequest;
    private ClaudeAuthStatusReadRequest? _pendingClaudeAuthStatusReadRequest;
    private bool _isClaudeAuthStatusReadInFlight;
    private DateTime? _lastClaudeCheckUtc;
    private DateTime? _lastClaudeQuotaAttemptUtc;
    private DateTime? _lastClaudeSuccessfulUpdateUtc;
    private bool _lastClaudeSuccessfulUpdateFromDirectSettingsRead;
    private string? _lastClaudeSuccessfulUpdateCredentialKey;
    private bool _lastClaudeAppliedValuesDirectSettingsRead;
    private string? _lastClaudeAppliedCredentialFilePath;
    private DateTime? _lastClaudeAppliedCredentialLastWriteUtc;
    private DateTime? _lastCodexCheckUtc;
    private DateTime? _lastCodexSuccessfulUpdateUtc;
    private CodexReconnectReusableQuotaSnapshot? _lastCodexReconnectReusableQuotaSnapshot;
    private string? _claudeCurrentOperationText;
    private string? _codexCurrentOperationText;
    /// <summary>
    /// Starts as the no-data-source text, so the quota read-path label has a value before any read
    /// runs. The Codex field below starts the same way.
    /// </summary>
    private string _claudeQuotaReadPathText = ProviderHealthSemantics.NoQuotaDataSourceText;
    private string? _claudeRecoveryStatusText;
    private ClaudeBrowserlessCredentialRecoveryResult? _lastAutomaticClaudeBrowserlessRecoveryResult;
    private DateTime? _lastAutomaticClaudeBrowserlessRecoveryCompletedUtc;
    private bool _lastAutomaticClaudeBrowserlessRecoverySucceeded;
    private string? _lastAutomaticClaudeBrowserlessRecoveryCredentialPath;
    private DateTime? _lastAutomaticClaudeBrowserlessRecoveryCredentialLastWriteUtc;
    /// <summary>
    /// A non-nullable snapshot field. If its type is a reference type, it stays null until
    /// assigned, and the compiler does not flag this because the field is not initialised here.
    /// </summary>
    private ClaudeUsageSnapshot _lastClaudeDirectUsageSnapshot;
    private ClaudeProviderFailureEvidence? _lastClaudeProviderEvidence;
    private ClaudeProviderEvidenceScope? _lastClaudeProviderEvidenceScope;
    private string _codexQuotaReadPathText = ProviderHealthSemantics.NoQuotaDataSourceText;
    /// <summary>
    /// The sign-in sessions are not readonly, so a fresh session from the matching factory can
    /// replace the current one.
    /// </summary>
    private ISettingsWindowSignInSession _oauthService;
    private ISettingsWindowSignInSession _codexOAuthService;
    private Func<ISettingsWindowSignInSession> _claudeSignInSessionFactory;
    private Func<ISettingsWindowSignInSession> _codexSignInSessionFactory;
    private ClaudeUsageService _claudeService;
    /// <summary>
    /// These nullable delegates match the signatures of the operations they stand for: a credential
    /// string, read path and cancellation token for the Claude usage fetch, and a token for the
    /// Codex token refresh.
    /// </summary>
    private Func<string, ClaudeQuotaReadPath, CancellationToken, Task<ClaudeUsageSnapshot>>? _claudeUsageSnapshotFetchFunc;
    private DispatcherTimer _refreshButtonLockTimer;
    private ClaudeDiagnosticDetail? _claudeDiagnosticDetail;
    private ClaudeCredentialStatus _lastClaudeCredentialStatus;
    /// <summary>
    /// Credential health starts at NoLoginRequired for both providers until a status check records
    /// something else.
    /// </summary>
    private CredentialHealthKind _lastClaudeCredentialHealth = CredentialHealthKind.NoLoginRequired;
    private string? _claudeProviderHeaderText;
    private Brush? _claudeProviderHeaderBrush;
    private CodexSettingsDiagnosticDetail? _codexDiagnosticDetail;
    private CodexUsageSnapshot _lastCodexUsageSnapshot;
    private int _codexRestartCount;
    private CodexUsageService _codexService;
    private CredentialHealthKind _lastCodexCredentialHealth = CredentialHealthKind.NoLoginRequired;
    private string? _codexProviderHeaderText;
    private Brush? _codexProviderHeaderBrush;
    private Func<CancellationToken, Task<bool>>? _codexTokenRefreshFunc;
    private Func<DateTime?, CodexUsageSnapshot>? _codexUsageSnapshotReadFunc;
    private Func<CodexAppServerStartupState?>? _getCodexAppServerStartupState;
    private ICodexStateCleanupInteraction? _codexStateCleanupInteraction;
    /// <summary>
    /// Each of these hooks has the same shape as the operation it is named for: a message box call
    /// with owner, text, caption, buttons and icon, a clipboard write returning success, a
    /// save-path mapping, and a text write with an encoding.
    /// </summary>
    private Func<Window, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult>? _diagnosticCopyDialogOverride;
    private Func<string, bool>? _diagnosticClipboardOverride;
    private Func<string, string>? _diagnosticsSavePathOverride;
    private Action<string, string, Encoding>? _diagnosticsFileWriteOverride;
    /// <summary>
    /// Defaults to the collector that reads from the default location. The field is not readonly,
    /// so a different provider can be assigned later.
    /// </summary>
    private Func<DiagnosticsStartupTraceSummary> _diagnosticsStartupTraceSummaryProvider =
        DiagnosticsStartupTraceSummaryCollector.CollectFromDefaultLocation;
    private Func<DiagnosticsHardwareTemperatureArtifactSummary>? _diagnosticsHardwareTemperatureSummaryProvider;
    private readonly ICloudDiagnosticsReporter? _cloudDiagnosticsReporter;
    private readonly Func<CloudReportingInstallIdentity?>? _cloudReportingInstallIdentityProvider;
    private readonly Action<DateTime>? _cloudDiagnosticsAcceptedAtUtcRecorder;
    private bool _isSendingDiagnostics;
    /// <summary>
    /// Nullable timestamps and the cooldown deadline are null until a diagnostics send has set
    /// them.
    /// </summary>
    private long? _diagnosticsSendAcceptedTickCount64;
    private bool _diagnosticsUserMessagePlaceholderDismissed;
    private DateTime? _lastDiagnosticsReportGeneratedUtc;
    private Guid? _lastDiagnosticsReportAnonymousUserId;
    private CloudReportingInstallIdentity? _lastDiagnosticsReportCloudReportingIdentity;
    private DateTime? _lastDiagnosticsAcceptedAtUtcInWindow;
    private DateTime? _diagnosticsSendCooldownUntilUtc;
    private bool _diagnosticsHardwareTemperatureSupportProbeNonBlocking;
    private string? _codexCleanupRootPathOverride;
    private Func<CodexStateFileCleanupReport>? _codexStateCleanupReportOverride;
    private Action<CodexRefreshCheckpointEvent>? _codexRefreshCheckpointObserver;

    /// <summary>
    /// Each Syncing or Normalizing flag marks a stretch where code is changing controls itself, so
    /// change handlers can tell that update apart from user input.
    /// </summary>
    private SettingsWindowPendingState _pendingState;
    private bool _isSyncingSettingsShellSelection;
    private bool _isSyncingSettingsShellControls;
    private bool _isSyncingSourceOptions;
    private bool _isSyncingTemperatureControls;
    private bool _isSyncingTemperatureModal;
    private DispatcherTimer? _temperatureSensorModalSamplerTimer;
    private CancellationTokenSource? _temperatureSensorModalSamplerCts;
    private HardwareTemperatureMetricKind _temperatureSensorModalSamplerMetricKind;
    /// <summary>
    /// Starts explicitly at Unknown, so no real metric kind is recorded before a selection is
    /// committed while the modal is open.
    /// </summary>
    private HardwareTemperatureMetricKind _temperatureSensorSelectionCommittedWhileModalOpen = HardwareTemperatureMetricKind.Unknown;
    /// <summary>
    /// This is an int rather than a bool because Interlocked.Exchange and CompareExchange accept
    /// int but not bool. The long sampler version beside it can be compared against a value
    /// captured earlier.
    /// </summary>
    private int _temperatureSensorModalSampleInFlight;
    private long _temperatureSensorModalSamplerVersion;
    private bool _isSyncingGeneralSettings;
    private bool _isCommittingStartupRegistrationSettings;
    private bool _isSyncingInspectorAppearance;
    private bool _isNormalizingInspectorTitle;
    private bool _isUpdatingInspectorColorEditor;
    /// <summary>
    /// The active color slot is null when no slot is being edited. The hue is stored in degrees.
    /// </summary>
    private InspectorAppearanceColorSlot? _activeInspectorAppearanceColorSlot;
    private double _currentInspectorHueDegrees;
    private Point _settingsShellMetricDragStartPoint;
    /// <summary>
    /// Drag state: the start point, the source list item, the dragged metric item, and flags for an
    /// active drag and for clearing the selection afterwards.
    /// </summary>
    private ListBoxItem? _settingsShellMetricDragSourceItem;
    private SettingsShellMetricItem? _draggedSettingsShellMetricItem;
    private bool _isDraggingSettingsShellMetric;
    private bool _isClearingSettingsShellDragSelection;
    private ToolbarMetricBoxPreviewControl? _defaultDisplayModePreviewControl;
    private ToolbarMetricBoxPreviewControl? _lineAreaDisplayModePreviewControl;
    private FrameworkElement? _modalFocusReturnTarget;

    /// <summary>
    /// Internal constants are visible to other types in the same assembly, unlike the private ones
    /// above.
    /// </summary>
    internal const string GpuTemperatureVendorDriverHintText =
        "CAUTION: The selected GPU's vendor runtime is not available (NVML for NVIDIA, ADLX for AMD, Level Zero for Intel Arc). " +
        "Installing or updating the GPU vendor driver can enable GPU temperature.";
    internal const string GpuTemperatureNotMeasurableHintText =
        "This computer's graphics device does not expose a temperature sensor; GPU temperature cannot be shown.";
    internal const string StartupTaskDisabledByUserHintText =
        "Windows has turned off 'Start when Windows starts' for Resource Radar. " +
        "Re-enable it from Task Manager > Startup, then turn this option on again.";

    /// <summary>
    /// A const with no access modifier is private. 80 is the GetSystemMetrics index that returns
    /// the number of display monitors.
    /// </summary>
    const int DiagnosticsSystemMetricMonitorCount = 80;
    /// <summary>
    /// ACLineStatus uses 0 for offline and 1 for online. BatteryFlag uses 128 when the system has
    /// no battery. 255 marks unknown status.
    /// </summary>
    const byte DiagnosticsPowerAcLineOffline = 0;
    const byte DiagnosticsPowerAcLineOnline = 1;
    const byte DiagnosticsBatteryNoSystemBattery = 128;
    const byte DiagnosticsBatteryUnknown = 255;

    /// <summary>
    /// GetSystemPowerStatus fills the struct through the out parameter and returns a Win32 BOOL. A
    /// non-zero result marshals to true and means the call succeeded.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out DiagnosticsSystemPowerStatus status);

    /// <summary>
    /// For the monitor-count index, the return value is the number of display monitors.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Sequential layout keeps the fields in native order: four bytes followed by two 32-bit
    /// values, for 12 bytes in total. Reordering the fields would misread the data that the Win32
    /// call fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DiagnosticsSystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        /// <summary>
        /// BatteryLifePercent runs from 0 to 100, or is 255 when the charge is unknown.
        /// </summary>
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        /// <summary>
        /// BatteryLifeTime and BatteryFullLifeTime are in seconds. Each is uint.MaxValue when the
        /// value is unknown.
        /// </summary>
        public uint BatteryLifeTime;
        public uint BatteryFullLifeTime;
    }
}
