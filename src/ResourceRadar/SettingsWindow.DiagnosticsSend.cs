/*
 * Works out Claude connection and recovery status strings for the settings window, applies the
 * current Claude presentation, and runs the diagnostics report copy, save and send actions.
 * Sending goes through SendDiagnosticsButton_Click, which validates the inputs, checks that a
 * reporter and an anonymous user id are present, and checks the cooldown. It then sets the busy
 * flag, awaits the reporter, and records either the acceptance time or a server retry-after delay.
 * ApplyDiagnosticsSendInputState reads that shared state to enable and label the send button. The
 * remaining cooldown is the largest of three sources: a persisted acceptance time, a local tick
 * count and the retry-after deadline. Copy, save and send all use the report text shown in the
 * summary box, and rebuild it only when the box is empty.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using LibreHardwareMonitor.Hardware;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Diagnostics;
using ResourceRadar.Security;
using Interop = System.Windows.Interop;

namespace ResourceRadar;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Turns the credential status and the button states into a short state key. The checks are
    /// ordered, so the first match wins. For example, a visible but disabled sign-in button while
    /// discovery is Stale yields "checkingClaudeCode".
    /// </summary>
    private string ResolveClaudeVisibleActionState(
        ClaudeCredentialStatus status,
        ClaudeCliDiscoverySnapshot cliSnapshot,
        bool signInVisible,
        bool signInEnabled,
        bool refreshVisible,
        bool refreshEnabled)
    {
        // "connected" comes first only when the token is valid and the last health check was
        // Healthy. A valid token with unhealthy credentials falls through to the button-based
        // checks.
        if (status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenValid &&
            _lastClaudeCredentialHealth == CredentialHealthKind.Healthy)
        {
            return "connected";
        }

        if (signInVisible)
        {
            // A disabled sign-in button means discovery is still pending only while the CLI
            // snapshot is in a checking state. Otherwise it means the action is unavailable.
            if (!signInEnabled && IsClaudeCliDiscoveryChecking(cliSnapshot))
            {
                return "checkingClaudeCode";
            }

            // A sign-in already in progress still reports "signInRequired", even though the button
            // is disabled while it runs.
            return signInEnabled || _isClaudeSigningIn ? "signInRequired" : "unavailable";
        }

        if (refreshVisible && refreshEnabled)
        {
            return "retryAvailable";
        }

        // Reached when neither sign-in nor an enabled refresh is visible, so the token kind alone
        // decides the key.
        return status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenValid ? "connected" : "unavailable";
    }

    /// <summary>
    /// NotChecked, Checking and Stale are all treated as discovery that has not settled yet.
    /// </summary>
    private static bool IsClaudeCliDiscoveryChecking(ClaudeCliDiscoverySnapshot snapshot)
    {
        return snapshot.State is ClaudeCliDiscoverySnapshotState.NotChecked
            or ClaudeCliDiscoverySnapshotState.Checking
            or ClaudeCliDiscoverySnapshotState.Stale;
    }

    /// <summary>
    /// Picks the recovery line for the diagnostics report. Text from the presentation wins, then a
    /// failed automatic recovery in the current scope. After that comes a success line refined by
    /// any quota read that followed the recovery. It returns null when no recovery applies.
    /// </summary>
    private string? ResolveClaudeDiagnosticRecoveryStatus(
        string? presentationRecoveryStatus,
        ClaudeCredentialStatus status,
        ClaudeUsageSnapshot snapshot,
        DateTime? lastQuotaAttemptUtc,
        DateTime? lastSuccessfulQuotaReadUtc)
    {
        if (!string.IsNullOrWhiteSpace(presentationRecoveryStatus))
        {
            return presentationRecoveryStatus;
        }

        // A failed recovery is reported only while its scope still matches the current status. The
        // builder creates the wording, and only its diagnostic field is used here.
        if (_lastAutomaticClaudeBrowserlessRecoveryResult is { } recoveryResult &&
            !recoveryResult.Success &&
            IsAutomaticClaudeBrowserlessRecoveryScopeCurrent(status))
        {
            return ClaudeRefreshPresentationBuilder.CreateBrowserlessRecoveryResultStatus(
                status,
                recoveryResult,
                _lastAutomaticClaudeBrowserlessRecoveryCompletedUtc,
                GetClaudeLastSuccessfulUpdateUtc()).DiagnosticRecoveryStatus;
        }

        // A success message needs a successful recovery, a completion time and a matching scope.
        // Missing any one of these gives null.
        if (!_lastAutomaticClaudeBrowserlessRecoverySucceeded ||
            !_lastAutomaticClaudeBrowserlessRecoveryCompletedUtc.HasValue ||
            !IsAutomaticClaudeBrowserlessRecoveryScopeCurrent(status))
        {
            return null;
        }

        var recoveryCompletedUtc = _lastAutomaticClaudeBrowserlessRecoveryCompletedUtc.Value;
        // A quota read counts only if it happened at or after the recovery finished. For example,
        // recovery at 10:00 and a successful read at 10:05 gives "quota read succeeded".
        if (lastSuccessfulQuotaReadUtc is { } successfulQuotaReadUtc &&
            successfulQuotaReadUtc >= recoveryCompletedUtc)
        {
            return "credential recovery succeeded; quota read succeeded";
        }

        // An attempt after the recovery that did not succeed is split into rate limited or failed.
        // An attempt with no error kind falls through to the plain success line.
        if (lastQuotaAttemptUtc is { } quotaAttemptUtc &&
            quotaAttemptUtc >= recoveryCompletedUtc)
        {
            if (snapshot.ErrorKind == ClaudeUsageErrorKind.RateLimited)
            {
                return "credential recovery succeeded; quota read rate limited";
            }

            if (!snapshot.IsAvailable && snapshot.ErrorKind != ClaudeUsageErrorKind.None)
            {
                return "credential recovery succeeded; quota read failed";
            }
        }

        return "credential recovery succeeded";
    }

    /// <summary>
    /// Uses the direct-read snapshot only when the path text on display still matches it. Otherwise
    /// it uses the service snapshot, falling back to the direct one when no service exists.
    /// </summary>
    private ClaudeUsageSnapshot GetClaudeDiagnosticUsageSnapshot()
    {
        return ShouldUseClaudeDirectUsageSnapshotForDiagnostics()
            ? _lastClaudeDirectUsageSnapshot
            : _claudeService?.GetSnapshot() ?? _lastClaudeDirectUsageSnapshot;
    }

    private bool ShouldUseClaudeDirectUsageSnapshotForDiagnostics()
    {
        // Snapshots read through a path other than the direct settings path are never preferred.
        if (!IsClaudeDirectSettingsReadPath(_lastClaudeDirectUsageSnapshot.QuotaReadPath))
        {
            return false;
        }

        // This rebuilds the path text the same way ApplyClaudeCurrentPresentation stores it, so an
        // ordinal match shows the displayed path came from this snapshot.
        var expectedText = ClaudeRefreshPresentationBuilder.BuildQuotaReadPathText(
            _lastClaudeDirectUsageSnapshot,
            explicitPath: null);
        return !string.IsNullOrWhiteSpace(expectedText) &&
            string.Equals(_claudeQuotaReadPathText, expectedText, StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps provider evidence only when it is the same object as the scoped evidence. Any other
    /// evidence is cleared on the returned snapshot, so the report does not show evidence from
    /// another scope.
    /// </summary>
    private static ClaudeUsageSnapshot ScopeClaudeDiagnosticSnapshotProviderEvidence(
        ClaudeUsageSnapshot snapshot,
        ClaudeProviderFailureEvidence scopedProviderEvidence)
    {
        if (snapshot.ProviderEvidence is null || ReferenceEquals(snapshot.ProviderEvidence, scopedProviderEvidence))
        {
            return snapshot;
        }

        snapshot.ProviderEvidence = null;
        return snapshot;
    }

    /// <summary>
    /// The version gate drops text from an operation that CanApplyClaudeOperation no longer
    /// accepts, so an older operation cannot overwrite a newer one's text.
    /// </summary>
    private void SetClaudeCurrentOperationText(string? operationText, long? operationVersion = null)
    {
        if (!CanApplyClaudeOperation(operationVersion))
        {
            return;
        }

        _claudeCurrentOperationText = NormalizeCurrentOperationText(operationText);
    }

    private void SetCodexCurrentOperationText(string? operationText, long? operationVersion = null)
    {
        if (!CanApplyCodexOperation(operationVersion))
        {
            return;
        }

        _codexCurrentOperationText = NormalizeCurrentOperationText(operationText);
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and other text is trimmed. For example, "
    /// Syncing  " becomes "Syncing".
    /// </summary>
    private static string? NormalizeCurrentOperationText(string? operationText)
    {
        return string.IsNullOrWhiteSpace(operationText)
            ? null
            : operationText.Trim();
    }

    /// <summary>
    /// Rebuilds the Claude presentation from the connection tuple. It chooses the service usage
    /// snapshot, a failed-recovery presentation or a plain credential-status presentation. The two
    /// non-service branches clear the cached direct snapshot and the path text, so diagnostics do
    /// not rely on them.
    /// </summary>
    private void ApplyClaudeCurrentPresentation(
        (
            bool Connected,
            CredentialSource ConnectedSource,
            CredentialSource AppliedSource,
            string? DesktopEmail,
            ClaudeCredentialStatus CliStatus) connection,
        long? operationVersion = null)
    {
        if (!CanApplyClaudeOperation(operationVersion))
        {
            return;
        }

        var serviceLastCheckedUtc = _claudeService?.GetLastCheckedUtc();
        // The service's last-checked time wins, and the cached value is used only when there is no
        // service or it reports none.
        var lastCheckedUtc = serviceLastCheckedUtc ?? _lastClaudeCheckUtc;
        var serviceLastSuccessfulUpdateUtc = _claudeService?.GetLastSuccessfulPollUtc();
        // The service's success time is remembered only when a service exists. The merged value is
        // then read back, so it includes the service time.
        if (_claudeService is not null)
        {
            RememberClaudeServiceSuccessfulUpdateUtc(serviceLastSuccessfulUpdateUtc);
        }

        var lastSuccessfulUpdateUtc = GetClaudeLastSuccessfulUpdateUtc();
        _lastClaudeCheckUtc = lastCheckedUtc;
        _lastClaudeCredentialStatus = connection.CliStatus;
        ApplyClaudeConnectedActionState(connection.Connected, operationVersion);
        // Without a service the snapshot is default, and the selection check below decides whether
        // that can be used.
        var snapshot = _claudeService?.GetSnapshot() ?? default;
        // The service snapshot is used only when a desktop email is known, the credential came
        // from the Claude Code file, and the selection rules accept the snapshot for this
        // connection state.
        var canUseServiceSnapshot = connection.DesktopEmail is not null &&
            connection.AppliedSource == CredentialSource.ClaudeCodeFile &&
            ClaudeServiceSnapshotSelection.CanUseSnapshot(
                snapshot,
                serviceLastSuccessfulUpdateUtc,
                connection.Connected);

        ClaudeRefreshPresentation presentation;
        if (canUseServiceSnapshot)
        {
            // Clearing the direct snapshot makes ShouldUseClaudeDirectUsageSnapshotForDiagnostics
            // return false, so diagnostics read the service snapshot instead.
            _lastClaudeDirectUsageSnapshot = default;
            var quotaReadPath = ResolveClaudeQuotaReadPath(snapshot, serviceSnapshotPath: true, quotaReadFollowsTokenRefresh: false);
            snapshot = snapshot with { QuotaReadPath = quotaReadPath };
            // The stored path text is what the diagnostics path later compares against when it
            // picks a snapshot.
            _claudeQuotaReadPathText = ClaudeRefreshPresentationBuilder.BuildQuotaReadPathText(
                snapshot,
                explicitPath: null);
            if (snapshot.ProviderEvidence is not null)
            {
                RememberClaudeProviderEvidence(snapshot.ProviderEvidence, connection.CliStatus);
            }

            presentation = ClaudeRefreshPresentationBuilder.CreateUsageSnapshot(
                snapshot,
                connection.AppliedSource,
                _settingsService.Current.ClaudeServiceEnabled,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc,
                _claudeService?.GetBackoffUntilUtc(),
                connection.CliStatus,
                connection.Connected);
        }
        else
        {
            if (TryCreateAutomaticClaudeBrowserlessRecoveryPresentation(
                connection.CliStatus,
                lastCheckedUtc,
                lastSuccessfulUpdateUtc,
                out var recoveryPresentation))
            {
                _lastClaudeDirectUsageSnapshot = default;
                _claudeQuotaReadPathText = null;
                presentation = recoveryPresentation;
            }
            else
            {
                _lastClaudeDirectUsageSnapshot = default;
                _claudeQuotaReadPathText = null;
                presentation = ClaudeRefreshPresentationBuilder.CreateCredentialStatus(
                    connection.CliStatus,
                    lastCheckedUtc,
                    lastSuccessfulUpdateUtc,
                    _settingsService.Current.ClaudeServiceEnabled);
            }
        }

        // Every branch ends here with the same operation version, so the gate applies to the final
        // UI update as well.
        ApplyClaudeRefreshPresentationCore(presentation, operationVersion);
    }

    /// <summary>
    /// Returns true with a presentation only for a failed automatic recovery that is still in
    /// scope, for an expired Claude Code file token.
    /// </summary>
    private bool TryCreateAutomaticClaudeBrowserlessRecoveryPresentation(
        ClaudeCredentialStatus status,
        DateTime? lastCheckedUtc,
        DateTime? lastSuccessfulUpdateUtc,
        out ClaudeRefreshPresentation presentation)
    {
        presentation = default;
        if (_lastAutomaticClaudeBrowserlessRecoveryResult is not { } recoveryResult ||
            recoveryResult.Success ||
            !IsAutomaticClaudeBrowserlessRecoveryScopeCurrent(status))
        {
            return false;
        }

        // Once the status is no longer an expired file token, the stored failure is cleared so it
        // stops affecting later presentations.
        if (status.Kind != ClaudeCredentialStatusKind.ClaudeCodeTokenExpired ||
            status.Source != CredentialSource.ClaudeCodeFile)
        {
            ClearAutomaticClaudeBrowserlessRecoveryResult();
            return false;
        }

        presentation = ClaudeRefreshPresentationBuilder.CreateBrowserlessRecoveryResultStatus(
            status,
            recoveryResult,
            lastCheckedUtc,
            lastSuccessfulUpdateUtc);
        return true;
    }

    /// <summary>
    /// Returns null for an empty path, a missing file, or any exception thrown while reading the
    /// timestamp.
    /// </summary>
    private static DateTime? GetCredentialFileLastWriteUtc(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        try
        {
            return File.Exists(path)
                ? File.GetLastWriteTimeUtc(path)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the last write time of .claude.json in the user profile folder.
    /// </summary>
    private static DateTime? GetClaudeDesktopMetadataLastWriteUtc()
    {
        return GetCredentialFileLastWriteUtc(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".claude.json"));
    }

    /// <summary>
    /// The dialog reports whether the clipboard write worked, so a failed copy is shown to the user
    /// rather than ignored.
    /// </summary>
    private void CopyDiagnosticsSummaryButton_Click(object sender, RoutedEventArgs e)
    {
        var reportText = GetDisplayedDiagnosticsReportTextOrRefresh();
        var copied = TrySetClipboardText(reportText);
        ShowDiagnosticCopyDialog(copied);
    }

    private void SaveDiagnosticsSummaryButton_Click(object sender, RoutedEventArgs e)
    {
        var reportText = GetDisplayedDiagnosticsReportTextOrRefresh();
        var diagnosticsClock = _diagnosticsClock ?? new DiagnosticsSystemClock();
        // The default file name uses the last report's generation time, or the current clock time
        // if no report was generated.
        var filePath = ShowDiagnosticsSaveDialog(
            DiagnosticsReportFileName.Create(_lastDiagnosticsReportGeneratedUtc ?? diagnosticsClock.UtcNow));
        // A cancelled dialog returns an empty path, and nothing is written.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            WriteDiagnosticsReportFile(filePath, reportText);
        }
        catch (Exception exception)
        {
            ShowSettingsFileErrorMessage("Failed to save diagnostics file: " + exception.Message);
        }
    }

    /// <summary>
    /// Text in the box dismisses the placeholder. An empty box shows it again only when focus is
    /// elsewhere, so clearing the text while typing does not bring it back.
    /// </summary>
    private void DiagnosticsSendInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (DiagnosticsUserMessageTextBox is not null)
        {
            if (!string.IsNullOrEmpty(DiagnosticsUserMessageTextBox.Text))
            {
                _diagnosticsUserMessagePlaceholderDismissed = true;
            }
            else if (!DiagnosticsUserMessageTextBox.IsKeyboardFocusWithin)
            {
                _diagnosticsUserMessagePlaceholderDismissed = false;
            }
        }

        RefreshDiagnosticsUserMessagePlaceholder();
        ApplyDiagnosticsSendInputState(showValidation: true);
    }

    /// <summary>
    /// Hides the placeholder on a click into an empty box, before the keyboard focus arrives.
    /// </summary>
    private void DiagnosticsUserMessageTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DiagnosticsUserMessageTextBox is null || !string.IsNullOrEmpty(DiagnosticsUserMessageTextBox.Text))
        {
            return;
        }

        _diagnosticsUserMessagePlaceholderDismissed = true;
        RefreshDiagnosticsUserMessagePlaceholder();
    }

    private void DiagnosticsUserMessageTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DiagnosticsUserMessageTextBox is not null && string.IsNullOrEmpty(DiagnosticsUserMessageTextBox.Text))
        {
            _diagnosticsUserMessagePlaceholderDismissed = false;
        }

        RefreshDiagnosticsUserMessagePlaceholder();
    }

    /// <summary>
    /// This is an async void handler. _isSendingDiagnostics blocks a second send while one is
    /// awaiting. The checks run in order: inputs, reporter, cooldown, then anonymous id.
    /// </summary>
    private async void SendDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSendingDiagnostics)
        {
            return;
        }

        if (!TryReadDiagnosticsSendInputs(out var replyEmail, out var userMessage, out var validationMessage))
        {
            SetDiagnosticsSendStatus(validationMessage, DiagnosticsSendStatusTone.Error);
            ApplyDiagnosticsSendInputState(showValidation: true);
            return;
        }

        if (_cloudDiagnosticsReporter is null)
        {
            SetDiagnosticsSendStatus(DiagnosticsSendUnavailableText, DiagnosticsSendStatusTone.Error);
            ApplyDiagnosticsSendInputState(showValidation: true);
            return;
        }

        // During a cooldown nothing is sent. The button state is refreshed so it shows the
        // countdown text.
        if (GetRemainingDiagnosticsSendCooldown() is not null)
        {
            ApplyDiagnosticsSendInputState(showValidation: false);
            UpdateRefreshButtonLockTimer();
            return;
        }

        if (_lastDiagnosticsReportAnonymousUserId is null)
        {
            SetDiagnosticsSendStatus(DiagnosticsSendUnavailableText, DiagnosticsSendStatusTone.Error);
            ApplyDiagnosticsSendInputState(showValidation: false);
            return;
        }

        // The busy flag is set before the await so a repeated click returns at the first guard.
        _isSendingDiagnostics = true;
        ApplyDiagnosticsSendInputState(showValidation: false);
        SetDiagnosticsSendStatus(DiagnosticsSendingText, DiagnosticsSendStatusTone.Neutral);
        UpdateRefreshButtonLockTimer();
        try
        {
            var reportText = GetDisplayedDiagnosticsReportTextOrRefresh();
            var diagnosticsClock = _diagnosticsClock ?? new DiagnosticsSystemClock();
            // ConfigureAwait(true) resumes on the UI thread, which the status and button updates
            // below need. Without a send token source the request cannot be cancelled.
            var result = await _cloudDiagnosticsReporter.SendDiagnosticsAsync(
                new CloudDiagnosticsSendRequest(
                    reportText,
                    userMessage,
                    replyEmail,
                    DiagnosticsTimestamp.NormalizeUtc(_lastDiagnosticsReportGeneratedUtc ?? diagnosticsClock.UtcNow),
                    _lastDiagnosticsReportAnonymousUserId.Value),
                _cloudDiagnosticsSendCts?.Token ?? CancellationToken.None).ConfigureAwait(true);
            // Success starts the local cooldown from now. A failure with a retry-after hint sets
            // the retry-after deadline instead.
            if (result.Succeeded)
            {
                RecordDiagnosticsAcceptedAtUtc(DiagnosticsTimestamp.NormalizeUtc((_diagnosticsClock ?? new DiagnosticsSystemClock()).UtcNow));
            }
            else if (result.RetryAfter is { } retryAfter)
            {
                SetDiagnosticsRetryAfter(retryAfter);
            }

            SetDiagnosticsSendStatus(
                FormatDiagnosticsSendResult(result),
                result.Succeeded ? DiagnosticsSendStatusTone.Success : DiagnosticsSendStatusTone.Error);
        }
        catch (OperationCanceledException) when (_cloudDiagnosticsSendCts?.IsCancellationRequested == true)
        {
        }
        catch (Exception exception)
        {
            // The status text is set only if the window can still take UI updates after the await.
            // The fault is recorded either way.
            if (CanApplySettingsWindowUiAfterAwait())
            {
                SetDiagnosticsSendStatus(
                    DiagnosticsSendFailedText,
                    DiagnosticsSendStatusTone.Error);
            }

            RecordSettingsUiHandlerFault("DiagnosticsSendFault", exception);
        }
        finally
        {
            // Runs on every exit path, clearing the busy flag and refreshing the button and its
            // lock timer.
            _isSendingDiagnostics = false;
            ApplyDiagnosticsSendInputState(showValidation: false);
            UpdateRefreshButtonLockTimer();
        }
    }

    /// <summary>
    /// The button is enabled only when no send is running, no cooldown remains, a reporter exists
    /// and an anonymous id is known. Its label shows busy text, the mm:ss countdown, or idle text,
    /// in that order of precedence.
    /// </summary>
    private void ApplyDiagnosticsSendInputState(bool showValidation)
    {
        if (SendDiagnosticsButton is not null)
        {
            var cooldownRemaining = GetRemainingDiagnosticsSendCooldown();
            SendDiagnosticsButton.IsEnabled = !_isSendingDiagnostics &&
                cooldownRemaining is null &&
                _cloudDiagnosticsReporter is not null &&
                _lastDiagnosticsReportAnonymousUserId is not null;
            SendDiagnosticsButton.Content = _isSendingDiagnostics
                ? DiagnosticsSendButtonBusyText
                : cooldownRemaining is { } remaining
                    ? "Available in " + FormatRemainingCooldown(remaining)
                : DiagnosticsSendButtonIdleText;
            ApplyExplicitRefreshButtonToolTip(
                SendDiagnosticsButton,
                cooldownRemaining is null
                    ? _lastDiagnosticsReportAnonymousUserId is null
                        ? "Diagnostics sending is unavailable until anonymous user identity is available."
                        : null
                    : "Diagnostics sending is locked by the Settings cooldown.");
        }

        // The validation is re-run only for its message, and the parsed values are discarded.
        var sendInputsValid = TryReadDiagnosticsSendInputs(
            out _,
            out _,
            out var validationMessage);
        ApplyDiagnosticsMessageValidationState(showValidation);
        // With validation shown, valid input clears the status line, which also removes any
        // earlier send result.
        if (showValidation && DiagnosticsSendStatusTextBlock is not null)
        {
            SetDiagnosticsSendStatus(
                sendInputsValid ? string.Empty : validationMessage,
                sendInputsValid ? DiagnosticsSendStatusTone.Neutral : DiagnosticsSendStatusTone.Error);
        }
    }

    /// <summary>
    /// The email is trimmed but the message is not. The message is checked first, so when both are
    /// invalid the message error is reported.
    /// </summary>
    private bool TryReadDiagnosticsSendInputs(
        out string replyEmail,
        out string userMessage,
        out string validationMessage)
    {
        replyEmail = (DiagnosticsReplyEmailTextBox?.Text ?? string.Empty).Trim();
        userMessage = DiagnosticsUserMessageTextBox?.Text ?? string.Empty;
        validationMessage = string.Empty;

        if (!CloudReportingInputValidation.IsValidUserMessage(userMessage))
        {
            validationMessage = DiagnosticsSendInvalidMessageText;
            return false;
        }

        if (!CloudReportingInputValidation.IsValidReplyEmail(replyEmail))
        {
            validationMessage = DiagnosticsSendInvalidEmailText;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stores the acceptance time for this window, a tick count for the monotonic local cooldown,
    /// and passes the time to the optional recorder for persistence.
    /// </summary>
    private void RecordDiagnosticsAcceptedAtUtc(DateTime acceptedAtUtc)
    {
        var normalizedAtUtc = DiagnosticsTimestamp.NormalizeUtc(acceptedAtUtc);
        _lastDiagnosticsAcceptedAtUtcInWindow = normalizedAtUtc;
        _diagnosticsSendAcceptedTickCount64 = Environment.TickCount64;
        _cloudDiagnosticsAcceptedAtUtcRecorder?.Invoke(normalizedAtUtc);
    }

    private void RecordSettingsUiHandlerFault(string code, Exception exception)
    {
        (Application.Current as App)?.RecordDiagnosticsEvent(
            DiagnosticsEventLevel.Warning,
            "SettingsUi",
            code,
            "Settings UI action failed (" + exception.GetType().Name + ").");
    }

    /// <summary>
    /// A zero or negative delay is ignored. For example, a 90 s hint sets the deadline to the
    /// current clock time plus 90 s.
    /// </summary>
    private void SetDiagnosticsRetryAfter(TimeSpan retryAfter)
    {
        if (retryAfter <= TimeSpan.Zero)
        {
            return;
        }

        var acceptedAtUtc = DiagnosticsTimestamp.NormalizeUtc((_diagnosticsClock ?? new DiagnosticsSystemClock()).UtcNow);
        _diagnosticsSendCooldownUntilUtc = acceptedAtUtc + retryAfter;
    }

    private TimeSpan? GetRemainingDiagnosticsSendCooldown()
    {
        return MaxRemainingCooldown(
            GetRemainingPersistedDiagnosticsSendCooldown(),
            GetRemainingLocalCooldown(
                Environment.TickCount64,
                _diagnosticsSendAcceptedTickCount64,
                DiagnosticsSendCooldown),
            GetRemainingWorkerDiagnosticsSendCooldown());
    }

    /// <summary>
    /// The acceptance time from this window takes precedence over the one stored in the reporting
    /// identity. For example, with a 300 s cooldown and acceptance 120 s ago, 180 s remain.
    /// </summary>
    private TimeSpan? GetRemainingPersistedDiagnosticsSendCooldown()
    {
        var acceptedAtUtc = _lastDiagnosticsAcceptedAtUtcInWindow ??
            (_lastDiagnosticsReportCloudReportingIdentity ??
                GetDiagnosticsCloudReportingInstallIdentity()).LastDiagnosticsAcceptedAtUtc;
        if (acceptedAtUtc is null)
        {
            return null;
        }

        var nowUtc = DiagnosticsTimestamp.NormalizeUtc((_diagnosticsClock ?? new DiagnosticsSystemClock()).UtcNow);
        var normalizedAcceptedAtUtc = DiagnosticsTimestamp.NormalizeUtc(acceptedAtUtc.Value);
        var remaining = DiagnosticsSendCooldown - (nowUtc - normalizedAcceptedAtUtc);
        // An elapsed or negative remainder counts as no cooldown.
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    private TimeSpan? GetRemainingWorkerDiagnosticsSendCooldown()
    {
        if (_diagnosticsSendCooldownUntilUtc is null)
        {
            return null;
        }

        var nowUtc = DiagnosticsTimestamp.NormalizeUtc((_diagnosticsClock ?? new DiagnosticsSystemClock()).UtcNow);
        var remaining = DiagnosticsTimestamp.NormalizeUtc(_diagnosticsSendCooldownUntilUtc.Value) - nowUtc;
        // An expired deadline is cleared here, so later checks skip the clock read.
        if (remaining <= TimeSpan.Zero)
        {
            _diagnosticsSendCooldownUntilUtc = null;
            return null;
        }

        return remaining;
    }

    /// <summary>
    /// Null entries are ignored. If every value is null the result is null, meaning no cooldown.
    /// </summary>
    private static TimeSpan? MaxRemainingCooldown(params TimeSpan?[] values)
    {
        TimeSpan? max = null;
        foreach (var value in values)
        {
            if (value is { } nonNullValue && (max is null || nonNullValue > max.Value))
            {
                max = nonNullValue;
            }
        }

        return max;
    }

    /// <summary>
    /// Rounds up to whole seconds with a minimum of one and formats the result as mm:ss. For
    /// example, 61.2 s becomes 62 and shows as "01:02", and 0.3 s shows as "00:01".
    /// </summary>
    private static string FormatRemainingCooldown(TimeSpan remaining)
    {
        var seconds = Math.Ceiling(remaining.TotalSeconds);
        if (seconds < 1)
        {
            seconds = 1;
        }

        var wholeSeconds = (int)seconds;
        var minutes = wholeSeconds / 60;
        var remainingSeconds = wholeSeconds % 60;
        return $"{minutes:00}:{remainingSeconds:00}";
    }

    private static string FormatDiagnosticsSendResult(CloudDiagnosticsSendResult result)
    {
        // A failure without a message of its own falls back to the generic failure text.
        if (!result.Succeeded)
        {
            return string.IsNullOrWhiteSpace(result.Message)
                ? DiagnosticsSendFailedText
                : result.Message;
        }

        // The report id is appended only when the server returned one.
        return string.IsNullOrWhiteSpace(result.ReportId)
            ? "Diagnostics sent."
            : "Diagnostics sent. Report ID: " + result.ReportId;
    }

    private void SetDiagnosticsSendStatus(
        string message,
        DiagnosticsSendStatusTone tone = DiagnosticsSendStatusTone.Neutral)
    {
        if (DiagnosticsSendStatusTextBlock is null)
        {
            return;
        }

        DiagnosticsSendStatusTextBlock.Text = message;
        // An empty or whitespace message collapses the status line so it takes up no space.
        DiagnosticsSendStatusTextBlock.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
        DiagnosticsSendStatusTextBlock.Foreground = ResolveDiagnosticsSendStatusBrush(tone);
        DiagnosticsSendStatusTextBlock.FontWeight = tone == DiagnosticsSendStatusTone.Neutral
            ? FontWeights.Normal
            : FontWeights.SemiBold;
    }

    /// <summary>
    /// Success and error use fixed colours. Neutral uses the themed muted brush, or a light grey
    /// when the resource is missing.
    /// </summary>
    private Brush ResolveDiagnosticsSendStatusBrush(DiagnosticsSendStatusTone tone)
    {
        return tone switch
        {
            DiagnosticsSendStatusTone.Success => new SolidColorBrush(SettingsStatusSuccessColor),
            DiagnosticsSendStatusTone.Error => new SolidColorBrush(SettingsStatusErrorColor),
            _ => TryFindResource("SettingsMutedTextBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(200, 200, 200)),
        };
    }

    private void ApplyDiagnosticsMessageValidationState(bool showValidation)
    {
        if (DiagnosticsUserMessageTextBox is null)
        {
            return;
        }

        // The red border appears only while validation is shown. ClearValue returns the border to
        // its style-defined brush.
        if (showValidation &&
            !CloudReportingInputValidation.IsValidUserMessage(DiagnosticsUserMessageTextBox.Text))
        {
            DiagnosticsUserMessageTextBox.BorderBrush = new SolidColorBrush(SettingsStatusErrorColor);
            return;
        }

        DiagnosticsUserMessageTextBox.ClearValue(Control.BorderBrushProperty);
    }

    private void RefreshDiagnosticsUserMessagePlaceholder()
    {
        if (DiagnosticsUserMessagePlaceholderTextBlock is null || DiagnosticsUserMessageTextBox is null)
        {
            return;
        }

        // The placeholder is visible only when the box is empty and the user has not dismissed it.
        DiagnosticsUserMessagePlaceholderTextBlock.Visibility =
            string.IsNullOrEmpty(DiagnosticsUserMessageTextBox.Text) && !_diagnosticsUserMessagePlaceholderDismissed
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// The text on display is preferred, so copy, save and send deliver exactly what the user sees.
    /// </summary>
    private string GetDisplayedDiagnosticsReportTextOrRefresh()
    {
        if (DiagnosticsSummaryTextBox is not null && !string.IsNullOrWhiteSpace(DiagnosticsSummaryTextBox.Text))
        {
            return DiagnosticsSummaryTextBox.Text;
        }

        return RefreshDisplayedDiagnosticsReportText();
    }

    /// <summary>
    /// The probe mode flag is set only for this build and restored in finally, even if building the
    /// report throws.
    /// </summary>
    private string RefreshDisplayedDiagnosticsReportText(bool nonBlockingHardwareProbe = false)
    {
        var previousProbeMode = _diagnosticsHardwareTemperatureSupportProbeNonBlocking;
        _diagnosticsHardwareTemperatureSupportProbeNonBlocking = nonBlockingHardwareProbe;
        string reportText;
        try
        {
            reportText = BuildDiagnosticsModalReportText();
        }
        finally
        {
            _diagnosticsHardwareTemperatureSupportProbeNonBlocking = previousProbeMode;
        }

        if (DiagnosticsSummaryTextBox is not null)
        {
            // The report is written into the box and read back from it, so the return value
            // matches what the box holds.
            DiagnosticsSummaryTextBox.Text = reportText;
            return DiagnosticsSummaryTextBox.Text;
        }

        return reportText;
    }

    /// <summary>
    /// A test override replaces the clipboard when it is set. Otherwise any clipboard exception
    /// returns false instead of propagating.
    /// </summary>
    private bool TrySetClipboardText(string text)
    {
        if (_diagnosticClipboardOverride is not null)
        {
            return _diagnosticClipboardOverride(text);
        }

        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
