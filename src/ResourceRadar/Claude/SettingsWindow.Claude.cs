/*
 * Handles the Claude section of the settings window. It waits for the background usage service to
 * publish a snapshot, decides which quota-read path a result is labelled with, turns the service
 * on after credential recovery, runs a browserless token recovery, and fills the account, plan and
 * expiry summary rows. The account text depends on an auth-status read that is cached per
 * credential identity (source, credential file path, the file's last write time, organization,
 * plan, tier and email). At most one such read runs at a time; one pending request can wait behind
 * it, and a cooldown applies per identity. Methods that touch the UI first check
 * CanApplyClaudeOperation against an operation version, so results from superseded operations are
 * dropped. The last-successful-update time comes either from the service's poll time or from a
 * direct settings read that is tied to a credential key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ResourceRadar.AiProviders.Claude;

namespace ResourceRadar;

public partial class SettingsWindow
{
    /// <summary>
    /// Returns the service's latest snapshot once one is available, or null on timeout or when
    /// requestVersion has been superseded. It both listens for SnapshotUpdated and polls every 250
    /// ms, so it still catches a snapshot that existed before subscribing or an update whose event
    /// was missed. Example: a 2 s timeout gives one immediate check plus about eight polls.
    /// </summary>
    private async Task<AiProviders.Claude.ClaudeUsageSnapshot?> WaitForClaudeServiceUpdateAsync(AiProviders.Claude.ClaudeUsageService service, long requestVersion, TimeSpan timeout)
    {
        if (!CanApplyClaudeOperation(requestVersion))
        {
            return null;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // whichever caller completes the task, including the service's event raise.
        var tcs = new TaskCompletionSource<AiProviders.Claude.ClaudeUsageSnapshot?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler can fire many times, from the event and from each poll. TrySetResult keeps
        // only the first outcome. A superseded request completes with null so the wait ends early
        // instead of running to the timeout. When no snapshot exists yet, the task stays
        // incomplete and the loop keeps polling.
        void OnSnapshotUpdated(object? sender, EventArgs e)
        {
            if (!CanApplyClaudeOperation(requestVersion))
            {
                tcs.TrySetResult(null);
                return;
            }
            if (service.TryGetLatestSnapshot(out var update))
            {
                tcs.TrySetResult(update);
            }
        }

        // Subscribing before the first manual check means an update raised between the check and
        // the subscription is not lost.
        service.SnapshotUpdated += OnSnapshotUpdated;
        try
        {
            // This immediate check covers a snapshot the service already holds.
            OnSnapshotUpdated(this, EventArgs.Empty);
            var deadlineUtc = DateTime.UtcNow.Add(timeout);
            while (!tcs.Task.IsCompleted && DateTime.UtcNow < deadlineUtc)
            {
                await Task.Delay(250).ConfigureAwait(true);
                OnSnapshotUpdated(this, EventArgs.Empty);
            }

            // If the deadline passed with nothing set, null is returned. Otherwise the await only
            // unwraps an already completed task.
            return tcs.Task.IsCompleted ? await tcs.Task.ConfigureAwait(true) : null;
        }
        finally
        {
            // Unsubscribing in finally runs on every exit, including exceptions, so the service
            // does not keep a handler that captures this window and the completion source.
            service.SnapshotUpdated -= OnSnapshotUpdated;
        }
    }

    private static bool CanUseClaudeServiceSnapshot(AiProviders.Claude.ClaudeUsageService service, AiProviders.Claude.ClaudeUsageSnapshot snapshot, bool hasKnownCredential)
    {
        // The service's last successful poll time is passed alongside the snapshot, so the
        // selection rule can weigh how current the service is.
        return AiProviders.Claude.ClaudeServiceSnapshotSelection.CanUseSnapshot(snapshot, service.GetLastSuccessfulPollUtc(), hasKnownCredential);
    }

    /// <summary>
    /// Precedence: an explicit path on the snapshot wins, then a preceding token refresh, then a
    /// retained snapshot, then the serviceSnapshotPath flag. Example: a path of Unknown, no
    /// refresh, IsAvailable true and serviceSnapshotPath false gives DirectSettingsRead.
    /// </summary>
    private static AiProviders.Claude.ClaudeQuotaReadPath ResolveClaudeQuotaReadPath(
        AiProviders.Claude.ClaudeUsageSnapshot snapshot,
        bool serviceSnapshotPath,
        bool quotaReadFollowsTokenRefresh)
    {
        if (snapshot.QuotaReadPath != AiProviders.Claude.ClaudeQuotaReadPath.Unknown)
        {
            return snapshot.QuotaReadPath;
        }

        if (quotaReadFollowsTokenRefresh)
        {
            return AiProviders.Claude.ClaudeQuotaReadPath.TokenRefreshFollowedByRead;
        }

        // A snapshot that is not available but that the presentation builder still allows to
        // display is labelled as retained data, not as a fresh read.
        if (!snapshot.IsAvailable &&
            AiProviders.Claude.ClaudeRefreshPresentationBuilder.CanDisplaySnapshot(snapshot, null))
        {
            return AiProviders.Claude.ClaudeQuotaReadPath.RetainedSnapshot;
        }

        return serviceSnapshotPath
            ? AiProviders.Claude.ClaudeQuotaReadPath.BackgroundServiceSnapshot
            : AiProviders.Claude.ClaudeQuotaReadPath.DirectSettingsRead;
    }

    private static bool IsClaudeDirectSettingsReadPath(AiProviders.Claude.ClaudeQuotaReadPath quotaReadPath)
    {
        // Callers of this check treat a plain direct read and a refresh-then-read the same way.
        return quotaReadPath is AiProviders.Claude.ClaudeQuotaReadPath.DirectSettingsRead or AiProviders.Claude.ClaudeQuotaReadPath.TokenRefreshFollowedByRead;
    }

    private bool TryEnableClaudeServiceAfterBrowserlessRecovery()
    {
        // Browserless recovery can only turn the service on when this setting is enabled;
        // otherwise nothing changes.
        if (!_settingsService.Current.ClaudeBrowserlessRecoveryEnabled)
        {
            return false;
        }

        return TryEnableClaudeServiceAfterCredentialRecovery();
    }

    /// <summary>
    /// Returns true when the service is already enabled or the settings update succeeds. It returns
    /// false, without changing anything, when auto-connect is suppressed.
    /// </summary>
    private bool TryEnableClaudeServiceAfterCredentialRecovery()
    {
        var currentSettings = _settingsService.Current;
        if (currentSettings.ClaudeAutoConnectSuppressed)
        {
            return false;
        }

        if (currentSettings.ClaudeServiceEnabled)
        {
            return true;
        }

        // Changes are made on the Clone result and committed only through TryUpdateSettings, whose
        // result is returned as is.
        var updatedSettings = currentSettings.Clone();
        updatedSettings.ClaudeServiceEnabled = true;
        updatedSettings.ClaudeAutoConnectSuppressed = false;
        return TryUpdateSettings(updatedSettings);
    }

    private bool CanRunClaudeBrowserlessRecoveryForOrigin(
        Security.ClaudeCredentialStatus status,
        ClaudeRefreshOrigin origin)
    {
        // All five conditions must hold: auto-connect is not suppressed, the origin is
        // BrowserlessRecovery, the Claude Code token has expired, the credential comes from the
        // Claude Code file, and that file exists.
        return !_settingsService.Current.ClaudeAutoConnectSuppressed &&
            origin == ClaudeRefreshOrigin.BrowserlessRecovery &&
            status.Kind == Security.ClaudeCredentialStatusKind.ClaudeCodeTokenExpired &&
            status.Source == Security.CredentialSource.ClaudeCodeFile &&
            status.HasClaudeCredentialsFile;
    }

    private bool TryPrepareClaudeExplicitBillingRecovery(
        ClaudeRefreshOrigin origin,
        bool allowTokenRefresh)
    {
        // Only explicit recovery origins with token refresh allowed can reset billing rejections.
        if (!allowTokenRefresh || !IsExplicitClaudeRecoveryOrigin(origin))
        {
            return false;
        }

        // Local billing recovery evidence is cleared, and true returned, only when the provider
        // reports that it cleared the rejections.
        if (!_claudeCredentialProvider.TryClearBillingStatusRejectionsForClaudeCodeCredential())
        {
            return false;
        }

        ClearClaudeBillingRecoveryEvidence();
        return true;
    }

    private static bool IsExplicitClaudeRecoveryOrigin(ClaudeRefreshOrigin origin)
    {
        // Any origin other than these three returns false.
        return origin is ClaudeRefreshOrigin.UserInitiated or ClaudeRefreshOrigin.UseAuto or ClaudeRefreshOrigin.BrowserlessRecovery;
    }

    /// <summary>
    /// Flow: check the version and cancellation, show a busy state, await the provider's recovery,
    /// check the version again, re-inspect the credential status, then record or clear provider
    /// evidence. Success then tries to enable the service; failure resets quota state and shows a
    /// result status. Returns true only when recovery succeeded and the service is enabled.
    /// </summary>
    private async Task<bool> RecoverExpiredClaudeCredentialsFileWithBrowserlessProvisioningAsync(
        long requestVersion)
    {
        if (!CanApplyClaudeOperation(requestVersion))
        {
            return false;
        }

        // The token is captured once, so the catch filter tests the same token that was passed to
        // the provider.
        var cancellationToken = _claudeSettingsWorkCts.Token;
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        SetClaudeRefreshButtonState(
            isBusy: true,
            busyText: AiProviders.Claude.ClaudeRefreshPresentationBuilder.BuildBrowserlessRecoveryPendingStatusText());
        // The status text carries requestVersion, so it goes through the same version check as
        // other Claude operations.
        SetClaudeTransientStatusCore(
            colorName: "Orange",
            text: AiProviders.Claude.ClaudeRefreshPresentationBuilder.BuildBrowserlessRecoveryPendingStatusText(),
            operationVersion: requestVersion);
        // Plan and expiry rows stay hidden during the attempt. ApplyClaudeSummaryRowsCore makes
        // the plan row visible again.
        ClaudeAiPlanText.Visibility = Visibility.Collapsed;
        ClaudeAiExpiryText.Visibility = Visibility.Collapsed;

        try
        {
            var recovery = await _claudeCredentialProvider
                .TryRecoverCredentialsFileTokenWithBrowserlessProvisioningAsync(cancellationToken)
                .ConfigureAwait(true);
            // The evidence is read right after the await, so it belongs to this attempt.
            var providerEvidence = _claudeCredentialProvider.LastRefreshProviderEvidence;
            // A newer operation may have started during the await. Returning here keeps its UI
            // state from being overwritten.
            if (!CanApplyClaudeOperation(requestVersion))
            {
                return false;
            }
            // The cache is invalidated so that InspectStatus reflects the credential file as it
            // stands after the attempt.
            _claudeCredentialProvider.InvalidateCredentialCache();
            var statusAfterAttempt = _claudeCredentialProvider.InspectStatus();
            _lastClaudeCredentialStatus = statusAfterAttempt;
            // New evidence is stored with the fresh status. With no evidence, old evidence is
            // dropped only on failure; a success without evidence keeps what was there before.
            if (providerEvidence is not null)
            {
                RememberClaudeProviderEvidence(providerEvidence, statusAfterAttempt);
            }
            else if (!recovery.Success)
            {
                ClearClaudeProviderEvidence();
            }

            // This method applies no status presentation on success. The result depends only on
            // whether the service could be enabled.
            if (recovery.Success)
            {
                if (!TryEnableClaudeServiceAfterBrowserlessRecovery())
                {
                    return false;
                }
                return true;
            }
            // On failure, the cached direct snapshot and the read-path label are reset, so the
            // failure status does not appear next to stale quota data.
            _lastClaudeDirectUsageSnapshot = default;
            _claudeQuotaReadPathText = null;
            ApplyClaudeRefreshPresentationCore(
                AiProviders.Claude.ClaudeRefreshPresentationBuilder.CreateBrowserlessRecoveryResultStatus(
                    statusAfterAttempt,
                    recovery,
                    _lastClaudeCheckUtc,
                    GetClaudeLastSuccessfulUpdateUtc()),
                requestVersion);
            return false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Fills the account, plan and expiry rows, then queues an auth-status read for the current
    /// identity. When that read completes, it rewrites only the account row.
    /// </summary>
    private void ApplyClaudeSummaryRowsCore(
        Security.ClaudeCredentialStatus status,
        long? operationVersion,
        bool includeAccountType = true)
    {
        if (!CanApplyClaudeOperation(operationVersion))
        {
            return;
        }

        // This must run before the account text is built, because it may load, keep or clear
        // _lastClaudeAuthStatus for the current credential.
        var authStatusIdentity = UpdateClaudeAuthStatusCacheIdentity(status);
        SetSettingsSummaryText(
            ClaudeCredentialInfoText,
            BuildClaudeSettingsAccountText(status, authStatusIdentity, includeAccountType));
        ClaudeCredentialInfoText.TextWrapping = TextWrapping.Wrap;
        ClaudeCredentialInfoText.Visibility = Visibility.Visible;
        SetSettingsSummaryText(
            ClaudeAiPlanText,
            AiProviders.Claude.ClaudeRefreshPresentationBuilder.BuildSettingsDataSourceText());
        ClaudeAiPlanText.TextWrapping = TextWrapping.Wrap;
        ClaudeAiPlanText.Visibility = Visibility.Visible;
        ClaudeAiExpiryText.Text = string.Empty;
        ClaudeAiExpiryText.Visibility = Visibility.Collapsed;
        // A null identity means the credential doesn't qualify, so no read is queued.
        QueueClaudeAuthStatusRead(operationVersion, authStatusIdentity);
    }

    private string BuildClaudeSettingsAccountText(
        Security.ClaudeCredentialStatus status,
        ClaudeAuthStatusCacheIdentity? authStatusIdentity,
        bool includeAccountType = true)
    {
        // The fallback mode decides what the account text shows when no auth-status email is
        // available.
        var fallbackMode = ResolveClaudeSettingsAccountFallbackMode(authStatusIdentity);
        return AiProviders.Claude.ClaudeRefreshPresentationBuilder.BuildSettingsAccountText(status, _lastClaudeAuthStatus, fallbackMode, includeAccountType);
    }

    /// <summary>
    /// Order matters. A null identity gives OrganizationId and a cached status gives NoEmail. A
    /// read in flight or pending for the same read identity gives Checking. A finished attempt for
    /// that identity gives NoEmail, and anything else gives Checking. Example: no cached status,
    /// nothing in flight or pending, and the last attempt matches: NoEmail. During that attempt,
    /// the in-flight check comes first and shows Checking, even though the attempt identity is
    /// already recorded.
    /// </summary>
    private AiProviders.Claude.ClaudeSettingsAccountFallbackMode ResolveClaudeSettingsAccountFallbackMode(
        ClaudeAuthStatusCacheIdentity? authStatusIdentity)
    {
        if (authStatusIdentity is null)
        {
            return AiProviders.Claude.ClaudeSettingsAccountFallbackMode.OrganizationId;
        }

        // Comparisons here use the read identity derived from the cache identity, the same key
        // stored on requests and attempt records.
        var readIdentity = authStatusIdentity.Value.ToReadIdentity();
        if (_lastClaudeAuthStatus is not null)
        {
            return AiProviders.Claude.ClaudeSettingsAccountFallbackMode.NoEmail;
        }

        if (IsClaudeAuthStatusReadInFlightForIdentity(readIdentity) ||
            IsClaudeAuthStatusReadPendingForIdentity(readIdentity))
        {
            return AiProviders.Claude.ClaudeSettingsAccountFallbackMode.Checking;
        }

        if (_lastClaudeAuthStatusReadAttemptIdentity is { } lastAttemptIdentity &&
            lastAttemptIdentity.Equals(readIdentity))
        {
            return AiProviders.Claude.ClaudeSettingsAccountFallbackMode.NoEmail;
        }

        return AiProviders.Claude.ClaudeSettingsAccountFallbackMode.Checking;
    }

    private bool IsClaudeAuthStatusReadInFlightForIdentity(ClaudeAuthStatusReadIdentity readIdentity)
    {
        return _isClaudeAuthStatusReadInFlight &&
            _activeClaudeAuthStatusReadRequest is { } request &&
            request.ReadIdentity.Equals(readIdentity);
    }

    private bool IsClaudeAuthStatusReadPendingForIdentity(ClaudeAuthStatusReadIdentity readIdentity)
    {
        return _pendingClaudeAuthStatusReadRequest is { } pendingRequest &&
            pendingRequest.ReadIdentity.Equals(readIdentity);
    }

    /// <summary>
    /// With no read running, a read starts at once (subject to the cooldown). While one runs, there
    /// is a single pending slot and the latest request wins. A request for the same identity with
    /// an explicit but different version replaces the pending one and resets the cooldown record. A
    /// same-identity request with no version or the same version is dropped, because the active
    /// read covers it.
    /// </summary>
    private void QueueClaudeAuthStatusRead(
        long? operationVersion,
        ClaudeAuthStatusCacheIdentity? authStatusIdentity)
    {
        if (authStatusIdentity is null)
        {
            return;
        }

        // A missing version falls back to the current operation version, read through Interlocked.
        var requestOperationVersion = operationVersion ?? Interlocked.Read(ref _claudeOperationVersion);
        var request = new ClaudeAuthStatusReadRequest(
            requestOperationVersion,
            authStatusIdentity.Value,
            authStatusIdentity.Value.ToReadIdentity());
        if (_isClaudeAuthStatusReadInFlight)
        {
            if (_activeClaudeAuthStatusReadRequest is not { } activeRequest ||
                !activeRequest.ReadIdentity.Equals(request.ReadIdentity))
            {
                _pendingClaudeAuthStatusReadRequest = request;
            }
            else if (operationVersion.HasValue &&
                     activeRequest.OperationVersion != request.OperationVersion)
            {
                _pendingClaudeAuthStatusReadRequest = request;
                if (_lastClaudeAuthStatusReadAttemptIdentity is { } lastAttemptIdentity &&
                    lastAttemptIdentity.Equals(request.ReadIdentity))
                {
                    // Clearing the attempt record lets the queued read for this identity start
                    // after the active one, without being blocked by that read's cooldown.
                    _lastClaudeAuthStatusReadAttemptUtc = null;
                    _lastClaudeAuthStatusReadAttemptIdentity = null;
                }
            }

            return;
        }

        TryStartClaudeAuthStatusRead(request, DateTime.UtcNow);
    }

    /// <summary>
    /// Refuses superseded versions, cancelled window work, and repeats of the same read identity
    /// within ClaudeAuthStatusReadCooldown of the last attempt. The state is recorded before the
    /// read is launched, and the task is discarded, so its completion is handled entirely inside
    /// ReadClaudeAuthStatusAndUpdateAsync.
    /// </summary>
    private bool TryStartClaudeAuthStatusRead(ClaudeAuthStatusReadRequest request, DateTime nowUtc)
    {
        if (!CanApplyClaudeOperation(request.OperationVersion))
        {
            return false;
        }

        var cancellationToken = _claudeSettingsWorkCts.Token;
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        if (_lastClaudeAuthStatusReadAttemptUtc is { } lastAttemptUtc &&
            _lastClaudeAuthStatusReadAttemptIdentity is { } lastAttemptIdentity &&
            lastAttemptIdentity.Equals(request.ReadIdentity) &&
            nowUtc - lastAttemptUtc < ClaudeAuthStatusReadCooldown)
        {
            return false;
        }

        // Setting these flags before the task starts means any QueueClaudeAuthStatusRead call
        // during the read sees it as in flight and queues behind it.
        _isClaudeAuthStatusReadInFlight = true;
        _activeClaudeAuthStatusReadRequest = request;
        _lastClaudeAuthStatusReadAttemptUtc = nowUtc;
        _lastClaudeAuthStatusReadAttemptIdentity = request.ReadIdentity;
        _ = ReadClaudeAuthStatusAndUpdateAsync(request, cancellationToken);
        return true;
    }

    /// <summary>
    /// Reads the auth status and applies it only if the request still matches the current operation
    /// and credential. A read failure other than window cancellation leaves authStatus null and is
    /// handled like an empty result. After applying, or after discarding a superseded result, it
    /// drains the pending request.
    /// </summary>
    private async Task ReadClaudeAuthStatusAndUpdateAsync(
        ClaudeAuthStatusReadRequest request,
        CancellationToken cancellationToken)
    {
        AiProviders.Claude.ClaudeAuthStatusSnapshot? authStatus = null;
        try
        {
            authStatus = await _claudeAuthStatusReader.ReadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // When window work is cancelled, the method returns without draining the pending
            // request. The finally block still runs first.
            return;
        }
        catch (Exception)
        {
        }
        finally
        {
            // The flags are cleared on every path, so a later or pending read can start.
            _isClaudeAuthStatusReadInFlight = false;
            _activeClaudeAuthStatusReadRequest = null;
        }

        // A superseded result is discarded, but the pending request may still belong to a current
        // operation, so it is tried.
        if (cancellationToken.IsCancellationRequested ||
            !CanApplyClaudeOperation(request.OperationVersion))
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                TryStartPendingClaudeAuthStatusRead();
            }
            return;
        }

        // The status is inspected again because the credential file's last write time is part of
        // the identity. If the file was rewritten during the read, the result belongs to the old
        // credential and is dropped.
        var status = _claudeCredentialProvider.InspectStatus();
        if (!IsClaudeAuthStatusCacheIdentityCurrent(status, request.CacheIdentity))
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                TryStartPendingClaudeAuthStatusRead();
            }
            return;
        }

        _lastClaudeCredentialStatus = status;
        // A successful result is also stored in the provider's cache under the provider cache key,
        // which UpdateClaudeAuthStatusCacheIdentity can restore from later.
        if (authStatus.HasValue)
        {
            _lastClaudeAuthStatus = authStatus;
            _lastClaudeAuthStatusIdentity = request.CacheIdentity;
            _claudeCredentialProvider.SetCachedAuthStatus(request.CacheIdentity.ToProviderCacheKey(), authStatus.Value);
        }
        else if (_lastClaudeAuthStatusIdentity is { } previousIdentity &&
                 previousIdentity.Equals(request.CacheIdentity))
        {
            // An empty result clears the shown status only when that status belongs to this same
            // identity.
            _lastClaudeAuthStatus = null;
        }
        SetSettingsSummaryText(
            ClaudeCredentialInfoText,
            BuildClaudeSettingsAccountText(status, request.CacheIdentity));
        ClaudeCredentialInfoText.TextWrapping = TextWrapping.Wrap;
        ClaudeCredentialInfoText.Visibility = Visibility.Visible;
        if (!cancellationToken.IsCancellationRequested)
        {
            TryStartPendingClaudeAuthStatusRead();
        }
    }

    /// <summary>
    /// The pending slot is emptied before the checks, so a stale request is discarded rather than
    /// kept. The request is dropped if it has been superseded or if the current credential identity
    /// no longer equals its cache identity. A surviving request still goes through the cooldown in
    /// TryStartClaudeAuthStatusRead.
    /// </summary>
    private void TryStartPendingClaudeAuthStatusRead()
    {
        if (_isClaudeAuthStatusReadInFlight ||
            _pendingClaudeAuthStatusReadRequest is null)
        {
            return;
        }

        var pendingRequest = _pendingClaudeAuthStatusReadRequest.Value;
        _pendingClaudeAuthStatusReadRequest = null;
        if (!CanApplyClaudeOperation(pendingRequest.OperationVersion))
        {
            return;
        }

        var currentIdentity = ResolveClaudeAuthStatusCacheIdentity(_claudeCredentialProvider.InspectStatus());
        if (currentIdentity is null || !currentIdentity.Value.Equals(pendingRequest.CacheIdentity))
        {
            return;
        }

        TryStartClaudeAuthStatusRead(pendingRequest, DateTime.UtcNow);
    }

    /// <summary>
    /// Three cases. No readable identity clears the status, the identity and the pending read. A
    /// first identity is adopted and filled from the provider cache, or left empty. A changed
    /// identity keeps the status only if CanPreserveClaudeAuthStatusForIdentityChange allows it;
    /// otherwise the status is cleared and the new identity adopted. An unchanged identity leaves
    /// everything as is.
    /// </summary>
    private ClaudeAuthStatusCacheIdentity? UpdateClaudeAuthStatusCacheIdentity(Security.ClaudeCredentialStatus status)
    {
        var currentIdentity = ResolveClaudeAuthStatusCacheIdentity(status);
        if (currentIdentity is null)
        {
            ClearClaudeAuthStatusCache(null);
            return null;
        }

        if (_lastClaudeAuthStatusIdentity is null)
        {
            _lastClaudeAuthStatusIdentity = currentIdentity;
            var cachedAuthStatus = _claudeCredentialProvider.GetCachedAuthStatus(currentIdentity.Value.ToProviderCacheKey());
            if (cachedAuthStatus is not null)
            {
                _lastClaudeAuthStatus = cachedAuthStatus;
            }
            else if (_lastClaudeAuthStatus is not null)
            {
                _lastClaudeAuthStatus = null;
            }
            return currentIdentity;
        }

        if (!_lastClaudeAuthStatusIdentity.Value.Equals(currentIdentity))
        {
            if (CanPreserveClaudeAuthStatusForIdentityChange(
                status,
                _lastClaudeAuthStatus,
                _lastClaudeAuthStatusIdentity.Value,
                currentIdentity.Value))
            {
                _lastClaudeAuthStatusIdentity = currentIdentity;
            }
            else
            {
                ClearClaudeAuthStatusCache(currentIdentity);
            }
        }
        return currentIdentity;
    }

    /// <summary>
    /// A null nextIdentity also drops the pending read, since there is no identity left to read
    /// for. A non-null one keeps the pending request.
    /// </summary>
    private void ClearClaudeAuthStatusCache(ClaudeAuthStatusCacheIdentity? nextIdentity = null)
    {
        _lastClaudeAuthStatus = null;
        _lastClaudeAuthStatusIdentity = nextIdentity;
        if (nextIdentity is null)
        {
            _pendingClaudeAuthStatusReadRequest = null;
        }
    }

    private bool IsClaudeAuthStatusCacheIdentityCurrent(
        Security.ClaudeCredentialStatus status,
        ClaudeAuthStatusCacheIdentity identity)
    {
        // An unreadable status resolves to null and so counts as not current.
        return ResolveClaudeAuthStatusCacheIdentity(status) is { } currentIdentity &&
               currentIdentity.Equals(identity);
    }

    /// <summary>
    /// The status survives an identity change, such as a credential file rewrite that changes its
    /// last write time, only under these conditions. The status must be logged in and the read
    /// identities must match. The old, new and auth-status emails must all be present and equal,
    /// ignoring case. The organization must also match, unless the credential status has none.
    /// </summary>
    private static bool CanPreserveClaudeAuthStatusForIdentityChange(
        Security.ClaudeCredentialStatus status,
        AiProviders.Claude.ClaudeAuthStatusSnapshot? authStatus,
        ClaudeAuthStatusCacheIdentity previousIdentity,
        ClaudeAuthStatusCacheIdentity nextIdentity)
    {
        if (authStatus is not { LoggedIn: true })
        {
            return false;
        }

        if (!previousIdentity.ToReadIdentity().Equals(nextIdentity.ToReadIdentity()))
        {
            return false;
        }

        var previousEmail = NormalizeClaudeAuthStatusIdentityValue(previousIdentity.AccountEmail);
        var nextEmail = NormalizeClaudeAuthStatusIdentityValue(nextIdentity.AccountEmail);
        var statusEmail = NormalizeClaudeAuthStatusIdentityValue(
            AiProviders.Claude.ClaudeRefreshPresentationBuilder.ResolveAuthStatusAccountEmail(authStatus.Value));
        if (previousEmail is null ||
            nextEmail is null ||
            statusEmail is null ||
            !string.Equals(previousEmail, nextEmail, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(nextEmail, statusEmail, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var statusOrganizationId = NormalizeClaudeAuthStatusIdentityValue(status.OrganizationUuid);
        var authOrganizationId = NormalizeClaudeAuthStatusIdentityValue(authStatus.Value.OrganizationId);
        // If the credential has an organization but the auth status does not, string.Equals with
        // null returns false and the status is not preserved.
        return statusOrganizationId is null ||
               string.Equals(statusOrganizationId, authOrganizationId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when the status does not qualify for a read or the credential file's last write
    /// time can't be read. Because the last write time is part of the identity, any rewrite of the
    /// file produces a new identity.
    /// </summary>
    private static ClaudeAuthStatusCacheIdentity? ResolveClaudeAuthStatusCacheIdentity(Security.ClaudeCredentialStatus status)
    {
        if (!ShouldReadClaudeAuthStatus(status))
        {
            return null;
        }

        var credentialFileLastWriteUtc = GetCredentialFileLastWriteUtc(status.ActiveCredentialFilePath);
        if (credentialFileLastWriteUtc is not { } lastWriteUtc)
        {
            return null;
        }

        return new ClaudeAuthStatusCacheIdentity(
            status.Source,
            status.ActiveCredentialFilePath,
            lastWriteUtc,
            NormalizeClaudeAuthStatusIdentityValue(status.OrganizationUuid),
            NormalizeClaudeAuthStatusIdentityValue(status.SubscriptionType),
            NormalizeClaudeAuthStatusIdentityValue(status.RateLimitTier),
            NormalizeClaudeAuthStatusIdentityValue(status.AccountEmail));
    }

    private static string? NormalizeClaudeAuthStatusIdentityValue(string? value)
    {
        // Blank or whitespace-only values become null; others are trimmed. Example: " pro "
        // becomes "pro", so padding does not create a distinct identity.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static bool ShouldReadClaudeAuthStatus(Security.ClaudeCredentialStatus status)
    {
        // A read qualifies only when the CLI is available, the credential comes from the Claude
        // Code file with a non-blank path, and the token is valid, expired or rejected.
        return status is { IsClaudeCliAvailable: true, Source: Security.CredentialSource.ClaudeCodeFile } &&
               !string.IsNullOrWhiteSpace(status.ActiveCredentialFilePath) &&
               status.Kind is Security.ClaudeCredentialStatusKind.ClaudeCodeTokenValid or
                   Security.ClaudeCredentialStatusKind.ClaudeCodeTokenExpired or
                   Security.ClaudeCredentialStatusKind.ClaudeCodeTokenRejected;
    }

    private void ShowExpiryHintCore(string? text, long? operationVersion)
    {
        if (!CanApplyClaudeOperation(operationVersion))
        {
            return;
        }
        // Both Text and Inlines are cleared, so no content remains in the collapsed row however
        // the previous hint was set.
        if (string.IsNullOrWhiteSpace(text))
        {
            ClaudeAiExpiryText.Text = string.Empty;
            ClaudeAiExpiryText.Inlines.Clear();
            ClaudeAiExpiryText.Visibility = Visibility.Collapsed;
            return;
        }

        SetClaudeHintText(ClaudeAiExpiryText, text);
        ClaudeAiExpiryText.TextWrapping = TextWrapping.Wrap;
        ClaudeAiExpiryText.Visibility = Visibility.Visible;
    }

    private void UpdateClaudeTimestampText(DateTime? lastCheckedUtc = null, DateTime? lastSuccessfulUpdateUtc = null)
    {
        // Both arguments default to null and are forwarded unchanged.
        UpdateClaudeTimestampTextCore(lastCheckedUtc, lastSuccessfulUpdateUtc);
    }

    /// <summary>
    /// Precedence: the service's poll time when it has one. With no service, a time recorded from
    /// the service path. Otherwise, a direct-read time, but only while its credential key still
    /// matches. Otherwise null. Example: a service exists but reports no poll time, and the stored
    /// time came from the service: the result is null.
    /// </summary>
    private DateTime? GetClaudeLastSuccessfulUpdateUtc()
    {
        var serviceSuccessfulUpdateUtc = _claudeService?.GetLastSuccessfulPollUtc();
        if (serviceSuccessfulUpdateUtc is not null)
        {
            return serviceSuccessfulUpdateUtc;
        }

        if (_claudeService is null && !_lastClaudeSuccessfulUpdateFromDirectSettingsRead)
        {
            return _lastClaudeSuccessfulUpdateUtc;
        }

        return _lastClaudeSuccessfulUpdateFromDirectSettingsRead && IsClaudeDirectSuccessfulUpdateForCurrentCredential()
            ? _lastClaudeSuccessfulUpdateUtc
            : null;
    }

    private void RememberClaudeServiceSuccessfulUpdateUtc(DateTime? lastSuccessfulPollUtc)
    {
        // Service times carry no credential key, so a later credential change does not invalidate
        // them.
        _lastClaudeSuccessfulUpdateUtc = lastSuccessfulPollUtc;
        _lastClaudeSuccessfulUpdateFromDirectSettingsRead = false;
        _lastClaudeSuccessfulUpdateCredentialKey = null;
    }

    private void RememberClaudeDirectSuccessfulUpdateUtc(
        DateTime lastSuccessfulUpdateUtc,
        string token,
        Security.ClaudeCredentialStatus credentialStatus)
    {
        _lastClaudeSuccessfulUpdateUtc = lastSuccessfulUpdateUtc;
        _lastClaudeSuccessfulUpdateFromDirectSettingsRead = true;
        // The key is built from the token and the credential status, so switching credentials
        // makes this time stop counting as current.
        _lastClaudeSuccessfulUpdateCredentialKey = BuildClaudeSuccessfulUpdateCredentialKey(token, credentialStatus);
    }

    private bool IsClaudeDirectSuccessfulUpdateForCurrentCredential()
    {
        // With no recorded key, or no current access token, the stored direct time is not treated
        // as belonging to the current credential.
        if (string.IsNullOrEmpty(_lastClaudeSuccessfulUpdateCredentialKey))
        {
            return false;
        }

        var token = _claudeCredentialProvider.GetAccessToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var credentialStatus = _claudeCredentialProvider.InspectStatus();
        // The key is rebuilt from the current token and status and compared ordinally,
        // case-sensitive, against the stored key.
        return string.Equals(
            _lastClaudeSuccessfulUpdateCredentialKey,
            BuildClaudeSuccessfulUpdateCredentialKey(token, credentialStatus),
            StringComparison.Ordinal);
    }
}
