/*
 * Drives the Settings window's explicit Refresh buttons, the Claude and Codex browser sign-in
 * flows, the "use auto" reconnect actions and a few diagnostics and formatting helpers. Refresh
 * button state is built from the credential status, the last recorded credential health, a local
 * tick-count cooldown and the service's own cooldown and backoff, then applied to the button. A
 * one-second DispatcherTimer reapplies that state from cached statuses while a refresh or
 * diagnostics send is running or a lock or cooldown is still showing. Each sign-in run stamps an
 * operation version, and its results, errors and UI reset apply only while that version is still
 * the active one, so a newer run or a closing window turns older continuations into no-ops.
 * Settings changes follow a clone, edit and TryUpdateSettings pattern, and a failed save stops the
 * flow before app service state is updated or a refresh is requested.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ResourceRadar.Security;

namespace ResourceRadar;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Returns the chosen path, or null when the user cancels. When the path override delegate is
    /// set, it is called with the default name instead of showing the modal dialog.
    /// </summary>
    private string ShowDiagnosticsSaveDialog(string defaultFileName)
    {
        if (_diagnosticsSavePathOverride != null)
            return _diagnosticsSavePathOverride(defaultFileName);

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Resource Radar Diagnostics",
            Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
            DefaultExt = "txt",
            FileName = defaultFileName,
            AddExtension = true,
            OverwritePrompt = true
        };
        // ShowDialog returns bool?, so comparing with true maps both false and null (dialog
        // dismissed) to a null path.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Writes the report as UTF-8, which File.WriteAllText emits with a byte-order mark. When the
    /// write override is set, it receives the same name, text and encoding, and the file system is
    /// not touched.
    /// </summary>
    private void WriteDiagnosticsReportFile(string fileName, string text)
    {
        var encoding = System.Text.Encoding.UTF8;
        if (_diagnosticsFileWriteOverride != null)
        {
            _diagnosticsFileWriteOverride(fileName, text, encoding);
            return;
        }
        File.WriteAllText(fileName, text, encoding);
    }

    /// <summary>
    /// The copied flag picks both the message and the icon: information on success, warning on
    /// failure. The override, when present, receives exactly the arguments MessageBox.Show would
    /// get.
    /// </summary>
    private void ShowDiagnosticCopyDialog(bool copied)
    {
        var message = copied ? DiagnosticsCopiedText : DiagnosticsCopyFailedText;
        var image = copied ? MessageBoxImage.Information : MessageBoxImage.Warning;
        if (_diagnosticCopyDialogOverride != null)
        {
            _diagnosticCopyDialogOverride(this, message, DiagnosticCopyDialogTitle, MessageBoxButton.OK, image);
            return;
        }
        MessageBox.Show(this, message, DiagnosticCopyDialogTitle, MessageBoxButton.OK, image);
    }

    /// <summary>
    /// Busy disables the button and shows busy text, falling back to the shared refresh text for
    /// both labels. Not busy clears the operation text and recomputes the state from credentials,
    /// then starts or stops the lock timer, because the restored state may be a cooldown lock that
    /// needs ticking. A null button makes this a no-op.
    /// </summary>
    private void SetCodexRefreshButtonState(bool isBusy, string busyText = null, string buttonBusyText = null)
    {
        if (CodexRefreshButton == null)
            return;

        if (isBusy)
        {
            SetCodexCurrentOperationText(busyText ?? RefreshButtonBusyText);
            CodexRefreshButton.IsEnabled = false;
            CodexRefreshButton.Content = buttonBusyText ?? RefreshButtonBusyText;
            // Null removes the tooltip and turns off ShowOnDisabled, so a stale lock hint is not
            // shown on the disabled busy button.
            ApplyExplicitRefreshButtonToolTip(CodexRefreshButton, null);
        }
        else
        {
            SetCodexCurrentOperationText(null);
            ApplyCodexExplicitRefreshButtonState();
            UpdateRefreshButtonLockTimer();
        }
    }

    private void ApplyClaudeExplicitRefreshButtonState()
    {
        ApplyClaudeExplicitRefreshButtonStateCore(null);
    }

    /// <summary>
    /// A null status means the provider is inspected now. The timer passes the cached status
    /// instead, which avoids a fresh inspection every second. The status used is stored in
    /// _lastClaudeCredentialStatus, which the timer and ShouldKeepRefreshButtonLockTimerRunning
    /// read later.
    /// </summary>
    private void ApplyClaudeExplicitRefreshButtonStateCore(ClaudeCredentialStatus? credentialStatus)
    {
        if (ClaudeAiRefreshButton == null || _claudeCredentialProvider == null)
            return;

        // While a Claude sign-in runs, the in-progress state wins over any credential-derived
        // state.
        if (_isClaudeSigningIn)
        {
            ApplyClaudeSignInInProgressRefreshButtonState();
            return;
        }

        var effectiveCredentialStatus = credentialStatus ?? _claudeCredentialProvider.InspectStatus();
        _lastClaudeCredentialStatus = effectiveCredentialStatus;
        var state = BuildClaudeExplicitRefreshButtonState(effectiveCredentialStatus);
        ApplyExplicitRefreshButtonState(ClaudeAiRefreshButton, state);
    }

    private void ApplyClaudeSignInInProgressRefreshButtonState()
    {
        if (ClaudeAiRefreshButton == null)
            return;

        ClaudeAiRefreshButton.IsEnabled = false;
        ClaudeAiRefreshButton.Content = "Refresh";
        ApplyExplicitRefreshButtonToolTip(ClaudeAiRefreshButton, "Sign-in is already in progress.");
    }

    private void ApplyCodexExplicitRefreshButtonState()
    {
        if (CodexRefreshButton == null || _codexCredentialProvider == null)
            return;

        // Codex has no separate signing-in flag; a non-null active sign-in version is the
        // in-progress marker.
        if (_activeCodexSignInOperationVersion != null)
        {
            ApplyCodexSignInInProgressRefreshButtonState();
            return;
        }

        var credentialStatus = _codexCredentialProvider.InspectStatus();
        _lastCodexCredentialStatus = credentialStatus;

        ApplyCodexExplicitRefreshButtonStateCore(credentialStatus);
    }

    /// <summary>
    /// Checks for sign-in again because the timer tick calls this directly with the cached status,
    /// bypassing the check in the caller above.
    /// </summary>
    private void ApplyCodexExplicitRefreshButtonStateCore(CodexCredentialStatus credentialStatus)
    {
        if (CodexRefreshButton == null)
            return;

        if (_activeCodexSignInOperationVersion != null)
        {
            ApplyCodexSignInInProgressRefreshButtonState();
            return;
        }

        var state = BuildCodexExplicitRefreshButtonState(credentialStatus);
        ApplyExplicitRefreshButtonState(CodexRefreshButton, state);
    }

    private void ApplyCodexSignInInProgressRefreshButtonState()
    {
        if (CodexRefreshButton == null)
            return;

        // Forced visible here because a SignInRequired state collapses the button, and the
        // in-progress message must still be seen. The Claude counterpart does not set visibility.
        CodexRefreshButton.Visibility = Visibility.Visible;
        CodexRefreshButton.IsEnabled = false;
        CodexRefreshButton.Content = "Refresh";
        ApplyExplicitRefreshButtonToolTip(CodexRefreshButton, "Sign-in is already in progress.");
    }

    /// <summary>
    /// SignInRequired is the only kind that collapses the button; every other kind keeps it
    /// visible, possibly disabled with a lock tooltip.
    /// </summary>
    private static void ApplyExplicitRefreshButtonState(Button button, AiExplicitRefreshButtonState state)
    {
        button.Visibility = state.Kind == AiExplicitRefreshButtonStateKind.SignInRequired
            ? Visibility.Collapsed
            : Visibility.Visible;
        button.IsEnabled = state.IsEnabled;
        button.Content = state.ButtonText;
        ApplyExplicitRefreshButtonToolTip(button, state.ToolTipText);
    }

    /// <summary>
    /// Whitespace-only text counts as no tooltip. ShowOnDisabled is needed because WPF does not
    /// show tooltips on disabled controls by default, and locked buttons are disabled.
    /// </summary>
    private static void ApplyExplicitRefreshButtonToolTip(Button button, string toolTipText = null)
    {
        button.ToolTip = string.IsNullOrWhiteSpace(toolTipText) ? null : toolTipText;
        ToolTipService.SetShowOnDisabled(button, !string.IsNullOrWhiteSpace(toolTipText));
    }

    /// <summary>
    /// The credential counts as offerable when the Claude Code token is valid or the provider
    /// reports clearable billing-status rejections. Because &amp;&amp; binds tighter than ||, the
    /// sign-in test reads (health NeedsSignIn and neither credential) or not offerable. Example: a
    /// valid token makes the credential offerable, so sign-in is not required whatever the last
    /// health was.
    /// </summary>
    private AiExplicitRefreshButtonState BuildClaudeExplicitRefreshButtonState(ClaudeCredentialStatus credentialStatus)
    {
        var hasSavedBrowserSession = _claudeCredentialProvider.CanClearBillingStatusRejectionsForClaudeCodeCredential();
        var hasBrowserlessCredential = credentialStatus.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenValid;
        var hasOfferableCredential = hasBrowserlessCredential || hasSavedBrowserSession;
        var isSignInRequired = _lastClaudeCredentialHealth == CredentialHealthKind.NeedsSignIn
            && !hasBrowserlessCredential
            && !hasSavedBrowserSession
            || !hasOfferableCredential;
        // The service clock is used so the local lock end lines up with the remote cooldown and
        // backoff times; without a service it falls back to DateTime.UtcNow.
        var localNowUtc = GetClaudeExplicitRefreshNowUtc();
        var localLockUntilUtc = GetLocalExplicitRefreshCooldownUntilUtc(
            _claudeExplicitRefreshAcceptedTickCount64,
            localNowUtc);
        // With no service, the remote lock and backoff are null, leaving only the local cooldown
        // to lock the button.
        var remoteLockUntilUtc = _claudeService?.GetUserTriggerCooldownUntilUtc();
        var backoffUntilUtc = _claudeService?.GetBackoffUntilUtc();

        return AiExplicitRefreshButtonState.Create(
            localNowUtc,
            hasOfferableCredential,
            isSignInRequired,
            localLockUntilUtc,
            remoteLockUntilUtc,
            backoffUntilUtc,
            "Refresh",
            "Sign in required");
    }

    private AiExplicitRefreshButtonState BuildCodexExplicitRefreshButtonState(CodexCredentialStatus credentialStatus)
    {
        // Account-alignment states count as offerable, so the button stays available for a
        // refresh. Unlike Claude, a last health of NeedsSignIn requires sign-in even when a
        // detected credential or saved refresh token is usable.
        var needsAccountAlignment = _lastCodexCredentialHealth == CredentialHealthKind.NeedsAccountAlignment
            || credentialStatus.Kind is CodexCredentialStatusKind.NeedsAccountAlignment or CodexCredentialStatusKind.MissingAccountId;
        var hasOfferableCredential = needsAccountAlignment
            || CodexConnectionState.CanUseDetectedCredential(credentialStatus)
            || CodexConnectionState.CanUseSavedRefreshToken(credentialStatus);
        var isSignInRequired = _lastCodexCredentialHealth == CredentialHealthKind.NeedsSignIn || !hasOfferableCredential;
        var localNowUtc = GetCodexExplicitRefreshNowUtc();
        var localLockUntilUtc = GetLocalExplicitRefreshCooldownUntilUtc(
            _codexExplicitRefreshAcceptedTickCount64,
            localNowUtc);
        var remoteLockUntilUtc = _codexService?.GetUserTriggerCooldownUntilUtc();
        var backoffUntilUtc = _codexService?.GetBackoffUntilUtc();

        return AiExplicitRefreshButtonState.Create(
            localNowUtc,
            hasOfferableCredential,
            isSignInRequired,
            localLockUntilUtc,
            remoteLockUntilUtc,
            backoffUntilUtc,
            "Refresh",
            "Sign in required");
    }

    /// <summary>
    /// With a service, the request goes through TryUserTriggerRefresh, and the local lock check is
    /// passed in as a callback. The lambda stamps the field directly, so an accepted request starts
    /// the cooldown that BuildClaudeExplicitRefreshButtonState reads. Without a service, only the
    /// local lock decides.
    /// </summary>
    private bool TryAcceptClaudeExplicitRefreshRequest()
    {
        if (_claudeService != null)
        {
            return _claudeService.TryUserTriggerRefresh(
                nameof(SettingsWindow),
                () => TryAcceptLocalExplicitRefreshLock(ref _claudeExplicitRefreshAcceptedTickCount64));
        }

        return TryAcceptLocalExplicitRefreshLock(ref _claudeExplicitRefreshAcceptedTickCount64);
    }

    /// <summary>
    /// Codex mirror of the Claude acceptance path, stamping its own tick-count field.
    /// </summary>
    private bool TryAcceptCodexExplicitRefreshRequest()
    {
        if (_codexService != null)
        {
            return _codexService.TryUserTriggerRefresh(
                nameof(SettingsWindow),
                () => TryAcceptLocalExplicitRefreshLock(ref _codexExplicitRefreshAcceptedTickCount64));
        }

        return TryAcceptLocalExplicitRefreshLock(ref _codexExplicitRefreshAcceptedTickCount64);
    }

    private DateTime GetClaudeExplicitRefreshNowUtc()
    {
        return _claudeService?.GetCurrentUtcNow() ?? DateTime.UtcNow;
    }

    private DateTime GetCodexExplicitRefreshNowUtc()
    {
        return _codexService?.GetCurrentUtcNow() ?? DateTime.UtcNow;
    }

    private static bool TryAcceptLocalExplicitRefreshLock(ref long? acceptedTickCount64)
    {
        return TryAcceptLocalCooldownLock(ref acceptedTickCount64, ExplicitSettingsRefreshCooldown);
    }

    /// <summary>
    /// Environment.TickCount64 counts milliseconds since boot and does not move with wall-clock
    /// changes. The start is stamped only when no cooldown remains, so repeated clicks inside the
    /// window return false without extending it.
    /// </summary>
    private static bool TryAcceptLocalCooldownLock(ref long? acceptedTickCount64, TimeSpan cooldown)
    {
        var nowTickCount64 = Environment.TickCount64;
        if (GetRemainingLocalCooldown(nowTickCount64, acceptedTickCount64, cooldown).HasValue)
            return false;

        acceptedTickCount64 = nowTickCount64;
        return true;
    }

    /// <summary>
    /// Converts the remaining tick-based cooldown into a UTC end time on the caller's clock.
    /// Example: if the cooldown were 10 s and 4 s had elapsed, 6 s remain and the result is nowUtc
    /// + 6 s. No accepted tick, or an expired one, gives null.
    /// </summary>
    private static DateTime? GetLocalExplicitRefreshCooldownUntilUtc(long? acceptedTickCount64, DateTime nowUtc)
    {
        var remainingLocalCooldown = GetRemainingLocalExplicitRefreshCooldown(
            Environment.TickCount64,
            acceptedTickCount64);
        return remainingLocalCooldown.HasValue
            ? nowUtc + remainingLocalCooldown.Value
            : null;
    }

    private static TimeSpan? GetRemainingLocalExplicitRefreshCooldown(long nowTickCount64, long? acceptedTickCount64)
    {
        return GetRemainingLocalCooldown(nowTickCount64, acceptedTickCount64, ExplicitSettingsRefreshCooldown);
    }

    private static TimeSpan? GetRemainingLocalCooldown(
        long nowTickCount64,
        long? acceptedTickCount64,
        TimeSpan cooldown)
    {
        if (!acceptedTickCount64.HasValue)
            return null;

        // Math.Max clamps a negative difference to zero elapsed. At exactly the cooldown length,
        // elapsed >= cooldown releases the lock.
        var elapsed = TimeSpan.FromMilliseconds(Math.Max(0, nowTickCount64 - acceptedTickCount64.Value));
        if (elapsed >= cooldown)
            return null;

        return cooldown - elapsed;
    }

    /// <summary>
    /// Stops and drops the timer when nothing needs ticking. Otherwise it creates at most one
    /// timer, so repeated calls never stack Tick handlers. The one-second interval re-evaluates
    /// lock states once per second.
    /// </summary>
    private void UpdateRefreshButtonLockTimer()
    {
        if (!ShouldKeepRefreshButtonLockTimerRunning())
        {
            _refreshButtonLockTimer?.Stop();
            _refreshButtonLockTimer = null;
            return;
        }

        if (_refreshButtonLockTimer != null)
            return;

        _refreshButtonLockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refreshButtonLockTimer.Tick += OnRefreshButtonLockTimerTick;
        _refreshButtonLockTimer.Start();
    }

    private bool ShouldKeepRefreshButtonLockTimerRunning()
    {
        // Any in-flight refresh or diagnostics send keeps the timer alive, so the buttons are
        // re-evaluated as soon as the work ends.
        if (_isClaudeRefreshing || _isCodexRefreshing || _isSendingDiagnostics)
            return true;

        // Uses the cached statuses so the check does not inspect credentials. The Claude guards
        // match those in ApplyClaudeExplicitRefreshButtonStateCore, so a button the tick would
        // skip does not keep the timer alive.
        var claudeVisible = ClaudeAiRefreshButton != null
            && _claudeCredentialProvider != null
            && !_isClaudeSigningIn
            && BuildClaudeExplicitRefreshButtonState(_lastClaudeCredentialStatus).Kind == AiExplicitRefreshButtonStateKind.TemporaryLock;
        var codexVisible = CodexRefreshButton != null
            && BuildCodexExplicitRefreshButtonState(_lastCodexCredentialStatus).Kind == AiExplicitRefreshButtonStateKind.TemporaryLock;
        var diagnosticsVisible = SendDiagnosticsButton != null
            && GetRemainingDiagnosticsSendCooldown().HasValue;

        return claudeVisible || codexVisible || diagnosticsVisible;
    }

    /// <summary>
    /// These origins get the "Refreshing" wording; other origins use the quieter "Updating" and
    /// "Checking for updates" texts.
    /// </summary>
    private static bool IsClaudeVisibleRefreshOrigin(ClaudeRefreshOrigin origin)
    {
        return origin is ClaudeRefreshOrigin.UserInitiated
            or ClaudeRefreshOrigin.RedundantUserInitiated
            or ClaudeRefreshOrigin.UseAuto;
    }

    private static string GetClaudeRefreshBusyText(ClaudeRefreshOrigin origin)
    {
        return IsClaudeVisibleRefreshOrigin(origin)
            ? "Refreshing Claude status..."
            : "Updating Claude status...";
    }

    /// <summary>
    /// Only UseAuto shows the connect busy label on the button; all other origins show the refresh
    /// busy label.
    /// </summary>
    private static string GetClaudeRefreshButtonBusyText(ClaudeRefreshOrigin origin)
    {
        return origin == ClaudeRefreshOrigin.UseAuto
            ? ConnectButtonBusyText
            : RefreshButtonBusyText;
    }

    /// <summary>
    /// Precedence: UseAuto gives "Connecting Claude...", other visible origins give the
    /// "Refreshing" text, and everything else gives "Checking for Claude updates...".
    /// </summary>
    private static string GetClaudeRefreshStatusText(ClaudeRefreshOrigin origin)
    {
        if (origin == ClaudeRefreshOrigin.UseAuto)
            return "Connecting Claude...";

        return IsClaudeVisibleRefreshOrigin(origin)
            ? GetClaudeRefreshBusyText(origin)
            : "Checking for Claude updates...";
    }

    /// <summary>
    /// Reapplies each button from its cached status, skipping any whose refresh or send is running
    /// so the busy text is not overwritten. After that it stops and drops itself when nothing needs
    /// it anymore.
    /// </summary>
    private void OnRefreshButtonLockTimerTick(object sender, EventArgs e)
    {
        if (!_isClaudeRefreshing && ClaudeAiRefreshButton != null && _claudeCredentialProvider != null)
            ApplyClaudeExplicitRefreshButtonStateCore(_lastClaudeCredentialStatus);

        if (!_isCodexRefreshing && CodexRefreshButton != null)
            ApplyCodexExplicitRefreshButtonStateCore(_lastCodexCredentialStatus);

        if (!_isSendingDiagnostics && SendDiagnosticsButton != null)
            ApplyDiagnosticsSendInputState(false);

        if (!ShouldKeepRefreshButtonLockTimerRunning())
        {
            _refreshButtonLockTimer?.Stop();
            _refreshButtonLockTimer = null;
        }
    }

    private static string GetCodexRefreshBusyText(CodexRefreshOrigin origin)
    {
        return IsCodexVisibleRefreshOrigin(origin)
            ? "Refreshing Codex status..."
            : "Updating Codex status...";
    }

    /// <summary>
    /// Reconnect plays the role UseAuto has on the Claude side.
    /// </summary>
    private static string GetCodexRefreshButtonBusyText(CodexRefreshOrigin origin)
    {
        return origin == CodexRefreshOrigin.Reconnect
            ? ConnectButtonBusyText
            : RefreshButtonBusyText;
    }

    /// <summary>
    /// Same precedence as the Claude version: Reconnect, then the visible origins, then the
    /// update-check text.
    /// </summary>
    private static string GetCodexRefreshStatusText(CodexRefreshOrigin origin)
    {
        if (origin == CodexRefreshOrigin.Reconnect)
            return "Connecting Codex...";

        return IsCodexVisibleRefreshOrigin(origin)
            ? GetCodexRefreshBusyText(origin)
            : "Checking for Codex updates...";
    }

    /// <summary>
    /// The button is disabled while busy; a null busy text falls back to "Cleaning...".
    /// </summary>
    private void SetCodexStateCleanupButtonState(bool isBusy, string busyText = null)
    {
        if (CodexStateCleanupButton == null)
            return;

        CodexStateCleanupButton.IsEnabled = !isBusy;
        CodexStateCleanupButton.Content = isBusy
            ? busyText ?? "Cleaning..."
            : "Clean Up Stale State DBs";
    }

    /// <summary>
    /// Uses binary 1024-based units with one decimal place in invariant culture. Examples: 1023
    /// gives "1023 B", 1536 gives "1.5 KB", 1048576 gives "1.0 MB".
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        if (bytes >= 1024L * 1024L * 1024L)
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        if (bytes >= 1024L * 1024L)
            return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        if (bytes >= 1024L)
            return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
        return bytes.ToString(CultureInfo.InvariantCulture) + " B";
    }

    /// <summary>
    /// Adds "s" for any count other than 1, including 0 and negative counts.
    /// </summary>
    private static string Pluralize(int count, string singular)
    {
        return count == 1 ? singular : singular + "s";
    }

    /// <summary>
    /// Builds a temporary OAuth service over the provider and asks it for an access token; the
    /// using declaration disposes it afterward. A default refresh client is created when none is
    /// injected. Success means the token is not blank. ConfigureAwait(false) is used because this
    /// static method touches no UI.
    /// </summary>
    internal static async Task<bool> TryRefreshCodexAccessTokenAsync(
        CodexCredentialProvider credentialProvider,
        CancellationToken cancellationToken,
        CodexTokenRefreshClient refreshClient = null)
    {
        ArgumentNullException.ThrowIfNull(credentialProvider);

        using var oauthService = new ResourceRadar.Security.CodexOAuthService(
            credentialProvider,
            refreshClient ?? new CodexTokenRefreshClient());
        var accessToken = await oauthService.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        return !string.IsNullOrWhiteSpace(accessToken);
    }

    internal static bool ResetClaudeRejectedTokenState(ClaudeCredentialProvider credentialProvider)
    {
        ArgumentNullException.ThrowIfNull(credentialProvider);

        // The cache is invalidated first so both clear attempts look at the current credential.
        credentialProvider.InvalidateCredentialCache();
        // Both clear calls always run because each result is stored before the ||. The method
        // returns true if either one cleared something.
        var clearedBrowserlessRejections = credentialProvider
            .TryClearBillingStatusRejectionsForClaudeCodeCredential();
        var clearedChangedCredentialRejection = credentialProvider
            .TryClearRejectionsForChangedClaudeCodeCredential();
        return clearedBrowserlessRejections || clearedChangedCredentialRejection;
    }

    /// <summary>
    /// A changed-credential rejection always qualifies. A billing-status rejection qualifies only
    /// when allowBillingStatusRecovery is true.
    /// </summary>
    private static bool CanResetClaudeRejectedTokenStateForExplicitRecovery(
        ClaudeCredentialProvider credentialProvider,
        bool allowBillingStatusRecovery = true)
    {
        ArgumentNullException.ThrowIfNull(credentialProvider);

        return credentialProvider.CanClearRejectionsForChangedClaudeCodeCredential()
            || (allowBillingStatusRecovery
                && credentialProvider.CanClearBillingStatusRejectionsForClaudeCodeCredential());
    }

    private void ClaudeAiRateLimitInfoButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no rate-limit message is set.
        if (!string.IsNullOrEmpty(_rateLimitInfoMessage))
        {
            MessageBox.Show(this, _rateLimitInfoMessage, "Info",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ClaudeAiRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks during a running Claude refresh are dropped rather than queued.
        if (_isClaudeRefreshing)
        {
            return;
        }

        RequestClaudeRefresh(
            allowTokenRefresh: true,
            invalidateCredentialCache: true,
            userTriggered: true);
    }

    /// <summary>
    /// Invalidates the cache, then captures the billing-rejection flag before the reset can clear
    /// it, because the evidence cleanup below depends on that earlier value. With nothing
    /// resettable, it only re-presents the current state.
    /// </summary>
    private void ClaudeUseAutoButton_Click(object sender, RoutedEventArgs e)
    {
        _claudeCredentialProvider.InvalidateCredentialCache();
        var hadJobRejectedClaudeCodeCredential = _claudeCredentialProvider
            .CanClearBillingStatusRejectionsForClaudeCodeCredential();
        if (!CanResetClaudeRejectedTokenStateForExplicitRecovery(_claudeCredentialProvider))
        {
            ApplyClaudeCurrentPresentation(ResolveClaudeConnectionState());
            return;
        }

        var updated = _settingsService.Current.Clone();
        updated.ClaudeServiceEnabled = true;
        updated.ClaudeAutoConnectSuppressed = false;
        // Settings are saved before any rejection state is touched, so a failed save leaves
        // rejections as they were.
        if (!TryUpdateSettings(updated))
            return;
        _claudeCredentialProvider.ClearBrowserlessRecoveryBlockForExplicitRenewal();
        // If nothing was cleared, the flow stops after re-presenting, even though the enabled
        // settings were already saved.
        if (!ResetClaudeRejectedTokenState(_claudeCredentialProvider))
        {
            ApplyClaudeCurrentPresentation(ResolveClaudeConnectionState());
            return;
        }
        if (hadJobRejectedClaudeCodeCredential)
            ClearClaudeBillingRecoveryEvidence();

        if (Application.Current is App app)
            app.UpdateClaudeServiceState();

        // Only the enabled flag and the source from the connection state are used here, to show
        // the idle connection UI before the refresh starts.
        var (idleEnabled, idleSource, _, _, _) = ResolveClaudeConnectionState();
        ApplyClaudeConnectionUi(idleEnabled, idleSource);
        RequestClaudeRefreshCore(
            allowTokenRefresh: true,
            invalidateCredentialCache: true,
            userTriggered: true,
            origin: ClaudeRefreshOrigin.UseAuto);
    }

    private void CodexUseAutoButton_Click(object sender, RoutedEventArgs e)
    {
        // Passes userTriggered false, unlike the disabled-refresh path, which passes true.
        RequestCodexEnableAndReconnect(userTriggered: false);
    }

    /// <summary>
    /// Acts only when Codex is disabled, auto-connect is not suppressed, and the local credential
    /// and auth metadata allow auto-connect. Returning true tells the caller a reconnect was
    /// requested.
    /// </summary>
    private bool TryStartCodexDisabledRefreshReconnect()
    {
        var settings = _settingsService.Current;
        if (settings.CodexServiceEnabled
            || settings.CodexAutoConnectSuppressed)
        {
            return false;
        }

        var credentialStatus = _codexCredentialProvider.InspectStatus();
        var metadata = _codexCredentialProvider.InspectAuthMetadata();
        if (!CodexConnectionState.CanAutoConnectFromLocalCredential(credentialStatus, metadata))
            return false;

        RequestCodexEnableAndReconnect(userTriggered: true);
        return true;
    }

    /// <summary>
    /// When enabling from the disabled state, the next queued app-server startup is suppressed
    /// before the settings save. A failed save undoes that suppression. A successful save cancels
    /// the queued startup, and the Reconnect refresh then handles the connection.
    /// </summary>
    private void RequestCodexEnableAndReconnect(bool userTriggered)
    {
        var enablementWasDisabled = !_settingsService.Current.CodexServiceEnabled;
        var app = Application.Current as App;
        if (enablementWasDisabled)
            app?.SuppressNextQueuedCodexAppServerStartup();

        var updated = _settingsService.Current.Clone();
        updated.CodexServiceEnabled = true;
        updated.CodexAutoConnectSuppressed = false;
        if (!TryUpdateSettings(updated))
        {
            if (enablementWasDisabled)
                app?.ClearNextQueuedCodexAppServerStartupSuppression();
            return;
        }

        if (enablementWasDisabled)
            app?.CancelQueuedCodexAppServerStartupForReconnect();

        RequestCodexRefresh(
            allowTokenRefresh: true,
            origin: CodexRefreshOrigin.Reconnect,
            userTriggered: userTriggered);
    }

    /// <summary>
    /// An async void handler cannot return its exception to a caller, so faults are recorded here.
    /// ConfigureAwait(true) keeps the continuation on the UI thread.
    /// </summary>
    private async void CodexSignInButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RunCodexSignInAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            RecordSettingsUiHandlerFault("CodexSignInFault", ex);
        }
    }

    /// <summary>
    /// Stamps a new operation version as the active sign-in. Any previous session is disposed
    /// before the new one is created. The await resumes on the UI thread, and every later step
    /// checks the version first, so a superseded or inapplicable run returns early and leaves the
    /// UI to the finally block.
    /// </summary>
    internal async Task RunCodexSignInAsync()
    {
        var operationVersion = BeginCodexOperationVersion();
        _activeCodexSignInOperationVersion = operationVersion;

        CodexSignInButton.IsEnabled = false;
        CodexSignInButton.Content = "Signing in...";
        ApplyCodexSignInInProgressRefreshButtonState();
        SetCodexAutoDetectStatusCore(Colors.Orange, "Waiting for browser sign-in...", false, operationVersion);

        try
        {
            _codexOAuthService?.Dispose();
            _codexOAuthService = CreateCodexSignInSession();
            var result = await _codexOAuthService.SignInAsync();

            if (!CanApplyCodexSignInResult(operationVersion))
                return;

            // On success the cache is invalidated so the new tokens are read. If the settings save
            // fails, the finally block still resets the sign-in UI.
            if (result.Success)
            {
                _codexCredentialProvider.InvalidateCache();
                var updated = _settingsService.Current.Clone();
                updated.CodexServiceEnabled = true;
                updated.CodexAutoConnectSuppressed = false;
                if (!TryUpdateSettings(updated))
                    return;
                if (Application.Current is App app)
                    app.UpdateCodexServiceState();
                CodexSignInButton.Visibility = Visibility.Collapsed;
                // Finalizes before requesting the refresh, so the active version is already null
                // and the refresh button is no longer forced into the in-progress state. The
                // finally block then sees the cleared version and skips a second reset.
                // allowTokenRefresh is false because sign-in has just produced fresh tokens.
                FinalizeCodexSignInUi(operationVersion);
                RequestCodexRefresh(
                    allowTokenRefresh: false,
                    origin: CodexRefreshOrigin.UserInitiated,
                    userTriggered: false);
            }
            else
            {
                SetCodexAutoDetectStatusCore(
                    Colors.Orange,
                    SanitizeSignInErrorMessage(result.ErrorMessage, "Sign-in failed. Please try again."),
                    false,
                    operationVersion);
                // The sign-in button reappears only if this operation may still update the UI.
                if (CanApplyCodexOperation(operationVersion))
                    CodexSignInButton.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            // Errors from a superseded or inapplicable run are dropped without any status change.
            if (CanApplyCodexSignInResult(operationVersion))
            {
                SetCodexAutoDetectStatusCore(
                    Colors.Orange,
                    SanitizeSignInErrorMessage($"Sign-in error: {ex.Message}", "Sign-in error. Please try again."),
                    false,
                    operationVersion);
            }
        }
        finally
        {
            // Resets the UI only while this run is still active; a newer sign-in owns the buttons
            // otherwise.
            if (CanFinalizeCodexSignInUi(operationVersion))
                FinalizeCodexSignInUi(operationVersion);
        }
    }

    private ISettingsWindowSignInSession CreateCodexSignInSession()
    {
        // An injected factory takes precedence; if it is absent or returns null, the default Codex
        // session is used.
        return _codexSignInSessionFactory?.Invoke() ?? new CodexSettingsWindowSignInSession();
    }

    /// <summary>
    /// Applying a result needs both the active version match and CanApplyCodexOperation.
    /// </summary>
    private bool CanApplyCodexSignInResult(long operationVersion)
    {
        return _activeCodexSignInOperationVersion == operationVersion && CanApplyCodexOperation(operationVersion);
    }

    /// <summary>
    /// Resetting the UI needs only the version match, so the buttons recover even when the result
    /// itself can no longer be applied.
    /// </summary>
    private bool CanFinalizeCodexSignInUi(long operationVersion)
    {
        return _activeCodexSignInOperationVersion == operationVersion;
    }

    private void FinalizeCodexSignInUi(long operationVersion)
    {
        // A mismatched version means another run owns the UI, so nothing is cleared.
        if (_activeCodexSignInOperationVersion != operationVersion)
            return;

        // The active version is cleared even while the window closes, but controls are left
        // untouched then.
        _activeCodexSignInOperationVersion = null;
        if (_isWindowClosingOrClosed)
            return;

        CodexSignInButton.IsEnabled = true;
        CodexSignInButton.Content = "Sign In";
        ApplyCodexExplicitRefreshButtonState();
    }

    /// <summary>
    /// Keeps only the trimmed first line. Example: "Sign-in error: timeout\r\n..." splits on '\n'
    /// to "Sign-in error: timeout\r", and Trim drops the '\r'. A null or blank first line yields
    /// the fallback.
    /// </summary>
    private static string SanitizeSignInErrorMessage(string? message, string fallbackMessage)
    {
        var firstLine = message?.Split('\n')[0].Trim();
        return string.IsNullOrWhiteSpace(firstLine) ? fallbackMessage : firstLine;
    }

    /// <summary>
    /// Sets both the active version and _isClaudeSigningIn, and resets the changed-credential flag
    /// at the start of each run. The finally block always calls FinalizeClaudeSignInUi, which is
    /// itself version-guarded, so a superseded run changes nothing there.
    /// </summary>
    internal async Task RunClaudeSignInAsync()
    {
        var operationVersion = BeginClaudeOperationVersion();
        _activeClaudeSignInOperationVersion = operationVersion;
        _isClaudeSigningIn = true;
        _claudeSignInChangedCredentialDetected = false;

        ClaudeSignInButton.IsEnabled = false;
        ClaudeSignInButton.Content = "Signing in...";
        ApplyClaudeSignInInProgressRefreshButtonState();
        SetClaudeTransientStatusCore("Orange", "Waiting for Claude Code sign-in...", operationVersion);

        try
        {
            _oauthService?.Dispose();
            // An injected factory takes precedence over the default session built on the
            // credential provider.
            _oauthService = _claudeSignInSessionFactory?.Invoke()
                ?? new ClaudeSettingsWindowSignInSession(_claudeCredentialProvider);
            var result = await _oauthService.SignInAsync();

            if (_activeClaudeSignInOperationVersion != operationVersion || !CanApplyClaudeOperation(operationVersion))
                return;

            // A set changed-credential flag counts as success even when the session result reports
            // failure.
            if (result.Success || _claudeSignInChangedCredentialDetected)
            {
                TryFinalizeClaudeSignInFromChangedCredentialProof(operationVersion);
            }
            else
            {
                SetClaudeTransientStatusCore(
                    "Orange",
                    SanitizeSignInErrorMessage(result.ErrorMessage, "Sign-in failed. Please try again."),
                    operationVersion);
            }
        }
        catch (Exception ex)
        {
            if (_activeClaudeSignInOperationVersion == operationVersion && CanApplyClaudeOperation(operationVersion))
            {
                SetClaudeTransientStatusCore(
                    "Orange",
                    SanitizeSignInErrorMessage($"Sign-in error: {ex.Message}", "Sign-in error. Please try again."),
                    operationVersion);
            }
        }
        finally
        {
            FinalizeClaudeSignInUi(operationVersion);
        }
    }

    /// <summary>
    /// Fails without side effects when sign-in is no longer running, the version has moved on, or
    /// the window is closing. A failed settings save also returns false, leaving the UI reset to
    /// the caller's finally block.
    /// </summary>
    private bool TryFinalizeClaudeSignInFromChangedCredentialProof(long operationVersion)
    {
        if (!_isClaudeSigningIn || _activeClaudeSignInOperationVersion != operationVersion || _isWindowClosingOrClosed)
            return false;

        _claudeCredentialProvider.InvalidateCredentialCache();
        var updated = _settingsService.Current.Clone();
        updated.ClaudeServiceEnabled = true;
        updated.ClaudeAutoConnectSuppressed = false;
        if (!TryUpdateSettings(updated))
            return false;

        // Finalizing first clears _isClaudeSigningIn, so the refresh button gets credential-based
        // state instead of the in-progress lock. The sign-in button is then collapsed after
        // finalize re-enables it.
        FinalizeClaudeSignInUi(operationVersion);
        ClaudeSignInButton.Visibility = Visibility.Collapsed;
        if (Application.Current is App app)
            app.UpdateClaudeServiceState();
        RequestClaudeRefresh(
            allowTokenRefresh: false,
            invalidateCredentialCache: true,
            userTriggered: false);
        return true;
    }

    /// <summary>
    /// Clears the version, the signing-in flag and the changed-credential flag together, so a later
    /// run starts clean. A mismatched version leaves everything to the run that owns it.
    /// </summary>
    private void FinalizeClaudeSignInUi(long operationVersion)
    {
        if (_activeClaudeSignInOperationVersion != operationVersion)
            return;

        _activeClaudeSignInOperationVersion = null;
        _isClaudeSigningIn = false;
        _claudeSignInChangedCredentialDetected = false;
        // During close only the state fields are reset; controls are not touched.
        if (_isWindowClosingOrClosed)
            return;

        ClaudeSignInButton.IsEnabled = true;
        ClaudeSignInButton.Content = "Sign In";
        UpdateClaudeCliHintVisibility();
        ApplyClaudeExplicitRefreshButtonState();
    }

    /// <summary>
    /// Same fault-recording wrapper as the Codex handler, keeping the continuation on the UI
    /// thread.
    /// </summary>
    private async void ClaudeSignInButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RunClaudeSignInAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            RecordSettingsUiHandlerFault("ClaudeSignInFault", ex);
        }
    }
}
