/*
 * Runs the Codex part of the settings window. It applies refresh results and status text to the
 * window's controls, reads or refreshes usage snapshots through the usage service or the App,
 * decides when a recent quota snapshot can be reused on reconnect, and runs the stale state DB
 * cleanup dialog flow. Methods that touch the UI after background work first pass an operation
 * version to CanApplyCodexOperation, and return without changes when it fails. Reconnect reuse has
 * two halves. UpdateCodexReconnectReusableQuotaSnapshotState stores a snapshot together with its
 * account boundary after a good app-server read. TryReuseCodexReconnectQuotaSnapshot later hands
 * that snapshot back to the service only if freshness, credentials, runtime state and account
 * identity still match. The disconnect and logout handlers save settings before they change any
 * service state.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.Diagnostics;
using ResourceRadar.SettingsUi;

namespace ResourceRadar
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Stores the startup trace summary provider in its field; passing null clears it.
        /// </summary>
        internal void SetDiagnosticsStartupTraceSummaryProvider(Func<DiagnosticsStartupTraceSummary>? summaryProvider)
        {
            _diagnosticsStartupTraceSummaryProvider = summaryProvider;
        }

        /// <summary>
        /// Stores the hardware temperature summary provider; null clears it.
        /// </summary>
        internal void SetDiagnosticsHardwareTemperatureSummaryProvider(
            Func<DiagnosticsHardwareTemperatureArtifactSummary>? summaryProvider)
        {
            _diagnosticsHardwareTemperatureSummaryProvider = summaryProvider;
        }

        /// <summary>
        /// Stores a function that takes text and returns a bool; null removes the override.
        /// </summary>
        internal void SetDiagnosticClipboardOverride(Func<string, bool>? clipboardOverride)
        {
            _diagnosticClipboardOverride = clipboardOverride;
        }

        /// <summary>
        /// Stores the function that supplies a cleanup report; null clears it.
        /// </summary>
        internal void SetCodexStateCleanupReportOverride(Func<CodexStateFileCleanupReport>? reportProvider)
        {
            _codexStateCleanupReportOverride = reportProvider;
        }

        private ICodexStateCleanupInteraction GetCodexStateCleanupInteraction()
        {
            // The default interaction is created on first use and kept in the field, so every
            // later call returns that same instance.
            return _codexStateCleanupInteraction ??= new CodexStateCleanupInteraction();
        }

        private void ApplyCodexStateCleanupReport(CodexStateFileCleanupReport report, long? operationVersion)
        {
            // A result from a superseded operation is dropped before any control is touched.
            if (!CanApplyCodexOperation(operationVersion))
            {
                return;
            }

            // Each control is null-checked, so the method skips any control that is not present.
            if (CodexStateCleanupText is not null)
            {
                CodexStateCleanupText.Text = string.Empty;
                CodexStateCleanupText.Visibility = Visibility.Collapsed;
            }

            if (CodexStateCleanupButton is not null)
            {
                CodexStateCleanupButton.Visibility =
                    report.HasCleanupCandidates ? Visibility.Visible : Visibility.Collapsed;
                // The button stays disabled while a cleanup runs, even when candidates exist. Its
                // caption is only reset when no cleanup is running, so the "Cleaning..." label set
                // by the click handler survives a report applied mid-run.
                CodexStateCleanupButton.IsEnabled = !_isCodexStateCleanupRunning && report.HasCleanupCandidates;
                if (!_isCodexStateCleanupRunning)
                {
                    CodexStateCleanupButton.Content = "Clean Up Stale State DBs";
                }
            }
        }

        private void UpdateCodexWarningText(string? warningText)
        {
            // Both Text and Inlines are cleared first, so an earlier warning never remains. Null
            // or whitespace input leaves the block collapsed and empty.
            if (CodexAccountWarningText is not null)
            {
                CodexAccountWarningText.Text = string.Empty;
                CodexAccountWarningText.Inlines.Clear();
                CodexAccountWarningText.Visibility = Visibility.Collapsed;
                if (string.IsNullOrWhiteSpace(warningText))
                {
                    return;
                }

                SetCodexWarningSummaryText(CodexAccountWarningText, warningText);
                CodexAccountWarningText.TextWrapping = TextWrapping.Wrap;
                CodexAccountWarningText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Splits the text into lines and renders each one, with a LineBreak inline between lines
        /// but not before the first.
        /// </summary>
        private static void SetCodexWarningSummaryText(TextBlock textBlock, string text)
        {
            textBlock.Inlines.Clear();
            textBlock.Text = string.Empty;

            // CRLF and lone CR are turned into LF before the split. For example "a\r\nb\rc"
            // becomes three lines joined by two LineBreak inlines, and "a\r\n" gives "a" plus one
            // empty trailing line.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    textBlock.Inlines.Add(new LineBreak());
                }

                AddCodexWarningSummaryLine(textBlock, lines[i]);
            }
        }

        private static void AddCodexWarningSummaryLine(TextBlock textBlock, string line)
        {
            // The prefix match is ordinal and case-sensitive. A line that does not start with the
            // label becomes a single plain run.
            if (!line.StartsWith(SettingsWarningLabel, StringComparison.Ordinal))
            {
                textBlock.Inlines.Add(new Run(line));
                return;
            }

            textBlock.Inlines.Add(new Run(SettingsWarningLabel)
            {
                FontWeight = FontWeights.Bold
            });
            // Everything after the label, including any leading space, goes into a normal-weight
            // run that follows the bold label run.
            textBlock.Inlines.Add(new Run(line[SettingsWarningLabel.Length..]));
        }

        internal static string? BuildCodexAccountDisplayText(
            CodexCredentialStatus credentialStatus,
            CodexAuthMetadataSnapshot metadata,
            CodexAppServerAuthoritativeUsageState runtimeState)
        {
            // Returns text only when the runtime reports an account id but no email, and the
            // displayed email does not come from local auth metadata. Every other combination
            // returns null, which means there is no extra line to show.
            var alignment = CodexAccountAlignment.Evaluate(metadata, runtimeState);
            if (alignment.HasRuntimeAccountId
                && !alignment.HasRuntimeEmail
                && alignment.DisplayEmailSource != CodexAccountEmailSource.LocalAuthMetadata)
            {
                return "Current ChatGPT account is detected, but the Codex app-server does not expose a verifiable email address.";
            }

            return null;
        }

        internal static bool ShouldAttemptSilentAlignment(
            CodexCredentialStatus credentialStatus,
            CodexAuthMetadataSnapshot metadata,
            CodexAppServerAuthoritativeUsageState runtimeState,
            CodexAppServerStartupState? startupState = null)
        {
            // The comparison is with false, so a null startup state or null executable location
            // does not block an attempt. Only a location known to be missing does.
            if (startupState?.ExecutableLocation?.IsFound == false)
            {
                return false;
            }
            if (!CodexConnectionState.CanUseDetectedCredential(credentialStatus))
            {
                return false;
            }

            // Local metadata must have no detail message, a ChatGPT access token and an account
            // id. After that, only the RuntimeMissing, Aligned and RuntimeEmailMissing alignment
            // kinds return true.
            if (!string.IsNullOrWhiteSpace(metadata.DetailMessage)
                || !metadata.HasChatGptAccessToken
                || !metadata.AccountIdPresent)
            {
                return false;
            }

            var alignment = CodexAccountAlignment.Evaluate(metadata, runtimeState);
            return alignment.Kind is CodexAccountAlignmentKind.RuntimeMissing
                or CodexAccountAlignmentKind.Aligned
                or CodexAccountAlignmentKind.RuntimeEmailMissing;
        }

        private void ApplyCodexRefreshPresentationCore(
            CodexRefreshPresentation presentation,
            CodexUsageSnapshot usageSnapshot,
            CodexAuthMetadataSnapshot authMetadata,
            CodexAppServerAuthoritativeUsageState runtimeState,
            CodexCredentialStatus credentialStatus,
            long? operationVersion)
        {
            if (!CanApplyCodexOperation(operationVersion))
            {
                return;
            }

            var showConfiguredPanel = presentation.ShowConfiguredPanel;
            // Connected requires both a connected result and a Connected presentation state. A
            // connected result with any other state is treated as not connected.
            var connected = presentation.Result.IsConnected
                && presentation.StatusPresentation.PresentationState == CodexSettingsPresentationStateKind.Connected;
            ApplyCodexConfiguredActionState(showConfiguredPanel, connected);

            // Steps run in this order: action state, auto-detect status, timestamps, button
            // visibility, and finally caching the credential health.
            ApplyCodexAutoDetectPresentation(
                presentation,
                usageSnapshot,
                authMetadata,
                runtimeState,
                credentialStatus);

            UpdateCodexTimestampTextCore(
                presentation.Result.LastCheckedUtc,
                presentation.Result.LastSuccessfulUpdateUtc,
                operationVersion);
            CodexUseAutoButton.Visibility = presentation.ShowUseAutoButton
                ? Visibility.Visible
                : Visibility.Collapsed;
            var showSignInButton = presentation.ShowSignInButton;
            CodexSignInButton.Visibility = showSignInButton
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The CLI hint is collapsed first and only re-evaluated while the sign-in button is
            // visible, so this method can show it only next to that button.
            CodexCliRequiredHint.Visibility = Visibility.Collapsed;
            if (showSignInButton)
            {
                UpdateCodexCliHintVisibility();
            }
            _lastCodexCredentialHealth = presentation.CredentialHealth;

            // While a refresh is in progress the refresh button is left alone. Otherwise it is
            // recomputed from the last stored credential status, and the lock timer is updated.
            if (!_isCodexRefreshing)
            {
                ApplyCodexExplicitRefreshButtonStateCore(_lastCodexCredentialStatus);
                UpdateRefreshButtonLockTimer();
            }
        }

        private void SetCodexAutoDetectStatusCore(Color color, string text, bool showUseAutoButton = false, long? operationVersion = null)
        {
            if (!CanApplyCodexOperation(operationVersion))
            {
                return;
            }

            // The header tone is mapped from the color, and the same text goes to both the header
            // and the detail line.
            ApplyCodexFallbackProviderHeaderStatus(text, showUseAutoButton, MapCodexFallbackHeaderTone(color));
            UpdateCodexStatusDetailText(text);
            CodexUseAutoButton.Visibility = showUseAutoButton
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void SetCodexTransientStatusCore(Color color, string text, bool showUseAutoButton = false, long? operationVersion = null)
        {
            if (!CanApplyCodexOperation(operationVersion))
            {
                return;
            }

            // Transient messages pass through the same header, detail and use-auto steps as
            // auto-detect messages.
            ApplyCodexFallbackProviderHeaderStatus(text, showUseAutoButton, MapCodexFallbackHeaderTone(color));
            UpdateCodexStatusDetailText(text);
            CodexUseAutoButton.Visibility = showUseAutoButton
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private static Color ResolveCodexAutoDetectStatusColor(CodexAutoDetectStatusTone tone)
        {
            // Any tone other than Active, Warning or Error, including values not named in the
            // enum, falls back to gray.
            return tone switch
            {
                CodexAutoDetectStatusTone.Active => Colors.Green,
                CodexAutoDetectStatusTone.Warning => Colors.Orange,
                CodexAutoDetectStatusTone.Error => Colors.Red,
                _ => Colors.Gray
            };
        }

        private CodexUsageSnapshot ReadCodexSettingsSnapshotFromService(CodexUsageService codexService)
        {
            // Uses the service's current snapshot without refreshing it. With no service, it reads
            // directly, scoped by the credential provider.
            return codexService is not null
                ? codexService.GetSnapshot()
                : ResolveCodexSnapshotWithoutService();
        }

        private CodexUsageSnapshot RefreshCodexUsageSnapshot(
            CodexRefreshOrigin origin,
            string? quotaReadPathText = null)
        {
            var codexService = _codexService;
            // Only a Reconnect refresh tries to get the service from the App when none is held.
            // Other origins go straight to the no-service path.
            if (codexService is null && origin == CodexRefreshOrigin.Reconnect)
            {
                codexService = (Application.Current as App)?.GetCurrentCodexUsageService(_settingsService);
            }
            if (codexService is not null)
            {
                // The read path label is recorded before the refresh. An explicit label overrides
                // the one derived from the origin.
                _codexQuotaReadPathText = quotaReadPathText ?? ResolveCodexQuotaReadPathText(origin);
                if (Application.Current is App app)
                {
                    // Watcher refreshes invalidate the credential cache and are tagged Watcher.
                    // All other origins use the App's default refresh, or ManualRescan when the
                    // service is called directly.
                    return origin == CodexRefreshOrigin.BackgroundWatcher
                        ? app.RefreshCodexUsageFromSettings(
                            codexService,
                            new CodexUsageRefreshOptions(
                                InvalidateCredentialCache: true,
                                Origin: CodexUsageRefreshOrigin.Watcher))
                        : app.RefreshCodexUsageFromSettings(codexService);
                }

                return origin == CodexRefreshOrigin.BackgroundWatcher
                    ? codexService.RefreshNow(
                        new CodexUsageRefreshOptions(
                            InvalidateCredentialCache: true,
                            Origin: CodexUsageRefreshOrigin.Watcher))
                    : codexService.RefreshNow(CodexUsageRefreshOptions.ManualRescan);
            }

            // With no service the path label is cleared. A reconnect then returns an unavailable
            // snapshot bounded by the current switch boundary and does not read any data.
            _codexQuotaReadPathText = null;
            return origin == CodexRefreshOrigin.Reconnect
                ? CreateUnavailableCodexUsageSnapshot(
                    CodexUsageReadScopeResolver.Resolve(_codexCredentialProvider).SwitchBoundaryUtc)
                : ResolveCodexSnapshotWithoutService();
        }

        private static string ResolveCodexQuotaReadPathText(CodexRefreshOrigin origin)
        {
            // Any origin other than Reconnect or BackgroundWatcher, such as UserInitiated, is
            // labelled manual.
            return origin switch
            {
                CodexRefreshOrigin.Reconnect => "Codex app-server rateLimits read, reconnect",
                CodexRefreshOrigin.BackgroundWatcher => "Codex app-server rateLimits read, watcher",
                _ => "Codex app-server rateLimits read, manual"
            };
        }

        private bool TryReuseCodexReconnectQuotaSnapshot(
            long requestVersion,
            out CodexUsageSnapshot usageSnapshot)
        {
            // Each failed guard returns false and leaves the out value as default, so callers must
            // ignore it on false.
            usageSnapshot = default!;
            if (!CanApplyCodexOperation(requestVersion)
                || _lastCodexReconnectReusableQuotaSnapshot is not { } reusable
                || _codexService is null)
            {
                return false;
            }

            var now = GetCodexExplicitRefreshNowUtc();
            // The cached read must be recent and must hold app-server rate-limit data with no read
            // boundary. Other data sources are never reused.
            if (!IsRecentCodexReconnectReusableSnapshot(reusable, now)
                || !(reusable.Snapshot.HasUsageData
                    && reusable.Snapshot.UsageDataStatus == CodexUsageDataStatus.AppServerRateLimits
                    && !reusable.Snapshot.HasUsageReadBoundary))
            {
                return false;
            }

            var credentialStatus = _codexCredentialProvider.InspectStatus();
            // Only a valid OAuth token that does not qualify for saved-refresh-token use passes
            // this check.
            if (credentialStatus.Kind != CodexCredentialStatusKind.OAuthTokenValid
                || CodexConnectionState.CanUseSavedRefreshToken(credentialStatus))
            {
                return false;
            }

            var authMetadata = _codexCredentialProvider.InspectAuthMetadata();
            var runtimeState = _codexCredentialProvider.GetAuthoritativeUsageState();
            // The runtime must have a snapshot, must not suppress usage, and must have no account
            // switch boundary.
            if (!runtimeState.HasSnapshot || runtimeState.SuppressUsage || runtimeState.SwitchBoundaryUtc is not null)
            {
                return false;
            }

            var startupState = _getCodexAppServerStartupState?.Invoke()
                ?? (Application.Current as App)?.GetCodexAppServerStartupState();
            // Reuse is declined whenever silent alignment would be attempted, so that case never
            // takes the cached path.
            if (ShouldAttemptSilentAlignment(credentialStatus, authMetadata, runtimeState, startupState))
            {
                return false;
            }

            // An active backoff, a failed authoritative read, or an attempted read that produced
            // no snapshot each block reuse.
            if (_codexService.GetBackoffUntilUtc() is not null)
            {
                return false;
            }

            var authoritativeReadOutcome = _codexService.GetLastAuthoritativeReadOutcome();
            if (authoritativeReadOutcome.HasFailure
                || (authoritativeReadOutcome.Attempted && !authoritativeReadOutcome.ProducedUsageSnapshot))
            {
                return false;
            }

            // The value is non-null here because HasSnapshot was checked above. The boundary built
            // now must equal the stored one, and local auth must match the runtime account id and
            // auth mode.
            var runtimeSnapshot = runtimeState.Snapshot!.Value;
            if (!TryCreateCodexReconnectAccountBoundary(runtimeSnapshot, out var currentBoundary)
                || !currentBoundary.Equals(reusable.AccountBoundary)
                || !IsCodexLocalAuthAlignedWithRuntime(authMetadata, runtimeSnapshot))
            {
                return false;
            }

            // The service may still refuse the snapshot. On success the label marks the data as
            // reused, and the service's own snapshot is returned, with true only if it has usage
            // data.
            if (!_codexService.TryApplyReconnectReusableSnapshot(
                    reusable.Snapshot,
                    reusable.LastSuccessfulQuotaReadUtc))
            {
                return false;
            }

            _codexQuotaReadPathText = CodexReconnectReusedQuotaReadPathText;
            usageSnapshot = _codexService.GetSnapshot();
            return usageSnapshot.HasUsageData;
        }

        private static bool IsRecentCodexReconnectReusableSnapshot(
            CodexReconnectReusableQuotaSnapshot reusable,
            DateTime nowUtc)
        {
            // Both times are normalized to UTC first. With a maximum age M, a read at time T is
            // rejected when now equals T+M because the bound is strict. It is also rejected when
            // now is earlier than T.
            var normalizedNow = NormalizeCodexUtc(nowUtc);
            var normalizedRead = NormalizeCodexUtc(reusable.LastSuccessfulQuotaReadUtc);

            return normalizedNow >= normalizedRead
                && normalizedNow - normalizedRead < CodexReconnectReusableSnapshotMaxAge;
        }

        private void UpdateCodexReconnectReusableQuotaSnapshotState(
            CodexUsageSnapshot usageSnapshot,
            CodexAppServerAuthoritativeUsageState runtimeState,
            CodexAuthoritativeUsageReadOutcome authoritativeReadOutcome,
            DateTime? lastSuccessfulQuotaReadUtc)
        {
            // A failed or unproductive authoritative read clears the cache, so a later reconnect
            // cannot reuse data from before that failure.
            if (authoritativeReadOutcome.HasFailure
                || (authoritativeReadOutcome.Attempted && !authoritativeReadOutcome.ProducedUsageSnapshot))
            {
                _lastCodexReconnectReusableQuotaSnapshot = null;
                return;
            }

            // Any other condition that disqualifies the snapshot returns early and keeps the
            // previous cache entry unchanged rather than clearing it.
            if (!usageSnapshot.HasUsageData
                || usageSnapshot.UsageDataStatus != CodexUsageDataStatus.AppServerRateLimits
                || usageSnapshot.HasUsageReadBoundary
                || lastSuccessfulQuotaReadUtc is null
                || !runtimeState.HasSnapshot
                || runtimeState.SuppressUsage
                || runtimeState.SwitchBoundaryUtc is not null
                || !TryCreateCodexReconnectAccountBoundary(
                    runtimeState.Snapshot!.Value,
                    out var accountBoundary))
            {
                return;
            }

            // The read time is stored in UTC so the freshness check compares like with like.
            _lastCodexReconnectReusableQuotaSnapshot = new CodexReconnectReusableQuotaSnapshot(
                usageSnapshot,
                NormalizeCodexUtc(lastSuccessfulQuotaReadUtc.Value),
                accountBoundary);
        }

        private static bool TryCreateCodexReconnectAccountBoundary(
            CodexAppServerAuthoritativeAuthSnapshot snapshot,
            out CodexReconnectAccountBoundary boundary)
        {
            boundary = default;
            // Suppressed usage never produces a boundary. Whether the built boundary is usable is
            // decided by its IsUsable property.
            if (snapshot.SuppressUsage)
            {
                return false;
            }

            // A blank auth mode becomes an empty string, while a blank account id, email or plan
            // type stays null.
            var authMode = NormalizeCodexBoundaryValue(snapshot.AuthMode) ?? string.Empty;
            var accountId = NormalizeCodexBoundaryValue(snapshot.AccountId);
            var email = NormalizeCodexBoundaryValue(snapshot.Email);
            var planType = NormalizeCodexBoundaryValue(snapshot.PlanType);
            boundary = new CodexReconnectAccountBoundary(accountId, authMode, email, planType);
            return boundary.IsUsable;
        }

        private static bool IsCodexLocalAuthAlignedWithRuntime(
            CodexAuthMetadataSnapshot metadata,
            CodexAppServerAuthoritativeAuthSnapshot runtimeSnapshot)
        {
            // Uses the same metadata preconditions as ShouldAttemptSilentAlignment, then requires
            // account id and auth mode to be non-empty on both sides and equal after
            // normalization. For example " ABC " and "abc" match.
            if (!string.IsNullOrWhiteSpace(metadata.DetailMessage)
                || !metadata.HasChatGptAccessToken
                || !metadata.AccountIdPresent)
            {
                return false;
            }

            var metadataAccountId = NormalizeCodexBoundaryValue(metadata.AccountId);
            var runtimeAccountId = NormalizeCodexBoundaryValue(runtimeSnapshot.AccountId);
            if (string.IsNullOrEmpty(metadataAccountId)
                || string.IsNullOrEmpty(runtimeAccountId)
                || !string.Equals(metadataAccountId, runtimeAccountId, StringComparison.Ordinal))
            {
                return false;
            }

            var metadataAuthMode = NormalizeCodexBoundaryValue(metadata.AuthMode);
            var runtimeAuthMode = NormalizeCodexBoundaryValue(runtimeSnapshot.AuthMode);
            return !string.IsNullOrEmpty(metadataAuthMode)
                && !string.IsNullOrEmpty(runtimeAuthMode)
                && string.Equals(metadataAuthMode, runtimeAuthMode, StringComparison.Ordinal);
        }

        private static string? NormalizeCodexBoundaryValue(string? value)
        {
            // Trimming and invariant lower-casing make boundary comparisons ignore case and
            // surrounding whitespace. Null, empty and whitespace-only values all map to null.
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim().ToLowerInvariant();
        }

        private static DateTime NormalizeCodexUtc(DateTime value)
        {
            // ToUniversalTime treats Local and Unspecified values as local time. Only values
            // already marked Utc pass through unchanged.
            return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        }

        private CodexUsageSnapshot ResolveCodexSnapshotWithoutService()
        {
            var readScope = CodexUsageReadScopeResolver.Resolve(_codexCredentialProvider);
            // When the read scope suppresses usage, no read happens, and an unavailable snapshot
            // carries the switch boundary.
            if (readScope.SuppressUsage)
            {
                return CreateUnavailableCodexUsageSnapshot(readScope.SwitchBoundaryUtc);
            }

            // The injected read function gets the switch boundary. If the function is absent or
            // returns null, an unavailable snapshot is returned instead.
            return _codexUsageSnapshotReadFunc?.Invoke(readScope.SwitchBoundaryUtc)
                ?? CreateUnavailableCodexUsageSnapshot(readScope.SwitchBoundaryUtc);
        }

        private static CodexUsageSnapshot CreateUnavailableCodexUsageSnapshot(DateTime? usageReadBoundaryUtc)
        {
            // Zero for both numeric values and IsAvailable false, with the read boundary copied
            // onto the snapshot.
            return new CodexUsageSnapshot(0, 0, IsAvailable: false)
            {
                UsageReadBoundaryUtc = usageReadBoundaryUtc
            };
        }

        private void CodexRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before either path runs, so it holds whether the disabled-service
            // reconnect handles the click or a normal refresh follows.
            _forceNextCodexCleanupInspection = true;
            if (TryStartCodexDisabledRefreshReconnect())
            {
                return;
            }

            RequestCodexRefresh(
                allowTokenRefresh: true,
                origin: CodexRefreshOrigin.UserInitiated,
                userTriggered: true);
        }

        private async void CodexStateCleanupButton_Click(object sender, RoutedEventArgs e)
        {
            // The running flag keeps a second click from starting another cleanup while this async
            // void handler is still awaiting.
            if (_isCodexStateCleanupRunning)
            {
                return;
            }

            var interaction = GetCodexStateCleanupInteraction();
            var prompt = ReadCodexStateCleanupReport();
            // A fresh report updates the button before any dialog appears. A null version is
            // passed because this is not tied to a refresh operation.
            ApplyCodexStateCleanupReport(prompt, null);

            if (prompt.HasInspectionError)
            {
                interaction.ShowDialog(
                    this,
                    "Unable to inspect local Codex state DB files right now. Try again.",
                    "Codex Cleanup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!prompt.HasCleanupCandidates)
            {
                interaction.ShowDialog(
                    this,
                    "No stale internal Codex state DB files were found.",
                    "Codex Cleanup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var confirmation = interaction.ShowDialog(
                this,
                BuildCodexStateCleanupConfirmationText(prompt),
                "Codex Cleanup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            // The flag is set before the first await, so a click that arrives during the cleanup
            // returns at the guard above.
            _isCodexStateCleanupRunning = true;
            SetCodexStateCleanupButtonState(true, "Cleaning...");

            try
            {
                var codexRootPath = ResolveCodexCleanupRootPath();
                // ConfigureAwait(true) resumes on the UI thread, which the control and dialog
                // updates after the await require.
                var result = await interaction.CleanupAsync(codexRootPath, DateTime.UtcNow).ConfigureAwait(true);

                // The window may close while the file-system work runs,
                // so re-check it before touching any control again.
                if (!CanApplySettingsWindowUiAfterAwait())
                {
                    return;
                }

                ApplyCodexStateCleanupReport(result.ReportAfterCleanup, null);
                interaction.ShowDialog(
                    this,
                    BuildCodexStateCleanupResultText(result),
                    "Codex Cleanup",
                    MessageBoxButton.OK,
                    result.HasFailures ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (CanApplySettingsWindowUiAfterAwait())
                {
                    interaction.ShowDialog(
                        this,
                        BuildCodexStateCleanupErrorText(ex),
                        "Codex Cleanup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                // The fault is recorded even when the window has closed and no dialog could be
                // shown.
                RecordSettingsUiHandlerFault("CodexStateCleanupFault", ex);
            }
            finally
            {
                // The flag is always cleared, even after an exception. Cleanup UI is refreshed
                // only while the window is still open.
                _isCodexStateCleanupRunning = false;
                if (CanApplySettingsWindowUiAfterAwait())
                {
                    RefreshCodexStateCleanupUi();
                }
            }
        }

        private bool CanApplySettingsWindowUiAfterAwait()
        {
            // This is true until the window starts closing. Code that resumes after an await
            // checks it before touching controls.
            return !_isWindowClosingOrClosed;
        }

        private static string BuildCodexStateCleanupConfirmationText(CodexStateFileCleanupReport report)
        {
            // Only candidate groups are counted, and their file paths are summed. For example,
            // candidate groups with 3 and 4 files give groupCount 2 and fileCount 7. Non-candidate
            // groups add nothing.
            var groupCount = report.Groups.Count(group => group.IsCleanupCandidate);
            var fileCount = report.Groups
                .Where(group => group.IsCleanupCandidate)
                .Sum(group => group.FilePaths.Count);
            var activeGroupText = string.IsNullOrWhiteSpace(report.ActiveGroupName)
                ? "The newest state DB group will be kept."
                : $"The newest group ({report.ActiveGroupName}) will be kept.";

            return
                $"Remove {groupCount} stale internal state DB {Pluralize(groupCount, "group")} " +
                $"({fileCount} {Pluralize(fileCount, "file")}, {FormatByteSize(report.ReclaimableBytes)})?" +
                $"{Environment.NewLine}{Environment.NewLine}{activeGroupText}";
        }

        private static string BuildCodexStateCleanupResultText(CodexStateFileCleanupResult result)
        {
            // Zero deletions with no failures gives a fixed message. A run that deleted nothing
            // but had failures still reports the failed count.
            if (result.DeletedFileCount == 0 && !result.HasFailures)
            {
                return "No stale internal Codex state DB files were removed.";
            }

            var summary =
                $"Removed {result.DeletedGroupCount} stale {Pluralize(result.DeletedGroupCount, "group")} and " +
                $"{result.DeletedFileCount} {Pluralize(result.DeletedFileCount, "file")} " +
                $"({FormatByteSize(result.DeletedBytes)}).";
            if (!result.HasFailures)
            {
                return summary;
            }

            return
                summary +
                $"{Environment.NewLine}{Environment.NewLine}" +
                $"{result.FailedFileCount} {Pluralize(result.FailedFileCount, "file")} could not be removed. " +
                $"Close Codex / VS Code if those files are still in use, then try again.";
        }

        private static string BuildCodexStateCleanupErrorText(Exception ex)
        {
            // When the exception has a message, it is appended after a blank line. An empty or
            // whitespace message leaves only the generic sentence.
            return string.IsNullOrWhiteSpace(ex.Message)
                ? "Unable to clean up local Codex state DB files right now. Try again."
                : $"Unable to clean up local Codex state DB files right now. Try again.{Environment.NewLine}{Environment.NewLine}{ex.Message}";
        }

        private void CodexHeaderDisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The credential cache is invalidated before settings are saved. If saving fails, the
            // method returns before the disconnect boundary, App update and UI reset.
            InvalidateCodexReadPolicyState(invalidateSharedTailCache: true);
            var settings = _settingsService.Current.Clone();
            // Editing a clone means a failed TryUpdateSettings leaves the current settings
            // unchanged.
            settings.CodexServiceEnabled = false;
            settings.CodexAutoConnectSuppressed = true;
            if (!TryUpdateSettings(settings))
            {
                return;
            }

            // The operation boundary starts only after the settings are saved, before the App
            // stops the service and the status is cleared.
            BeginCodexDisconnectOperationBoundary();

            if (Application.Current is App app)
            {
                app.UpdateCodexServiceState(false);
            }

            UpdateCodexStatus(null);
            SetCodexRefreshButtonState(false, null, null);
        }

        private void ClaudeAiLogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Follows the same save-first order as the Codex disconnect, without invalidating a
            // credential cache.
            var settings = _settingsService.Current.Clone();
            settings.ClaudeServiceEnabled = false;
            settings.ClaudeAutoConnectSuppressed = true;
            if (!TryUpdateSettings(settings))
            {
                return;
            }

            BeginClaudeDisconnectOperationBoundary();

            if (Application.Current is App app)
            {
                app.UpdateClaudeServiceState();
            }

            CheckClaudeAiStatus();
            SetClaudeRefreshButtonState(false);
        }

        public void RefreshCodexAiStatus()
        {
            // A background watcher refresh does not allow token refresh and is not marked as user
            // triggered, unlike the refresh button click.
            RequestCodexRefresh(
                allowTokenRefresh: false,
                origin: CodexRefreshOrigin.BackgroundWatcher,
                userTriggered: false);
        }

        private void InvalidateCodexReadPolicyState(bool invalidateSharedTailCache)
        {
            // Clears the credential provider's cached state, so the next inspection reads it
            // again.
            _codexCredentialProvider.InvalidateCache();
        }

        public void RefreshClaudeAiStatus()
        {
            // Unlike the Codex watcher refresh, the Claude watcher refresh allows token refresh
            // and invalidates the credential cache.
            RequestClaudeRefreshCore(
                allowTokenRefresh: true,
                invalidateCredentialCache: true,
                userTriggered: false,
                origin: ClaudeRefreshOrigin.BackgroundWatcher);
        }
    }
}
