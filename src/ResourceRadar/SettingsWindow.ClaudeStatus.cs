using ResourceRadar.AiProviders.Claude;
using ResourceRadar.Security;
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WinForms = System.Windows.Forms;
using SysColor = System.Drawing.Color;

namespace ResourceRadar
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Starts a refresh after browserless recovery: the credential cache is invalidated so the
        /// rewritten file is read again, token refresh stays allowed, and the BrowserlessRecovery
        /// origin lets the core path show the suppressed-status presentation when auto-connect is
        /// suppressed.
        /// </summary>
        internal void RefreshClaudeAiStatusForBrowserlessRecovery()
        {
            RequestClaudeRefreshCore(
                allowTokenRefresh: true,
                invalidateCredentialCache: true,
                userTriggered: false,
                origin: ClaudeRefreshOrigin.BrowserlessRecovery);
        }

        /// <summary>
        /// Records the outcome of an automatic browserless recovery run and updates the diagnostic
        /// view. The credential cache is invalidated before InspectStatus, so the status reflects
        /// the file the recovery may have just rewritten. Success only rebuilds the diagnostic
        /// detail, while failure replaces the presentation with a recovery-result status.
        /// </summary>
        internal void ApplyClaudeAutomaticBrowserlessRecoveryDiagnostic(
            ClaudeBrowserlessCredentialRecoveryResult recoveryResult,
            ClaudeProviderFailureEvidence providerEvidence,
            DateTime completedAtUtc)
        {
            // Once the window is closing, late recovery results are dropped without touching
            // fields or controls.
            if (_isWindowClosingOrClosed)
            {
                return;
            }

            _lastAutomaticClaudeBrowserlessRecoveryCompletedUtc = completedAtUtc;
            _lastAutomaticClaudeBrowserlessRecoverySucceeded = recoveryResult.Success;
            // GetMostRecentUtc keeps the later of the two times, so an older completion time
            // cannot move the last-check time backwards.
            _lastClaudeCheckUtc = GetMostRecentUtc(_lastClaudeCheckUtc, completedAtUtc);
            _claudeCredentialProvider.InvalidateCredentialCache();
            ClaudeCredentialStatus status = _claudeCredentialProvider.InspectStatus();
            _lastClaudeCredentialStatus = status;
            // The result is stored with the credential path and that file's write time, which
            // IsAutomaticClaudeBrowserlessRecoveryScopeCurrent later compares to decide whether
            // the result still applies.
            RememberAutomaticClaudeBrowserlessRecoveryResult(recoveryResult, status);
            // Provider evidence is optional; a null value clears earlier evidence so old failure
            // details are not shown beside the new result.
            if (providerEvidence != null)
            {
                RememberClaudeProviderEvidence(providerEvidence, status);
            }
            else
            {
                ClearClaudeProviderEvidence();
            }

            // On success the recovery status text is cleared and only the detail is rebuilt; quota
            // values are left to the next normal refresh.
            if (recoveryResult.Success)
            {
                _claudeRecoveryStatusText = null;
                RebuildClaudeDiagnosticDetail();
                return;
            }

            // On failure the direct-read snapshot and its read-path text are cleared first, so the
            // failure status is not shown beside quota values from an earlier direct read. The
            // presentation is applied without a request version.
            _lastClaudeDirectUsageSnapshot = default;
            _claudeQuotaReadPathText = null;
            ApplyClaudeRefreshPresentationCore(
                ClaudeRefreshPresentationBuilder.CreateBrowserlessRecoveryResultStatus(
                    status,
                    recoveryResult,
                    _lastClaudeCheckUtc,
                    GetClaudeLastSuccessfulUpdateUtc()),
                operationVersion: null);
        }

        /// <summary>
        /// The normalized active credential path and the file's last write time together define the
        /// scope in which the stored recovery result stays valid.
        /// </summary>
        private void RememberAutomaticClaudeBrowserlessRecoveryResult(
            ClaudeBrowserlessCredentialRecoveryResult recoveryResult,
            ClaudeCredentialStatus status)
        {
            _lastAutomaticClaudeBrowserlessRecoveryResult = recoveryResult;
            _lastAutomaticClaudeBrowserlessRecoveryCredentialPath =
                ClaudeCredentialBoundary.NormalizeCredentialPath(status.ActiveCredentialFilePath);
            _lastAutomaticClaudeBrowserlessRecoveryCredentialLastWriteUtc =
                GetCredentialFileLastWriteUtc(status.ActiveCredentialFilePath);
        }

        /// <summary>
        /// Resets all five recovery fields set by RememberAutomaticClaudeBrowserlessRecoveryResult
        /// and ApplyClaudeAutomaticBrowserlessRecoveryDiagnostic, so no partial recovery state
        /// survives.
        /// </summary>
        private void ClearAutomaticClaudeBrowserlessRecoveryResult()
        {
            _lastAutomaticClaudeBrowserlessRecoveryResult = null;
            _lastAutomaticClaudeBrowserlessRecoveryCompletedUtc = null;
            _lastAutomaticClaudeBrowserlessRecoverySucceeded = false;
            _lastAutomaticClaudeBrowserlessRecoveryCredentialPath = null;
            _lastAutomaticClaudeBrowserlessRecoveryCredentialLastWriteUtc = null;
        }

        /// <summary>
        /// True only if a result is stored and the active credential file has the same path,
        /// compared case-insensitively, and the same last write time. Any mismatch clears the
        /// stored result as a side effect, so it is not consulted again. Example: recovery
        /// remembered path P written at T; if the file is rewritten at T+1, Nullable.Equals fails
        /// and the result is discarded. Two null write times compare equal.
        /// </summary>
        private bool IsAutomaticClaudeBrowserlessRecoveryScopeCurrent(ClaudeCredentialStatus status)
        {
            if (_lastAutomaticClaudeBrowserlessRecoveryResult is null)
            {
                return false;
            }

            string credentialPath =
                ClaudeCredentialBoundary.NormalizeCredentialPath(status.ActiveCredentialFilePath);
            DateTime? lastWriteUtc =
                GetCredentialFileLastWriteUtc(status.ActiveCredentialFilePath);
            if (string.Equals(
                    credentialPath,
                    _lastAutomaticClaudeBrowserlessRecoveryCredentialPath,
                    StringComparison.OrdinalIgnoreCase) &&
                Nullable.Equals(
                    lastWriteUtc,
                    _lastAutomaticClaudeBrowserlessRecoveryCredentialLastWriteUtc))
            {
                return true;
            }

            ClearAutomaticClaudeBrowserlessRecoveryResult();
            return false;
        }

        /// <summary>
        /// Called while an interactive sign-in runs, to notice that the credential file changed
        /// underneath it. Once a change is seen the flag stays set, so later calls skip the
        /// provider check and go straight to finalization. It returns true whenever a change was
        /// detected, whether or not finalization succeeded.
        /// </summary>
        internal bool DetectChangedClaudeCredentialsDuringActiveSignIn()
        {
            if (_isWindowClosingOrClosed || !_isClaudeSigningIn)
            {
                return false;
            }

            bool changedCredentialDetected = _claudeSignInChangedCredentialDetected;
            if (!changedCredentialDetected)
            {
                // Invalidate first so the proof check reads the file's current contents instead of
                // a cached credential.
                _claudeCredentialProvider.InvalidateCredentialCache();
                changedCredentialDetected =
                    _claudeCredentialProvider.HasChangedClaudeCodeCredentialRecoveryProof();
            }

            if (!changedCredentialDetected)
            {
                return false;
            }

            _claudeSignInChangedCredentialDetected = true;
            // The active sign-in's own version is preferred; without one, the current global
            // operation version is read atomically.
            long operationVersion =
                _activeClaudeSignInOperationVersion ??
                Interlocked.Read(ref _claudeOperationVersion);
            // The OAuth flow is cancelled only after the sign-in was finalized from the changed
            // file; if finalization fails, the flow keeps running.
            if (TryFinalizeClaudeSignInFromChangedCredentialProof(operationVersion))
            {
                _oauthService?.Cancel();
            }

            return true;
        }

        /// <summary>
        /// Uses the saved ClaudeServiceEnabled setting as the service switch.
        /// </summary>
        private (bool IsConnected, CredentialSource ActiveSource, CredentialSource ResolvedSource, string? Token, ClaudeCredentialStatus Status) ResolveClaudeConnectionState()
        {
            return ResolveClaudeConnectionState(_settingsService.Current.ClaudeServiceEnabled);
        }

        /// <summary>
        /// Re-reads credentials from scratch and classifies the connection. Invalidating the cache
        /// and clearing local rejections come before InspectStatus and GetAccessToken, so a
        /// credential file changed since the last check is neither served from cache nor blocked by
        /// an earlier rejection. ResolvedSource reports the provider's source whenever a token
        /// exists, even with the service disabled; IsConnected needs both an enabled service and a
        /// token.
        /// </summary>
        private (bool IsConnected, CredentialSource ActiveSource, CredentialSource ResolvedSource, string? Token, ClaudeCredentialStatus Status) ResolveClaudeConnectionState(
            bool serviceEnabled)
        {
            _claudeCredentialProvider.InvalidateCredentialCache();
            _claudeCredentialProvider.TryClearLocalRejectionsForChangedClaudeCodeCredential();
            ClaudeCredentialStatus status = _claudeCredentialProvider.InspectStatus();
            string? token = _claudeCredentialProvider.GetAccessToken();
            var resolvedSource = token is not null
                ? _claudeCredentialProvider.LastSource
                : CredentialSource.None;
            if (!serviceEnabled || token is null)
            {
                return (false, CredentialSource.None, resolvedSource, token, status);
            }

            // A cached token counts as connected but reports ActiveSource None while
            // ResolvedSource keeps Cache. Example: service enabled and token from Cache gives
            // (true, None, Cache, token, status).
            CredentialSource activeSource = resolvedSource == CredentialSource.Cache
                ? CredentialSource.None
                : resolvedSource;

            return (true, activeSource, resolvedSource, token, status);
        }

        /// <summary>
        /// Applies the connection UI with no request version and no precomputed status, so the
        /// status is inspected afresh.
        /// </summary>
        private void ApplyClaudeConnectionUi(bool isConnected, CredentialSource activeSource)
        {
            ApplyClaudeConnectionUiCore(isConnected, activeSource, null);
        }

        /// <summary>
        /// Updates the logout button, the stored credential status and the summary rows under one
        /// operation-version guard. Without a passed status it inspects one itself, and once the
        /// guard passes the auto-detect section is re-enabled.
        /// </summary>
        private void ApplyClaudeConnectionUiCore(
            bool isConnected,
            CredentialSource activeSource,
            long? operationVersion,
            ClaudeCredentialStatus? credentialStatus = null,
            bool includeAccountType = true)
        {
            if (!CanApplyClaudeOperation(operationVersion))
            {
                return;
            }

            ApplyClaudeConnectedActionState(isConnected, operationVersion);

            var status = credentialStatus ?? _claudeCredentialProvider.InspectStatus();
            _lastClaudeCredentialStatus = status;
            ApplyClaudeSummaryRowsCore(status, operationVersion, includeAccountType);

            ClaudeAutoDetectSection.IsEnabled = true;
        }

        private void ApplyClaudeConnectedActionState(bool isConnected, long? operationVersion = null)
        {
            if (!CanApplyClaudeOperation(operationVersion))
            {
                return;
            }

            UpdateClaudeConnectedState(isConnected);
        }

        /// <summary>
        /// The logout button shows only when connected and no UseAuto-originated refresh is
        /// running; during such a refresh it stays hidden even when connected. The null check
        /// covers the button not existing yet.
        /// </summary>
        private void UpdateClaudeConnectedState(bool isConnected)
        {
            bool isUseAutoRefresh =
                _isClaudeRefreshing &&
                _activeClaudeRefreshOrigin == ClaudeRefreshOrigin.UseAuto;

            if (ClaudeAiLogoutButton is not null)
            {
                ClaudeAiLogoutButton.Visibility =
                    isConnected && !isUseAutoRefresh
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Synchronous status check without a request version; it is skipped while a sign-in is in
        /// progress, leaving the sign-in flow's UI state untouched.
        /// </summary>
        private void CheckClaudeAiStatus()
        {
            if (_isClaudeSigningIn)
            {
                return;
            }

            var connectionState = ResolveClaudeConnectionState();
            _lastClaudeCredentialStatus = connectionState.Status;
            ApplyClaudeConnectionUiCore(
                connectionState.IsConnected,
                connectionState.ActiveSource,
                null,
                credentialStatus: connectionState.Status);
            ApplyClaudeCurrentPresentation(
                connectionState,
                operationVersion: null);
        }

        /// <summary>
        /// Runs one refresh request end to end. A call made while a refresh is running returns at
        /// once instead of overlapping, and the finally block starts any request queued meanwhile.
        /// Busy flag, active request version and origin are set before the first await, so readers
        /// such as UpdateClaudeConnectedState see them during the check.
        /// </summary>
        private async Task CheckClaudeAiStatusAsync(
            long requestVersion,
            bool allowTokenRefresh = true,
            ClaudeRefreshOrigin origin = ClaudeRefreshOrigin.UserInitiated)
        {
            if (_isClaudeRefreshing)
            {
                return;
            }

            if (!CanApplyClaudeOperation(requestVersion))
            {
                return;
            }

            _isClaudeRefreshing = true;
            // Written with Interlocked because the finally block compares and resets this value
            // atomically.
            Interlocked.Exchange(ref _activeClaudeRefreshRequestVersion, requestVersion);
            _activeClaudeRefreshOrigin = origin;
            _lastClaudeCheckUtc = DateTime.UtcNow;
            UpdateClaudeTimestampTextCore(_lastClaudeCheckUtc, null, requestVersion);
            SetClaudeRefreshButtonState(
                true,
                GetClaudeRefreshBusyText(origin),
                GetClaudeRefreshButtonBusyText(origin));
            SetClaudeTransientStatusCore(
                "Gray",
                GetClaudeRefreshStatusText(origin),
                requestVersion);

            try
            {
                // The pending billing-recovery flag is consumed once: read and reset before the
                // await, so it affects only this refresh.
                bool forceBillingRecoveryValidation =
                    _pendingClaudeBillingRecoveryValidation;
                _pendingClaudeBillingRecoveryValidation = false;

                await CheckClaudeAiStatusCoreAsync(
                    requestVersion,
                    allowTokenRefresh,
                    origin,
                    quotaReadFollowsTokenRefresh: false,
                    forceBillingRecoveryValidation: forceBillingRecoveryValidation)
                    .ConfigureAwait(true);
            }
            finally
            {
                bool hasPendingRefreshRequest = HasPendingClaudeRefreshRequest(requestVersion);
                _isClaudeRefreshing = false;
                // The active version is reset only if it still holds this request's version, and
                // the origin returns to UserInitiated only when no request remains active.
                // Example: active 5 and this request 5 gives 0 with origin reset; active 6 is left
                // as 6.
                Interlocked.CompareExchange(ref _activeClaudeRefreshRequestVersion, 0, requestVersion);
                if (Interlocked.Read(ref _activeClaudeRefreshRequestVersion) == 0)
                {
                    _activeClaudeRefreshOrigin = ClaudeRefreshOrigin.UserInitiated;
                }

                // Buttons are restored only when nothing is queued and this request is still
                // current; otherwise the busy button state is left in place.
                if (!hasPendingRefreshRequest && CanApplyClaudeOperation(requestVersion))
                {
                    var connectionState = ResolveClaudeConnectionState();
                    ApplyClaudeConnectedActionState(connectionState.IsConnected, requestVersion);
                    SetClaudeRefreshButtonState(false);
                }

                // The queued refresh is started after the busy flag was cleared, so its own call
                // is not turned away by the _isClaudeRefreshing check.
                if (hasPendingRefreshRequest)
                {
                    TryStartPendingClaudeRefresh();
                }
            }
        }

        /// <summary>
        /// Resolves credentials, applies the connection UI, then takes one of four paths by token
        /// source and status kind. Only a ClaudeCodeFile token with the service enabled, or a
        /// forced billing-recovery validation, is tested against usage data. Expired or rejected
        /// tokens may be recovered browserless, after which the method calls itself once with
        /// allowTokenRefresh false, so a second failure cannot start another recovery. Other status
        /// kinds clear the direct-read state and show the credential status.
        /// </summary>
        private async Task CheckClaudeAiStatusCoreAsync(
            long requestVersion,
            bool allowTokenRefresh,
            ClaudeRefreshOrigin origin,
            bool quotaReadFollowsTokenRefresh = false,
            bool forceBillingRecoveryValidation = false)
        {
            if (!CanApplyClaudeOperation(requestVersion))
            {
                return;
            }

            // Plan, expiry and action controls are hidden and emptied first, so nothing from the
            // previous result stays visible unless the new presentation shows it again.
            ClaudeAiPlanText.Visibility = Visibility.Collapsed;
            ClaudeAiExpiryText.Visibility = Visibility.Collapsed;
            ClaudeAiPlanText.Text = "";
            ClaudeAiExpiryText.Text = "";
            ClaudeUseAutoButton.Visibility = Visibility.Collapsed;
            ClaudeSignInButton.Visibility = Visibility.Collapsed;
            ClaudeCliRequiredHint.Visibility = Visibility.Collapsed;
            ClaudeAiRateLimitInfoButton.Visibility = Visibility.Collapsed;

            var (isConnected, activeSource, resolvedSource, token, status) = ResolveClaudeConnectionState();
            if (!CanApplyClaudeOperation(requestVersion))
            {
                return;
            }

            // The account type row is left out for UseAuto refreshes.
            ApplyClaudeConnectionUiCore(
                isConnected,
                activeSource,
                requestVersion,
                status,
                includeAccountType: origin != ClaudeRefreshOrigin.UseAuto);
            bool canUseTokenRefreshRecovery = allowTokenRefresh;
            bool serviceEnabled = _settingsService.Current.ClaudeServiceEnabled;
            _lastClaudeCredentialStatus = status;

            // A forced billing-recovery validation tests the file token even when the service is
            // disabled.
            if (token is not null &&
                resolvedSource == CredentialSource.ClaudeCodeFile &&
                (serviceEnabled || forceBillingRecoveryValidation))
            {
                await TestDetectedClaudeTokenAsync(
                    token,
                    resolvedSource,
                    requestVersion,
                    credentialStatus: status,
                    allowTokenRefresh: canUseTokenRefreshRecovery,
                    origin: origin,
                    quotaReadFollowsTokenRefresh: quotaReadFollowsTokenRefresh,
                    forceBillingRecoveryValidation: forceBillingRecoveryValidation)
                    .ConfigureAwait(true);
            }
            else if (status.Kind is ClaudeCredentialStatusKind.ClaudeCodeTokenExpired
                or ClaudeCredentialStatusKind.ClaudeCodeTokenRejected)
            {
                // Recovery runs only when token refresh is allowed and
                // CanRunClaudeBrowserlessRecoveryForOrigin accepts this status and origin.
                if (canUseTokenRefreshRecovery &&
                    CanRunClaudeBrowserlessRecoveryForOrigin(status, origin))
                {
                    bool recovered = await RecoverExpiredClaudeCredentialsFileWithBrowserlessProvisioningAsync(requestVersion).ConfigureAwait(true);
                    if (!CanApplyClaudeOperation(requestVersion))
                    {
                        return;
                    }

                    if (recovered)
                    {
                        // Snapshots are cleared on the current service before
                        // UpdateClaudeServiceState, which can replace _claudeService; if it did,
                        // the new instance is cleared as well, so neither serves data read with
                        // the old credential.
                        ClaudeUsageService? previousService = _claudeService;
                        previousService?.ClearSnapshotsAfterCredentialRecovery();

                        if (Application.Current is App app)
                        {
                            app.UpdateClaudeServiceState();
                        }

                        if (!ReferenceEquals(previousService, _claudeService))
                        {
                            _claudeService?.ClearSnapshotsAfterCredentialRecovery();
                        }

                        // Re-runs once with refresh disabled and the BrowserlessRecovery origin,
                        // marking the next quota read as following a token refresh.
                        await CheckClaudeAiStatusCoreAsync(
                            requestVersion,
                            allowTokenRefresh: false,
                            origin: ClaudeRefreshOrigin.BrowserlessRecovery,
                            quotaReadFollowsTokenRefresh: true,
                            forceBillingRecoveryValidation: forceBillingRecoveryValidation)
                            .ConfigureAwait(true);
                    }

                    // After a recovery attempt nothing further is presented here, whether or not
                    // it succeeded.
                    return;
                }

                // When recovery was not run, a BrowserlessRecovery refresh with auto-connect
                // suppressed gets the dedicated suppressed status instead of the plain credential
                // status.
                if (canUseTokenRefreshRecovery &&
                    origin == ClaudeRefreshOrigin.BrowserlessRecovery &&
                    _settingsService.Current.ClaudeAutoConnectSuppressed)
                {
                    _lastClaudeDirectUsageSnapshot = default;
                    _claudeQuotaReadPathText = null;
                    ApplyClaudeRefreshPresentationCore(
                        ClaudeRefreshPresentationBuilder.CreateBrowserlessRecoverySuppressedStatus(
                            status,
                            _lastClaudeCheckUtc,
                            GetClaudeLastSuccessfulUpdateUtc()),
                        requestVersion);
                    return;
                }

                _lastClaudeDirectUsageSnapshot = default;
                _claudeQuotaReadPathText = null;
                ApplyClaudeRefreshPresentationCore(
                    ClaudeRefreshPresentationBuilder.CreateCredentialStatus(
                        status,
                        _lastClaudeCheckUtc,
                        GetClaudeLastSuccessfulUpdateUtc(),
                        serviceEnabled),
                    requestVersion);
            }
            else if (status.Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenMissingScope)
            {
                _lastClaudeDirectUsageSnapshot = default;
                _claudeQuotaReadPathText = null;
                ApplyClaudeRefreshPresentationCore(
                    ClaudeRefreshPresentationBuilder.CreateCredentialStatus(
                        status,
                        _lastClaudeCheckUtc,
                        GetClaudeLastSuccessfulUpdateUtc(),
                        serviceEnabled),
                    requestVersion);
            }
            else
            {
                _lastClaudeDirectUsageSnapshot = default;
                _claudeQuotaReadPathText = null;
                ApplyClaudeRefreshPresentationCore(
                    ClaudeRefreshPresentationBuilder.CreateCredentialStatus(
                        status,
                        _lastClaudeCheckUtc,
                        GetClaudeLastSuccessfulUpdateUtc(),
                        serviceEnabled),
                    requestVersion);
            }
        }

        /// <summary>
        /// Fetches a usage snapshot for a detected token and sorts it into received data, rejected
        /// credential, or other failure. It updates the last-check and last-successful-update
        /// times, records which credential file the applied values came from, and for expired or
        /// forbidden tokens may run browserless recovery and re-enter CheckClaudeAiStatusCoreAsync.
        /// A fresh service check is awaited only when billing-recovery validation is forced.
        /// </summary>
        private async Task TestDetectedClaudeTokenAsync(
            string token,
            CredentialSource source,
            long requestVersion,
            ClaudeCredentialStatus credentialStatus = default,
            bool allowTokenRefresh = false,
            ClaudeRefreshOrigin origin = ClaudeRefreshOrigin.UserInitiated,
            bool quotaReadFollowsTokenRefresh = false,
            bool forceBillingRecoveryValidation = false)
        {
            (ClaudeUsageSnapshot snapshot, bool usedDirectSettingsQuotaRead) =
                await WaitForServiceSnapshotWithSourceAsync(
                        token,
                        requestVersion,
                        quotaReadFollowsTokenRefresh,
                        forceBillingRecoveryValidation,
                        waitForFreshServiceCheckWhenQueued: forceBillingRecoveryValidation)
                    .ConfigureAwait(true);
            if (!CanApplyClaudeOperation(requestVersion))
            {
                return;
            }

            long? operationVersion = requestVersion;
            // The snapshot's own check time replaces the time set when the refresh started.
            if (snapshot.LastChecked.HasValue)
            {
                _lastClaudeCheckUtc = snapshot.LastChecked;
            }

            // A snapshot counts as successful for timestamps if it has no error, or carries an
            // update time or quota summary despite one. The success time falls back from Updated
            // to LastChecked to now. Example: an error snapshot with a quota summary, no Updated
            // and LastChecked 10:00 records 10:00.
            bool hasSuccessfulTimestamp =
                snapshot.ErrorKind == ClaudeUsageErrorKind.None ||
                snapshot.Updated.HasValue ||
                snapshot.HasQuotaSummary;
            if (hasSuccessfulTimestamp)
            {
                DateTime successfulDataUtc =
                    snapshot.Updated ??
                    snapshot.LastChecked ??
                    DateTime.UtcNow;
                // Direct reads and service reads keep separate success times; the direct one is
                // also tied to the token and credential status.
                if (usedDirectSettingsQuotaRead)
                {
                    RememberClaudeDirectSuccessfulUpdateUtc(successfulDataUtc, token, credentialStatus);
                }
                else
                {
                    RememberClaudeServiceSuccessfulUpdateUtc(successfulDataUtc);
                }
            }

            string statusKind = "unavailable";
            // Assigned before the read-path text, because ClaudeSettingsQuotaReadPathText is
            // derived from this field; a service snapshot clears it.
            _lastClaudeDirectUsageSnapshot = usedDirectSettingsQuotaRead ? snapshot : default;
            _claudeQuotaReadPathText = usedDirectSettingsQuotaRead
                ? ClaudeSettingsQuotaReadPathText
                : null;

            // Data counts as received with no error, or with a quota summary even when an error is
            // set.
            bool receivedClaudeData =
                snapshot.ErrorKind == ClaudeUsageErrorKind.None ||
                snapshot.HasQuotaSummary;
            if (receivedClaudeData)
            {
                _claudeRecoveryStatusText = null;
                _lastClaudeAppliedValuesDirectSettingsRead = usedDirectSettingsQuotaRead;
                // The normalized credential path and write time behind the applied values are
                // recorded together with them.
                _lastClaudeAppliedCredentialFilePath =
                    ClaudeCredentialBoundary.NormalizeCredentialPath(credentialStatus.ActiveCredentialFilePath);
                _lastClaudeAppliedCredentialLastWriteUtc =
                    GetCredentialFileLastWriteUtc(credentialStatus.ActiveCredentialFilePath);
                ApplyClaudeQuotaFields(snapshot, operationVersion);
                // rateLimited takes priority; an error-free snapshot without a quota summary is
                // dataUnavailable; anything else here is connected. Example: ErrorKind None, no
                // summary, not rate limited gives dataUnavailable.
                statusKind = snapshot.IsRateLimited
                    ? "rateLimited"
                    : !snapshot.HasQuotaSummary &&
                      snapshot.ErrorKind == ClaudeUsageErrorKind.None
                        ? "dataUnavailable"
                        : "connected";

                // With an error, the timestamp fact is shown labelled Last Sync only if a quota
                // summary exists, and the detail line is hidden.
                if (snapshot.ErrorKind != ClaudeUsageErrorKind.None)
                {
                    ApplyClaudeFactAndDetailVisibility(
                        factVisible: snapshot.HasQuotaSummary,
                        summaryText: snapshot.HasQuotaSummary ? "Last Sync" : null,
                        detailVisible: false,
                        detailText: null,
                        detailForeground: null,
                        operationVersion: operationVersion);
                }
            }
            else if (snapshot.ErrorKind is ClaudeUsageErrorKind.Forbidden or
                     ClaudeUsageErrorKind.TokenExpired or
                     ClaudeUsageErrorKind.InsufficientScope)
            {
                _lastClaudeDirectUsageSnapshot = default;
                _claudeQuotaReadPathText = null;
                // The service error is mapped onto a credential status kind: TokenExpired and
                // Forbidden become expired and rejected, while InsufficientScope keeps the
                // original kind.
                ClaudeCredentialStatus rejectedStatus = credentialStatus;
                if (snapshot.ErrorKind == ClaudeUsageErrorKind.TokenExpired)
                {
                    rejectedStatus = rejectedStatus with
                    {
                        Kind = ClaudeCredentialStatusKind.ClaudeCodeTokenExpired
                    };
                }
                else if (snapshot.ErrorKind == ClaudeUsageErrorKind.Forbidden)
                {
                    rejectedStatus = rejectedStatus with
                    {
                        Kind = ClaudeCredentialStatusKind.ClaudeCodeTokenRejected
                    };
                }

                // Insufficient scope never attempts recovery.
                if (snapshot.ErrorKind == ClaudeUsageErrorKind.InsufficientScope)
                {
                    statusKind = "unavailable";
                }
                else if (allowTokenRefresh &&
                    CanRunClaudeBrowserlessRecoveryForOrigin(credentialStatus, origin) &&
                    snapshot.ErrorKind is ClaudeUsageErrorKind.Forbidden or ClaudeUsageErrorKind.TokenExpired &&
                    await RecoverExpiredClaudeCredentialsFileWithBrowserlessProvisioningAsync(requestVersion).ConfigureAwait(true))
                {
                    // Reached only when refresh is allowed, recovery is permitted for this origin,
                    // the error is Forbidden or TokenExpired, and recovery succeeded; because of
                    // && short-circuiting, recovery runs only after the other checks pass. The
                    // snapshot clearing and single re-check follow the same order as the recovery
                    // path in CheckClaudeAiStatusCoreAsync.
                    ClaudeUsageService? previousService = _claudeService;
                    previousService?.ClearSnapshotsAfterCredentialRecovery();

                    if (Application.Current is App app)
                    {
                        app.UpdateClaudeServiceState();
                    }

                    if (!ReferenceEquals(previousService, _claudeService))
                    {
                        _claudeService?.ClearSnapshotsAfterCredentialRecovery();
                    }

                    await CheckClaudeAiStatusCoreAsync(
                        requestVersion,
                        allowTokenRefresh: false,
                        origin: ClaudeRefreshOrigin.BrowserlessRecovery,
                        quotaReadFollowsTokenRefresh: true,
                        forceBillingRecoveryValidation: forceBillingRecoveryValidation)
                        .ConfigureAwait(true);
                    return;
                }
                else if (allowTokenRefresh &&
                    origin == ClaudeRefreshOrigin.BrowserlessRecovery &&
                    _settingsService.Current.ClaudeAutoConnectSuppressed)
                {
                    // With auto-connect suppressed during a BrowserlessRecovery refresh, the
                    // suppressed status is shown using the mapped kind.
                    ApplyClaudeRefreshPresentationCore(
                        ClaudeRefreshPresentationBuilder.CreateBrowserlessRecoverySuppressedStatus(
                            rejectedStatus,
                            _lastClaudeCheckUtc,
                            GetClaudeLastSuccessfulUpdateUtc()),
                        requestVersion);
                    return;
                }
                // Otherwise the mapped rejected status is shown as a plain credential status.
                ApplyClaudeRefreshPresentationCore(
                    ClaudeRefreshPresentationBuilder.CreateCredentialStatus(
                        rejectedStatus,
                        _lastClaudeCheckUtc,
                        GetClaudeLastSuccessfulUpdateUtc()),
                    requestVersion);
            }
            else
            {
                // Any other error clears the direct-read state and shows the original credential
                // status unchanged.
                _lastClaudeDirectUsageSnapshot = default;
                _claudeQuotaReadPathText = null;
                ApplyClaudeRefreshPresentationCore(
                    ClaudeRefreshPresentationBuilder.CreateCredentialStatus(
                        credentialStatus,
                        _lastClaudeCheckUtc,
                        GetClaudeLastSuccessfulUpdateUtc()),
                    requestVersion);
            }
        }

        /// <summary>
        /// Derived on each read from the last direct snapshot, so it reflects that field's value at
        /// the moment it is read.
        /// </summary>
        private string? ClaudeSettingsQuotaReadPathText =>
            ClaudeRefreshPresentationBuilder.BuildQuotaReadPathText(_lastClaudeDirectUsageSnapshot);

        /// <summary>
        /// Performs a direct quota read, cancelled by the window's settings work token. The attempt
        /// time is recorded before the call, so it is set even if the read fails. A configured
        /// fetch delegate replaces the network client, and its result is returned as is; only the
        /// real client's result is stamped with the requested read path.
        /// </summary>
        private async Task<ClaudeUsageSnapshot> FetchClaudeUsageSnapshotAsync(
            string token,
            ClaudeQuotaReadPath quotaReadPath)
        {
            CancellationToken cancellationToken = _claudeSettingsWorkCts.Token;
            _lastClaudeQuotaAttemptUtc = DateTime.UtcNow;
            if (_claudeUsageSnapshotFetchFunc is not null)
            {
                return await _claudeUsageSnapshotFetchFunc(token, quotaReadPath, cancellationToken).ConfigureAwait(true);
            }

            // A new client is created per call and disposed when the method returns.
            using var client = new ClaudeUsageClient();
            ClaudeUsageSnapshot snapshot = await client.FetchUsageAsync(token, cancellationToken).ConfigureAwait(true);
            return snapshot with { QuotaReadPath = quotaReadPath };
        }

        /// <summary>
        /// Builds the usage presentation from the snapshot plus the provider's last source, the
        /// service setting, the check and success times, the service's backoff time and the last
        /// credential status.
        /// </summary>
        private void ApplyClaudeQuotaFields(ClaudeUsageSnapshot snapshot, long? operationVersion)
        {
            if (!CanApplyClaudeOperation(operationVersion))
            {
                return;
            }

            ApplyClaudeRefreshPresentationCore(
                ClaudeRefreshPresentationBuilder.CreateUsageSnapshot(
                    snapshot,
                    _claudeCredentialProvider.LastSource,
                    _settingsService.Current.ClaudeServiceEnabled,
                    _lastClaudeCheckUtc,
                    GetClaudeLastSuccessfulUpdateUtc(),
                    _claudeService?.GetBackoffUntilUtc(),
                    _lastClaudeCredentialStatus),
                operationVersion);
        }

        /// <summary>
        /// Sets the visibility of the timestamp fact and the expiry detail. A null detail text or
        /// brush leaves the existing text or colour in place, so callers can change visibility
        /// alone.
        /// </summary>
        private void ApplyClaudeFactAndDetailVisibility(
            bool factVisible,
            string? summaryText,
            bool detailVisible,
            string? detailText,
            Brush? detailForeground,
            long? operationVersion)
        {
            if (!CanApplyClaudeOperation(operationVersion))
            {
                return;
            }

            ClaudeAiTimestampText.Visibility = factVisible ? Visibility.Visible : Visibility.Collapsed;
            ClaudeAiTimestampText.ToolTip = summaryText;
            ClaudeAiExpiryText.Visibility = detailVisible ? Visibility.Visible : Visibility.Collapsed;
            if (detailText is not null)
            {
                ClaudeAiExpiryText.Text = detailText;
            }

            if (detailForeground is not null)
            {
                ClaudeAiExpiryText.Foreground = detailForeground;
            }
        }

        /// <summary>
        /// Chooses where the snapshot comes from and reports whether it came from a direct settings
        /// read. Forced billing validation waits for a usable service snapshot and otherwise reads
        /// directly. The normal path triggers a service poll, optionally waits for a check newer
        /// than the pre-poll time, then accepts the current service snapshot, waits briefly for an
        /// update, and reads directly only when the service reports no token; if none of these
        /// yields data, a synthetic background-refresh failure is returned.
        /// </summary>
        private async Task<(ClaudeUsageSnapshot Snapshot, bool UsedDirectSettingsQuotaRead)> WaitForServiceSnapshotWithSourceAsync(
            string token,
            long requestVersion,
            bool quotaReadFollowsTokenRefresh,
            bool forceBillingRecoveryValidation = false,
            bool waitForFreshServiceCheckWhenQueued = false)
        {
            ClaudeUsageService service = _claudeService!;
            if (forceBillingRecoveryValidation)
            {
                // Forced validation gives the service up to 8 seconds to produce a usable
                // snapshot; a no-token result and a timeout both end in a direct read.
                ClaudeUsageSnapshot? recoveredServiceSnapshot =
                    (await TriggerAndWaitForFreshClaudeServiceSnapshotAsync(
                            service,
                            requestVersion,
                            TimeSpan.FromSeconds(8))
                        .ConfigureAwait(true)).Snapshot;
                if (!CanApplyClaudeOperation(requestVersion))
                {
                    return (default, false);
                }

                if (recoveredServiceSnapshot.HasValue &&
                    CanUseClaudeServiceSnapshot(
                        service,
                        recoveredServiceSnapshot.Value,
                        hasKnownCredential: true))
                {
                    return (recoveredServiceSnapshot.Value, false);
                }

                // The read path records whether this read follows a token refresh; the second
                // tuple item is whatever IsClaudeDirectSettingsReadPath reports for the returned
                // path.
                ClaudeUsageSnapshot directSnapshot = await FetchClaudeUsageSnapshotAsync(
                        token,
                        quotaReadFollowsTokenRefresh
                            ? ClaudeQuotaReadPath.TokenRefreshFollowedByRead
                            : ClaudeQuotaReadPath.DirectSettingsRead)
                    .ConfigureAwait(true);
                return (
                    directSnapshot,
                    IsClaudeDirectSettingsReadPath(directSnapshot.QuotaReadPath));
            }

            // The last-checked time is captured before triggering so a later check can be
            // recognised as fresh; the snapshot read just after triggering serves the fallback
            // checks below.
            DateTime? lastCheckedBeforePoll = service.GetLastCheckedUtc();
            bool pollQueued = service.TriggerImmediatePoll();
            ClaudeUsageSnapshot currentSnapshot = service.GetSnapshot();
            // Waits only when the caller asked and a poll was actually queued. A fresh snapshot
            // reporting no token switches to a direct read, while a timeout or a no-token signal
            // before any fresh check falls through to the regular checks.
            if (waitForFreshServiceCheckWhenQueued && pollQueued)
            {
                ClaudeUsageSnapshot? freshSnapshot = await WaitForFreshClaudeServiceCheckAsync(
                        service,
                        requestVersion,
                        lastCheckedBeforePoll,
                        TimeSpan.FromSeconds(8))
                    .ConfigureAwait(true);
                if (!CanApplyClaudeOperation(requestVersion))
                {
                    return (default, false);
                }

                if (freshSnapshot.HasValue)
                {
                    if (IsClaudeNoTokenSnapshot(freshSnapshot.Value))
                    {
                        ClaudeUsageSnapshot directSnapshot = await FetchClaudeUsageSnapshotAsync(
                                token,
                                quotaReadFollowsTokenRefresh
                                    ? ClaudeQuotaReadPath.TokenRefreshFollowedByRead
                                    : ClaudeQuotaReadPath.DirectSettingsRead)
                            .ConfigureAwait(true);
                        return (
                            directSnapshot,
                            IsClaudeDirectSettingsReadPath(directSnapshot.QuotaReadPath));
                    }

                    return (freshSnapshot.Value, false);
                }
            }

            if (CanUseClaudeServiceSnapshot(
                    service,
                    currentSnapshot,
                    hasKnownCredential: true))
            {
                return (currentSnapshot, false);
            }

            // Waits up to 8 s when a poll was queued, otherwise only 300 ms; the unqueued case
            // matches the backing-off fallback message.
            TimeSpan startWait = pollQueued
                ? TimeSpan.FromSeconds(8)
                : TimeSpan.FromMilliseconds(300);
            ClaudeUsageSnapshot? snapshotAfterStart = await WaitForClaudeServiceUpdateAsync(
                    service,
                    requestVersion,
                    startWait)
                .ConfigureAwait(true);

            if (!CanApplyClaudeOperation(requestVersion))
            {
                return (default, false);
            }

            if (snapshotAfterStart.HasValue)
            {
                return (snapshotAfterStart.Value, false);
            }

            if (!CanApplyClaudeOperation(requestVersion))
            {
                return (default, false);
            }

            // The service field is read again because UpdateClaudeServiceState can replace it; a
            // usable snapshot is returned and a no-token one leads to a direct read.
            ClaudeUsageSnapshot? latestServiceSnapshot = _claudeService?.GetSnapshot();
            if (latestServiceSnapshot.HasValue)
            {
                ClaudeUsageSnapshot snapshot = latestServiceSnapshot.Value;
                if (CanUseClaudeServiceSnapshot(
                        _claudeService,
                        snapshot,
                        hasKnownCredential: true))
                {
                    return (snapshot, false);
                }

                if (IsClaudeNoTokenSnapshot(snapshot))
                {
                    ClaudeUsageSnapshot directSnapshot = await FetchClaudeUsageSnapshotAsync(
                            token,
                            quotaReadFollowsTokenRefresh
                                ? ClaudeQuotaReadPath.TokenRefreshFollowedByRead
                                : ClaudeQuotaReadPath.DirectSettingsRead)
                        .ConfigureAwait(true);
                    return (
                        directSnapshot,
                        IsClaudeDirectSettingsReadPath(directSnapshot.QuotaReadPath));
                }
            }

            // As a last chance, the snapshot taken at trigger time is checked for no token.
            if (IsClaudeNoTokenSnapshot(currentSnapshot))
            {
                ClaudeUsageSnapshot directSnapshot = await FetchClaudeUsageSnapshotAsync(
                        token,
                        quotaReadFollowsTokenRefresh
                            ? ClaudeQuotaReadPath.TokenRefreshFollowedByRead
                            : ClaudeQuotaReadPath.DirectSettingsRead)
                    .ConfigureAwait(true);
                return (
                    directSnapshot,
                    IsClaudeDirectSettingsReadPath(directSnapshot.QuotaReadPath));
            }

            // Nothing usable: a synthetic failure whose message depends on whether a poll was
            // queued.
            return (CreateClaudeBackgroundRefreshFallbackSnapshot(pollQueued), false);
        }

        /// <summary>
        /// Only BackgroundWatcher refreshes may use a cached settings snapshot.
        /// </summary>
        private static bool CanUseCachedClaudeSettingsSnapshot(
            ClaudeRefreshOrigin origin)
        {
            return origin == ClaudeRefreshOrigin.BackgroundWatcher;
        }

        /// <summary>
        /// Recognises the service's no-token result by RequestFailed plus the exact, case-sensitive
        /// message text; every direct-read fallback above depends on this match.
        /// </summary>
        private static bool IsClaudeNoTokenSnapshot(ClaudeUsageSnapshot snapshot)
        {
            return snapshot.ErrorKind == ClaudeUsageErrorKind.RequestFailed &&
                string.Equals(snapshot.ErrorMessage, "No token", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds a RequestFailed snapshot tagged BackgroundServiceSnapshot. RequestFailed is not
        /// one of the rejection kinds, so TestDetectedClaudeTokenAsync does not treat it as a
        /// rejected token.
        /// </summary>
        private static ClaudeUsageSnapshot CreateClaudeBackgroundRefreshFallbackSnapshot(bool pollQueued)
        {
            return new ClaudeUsageSnapshot(
                    0,
                    0,
                    null,
                    null,
                    null,
                    false,
                    ClaudeUsageErrorKind.RequestFailed,
                    pollQueued
                        ? "Background refresh is still running"
                        : "Background refresh is backing off after rate limiting")
                {
                    QuotaReadPath = ClaudeQuotaReadPath.BackgroundServiceSnapshot
                };
        }

        /// <summary>
        /// Waits for the service to produce a usable snapshot, returning it with Completed true; a
        /// no-token snapshot completes with a null snapshot. The handler runs on each
        /// SnapshotUpdated event and also once up front and every 250 ms, so a snapshot already
        /// present is caught too. On timeout it returns (null, false), and the handler is
        /// unsubscribed on every exit.
        /// </summary>
        private async Task<(ClaudeUsageSnapshot? Snapshot, bool Completed)> TriggerAndWaitForFreshClaudeServiceSnapshotAsync(
            ClaudeUsageService service,
            long requestVersion,
            TimeSpan timeout)
        {
            if (!CanApplyClaudeOperation(requestVersion))
            {
                return (null, false);
            }

            // Continuations run asynchronously, so TrySetResult inside the event handler does not
            // resume the awaiting code inline on the raising thread.
            var tcs = new TaskCompletionSource<ClaudeUsageSnapshot?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler? handler = null;
            handler = (_, _) =>
            {
                if (tcs.Task.IsCompleted || !CanApplyClaudeOperation(requestVersion))
                {
                    return;
                }

                ClaudeUsageSnapshot snapshot = service.GetSnapshot();
                if (CanUseClaudeServiceSnapshot(service, snapshot, hasKnownCredential: true))
                {
                    tcs.TrySetResult(snapshot);
                    return;
                }

                if (IsClaudeNoTokenSnapshot(snapshot))
                {
                    tcs.TrySetResult(null);
                }
            };

            service.SnapshotUpdated += handler;
            try
            {
                // Checks once immediately in case a usable snapshot already exists.
                handler(service, EventArgs.Empty);
                DateTime deadlineUtc = DateTime.UtcNow.Add(timeout);
                while (!tcs.Task.IsCompleted && DateTime.UtcNow < deadlineUtc)
                {
                    await Task.Delay(250).ConfigureAwait(true);
                    handler(service, EventArgs.Empty);
                }

                // A superseded request never completes the source, so it ends at the deadline with
                // (null, false).
                return tcs.Task.IsCompleted
                    ? (await tcs.Task.ConfigureAwait(true), true)
                    : (null, false);
            }
            finally
            {
                service.SnapshotUpdated -= handler;
            }
        }

        /// <summary>
        /// Like the previous wait, but it accepts any check newer than the baseline, usable or not.
        /// It returns that snapshot, or null on a no-token result, a timeout or a superseded
        /// request.
        /// </summary>
        private async Task<ClaudeUsageSnapshot?> WaitForFreshClaudeServiceCheckAsync(
            ClaudeUsageService service,
            long requestVersion,
            DateTime? baselineLastCheckedUtc,
            TimeSpan timeout)
        {
            if (!CanApplyClaudeOperation(requestVersion))
            {
                return null;
            }

            var tcs = new TaskCompletionSource<ClaudeUsageSnapshot?>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Handler(object? sender, EventArgs e)
            {
                if (tcs.Task.IsCompleted || !CanApplyClaudeOperation(requestVersion))
                {
                    return;
                }

                // Freshness is tested first, so a fresh check returns even an error snapshot and
                // the caller handles a fresh no-token result itself.
                if (HasFreshClaudeServiceCheck(service, baselineLastCheckedUtc))
                {
                    tcs.TrySetResult(service.GetSnapshot());
                    return;
                }

                if (IsClaudeNoTokenSnapshot(service.GetSnapshot()))
                {
                    tcs.TrySetResult(null);
                }
            }

            service.SnapshotUpdated += Handler;
            try
            {
                Handler(service, EventArgs.Empty);
                DateTime deadlineUtc = DateTime.UtcNow.Add(timeout);
                while (!tcs.Task.IsCompleted && DateTime.UtcNow < deadlineUtc)
                {
                    await Task.Delay(250).ConfigureAwait(true);
                    Handler(service, EventArgs.Empty);
                }

                return tcs.Task.IsCompleted
                    ? await tcs.Task.ConfigureAwait(true)
                    : null;
            }
            finally
            {
                service.SnapshotUpdated -= Handler;
            }
        }

        /// <summary>
        /// Fresh means the service has a last-checked time and, if a baseline exists, that time is
        /// strictly later. Example: baseline 10:00:00 and service 10:00:00 is not fresh; 10:00:01
        /// is fresh; with no baseline, any value is fresh.
        /// </summary>
        private static bool HasFreshClaudeServiceCheck(
            ClaudeUsageService service,
            DateTime? baselineLastCheckedUtc)
        {
            DateTime? lastCheckedUtc = service.GetLastCheckedUtc();
            return lastCheckedUtc.HasValue &&
                (!baselineLastCheckedUtc.HasValue || lastCheckedUtc.Value > baselineLastCheckedUtc.Value);
        }
    }
}
