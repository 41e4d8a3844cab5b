/*
 * Drives the settings window's inspector panel for the selected metric. One slot, such as a title
 * color, a line color or a threshold color, is edited at a time. The hex box, the hue/shade
 * sliders and the preset buttons all write into the shell item and mark the settings dirty. Apply
 * and Reset build a patched clone of the current settings and commit it through TryUpdateSettings.
 * On success, the same patches are mirrored onto _controlBaselineSettings. Every edit check
 * compares the controls against that baseline, or against the current settings when no baseline
 * exists, and those checks decide whether the Apply and Reset buttons are enabled.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using ResourceRadar.Hardware;
using ResourceRadar.Toolbar;
using Forms = System.Windows.Forms;
using WpfSize = System.Windows.Size;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;

namespace ResourceRadar
{
    public partial class SettingsWindow : System.Windows.Window
    {
        /// <summary>
        /// Highlights the swatch of the slot named by the sender's Tag. It returns silently when
        /// the tag is not a slot, the slot is hidden for this metric, or no swatch exists. It only
        /// ever turns the cue on; nothing here turns it off.
        /// </summary>
        private void ShowInspectorAppearanceColorSlotCue(object sender)
        {
            if (!TryReadInspectorAppearanceColorSlot(sender, out var slot) ||
                !IsInspectorAppearanceSlotVisible(slot) ||
                !TryGetInspectorSlotSwatch(slot, out var swatch))
            {
                return;
            }

            SetInspectorSlotSwatchActive(swatch, true);
        }

        /// <summary>
        /// Makes a slot the target of the color editor. This needs a selected item, a visible slot
        /// and a non-empty current color. Because TryGetInspectorSlotColor fails on an empty value,
        /// a slot with no color cannot be opened.
        /// </summary>
        private void ActivateInspectorAppearanceColorSlot(InspectorAppearanceColorSlot slot)
        {
            var item = GetSelectedSettingsShellMetricItem();
            if (item == null || !IsInspectorAppearanceSlotVisible(slot) ||
                !TryGetInspectorSlotColor(slot, item, out var currentColor))
            {
                return;
            }

            // The slot is stored before the editor is filled, because the hex, slider and preset
            // handlers all read _activeInspectorAppearanceColorSlot to know which color to change.
            _activeInspectorAppearanceColorSlot = slot;
            if (CustomColorEditorPanel != null)
            {
                CustomColorEditorPanel.Visibility = System.Windows.Visibility.Visible;
            }

            // The current color is normalized, with the slot's default for this metric key passed
            // as the second argument. updateText is true so the hex box shows the color being
            // edited.
            SetInspectorColorEditorColor(
                MetricColorPaletteSettings.NormalizeHexColor(
                    currentColor,
                    GetInspectorSlotDefaultHex(slot, item.Key)),
                updateText: true);
            // Refreshes the slot highlight and the Apply/Reset state, since opening a slot changes
            // no value but does change what is selected.
            RefreshInspectorAppearanceColorSlotSelection();
            RefreshSelectedResourceActionButtons(item);
        }

        /// <summary>
        /// Applies typed hex text to the active slot. The text is ignored while either sync flag is
        /// set, which happens when the code itself is writing the box. It is also ignored until it
        /// normalizes to a valid color, so partly typed text leaves the slot unchanged.
        /// </summary>
        private void OnInspectorColorHexTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isSyncingInspectorAppearance ||
                _isUpdatingInspectorColorEditor ||
                _activeInspectorAppearanceColorSlot is not { } slot ||
                !MetricColorPaletteSettings.TryNormalizeHexColor(CustomColorHexTextBox.Text, out var normalizedColor))
            {
                return;
            }

            // updateText is false so the box the user is typing in is not rewritten under them;
            // only the sliders and preview follow the typed color.
            SetInspectorColorEditorColor(normalizedColor, updateText: false);
            ApplyInspectorAppearanceColor(slot, normalizedColor, keepEditorOpen: true);
        }

        /// <summary>
        /// Builds a color from the two slider positions and applies it to the active slot. Both
        /// positions are kept in fields so later editor updates start from the same hue and shade.
        /// </summary>
        private void OnInspectorHueShadeSliderValueChanged(
            object sender,
            System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isSyncingInspectorAppearance ||
                _isUpdatingInspectorColorEditor ||
                _activeInspectorAppearanceColorSlot is not { } slot)
            {
                return;
            }

            _currentInspectorHueDegrees = CustomColorHueSlider.Value;
            _currentInspectorShadePosition = CustomColorShadeSlider.Value;
            var normalizedColor = FormatHexColor(CreateColorFromHueShade(
                _currentInspectorHueDegrees,
                _currentInspectorShadePosition));

            // Writing the hex box raises TextChanged. The flag makes
            // OnInspectorColorHexTextChanged return early, so the color is not applied twice or
            // turned back into slider values. The finally block clears the flag even if an update
            // throws.
            _isUpdatingInspectorColorEditor = true;
            try
            {
                CustomColorHexTextBox.Text = normalizedColor;
                UpdateInspectorShadeSliderBackground();
            }
            finally
            {
                _isUpdatingInspectorColorEditor = false;
            }

            // This runs after the flag is cleared, so the color is applied exactly once per slider
            // move.
            ApplyInspectorAppearanceColor(slot, normalizedColor, keepEditorOpen: true);
        }

        /// <summary>
        /// Applies a preset button's color, taken from its Tag string, to the active slot. Nothing
        /// happens without an active slot or when the tag does not normalize. Unlike the text and
        /// slider handlers, this one does not check the sync flags.
        /// </summary>
        private void OnInspectorPresetColorClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_activeInspectorAppearanceColorSlot is not { } slot ||
                sender is not System.Windows.Controls.Button button ||
                button.Tag is not string requestedColor ||
                !MetricColorPaletteSettings.TryNormalizeHexColor(requestedColor, out var normalizedColor))
            {
                return;
            }

            SetInspectorColorEditorColor(normalizedColor, updateText: true);
            ApplyInspectorAppearanceColor(slot, normalizedColor, keepEditorOpen: true);
        }

        /// <summary>
        /// Commits every represented field of the selected resource. If the commit fails, for
        /// example on a validation message, the editor stays open and the buttons keep their state.
        /// </summary>
        private void OnApplySelectedResourceSettingsClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Focus is cleared first so the focused editor's lost-focus handling runs before any
            // control values are read.
            System.Windows.Input.Keyboard.ClearFocus();
            var item = GetSelectedSettingsShellMetricItem();
            if (item == null || !TryApplySelectedResourceRepresentedSettings(item))
            {
                return;
            }

            CloseInspectorColorEditor();
            RefreshSelectedResourceActionButtons(item);
        }

        /// <summary>
        /// Stages default values for the selected metric in the UI and commits only if something
        /// actually changed. The defaults come from a fresh AppSettings.
        /// </summary>
        private void OnResetSelectedResourceSettingsClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var item = GetSelectedSettingsShellMetricItem();
            if (item == null)
            {
                return;
            }

            var defaults = new AppSettings();
            var defaultMode = defaults.GetDisplayMode(item.Key);
            var hasDisplayModeChange = item.DisplayMode != defaultMode;
            item.DisplayMode = defaultMode;

            // The staging call sits on the left of the || so it always runs, even when the display
            // mode alone already counts as a change.
            var hasInspectorAppearanceChange = StageDefaultStylingForSelectedMetric(item) || hasDisplayModeChange;
            // The GPU pin is read from the baseline, not the UI. A pinned adapter therefore counts
            // as a change even when no appearance value differs.
            var hasGpuDeviceSelectionChange = HasSelectedMetricGpuDeviceSelection(item);
            var hasGpuReset = hasInspectorAppearanceChange || hasGpuDeviceSelectionChange;
            // Temperature staging is a separate statement, so it runs whatever the earlier results
            // were. hasTemperatureReset ends up true when any of the four checks found a change.
            var hasTemperatureSensorChange = StageDefaultTemperatureSensorSelectionForSelectedMetric(item);
            var hasTemperatureReset = hasGpuReset || hasTemperatureSensorChange;

            // The controls are refreshed from the staged item whether or not a commit follows.
            RefreshInspectorAppearanceControls(item);

            if (hasTemperatureReset)
            {
                // The GPU reset takes priority over the sensor reset. Example: for the Gpu metric
                // with a pinned adapter and default styling, only hasGpuDeviceSelectionChange is
                // true, so the GPU reset scope is used. For CpuTemp with a manual sensor, the
                // temperature reset scope is used. For a display-mode-only change, the plain
                // DisplayAndAppearance scope is used.
                var resetScope = hasGpuDeviceSelectionChange
                    ? SelectedResourceCommitScope.DisplayAppearanceAndGpuDeviceSelectionReset
                    : hasTemperatureSensorChange
                        ? SelectedResourceCommitScope.DisplayAppearanceAndTemperatureSensorSelectionReset
                    : SelectedResourceCommitScope.DisplayAndAppearance;
                if (!TryApplySelectedResourceRepresentedSettings(item, resetScope))
                {
                    // If the commit fails, the staged defaults stay in the UI and are marked dirty
                    // so they remain pending.
                    MarkSettingsDirty();
                    return;
                }

                // The controls are refreshed a second time because the baseline refresh may have
                // reset the GPU combo and pending state.
                RefreshInspectorAppearanceControls(item);
            }
        }

        /// <summary>
        /// The overload used by the Apply button commits every field the inspector shows for this
        /// metric.
        /// </summary>
        private bool TryApplySelectedResourceRepresentedSettings(SettingsShellMetricItem item)
        {
            return TryApplySelectedResourceRepresentedSettings(
                item,
                SelectedResourceCommitScope.SelectedResourceFields);
        }

        /// <summary>
        /// Reads the appearance entry, showing a message if it is invalid, then commits it. The
        /// baseline is updated only after a successful commit, so a failed attempt leaves edit
        /// detection and the button states as they were.
        /// </summary>
        private bool TryApplySelectedResourceRepresentedSettings(
            SettingsShellMetricItem item,
            SelectedResourceCommitScope scope)
        {
            if (!TryReadShellAppearanceEntry(
                item.DisplayName,
                item.Key,
                out var entry,
                showValidationMessage: true))
            {
                return false;
            }

            if (!TryCommitSelectedResourceSettings(item, scope, entry))
            {
                return false;
            }

            RefreshSelectedResourceRepresentedBaseline(item.Key, item.DisplayMode, entry, scope);
            return true;
        }

        /// <summary>
        /// Builds the new settings on a clone of the current settings. Display mode and appearance
        /// are always patched; the scope adds the GPU clear, the sensor clear, or the source,
        /// temperature and option patches. DisplayAndAppearance has no case, so only the first two
        /// patches apply. A temperature validation failure returns false before TryUpdateSettings,
        /// so nothing is committed.
        /// </summary>
        private bool TryCommitSelectedResourceSettings(
            SettingsShellMetricItem item,
            SelectedResourceCommitScope scope,
            MetricAppearanceEntry appearanceEntry)
        {
            var updated = _settingsService.Current.Clone();
            PatchSelectedResourceDisplayMode(updated, item.Key, item.DisplayMode);
            PatchSelectedResourceAppearance(updated, item.Key, appearanceEntry);

            switch (scope)
            {
                case SelectedResourceCommitScope.DisplayAppearanceAndGpuDeviceSelectionReset:
                    ClearPreferredGpuDeviceSelection(updated, item.Key);
                    break;
                case SelectedResourceCommitScope.DisplayAppearanceAndTemperatureSensorSelectionReset:
                    ClearTemperatureSensorSelection(updated, item.Key);
                    break;
                case SelectedResourceCommitScope.SelectedResourceFields:
                    PatchSelectedResourceSource(updated, item.Key);
                    if (!PatchSelectedResourceTemperature(updated, item.Key, showValidationMessage: true))
                    {
                        return false;
                    }

                    PatchSelectedResourceClaudeOptions(updated, item.Key);
                    PatchSelectedResourceCodexOptions(updated, item.Key);
                    break;
            }

            // The final outcome rests on TryUpdateSettings, after all local validation has passed.
            return TryUpdateSettings(updated);
        }

        private static void PatchSelectedResourceDisplayMode(
            AppSettings settings,
            string metricKey,
            MetricDisplayMode displayMode)
        {
            settings.SetDisplayMode(metricKey, displayMode);
        }

        private static void PatchSelectedResourceAppearance(
            AppSettings settings,
            string metricKey,
            MetricAppearanceEntry entry)
        {
            // When MetricAppearance is null, the patch starts from a new default set. The entry is
            // written into the normalized result, which then replaces the property.
            var appearance = (settings.MetricAppearance ?? new PerMetricAppearanceSettings()).CloneNormalized();
            SetMetricAppearanceEntry(appearance, metricKey, entry);
            settings.MetricAppearance = appearance;
        }

        /// <summary>
        /// Only the Disk, Network and Gpu metrics have a source selector. Every other key leaves
        /// the settings untouched. Keys are matched after NormalizeMetricKey.
        /// </summary>
        private void PatchSelectedResourceSource(AppSettings settings, string metricKey)
        {
            switch (AppSettings.NormalizeMetricKey(metricKey))
            {
                case "Disk":
                    settings.SelectedDiskInstance = ReadSelectedDiskSourceValue();
                    break;
                case "Network":
                    settings.SelectedNetworkAdapter = ReadSelectedNetworkSourceValue();
                    break;
                case "Gpu":
                    PatchPreferredGpuDeviceSelection(settings, ReadSelectedGpuSourceValue());
                    break;
            }
        }

        /// <summary>
        /// A selection that normalizes to empty means automatic dedicated-GPU choice with no
        /// adapter id. Any other value pins that adapter. The legacy stable id is cleared in both
        /// branches.
        /// </summary>
        private static void PatchPreferredGpuDeviceSelection(AppSettings settings, string selectedValue)
        {
            var normalizedValue = NormalizeGpuSelectionForUi(selectedValue);
            if (normalizedValue.Length == 0)
            {
                settings.PreferredGpuPolicy = PreferredGpuPolicy.AutoDedicated;
                settings.PreferredGpuAdapterId = string.Empty;
                settings.LegacyPreferredGpuStableId = string.Empty;
                return;
            }

            settings.PreferredGpuPolicy = PreferredGpuPolicy.Pinned;
            settings.PreferredGpuAdapterId = normalizedValue;
            settings.LegacyPreferredGpuStableId = string.Empty;
        }

        /// <summary>
        /// Patches the shared temperature options and the selected sensor for CpuTemp or GpuTemp.
        /// It returns true with no change for other metrics. It returns false, before any
        /// assignment, when the max scale or a required manual key fails to read.
        /// </summary>
        private bool PatchSelectedResourceTemperature(
            AppSettings settings,
            string metricKey,
            bool showValidationMessage)
        {
            var normalizedKey = AppSettings.NormalizeMetricKey(metricKey);
            if (!string.Equals(normalizedKey, "CpuTemp", StringComparison.Ordinal) &&
                !string.Equals(normalizedKey, "GpuTemp", StringComparison.Ordinal))
            {
                return true;
            }

            // The Fahrenheit flag and the max scale are single settings shared by both temperature
            // metrics. Applying either CpuTemp or GpuTemp writes them.
            if (!TryReadMaxTemperatureScaleC(out var maxScale, showValidationMessage))
            {
                return false;
            }

            var kind = ResolveTemperatureMetricKind(normalizedKey);
            var mode = GetPendingTemperatureSensorMode(kind);
            var manualSensorKey = string.Empty;
            // A manual sensor key is read and validated only in Manual mode. In Auto mode it stays
            // empty.
            if (mode == HardwareTemperatureSensorSelectionMode.Manual &&
                !TryReadManualTemperatureSensorKey(normalizedKey, out manualSensorKey, showValidationMessage))
            {
                return false;
            }

            settings.DisplayTemperatureInFahrenheit = DisplayTempFahrenheitCheckBox.IsChecked ?? false;
            settings.MaxTemperatureScaleC = maxScale;
            PatchTemperatureSensorSelection(settings, normalizedKey, mode, manualSensorKey);
            return true;
        }

        /// <summary>
        /// Writes a sensor mode and key for one temperature metric in a normalized form. A mode
        /// other than Manual always stores an empty key. Manual with a key that normalizes to empty
        /// is stored as Auto with an empty key, so a Manual mode is never saved without a key.
        /// Non-temperature keys write nothing.
        /// </summary>
        private static void PatchTemperatureSensorSelection(
            AppSettings settings,
            string metricKey,
            HardwareTemperatureSensorSelectionMode mode,
            string manualSensorKey)
        {
            var normalizedSensorKey = mode == HardwareTemperatureSensorSelectionMode.Manual
                ? NormalizeTemperatureManualSensorKey(manualSensorKey)
                : string.Empty;
            var normalizedMode = mode == HardwareTemperatureSensorSelectionMode.Manual &&
                                 normalizedSensorKey.Length > 0
                ? HardwareTemperatureSensorSelectionMode.Manual
                : HardwareTemperatureSensorSelectionMode.Auto;

            switch (AppSettings.NormalizeMetricKey(metricKey))
            {
                case "CpuTemp":
                    settings.CpuTemperatureSensorSelectionMode = normalizedMode;
                    settings.CpuTemperatureManualSensorKey = normalizedSensorKey;
                    break;
                case "GpuTemp":
                    settings.GpuTemperatureSensorSelectionMode = normalizedMode;
                    settings.GpuTemperatureManualSensorKey = normalizedSensorKey;
                    break;
            }
        }

        /// <summary>
        /// Resets the metric's sensor selection to Auto with no key. For non-temperature metrics it
        /// is a no-op, because PatchTemperatureSensorSelection matches no case.
        /// </summary>
        private static void ClearTemperatureSensorSelection(AppSettings settings, string metricKey)
        {
            PatchTemperatureSensorSelection(
                settings,
                metricKey,
                HardwareTemperatureSensorSelectionMode.Auto,
                string.Empty);
        }

        /// <summary>
        /// Copies the show-remaining checkbox only when the Claude metric is selected. An unchecked
        /// or indeterminate box is stored as false.
        /// </summary>
        private void PatchSelectedResourceClaudeOptions(AppSettings settings, string metricKey)
        {
            if (!string.Equals(
                    AppSettings.NormalizeMetricKey(metricKey),
                    "Claude",
                    StringComparison.Ordinal))
            {
                return;
            }

            settings.ClaudeShowRemaining = ClaudeShowRemainingCheckBox.IsChecked ?? false;
        }

        /// <summary>
        /// Same rule as for Claude, applied to the Codex metric and its checkbox.
        /// </summary>
        private void PatchSelectedResourceCodexOptions(AppSettings settings, string metricKey)
        {
            if (!string.Equals(
                    AppSettings.NormalizeMetricKey(metricKey),
                    "Codex",
                    StringComparison.Ordinal))
            {
                return;
            }

            settings.CodexShowRemaining = CodexShowRemainingCheckBox.IsChecked ?? false;
        }

        /// <summary>
        /// Replays the committed patches onto the baseline so later edit checks compare against
        /// what was just saved. Without a baseline it does nothing, and edit checks fall back to
        /// the current settings.
        /// </summary>
        private void RefreshSelectedResourceRepresentedBaseline(
            string metricKey,
            MetricDisplayMode displayMode,
            MetricAppearanceEntry entry,
            SelectedResourceCommitScope scope)
        {
            if (_controlBaselineSettings == null)
            {
                return;
            }

            var baseline = _controlBaselineSettings.Clone();
            PatchSelectedResourceDisplayMode(baseline, metricKey, displayMode);
            PatchSelectedResourceAppearance(baseline, metricKey, entry);

            if (scope == SelectedResourceCommitScope.SelectedResourceFields)
            {
                PatchSelectedResourceSource(baseline, metricKey);
                // Validation already passed during the commit, so messages are suppressed here and
                // the result is not needed.
                PatchSelectedResourceTemperature(baseline, metricKey, showValidationMessage: false);
                PatchSelectedResourceClaudeOptions(baseline, metricKey);
                PatchSelectedResourceCodexOptions(baseline, metricKey);
            }
            else if (scope == SelectedResourceCommitScope.DisplayAppearanceAndGpuDeviceSelectionReset)
            {
                // After a GPU reset, the pending GPU choice and its combo box are also set back to
                // automatic, so the UI matches the cleared baseline.
                ClearPreferredGpuDeviceSelection(baseline, metricKey);
                if (string.Equals(
                        AppSettings.NormalizeMetricKey(metricKey),
                        "Gpu",
                        StringComparison.Ordinal))
                {
                    var previousGpuSelection = _pendingGpuSelection;
                    _pendingGpuSelection = string.Empty;
                    // The combo is re-selected under _isSyncingSourceOptions so this programmatic
                    // change is kept apart from a user choice. The finally block always clears the
                    // flag.
                    _isSyncingSourceOptions = true;
                    try
                    {
                        SelectComboValue(GpuComboBox, _pendingGpuSelection, NormalizeGpuSelectionForUi);
                    }
                    finally
                    {
                        _isSyncingSourceOptions = false;
                    }

                    // The GPU sensor list depends on the chosen GPU, so it is invalidated only
                    // when the pending selection really changed. For example, a pinned id becoming
                    // empty triggers it; an already empty selection does not.
                    if (!StringEquals(previousGpuSelection, _pendingGpuSelection))
                    {
                        InvalidateGpuTemperatureSensorOptions();
                    }
                }
            }
            else if (scope == SelectedResourceCommitScope.DisplayAppearanceAndTemperatureSensorSelectionReset)
            {
                ClearTemperatureSensorSelection(baseline, metricKey);
            }

            // Stores the new baseline and copies it into the pending state as its represented
            // settings.
            _controlBaselineSettings = baseline;
            _pendingState = GetPendingState().WithRepresentedSettings(baseline);
        }

        /// <summary>
        /// Routes an entry to the matching per-metric property. Keys outside the nine known metrics
        /// are ignored, and the entry is dropped.
        /// </summary>
        private static void SetMetricAppearanceEntry(
            PerMetricAppearanceSettings appearance,
            string metricKey,
            MetricAppearanceEntry entry)
        {
            switch (AppSettings.NormalizeMetricKey(metricKey))
            {
                case "Cpu":
                    appearance.Cpu = entry;
                    break;
                case "CpuTemp":
                    appearance.CpuTemp = entry;
                    break;
                case "Ram":
                    appearance.Ram = entry;
                    break;
                case "Gpu":
                    appearance.Gpu = entry;
                    break;
                case "GpuTemp":
                    appearance.GpuTemp = entry;
                    break;
                case "Network":
                    appearance.Network = entry;
                    break;
                case "Disk":
                    appearance.Disk = entry;
                    break;
                case "Claude":
                    appearance.Claude = entry;
                    break;
                case "Codex":
                    appearance.Codex = entry;
                    break;
            }
        }

        /// <summary>
        /// Writes a color into the selected shell item's slot, then updates slot layout, the item
        /// preview, the slot highlight and the buttons. It stops before marking the settings dirty
        /// when the slot cannot be written, such as a secondary line on a metric without one.
        /// </summary>
        private void ApplyInspectorAppearanceColor(
            InspectorAppearanceColorSlot slot,
            string normalizedHex,
            bool keepEditorOpen = false)
        {
            var item = GetSelectedSettingsShellMetricItem();
            if (item == null || !TrySetInspectorSlotColor(slot, item, normalizedHex))
            {
                return;
            }

            ConfigureInspectorAppearanceSlots(item);
            ApplyInspectorAppearanceToShellItem(item);
            if (CustomPalettePanel != null)
            {
                CustomPalettePanel.Visibility = System.Windows.Visibility.Visible;
            }

            RefreshInspectorAppearanceColorSlotSelection();
            RefreshSelectedResourceActionButtons(item);
            MarkSettingsDirty();
        }

        /// <summary>
        /// Apply is enabled when any shown field differs from the baseline. Reset is enabled when
        /// anything differs from the defaults. Both controls are null-checked and turn disabled
        /// when no item is selected.
        /// </summary>
        private void RefreshSelectedResourceActionButtons(SettingsShellMetricItem item)
        {
            if (ApplySelectedResourceSettingsButton != null)
            {
                ApplySelectedResourceSettingsButton.IsEnabled =
                    item != null && HasSelectedResourceRepresentedEdits(item);
            }

            if (ResetSelectedResourceSettingsButton != null)
            {
                ResetSelectedResourceSettingsButton.IsEnabled =
                    item != null && !IsSelectedResourceRepresentedAtDefaults(item);
            }
        }

        /// <summary>
        /// Returns true at the first of the six checks that finds a difference. Checks that do not
        /// apply to the metric return false.
        /// </summary>
        private bool HasSelectedResourceRepresentedEdits(SettingsShellMetricItem item)
        {
            return HasSelectedMetricDisplayModeEdit(item) ||
                   HasSelectedMetricAppearanceEdits(item) ||
                   HasSelectedMetricSourceEdit(item) ||
                   HasSelectedMetricTemperatureEdit(item) ||
                   HasSelectedMetricClaudeOptionEdit(item) ||
                   HasSelectedMetricCodexOptionEdit(item);
        }

        /// <summary>
        /// Falls back to the current settings when no baseline has been captured.
        /// </summary>
        private bool HasSelectedMetricDisplayModeEdit(SettingsShellMetricItem item)
        {
            var baseline = _controlBaselineSettings ?? _settingsService.Current;
            return baseline.GetDisplayMode(item.Key) != item.DisplayMode;
        }

        /// <summary>
        /// An entry that cannot be read counts as no edit. The read is silent here, so no message
        /// appears while buttons are refreshed.
        /// </summary>
        private bool HasSelectedMetricAppearanceEdits(SettingsShellMetricItem item)
        {
            if (!TryReadShellAppearanceEntry(
                    item.DisplayName,
                    item.Key,
                    out var entry,
                    showValidationMessage: false))
            {
                return false;
            }

            var baseline = _controlBaselineSettings ?? _settingsService.Current;
            var originalEntry = ResolveMetricAppearance(baseline, item.Key);
            return !AreMetricAppearanceEntriesEqual(entry, originalEntry);
        }

        private bool HasSelectedMetricSourceEdit(SettingsShellMetricItem item)
        {
            var baseline = _controlBaselineSettings ?? _settingsService.Current;
            switch (AppSettings.NormalizeMetricKey(item.Key))
            {
                case "Disk":
                    return !StringEquals(baseline.SelectedDiskInstance, ReadSelectedDiskSourceValue());
                case "Network":
                    return !StringEquals(baseline.SelectedNetworkAdapter, ReadSelectedNetworkSourceValue());
                case "Gpu":
                    // The baseline GPU choice is turned into its UI form before comparing, so an
                    // automatic policy and an empty combo selection compare equal.
                    return !StringEquals(ReadVisibleGpuSelectionForUi(baseline), ReadSelectedGpuSourceValue());
                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares the temperature controls with the saved values for CpuTemp or GpuTemp. An
        /// unreadable max scale counts as an edit. That keeps Apply enabled, and clicking it then
        /// shows the validation message.
        /// </summary>
        private bool HasSelectedMetricTemperatureEdit(SettingsShellMetricItem item)
        {
            var normalizedKey = AppSettings.NormalizeMetricKey(item.Key);
            if (!string.Equals(normalizedKey, "CpuTemp", StringComparison.Ordinal) &&
                !string.Equals(normalizedKey, "GpuTemp", StringComparison.Ordinal))
            {
                return false;
            }

            var baseline = _controlBaselineSettings ?? _settingsService.Current;
            if (!TryReadMaxTemperatureScaleC(out var maxScale, showValidationMessage: false))
            {
                return true;
            }

            var kind = ResolveTemperatureMetricKind(normalizedKey);
            var mode = GetPendingTemperatureSensorMode(kind);
            var manualSensorKey = mode == HardwareTemperatureSensorSelectionMode.Manual
                ? GetPendingTemperatureManualSensorKey(kind)
                : string.Empty;
            // Any kind other than GPU temperature is read from the CPU fields. Only CpuTemp and
            // GpuTemp get this far.
            var savedMode = kind == HardwareTemperatureMetricKind.GpuTemperature
                ? baseline.GpuTemperatureSensorSelectionMode
                : baseline.CpuTemperatureSensorSelectionMode;
            var savedManualSensorKey = kind == HardwareTemperatureMetricKind.GpuTemperature
                ? NormalizeTemperatureManualSensorKey(baseline.GpuTemperatureManualSensorKey)
                : NormalizeTemperatureManualSensorKey(baseline.CpuTemperatureManualSensorKey);

            // Any one difference counts: the Fahrenheit box, the max scale, the sensor mode or the
            // manual key. Keys are compared ignoring case.
            return baseline.DisplayTemperatureInFahrenheit !=
                       (DisplayTempFahrenheitCheckBox.IsChecked ?? false) ||
                   baseline.MaxTemperatureScaleC != maxScale ||
                   savedMode != mode ||
                   !StringEquals(savedManualSensorKey, manualSensorKey);
        }

        /// <summary>
        /// Only the Claude metric has this option; for every other metric it reports no edit.
        /// </summary>
        private bool HasSelectedMetricClaudeOptionEdit(SettingsShellMetricItem item)
        {
            if (!string.Equals(
                    AppSettings.NormalizeMetricKey(item.Key),
                    "Claude",
                    StringComparison.Ordinal))
            {
                return false;
            }

            var baseline = _controlBaselineSettings ?? _settingsService.Current;
            return baseline.ClaudeShowRemaining !=
                (ClaudeShowRemainingCheckBox.IsChecked ?? false);
        }

        /// <summary>
        /// Only the Codex metric has this option; for every other metric it reports no edit.
        /// </summary>
        private bool HasSelectedMetricCodexOptionEdit(SettingsShellMetricItem item)
        {
            if (!string.Equals(
                    AppSettings.NormalizeMetricKey(item.Key),
                    "Codex",
                    StringComparison.Ordinal))
            {
                return false;
            }

            var baseline = _controlBaselineSettings ?? _settingsService.Current;
            return baseline.CodexShowRemaining !=
                (CodexShowRemainingCheckBox.IsChecked ?? false);
        }

        /// <summary>
        /// Compares all nine appearance fields, including the title text, with StringEquals. Two
        /// entries whose colors differ only in letter case count as equal.
        /// </summary>
        private static bool AreMetricAppearanceEntriesEqual(
            MetricAppearanceEntry left,
            MetricAppearanceEntry right)
        {
            return StringEquals(left.LineAreaColorHex, right.LineAreaColorHex) &&
                   StringEquals(left.SecondaryLineAreaColorHex, right.SecondaryLineAreaColorHex) &&
                   StringEquals(left.TitleBackgroundColorHex, right.TitleBackgroundColorHex) &&
                   StringEquals(left.TitleFontColorHex, right.TitleFontColorHex) &&
                   StringEquals(left.TitleName, right.TitleName) &&
                   StringEquals(left.LowColorHex, right.LowColorHex) &&
                   StringEquals(left.MediumColorHex, right.MediumColorHex) &&
                   StringEquals(left.OrangeColorHex, right.OrangeColorHex) &&
                   StringEquals(left.HighColorHex, right.HighColorHex);
        }

        /// <summary>
        /// null and empty count as equal, and case is ignored, so "#abcdef" equals "#ABCDEF".
        /// </summary>
        private static bool StringEquals(string left, string right)
        {
            return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reset is available unless display mode, appearance, GPU pin and temperature sensor are
        /// all at their defaults. Disk and network sources and the Claude and Codex options are not
        /// part of this check.
        /// </summary>
        private bool IsSelectedResourceRepresentedAtDefaults(SettingsShellMetricItem item)
        {
            var defaults = new AppSettings();
            var defaultMode = defaults.GetDisplayMode(item.Key);
            return item.DisplayMode == defaultMode &&
                   IsInspectorAppearanceAtDefaults(item) &&
                   !HasSelectedMetricGpuDeviceSelection(item) &&
                   !HasSelectedMetricTemperatureSensorSelection(item);
        }

        /// <summary>
        /// A GPU counts as selected only when the policy is Pinned and the adapter id is not blank.
        /// Pinned with a blank id counts as automatic.
        /// </summary>
        private bool HasSelectedMetricGpuDeviceSelection(SettingsShellMetricItem item)
        {
            if (!string.Equals(
                    AppSettings.NormalizeMetricKey(item.Key),
                    "Gpu",
                    StringComparison.Ordinal))
            {
                return false;
            }

            var baseline = _controlBaselineSettings ?? _settingsService.Current;
            return baseline.PreferredGpuPolicy == PreferredGpuPolicy.Pinned &&
                   !string.IsNullOrWhiteSpace(baseline.PreferredGpuAdapterId);
        }

        /// <summary>
        /// True when the baseline or the pending UI has Manual mode or a non-blank key. A manual
        /// choice that is only pending in the UI still enables Reset.
        /// </summary>
        private bool HasSelectedMetricTemperatureSensorSelection(SettingsShellMetricItem item)
        {
            var kind = ResolveTemperatureMetricKind(item.Key);
            if (kind == HardwareTemperatureMetricKind.Unknown)
            {
                return false;
            }

            var baseline = _controlBaselineSettings ?? _settingsService.Current;
            var savedMode = kind == HardwareTemperatureMetricKind.GpuTemperature
                ? baseline.GpuTemperatureSensorSelectionMode
                : baseline.CpuTemperatureSensorSelectionMode;
            var savedManualSensorKey = kind == HardwareTemperatureMetricKind.GpuTemperature
                ? baseline.GpuTemperatureManualSensorKey
                : baseline.CpuTemperatureManualSensorKey;
            if (savedMode == HardwareTemperatureSensorSelectionMode.Manual ||
                !string.IsNullOrWhiteSpace(savedManualSensorKey))
            {
                return true;
            }

            return GetPendingTemperatureSensorMode(kind) == HardwareTemperatureSensorSelectionMode.Manual ||
                   !string.IsNullOrWhiteSpace(GetPendingTemperatureManualSensorKey(kind));
        }

        /// <summary>
        /// Only the Gpu metric owns the preferred-GPU fields, so other keys leave them untouched.
        /// </summary>
        private static void ClearPreferredGpuDeviceSelection(AppSettings settings, string metricKey)
        {
            if (!string.Equals(
                    AppSettings.NormalizeMetricKey(metricKey),
                    "Gpu",
                    StringComparison.Ordinal))
            {
                return;
            }

            settings.PreferredGpuPolicy = PreferredGpuPolicy.AutoDedicated;
            settings.PreferredGpuAdapterId = string.Empty;
            settings.LegacyPreferredGpuStableId = string.Empty;
        }

        /// <summary>
        /// The title is compared after trimming and ignoring case. The secondary line color is
        /// checked only for metrics that have that slot. Threshold colors count as default only
        /// when all four are blank, so an explicit color still counts as non-default even if it
        /// matches the palette.
        /// </summary>
        private bool IsInspectorAppearanceAtDefaults(SettingsShellMetricItem item)
        {
            var hasDefaultTitleStyling =
                string.Equals(
                    (item.TitleName ?? string.Empty).Trim(),
                    GetMetricDefaultTitle(item.Key),
                    StringComparison.OrdinalIgnoreCase) &&
                IsColorValue(item.TitleBackgroundColorHex, GetMetricDefaultTitleBackground(item.Key)) &&
                IsColorValue(item.TitleFontColorHex, GetMetricDefaultTitleFont(item.Key));
            var hasDefaultLineColors =
                IsColorValue(item.LineAreaColorHex, GetMetricDefaultLineArea(item.Key)) &&
                (!HasSecondaryLineAreaSlot(item.Key) ||
                 IsColorValue(item.SecondaryLineAreaColorHex, GetMetricDefaultSecondaryLineArea(item.Key)));
            var hasDefaultGroupColors =
                string.IsNullOrWhiteSpace(item.LowColorHex) &&
                string.IsNullOrWhiteSpace(item.MediumColorHex) &&
                string.IsNullOrWhiteSpace(item.OrangeColorHex) &&
                string.IsNullOrWhiteSpace(item.HighColorHex);

            return hasDefaultTitleStyling && hasDefaultLineColors && hasDefaultGroupColors;
        }

        /// <summary>
        /// A raw value that is blank or cannot be parsed is never at its default. The expected
        /// default is normalized with itself as the second argument.
        /// </summary>
        private static bool IsColorValue(string raw, string expected)
        {
            return MetricColorPaletteSettings.TryNormalizeHexColor(raw, out var normalized) &&
                string.Equals(
                    normalized,
                    MetricColorPaletteSettings.NormalizeHexColor(expected, expected),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A slot may come from the sender's Tag either as the enum itself or as its name in a
        /// string. A sender that is not a FrameworkElement yields no slot.
        /// </summary>
        private bool TryReadInspectorAppearanceColorSlot(
            object sender,
            out InspectorAppearanceColorSlot slot)
        {
            slot = default;
            var tag = sender is FrameworkElement element ? element.Tag : null;
            if (tag is InspectorAppearanceColorSlot nativeSlot)
            {
                slot = nativeSlot;
                return true;
            }

            return tag is string rawSlot &&
                   TryReadInspectorAppearanceColorSlot(rawSlot, out slot);
        }

        /// <summary>
        /// The parse is case-sensitive, so a tag such as "titlefont" does not match TitleFont.
        /// </summary>
        private static bool TryReadInspectorAppearanceColorSlot(
            string raw,
            out InspectorAppearanceColorSlot slot)
        {
            return Enum.TryParse(raw, ignoreCase: false, out slot);
        }

        /// <summary>
        /// The four threshold slots read from the resolved palette, not the item. Their item fields
        /// can be blank while defaults are in effect. Low maps to Low, Moderate to Medium, High to
        /// Orange and Critical to High. A secondary line read on a metric without one, or any
        /// unknown slot, gives an empty value and false.
        /// </summary>
        private bool TryGetInspectorSlotColor(
            InspectorAppearanceColorSlot slot,
            SettingsShellMetricItem item,
            out string colorHex)
        {
            var palette = ResolveInspectorMetricColorPalette(item);
            colorHex = slot switch
            {
                InspectorAppearanceColorSlot.TitleBackground => item.TitleBackgroundColorHex,
                InspectorAppearanceColorSlot.TitleFont => item.TitleFontColorHex,
                InspectorAppearanceColorSlot.Low => palette.LowColorHex,
                InspectorAppearanceColorSlot.Moderate => palette.MediumColorHex,
                InspectorAppearanceColorSlot.High => palette.OrangeColorHex,
                InspectorAppearanceColorSlot.Critical => palette.HighColorHex,
                InspectorAppearanceColorSlot.LineAreaPrimary => item.LineAreaColorHex,
                InspectorAppearanceColorSlot.LineAreaSecondary when HasSecondaryLineAreaSlot(item.Key) =>
                    item.SecondaryLineAreaColorHex,
                _ => string.Empty
            };

            return colorHex.Length > 0;
        }

        /// <summary>
        /// Writes to the item, mapping the threshold slots to the same fields the palette uses on
        /// read, so the next read returns the value just set. It returns false for a secondary line
        /// on a metric without one and for any unknown slot.
        /// </summary>
        private bool TrySetInspectorSlotColor(
            InspectorAppearanceColorSlot slot,
            SettingsShellMetricItem item,
            string normalizedHex)
        {
            switch (slot)
            {
                case InspectorAppearanceColorSlot.TitleBackground:
                    item.TitleBackgroundColorHex = normalizedHex;
                    return true;
                case InspectorAppearanceColorSlot.TitleFont:
                    item.TitleFontColorHex = normalizedHex;
                    return true;
                case InspectorAppearanceColorSlot.Low:
                    item.LowColorHex = normalizedHex;
                    return true;
                case InspectorAppearanceColorSlot.Moderate:
                    item.MediumColorHex = normalizedHex;
                    return true;
                case InspectorAppearanceColorSlot.High:
                    item.OrangeColorHex = normalizedHex;
                    return true;
                case InspectorAppearanceColorSlot.Critical:
                    item.HighColorHex = normalizedHex;
                    return true;
                case InspectorAppearanceColorSlot.LineAreaPrimary:
                    item.LineAreaColorHex = normalizedHex;
                    return true;
                case InspectorAppearanceColorSlot.LineAreaSecondary
                    when HasSecondaryLineAreaSlot(item.Key):
                    item.SecondaryLineAreaColorHex = normalizedHex;
                    return true;
                default:
                    return false;
            }
        }
    }
}
