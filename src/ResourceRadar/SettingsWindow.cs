/*
 * Manages the settings window's startup registration, metric box list and the Claude and Codex
 * provider status checks. Startup registration is applied before settings are persisted, and a
 * rollback request built from the previous settings is kept in case saving fails. Provider
 * refreshes run as a queue: Request*Refresh checks guards, Queue*RefreshRequest merges flags and
 * origin into pending fields and bumps the shared operation counter, and TryStartPending* consumes
 * that state and launches one check. Async results are applied only while their captured operation
 * version still equals the counter. A disconnect boundary bumps the counter and clears pending
 * state, so in-flight results are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Security;

namespace ResourceRadar;

public partial class SettingsWindow
{
    /// <summary>
    /// Copies one immediately applied general setting from updated into a clone of the control
    /// baseline, then rebuilds the pending state against that baseline. All other baseline fields
    /// keep their previous values, so other edits still differ from it.
    /// </summary>
    private void RefreshImmediateGeneralSettingBaseline(
        ImmediateGeneralSettingsField field,
        AppSettings updated)
    {
        // Without a baseline there is nothing to adjust, and the pending state is left untouched.
        if (_controlBaselineSettings is null)
        {
            return;
        }

        var next = _controlBaselineSettings.Clone();
        // A field value outside these three cases leaves next equal to the unchanged clone.
        switch (field)
        {
            case ImmediateGeneralSettingsField.AlwaysOnTop:
                next.AlwaysOnTop = updated.AlwaysOnTop;
                break;
            case ImmediateGeneralSettingsField.StartWithWindows:
                next.StartWithWindows = updated.StartWithWindows;
                break;
            case ImmediateGeneralSettingsField.StartElevatedForHardwareSensors:
                next.StartElevatedForHardwareSensors = updated.StartElevatedForHardwareSensors;
                break;
        }

        _controlBaselineSettings = next;
        _pendingState = GetPendingState().WithRepresentedSettings(next);
    }

    /// <summary>
    /// Returns early when the hint element is null. The hint shows only when the apply failed and
    /// the result says the user disabled the startup task; a successful result, or any other
    /// failure, clears the text and collapses it.
    /// </summary>
    private void UpdateStartupTaskDisabledByUserHint(StartupRegistrationApplyResult result)
    {
        if (StartupTaskUnavailableHintText is null)
        {
            return;
        }

        var shouldShow = !result.Succeeded && result.StartupTaskDisabledByUser;
        StartupTaskUnavailableHintText.Text = shouldShow
            ? StartupTaskDisabledByUserHintText
            : string.Empty;
        StartupTaskUnavailableHintText.Visibility = shouldShow
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs before persisting and returns whether saving may continue. The rollback request is
    /// always built from the current settings, even when nothing is applied.
    /// rollbackStartupRegistration becomes true only after a successful apply, which is when the
    /// request is needed by TryRollbackStartupRegistrationAfterPersistFailure.
    /// </summary>
    private bool TryApplyStartupRegistrationChangeBeforePersist(
        AppSettings updated,
        out bool rollbackStartupRegistration,
        out StartupRegistrationRequest startupRegistrationRollbackRequest)
    {
        rollbackStartupRegistration = false;

        var previous = _settingsService.Current.Clone();
        startupRegistrationRollbackRequest = StartupRegistrationRequest.FromSettings(previous);

        // With no service or no relevant change, saving proceeds and no rollback is flagged.
        if (_startupRegistrationService is null || !RequiresStartupRegistrationApply(previous, updated))
        {
            return true;
        }

        try
        {
            // This is a synchronous call on the caller's thread, and it may raise an elevation
            // prompt.
            var result = _startupRegistrationService.Apply(
                StartupRegistrationRequest.FromSettings(updated),
                allowElevationPrompt: true);
            UpdateStartupTaskDisabledByUserHint(result);
            if (result.Succeeded)
            {
                rollbackStartupRegistration = true;
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            // An exception blocks the save just like a failed result, but the hint is not updated
            // because no result exists.
            return false;
        }
    }

    /// <summary>
    /// Reapply is needed when StartWithWindows flips, or when it stays on and the elevation flag
    /// changes. Example: previous (on, not elevated) and updated (on, elevated) gives true.
    /// Previous (off, not elevated) and updated (off, elevated) gives false.
    /// </summary>
    private static bool RequiresStartupRegistrationApply(AppSettings previous, AppSettings updated)
    {
        if (previous.StartWithWindows != updated.StartWithWindows)
        {
            return true;
        }

        return updated.StartWithWindows &&
            previous.StartElevatedForHardwareSensors != updated.StartElevatedForHardwareSensors;
    }

    /// <summary>
    /// Runs Apply on the thread pool and turns any exception into a failed result carrying its
    /// message, so awaiting the task does not throw from Apply. With no service, a completed
    /// success is returned. The service is read into a local first, so the task uses the instance
    /// present at the call.
    /// </summary>
    private Task<StartupRegistrationApplyResult> ApplyStartupRegistrationChangeAsync(
        StartupRegistrationRequest request)
    {
        var service = _startupRegistrationService;
        return service is null
            ? Task.FromResult(StartupRegistrationApplyResult.Success())
            : Task.Run(() =>
            {
                try
                {
                    return service.Apply(request, allowElevationPrompt: true);
                }
                catch (Exception ex)
                {
                    return StartupRegistrationApplyResult.Failed(ex.Message);
                }
            });
    }

    private static void WriteStartupRegistrationChangeFailureDebug(
        string message,
        StartupRegistrationApplyResult result)
    {
    }

    /// <summary>
    /// Best-effort restore: the result is discarded and exceptions are swallowed, so the caller
    /// cannot tell whether the rollback worked.
    /// </summary>
    private void TryRollbackStartupRegistrationAfterPersistFailure(
        StartupRegistrationRequest request)
    {
        if (_startupRegistrationService is null)
        {
            return;
        }

        try
        {
            _ = _startupRegistrationService.Apply(request, allowElevationPrompt: true).Succeeded;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Copies each shell item's visibility into settings. Items whose key TryParse rejects are
    /// skipped and leave their settings value unchanged.
    /// </summary>
    private void WriteMetricVisibilityControls(AppSettings settings)
    {
        foreach (var item in _settingsShellMetricItems)
        {
            if (!ResourceRadar.Toolbar.ToolbarMetricCatalog.TryParse(item.Key, out var metric))
            {
                continue;
            }

            ResourceRadar.Toolbar.ToolbarMetricCatalog.SetVisible(settings, metric, item.IsVisible);
        }
    }

    /// <summary>
    /// A null or empty shell list yields a new empty list instead of passing nothing to
    /// NormalizeMetricBoxOrder.
    /// </summary>
    private List<string> ReadSettingsShellMetricOrder()
    {
        if (_settingsShellMetricItems is null || _settingsShellMetricItems.Count == 0)
        {
            return new List<string>();
        }

        return AppSettings.NormalizeMetricBoxOrder(_settingsShellMetricItems.Select(item => item.Key));
    }

    /// <summary>
    /// Depth-first search that tests each child before descending into it, so the first match in
    /// that order wins. Names are compared ordinally and case-sensitively; a null source or no
    /// match gives null.
    /// </summary>
    private static T? FindVisualDescendantByName<T>(DependencyObject? source, string name)
        where T : FrameworkElement
    {
        if (source is null)
        {
            return null;
        }

        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(source);
        for (var i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(source, i);
            if (child is T typed && string.Equals(typed.Name, name, StringComparison.Ordinal))
            {
                return typed;
            }

            var nested = FindVisualDescendantByName<T>(child, name);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Both sequences are normalized first and then compared element by element with ordinal
    /// comparison, so order matters.
    /// </summary>
    private static bool MetricOrdersEqual(IEnumerable<string> first, IEnumerable<string> second)
    {
        return AppSettings.NormalizeMetricBoxOrder(first)
            .SequenceEqual(AppSettings.NormalizeMetricBoxOrder(second), StringComparer.Ordinal);
    }

    /// <summary>
    /// With three items: index 0 can only move down, index 1 both ways, and index 2 only up. A
    /// single item gets both moves disabled.
    /// </summary>
    private void UpdateSettingsShellMoveStates()
    {
        if (_settingsShellMetricItems is null)
        {
            return;
        }

        for (var index = 0; index < _settingsShellMetricItems.Count; index++)
        {
            _settingsShellMetricItems[index].IsMoveUpEnabled = index > 0;
            _settingsShellMetricItems[index].IsMoveDownEnabled = index < _settingsShellMetricItems.Count - 1;
        }
    }

    /// <summary>
    /// Returns false when no metric is visible. The warning box appears only when requested, so the
    /// same check can run silently.
    /// </summary>
    private bool EnsureAtLeastOneMetricVisible(AppSettings updated, bool showValidationMessage)
    {
        if (SettingsUi.SettingsMetricCatalog.HasAnyMetricVisible(updated))
        {
            return true;
        }

        if (showValidationMessage)
        {
            MessageBox.Show(
                this,
                "At least one metric box must stay visible.",
                "Resource Radar Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        return false;
    }

    /// <summary>
    /// Puts the Claude section into its "not checked" display and clears and collapses the expiry
    /// line. The timestamps come from the service when one is attached.
    /// </summary>
    private void InitializeClaudeAiStatus()
    {
        // When the service is null or returns null, the previously stored check time is kept.
        _lastClaudeCheckUtc = _claudeService?.GetLastCheckedUtc() ?? _lastClaudeCheckUtc;
        if (_claudeService is not null)
        {
            RememberClaudeServiceSuccessfulUpdateUtc(_claudeService.GetLastSuccessfulPollUtc());
        }

        ApplyClaudeConnectedActionState(false);
        UpdateClaudeStatusDetailText(ProviderStatusNotCheckedText);
        SetSettingsSummaryText(ClaudeCredentialInfoText!, ProviderAccountNotCheckedText);
        ClaudeCredentialInfoText!.TextWrapping = TextWrapping.Wrap;
        ClaudeCredentialInfoText.Visibility = Visibility.Visible;
        SetSettingsSummaryText(ClaudeAiPlanText!, ClaudeRefreshPresentationBuilder.BuildSettingsDataSourceText());
        ClaudeAiPlanText!.TextWrapping = TextWrapping.Wrap;
        ClaudeAiPlanText.Visibility = Visibility.Visible;
        ClaudeAiExpiryText!.Text = string.Empty;
        ClaudeAiExpiryText.Visibility = Visibility.Collapsed;
        UpdateClaudeTimestampTextCore(
            _lastClaudeCheckUtc,
            GetClaudeLastSuccessfulUpdateUtc());
    }

    /// <summary>
    /// Codex counterpart: the action state follows CodexServiceEnabled from the current settings,
    /// and the optional warning element is cleared only if it exists.
    /// </summary>
    private void InitializeCodexStatus()
    {
        ApplyCodexConfiguredActionState(_settingsService.Current.CodexServiceEnabled);
        UpdateCodexStatusDetailText(ProviderStatusNotCheckedText);
        SetSettingsSummaryText(CodexDetailText!, ProviderAccountNotCheckedText);
        CodexDetailText!.TextWrapping = TextWrapping.Wrap;
        CodexDetailText.Visibility = Visibility.Visible;
        CodexSourceText!.Text = string.Empty;
        CodexSourceText.Visibility = Visibility.Collapsed;
        UpdateCodexTimestampTextCore(
            _lastCodexCheckUtc,
            _lastCodexSuccessfulUpdateUtc);
        if (CodexAccountWarningText is not null)
        {
            CodexAccountWarningText.Text = string.Empty;
            CodexAccountWarningText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The normalized key is compared ordinally with "Claude" and "Codex"; any other key does
    /// nothing.
    /// </summary>
    private void QueueProviderStatusRefreshForMetric(string metricKey)
    {
        if (_isWindowClosingOrClosed)
        {
            return;
        }

        var normalized = AppSettings.NormalizeMetricKey(metricKey);
        if (string.Equals(normalized, "Claude", StringComparison.Ordinal))
        {
            QueueClaudeProviderStatusRefresh();
            return;
        }

        if (string.Equals(normalized, "Codex", StringComparison.Ordinal))
        {
            QueueCodexProviderStatusRefresh();
        }
    }

    private void QueueClaudeProviderStatusRefresh()
    {
        // At most one status read is queued at a time, and none starts while a full refresh or
        // sign-in is running.
        if (_isWindowClosingOrClosed ||
            _isClaudeProviderStatusRefreshQueued ||
            _isClaudeRefreshing ||
            _isClaudeSigningIn)
        {
            return;
        }

        _isClaudeProviderStatusRefreshQueued = true;
        // The version, service and enabled flag are captured now so the async result can be
        // checked against them when it returns.
        var operationVersion = Interlocked.Read(ref _claudeOperationVersion);
        var service = _claudeService;
        var serviceEnabled = _settingsService.Current.ClaudeServiceEnabled;
        _ = RefreshClaudeProviderStatusForSelectionAsync(operationVersion, service, serviceEnabled);
    }

    /// <summary>
    /// Reads the connection state off the UI thread, then resumes on the captured context. The
    /// result is applied only if the version is unchanged, the same service instance is attached
    /// and the Claude panel is visible; otherwise it is discarded.
    /// </summary>
    private async Task RefreshClaudeProviderStatusForSelectionAsync(
        long operationVersion,
        ClaudeUsageService? service,
        bool serviceEnabled)
    {
        try
        {
            var readResult = await Task.Run(() => ResolveClaudeConnectionState(serviceEnabled))
                .ConfigureAwait(true);
            if (!CanApplyClaudeOperation(operationVersion) ||
                !ReferenceEquals(_claudeService, service) ||
                !IsClaudePanelVisible())
            {
                return;
            }

            _lastClaudeCredentialStatus = readResult.Status;
            ApplyClaudeConnectionUiCore(
                readResult.IsConnected,
                readResult.ActiveSource,
                operationVersion,
                readResult.Status);
            ApplyClaudeCurrentPresentation(readResult, operationVersion);
        }
        catch (Exception ex)
        {
            // Failures are shown only under the same three conditions, so a stale read cannot
            // overwrite newer status.
            if (CanApplyClaudeOperation(operationVersion) &&
                ReferenceEquals(_claudeService, service) &&
                IsClaudePanelVisible())
            {
                SetClaudeTransientStatusCore(
                    "Red",
                    $"Claude status check failed: {ex.Message}",
                    operationVersion);
            }
        }
        finally
        {
            // Cleared in every outcome, so a later selection can queue another read.
            _isClaudeProviderStatusRefreshQueued = false;
        }
    }

    private void QueueCodexProviderStatusRefresh()
    {
        // Skipped while closing, while a read is already queued or while a full Codex refresh
        // runs.
        if (_isWindowClosingOrClosed || _isCodexProviderStatusRefreshQueued || _isCodexRefreshing)
        {
            return;
        }

        _isCodexProviderStatusRefreshQueued = true;
        var operationVersion = Interlocked.Read(ref _codexOperationVersion);
        _ = RefreshCodexProviderStatusForSelectionAsync(operationVersion);
    }

    private async Task RefreshCodexProviderStatusForSelectionAsync(long operationVersion)
    {
        try
        {
            // Read on the UI thread before Task.Run, and passed into the background read.
            var includeCleanupReport = IsCodexPanelVisible();
            var statusRead = await Task.Run(() => ReadCodexSettingsStatus(includeCleanupReport: includeCleanupReport))
                .ConfigureAwait(true);
            // The service compared here is the one returned by the read, not one captured earlier.
            if (!CanApplyCodexOperation(operationVersion) ||
                !ReferenceEquals(_codexService, statusRead.Service) ||
                !IsCodexPanelVisible())
            {
                return;
            }

            ApplyCodexStatusCore(statusRead, operationVersion);
        }
        catch (Exception ex)
        {
            // Unlike the success path, the error path does not check service identity.
            if (CanApplyCodexOperation(operationVersion) &&
                IsCodexPanelVisible())
            {
                SetCodexTransientStatusCore(
                    System.Windows.Media.Colors.Red,
                    $"Codex status check failed: {ex.Message}",
                    operationVersion: operationVersion);
            }
        }
        finally
        {
            _isCodexProviderStatusRefreshQueued = false;
        }
    }

    /// <summary>
    /// Stops while closing or while a Codex sign-in is active. A user-initiated request that
    /// TryAcceptCodexExplicitRefreshRequest rejects only updates the button state and lock timer
    /// and queues nothing.
    /// </summary>
    private void RequestCodexRefresh(
        bool allowTokenRefresh,
        CodexRefreshOrigin origin = CodexRefreshOrigin.UserInitiated,
        bool userTriggered = true)
    {
        if (_isWindowClosingOrClosed || _activeCodexSignInOperationVersion.HasValue)
        {
            return;
        }

        // Captured before any attach changes _codexService, so it records whether a service
        // existed at entry.
        var createdReadyService = _codexService is null;
        var app = Application.Current as App;
        var attachedFreshCodexService = false;
        if (app is not null && _codexService is null)
        {
            app.UpdateCodexServiceState();
            AttachCurrentCodexServiceFromApp(app);
            attachedFreshCodexService = true;
        }

        if (userTriggered &&
            origin == CodexRefreshOrigin.UserInitiated &&
            !TryAcceptCodexExplicitRefreshRequest())
        {
            ApplyCodexExplicitRefreshButtonState();
            UpdateRefreshButtonLockTimer();
            return;
        }

        InvalidateCodexReadPolicyState(createdReadyService);

        // Runs only when no attach happened above and _codexService is null at this point.
        if (_codexService is null && app is not null && !attachedFreshCodexService)
        {
            app.UpdateCodexServiceState();
            AttachCurrentCodexServiceFromApp(app);
        }

        // A reconnect first cancels the App's queued app-server startup, then queues its own
        // refresh.
        if (origin == CodexRefreshOrigin.Reconnect)
        {
            app?.CancelQueuedCodexAppServerStartupForReconnect();
        }

        QueueCodexRefreshRequest(allowTokenRefresh, origin);
        TryStartPendingCodexRefresh();
    }

    /// <summary>
    /// Replaces the service only when App returns a non-null, different instance.
    /// </summary>
    private void AttachCurrentCodexServiceFromApp(App app)
    {
        var service = app?.GetCurrentCodexUsageService(_settingsService);
        if (service is not null && !ReferenceEquals(_codexService, service))
        {
            SetCodexService(service);
        }
    }

    private void RequestClaudeRefresh(
        bool allowTokenRefresh,
        bool invalidateCredentialCache,
        bool userTriggered = true)
    {
        RequestClaudeRefreshCore(
            allowTokenRefresh,
            invalidateCredentialCache,
            userTriggered,
            ClaudeRefreshOrigin.UserInitiated);
    }

    /// <summary>
    /// Steps run in order: closing and sign-in guards, service-state update if none exists, the
    /// explicit-request check, optional credential cache invalidation, billing recovery
    /// preparation, another service-state update, and then queue and start.
    /// </summary>
    private void RequestClaudeRefreshCore(
        bool allowTokenRefresh,
        bool invalidateCredentialCache,
        bool userTriggered,
        ClaudeRefreshOrigin origin)
    {
        if (_isWindowClosingOrClosed)
        {
            return;
        }

        if (_isClaudeSigningIn)
        {
            return;
        }

        var app = Application.Current as App;
        if (_claudeService is null)
        {
            app?.UpdateClaudeServiceState();
        }

        if (userTriggered && !TryAcceptClaudeExplicitRefreshRequest())
        {
            ApplyClaudeExplicitRefreshButtonState();
            UpdateRefreshButtonLockTimer();
            return;
        }

        if (invalidateCredentialCache)
        {
            _claudeCredentialProvider.InvalidateCredentialCache();
        }

        TryPrepareClaudeExplicitBillingRecovery(origin, allowTokenRefresh);

        app?.UpdateClaudeServiceState();
        QueueClaudeRefreshRequest(allowTokenRefresh, origin);
        TryStartPendingClaudeRefresh();
    }

    /// <summary>
    /// Merges requests into one pending refresh. The token flag stays set until consumed. Visible
    /// origins set the force flag and always take over the origin. A background origin replaces it
    /// only when nothing is pending or the pending origin is not visible. Example: a user request
    /// followed by a background one keeps UserInitiated.
    /// </summary>
    private void QueueCodexRefreshRequest(
        bool allowTokenRefresh,
        CodexRefreshOrigin origin)
    {
        // While a refresh runs, background watcher requests are dropped completely and do not bump
        // the version.
        if (origin == CodexRefreshOrigin.BackgroundWatcher && _isCodexRefreshing)
        {
            return;
        }

        if (allowTokenRefresh)
        {
            _pendingCodexAllowTokenRefresh = true;
        }

        if (IsCodexVisibleRefreshOrigin(origin))
        {
            _pendingCodexVisibleRefreshRequest = true;
        }

        if (IsCodexVisibleRefreshOrigin(origin) ||
            _latestCodexRefreshRequestVersion == 0 ||
            !IsCodexVisibleRefreshOrigin(_pendingCodexRefreshOrigin))
        {
            _pendingCodexRefreshOrigin = origin;
        }

        // Bumping the shared counter also makes any in-flight operation's version stale.
        _latestCodexRefreshRequestVersion = Interlocked.Increment(ref _codexOperationVersion);
    }

    private static bool IsCodexVisibleRefreshOrigin(CodexRefreshOrigin origin)
        => origin is CodexRefreshOrigin.UserInitiated or CodexRefreshOrigin.Reconnect;

    /// <summary>
    /// The origin is kept only when an active refresh exists, a newer request is pending, that
    /// pending origin is not BackgroundWatcher and the new origin is BackgroundWatcher. Example:
    /// active 5, latest 7, pending UserInitiated, new BackgroundWatcher keeps UserInitiated.
    /// </summary>
    private void QueueClaudeRefreshRequest(
        bool allowTokenRefresh,
        ClaudeRefreshOrigin origin)
    {
        if (allowTokenRefresh)
        {
            _pendingClaudeAllowTokenRefresh = true;
        }

        var activeRequestVersion = Interlocked.Read(ref _activeClaudeRefreshRequestVersion);
        var latestRequestVersion = Interlocked.Read(ref _latestClaudeRefreshRequestVersion);
        if (activeRequestVersion == 0 ||
            latestRequestVersion <= activeRequestVersion ||
            _pendingClaudeRefreshOrigin == ClaudeRefreshOrigin.BackgroundWatcher ||
            origin != ClaudeRefreshOrigin.BackgroundWatcher)
        {
            _pendingClaudeRefreshOrigin = origin;
        }

        _latestClaudeRefreshRequestVersion = Interlocked.Increment(ref _claudeOperationVersion);
    }

    /// <summary>
    /// Starts at most one Codex check. The pending flags are consumed and the origin is reset
    /// before launching, so requests arriving during the check build up a fresh pending state.
    /// </summary>
    private void TryStartPendingCodexRefresh()
    {
        if (_isCodexRefreshing)
        {
            return;
        }

        var requestVersion = Interlocked.Read(ref _latestCodexRefreshRequestVersion);
        if (requestVersion == 0)
        {
            return;
        }

        // The latest request version stops matching when another operation version was begun after
        // queuing, and then the pending request is discarded.
        if (!CanApplyCodexOperation(requestVersion))
        {
            ClearPendingCodexRefreshRequestState();
            return;
        }

        var allowTokenRefresh = _pendingCodexAllowTokenRefresh;
        _pendingCodexAllowTokenRefresh = false;
        var forceRefreshRequested = _pendingCodexVisibleRefreshRequest;
        _pendingCodexVisibleRefreshRequest = false;
        var origin = _pendingCodexRefreshOrigin;
        _pendingCodexRefreshOrigin = CodexRefreshOrigin.UserInitiated;
        _ = CheckCodexStatusAsync(requestVersion, allowTokenRefresh, forceRefreshRequested, origin);
    }

    /// <summary>
    /// Claude counterpart of TryStartPendingCodexRefresh, without a force flag.
    /// </summary>
    private void TryStartPendingClaudeRefresh()
    {
        if (_isClaudeRefreshing)
        {
            return;
        }

        var requestVersion = Interlocked.Read(ref _latestClaudeRefreshRequestVersion);
        if (requestVersion == 0)
        {
            return;
        }

        if (!CanApplyClaudeOperation(requestVersion))
        {
            ClearPendingClaudeRefreshRequestState();
            return;
        }

        var allowTokenRefresh = _pendingClaudeAllowTokenRefresh;
        _pendingClaudeAllowTokenRefresh = false;
        var origin = _pendingClaudeRefreshOrigin;
        _pendingClaudeRefreshOrigin = ClaudeRefreshOrigin.UserInitiated;
        _ = CheckClaudeAiStatusAsync(requestVersion, allowTokenRefresh, origin);
    }

    /// <summary>
    /// Returns the new counter value; every version captured earlier now fails
    /// CanApplyCodexOperation.
    /// </summary>
    private long BeginCodexOperationVersion()
    {
        return Interlocked.Increment(ref _codexOperationVersion);
    }

    private long BeginClaudeOperationVersion()
    {
        return Interlocked.Increment(ref _claudeOperationVersion);
    }

    /// <summary>
    /// Invalidates in-flight Codex work, drops the sign-in marker so RequestCodexRefresh accepts
    /// requests again, and empties the queue.
    /// </summary>
    private void BeginCodexDisconnectOperationBoundary()
    {
        BeginCodexOperationVersion();
        _activeCodexSignInOperationVersion = null;
        ClearPendingCodexRefreshRequestState();
    }

    /// <summary>
    /// Besides invalidating and dequeuing, clears remembered evidence, the recovery result, the
    /// direct usage snapshot and auth status read state, so nothing from the old session is reused.
    /// </summary>
    private void BeginClaudeDisconnectOperationBoundary()
    {
        BeginClaudeOperationVersion();
        _claudeSignInChangedCredentialDetected = false;
        _activeClaudeSignInOperationVersion = null;
        ClearClaudeProviderEvidence();
        ClearAutomaticClaudeBrowserlessRecoveryResult();
        _lastClaudeDirectUsageSnapshot = default;
        ClearPendingClaudeRefreshRequestState();
        ClearClaudeAuthStatusReadState();
    }

    /// <summary>
    /// Setting the latest version to 0 makes TryStartPendingCodexRefresh return without starting
    /// anything.
    /// </summary>
    private void ClearPendingCodexRefreshRequestState()
    {
        _pendingCodexAllowTokenRefresh = false;
        _pendingCodexVisibleRefreshRequest = false;
        _pendingCodexRefreshOrigin = CodexRefreshOrigin.UserInitiated;
        Interlocked.Exchange(ref _latestCodexRefreshRequestVersion, 0);
    }

    /// <summary>
    /// Also resets the active request version and origin and the billing recovery validation flag.
    /// </summary>
    private void ClearPendingClaudeRefreshRequestState()
    {
        _pendingClaudeAllowTokenRefresh = false;
        _pendingClaudeRefreshOrigin = ClaudeRefreshOrigin.UserInitiated;
        _activeClaudeRefreshOrigin = ClaudeRefreshOrigin.UserInitiated;
        _pendingClaudeBillingRecoveryValidation = false;
        Interlocked.Exchange(ref _activeClaudeRefreshRequestVersion, 0);
        Interlocked.Exchange(ref _latestClaudeRefreshRequestVersion, 0);
    }

    private void ClearClaudeAuthStatusReadState()
    {
        ClearClaudeAuthStatusCache();
        _lastClaudeAuthStatusReadAttemptUtc = null;
        _lastClaudeAuthStatusReadAttemptIdentity = null;
    }

    private void ClearClaudeProviderEvidence()
    {
        _lastClaudeProviderEvidence = null;
        _lastClaudeProviderEvidenceScope = null;
    }

    /// <summary>
    /// Only evidence whose classifier result is "BillingStatus" is cleared; other evidence is kept.
    /// </summary>
    private void ClearRememberedClaudeBillingProviderEvidence()
    {
        if (_lastClaudeProviderEvidence is null ||
            !string.Equals(
                _lastClaudeProviderEvidence.ClassifierResult,
                "BillingStatus",
                StringComparison.Ordinal))
        {
            return;
        }

        ClearClaudeProviderEvidence();
    }

    /// <summary>
    /// Clears usage evidence and marks billing recovery as awaiting validation;
    /// ClearPendingClaudeRefreshRequestState resets that mark.
    /// </summary>
    private void ClearClaudeBillingRecoveryEvidence()
    {
        ClearClaudeProviderEvidence();
        _lastClaudeDirectUsageSnapshot = default;
        _claudeQuotaReadPathText = null;
        _pendingClaudeBillingRecoveryValidation = true;
    }

    /// <summary>
    /// Without a version, only the window state is checked. With one, it must equal the counter:
    /// captured 4 with counter 5 gives false.
    /// </summary>
    private bool CanApplyCodexOperation(long? operationVersion = null)
    {
        return !_isWindowClosingOrClosed &&
            (!operationVersion.HasValue ||
             operationVersion.Value == Interlocked.Read(ref _codexOperationVersion));
    }

    /// <summary>
    /// Calls without a version are also refused during a Claude sign-in; versioned calls rely on
    /// the version match alone.
    /// </summary>
    private bool CanApplyClaudeOperation(long? operationVersion = null)
    {
        return !_isWindowClosingOrClosed &&
            (operationVersion.HasValue || !_isClaudeSigningIn) &&
            (!operationVersion.HasValue ||
             operationVersion.Value == Interlocked.Read(ref _claudeOperationVersion));
    }

    /// <summary>
    /// True when a request newer than requestVersion was queued; after clearing, the latest version
    /// is 0, so this is false.
    /// </summary>
    private bool HasPendingCodexRefreshRequest(long requestVersion)
    {
        return Interlocked.Read(ref _latestCodexRefreshRequestVersion) > requestVersion;
    }

    private bool HasPendingClaudeRefreshRequest(long requestVersion)
    {
        return Interlocked.Read(ref _latestClaudeRefreshRequestVersion) > requestVersion;
    }
}
