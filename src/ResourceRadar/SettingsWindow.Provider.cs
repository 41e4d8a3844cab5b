/*
 * Refreshes the Codex provider status in the settings window and renders it. CheckCodexStatusAsync
 * reads a usage snapshot off the UI thread, can refresh a saved token or restart the app-server to
 * align auth, re-reads the snapshot after each of those, and ends with the credential auto-detect
 * check. Each step that touches the UI first asks CanApplyCodexOperation(requestVersion), so a
 * request that has been superseded stops applying its results. ReadCodexSettingsStatus gathers
 * credential, service, startup and cleanup state into one record. BuildCodexSettingsPresentation
 * merges timestamps and read outcomes, and ApplyCodexStatusCore stores the result in fields and
 * pushes it to the controls. The _isCodexRefreshing flag admits one check at a time, and
 * FinalizeCodexRefreshRequest releases it.
 */
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Toolbar;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace ResourceRadar
{
    public partial class SettingsWindow
    {
        /// <summary>
        /// Runs one full status check for requestVersion. allowTokenRefresh enables both the
        /// saved-token refresh and the silent app-server alignment. updateVisibleTimestamp controls
        /// whether the start time is shown and restored on failure. origin picks the busy wording
        /// and allows snapshot reuse on reconnect.
        /// </summary>
        private async Task CheckCodexStatusAsync(
            long requestVersion,
            bool allowTokenRefresh = false,
            bool updateVisibleTimestamp = true,
            CodexRefreshOrigin origin = CodexRefreshOrigin.UserInitiated)
        {
            // This early return sits outside the try, so the finally does not run. A check that is
            // already running keeps ownership of _isCodexRefreshing and of the button state.
            if (_isCodexRefreshing || !CanApplyCodexOperation(requestVersion)) return;
            // Set before the first await, so a re-entrant call made while this check is suspended
            // is rejected by the guard above. Only FinalizeCodexRefreshRequest clears it.
            _isCodexRefreshing = true;
            if (updateVisibleTimestamp)
            {
                // Stamped at the start, so the visible check time advances even if the check later
                // throws. HandleCodexStatusCheckException redraws the timestamp from this same
                // field.
                _lastCodexCheckUtc = DateTime.UtcNow;
                UpdateCodexTimestampTextCore(_lastCodexCheckUtc, operationVersion: requestVersion);
            }
            SetCodexRefreshButtonState(
                true,
                GetCodexRefreshBusyText(origin),
                GetCodexRefreshButtonBusyText(origin));
            try
            {
                SetCodexTransientStatusCore(
                    Colors.Gray,
                    GetCodexRefreshStatusText(origin),
                    operationVersion: requestVersion);
                // Checked again before any background work. Every return inside the try still
                // passes through the finally, which clears the refreshing flag.
                if (!CanApplyCodexOperation(requestVersion)) return;

                // Run service check on background thread to avoid blocking UI.
                var usageSnapshot = origin == CodexRefreshOrigin.Reconnect &&
                    TryReuseCodexReconnectQuotaSnapshot(requestVersion, out var reusableSnapshot)
                    ? reusableSnapshot
                    : await Task.Run(() => RefreshCodexUsageSnapshot(origin)).ConfigureAwait(true);
                // A Reconnect request reuses a stored quota snapshot when
                // TryReuseCodexReconnectQuotaSnapshot provides one. Otherwise
                // RefreshCodexUsageSnapshot runs on the thread pool, and ConfigureAwait(true)
                // resumes here on the dispatcher, so the UI calls below run on the UI thread.
                if (!CanApplyCodexOperation(requestVersion)) return;
                // The first snapshot is applied before any token work, so the panel reflects it
                // even if the token path below returns early.
                UpdateCodexStatusCore(usageSnapshot, requestVersion);
                // Status is inspected after the snapshot is applied, and the token refresh is
                // attempted only when the caller allowed it and the status says a saved refresh
                // token is usable.
                var status = _codexCredentialProvider.InspectStatus();
                if (allowTokenRefresh && CodexConnectionState.CanUseSavedRefreshToken(status))
                {
                    SetCodexRefreshButtonState(
                        true,
                        "Refreshing token...",
                        GetCodexRefreshButtonBusyText(origin));
                    SetCodexTransientStatusCore(
                        Colors.Orange,
                        "Refreshing saved Codex token...",
                        operationVersion: requestVersion);

                    // The delegate is copied to a local so the background lambda calls the
                    // instance read here. If it is null, refreshed stays false and the failure
                    // branch runs.
                    var tokenRefreshFunc = _codexTokenRefreshFunc;
                    bool refreshed = false;
                    if (tokenRefreshFunc != null)
                    {
                        // No cancellation is passed; a stale result is dropped by the version
                        // check afterwards instead. The inner ConfigureAwait(false) keeps the
                        // delegate's continuation off the dispatcher, and the outer
                        // ConfigureAwait(true) returns to it.
                        refreshed = await Task.Run(async () =>
                            await tokenRefreshFunc(CancellationToken.None).ConfigureAwait(false))
                            .ConfigureAwait(true);
                    }

                    // Records the thread and dispatcher access at the point where this
                    // continuation resumed after the token refresh.
                    ObserveCodexRefreshCheckpoint(
                        CodexRefreshCheckpoint.CheckCodexStatusContinuationResumedOnDispatcher);
                    if (!CanApplyCodexOperation(requestVersion)) return;
                    // On failure the first snapshot is re-applied, and the retryable failure text
                    // is shown only if the saved refresh token still looks usable. Either way the
                    // method returns, which skips alignment and the credential check.
                    if (!refreshed)
                    {
                        var failureStatus =
                            _codexCredentialProvider.InspectStatus();
                        UpdateCodexStatusCore(usageSnapshot, requestVersion);
                        if (CodexConnectionState.CanUseSavedRefreshToken(failureStatus))
                        {
                            SetCodexAutoDetectStatusCore(
                                Colors.Orange,
                                CodexSettingsStatusFormatter
                                    .BuildRetryableRefreshFailureStatusText(),
                                operationVersion: requestVersion);
                        }

                        return;
                    }

                    // After a successful refresh, the running App updates its Codex service state
                    // before usage is read again. This is skipped when Application.Current is not
                    // an App.
                    if (System.Windows.Application.Current is App refreshSuccessApp)
                    {
                        refreshSuccessApp.UpdateCodexServiceState();
                    }

                    // Puts the origin-specific busy text back in place of the token-specific
                    // wording that was set before the refresh.
                    SetCodexRefreshButtonState(
                        true,
                        GetCodexRefreshBusyText(origin),
                        GetCodexRefreshButtonBusyText(origin));
                    SetCodexTransientStatusCore(
                        Colors.Gray,
                        GetCodexRefreshStatusText(origin),
                        operationVersion: requestVersion);
                    ObserveCodexRefreshCheckpoint(
                        CodexRefreshCheckpoint
                            .SecondRefreshCodexUsageSnapshotStarted);
                    // The second read passes a reason string and replaces usageSnapshot. Alignment
                    // and the credential check below then work from the post-refresh data.
                    usageSnapshot =
                        await Task.Run(() => RefreshCodexUsageSnapshot(
                            origin,
                            "Codex app-server rateLimits read after token refresh")).ConfigureAwait(true);
                    ObserveCodexRefreshCheckpoint(
                        CodexRefreshCheckpoint
                            .SecondRefreshCodexUsageSnapshotCompleted);
                    if (!CanApplyCodexOperation(requestVersion)) return;
                    UpdateCodexStatusCore(usageSnapshot, requestVersion);
                }

                // Status is read again because the token refresh above may have changed it since
                // the first inspection.
                status = _codexCredentialProvider.InspectStatus();
                // An injected delegate wins over the App. The result is null when neither is
                // available.
                var startupState = _getCodexAppServerStartupState?.Invoke()
                    ?? (System.Windows.Application.Current as App)
                    ?.GetCodexAppServerStartupState();
                // Silent alignment needs all three: the caller's permission, the service setting
                // turned on, and ShouldAttemptSilentAlignment agreeing given the status, auth
                // metadata, usage state and startup state.
                if (allowTokenRefresh && _settingsService.Current.CodexServiceEnabled
                    && ShouldAttemptSilentAlignment(status, _codexCredentialProvider.InspectAuthMetadata(),
                        _codexCredentialProvider.GetAuthoritativeUsageState(), startupState))
                {
                    SetCodexRefreshButtonState(
                        true,
                        "Aligning account...",
                        GetCodexRefreshButtonBusyText(origin));
                    SetCodexTransientStatusCore(
                        Colors.Gray,
                        "Aligning active Codex auth with app-server...",
                        operationVersion: requestVersion);
                    // When Application.Current is not an App, the restart and re-read are skipped.
                    // The busy text stays "Aligning account..." until RunCodexCredentialCheckAsync
                    // replaces it.
                    if (System.Windows.Application.Current is App alignApp)
                    {
                        await Task.Run(() =>
                        {
                            // The restart runs on the thread pool so the dispatcher is not blocked
                            // while it runs.
                            alignApp.RestartCodexAppServer();
                        }).ConfigureAwait(true);
                        // Incremented before the version check, so a restart is counted even when
                        // its result is discarded. The count appears in diagnostics as
                        // AppServerRestartCount.
                        _codexRestartCount++;
                        if (!CanApplyCodexOperation(requestVersion)) return;
                        SetCodexRefreshButtonState(
                            true,
                            GetCodexRefreshBusyText(origin),
                            GetCodexRefreshButtonBusyText(origin));
                        SetCodexTransientStatusCore(
                            Colors.Gray,
                            GetCodexRefreshStatusText(origin),
                            operationVersion: requestVersion);
                        usageSnapshot = await Task.Run(() => RefreshCodexUsageSnapshot(
                            origin,
                            "Codex app-server rateLimits read after app-server alignment")).ConfigureAwait(true);
                        if (!CanApplyCodexOperation(requestVersion)) return;
                        UpdateCodexStatusCore(usageSnapshot, requestVersion);
                    }
                }

                // Every path that did not return early ends here, passing the latest snapshot held
                // in usageSnapshot.
                await RunCodexCredentialCheckAsync(
                    usageSnapshot,
                    requestVersion,
                    origin).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Exceptions from any step land here, including those thrown inside Task.Run and
                // rethrown at the await.
                HandleCodexStatusCheckException(
                    ex,
                    requestVersion,
                    updateVisibleTimestamp);
            }
            finally
            {
                // Runs on every exit from the try, including the early returns on a stale version.
                FinalizeCodexRefreshRequest(requestVersion);
            }
        }

        /// <summary>
        /// Runs the auto-detect credential check against the given snapshot. Its result is shown
        /// only when the Codex service is disabled and the request is still current.
        /// </summary>
        private async Task RunCodexCredentialCheckAsync(
            CodexUsageSnapshot usageSnapshot,
            long requestVersion,
            CodexRefreshOrigin origin)
        {
            bool serviceEnabled = _settingsService.Current.CodexServiceEnabled;
            SetCodexRefreshButtonState(
                true,
                "Checking credentials...",
                GetCodexRefreshButtonBusyText(origin));
            // The gray "checking" message is written only when the service is disabled, which
            // matches the only case in which the result below is displayed.
            if (!serviceEnabled)
            {
                SetCodexTransientStatusCore(
                    Colors.Gray,
                    "Checking saved Codex credentials...",
                    operationVersion: requestVersion);
            }

            ObserveCodexRefreshCheckpoint(
                CodexRefreshCheckpoint.CodexAutoDetectCheckStarted);
            // The check runs even when the service is enabled. In that case its result is awaited
            // but not shown, so the service presentation already applied stays in place.
            var result = await _codexAutoDetectStatusChecker.CheckAsync(
                usageSnapshot,
                serviceEnabled,
                CancellationToken.None).ConfigureAwait(true);
            ObserveCodexRefreshCheckpoint(
                CodexRefreshCheckpoint.CodexAutoDetectCheckCompleted);
            if (!CanApplyCodexOperation(requestVersion)) return;
            if (serviceEnabled) return;
            SetCodexAutoDetectStatusCore(
                ResolveCodexAutoDetectStatusColor(result.Tone),
                result.StatusText,
                result.ShowUseAutoButton,
                requestVersion);
        }

        /// <summary>
        /// Shows the exception message in red and restores the timestamp from _lastCodexCheckUtc,
        /// but only when requestVersion is still current. A stale request leaves the UI untouched.
        /// </summary>
        private void HandleCodexStatusCheckException(
            Exception ex,
            long requestVersion,
            bool updateVisibleTimestamp)
        {
            if (CanApplyCodexOperation(requestVersion))
            {
                SetCodexAutoDetectStatusCore(
                    Colors.Red,
                    "Check failed: " + ex.Message,
                    operationVersion: requestVersion);
                if (updateVisibleTimestamp)
                    UpdateCodexTimestampTextCore(
                        _lastCodexCheckUtc,
                        operationVersion: requestVersion);
            }
        }

        /// <summary>
        /// Ends a check. Pending work is read before the flag is cleared, and the flag is cleared
        /// before TryStartPendingCodexRefresh. Without that order, the next check would be rejected
        /// by the _isCodexRefreshing guard in CheckCodexStatusAsync.
        /// </summary>
        private void FinalizeCodexRefreshRequest(long requestVersion)
        {
            ObserveCodexRefreshCheckpoint(
                CodexRefreshCheckpoint.CheckCodexStatusFinallyEntered);
            var hasPendingRetryNow = HasPendingCodexRefreshRequest(requestVersion);
            _isCodexRefreshing = false;
            // The button is reset only when nothing is pending and this request is current. When a
            // retry is pending, the button stays busy for it.
            if (!hasPendingRetryNow && CanApplyCodexOperation(requestVersion))
            {
                SetCodexRefreshButtonState(false);
                ObserveCodexRefreshCheckpoint(
                    CodexRefreshCheckpoint.RefreshButtonResetApplied);
            }

            if (hasPendingRetryNow)
            {
                TryStartPendingCodexRefresh();
            }
        }

        /// <summary>
        /// Reports a checkpoint to the optional observer with the UTC time, the managed thread id,
        /// and whether the caller has dispatcher access. The application dispatcher is preferred;
        /// without an Application, the window's own Dispatcher is asked. Any exception from that
        /// fallback counts as off-dispatcher.
        /// </summary>
        private void ObserveCodexRefreshCheckpoint(CodexRefreshCheckpoint checkpoint)
        {
            var onDispatcher = false;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                onDispatcher = dispatcher.CheckAccess();
            }
            else
            {
                try
                {
                    onDispatcher = Dispatcher.CheckAccess();
                }
                catch
                {
                    onDispatcher = false;
                }
            }

            _codexRefreshCheckpointObserver?.Invoke(new CodexRefreshCheckpointEvent(
                checkpoint,
                DateTime.UtcNow,
                Environment.CurrentManagedThreadId,
                onDispatcher));
        }

        /// <summary>
        /// Unversioned entry point; it passes no operation version to UpdateCodexStatusCore.
        /// </summary>
        private void UpdateCodexStatus(CodexUsageSnapshot? usageSnapshotOverride = null)
        {
            UpdateCodexStatusCore(usageSnapshotOverride);
        }

        /// <summary>
        /// Reads and applies status. The cleanup report is included when a forced inspection is
        /// pending or the Codex panel is visible, which avoids the file inspection otherwise. The
        /// version is checked both before and after the read.
        /// </summary>
        private void UpdateCodexStatusCore(
            CodexUsageSnapshot? usageSnapshotOverride,
            long? operationVersion = null)
        {
            if (!CanApplyCodexOperation(operationVersion)) return;
            var includeCleanupReport =
                _forceNextCodexCleanupInspection || IsCodexPanelVisible();
            var statusRead =
                ReadCodexSettingsStatus(usageSnapshotOverride, includeCleanupReport);
            if (!CanApplyCodexOperation(operationVersion)) return;
            ApplyCodexStatusCore(statusRead, operationVersion);
        }

        /// <summary>
        /// Collects everything the presentation needs into one CodexSettingsStatusRead.
        /// _codexService is read once into a local so every service call below uses the same
        /// instance.
        /// </summary>
        private CodexSettingsStatusRead ReadCodexSettingsStatus(
            CodexUsageSnapshot? usageSnapshotOverride = null,
            bool includeCleanupReport = false)
        {
            var service = _codexService;
            var credentialStatus = _codexCredentialProvider.InspectStatus();
            // An override snapshot replaces the read from the service; the service is queried only
            // when no override is given.
            var usageSnapshot = usageSnapshotOverride ?? ReadCodexSettingsSnapshotFromService(service);
            // The service's last-checked time is dropped when no credential is present, so it does
            // not feed the merged check time.
            var serviceLastCheckedUtc = CodexConnectionState.HasCredential(credentialStatus)
                ? service?.GetLastCheckedUtc()
                : null;
            // With no service, the outcome is the default value, and the last successful refresh
            // time is null.
            var outcome = service?.GetLastAuthoritativeReadOutcome() ?? default;
            var serviceLastSuccessfulRefreshUtc = service?.GetLastSuccessfulRefreshUtc();
            var startupState = _getCodexAppServerStartupState?.Invoke()
                ?? (System.Windows.Application.Current
                    as App)
                ?.GetCodexAppServerStartupState();
            var authMetadata = _codexCredentialProvider.InspectAuthMetadata();
            var authoritativeUsageState = _codexCredentialProvider
                .GetAuthoritativeUsageState();
            // The cleanup report is produced only on request; otherwise it stays null and
            // ApplyCodexStatusCore skips applying it.
            var cleanupReport = includeCleanupReport
                ? (CodexStateFileCleanupReport?)ReadCodexStateCleanupReport()
                : null;
            return new CodexSettingsStatusRead(
                service,
                credentialStatus,
                usageSnapshot,
                serviceLastCheckedUtc,
                outcome,
                serviceLastSuccessfulRefreshUtc,
                startupState,
                authMetadata,
                authoritativeUsageState,
                cleanupReport);
        }

        /// <summary>
        /// Applies a status read. The credential status and snapshot are stored in fields before
        /// the second version check, so they are updated even when that check returns before any
        /// controls change.
        /// </summary>
        private void ApplyCodexStatusCore(
            CodexSettingsStatusRead statusRead,
            long? operationVersion)
        {
            if (!CanApplyCodexOperation(operationVersion)) return;
            var presentationRead = BuildCodexSettingsPresentation(statusRead);
            var credentialStatus = presentationRead.CredentialStatus;
            _lastCodexCredentialStatus = credentialStatus;
            var usageSnapshot = presentationRead.UsageSnapshot;
            _lastCodexUsageSnapshot = usageSnapshot;
            var presentation = presentationRead.Presentation;
            var resolvedLastCheckedUtc = presentationRead.ResolvedLastCheckedUtc;
            var resolvedLastSuccessfulUpdateUtc = presentationRead.ResolvedLastSuccessfulUpdateUtc;
            if (!CanApplyCodexOperation(operationVersion)) return;
            // Updates the reconnect reuse state from this snapshot, the authoritative usage state
            // and outcome, and the resolved success time.
            UpdateCodexReconnectReusableQuotaSnapshotState(
                usageSnapshot,
                statusRead.AuthoritativeUsageState,
                statusRead.AuthoritativeReadOutcome,
                resolvedLastSuccessfulUpdateUtc);
            // These resolved values feed the next BuildCodexSettingsPresentation call as inputs,
            // alongside the service and snapshot times.
            _lastCodexCheckUtc = resolvedLastCheckedUtc;
            _lastCodexSuccessfulUpdateUtc = resolvedLastSuccessfulUpdateUtc;
            ApplyCodexRefreshPresentationCore(
                presentation,
                usageSnapshot,
                statusRead.AuthMetadata,
                statusRead.AuthoritativeUsageState,
                credentialStatus,
                operationVersion);
            // Kept so later diagnostics can use the latest detail text from the presentation.
            _codexDiagnosticDetail = presentation.DiagnosticDetail;
            UpdateCodexMetadataText(
                CodexUsageFreshnessFormatter.BuildSettingsTimestampText(
                    presentation.Result.LastCheckedUtc,
                    presentation.Result.LastSuccessfulUpdateUtc),
                operationVersion);
            RefreshCodexDisplayModeCardPreviewsIfSelected();
            // The forced-inspection flag is cleared only when a report was actually read and
            // applied. A read without a report leaves it set for the next pass.
            if (statusRead.CleanupReport is { } cleanupReport)
            {
                _forceNextCodexCleanupInspection = false;
                ApplyCodexStateCleanupReport(cleanupReport, operationVersion);
            }
        }

        /// <summary>
        /// Refreshes the display-mode card previews only when the Codex metric is the selected
        /// item.
        /// </summary>
        private void RefreshCodexDisplayModeCardPreviewsIfSelected()
        {
            var selectedItem = GetSelectedSettingsShellMetricItem();
            if (selectedItem?.MetricKey == ToolbarMetricKey.Codex)
            {
                RefreshDisplayModeCardPreviews(selectedItem);
            }
        }

        /// <summary>
        /// Turns a status read into presentation inputs. When
        /// ShouldClearCodexSuccessfulUpdateTimestamp is true, the window's own check time is left
        /// out of the merge, and the success time becomes null outright. Without a credential, the
        /// rate-limit observation time is also left out.
        /// </summary>
        private CodexSettingsPresentationRead BuildCodexSettingsPresentation(
            CodexSettingsStatusRead statusRead)
        {
            var credentialStatus = statusRead.CredentialStatus;
            var usageSnapshot = statusRead.UsageSnapshot;
            var rateLimitUpdateUtc = CodexConnectionState.HasCredential(credentialStatus)
                ? usageSnapshot.RateLimitsObservedAtUtc
                : null;
            var clearStaleAccountTimestamp = ShouldClearCodexSuccessfulUpdateTimestamp(
                usageSnapshot,
                credentialStatus);
            var lastCheckedUtc = clearStaleAccountTimestamp
                ? null
                : _lastCodexCheckUtc;
            var resolvedLastCheckedUtc = GetMostRecentUtc(
                lastCheckedUtc,
                statusRead.ServiceLastCheckedUtc,
                rateLimitUpdateUtc);
            // The success time is merged from the snapshot, the service and the previously stored
            // field, unless the stale-account case cleared it above.
            var resolvedUsageSnapshotSuccessUtc = ResolveCodexSuccessfulUpdateUtc(usageSnapshot);
            var resolvedLastSuccessfulUpdateUtc = clearStaleAccountTimestamp
                ? null
                : GetMostRecentUtc(
                    resolvedUsageSnapshotSuccessUtc,
                    statusRead.ServiceLastSuccessfulRefreshUtc,
                    _lastCodexSuccessfulUpdateUtc);
            // The outcome is passed to the builder only when
            // ShouldSurfaceCodexAuthoritativeReadOutcome agrees; otherwise the default is passed.
            // The diagnostic fields below still use the raw outcome.
            var presentedAuthoritativeReadOutcome =
                ShouldSurfaceCodexAuthoritativeReadOutcome(
                    usageSnapshot,
                    credentialStatus,
                    statusRead.AuthoritativeReadOutcome)
                    ? statusRead.AuthoritativeReadOutcome
                    : default;
            // Example: if no read was attempted, both the attempt time and the attempt success are
            // null (unknown). If a read was attempted and produced no snapshot, success is false
            // and the time is CompletedAtUtc.
            var lastQuotaAttemptUtc = statusRead.AuthoritativeReadOutcome.Attempted
                ? statusRead.AuthoritativeReadOutcome.CompletedAtUtc
                : (DateTime?)null;
            var lastQuotaAttemptSucceeded = statusRead.AuthoritativeReadOutcome.Attempted
                ? statusRead.AuthoritativeReadOutcome.ProducedUsageSnapshot
                : (bool?)null;
            var lastQuotaAttemptError = statusRead.AuthoritativeReadOutcome.HasFailure
                ? CodexUsageFreshnessFormatter.BuildAuthoritativeReadFailureText(
                    statusRead.AuthoritativeReadOutcome)
                : null;
            // The read path text is shown only when a read was attempted or the snapshot holds
            // usage data. If neither is true, it is null.
            var quotaReadPath = statusRead.AuthoritativeReadOutcome.Attempted
                || usageSnapshot.HasUsageData
                    ? _codexQuotaReadPathText
                    : null;

            var diagnosticContext = new CodexSettingsDiagnosticContext
            {
                AuthMetadata = statusRead.AuthMetadata,
                AuthoritativeUsageState = statusRead.AuthoritativeUsageState,
                AppServerStartupState = statusRead.AppServerStartupState,
                AppServerRestartCount = _codexRestartCount,
                AccountDataCheckUtc = resolvedLastCheckedUtc,
                LastQuotaAttemptUtc = lastQuotaAttemptUtc,
                LastQuotaAttemptSucceeded = lastQuotaAttemptSucceeded,
                LastQuotaAttemptError = lastQuotaAttemptError,
                LastSuccessfulQuotaReadUtc = resolvedLastSuccessfulUpdateUtc,
                CurrentOperation = _codexCurrentOperationText,
                QuotaReadPath = quotaReadPath
            };

            // The builder receives the merged times, the filtered outcome and the diagnostic
            // context, and produces the presentation that ApplyCodexStatusCore renders.
            var presentation = CodexRefreshPresentationBuilder.Build(
                credentialStatus,
                usageSnapshot,
                _settingsService.Current.CodexServiceEnabled,
                resolvedLastCheckedUtc,
                resolvedLastSuccessfulUpdateUtc,
                presentedAuthoritativeReadOutcome,
                diagnosticContext);

            return new CodexSettingsPresentationRead(
                credentialStatus,
                usageSnapshot,
                resolvedLastCheckedUtc,
                resolvedLastSuccessfulUpdateUtc,
                presentation);
        }

        /// <summary>
        /// The button content and the automation name follow isStrictConnected together, so a
        /// screen reader announces the same state that is shown. The visibility follows
        /// showConfiguredPanel alone.
        /// </summary>
        private void ApplyCodexConfiguredActionState(
            bool showConfiguredPanel,
            bool isStrictConnected = false)
        {
            CodexHeaderDisconnectButton.Content = isStrictConnected
                ? CodexConnectedActionText
                : CodexConfiguredActionText;
            System.Windows.Automation.AutomationProperties.SetName(
                CodexHeaderDisconnectButton,
                isStrictConnected
                    ? CodexConnectedActionAutomationName
                    : CodexConfiguredActionAutomationName);
            CodexHeaderDisconnectButton.Visibility =
                showConfiguredPanel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the header status from the presentation. Its detail text serves as the detail
        /// label and as the reference for removing duplicate warnings.
        /// </summary>
        private void ApplyCodexAutoDetectPresentation(
            CodexRefreshPresentation presentation,
            CodexUsageSnapshot usageSnapshot,
            CodexAuthMetadataSnapshot authMetadata,
            CodexAppServerAuthoritativeUsageState runtimeState,
            CodexCredentialStatus credentialStatus)
        {
            var statusPresentation = presentation.StatusPresentation;
            var headerStatus = CodexRefreshPresentationBuilder
                .BuildSettingsStatusPresentation(presentation);
            ApplyCodexProviderHeaderStatus(headerStatus);

            UpdateCodexStatusDetailText(headerStatus.DetailStatusText);
            ApplyCodexSummaryRowsCore(
                statusPresentation,
                usageSnapshot,
                authMetadata,
                runtimeState,
                credentialStatus,
                presentation.ShowConfiguredPanel,
                headerStatus.DetailStatusText);
        }

        /// <summary>
        /// Fills the account, data-source and warning rows. The warning row combines the hint with
        /// account text, after removing duplicates.
        /// </summary>
        private void ApplyCodexSummaryRowsCore(
            CodexSettingsStatusPresentation presentation,
            CodexUsageSnapshot usageSnapshot,
            CodexAuthMetadataSnapshot authMetadata,
            CodexAppServerAuthoritativeUsageState runtimeState,
            CodexCredentialStatus credentialStatus,
            bool showConfiguredPanel,
            string detailStatusText)
        {
            UpdateCodexDetailText(CodexSettingsStatusFormatter.BuildSettingsAccountText(
                runtimeState,
                usageSnapshot,
                authMetadata));
            UpdateCodexSourceText(CodexSettingsStatusFormatter.BuildSettingsDataSourceText());
            UpdateCodexWarningText(BuildCodexVisibleWarningText(
                presentation.HintText,
                showConfiguredPanel,
                detailStatusText,
                BuildCodexAccountDisplayText(credentialStatus, authMetadata, runtimeState)));
        }

        /// <summary>
        /// Merges the provider warning with trimmed account text. If there is no provider warning,
        /// only the account text is returned (or null). Duplicates collapse to the provider text.
        /// Example: provider "P" and account "  A  " that do not overlap give "P", a newline, then
        /// "A".
        /// </summary>
        private static string? BuildCodexVisibleWarningText(
            string? hintText,
            bool showConfiguredPanel,
            string? detailStatusText,
            string? accountWarningText)
        {
            var providerWarningText = BuildCodexProviderWarningText(
                hintText,
                showConfiguredPanel,
                detailStatusText);
            var normalizedAccountWarningText = string.IsNullOrWhiteSpace(accountWarningText)
                ? null
                : accountWarningText.Trim();

            if (providerWarningText == null)
            {
                return normalizedAccountWarningText;
            }

            if (normalizedAccountWarningText == null ||
                IsDuplicateProviderSummaryText(providerWarningText, normalizedAccountWarningText))
            {
                return providerWarningText;
            }

            return providerWarningText + Environment.NewLine + normalizedAccountWarningText;
        }

        /// <summary>
        /// Returns null when the panel is hidden, when the hint is blank, or when the hint repeats
        /// the detail status; otherwise the hint is returned with the settings warning prefix
        /// ensured.
        /// </summary>
        private static string? BuildCodexProviderWarningText(
            string? hintText,
            bool showConfiguredPanel,
            string? detailStatusText)
        {
            if (!showConfiguredPanel || string.IsNullOrWhiteSpace(hintText))
            {
                return null;
            }

            if (IsDuplicateProviderSummaryText(hintText, detailStatusText))
            {
                return null;
            }

            return EnsureSettingsWarningPrefix(hintText);
        }

        /// <summary>
        /// Treats two texts as duplicates when either contains the other, ignoring case, after the
        /// warning label is stripped. For example, "Token expired" and "token expired. Reconnect."
        /// count as duplicates. A blank value on either side never does.
        /// </summary>
        private static bool IsDuplicateProviderSummaryText(string? value, string? otherValue)
        {
            var normalizedValue = NormalizeProviderSummaryComparisonText(value);
            var normalizedOtherValue = NormalizeProviderSummaryComparisonText(otherValue);
            if (normalizedValue == null || normalizedOtherValue == null)
            {
                return false;
            }

            return normalizedValue.Contains(
                       normalizedOtherValue,
                       StringComparison.OrdinalIgnoreCase) ||
                   normalizedOtherValue.Contains(
                       normalizedValue,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the text and strips one leading SettingsWarningLabel. A text that is blank, or
        /// that holds only the label, becomes null.
        /// </summary>
        private static string? NormalizeProviderSummaryComparisonText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var text = value.Trim();
            if (text.StartsWith(SettingsWarningLabel, StringComparison.OrdinalIgnoreCase))
            {
                text = text[SettingsWarningLabel.Length..].Trim();
            }

            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// If the control is null, nothing happens. The control is emptied and collapsed first, so
        /// blank input leaves it hidden instead of showing text from an earlier status.
        /// </summary>
        private void UpdateCodexDetailText(string? detailText)
        {
            if (CodexDetailText == null) return;

            CodexDetailText.Text = string.Empty;
            CodexDetailText.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(detailText)) return;
            SetSettingsSummaryText(CodexDetailText, detailText!);
            CodexDetailText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Follows the same clear-then-show pattern as UpdateCodexDetailText, for the source line.
        /// </summary>
        private void UpdateCodexSourceText(string? sourceText)
        {
            if (CodexSourceText == null) return;

            CodexSourceText.Text = string.Empty;
            CodexSourceText.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(sourceText)) return;
            SetSettingsSummaryText(CodexSourceText, sourceText!);
            CodexSourceText.Visibility = Visibility.Visible;
        }

        private void RefreshCodexStateCleanupUi()
        {
            RefreshCodexStateCleanupUiCore();
        }

        /// <summary>
        /// A null panel compares unequal to Visible, so it returns false.
        /// </summary>
        private bool IsCodexPanelVisible()
        {
            return CodexPanel?.Visibility == Visibility.Visible;
        }

        private bool IsClaudePanelVisible()
        {
            return ClaudeAiPanel?.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Does nothing for a stale version, or when neither cleanup control exists, so the
        /// file-system inspection is skipped when it has nowhere to show.
        /// </summary>
        private void RefreshCodexStateCleanupUiCore(long? operationVersion = null)
        {
            if (!CanApplyCodexOperation(operationVersion)) return;
            if (CodexStateCleanupText == null && CodexStateCleanupButton == null) return;

            var report = ReadCodexStateCleanupReport();
            ApplyCodexStateCleanupReport(report, operationVersion);
        }

        /// <summary>
        /// An override delegate, when set, replaces the planner. Otherwise the planner inspects the
        /// resolved root path at the current UTC time.
        /// </summary>
        private CodexStateFileCleanupReport ReadCodexStateCleanupReport()
        {
            return _codexStateCleanupReportOverride != null
                ? _codexStateCleanupReportOverride()
                : CodexStateFileCleanupPlanner.Inspect(ResolveCodexCleanupRootPath(), DateTime.UtcNow);
        }

        /// <summary>
        /// Uses the override unless it is blank; otherwise the path is a ".codex" folder under the
        /// user profile.
        /// </summary>
        private string ResolveCodexCleanupRootPath()
        {
            if (!string.IsNullOrWhiteSpace(_codexCleanupRootPathOverride))
            {
                return _codexCleanupRootPathOverride!;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".codex");
        }

        /// <summary>
        /// Blank or whitespace input is stored as null, so ResolveCodexCleanupRootPath falls back
        /// to the profile path.
        /// </summary>
        internal void SetCodexCleanupRootPathOverride(string? codexRootPath)
        {
            _codexCleanupRootPathOverride = string.IsNullOrWhiteSpace(codexRootPath)
                ? null
                : codexRootPath;
        }

        /// <summary>
        /// Stores the interaction used for cleanup prompts. Passing null stores null.
        /// </summary>
        internal void SetCodexStateCleanupInteraction(
            SettingsUi.ICodexStateCleanupInteraction? interaction)
        {
            _codexStateCleanupInteraction = interaction;
        }

        /// <summary>
        /// Stores a replacement for the dialog used when copying diagnostics. Passing null stores
        /// null.
        /// </summary>
        internal void SetDiagnosticCopyDialogOverride(
            Func<Window, string?, string, MessageBoxButton, MessageBoxImage, MessageBoxResult>?
                dialogOverride)
        {
            _diagnosticCopyDialogOverride = dialogOverride;
        }

        /// <summary>
        /// Stores a function that maps the proposed diagnostics save path to the path used.
        /// </summary>
        internal void SetDiagnosticsSavePathOverride(Func<string, string>? savePathOverride)
        {
            _diagnosticsSavePathOverride = savePathOverride;
        }

        /// <summary>
        /// Stores a replacement for writing the diagnostics file with the given text and encoding.
        /// </summary>
        internal void SetDiagnosticsFileWriteOverride(
            Action<string, string, System.Text.Encoding>? fileWriteOverride)
        {
            _diagnosticsFileWriteOverride = fileWriteOverride;
        }
    }
}
