/*
 * Fills the settings window's disk, network and GPU source combo boxes and the CPU and GPU
 * temperature sensor lists, first with loading or fallback placeholders and later with lists built
 * on a background thread. LoadOptions seeds the placeholders, and LoadCurrentSettings copies
 * stored settings into the controls and the pending fields. EnsureSourceOptionsLoaded starts
 * LoadSourceOptionsAsync once, and that method hands its results to SetAllSourceOptions. The
 * pending selection fields are shared state that every list rebuild and button label reads. Three
 * sync flags are held true only while this code itself writes control values. The manual-mode
 * button text and the modal sensor list are derived from the stored per-metric options plus the
 * pending manual key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using ResourceRadar.Diagnostics;
using ResourceRadar.Hardware;
using ResourceRadar.SettingsUi;

namespace ResourceRadar
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Adds handlers on host for text, check, uncheck, selection and password change events.
        /// These events bubble up from any descendant, so an edit anywhere inside host calls
        /// MarkSettingsDirty. A null host is ignored.
        /// </summary>
        private void RegisterSettingsDirtyTracking(FrameworkElement host)
        {
            if (host == null)
            {
                return;
            }

            // The trailing true (handledEventsToo) keeps the handler running even after a child
            // control has marked the event handled. Without it, edits in such controls would never
            // reach MarkSettingsDirty.
            host.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => MarkSettingsDirty()), true);
            host.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => MarkSettingsDirty()), true);
            host.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => MarkSettingsDirty()), true);
            host.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => MarkSettingsDirty()), true);
            host.AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler((_, _) => MarkSettingsDirty()), true);
        }

        /// <summary>
        /// Gives every list content before any real data exists. The three source combos get
        /// loading lists, and both temperature metrics get Unavailable fallback lists that carry no
        /// manual key.
        /// </summary>
        private void LoadOptions()
        {
            SetAllSourceOptions(
                SettingsSourceOptionsProvider.BuildDiskLoadingOptions(),
                SettingsSourceOptionsProvider.BuildNetworkLoadingOptions(),
                SettingsSourceOptionsProvider.BuildGpuLoadingOptions());
            SetTemperatureSensorOptions(
                HardwareTemperatureMetricKind.CpuTemperature,
                SettingsTemperatureSensorOptionsProvider.BuildFallbackOptions(
                    HardwareTemperatureMetricKind.CpuTemperature,
                    HardwareTemperatureSensorInventoryResultState.Unavailable));
            SetTemperatureSensorOptions(
                HardwareTemperatureMetricKind.GpuTemperature,
                SettingsTemperatureSensorOptionsProvider.BuildFallbackOptions(
                    HardwareTemperatureMetricKind.GpuTemperature,
                    HardwareTemperatureSensorInventoryResultState.Unavailable));
            // If SetAllSourceOptions found a loading placeholder, _sourceOptionsLoaded is now
            // false. This call therefore leaves the combos enabled instead of disabling them for
            // having nothing selectable.
            SetOptionsLoadingState(isLoading: false);
        }

        /// <summary>
        /// The order matters. Controls and pending fields are filled first, then shell state, and
        /// RefreshControlBaseline runs last so any baseline it records reflects the values just
        /// written.
        /// </summary>
        private void LoadCurrentSettings()
        {
            AppSettings settings = _settingsService.Current.Clone();

            LoadGeneralSettings(settings);
            LoadPendingSettingsState(settings);
            RefreshSettingsShellState(settings);

            RefreshControlBaseline(settings);
        }

        /// <summary>
        /// Writes the checkbox and text values inside _isSyncingGeneralSettings. The finally block
        /// resets the flag even if a property setter throws, so it can't stay stuck true.
        /// </summary>
        private void LoadGeneralSettings(AppSettings settings)
        {
            _isSyncingGeneralSettings = true;
            try
            {
                AlwaysOnTopCheckBox.IsChecked = settings.AlwaysOnTop;
                StartWithWindowsCheckBox.IsChecked = settings.StartWithWindows;
                StartElevatedForHardwareSensorsCheckBox.IsChecked = settings.StartElevatedForHardwareSensors;
                DisplayTempFahrenheitCheckBox.IsChecked = settings.DisplayTemperatureInFahrenheit;
                // Uses the current culture, so the decimal separator and digit grouping match the
                // user's regional format.
                MaxTemperatureScaleCTextBox.Text = settings.MaxTemperatureScaleC.ToString(CultureInfo.CurrentCulture);
            }
            finally
            {
                _isSyncingGeneralSettings = false;
            }

            _pendingDiskSelection = NormalizeDiskSelectionForUi(settings.SelectedDiskInstance);
            _pendingNetworkSelection = NormalizeNetworkSelectionForUi(settings.SelectedNetworkAdapter);
            // The old GPU choice is captured before it is overwritten so the comparison below can
            // detect a change.
            string? previousGpuSelection = _pendingGpuSelection;
            _pendingGpuSelection = ReadVisibleGpuSelectionForUi(settings);
            _pendingCpuTemperatureSensorMode = settings.CpuTemperatureSensorSelectionMode;
            _pendingCpuTemperatureManualSensorKey = NormalizeTemperatureManualSensorKey(settings.CpuTemperatureManualSensorKey);
            _pendingGpuTemperatureSensorMode = settings.GpuTemperatureSensorSelectionMode;
            _pendingGpuTemperatureManualSensorKey = NormalizeTemperatureManualSensorKey(settings.GpuTemperatureManualSensorKey);
            // GPU temperature sensor options are invalidated only when the pending GPU actually
            // changes. Reloading settings with the same GPU keeps whatever GPU sensor list is
            // already held.
            if (!StringEquals(previousGpuSelection, _pendingGpuSelection))
            {
                InvalidateGpuTemperatureSensorOptions();
            }

            // Fallback sensor lists are set before the source lists. The mode buttons refresh
            // last, so they see the pending modes and manual keys that were assigned above.
            RefreshInitialTemperatureSensorOptionsForCurrentSelections();
            // Each combo's current items go in with the pending selection and a loading-list
            // factory. ResolveSourceOptionsForCurrentSelection picks the list that is then bound.
            SetAllSourceOptions(
                ResolveSourceOptionsForCurrentSelection(GetSourceOptions(DiskComboBox), _pendingDiskSelection, SettingsSourceOptionsProvider.BuildDiskLoadingOptions),
                ResolveSourceOptionsForCurrentSelection(GetSourceOptions(NetworkComboBox), _pendingNetworkSelection, SettingsSourceOptionsProvider.BuildNetworkLoadingOptions),
                ResolveSourceOptionsForCurrentSelection(GetSourceOptions(GpuComboBox), _pendingGpuSelection, SettingsSourceOptionsProvider.BuildGpuLoadingOptions));
            RefreshTemperatureSensorControlsForSelectedMetric();
        }

        /// <summary>
        /// Replaces a metric's options only when its real load has neither finished nor started.
        /// This way an in-flight or completed sensor inventory is not overwritten by the fallback.
        /// Unlike LoadOptions, it passes the pending manual key to BuildFallbackOptions.
        /// </summary>
        private void RefreshInitialTemperatureSensorOptionsForCurrentSelections()
        {
            if (!_cpuTemperatureOptionsLoaded && !_cpuTemperatureOptionsLoadStarted)
            {
                SetTemperatureSensorOptions(
                    HardwareTemperatureMetricKind.CpuTemperature,
                    SettingsTemperatureSensorOptionsProvider.BuildFallbackOptions(
                        HardwareTemperatureMetricKind.CpuTemperature,
                        HardwareTemperatureSensorInventoryResultState.Unavailable,
                        _pendingCpuTemperatureManualSensorKey));
            }

            if (!_gpuTemperatureOptionsLoaded && !_gpuTemperatureOptionsLoadStarted)
            {
                SetTemperatureSensorOptions(
                    HardwareTemperatureMetricKind.GpuTemperature,
                    SettingsTemperatureSensorOptionsProvider.BuildFallbackOptions(
                        HardwareTemperatureMetricKind.GpuTemperature,
                        HardwareTemperatureSensorInventoryResultState.Unavailable,
                        _pendingGpuTemperatureManualSensorKey));
            }
        }

        /// <summary>
        /// Builds the three source lists on a thread-pool thread, checking the token before each
        /// build so cancellation stops before the next one starts. The await has no
        /// ConfigureAwait(false), so the rest of the method resumes on the captured context, which
        /// is the WPF dispatcher when called from the UI thread.
        /// </summary>
        private async Task LoadSourceOptionsAsync(CancellationToken cancellationToken)
        {
            List<SettingsOptionItem> diskOptions;
            List<SettingsOptionItem> networkOptions;
            List<SettingsOptionItem> gpuOptions;

            try
            {
                (diskOptions, networkOptions, gpuOptions) = await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    List<SettingsOptionItem> diskOptions = SettingsSourceOptionsProvider.BuildDiskOptions();
                    cancellationToken.ThrowIfCancellationRequested();
                    List<SettingsOptionItem> networkOptions = SettingsSourceOptionsProvider.BuildNetworkOptions();
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reads _pendingGpuSelection from the background thread at this moment. A
                    // selection change made after this point is not reflected in gpuOptions.
                    List<SettingsOptionItem> gpuOptions = SettingsSourceOptionsProvider.BuildGpuOptions(_pendingGpuSelection);
                    return (diskOptions, networkOptions, gpuOptions);
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // On cancellation nothing is bound to the combos. Clearing the started flag lets a
                // later EnsureSourceOptionsLoaded start a new load, and the reopen target is
                // cleared so no drop-down reopens.
                _sourceOptionsLoadStarted = false;
                _pendingSourceDropDownReopenTarget = SourceFocusTarget.None;
                return;
            }
            catch (Exception)
            {
                // Any other failure falls back to static fallback lists so the method still
                // reaches SetOptionsLoadingState(false). The task is discarded by its caller, so
                // an exception escaping here would otherwise leave the UI in its loading state
                // with the error unobserved.
                diskOptions = SettingsSourceOptionsProvider.BuildDiskFallbackOptions();
                networkOptions = SettingsSourceOptionsProvider.BuildNetworkFallbackOptions();
                gpuOptions = SettingsSourceOptionsProvider.BuildGpuFallbackOptions();
            }

            // Cancellation that arrives after the lists were built still discards them, so a
            // closing or reset window is not repopulated.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // SetAllSourceOptions recomputes this flag from the lists it binds. The flag ends
            // false if any list still holds a loading placeholder.
            _sourceOptionsLoaded = true;
            SetAllSourceOptions(diskOptions, networkOptions, gpuOptions);
            SetOptionsLoadingState(isLoading: false);
            // Reopening runs after binding and re-enabling, so a drop-down the user tried to open
            // during loading shows the final items.
            ReopenPendingSourceDropDown();
        }

        /// <summary>
        /// A combo is enabled while loading. After loading, it is enabled only if it has a
        /// selectable option once real lists are in, and it stays enabled while only placeholders
        /// are present. For example, with isLoading false, lists loaded and a disk list with no
        /// selectable item, DiskComboBox is disabled. Export, import and reset are disabled for the
        /// whole load.
        /// </summary>
        private void SetOptionsLoadingState(bool isLoading)
        {
            bool sourceOptionsLoaded = _sourceOptionsLoaded;
            if (DiskComboBox != null)
            {
                DiskComboBox.IsEnabled = isLoading || (sourceOptionsLoaded ? HasSelectableSourceOptions(DiskComboBox) : true);
            }

            if (NetworkComboBox != null)
            {
                NetworkComboBox.IsEnabled = isLoading || (sourceOptionsLoaded ? HasSelectableSourceOptions(NetworkComboBox) : true);
            }

            if (GpuComboBox != null)
            {
                GpuComboBox.IsEnabled = isLoading || (sourceOptionsLoaded ? HasSelectableSourceOptions(GpuComboBox) : true);
            }

            if (ExportSettingsButton != null)
            {
                ExportSettingsButton.IsEnabled = !isLoading;
            }

            if (ImportSettingsButton != null)
            {
                ImportSettingsButton.IsEnabled = !isLoading;
            }

            if (ResetSettingsButton != null)
            {
                ResetSettingsButton.IsEnabled = !isLoading;
            }

            if (OptionsLoadingText != null)
            {
                // The loading text is collapsed for both true and false, so this method never
                // makes it visible.
                OptionsLoadingText.Visibility = Visibility.Collapsed;
            }

            if (!isLoading)
            {
                // Only here is clearIfUnavailable true. In SetAllSourceOptions the pending focus
                // target survives an unavailable combo.
                TryFocusPendingSourceCombo(clearIfUnavailable: true);
            }
        }

        /// <summary>
        /// Starts the background load at most once. It returns if lists are already loaded, a load
        /// is running, or there is no cancellation source to supply a token.
        /// </summary>
        private void EnsureSourceOptionsLoaded()
        {
            if (_sourceOptionsLoaded || _sourceOptionsLoadStarted || _optionsLoadCts == null)
            {
                return;
            }

            // The started flag and loading state are set before the task begins, so a second call
            // made while the first is still awaiting returns at the guard above.
            _sourceOptionsLoadStarted = true;
            SetOptionsLoadingState(isLoading: true);
            // The task is discarded, so LoadSourceOptionsAsync must catch its own exceptions, as
            // it does.
            _ = LoadSourceOptionsAsync(_optionsLoadCts.Token);
        }

        /// <summary>
        /// Replaces only the disk and network lists. The GPU list is resolved from the GPU combo's
        /// current items, so it isn't rebuilt.
        /// </summary>
        private void SetSourceOptions(
            IEnumerable<SettingsOptionItem> diskOptions,
            IEnumerable<SettingsOptionItem> networkOptions)
            => SetAllSourceOptions(diskOptions, networkOptions, ResolveSourceOptionsForCurrentSelection(GetSourceOptions(GpuComboBox), _pendingGpuSelection, SettingsSourceOptionsProvider.BuildGpuLoadingOptions));

        /// <summary>
        /// Each incoming list passes through its PreserveSelected helper with the pending selection
        /// before binding. The loaded flag is then derived, and binding and selection happen inside
        /// _isSyncingSourceOptions, which is reset in finally.
        /// </summary>
        private void SetAllSourceOptions(
            IEnumerable<SettingsOptionItem> diskOptions,
            IEnumerable<SettingsOptionItem> networkOptions,
            IEnumerable<SettingsOptionItem> gpuOptions)
        {
            List<SettingsOptionItem> diskList = SettingsSourceOptionsProvider.PreserveSelectedDiskOption(diskOptions, _pendingDiskSelection);
            List<SettingsOptionItem> networkList = SettingsSourceOptionsProvider.PreserveSelectedNetworkOption(networkOptions, _pendingNetworkSelection);
            List<SettingsOptionItem> gpuList = SettingsSourceOptionsProvider.PreserveSelectedGpuOption(gpuOptions, _pendingGpuSelection);
            // All three lists must be placeholder-free. For example, real disk and GPU lists with
            // a network list still loading leave the flag false.
            _sourceOptionsLoaded =
                !ContainsLoadingPlaceholder(diskList) &&
                !ContainsLoadingPlaceholder(networkList) &&
                !ContainsLoadingPlaceholder(gpuList);
            _isSyncingSourceOptions = true;
            try
            {
                if (DiskComboBox != null)
                {
                    DiskComboBox.ItemsSource = diskList;
                    // The selection is applied after ItemsSource is replaced, so the pending value
                    // is matched against the new items rather than the old ones.
                    SelectComboValue(DiskComboBox, _pendingDiskSelection, NormalizeDiskSelectionForUi);
                }

                if (NetworkComboBox != null)
                {
                    NetworkComboBox.ItemsSource = networkList;
                    SelectComboValue(NetworkComboBox, _pendingNetworkSelection, NormalizeNetworkSelectionForUi);
                }

                if (GpuComboBox != null)
                {
                    GpuComboBox.ItemsSource = gpuList;
                    SelectComboValue(GpuComboBox, _pendingGpuSelection, NormalizeGpuSelectionForUi);
                }
            }
            finally
            {
                _isSyncingSourceOptions = false;
            }

            TryFocusPendingSourceCombo(clearIfUnavailable: false);
        }

        /// <summary>
        /// Returns a new list snapshot of the combo's items, skipping entries that are not
        /// SettingsOptionItem. A null combo yields an empty list.
        /// </summary>
        private static List<SettingsOptionItem> GetSourceOptions(ComboBox comboBox)
        {
            return comboBox == null
                ? new List<SettingsOptionItem>()
                : comboBox.Items.Cast<object>().OfType<SettingsOptionItem>().ToList();
        }

        /// <summary>
        /// Stores the list for CPU or GPU; a null input becomes an empty list. Other metric kinds
        /// are not stored, but they still trigger the refreshes below when they match. The controls
        /// refresh only for the selected metric and the modal only when it is open for this metric.
        /// Both hints are updated on every call.
        /// </summary>
        private void SetTemperatureSensorOptions(
            HardwareTemperatureMetricKind metricKind,
            IEnumerable<SettingsTemperatureSensorOptionItem> options)
        {
            List<SettingsTemperatureSensorOptionItem> optionList = options?.ToList() ?? new List<SettingsTemperatureSensorOptionItem>();
            if (metricKind == HardwareTemperatureMetricKind.CpuTemperature)
            {
                _cpuTemperatureSensorOptions = optionList;
            }
            else if (metricKind == HardwareTemperatureMetricKind.GpuTemperature)
            {
                _gpuTemperatureSensorOptions = optionList;
            }

            if (ResolveSelectedTemperatureMetricKind() == metricKind)
            {
                RefreshTemperatureSensorControlsForSelectedMetric();
            }

            if (ResolveOpenTemperatureSensorModalMetricKind() == metricKind)
            {
                RefreshTemperatureSensorModal(metricKind);
            }

            UpdateCpuTemperatureNoSensorHint();
            UpdateGpuTemperatureUnavailableHint();
        }

        /// <summary>
        /// Does nothing if either mode button is missing or no metric is selected (Unknown). The
        /// mode toggles are set inside _isSyncingTemperatureControls, which is reset in finally,
        /// and the dependent state is updated afterwards.
        /// </summary>
        private void RefreshTemperatureSensorControlsForSelectedMetric()
        {
            HardwareTemperatureMetricKind metricKind = ResolveSelectedTemperatureMetricKind();
            if (TemperatureSensorAutoModeButton == null ||
                TemperatureSensorManualModeButton == null ||
                metricKind == HardwareTemperatureMetricKind.Unknown)
            {
                return;
            }

            HardwareTemperatureSensorSelectionMode mode = GetPendingTemperatureSensorMode(metricKind);

            _isSyncingTemperatureControls = true;
            try
            {
                SelectTemperatureMode(mode);
            }
            finally
            {
                _isSyncingTemperatureControls = false;
            }

            UpdateTemperatureSensorControlState();
        }

        private void SelectTemperatureMode(HardwareTemperatureSensorSelectionMode mode)
        {
            if (TemperatureSensorAutoModeButton == null || TemperatureSensorManualModeButton == null)
            {
                return;
            }

            // Auto is the negation of manual, so exactly one of the two toggles ends checked.
            bool manual = mode == HardwareTemperatureSensorSelectionMode.Manual;
            TemperatureSensorAutoModeButton.IsChecked = !manual;
            TemperatureSensorManualModeButton.IsChecked = manual;
            TemperatureSensorManualButtonPresentation manualButtonPresentation =
                ResolveManualTemperatureSensorModeButtonPresentation(ResolveSelectedTemperatureMetricKind());
            TemperatureSensorManualModeButton.Content = manualButtonPresentation.Content;
            TemperatureSensorManualModeButton.ToolTip = manualButtonPresentation.ToolTipText;
            // The tooltip is allowed on the disabled button only when there is tooltip text, which
            // means only when the sensor name was shortened.
            ToolTipService.SetShowOnDisabled(
                TemperatureSensorManualModeButton,
                !string.IsNullOrWhiteSpace(manualButtonPresentation.ToolTipText));
        }

        /// <summary>
        /// Chooses the button text. An Unknown metric or a blank pending key gives "Manual (Not
        /// Selected)". A key with no matching Sensor option gives "Manual (Selected)". Otherwise
        /// the text uses the sensor name, shortened if needed, and the full text becomes the
        /// tooltip only when the shortened and full texts differ; a short name gives a null
        /// tooltip.
        /// </summary>
        private TemperatureSensorManualButtonPresentation ResolveManualTemperatureSensorModeButtonPresentation(
            HardwareTemperatureMetricKind metricKind)
        {
            if (metricKind == HardwareTemperatureMetricKind.Unknown)
            {
                return new TemperatureSensorManualButtonPresentation("Manual (Not Selected)");
            }

            string? manualSensorKey = GetPendingTemperatureManualSensorKey(metricKind);
            if (string.IsNullOrWhiteSpace(manualSensorKey))
            {
                return new TemperatureSensorManualButtonPresentation("Manual (Not Selected)");
            }

            string selectedOptionName = ResolveSelectedManualTemperatureSensorButtonName(metricKind, manualSensorKey);
            if (string.IsNullOrWhiteSpace(selectedOptionName))
            {
                return new TemperatureSensorManualButtonPresentation("Manual (Selected)");
            }

            string buttonSensorName = TrimTemperatureSensorButtonDisplayName(selectedOptionName);
            string suggestedButtonText = $"Manual ({buttonSensorName})";
            string fullButtonText = $"Manual ({selectedOptionName})";
            string? toolTipText = string.Equals(suggestedButtonText, fullButtonText, StringComparison.Ordinal)
                ? null
                : fullButtonText;
            return new TemperatureSensorManualButtonPresentation(suggestedButtonText, toolTipText);
        }

        private string ResolveSelectedManualTemperatureSensorButtonName(
            HardwareTemperatureMetricKind metricKind,
            string manualSensorKey)
        {
            SettingsTemperatureSensorOptionItem? option = FindTemperatureSensorOption(metricKind, manualSensorKey);
            // A missing option makes option?.Kind null, which is not Sensor, so the result is also
            // empty. This check also keeps option.Label from being read on null.
            return option?.Kind != SettingsTemperatureSensorOptionKind.Sensor
                ? string.Empty
                : ExtractTemperatureSensorButtonName(option.Label);
        }

        /// <summary>
        /// Keeps the text before the first " - ", so "Core Max - Package" gives "Core Max". A label
        /// without the separator is returned trimmed, and a blank label gives an empty string.
        /// </summary>
        private static string ExtractTemperatureSensorButtonName(string label)
        {
            string normalizedLabel = string.IsNullOrWhiteSpace(label) ? string.Empty : label.Trim();
            if (normalizedLabel.Length == 0)
            {
                return string.Empty;
            }

            int separatorIndex = normalizedLabel.IndexOf(" - ", StringComparison.Ordinal);
            return separatorIndex > 0 ? normalizedLabel[..separatorIndex].Trim() : normalizedLabel;
        }

        /// <summary>
        /// A name longer than the limit is cut to (limit minus marker length) characters, trailing
        /// spaces are trimmed, and the marker is appended, so the result never exceeds the limit.
        /// This relies on the limit being at least the marker length; a smaller limit would make
        /// the range negative and throw.
        /// </summary>
        private static string TrimTemperatureSensorButtonDisplayName(string sensorName)
        {
            string normalizedSensorName = string.IsNullOrWhiteSpace(sensorName)
                ? string.Empty
                : sensorName.Trim();
            if (normalizedSensorName.Length <= TemperatureSensorManualButtonSensorNameMaxLength)
            {
                return normalizedSensorName;
            }

            int visibleLength = TemperatureSensorManualButtonSensorNameMaxLength - TextTrimMarker.Length;
            return normalizedSensorName[..visibleLength].TrimEnd() + TextTrimMarker;
        }

        /// <summary>
        /// Takes the stored list for CPU or GPU; any other kind gets an empty list. It marks which
        /// option matches the pending manual key. When that key matches no option value, a
        /// missing-sensor entry is inserted at the front so the saved choice is still shown.
        /// </summary>
        private List<SettingsTemperatureSensorOptionItem> GetTemperatureSensorOptionsForModal(
            HardwareTemperatureMetricKind metricKind)
        {
            List<SettingsTemperatureSensorOptionItem>? options = metricKind switch
            {
                HardwareTemperatureMetricKind.CpuTemperature => _cpuTemperatureSensorOptions,
                HardwareTemperatureMetricKind.GpuTemperature => _gpuTemperatureSensorOptions,
                _ => new List<SettingsTemperatureSensorOptionItem>()
            };

            string? selectedKey = GetPendingTemperatureManualSensorKey(metricKind);
            List<SettingsTemperatureSensorOptionItem> modalOptions = ApplyTemperatureSensorSelectionState(options!, selectedKey);
            // The match is case-insensitive, so a stored value that differs from the key only in
            // letter case counts as present and no missing entry is added.
            if (!string.IsNullOrWhiteSpace(selectedKey) &&
                !modalOptions.Any(option =>
                    !string.IsNullOrWhiteSpace(option.Value) &&
                    string.Equals(option.Value, selectedKey, StringComparison.OrdinalIgnoreCase)))
            {
                modalOptions.Insert(0, CreateMissingSavedTemperatureSensorOption(metricKind, selectedKey));
            }

            return modalOptions;
        }

        /// <summary>
        /// Builds a new list and leaves the input items unchanged. An option whose IsSelected
        /// already matches is reused, and any other gets a copy with the flag flipped. A blank key
        /// selects nothing.
        /// </summary>
        private static List<SettingsTemperatureSensorOptionItem> ApplyTemperatureSensorSelectionState(
            IEnumerable<SettingsTemperatureSensorOptionItem> options,
            string? selectedKey)
        {
            string? normalizedSelectedKey = NormalizeTemperatureManualSensorKey(selectedKey);
            var modalOptions = new List<SettingsTemperatureSensorOptionItem>();
            foreach (SettingsTemperatureSensorOptionItem option in options)
            {
                bool isSelected = !string.IsNullOrWhiteSpace(normalizedSelectedKey) &&
                    !string.IsNullOrWhiteSpace(option.Value) &&
                    string.Equals(option.Value, normalizedSelectedKey, StringComparison.OrdinalIgnoreCase);
                modalOptions.Add(option.IsSelected == isSelected
                    ? option
                    : CreateTemperatureSensorOptionWithSelectedState(option, isSelected));
            }

            return modalOptions;
        }

        /// <summary>
        /// Passes every constructor argument through except the final selection flag. A new
        /// constructor parameter must be forwarded here as well, or copies would lose it.
        /// </summary>
        private static SettingsTemperatureSensorOptionItem CreateTemperatureSensorOptionWithSelectedState(
            SettingsTemperatureSensorOptionItem option,
            bool isSelected)
        {
            return new SettingsTemperatureSensorOptionItem(
                option.MetricKind,
                option.Kind,
                option.Value,
                option.Display,
                option.IsSelectable,
                option.IsPublishable,
                option.Reason,
                option.InventoryState,
                option.SelectionState,
                option.ValueState,
                option.CacheState,
                option.ManualFailureReason,
                option.PhysicalDomain,
                option.ProviderKind,
                option.CurrentValueC,
                option.ValueDisplay,
                option.DomainDisplay,
                option.ValidationDisplay,
                option.CacheDisplay,
                option.Label,
                option.SourceOrHardwareDisplay,
                option.StatusBadge,
                option.ValueForegroundHex,
                isSelected);
        }

        /// <summary>
        /// Builds a placeholder for a saved key that is absent from the inventory. It is not
        /// selectable or publishable but is marked selected, so the modal shows it as the current
        /// choice. Any metric other than GPU gets the CPU wording.
        /// </summary>
        private static SettingsTemperatureSensorOptionItem CreateMissingSavedTemperatureSensorOption(
            HardwareTemperatureMetricKind metricKind,
            string? selectedKey)
        {
            string? normalizedKey = NormalizeTemperatureManualSensorKey(selectedKey);
            string display = metricKind == HardwareTemperatureMetricKind.GpuTemperature
                ? "Saved GPU sensor missing"
                : "Saved CPU sensor missing";
            string reason = metricKind == HardwareTemperatureMetricKind.GpuTemperature
                ? "Saved GPU sensor missing"
                : "Saved CPU sensor missing";
            return new SettingsTemperatureSensorOptionItem(
                metricKind,
                SettingsTemperatureSensorOptionKind.MissingSavedSelection,
                normalizedKey,
                display,
                isSelectable: false,
                isPublishable: false,
                SettingsTemperatureSensorOptionReason.MissingSavedSelection,
                HardwareTemperatureSensorInventoryResultState.Unavailable,
                HardwareTemperatureSensorSelectionState.ManualUnavailable,
                HardwareTemperatureSensorValueState.SensorMissing,
                HardwareTemperatureSensorCacheState.Missing,
                HardwareTemperatureManualFailureReason.SensorMissing,
                HardwareTemperaturePhysicalDomain.Unknown,
                HardwareTemperatureProviderKind.Unknown,
                currentValueC: null,
                valueDisplay: "--",
                domainDisplay: "",
                validationDisplay: "missing",
                cacheDisplay: "missing",
                label: reason,
                "",
                "Issue",
                "",
                isSelected: true);
        }

        /// <summary>
        /// Derives three states for the selected metric: manual mode, options loading, and GPU
        /// validation. For example, GPU metric in manual mode with no shared GPU device shows the
        /// prompt button and the validation text. CPU manual mode never requires validation, and an
        /// Unknown metric is never treated as manual.
        /// </summary>
        private void UpdateTemperatureSensorControlState()
        {
            HardwareTemperatureMetricKind metricKind = ResolveSelectedTemperatureMetricKind();
            bool manual = metricKind != HardwareTemperatureMetricKind.Unknown &&
                GetPendingTemperatureSensorMode(metricKind) == HardwareTemperatureSensorSelectionMode.Manual;
            bool selectionLoading = IsTemperatureOptionsLoading(metricKind);
            bool validationRequired = manual &&
                metricKind == HardwareTemperatureMetricKind.GpuTemperature &&
                !HasSharedGpuDeviceSelection();

            if (TemperatureSensorLoadingText != null)
            {
                TemperatureSensorLoadingText.Visibility = selectionLoading ? Visibility.Visible : Visibility.Collapsed;
            }

            if (GpuTemperatureDevicePromptButton != null)
            {
                GpuTemperatureDevicePromptButton.Visibility = validationRequired ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateTemperatureSensorValidationText(validationRequired);
            UpdateCpuTemperatureNoSensorHint();
            UpdateGpuTemperatureUnavailableHint();
        }

        private void UpdateTemperatureSensorValidationText(bool gpuSelectionMissing)
        {
            if (TemperatureSensorValidationText == null)
            {
                return;
            }

            // An empty string collapses the validation text, so text appears only while the GPU
            // device selection is missing.
            string text = string.Empty;
            if (gpuSelectionMissing)
            {
                text = "Select the shared GPU device before choosing a GPU temperature sensor.";
            }

            TemperatureSensorValidationText.Text = text;
            TemperatureSensorValidationText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateCpuTemperatureNoSensorHint()
        {
            if (CpuTemperatureNoSensorHintText == null)
            {
                return;
            }

            // Falls back to "unknown" when Application.Current is not App or the capability
            // reports no driver value.
            string pawnIoDriver = (Application.Current as App)?.GetEnvironmentCapability().PawnIoDriver ?? "unknown";
            // The previous visibility is passed in and the result is stored back, so
            // ResolveCpuTemperatureNoSensorHintVisibility can base each decision on the last one.
            _cpuTemperatureNoSensorHintVisible = ResolveCpuTemperatureNoSensorHintVisibility(
                ResolveSelectedTemperatureMetricKind(),
                _cpuTemperatureSensorOptions,
                pawnIoDriver,
                _cpuTemperatureNoSensorHintVisible);
            CpuTemperatureNoSensorHintText.Visibility = _cpuTemperatureNoSensorHintVisible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
