/*
 * Drives the settings window's temperature sensor controls. It handles choosing Auto or a manual
 * sensor for the CPU or GPU temperature metric, the modal list of sensors, and jumps to other
 * settings sections. While the sensor modal is open, a DispatcherTimer samples the sensor
 * inventory on a worker thread and rebuilds the option list. A sampler version counter, a
 * per-metric options revision and an in-flight flag together keep overlapping or outdated samples
 * from reaching the UI. Modal choices are committed immediately, and sync flags stop handlers from
 * reacting to the window's own list updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ResourceRadar.Hardware;
using ResourceRadar.SettingsUi;

namespace ResourceRadar;

public partial class SettingsWindow
{
    private HardwareTemperatureMetricKind ResolveSelectedTemperatureMetricKind()
    {
        return ResolveTemperatureMetricKind(GetPendingState().SelectedMetricKey);
    }

    private bool IsTemperatureSensorModalOpenForMetric(HardwareTemperatureMetricKind metricKind)
    {
        // Unknown never counts as a match, so a closed modal that resolves to Unknown is not taken
        // as open.
        return metricKind != HardwareTemperatureMetricKind.Unknown
            && ResolveOpenTemperatureSensorModalMetricKind() == metricKind;
    }

    private SettingsTemperatureSensorOptionItem? FindTemperatureSensorOption(
        HardwareTemperatureMetricKind metricKind,
        string? sensorKey)
    {
        // Any kind other than GPU, including Unknown, searches the CPU options.
        List<SettingsTemperatureSensorOptionItem> options = metricKind == HardwareTemperatureMetricKind.GpuTemperature
            ? _gpuTemperatureSensorOptions
            : _cpuTemperatureSensorOptions;
        // The requested key is trimmed and compared without case. Options with blank values never
        // match, and a null key matches nothing.
        return options.FirstOrDefault(option =>
            !string.IsNullOrWhiteSpace(option.Value)
            && string.Equals(option.Value, sensorKey?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private bool HasSharedGpuDeviceSelection()
    {
        return !string.IsNullOrWhiteSpace(_pendingGpuSelection);
    }

    /// <summary>
    /// Succeeds only when a manual key is already pending; otherwise the failure message names the
    /// metric and is passed showValidationMessage.
    /// </summary>
    private bool TryReadManualTemperatureSensorKey(string metricKey, out string manualSensorKey, bool showValidationMessage)
    {
        HardwareTemperatureMetricKind metricKind = ResolveTemperatureMetricKind(metricKey);
        manualSensorKey = GetPendingTemperatureManualSensorKey(metricKind);
        if (manualSensorKey.Length > 0)
        {
            return true;
        }

        ShowCustomizationValidationMessage(
            $"Select a {GetTemperatureMetricDisplayName(metricKey)} sensor or switch back to Auto.",
            showValidationMessage);
        return false;
    }

    private void InvalidateGpuTemperatureSensorOptions()
    {
        // A sample that captured the old revision is then discarded as stale. Clearing both flags
        // makes the next sample count as a first load.
        _gpuTemperatureOptionsRevision++;
        SetTemperatureOptionsLoadStarted(HardwareTemperatureMetricKind.GpuTemperature, false);
        SetTemperatureOptionsLoaded(HardwareTemperatureMetricKind.GpuTemperature, false);
    }

    private static bool ResolveCpuTemperatureNoSensorHintVisibility(
        HardwareTemperatureMetricKind selectedMetricKind,
        IReadOnlyList<SettingsTemperatureSensorOptionItem> cpuOptions,
        string pawnIoDriver,
        bool previousVisible)
    {
        // The no-sensor hint only applies to CPU temperature.
        if (selectedMetricKind != HardwareTemperatureMetricKind.CpuTemperature)
        {
            return false;
        }

        // While any row is still loading, the previous visibility is kept, so the hint does not
        // toggle between samples.
        if (cpuOptions.Any(static option => option.Kind == SettingsTemperatureSensorOptionKind.Loading))
        {
            return previousVisible;
        }

        // Shown when the list reports no sensors and the driver status is not exactly "installed";
        // "Installed" with a capital letter still shows the hint.
        return cpuOptions.Any(static option => option.Reason == SettingsTemperatureSensorOptionReason.NoSensorsAvailable)
            && !string.Equals(pawnIoDriver, "installed", StringComparison.Ordinal);
    }

    private void UpdateGpuTemperatureUnavailableHint()
    {
        if (GpuTemperatureUnavailableHintText == null)
        {
            return;
        }

        string? hintText = null;
        if (ResolveSelectedTemperatureMetricKind() == HardwareTemperatureMetricKind.GpuTemperature)
        {
            // A metric snapshot is read only when GPU temperature is selected. Reasons other than
            // the two mapped ones leave the hint hidden.
            MetricSnapshot snapshot = _diagnosticsMetricSnapshotProvider();
            if (!snapshot.GpuTemperatureAvailable)
            {
                hintText = snapshot.GpuTemperatureUnavailableReason switch
                {
                    GpuTemperatureUnavailableReason.ProviderUnavailable => GpuTemperatureVendorDriverHintText,
                    GpuTemperatureUnavailableReason.NoSupportedSource => GpuTemperatureNotMeasurableHintText,
                    _ => null
                };
            }
        }

        // Text and visibility are set together, so a hidden hint also has empty text.
        GpuTemperatureUnavailableHintText.Text = hintText ?? string.Empty;
        GpuTemperatureUnavailableHintText.Visibility = hintText is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshTemperatureSensorModal(HardwareTemperatureMetricKind metricKind)
    {
        if (TemperatureSensorModalListBox == null || metricKind == HardwareTemperatureMetricKind.Unknown)
        {
            return;
        }

        List<SettingsTemperatureSensorOptionItem> options = GetTemperatureSensorOptionsForModal(metricKind);
        // The flag makes OnTemperatureSensorModalSelectionChanged ignore the selection changes
        // caused here. The finally block clears it even if setting the source throws.
        _isSyncingTemperatureModal = true;
        try
        {
            TemperatureSensorModalListBox.ItemsSource = options;
            // The row flagged IsSelected is preselected; if none is flagged, nothing is selected.
            TemperatureSensorModalListBox.SelectedItem = options.FirstOrDefault(static option => option.IsSelected);
        }
        finally
        {
            _isSyncingTemperatureModal = false;
        }
    }

    private void StartTemperatureSensorModalSampler(HardwareTemperatureMetricKind metricKind)
    {
        // Stopping first bumps the version, which drops results from any earlier sampler and
        // leaves only one timer running.
        StopTemperatureSensorModalSampler();
        if (metricKind == HardwareTemperatureMetricKind.Unknown)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        // This sampler's callbacks capture the version read after the stop; a later stop
        // increments it, so their results fail the version check.
        long samplerVersion = _temperatureSensorModalSamplerVersion;
        _temperatureSensorModalSamplerCts = cts;
        _temperatureSensorModalSamplerMetricKind = metricKind;
        // Ticks run on the window's dispatcher at background priority, so the sampler reads
        // controls on the UI thread.
        _temperatureSensorModalSamplerTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TemperatureSensorModalSampleInterval,
        };
        _temperatureSensorModalSamplerTimer.Tick += (_, _) => _ = SampleTemperatureSensorOptionsAsync(metricKind, samplerVersion, cts.Token);
        _temperatureSensorModalSamplerTimer.Start();
        // One sample runs immediately, so the list fills without waiting a full interval.
        _ = SampleTemperatureSensorOptionsAsync(metricKind, samplerVersion, cts.Token);
    }

    private void StopTemperatureSensorModalSampler()
    {
        // The version is bumped before anything is torn down, so a sample still awaiting its
        // worker sees the mismatch when it resumes.
        Interlocked.Increment(ref _temperatureSensorModalSamplerVersion);
        _temperatureSensorModalSamplerTimer?.Stop();
        _temperatureSensorModalSamplerTimer = null;
        // Cancelling before disposal reaches a sample whose worker task has not started yet.
        _temperatureSensorModalSamplerCts?.Cancel();
        _temperatureSensorModalSamplerCts?.Dispose();
        _temperatureSensorModalSamplerCts = null;
        _temperatureSensorModalSamplerMetricKind = HardwareTemperatureMetricKind.Unknown;
    }

    private void StopTemperatureSensorModalSamplerIfMetricChanged(HardwareTemperatureMetricKind metricKind)
    {
        // Stops only when a sampler for a different metric is running; with none running, nothing
        // happens.
        if (_temperatureSensorModalSamplerMetricKind != HardwareTemperatureMetricKind.Unknown
            && _temperatureSensorModalSamplerMetricKind != metricKind)
        {
            StopTemperatureSensorModalSampler();
        }
    }

    private async Task SampleTemperatureSensorOptionsAsync(
        HardwareTemperatureMetricKind metricKind,
        long samplerVersion,
        CancellationToken cancellationToken)
    {
        // Exchange sets the flag and returns its old value, so a tick during a running sample
        // returns at once. The flag is cleared in the finally block below, which this early return
        // never reaches.
        if (Interlocked.Exchange(ref _temperatureSensorModalSampleInFlight, 1) == 1)
        {
            return;
        }

        // The revision, pending manual key and display settings are captured on the UI thread
        // before the worker runs; the revision is later compared to detect invalidation.
        int optionsRevision = GetTemperatureOptionsRevision(metricKind);
        string manualSensorKey = GetPendingTemperatureManualSensorKey(metricKind);
        var displayOptions = new SettingsTemperatureSensorDisplayOptions(
            DisplayTempFahrenheitCheckBox.IsChecked == true,
            _settingsService.Current.MaxTemperatureScaleC,
            _pendingMetricColors);
        // Only the first load of a metric's options marks loading as started and refreshes the
        // controls around it.
        bool firstLoad = !IsTemperatureOptionsLoaded(metricKind);
        if (firstLoad)
        {
            SetTemperatureOptionsLoadStarted(metricKind, true);
            UpdateTemperatureSensorControlState();
        }

        try
        {
            List<SettingsTemperatureSensorOptionItem> options;
            try
            {
                // The token cancels the task only if it has not started yet; a cancellation is
                // dropped without touching the list.
                options = await Task.Run(
                    () => SettingsTemperatureSensorOptionsProvider.BuildTemperatureOptions(
                        _temperatureSensorInventoryService,
                        metricKind,
                        manualSensorKey,
                        displayOptions),
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // Any other failure still yields a list, built as the fallback for a failed
                // inventory with the manual key kept.
                options = SettingsTemperatureSensorOptionsProvider.BuildFallbackOptions(
                    metricKind,
                    HardwareTemperatureSensorInventoryResultState.Failed,
                    manualSensorKey);
            }

            // The result is dropped if the window is closing, the sampler stopped or restarted, or
            // the options were invalidated after this sample began. For example, a sample begun at
            // version 4 that finishes after a stop moved the version to 5 is discarded.
            if (cancellationToken.IsCancellationRequested
                || _isWindowClosingOrClosed
                || samplerVersion != Interlocked.Read(ref _temperatureSensorModalSamplerVersion)
                || IsStaleTemperatureOptionsLoad(metricKind, optionsRevision))
            {
                return;
            }

            SetTemperatureOptionsLoaded(metricKind, true);
            SetTemperatureSensorOptions(metricKind, options);
        }
        finally
        {
            // Runs on every path once the flag was set, including cancellations and discarded
            // results, so the next tick can sample again.
            Interlocked.Exchange(ref _temperatureSensorModalSampleInFlight, 0);
            if (firstLoad)
            {
                SetTemperatureOptionsLoadStarted(metricKind, false);
                // Control state is not refreshed once the window is closing.
                if (!_isWindowClosingOrClosed)
                {
                    UpdateTemperatureSensorControlState();
                }
            }
        }
    }

    private void OnTemperatureSensorModeButtonClick(object sender, RoutedEventArgs e)
    {
        HardwareTemperatureMetricKind metricKind = ResolveSelectedTemperatureMetricKind();
        SettingsShellMetricItem? item = GetSelectedSettingsShellMetricItem();
        // Ignored while the controls are being synced, with no selected metric item, or when the
        // selection has no temperature kind.
        if (_isSyncingTemperatureControls || item == null || metricKind == HardwareTemperatureMetricKind.Unknown)
        {
            return;
        }

        // The manual button only opens the modal and commits nothing; any other sender commits
        // Auto with an empty sensor key right away.
        if (ReferenceEquals(sender, TemperatureSensorManualModeButton))
        {
            RefreshTemperatureSensorControlsForSelectedMetric();
            OpenSettingsModal(ResolveTemperatureSensorModalKind(metricKind), TemperatureSensorManualModeButton);
            return;
        }

        TryCommitImmediateTemperatureSensorSelection(item, HardwareTemperatureSensorSelectionMode.Auto, string.Empty);
        RefreshTemperatureSensorControlsForSelectedMetric();
        RefreshDisplayModeCardPreviews(item);
    }

    private void OnTemperatureSensorModalSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        HardwareTemperatureMetricKind metricKind = ResolveOpenTemperatureSensorModalMetricKind();
        if (_isSyncingTemperatureModal
            || metricKind == HardwareTemperatureMetricKind.Unknown
            || TemperatureSensorModalListBox.SelectedItem is not SettingsTemperatureSensorOptionItem option)
        {
            return;
        }

        // A non-selectable row cannot stay selected: rebuilding the modal restores the row flagged
        // IsSelected.
        if (!option.IsSelectable)
        {
            RefreshTemperatureSensorModal(metricKind);
            return;
        }

        // The metric item is found by the modal's own metric kind rather than by the current shell
        // selection.
        SettingsShellMetricItem? item = _settingsShellMetricItems.FirstOrDefault(
            candidate => ResolveTemperatureMetricKind(candidate.Key) == metricKind);
        if (item != null
            && TryCommitImmediateTemperatureSensorSelection(item, HardwareTemperatureSensorSelectionMode.Manual, option.Value))
        {
            _temperatureSensorSelectionCommittedWhileModalOpen = metricKind;
        }

        // Both views are refreshed even when the commit fails, so they show what is actually
        // pending.
        RefreshTemperatureSensorControlsForSelectedMetric();
        RefreshTemperatureSensorModal(metricKind);
    }

    private void OnGpuTemperatureDevicePromptClick(object sender, RoutedEventArgs e)
    {
        ShowGpuSourceSelection();
    }

    internal void ShowMetricSelection(string metricKey)
    {
        SelectSettingsShellMetric(metricKey);
        // Scrolls the newly selected row into view; skipped when the list box does not exist.
        MetricListBox?.ScrollIntoView(MetricListBox.SelectedItem);
    }

    internal void ShowDiskSourceSelection()
    {
        // nameof yields the plain member name, for example "Disk", which serves as the metric key.
        ShowSourceSelection(nameof(Toolbar.ToolbarMetricKey.Disk), SourceFocusTarget.Disk);
    }

    internal void ShowNetworkSourceSelection()
    {
        ShowSourceSelection(nameof(Toolbar.ToolbarMetricKey.Network), SourceFocusTarget.Network);
    }

    internal void ShowGpuSourceSelection()
    {
        ShowSourceSelection(nameof(Toolbar.ToolbarMetricKey.Gpu), SourceFocusTarget.Gpu);
    }

    internal void ScrollToClaudeAiServices()
    {
        ShowMetricSelection(nameof(Toolbar.ToolbarMetricKey.Claude));
        // The metric is selected first, then its provider panel is scrolled into view.
        ClaudeProviderInspectorPanel?.BringIntoView();
    }

    internal void ScrollToCodexAiServices()
    {
        ShowMetricSelection(nameof(Toolbar.ToolbarMetricKey.Codex));
        CodexProviderInspectorPanel?.BringIntoView();
    }

    private void ShowSourceSelection(string metricKey, SourceFocusTarget target)
    {
        // Any open modal is closed before the metric is selected. The focus target is recorded
        // before the options are loaded and focus is attempted.
        CloseSettingsModal();
        ShowMetricSelection(metricKey);
        _pendingSourceFocusTarget = target;
        EnsureSourceOptionsLoaded();
        TryFocusPendingSourceCombo();
    }
}
