/*
 * Closes the settings shell's modal dialogs and puts keyboard focus back, maps each modal kind to
 * its title, icon, width, first focused control and visible panel, and builds the text report
 * shown in the diagnostics modal. Closing a temperature sensor modal stops its sampler and, if a
 * sensor choice was committed for that same metric while it was open, starts a detached refresh
 * that redraws the previews before and after an optional outside callback finishes. The report
 * path runs BuildDiagnosticsModalReportText into BuildDiagnosticsSnapshotBuilderInput, which reads
 * the clock once and gathers provider credential state, app environment, local data and hardware
 * temperature summaries under that one time. Several collectors catch failures other than
 * cancellation and out-of-memory and fall back to cached values or placeholder summaries, so one
 * failing source does not stop the report.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Compatibility;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;

namespace ResourceRadar
{
    public partial class SettingsWindow
    {
        private void CloseSettingsModal()
        {
            SettingsShellModalKind closingModalKind = GetPendingState().OpenModal;
            // Unknown stands for "no refresh needed" and stays that way unless a sensor modal
            // closes with a matching committed selection.
            HardwareTemperatureMetricKind committedTemperatureSensorMetricKind = HardwareTemperatureMetricKind.Unknown;
            if (IsTemperatureSensorModalKind(closingModalKind))
            {
                HardwareTemperatureMetricKind closingModalMetricKind = ResolveTemperatureMetricKind(closingModalKind);
                // The sampler is stopped before the modal state is cleared. The committed marker
                // only counts if it names the metric of this modal, so a choice committed for the
                // CPU sensor does not refresh anything when the GPU modal closes.
                StopTemperatureSensorModalSampler();
                if (_temperatureSensorSelectionCommittedWhileModalOpen == closingModalMetricKind)
                {
                    committedTemperatureSensorMetricKind = closingModalMetricKind;
                }

                // Clearing the marker for every sensor close means the next modal starts with no
                // committed selection.
                _temperatureSensorSelectionCommittedWhileModalOpen = HardwareTemperatureMetricKind.Unknown;
            }

            // Panels and the overlay are hidden even when no modal was open, so calling this with
            // nothing open still leaves a consistent hidden state.
            _pendingState = GetPendingState().WithOpenModal(SettingsShellModalKind.None);
            UpdateModalContentVisibility(SettingsShellModalKind.None);
            if (ModalOverlayHost != null)
                ModalOverlayHost.Visibility = System.Windows.Visibility.Collapsed;

            // With nothing closing there is no focus to restore and no refresh to start.
            if (closingModalKind == SettingsShellModalKind.None)
                return;

            // A return target recorded when the modal opened wins over the per-kind default. It is
            // cleared at once so a later close cannot reuse a stale element.
            FrameworkElement? focusTarget = _modalFocusReturnTarget ?? ResolveModalDefaultReturnTarget(closingModalKind);
            _modalFocusReturnTarget = null;
            // Both sources can yield null (for example, a header button that does not exist yet),
            // so the metric list is the last resort.
            if (focusTarget == null)
                focusTarget = MetricListBox;

            // Focus is restored before the refresh starts, so the refresh callback sees the modal
            // already closed.
            FocusElementIfAvailable(focusTarget);

            if (committedTemperatureSensorMetricKind != HardwareTemperatureMetricKind.Unknown)
            {
                // Fire-and-forget: the returned task is discarded, and
                // RefreshAfterTemperatureSensorModalCloseAsync swallows its own exceptions, so
                // nothing is lost unobserved.
                _ = RefreshAfterTemperatureSensorModalCloseAsync(committedTemperatureSensorMetricKind);
            }
        }

        /// <summary>
        /// Runs the optional committed-selection callback, redraws the preview at once, then waits
        /// for the callback's task and redraws again. The preview shows the state both before and
        /// after that work completes. Exceptions from starting or awaiting the callback are
        /// swallowed, so the second redraw still runs after a failed task.
        /// </summary>
        private async Task RefreshAfterTemperatureSensorModalCloseAsync(HardwareTemperatureMetricKind metricKind)
        {
            Task? closeRefreshCompleted = null;
            try
            {
                // The callback is optional. When it is absent, or returns null, only the immediate
                // redraw happens.
                if (_temperatureSensorSelectionCommittedAfterModalClose != null)
                {
                    closeRefreshCompleted = _temperatureSensorSelectionCommittedAfterModalClose(metricKind);
                }
            }
            catch
            {
            }

            // This redraw runs even when the callback threw, so the preview never waits on a
            // broken callback.
            RefreshTemperaturePreviewAfterModalClose(metricKind);

            if (closeRefreshCompleted == null)
                return;

            try
            {
                // A plain await keeps the captured synchronization context, so when this starts on
                // the UI thread the second redraw also runs there.
                await closeRefreshCompleted;
            }
            catch
            {
            }

            RefreshTemperaturePreviewAfterModalClose(metricKind);
        }

        private void RefreshTemperaturePreviewAfterModalClose(HardwareTemperatureMetricKind metricKind)
        {
            // Skips redrawing when the window is closing, or when the user reopened the sensor
            // modal for this metric while the callback was still running.
            if (_isWindowClosingOrClosed || IsTemperatureSensorModalOpenForMetric(metricKind))
                return;

            SettingsShellMetricItem? selectedMetric = GetSelectedSettingsShellMetricItem();
            // The redraw only applies if the selected metric still resolves to the same
            // temperature kind. Example: after closing the CPU sensor modal, if the user has since
            // selected a GPU metric, nothing is redrawn.
            if (selectedMetric == null || ResolveTemperatureMetricKind(selectedMetric.Key) != metricKind)
                return;

            RefreshDisplayModeCardPreviews(selectedMetric);
        }

        /// <summary>
        /// Picks the control that opened each modal kind, so closing returns focus where the user
        /// started. Any kind not listed, including None, maps to the metric list.
        /// </summary>
        private FrameworkElement? ResolveModalDefaultReturnTarget(SettingsShellModalKind modalKind)
        {
            return modalKind switch
            {
                SettingsShellModalKind.Diagnostics => HeaderDiagnosticsButton,
                SettingsShellModalKind.Settings => HeaderSettingsButton,
                SettingsShellModalKind.About => HeaderAboutButton,
                SettingsShellModalKind.CpuTemperatureSensor or SettingsShellModalKind.GpuTemperatureSensor =>
                    TemperatureSensorManualModeButton,
                _ => MetricListBox
            };
        }

        /// <summary>
        /// Chooses the first focused control when a modal opens. Diagnostics starts in the user
        /// message box, and the sensor modals start in their sensor list.
        /// </summary>
        private void FocusModalDefaultControl(SettingsShellModalKind modalKind)
        {
            FrameworkElement? target = modalKind switch
            {
                SettingsShellModalKind.Settings => ModalCloseButton,
                SettingsShellModalKind.Diagnostics => DiagnosticsUserMessageTextBox,
                SettingsShellModalKind.About => ModalCloseButton,
                SettingsShellModalKind.CpuTemperatureSensor or SettingsShellModalKind.GpuTemperatureSensor =>
                    TemperatureSensorModalListBox,
                _ => ModalCloseButton
            };

            // Named elements can still be null before the layout loads, so the close button is the
            // fallback.
            FocusElementIfAvailable(target ?? ModalCloseButton);
        }

        /// <summary>
        /// The parameter is declared non-nullable, but callers pass possibly-null named elements,
        /// so null is still checked.
        /// </summary>
        private static void FocusElementIfAvailable(FrameworkElement target)
        {
            // A hidden or disabled element cannot take focus, so focus is left where it is
            // instead.
            if (target == null || !target.IsVisible || !target.IsEnabled)
                return;

            // Focus sets logical focus inside the element's focus scope, and Keyboard.Focus moves
            // the actual keyboard focus there too.
            target.Focus();
            Keyboard.Focus(target);
        }

        /// <summary>
        /// Any kind without its own title, None included, falls back to "Settings".
        /// </summary>
        private static string ResolveModalTitle(SettingsShellModalKind modalKind)
        {
            return modalKind switch
            {
                SettingsShellModalKind.Diagnostics => DiagnosticCopyDialogTitle,
                SettingsShellModalKind.Settings => "Settings",
                SettingsShellModalKind.About => "About",
                SettingsShellModalKind.CpuTemperatureSensor => "CPU Temperature Sensor",
                SettingsShellModalKind.GpuTemperatureSensor => "GPU Temperature Sensor",
                _ => "Settings"
            };
        }

        /// <summary>
        /// Both sensor kinds share the temperature icon. Any other unlisted kind gets the settings
        /// icon.
        /// </summary>
        private static string ResolveModalIconGeometry(SettingsShellModalKind modalKind)
        {
            return modalKind switch
            {
                SettingsShellModalKind.Diagnostics => DiagnosticsIconGeometry,
                SettingsShellModalKind.Settings => SettingsIconGeometry,
                SettingsShellModalKind.About => AboutIconGeometry,
                SettingsShellModalKind.CpuTemperatureSensor or SettingsShellModalKind.GpuTemperatureSensor =>
                    TemperatureMetricIconGeometry,
                _ => SettingsIconGeometry
            };
        }

        /// <summary>
        /// Example widths: About gets 820, both sensor kinds 740, Diagnostics and Settings 620.
        /// None and any other kind fall through to 740.
        /// </summary>
        private static double ResolveModalWidth(SettingsShellModalKind modalKind)
        {
            return modalKind switch
            {
                SettingsShellModalKind.About => 820d,
                SettingsShellModalKind.CpuTemperatureSensor or SettingsShellModalKind.GpuTemperatureSensor => 740d,
                SettingsShellModalKind.Diagnostics or SettingsShellModalKind.Settings => 620d,
                _ => 740d
            };
        }

        /// <summary>
        /// Shows at most one content panel for the given kind, and None hides all four. Each panel
        /// is null-checked because named elements may not exist yet.
        /// </summary>
        private void UpdateModalContentVisibility(SettingsShellModalKind modalKind)
        {
            if (SettingsModalPanel != null)
            {
                SettingsModalPanel.Visibility = modalKind == SettingsShellModalKind.Settings
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }

            if (TemperatureSensorModalPanel != null)
            {
                TemperatureSensorModalPanel.Visibility = IsTemperatureSensorModalKind(modalKind)
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }

            if (DiagnosticsModalPanel != null)
            {
                DiagnosticsModalPanel.Visibility = modalKind == SettingsShellModalKind.Diagnostics
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }

            if (AboutModalPanel != null)
            {
                AboutModalPanel.Visibility = modalKind == SettingsShellModalKind.About
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Both CPU and GPU sensor modals share one panel, sampler and close handling, so every
        /// sensor check goes through this helper.
        /// </summary>
        private static bool IsTemperatureSensorModalKind(SettingsShellModalKind modalKind)
        {
            return modalKind is SettingsShellModalKind.CpuTemperatureSensor
                or SettingsShellModalKind.GpuTemperatureSensor;
        }

        private void RefreshAboutModal()
        {
            // Only the version text is refreshed; the rest of the About content is not touched
            // here.
            if (AboutVersionText != null)
                AboutVersionText.Text = CreateAboutVersionText();
        }

        private void RefreshDiagnosticsModalSummary()
        {
            // The placeholder's dismissed flag is reset whenever there is no message text or no
            // box, so an empty box shows the placeholder again. Typed text keeps the flag as it
            // was.
            if (DiagnosticsUserMessageTextBox == null || string.IsNullOrEmpty(DiagnosticsUserMessageTextBox.Text))
            {
                _diagnosticsUserMessagePlaceholderDismissed = false;
            }

            // Report text is refreshed first, then the placeholder is updated over the message
            // box, then the send controls are updated.
            RefreshDisplayedDiagnosticsReportText();
            RefreshDiagnosticsUserMessagePlaceholder();
            ApplyDiagnosticsSendInputState(false);
        }

        /// <summary>
        /// Builds the report and keeps its generated time, cloud reporting identity and anonymous
        /// user id in fields, so that information for the report last shown can be read back later.
        /// </summary>
        private string BuildDiagnosticsModalReportText()
        {
            // When no clock was injected, a new system clock is used, so the report time follows
            // the real system time.
            IDiagnosticsClock diagnosticsClock = _diagnosticsClock ?? new DiagnosticsSystemClock();
            DiagnosticsSnapshotBuilderInput input = BuildDiagnosticsSnapshotBuilderInput();
            DiagnosticsTextReport report = new DiagnosticsSnapshotBuilder(diagnosticsClock).BuildText(input);
            _lastDiagnosticsReportGeneratedUtc = report.GeneratedUtc;
            _lastDiagnosticsReportCloudReportingIdentity = input.CloudReporting;
            _lastDiagnosticsReportAnonymousUserId = input.CloudReporting.AnonymousUserId;
            return report.Text;
        }

        private DiagnosticsSnapshotBuilderInput BuildDiagnosticsSnapshotBuilderInput()
        {
            // Uses the pending, represented settings (the values the window shows) rather than the
            // saved ones, so unsaved changes appear in the report.
            AppSettings representedSettings = GetPendingState().RepresentedSettings;
            // The clock is read once here and this normalized time is given to every section, so
            // all parts of the input agree on one "now".
            DateTime generatedUtc = DiagnosticsTimestamp.NormalizeUtc((_diagnosticsClock ?? new DiagnosticsSystemClock()).UtcNow);
            DiagnosticsProviderCredentialState providerState = BuildProviderCredentialStateForDiagnostics(
                representedSettings.ClaudeServiceEnabled,
                generatedUtc);
            ClaudeDiagnosticDetail claudeDiagnosticDetail = providerState.ClaudeDiagnosticDetail;
            // The Codex detail gets the current operation text attached only when a detail exists;
            // otherwise it stays null.
            CodexSettingsDiagnosticDetail? codexDiagnosticDetail = providerState.CodexDiagnosticDetail?.WithCurrentOperation(_codexCurrentOperationText);

            // Values read from a missing Codex service come out null, except the authoritative
            // read outcome, which falls back to its default. The app server startup state prefers
            // an injected delegate over the running App. Refresh events are limited to the window
            // from ResolveCodexRefreshDiagnosticsNotBeforeUtc.
            return new DiagnosticsSnapshotBuilderInput
            {
                GeneratedAtUtc = generatedUtc,
                AppEnvironment = BuildDiagnosticsAppEnvironmentInput(generatedUtc, representedSettings, "notObserved"),
                ResourceBoxes = BuildDiagnosticsResourceBoxInput(generatedUtc, representedSettings),
                CloudReporting = GetDiagnosticsCloudReportingInstallIdentity(),
                Claude = new ClaudeDiagnosticsProjectionInput
                {
                    GeneratedAtUtc = generatedUtc,
                    Enabled = representedSettings.ClaudeServiceEnabled,
                    CredentialStatus = providerState.ClaudeCredentialStatus,
                    UsageSnapshot = providerState.ClaudeUsageSnapshot,
                    DiagnosticDetail = claudeDiagnosticDetail,
                    Presentation = providerState.ClaudePresentation,
                    ProviderEvidence = _lastClaudeProviderEvidence,
                    SafeStatusMessage = GetTextBlockText(ClaudeAiStatusText)
                },
                Codex = new CodexDiagnosticsProjectionInput
                {
                    GeneratedAtUtc = generatedUtc,
                    Enabled = representedSettings.CodexServiceEnabled,
                    CredentialStatus = providerState.CodexCredentialStatus,
                    UsageSnapshot = providerState.CodexUsageSnapshot,
                    AuthoritativeReadOutcome = _codexService?.GetLastAuthoritativeReadOutcome()
                        ?? default(CodexAuthoritativeUsageReadOutcome),
                    LastRateLimitsReadResult = _codexService?.GetLastRateLimitsReadResult(),
                    FirstUsageEstablishmentPending = _codexService?.IsFirstUsageEstablishmentPending,
                    Presentation = providerState.CodexPresentation,
                    DiagnosticDetail = codexDiagnosticDetail,
                    AppServerStartupState = _getCodexAppServerStartupState?.Invoke()
                        ?? (Application.Current as App)?.GetCodexAppServerStartupState(),
                    AuthoritativeUsageState = _codexCredentialProvider?.GetAuthoritativeUsageState(),
                    RefreshEvents = CodexRefreshDiagnostics.GetRecentEvents(
                        generatedUtc,
                        ResolveCodexRefreshDiagnosticsNotBeforeUtc(generatedUtc, providerState.CodexUsageSnapshot)),
                    SafeStatusMessage = GetTextBlockText(CodexStatusText),
                    AutoConnectSuppressed = representedSettings.CodexAutoConnectSuppressed,
                    RetainedPreviousSnapshot = _lastCodexReconnectReusableQuotaSnapshot.HasValue,
                    CooldownUntilUtc = _codexService?.GetUserTriggerCooldownUntilUtc(),
                    BackoffUntilUtc = _codexService?.GetBackoffUntilUtc(),
                    AppServerRestartCount = _codexRestartCount
                },
                RecentEvents = (Application.Current as App)?.GetRecentDiagnosticsEvents()
                    ?? Array.Empty<DiagnosticsEventEntry>()
            };
        }

        /// <summary>
        /// Resolves the cloud reporting identity in a fixed order: an injected provider first, then
        /// the running App. If neither is available or either throws a non-fatal exception, it
        /// returns the FromState fallback. Cancellation and out-of-memory still propagate.
        /// </summary>
        private CloudReportingInstallIdentity GetDiagnosticsCloudReportingInstallIdentity()
        {
            try
            {
                if (_cloudReportingInstallIdentityProvider != null)
                    return _cloudReportingInstallIdentityProvider();

                if (Application.Current is App app)
                    return app.GetCloudReportingInstallIdentity();
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
            }

            return CloudReportingInstallIdentity.FromState(null, true, null);
        }

        private DiagnosticsProviderCredentialState BuildProviderCredentialStateForDiagnostics(
            bool representedClaudeServiceEnabled,
            DateTime generatedUtc)
        {
            ResourceRadar.Security.ClaudeCredentialStatus claudeCredentialStatus = _lastClaudeCredentialStatus;
            // These reads happen before the try so there are fallback values if the fresh path
            // fails. TryBuildClaudeDiagnosticDetail already catches its own failures.
            ClaudeUsageSnapshot claudeUsageSnapshot = GetClaudeDiagnosticUsageSnapshot();
            ClaudeDiagnosticDetail claudeDiagnosticDetail = TryBuildClaudeDiagnosticDetail();
            ClaudeRefreshPresentation? claudePresentation = null;
            try
            {
                claudeCredentialStatus = _claudeCredentialProvider.InspectStatus();
                // The snapshot is read again after the status inspection, so it matches the
                // freshly inspected credentials.
                claudeUsageSnapshot = GetClaudeDiagnosticUsageSnapshot();
                (claudeUsageSnapshot, ClaudeRefreshPresentation builtClaudePresentation) =
                    BuildClaudeSettingsPresentationForDiagnostics(
                        claudeCredentialStatus,
                        claudeUsageSnapshot,
                        representedClaudeServiceEnabled);
                claudePresentation = builtClaudePresentation;
                claudeDiagnosticDetail = BuildClaudeDiagnosticDetail(
                    clearStaleProviderEvidence: false,
                    credentialStatus: claudeCredentialStatus,
                    usageSnapshot: claudeUsageSnapshot,
                    generatedUtc: generatedUtc);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
            }

            // Codex runs in its own try, so a Claude failure above does not stop Codex from being
            // refreshed, and the other way round.
            ResourceRadar.AiProviders.Codex.CodexCredentialStatus codexCredentialStatus = _lastCodexCredentialStatus;
            CodexUsageSnapshot codexUsageSnapshot = _lastCodexUsageSnapshot;
            CodexSettingsDiagnosticDetail? codexDiagnosticDetail = _codexDiagnosticDetail;
            CodexRefreshPresentation? codexPresentation = null;
            try
            {
                // Uses the live service snapshot when a service exists, otherwise the cached one.
                // The false argument is passed through unchanged to the status read.
                CodexUsageSnapshot codexSnapshot = _codexService?.GetSnapshot() ?? _lastCodexUsageSnapshot;
                CodexSettingsStatusRead codexStatusRead = ReadCodexSettingsStatus(codexSnapshot, false);
                CodexSettingsPresentationRead codexPresentationRead = BuildCodexSettingsPresentation(codexStatusRead);
                codexCredentialStatus = codexPresentationRead.CredentialStatus;
                codexUsageSnapshot = codexPresentationRead.UsageSnapshot;
                codexPresentation = codexPresentationRead.Presentation;
                codexDiagnosticDetail = codexPresentationRead.Presentation.DiagnosticDetail;
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
            }

            return new DiagnosticsProviderCredentialState(
                claudeCredentialStatus,
                claudeUsageSnapshot,
                claudeDiagnosticDetail,
                claudePresentation,
                codexCredentialStatus,
                codexUsageSnapshot,
                codexDiagnosticDetail,
                codexPresentation);
        }

        /// <summary>
        /// Sets the start of the window for Codex refresh events: 30 minutes before the generated
        /// time, moved later to the newest of three snapshot timestamps. Example: generated 12:00
        /// with a boundary of 11:50, no observed time and a last update at 11:40 gives 11:50.
        /// </summary>
        private static DateTime ResolveCodexRefreshDiagnosticsNotBeforeUtc(
            DateTime generatedUtc,
            CodexUsageSnapshot usageSnapshot)
        {
            DateTime notBeforeUtc = generatedUtc.AddMinutes(-30);
            notBeforeUtc = MaxUtc(notBeforeUtc, usageSnapshot.UsageReadBoundaryUtc);
            notBeforeUtc = MaxUtc(notBeforeUtc, usageSnapshot.RateLimitsObservedAtUtc);
            return MaxUtc(notBeforeUtc, usageSnapshot.LastUpdatedAtUtc);
        }

        /// <summary>
        /// A missing candidate leaves the current value. A present one is normalized before
        /// comparing, so values of different DateTime kinds compare on the same basis.
        /// </summary>
        private static DateTime MaxUtc(DateTime currentUtc, DateTime? candidateUtc)
        {
            if (!candidateUtc.HasValue)
                return currentUtc;

            DateTime normalizedCandidateUtc = DiagnosticsTimestamp.NormalizeUtc(candidateUtc.Value);
            return normalizedCandidateUtc > currentUtc ? normalizedCandidateUtc : currentUtc;
        }

        /// <summary>
        /// Builds the Claude detail without a status, snapshot or time. On any exception, including
        /// cancellation, it returns the last cached detail instead of failing the report.
        /// </summary>
        private ClaudeDiagnosticDetail TryBuildClaudeDiagnosticDetail()
        {
            try
            {
                return BuildClaudeDiagnosticDetail(
                    clearStaleProviderEvidence: false,
                    credentialStatus: null,
                    usageSnapshot: null,
                    generatedUtc: null);
            }
            catch
            {
                return _claudeDiagnosticDetail;
            }
        }

        /// <summary>
        /// Chooses one of three Claude presentations. A valid Claude Code token read from the
        /// Claude Code file with a usable snapshot gets a usage snapshot presentation. Otherwise a
        /// browserless recovery presentation is used when one can be built. Otherwise a plain
        /// credential status presentation is used.
        /// </summary>
        private (ClaudeUsageSnapshot UsageSnapshot, ClaudeRefreshPresentation Presentation)
            BuildClaudeSettingsPresentationForDiagnostics(
                ResourceRadar.Security.ClaudeCredentialStatus status,
                ClaudeUsageSnapshot usageSnapshot,
                bool serviceEnabled)
        {
            // The last-checked time falls back to the cached field when there is no service. The
            // last successful poll stays null without a service, and that null is passed into the
            // CanUseSnapshot check.
            DateTime? lastCheckedAtUtc = _claudeService?.GetLastCheckedUtc() ?? _lastClaudeCheckUtc;
            DateTime? lastSuccessfulPollUtc = _claudeService?.GetLastSuccessfulPollUtc();
            DateTime? lastSuccessfulUpdateUtc = GetClaudeLastSuccessfulUpdateUtc();
            bool useApiSignalSnapshot = status.Kind == ResourceRadar.Security.ClaudeCredentialStatusKind.ClaudeCodeTokenValid &&
                                        status.Source == ResourceRadar.Security.CredentialSource.ClaudeCodeFile &&
                                        ClaudeServiceSnapshotSelection.CanUseSnapshot(
                                            usageSnapshot,
                                            lastSuccessfulPollUtc,
                                            hasKnownCredential: true);
            if (useApiSignalSnapshot)
            {
                // A foreground upgrade is only signalled when a service exists and the direct
                // usage snapshot is not the one chosen for diagnostics.
                bool diagnosticForegroundUpgrade = _claudeService != null &&
                                                   !ShouldUseClaudeDirectUsageSnapshotForDiagnostics();
                // The with-expression makes a copy carrying the resolved quota read path. That
                // copy is both returned and used to build the presentation, so the two match.
                usageSnapshot = usageSnapshot with
                {
                    QuotaReadPath = ResolveClaudeQuotaReadPath(
                        usageSnapshot,
                        diagnosticForegroundUpgrade,
                        quotaReadFollowsTokenRefresh: false)
                };

                return (usageSnapshot, ClaudeRefreshPresentationBuilder.CreateUsageSnapshot(
                    usageSnapshot,
                    status.Source,
                    serviceEnabled,
                    lastCheckedAtUtc,
                    lastSuccessfulUpdateUtc,
                    _claudeService?.GetBackoffUntilUtc(),
                    status,
                    showRetainedSnapshotHint: true));
            }

            // Recovery is tried only when the snapshot path did not apply. If it succeeds, the
            // snapshot is returned unchanged, without the quota read path rewrite.
            if (TryCreateAutomaticClaudeBrowserlessRecoveryPresentation(
                    status,
                    lastCheckedAtUtc,
                    lastSuccessfulUpdateUtc,
                    out ClaudeRefreshPresentation diagnosticsClaudePresentation))
            {
                return (usageSnapshot, diagnosticsClaudePresentation);
            }

            return (
                usageSnapshot,
                ClaudeRefreshPresentationBuilder.CreateCredentialStatus(
                    status,
                    lastCheckedAtUtc,
                    lastSuccessfulUpdateUtc,
                    serviceEnabled));
        }

        private DiagnosticsAppEnvironmentProjectionInput BuildDiagnosticsAppEnvironmentInput(
            DateTime generatedUtc,
            AppSettings representedSettings,
            string settingsSaveHealth)
        {
            // The saved settings are cloned, and defaults are used when no settings service
            // exists. The represented settings are also cloned, so the projection does not share
            // instances with the window's live state.
            AppSettings persistedSettings = _settingsService?.Current.Clone() ?? new AppSettings();
            Version osVersion = OsVersionHelper.CurrentVersion;

            // The system section records both the system DPI scale and this window's own DPI
            // scale, so the two can differ on mixed-DPI setups. Startup registration reports
            // "notObserved" when start-with-Windows is on and "notRequired" when it is off.
            return new DiagnosticsAppEnvironmentProjectionInput
            {
                GeneratedAtUtc = generatedUtc,
                App = new DiagnosticsAppMetadata(
                    "Resource Radar",
                    GetProductInformationalVersion(),
                    GetProductFileVersion(),
                    "stable",
                    ResolveDiagnosticsInstallTypeCategory(),
                    "ResourceRadar",
                    Environment.ProcessId,
                    ResolveProcessArchitecture(),
                    Environment.Is64BitProcess ? "64-bit" : "32-bit",
                    ResolveDiagnosticsProcessElevation(),
                    "asInvoker",
                    $".NET {Environment.Version}",
                    "dotnet",
                    ResolveDiagnosticsUptimeBucket(generatedUtc),
                    "owned"),
                System = new DiagnosticsSystemMetadata(
                    OsVersionHelper.GetWindowsVersionString(),
                    osVersion.Build.ToString(CultureInfo.InvariantCulture),
                    ResolveDiagnosticsOsSupportCategory(),
                    ResolveProcessArchitecture(),
                    ResolveDiagnosticsMachineTypeCategory(),
                    ResolveDiagnosticsPowerModeCategory(),
                    "perMonitorV2",
                    "PerMonitorV2",
                    FormatDiagnosticsScaleBucket(DpiAwarenessHelper.SystemDpi.DpiScaleX),
                    FormatDiagnosticsScaleBucket(DpiAwarenessHelper.GetWindowDpi(this).DpiScaleX),
                    FormatDiagnosticsMonitorCountBucket()),
                PersistedSettings = persistedSettings,
                RepresentedSettings = representedSettings.Clone(),
                SettingsStateCategory = "loaded",
                SettingsSaveHealth = settingsSaveHealth,
                PreviousSessionExitState = (Application.Current as App)?.GetPreviousSessionExitState() ?? "unknown",
                EnvironmentCapability = (Application.Current as App)?.GetEnvironmentCapability()
                    ?? EnvironmentCapabilitySnapshot.Unknown,
                PerformanceCounterHealth = (Application.Current as App)?.GetPerformanceCounterHealth()
                    ?? PerformanceCounterHealthSnapshot.Unknown,
                HardwareReaderContention = (Application.Current as App)?.GetHardwareReaderContentionCounters()
                    ?? HardwareReaderContentionCounters.Unknown,
                StartupRegistration = new DiagnosticsStartupRegistrationProjection(
                    representedSettings.StartWithWindows ? "enabled" : "disabled",
                    representedSettings.StartWithWindows ? "notObserved" : "notRequired",
                    "notRun",
                    "none"),
                LocalData = BuildDiagnosticsLocalDataProjection(generatedUtc, settingsSaveHealth, representedSettings)
            };
        }

        private DiagnosticsLocalDataProjection BuildDiagnosticsLocalDataProjection(
            DateTime generatedUtc,
            string settingsSaveHealth,
            AppSettings representedSettings)
        {
            // With no settings service the path is empty. Temp and backup files are then reported
            // as "unknown", while the settings file itself still goes through
            // ResolveDiagnosticsFileHealth.
            string settingsPath = _settingsService?.SettingsPath ?? string.Empty;
            // A missing settings file is reported as "missing", but missing temp and backup files
            // count as "absent", since those two files only sometimes exist.
            string settingsFileHealth = ResolveDiagnosticsFileHealth(settingsPath, missingValue: "missing");
            string settingsTempFileState = string.IsNullOrWhiteSpace(settingsPath)
                ? "unknown"
                : ResolveDiagnosticsFileHealth(settingsPath + ".tmp", missingValue: "absent");
            string settingsBackupState = string.IsNullOrWhiteSpace(settingsPath)
                ? "unknown"
                : ResolveDiagnosticsFileHealth(settingsPath + ".bak", missingValue: "absent");

            DiagnosticsKnownArtifactMetadata startupTraceArtifact = BuildDiagnosticsKnownArtifactMetadata(
                "startup-trace.log",
                GetResourceRadarLocalAppDataPath("startup-trace.log"),
                generatedUtc);
            DiagnosticsStartupTraceSummary startupTraceSummary = BuildDiagnosticsStartupTraceSummary();
            DiagnosticsKnownArtifactMetadata hardwareTemperatureArtifact = BuildDiagnosticsKnownArtifactMetadata(
                "hardware-temperature-diagnostics.json",
                HardwareTemperatureDiagnosticsCommand.GetDefaultOutputPath(),
                generatedUtc);
            DiagnosticsHardwareTemperatureArtifactSummary hardwareTemperatureSummary =
                BuildDiagnosticsHardwareTemperatureSummary(generatedUtc, representedSettings);

            // LocalDataHealth starts as "healthy" only as a placeholder. The classifier needs the
            // assembled projection, so the real value can only be set after construction.
            DiagnosticsLocalDataProjection localData = new(
                LocalDataHealth: "healthy",
                StorageRootKind: ResolveDiagnosticsStorageRootKind(settingsPath),
                SettingsFileHealth: settingsFileHealth,
                SettingsTempState: settingsTempFileState,
                SettingsBackupState: settingsBackupState,
                AppDataWriteHealth: "notObserved",
                StartupTrace: startupTraceArtifact,
                StartupTraceSummary: startupTraceSummary,
                HardwareTemperatureDiagnostics: hardwareTemperatureArtifact,
                HardwareTemperatureSummary: hardwareTemperatureSummary);

            // The classifier combines the caller's save health with the file states above. The
            // returned health replaces the placeholder.
            localData.LocalDataHealth = DiagnosticsLocalDataHealthClassifier.ResolveHealth(settingsSaveHealth, localData);
            return localData;
        }

        /// <summary>
        /// Uses an injected provider when one is set, otherwise collects from the default location.
        /// Any non-fatal failure yields the metadata-only summary instead of an exception.
        /// </summary>
        private DiagnosticsStartupTraceSummary BuildDiagnosticsStartupTraceSummary()
        {
            try
            {
                if (_diagnosticsStartupTraceSummaryProvider != null)
                    return _diagnosticsStartupTraceSummaryProvider();

                return DiagnosticsStartupTraceSummaryCollector.CollectFromDefaultLocation();
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                return DiagnosticsStartupTraceSummary.MetadataOnly;
            }
        }

        private DiagnosticsHardwareTemperatureArtifactSummary BuildDiagnosticsHardwareTemperatureSummary(
            DateTime generatedUtc,
            AppSettings representedSettings)
        {
            // An injected provider replaces the live probe entirely. If it throws, an unreadable
            // summary is returned, tagged with liveProbeFailed and supportProbeForced as its
            // sources.
            if (_diagnosticsHardwareTemperatureSummaryProvider != null)
            {
                try
                {
                    return _diagnosticsHardwareTemperatureSummaryProvider();
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    DiagnosticsHardwareTemperatureArtifactSummary failureSummary = DiagnosticsHardwareTemperatureArtifactSummary.Unreadable;
                    failureSummary.SummarySource = "liveProbeFailed";
                    failureSummary.TemperatureRequirementSource = "supportProbeForced";
                    return failureSummary;
                }
            }

            try
            {
                // Both modes give the coordinator a live builder and a fallback builder.
                // Non-blocking mode does not pass a timeout, while the other path waits at most
                // DefaultDiagnosticsHardwareTemperatureSupportProbeTimeout.
                if (_diagnosticsHardwareTemperatureSupportProbeNonBlocking)
                {
                    return _diagnosticsHardwareTemperatureSupportProbeCoordinator.BuildSummaryNonBlocking(
                        () => BuildLiveHardwareTemperatureSupportSummary(generatedUtc, representedSettings),
                        () => BuildFallbackHardwareTemperatureArtifactSummary(generatedUtc));
                }

                return _diagnosticsHardwareTemperatureSupportProbeCoordinator.BuildSummary(
                    () => BuildLiveHardwareTemperatureSupportSummary(generatedUtc, representedSettings),
                    () => BuildFallbackHardwareTemperatureArtifactSummary(generatedUtc),
                    DefaultDiagnosticsHardwareTemperatureSupportProbeTimeout);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                // If the coordinator itself throws, the failure summary is built from the artifact
                // fallback and tagged with liveProbeFailed and artifactFallback.
                return BuildHardwareTemperatureProbeFailureSummary(
                    () => BuildFallbackHardwareTemperatureArtifactSummary(generatedUtc),
                    "liveProbeFailed",
                    "artifactFallback");
            }
        }
    }
}
