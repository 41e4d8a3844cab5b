/*
 * Declares shared enumerations and service interfaces grouped by namespace. These cover settings
 * and lifecycle flag sets, temperature source and reason codes, refresh and credential states for
 * the AI provider features, and status codes for the app-server process, its JSON-RPC channel and
 * usage reads. The file holds no logic. The interfaces put process start, timers, clocks, sign-in,
 * startup registration and snapshot sources behind members that other code calls. Most enums give
 * explicit numbers, so a member's value stays the same when members are reordered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar
{
    /// <summary>
    /// Bit flags: each signal is a distinct power of two, so several can arrive combined (Resume |
    /// NetworkAddressChanged is 9). Test membership with HasFlag or a bitwise and, because equality
    /// against a single member fails for combined values.
    /// </summary>
    [Flags]
    internal enum AppLifecycleRecoverySignal
    {
        /// <summary>
        /// Zero means no signal. HasFlag(None) is true for every value, so it cannot detect the
        /// empty case; compare with None instead.
        /// </summary>
        None = 0,
        Resume = 1,
        SessionUnlock = 2,
        NetworkAvailabilityChanged = 4,
        NetworkAddressChanged = 8,
    }

    /// <summary>
    /// Bit mask of settings fields. Every member is a single bit, so several fields combine in one
    /// value; for example, AlwaysOnTop | MetricOrder is 258.
    /// </summary>
    [Flags]
    public enum AppSettingsFieldChanges
    {
        None = 0,
        StartWithWindows = 1,
        AlwaysOnTop = 2,
        DisplayTemperatureUnit = 4,
        StartElevatedForHardwareSensors = 8,
        SelectedDiskSource = 16,
        SelectedNetworkSource = 32,
        PreferredGpuSelection = 64,
        MetricVisibility = 128,
        MetricOrder = 256,
        MetricDisplayModes = 512,
        /// <summary>
        /// No member uses 1024, so MaxTemperatureScale follows MetricDisplayModes at 2048. A new
        /// field can take any unused power of two, 1024 included.
        /// </summary>
        MaxTemperatureScale = 2048,
        MetricPalette = 4096,
        MetricAppearance = 8192,
        ToolbarPlacement = 16384,
        ClaudeServiceEnabled = 32768,
        ClaudeShowRemaining = 65536,
        CodexServiceEnabled = 131072,
        CodexShowRemaining = 262144,
        PersistedDiskLineAreaScales = 524288,
        PersistedNetworkLineAreaScales = 1048576,
        PersistedDiskLineAreaTimestamps = 2097152,
        PersistedNetworkLineAreaTimestamps = 4194304,
        TemperatureSensorSelection = 8388608,
        CodexAutoConnectSuppressed = 16777216,
        ClaudeBrowserlessRecoveryEnabled = 33554432,
        /// <summary>
        /// The highest bit in use is 2^26. An int-backed flags enum has bits up to 2^30 available
        /// before the sign bit.
        /// </summary>
        ClaudeAutoConnectSuppressed = 67108864,
    }

    /// <summary>
    /// Numbering starts at 1, so default(CodexRefreshCheckpoint), which is 0, matches no member and
    /// can be told apart from any named checkpoint.
    /// </summary>
    internal enum CodexRefreshCheckpoint
    {
        TokenRefreshDelegateEntered = 1,
        TokenRefreshDelegateCompleted = 2,
        CheckCodexStatusContinuationResumedOnDispatcher = 3,
        SecondRefreshCodexUsageSnapshotStarted = 4,
        SecondRefreshCodexUsageSnapshotCompleted = 5,
        CodexAutoDetectCheckStarted = 6,
        CodexAutoDetectCheckCompleted = 7,
        CheckCodexStatusFinallyEntered = 8,
        RefreshButtonResetApplied = 9,
    }

    /// <summary>
    /// Utility is 0, so an unset CpuMetricMode reads as Utility.
    /// </summary>
    public enum CpuMetricMode
    {
        Utility = 0,
        ProcessorTime = 1,
    }

    /// <summary>
    /// Unavailable and None share the value 0, so they compare equal, and
    /// default(CpuTemperatureSource) is both. For a value with several names, Enum.ToString may
    /// return either name, so no code should rely on which text appears.
    /// </summary>
    public enum CpuTemperatureSource
    {
        Unavailable = 0,
        None = 0,
        LhmSensor = 1,
        AcpiThermalZone = 2,
        StaleCache = 3,
        HwInfoSharedMemory = 4,
        IntelWmi = 5,
    }

    /// <summary>
    /// Unlike the CPU enum, 0 has a single name here: Unavailable.
    /// </summary>
    public enum GpuTemperatureSource
    {
        Unavailable = 0,
        LhmSensor = 1,
        TaskManagerSelectedAdapter = 2,
        SharedPackageProxy = 3,
        StaleCache = 4,
        NvidiaNvml = 5,
        AmdAdlx = 6,
        IntelLevelZeroSysman = 7,
    }

    /// <summary>
    /// Shares member names with TemperatureUnavailableReason but not their numbers; for example,
    /// NoSelectedGpu is 1 here and 3 there. A numeric cast between the two changes the meaning, so
    /// a conversion has to go by name.
    /// </summary>
    public enum GpuTemperatureUnavailableReason
    {
        None = 0,
        NoSelectedGpu = 1,
        WaitingForIntegratedProxy = 2,
        SelectedGpuChanged = 3,
        NoSupportedSource = 4,
        SharedProxyRestricted = 5,
        SourceSelectionRequired = 6,
        ProviderUnavailable = 7,
    }

    /// <summary>
    /// None is the 0 default; only two specific reasons are defined beside it.
    /// </summary>
    internal enum HardwareTelemetryRefreshReason
    {
        None = 0,
        CpuTemperatureSensorSelectionChanged = 1,
        GpuTemperatureSensorSelectionChanged = 2,
    }

    /// <summary>
    /// Raises SignalReceived with AppLifecycleRecoveryEventArgs. Start is separate from
    /// construction and the source is IDisposable, so the owner both starts it and disposes it.
    /// </summary>
    internal interface IAppLifecycleRecoveryEventSource : IDisposable
    {
        event EventHandler<AppLifecycleRecoveryEventArgs> SignalReceived;
        void Start();
    }

    /// <summary>
    /// Creates a timer from a callback and a single due time in milliseconds. Unlike
    /// ICodexUsageTimerFactory, it takes no period.
    /// </summary>
    internal interface ICodexRefreshTimerFactory
    {
        ICodexRefreshTimer Create(Action callback, int dueTimeMs);
    }

    /// <summary>
    /// Receives the app, the settings window, the usage service, the kind of local state change and
    /// the refresh options, and returns a Task the caller can await.
    /// </summary>
    internal interface ICodexWatcherRefreshHandler
    {
        Task RefreshAsync(App app, SettingsWindow settingsWindow, CodexUsageService codexUsageService, CodexLocalStateChangeKind changeKind, CodexUsageRefreshOptions refreshOptions);
    }

    /// <summary>
    /// Reports the configured CpuMetricMode and returns a CpuSample from each ReadSample call. It
    /// is IDisposable, so its owner releases it.
    /// </summary>
    public interface ICpuUsageProvider : IDisposable
    {
        CpuMetricMode ConfiguredMode { get; }
        CpuSample ReadSample();
    }

    /// <summary>
    /// Sign-in runs as an awaitable Task that returns an OAuthFlowResult. Cancel is a separate
    /// member from Dispose.
    /// </summary>
    internal interface ISettingsWindowSignInSession : IDisposable
    {
        Task<ResourceRadar.Security.OAuthFlowResult> SignInAsync();
        void Cancel();
    }

    /// <summary>
    /// Each operation returns a StartupRegistrationPackagedStartupTaskState rather than a bool, so
    /// callers can tell user-disabled and policy states apart from plain enabled or disabled.
    /// </summary>
    internal interface IStartupRegistrationPackagedStartupTask
    {
        StartupRegistrationPackagedStartupTaskState GetState();
        StartupRegistrationPackagedStartupTaskState RequestEnable();
        StartupRegistrationPackagedStartupTaskState Disable();
    }

    /// <summary>
    /// Wraps a started process. WaitForExit takes a millisecond timeout and returns a bool,
    /// ExitCode and the two TextReaders expose results, and KillEntireProcessTree covers child
    /// processes too.
    /// </summary>
    internal interface IStartupRegistrationProcess : IDisposable
    {
        bool HasExited { get; }
        int ExitCode { get; }
        TextReader StandardOutput { get; }
        TextReader StandardError { get; }
        bool WaitForExit(int milliseconds);
        void KillEntireProcessTree();
    }

    internal interface IStartupRegistrationProcessRunner
    {
        /// <summary>
        /// Starts a process from a ProcessStartInfo and hands it back through
        /// IStartupRegistrationProcess, so callers never touch a Process directly.
        /// </summary>
        IStartupRegistrationProcess Start(ProcessStartInfo startInfo);
    }

    internal interface IStartupRegistrationRunEntryStore
    {
        /// <summary>
        /// Set takes the executable path, Delete takes nothing, and both return a
        /// StartupRegistrationApplyResult.
        /// </summary>
        StartupRegistrationApplyResult Set(string exePath);
        StartupRegistrationApplyResult Delete();
    }

    internal interface IStartupRegistrationService
    {
        /// <summary>
        /// allowElevationPrompt defaults to false, so a caller has to opt in explicitly before any
        /// elevation prompt is allowed.
        /// </summary>
        StartupRegistrationApplyResult Apply(StartupRegistrationRequest request, bool allowElevationPrompt = false);
    }

    /// <summary>
    /// Disabled is 0 and therefore the default. The ByUser and ByPolicy members sit beside plain
    /// Disabled and Enabled.
    /// </summary>
    internal enum StartupRegistrationPackagedStartupTaskState
    {
        Disabled = 0,
        DisabledByUser = 1,
        DisabledByPolicy = 2,
        Enabled = 3,
        EnabledByPolicy = 4,
    }

    /// <summary>
    /// The values are not a strength scale throughout: Estimated (4) and Unknown (5) sit above High
    /// (3). A numeric test such as confidence &gt;= Medium therefore also accepts Estimated and
    /// Unknown.
    /// </summary>
    public enum TemperatureConfidence
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Estimated = 4,
        Unknown = 5,
    }

    /// <summary>
    /// None (0) is the default, and the values run from 1 to 9 without gaps.
    /// </summary>
    public enum TemperatureUnavailableReason
    {
        None = 0,
        NotRequired = 1,
        NoSupportedSource = 2,
        NoSelectedGpu = 3,
        WaitingForIntegratedProxy = 4,
        SelectedGpuChanged = 5,
        SharedProxyRestricted = 6,
        InvalidSensorValue = 7,
        Stale = 8,
        SourceSelectionRequired = 9,
    }
}

namespace ResourceRadar.AiProviders
{
    /// <summary>
    /// Enabled is 0, so an unset state reads as Enabled.
    /// </summary>
    internal enum AiExplicitRefreshButtonStateKind
    {
        Enabled = 0,
        TemporaryLock = 1,
        SignInRequired = 2,
    }

    /// <summary>
    /// SignInRequired appears both as a kind and as a reason, with values 2 and 4 respectively, so
    /// the two enums cannot be cast into each other.
    /// </summary>
    internal enum AiExplicitRefreshButtonStateReason
    {
        None = 0,
        LocalCooldown = 1,
        ServiceCooldown = 2,
        ProviderBackoff = 3,
        SignInRequired = 4,
    }

    /// <summary>
    /// Unknown is 0 and distinct from Missing (1), so an unset value does not read as a missing
    /// credential.
    /// </summary>
    internal enum AiRefreshCredentialState
    {
        Unknown = 0,
        Missing = 1,
        Available = 2,
        Expired = 3,
        MissingScope = 4,
        Rejected = 5,
        Invalid = 6,
    }

    /// <summary>
    /// Phases are numbered 0 to 7. Idle is the default, and Completed and Failed are the last two
    /// values.
    /// </summary>
    internal enum AiRefreshOperationPhase
    {
        Idle = 0,
        ReadingLocalState = 1,
        CheckingCredentials = 2,
        RefreshingToken = 3,
        ValidatingCredentials = 4,
        FetchingUsage = 5,
        Completed = 6,
        Failed = 7,
    }

    internal enum AiRefreshRecommendedAction
    {
        None = 0,
        EnableAutomaticRefresh = 1,
        SignIn = 2,
        Retry = 3,
        OpenLocalClient = 4,
        WaitForBackgroundRefresh = 5,
        Reauthenticate = 6,
    }

    /// <summary>
    /// The values differ from CodexAutoDetectStatusTone: Active is 1 here and 2 there, and Warning
    /// is 2 here and 1 there. Tones therefore have to be mapped by name.
    /// </summary>
    internal enum AiRefreshTone
    {
        Neutral = 0,
        Active = 1,
        Warning = 2,
        Error = 3,
    }

    internal enum AiRefreshUsageState
    {
        Unknown = 0,
        Available = 1,
        Unavailable = 2,
        Stale = 3,
        RateLimited = 4,
        Error = 5,
    }

    internal enum AiUsageProvenance
    {
        Unavailable = 0,
        Primary = 1,
        HeaderFallback = 2,
        Retained = 3,
        Stale = 4,
        Expired = 5,
    }

    /// <summary>
    /// NoLoginRequired is 10 while the others run from 0 to 4, so no member uses 5 to 9. Code that
    /// iterates from 0 to the maximum would hit unnamed values.
    /// </summary>
    internal enum CredentialHealthKind
    {
        Unknown = 0,
        Healthy = 1,
        NeedsRefresh = 2,
        NeedsSignIn = 3,
        NeedsAccountAlignment = 4,
        NoLoginRequired = 10,
    }
}

namespace ResourceRadar.AiProviders.Claude
{
    /// <summary>
    /// Members 0 to 14 match ClaudeBrowserlessCredentialRecoveryOutcome by number, and by name too
    /// except for DirectRefreshSucceeded versus Succeeded at 0. The outcome enum adds members 15 to
    /// 32 for the later process, recovered-credential and boundary results.
    /// </summary>
    internal enum ClaudeBrowserlessCliFallbackSkipReason
    {
        DirectRefreshSucceeded = 0,
        PolicyDisabled = 1,
        CredentialFileMissing = 2,
        CredentialFileCorrupt = 3,
        CredentialFileAccessDenied = 4,
        ActiveSourceNotClaudeCodeFile = 5,
        AccessTokenMissing = 6,
        AccessTokenNotExpired = 7,
        AccessTokenUnusable = 8,
        RefreshTokenMissing = 9,
        ScopesMissing = 10,
        RequiredScopesMissing = 11,
        CliUnavailable = 12,
        RejectedRefreshTokenBlocked = 13,
        CooldownActive = 14,
    }

    /// <summary>
    /// Succeeded is 0, so default(ClaudeBrowserlessCredentialRecoveryOutcome) reads as success. A
    /// value that is never assigned therefore reports Succeeded.
    /// </summary>
    internal enum ClaudeBrowserlessCredentialRecoveryOutcome
    {
        Succeeded = 0,
        PolicyDisabled = 1,
        CredentialFileMissing = 2,
        CredentialFileCorrupt = 3,
        CredentialFileAccessDenied = 4,
        ActiveSourceNotClaudeCodeFile = 5,
        AccessTokenMissing = 6,
        AccessTokenNotExpired = 7,
        AccessTokenUnusable = 8,
        RefreshTokenMissing = 9,
        ScopesMissing = 10,
        RequiredScopesMissing = 11,
        CliUnavailable = 12,
        RejectedRefreshTokenBlocked = 13,
        CooldownActive = 14,
        ProcessStartFailed = 15,
        ProcessFailed = 16,
        ProcessTimedOut = 17,
        Cancelled = 18,
        RefreshTokenRejected = 19,
        RecoveredCredentialCorrupt = 20,
        RecoveredCredentialAccessDenied = 21,
        RecoveredAccessTokenMissing = 22,
        RecoveredAccessTokenNotFutureValid = 23,
        RecoveredAccessTokenUnchanged = 24,
        RecoveredScopesMissing = 25,
        RecoveredRequiredScopesMissing = 26,
        BoundaryInsufficient = 27,
        BoundaryChanged = 28,
        BoundaryMismatch = 29,
        CallerExecutableChangedBeforeStart = 30,
        RequestBoundaryChangedBeforeStart = 31,
        RequestBoundaryChangedAfterSuccess = 32,
    }

    /// <summary>
    /// Succeeded is also 0 here; the failure members are 1 to 6.
    /// </summary>
    internal enum ClaudeBrowserlessProvisioningOutcome
    {
        Succeeded = 0,
        MissingRefreshToken = 1,
        MissingScopes = 2,
        StartFailed = 3,
        ProcessFailed = 4,
        TimedOut = 5,
        Cancelled = 6,
    }

    /// <summary>
    /// SameBoundary is 0 and therefore the default comparison result.
    /// </summary>
    internal enum ClaudeCredentialBoundaryComparisonKind
    {
        SameBoundary = 0,
        ChangedBoundary = 1,
        InsufficientBoundary = 2,
        Mismatch = 3,
    }

    /// <summary>
    /// Holds the two scope strings named as required. Being const, their values are copied into
    /// each calling assembly at build time.
    /// </summary>
    internal static class ClaudeCredentialBoundaryPolicy
    {
        internal const string RequiredUserProfileScope = "user:profile";
        internal const string RequiredUserInferenceScope = "user:inference";
    }

    /// <summary>
    /// Missing is 0 and the default. Corrupt and AccessDenied stand apart from Readable for a file
    /// that is present.
    /// </summary>
    internal enum ClaudeCredentialBoundaryReadState
    {
        Missing = 0,
        Readable = 1,
        Corrupt = 2,
        AccessDenied = 3,
    }

    internal enum ClaudeCredentialRefreshTokenAvailability
    {
        Missing = 0,
        Present = 1,
    }

    internal enum ClaudeCredentialTokenValidity
    {
        Missing = 0,
        Expired = 1,
        FutureValid = 2,
        Unusable = 3,
    }

    internal enum ClaudeDirectTokenRefreshOutcome
    {
        Succeeded = 0,
        RefreshTokenRejected = 1,
        RequestFailed = 2,
        InvalidResponse = 3,
    }

    internal enum ClaudeProviderFailureEvidenceSource
    {
        UsageResponse = 0,
        HeaderUsageResponse = 1,
        CliSignInFailure = 2,
        BrowserlessProvisioningFailure = 3,
        DirectTokenRefreshFailure = 4,
    }

    internal enum ClaudeQuotaReadPath
    {
        Unknown = 0,
        BackgroundServiceSnapshot = 1,
        RetainedSnapshot = 2,
        DirectSettingsRead = 3,
        TokenRefreshFollowedByRead = 4,
        HeaderFallback = 5,
    }

    internal enum ClaudeSettingsAccountFallbackMode
    {
        OrganizationId = 0,
        Checking = 1,
        NoEmail = 2,
    }

    public enum ClaudeTokenRecoveryErrorKind
    {
        None = 0,
        UnexpectedResponse = 1,
        BillingStatus = 2,
    }

    /// <summary>
    /// No member uses 8: BillingStatus is 7 and Unavailable is 9. A cast of 8 gives an unnamed
    /// value that ToString prints as "8".
    /// </summary>
    public enum ClaudeUsageErrorKind
    {
        None = 0,
        TokenExpired = 1,
        InsufficientScope = 2,
        Forbidden = 3,
        RateLimited = 4,
        EmptyResponse = 5,
        RequestFailed = 6,
        BillingStatus = 7,
        Unavailable = 9,
    }

    /// <summary>
    /// Child process for the auth-status check. Standard input can be closed on its own, output and
    /// error are read asynchronously with a CancellationToken, and WaitForExit takes a millisecond
    /// timeout.
    /// </summary>
    internal interface IClaudeAuthStatusProcess : IDisposable
    {
        bool HasExited { get; }
        int ExitCode { get; }
        void CloseStandardInput();
        bool WaitForExit(int milliseconds);
        Task<string> ReadStandardOutputAsync(CancellationToken ct);
        Task<string> ReadStandardErrorAsync(CancellationToken ct);
        void KillEntireProcessTree();
    }

    internal interface IClaudeAuthStatusProcessRunner
    {
        IClaudeAuthStatusProcess Start(ProcessStartInfo startInfo);
    }

    /// <summary>
    /// Same members as IClaudeAuthStatusProcess plus WaitForExitAsync with a CancellationToken, so
    /// a caller can wait either by timeout or by cancellation.
    /// </summary>
    internal interface IClaudeBrowserlessProvisioningProcess : IDisposable
    {
        bool HasExited { get; }
        int ExitCode { get; }
        void CloseStandardInput();
        Task WaitForExitAsync(CancellationToken cancellationToken);
        bool WaitForExit(int milliseconds);
        Task<string> ReadStandardOutputAsync(CancellationToken cancellationToken);
        Task<string> ReadStandardErrorAsync(CancellationToken cancellationToken);
        void KillEntireProcessTree();
    }

    internal interface IClaudeBrowserlessProvisioningProcessRunner
    {
        IClaudeBrowserlessProvisioningProcess Start(ProcessStartInfo startInfo);
    }

    /// <summary>
    /// Takes the refresh token, the requested scopes, a client id and a CancellationToken, and
    /// returns a Task of ClaudeDirectTokenRefreshResult.
    /// </summary>
    internal interface IClaudeDirectTokenRefreshClient
    {
        Task<ClaudeDirectTokenRefreshResult> RefreshAsync(string refreshToken, IReadOnlyCollection<string> scopes, string clientId, CancellationToken cancellationToken);
    }
}

namespace ResourceRadar.AiProviders.Codex
{
    /// <summary>
    /// LocalMissing is 0 and therefore the default; Aligned is the last member, at 5.
    /// </summary>
    internal enum CodexAccountAlignmentKind
    {
        LocalMissing = 0,
        RuntimeMissing = 1,
        SuppressedRuntime = 2,
        Mismatch = 3,
        RuntimeEmailMissing = 4,
        Aligned = 5,
    }

    internal enum CodexAccountEmailSource
    {
        None = 0,
        Runtime = 1,
        LocalAuthMetadata = 2,
    }

    /// <summary>
    /// The app-server status enums share names but not numbers: WriteFailed is 4 here, 1 in
    /// CodexAppServerInitializeStatus and 2 in CodexAppServerRateLimitsReadStatus. Statuses have to
    /// be translated by name, not by cast.
    /// </summary>
    internal enum CodexAppServerAccountBootstrapStatus
    {
        Succeeded = 0,
        StartupNotStarted = 1,
        StartupDegraded = 2,
        ProcessUnavailable = 3,
        WriteFailed = 4,
        ReadEndOfStream = 5,
        ReadInvalidFrame = 6,
        ReadInvalidJson = 7,
        ReadInvalidMessage = 8,
        ReadFailed = 9,
        UnexpectedMessageKind = 10,
        MissingPayload = 11,
        InvalidPayload = 12,
        ErrorResponse = 13,
    }

    internal enum CodexAppServerAuthoritativeAuthSnapshotKind
    {
        LoggedOut = 0,
        UnsupportedApiKey = 1,
        ManagedChatGpt = 2,
        ManagedChatGptMissingAccount = 3,
        HostOwnedChatGptAuthTokens = 4,
        HostOwnedChatGptAuthTokensMissingAccount = 5,
        UnknownAuthMode = 6,
    }

    internal enum CodexAppServerInitializeStatus
    {
        Succeeded = 0,
        WriteFailed = 1,
        ReadEndOfStream = 2,
        ReadInvalidFrame = 3,
        ReadInvalidJson = 4,
        ReadInvalidMessage = 5,
        ReadFailed = 6,
        UnexpectedMessageKind = 7,
        ErrorResponse = 8,
    }

    internal enum CodexAppServerManagedAuthRefreshStatus
    {
        SkippedInitialBootstrapFailed = 0,
        SkippedInitialUnknownAuthMode = 1,
        SkippedRuntimeAuthStateNotManagedChatGpt = 2,
        SkippedManagedAuthAlreadyResolved = 3,
        RefreshedSucceeded = 4,
        RefreshedBootstrapFailed = 5,
        RefreshedUnknownAuthMode = 6,
    }

    internal enum CodexAppServerPayloadParseStatus
    {
        Parsed = 0,
        UnexpectedMessageKind = 1,
        UnexpectedNotificationMethod = 2,
        MissingPayload = 3,
        InvalidPayload = 4,
        ErrorResponse = 5,
    }

    internal enum CodexAppServerProcessStartStatus
    {
        Started = 0,
        Unsuitable = 1,
        Failed = 2,
    }

    internal enum CodexAppServerRateLimitsReadStatus
    {
        Succeeded = 0,
        ProcessUnavailable = 1,
        WriteFailed = 2,
        ReadEndOfStream = 3,
        ReadInvalidFrame = 4,
        ReadInvalidJson = 5,
        ReadInvalidMessage = 6,
        ReadFailed = 7,
        TimedOut = 8,
        UnexpectedMessageKind = 9,
        MissingPayload = 10,
        InvalidPayload = 11,
        ErrorResponse = 12,
    }

    internal enum CodexAppServerRateLimitsReadTransport
    {
        Unknown = 0,
        Direct = 1,
        Listener = 2,
    }

    internal enum CodexAppServerReconnectStatus
    {
        NotAttempted = 0,
        Recovered = 1,
        Failed = 2,
    }

    internal enum CodexAppServerRuntimeAuthReadStatus
    {
        Completed = 0,
        TimedOut = 1,
    }

    /// <summary>
    /// Names match CodexAppServerAuthoritativeAuthSnapshotKind, but HostOwnedChatGptAuthTokens is 3
    /// here and 4 there. The snapshot enum also inserts ManagedChatGptMissingAccount at 3.
    /// </summary>
    internal enum CodexAppServerRuntimeAuthStateKind
    {
        LoggedOut = 0,
        UnsupportedApiKey = 1,
        ManagedChatGpt = 2,
        HostOwnedChatGptAuthTokens = 3,
    }

    internal enum CodexAppServerRuntimeAuthStatus
    {
        Succeeded = 0,
        BootstrapFailed = 1,
        UnknownAuthMode = 2,
    }

    internal enum CodexAppServerRuntimeDiagnosticIssueKind
    {
        None = 0,
        StartupNotStarted = 1,
        StartupDegraded = 2,
        RuntimeDisconnectFailed = 3,
        BootstrapErrorResponse = 4,
        UnknownAuthMode = 5,
    }

    /// <summary>
    /// ProcessUnavailable is 0 and therefore the default reason.
    /// </summary>
    internal enum CodexAppServerRuntimeDisconnectReason
    {
        ProcessUnavailable = 0,
        ProcessExited = 1,
        WriteFailed = 2,
        EndOfStream = 3,
        InvalidFrame = 4,
        InvalidJson = 5,
        InvalidMessage = 6,
        UnexpectedMessageKind = 7,
        MissingPayload = 8,
        InvalidPayload = 9,
        ReadFailed = 10,
        Timeout = 11,
    }

    /// <summary>
    /// NotStarted is 0, so default(CodexAppServerStartupStatus) is NotStarted.
    /// </summary>
    internal enum CodexAppServerStartupStatus
    {
        NotStarted = 0,
        Started = 1,
        Degraded = 2,
    }

    internal enum CodexAutoDetectStatusTone
    {
        Neutral = 0,
        Warning = 1,
        Active = 2,
        Error = 3,
    }

    internal enum CodexCanonicalAuthModeKind
    {
        None = 0,
        ApiKey = 1,
        ChatGpt = 2,
        ChatGptAuthTokens = 3,
        Other = 4,
    }

    internal enum CodexCredentialFailureKind
    {
        None = 0,
        Invalid = 1,
        TokenExpired = 2,
        Forbidden = 3,
    }

    internal enum CodexCredentialSource
    {
        None = 0,
        AuthFile = 1,
        Cache = 2,
    }

    /// <summary>
    /// AuthFileMissing is 0 and therefore the default; the members run from 0 to 19 with no gaps.
    /// </summary>
    internal enum CodexCredentialStatusKind
    {
        AuthFileMissing = 0,
        AuthFileInvalid = 1,
        NotConnected = 2,
        UnsupportedApiKeyMode = 3,
        OAuthTokenUnknownExpiry = 4,
        OAuthTokenValid = 5,
        OAuthTokenExpired = 6,
        OAuthTokenRejected = 7,
        AuthFileCorrupt = 8,
        AuthFilePermissionDenied = 9,
        AccountMismatch = 10,
        NotSignedIn = 11,
        TokenExpired = 12,
        MissingScope = 13,
        MissingAccountId = 14,
        NeedsAccountAlignment = 15,
        RateLimitRequestRejected = 16,
        RateLimitRequestTimedOut = 17,
        RateLimitRequestUnreachable = 18,
        RateLimitRequestRejectedWithoutCredentialChange = 19,
    }

    internal enum CodexExecutableLocationSource
    {
        None = 0,
        ExplicitPath = 1,
        PathEnvironment = 2,
        KnownPath = 3,
    }

    internal enum CodexExecutableLocationStatus
    {
        Found = 0,
        NotFound = 1,
        Invalid = 2,
    }

    /// <summary>
    /// Only Response and Notification are defined, with Response as 0.
    /// </summary>
    internal enum CodexJsonRpcMessageKind
    {
        Response = 0,
        Notification = 1,
    }

    /// <summary>
    /// Message (0) is the one value that carries a message; the other five name why none was
    /// produced.
    /// </summary>
    internal enum CodexJsonRpcReadStatus
    {
        Message = 0,
        EndOfStream = 1,
        InvalidFrame = 2,
        InvalidJson = 3,
        InvalidMessage = 4,
        Failed = 5,
    }

    internal enum CodexJsonRpcWriteStatus
    {
        Written = 0,
        Failed = 1,
    }

    internal enum CodexLocalStateChangeKind
    {
        Unknown = 0,
        CodexRootLifecycle = 1,
        AuthFile = 2,
    }

    internal enum CodexRefreshDiagnosticKind
    {
        Scheduled = 0,
        CooldownDeferred = 1,
        MarkedDirty = 2,
        TrailingScheduled = 3,
        RefreshStarted = 4,
        RefreshSkippedInFlight = 5,
        RefreshCompleted = 6,
        RefreshFailed = 7,
        SnapshotRead = 8,
        SnapshotMismatch = 9,
        WatcherEventDropped = 10,
    }

    /// <summary>
    /// Public, unlike most enums in this namespace. Unknown (0) is the default, and AppServer and
    /// Unavailable (9 and 10) follow the session-file states.
    /// </summary>
    public enum CodexSessionReadStatus
    {
        Unknown = 0,
        SessionsRootMissing = 1,
        SessionIndexMissing = 2,
        PendingPostSwitchActivity = 3,
        NoActiveSession = 4,
        ActiveSessionFileMissing = 5,
        ActiveSessionFileNotFound = 6,
        ActiveSessionReadFailed = 7,
        ActiveSessionAvailable = 8,
        AppServer = 9,
        Unavailable = 10,
    }

    /// <summary>
    /// No member uses 18: ServiceDisabled is 17 and TokenExpired is 19.
    /// </summary>
    internal enum CodexSettingsPresentationStateKind
    {
        Unknown = 0,
        AuthFileMissing = 1,
        AuthFileCorrupt = 2,
        AuthFilePermissionDenied = 3,
        AuthFileInvalid = 4,
        CredentialExpired = 5,
        CredentialRejected = 6,
        UnsupportedMode = 7,
        AppServerProcessUnavailable = 8,
        AuthDetectedButRuntimeAccountMissing = 9,
        RuntimeUnknownAuthMode = 10,
        AuthDetectedQuotaReadNeverSucceeded = 11,
        AuthDetectedQuotaReadFailing = 12,
        UsagePendingAccountSwitch = 13,
        UsageUnavailableNoActivity = 14,
        Connected = 15,
        NotConnected = 16,
        ServiceDisabled = 17,
        TokenExpired = 19,
        TokenRejected = 20,
        RefreshTokenRejected = 21,
        AccountMismatch = 22,
    }

    internal enum CodexSettingsStatusKind
    {
        Missing = 0,
        Warning = 1,
        Active = 2,
    }

    internal enum CodexStateFileCleanupInspectionStatus
    {
        Success = 0,
        CodexRootMissing = 1,
        InspectionFailed = 2,
    }

    public enum CodexTokenRefreshErrorKind
    {
        None = 0,
        InvalidRefreshToken = 1,
        NetworkError = 2,
        UnexpectedResponse = 3,
    }

    internal enum CodexUninspectedCredentialStorage
    {
        None = 0,
        KeyringOrAutoStorage = 1,
        CodexHomeAuthFile = 2,
    }

    public enum CodexUsageDataStatus
    {
        Unavailable = 0,
        AppServerRateLimits = 1,
    }

    /// <summary>
    /// Unknown is 0 and None is 7, so default(CodexUsageRefreshOrigin) is Unknown, not None. A test
    /// for None does not catch an origin that was never set.
    /// </summary>
    internal enum CodexUsageRefreshOrigin
    {
        Unknown = 0,
        OnDemand = 1,
        Manual = 2,
        Watcher = 3,
        Periodic = 4,
        LifecycleRecovery = 5,
        StartupEstablishment = 6,
        None = 7,
    }

    /// <summary>
    /// ReadAccount takes a refreshToken flag plus an optional executable path and token, while
    /// ReadInitialAccount has no flag. explicitExecutablePath defaults to null in both.
    /// </summary>
    internal interface ICodexAppServerAccountBootstrapClient
    {
        CodexAppServerAccountBootstrapResult ReadAccount(bool refreshToken, string explicitExecutablePath = null, CancellationToken cancellationToken = default);
        CodexAppServerAccountBootstrapResult ReadInitialAccount(string explicitExecutablePath = null, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Declares only UtcNow. ICodexAppServerRuntimeDiagnosticClock has the same single member but
    /// is a separate type, so one implementation serves both only if it implements both.
    /// </summary>
    internal interface ICodexAppServerAuthUsageSyncClock
    {
        DateTime UtcNow { get; }
    }

    internal interface ICodexAppServerAuthUsageSyncService
    {
        CodexAppServerAuthUsageSyncResult Sync(CodexAppServerRuntimeDiagnosticReadResult diagnosticReadResult, CodexCredentialProvider credentialProvider, CodexUsageService usageService);
    }

    /// <summary>
    /// Same members as ICodexAppServerStartupCoordinator. EnsureStarted takes an optional
    /// executable path and returns a CodexAppServerStartupState, and RestartCount exposes a count.
    /// </summary>
    internal interface ICodexAppServerLifecycleService : IDisposable
    {
        CodexAppServerStartupState CurrentState { get; }
        int RestartCount { get; }
        CodexAppServerStartupState EnsureStarted(string explicitExecutablePath = null);
        void Stop();
    }

    /// <summary>
    /// ProcessId is nullable, and the three streams are raw Streams rather than text readers.
    /// </summary>
    internal interface ICodexAppServerProcess
    {
        int? ProcessId { get; }
        bool HasExited { get; }
        Stream StandardInput { get; }
        Stream StandardOutput { get; }
        Stream StandardError { get; }
    }

    /// <summary>
    /// Start returns a CodexAppServerProcessStartResult. CurrentProcess exposes the running
    /// process, and ICodexAppServerProcessSource declares that property alone.
    /// </summary>
    internal interface ICodexAppServerProcessOwner : IDisposable
    {
        ICodexAppServerProcess CurrentProcess { get; }
        CodexAppServerProcessStartResult Start(string explicitExecutablePath = null);
        void Stop();
    }

    internal interface ICodexAppServerProcessSource
    {
        ICodexAppServerProcess CurrentProcess { get; }
    }

    /// <summary>
    /// Exposes RateLimitsUpdated together with explicit StartListening and StopListening calls.
    /// </summary>
    internal interface ICodexAppServerRateLimitsListener
    {
        event EventHandler<CodexAppServerRateLimitsUpdatedEventArgs> RateLimitsUpdated;
        void StartListening();
        void StopListening();
    }

    internal interface ICodexAppServerRateLimitsReadClient
    {
        CodexAppServerRateLimitsReadResult ReadRateLimits(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Delay is synchronous: it takes a TimeSpan and a CancellationToken and returns void rather
    /// than a Task.
    /// </summary>
    internal interface ICodexAppServerReconnectDelayScheduler
    {
        void Delay(TimeSpan delay, CancellationToken cancellationToken);
    }

    /// <summary>
    /// RefreshManagedAuthIfNeeded takes a CodexAppServerRuntimeAuthResult, which
    /// ReadInitialAuthState produces, so the initial read comes first.
    /// </summary>
    internal interface ICodexAppServerRuntimeAuthClient
    {
        CodexAppServerRuntimeAuthResult ReadInitialAuthState(string explicitExecutablePath = null, CancellationToken cancellationToken = default);
        CodexAppServerManagedAuthRefreshResult RefreshManagedAuthIfNeeded(CodexAppServerRuntimeAuthResult currentAuthResult, string explicitExecutablePath = null, CancellationToken cancellationToken = default);
    }

    internal interface ICodexAppServerRuntimeDiagnosticClock
    {
        DateTime UtcNow { get; }
    }

    internal interface ICodexAppServerRuntimeDiagnosticService
    {
        CodexAppServerRuntimeDiagnosticState CurrentState { get; }
        CodexAppServerRuntimeDiagnosticReadResult ReadInitialAuthState(string explicitExecutablePath = null, CancellationToken cancellationToken = default);
    }

    internal interface ICodexAppServerRuntimeSessionClient
    {
        CodexAppServerRuntimeAuthReadResult ReadInitialAuthState(string explicitExecutablePath = null, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// EnsureInitialized receives both the process and a channel for it, plus an optional
    /// CancellationToken.
    /// </summary>
    internal interface ICodexAppServerSessionInitializer
    {
        CodexAppServerInitializeResult EnsureInitialized(ICodexAppServerProcess process, ICodexJsonRpcChannel channel, CancellationToken cancellationToken = default);
    }

    internal interface ICodexAppServerStartupCoordinator : IDisposable
    {
        CodexAppServerStartupState CurrentState { get; }
        int RestartCount { get; }
        CodexAppServerStartupState EnsureStarted(string explicitExecutablePath = null);
        void Stop();
    }

    internal interface ICodexAppServerUsageSnapshotSourceActivation
    {
        CodexAppServerStartupState Activate();
    }

    internal interface ICodexAuthoritativeUsageReadOutcomeProvider
    {
        CodexAuthoritativeUsageReadOutcome GetLastAuthoritativeReadOutcome();
    }

    /// <summary>
    /// Like ICodexAppServerProcess, with Terminate and IDisposable added.
    /// </summary>
    internal interface ICodexChildProcessHandle : IDisposable
    {
        int? ProcessId { get; }
        bool HasExited { get; }
        Stream StandardInput { get; }
        Stream StandardOutput { get; }
        Stream StandardError { get; }
        void Terminate();
    }

    internal interface ICodexChildProcessRunner
    {
        ICodexChildProcessHandle Start(ProcessStartInfo startInfo);
    }

    internal interface ICodexExecutableLocator
    {
        CodexExecutableLocationResult Locate(string explicitExecutablePath = null);
    }

    /// <summary>
    /// Write, send and read are separate operations, each returning a ValueTask of its own result
    /// type, with an optional CancellationToken.
    /// </summary>
    internal interface ICodexJsonRpcChannel
    {
        ValueTask<CodexJsonRpcWriteResult> WriteRequestAsync(CodexJsonRpcRequest request, CancellationToken cancellationToken = default);
        ValueTask<CodexJsonRpcRequestResult> SendRequestAsync(CodexJsonRpcRequest request, CancellationToken cancellationToken = default);
        ValueTask<CodexJsonRpcReadResult> ReadAsync(CancellationToken cancellationToken = default);
    }

    internal interface ICodexJsonRpcChannelFactory
    {
        ICodexJsonRpcChannel Create(ICodexAppServerProcess process);
    }

    internal interface ICodexJsonRpcReadStateRetirement
    {
        void RetireReadState(string detailMessage);
    }

    /// <summary>
    /// The result is nullable, so a caller has to handle null.
    /// </summary>
    internal interface ICodexRateLimitsReadResultProvider
    {
        CodexAppServerRateLimitsReadResult? GetLastRateLimitsReadResult();
    }

    /// <summary>
    /// A single flag that tells whether the first poll is delayed.
    /// </summary>
    internal interface ICodexUsageInitialPollHint
    {
        bool DelayInitialPoll { get; }
    }

    internal interface ICodexUsageReadScopeAccessor
    {
        CodexUsageReadScope GetUsageReadScope();
    }

    internal interface ICodexUsageSnapshotReader
    {
        CodexUsageSnapshot Read(CodexUsageRefreshOptions refreshOptions);
    }

    internal interface ICodexUsageSnapshotReaderLifecycle
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// PauseLiveUpdates returns an IDisposable; the interface declares no separate resume member.
    /// </summary>
    internal interface ICodexUsageSnapshotReaderLiveUpdateControl
    {
        IDisposable PauseLiveUpdates();
    }

    internal interface ICodexUsageSnapshotReaderUpdateNotifier
    {
        event EventHandler<CodexUsageSnapshotAvailableEventArgs> SnapshotAvailable;
    }

    internal interface ICodexUsageSnapshotSourceLifecycle
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// Same shape as ICodexUsageSnapshotReaderLiveUpdateControl, but a distinct type.
    /// </summary>
    internal interface ICodexUsageSnapshotSourceLiveUpdateControl
    {
        IDisposable PauseLiveUpdates();
    }

    internal interface ICodexUsageSnapshotSourceUpdateNotifier
    {
        event EventHandler<CodexUsageSnapshotAvailableEventArgs> SnapshotAvailable;
    }

    /// <summary>
    /// Change takes a due time and a period in milliseconds, the same parameter pair as
    /// System.Threading.Timer.Change(int, int).
    /// </summary>
    internal interface ICodexUsageTimer : IDisposable
    {
        void Change(int dueTimeMs, int periodMs);
    }

    internal interface ICodexUsageTimerFactory
    {
        /// <summary>
        /// Takes a System.Threading.TimerCallback, its state object, a due time and a period,
        /// matching the parameters of the System.Threading.Timer constructor.
        /// </summary>
        ICodexUsageTimer Create(TimerCallback callback, object state, int dueTimeMs, int periodMs);
    }
}
