/*
 * Keeps the settings window's metric list, its inspector controls and the saved application
 * settings in step, and handles settings export, import, reset and the administrator notice. Each
 * immediate edit follows the same path: clone the current settings, patch one field, save it
 * through TryUpdateSettings, and on success move the control baseline and pending state to match.
 * When a save fails, the edited item, list order or controls are put back while a syncing flag is
 * raised. Reordering takes a snapshot of the order before the move, so the snapshot can be
 * compared with the new order and restored if the save fails. The inspector appearance helpers
 * fill the colour slots and title box while _isSyncingInspectorAppearance is raised, so their
 * change handlers ignore these programmatic updates.
 */
namespace ResourceRadar;

using ResourceRadar.Hardware;
using ResourceRadar.Toolbar;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

public partial class SettingsWindow
{
    /// <summary>
    /// Moves one metric to a gap between list items, as a drag and drop would, then saves the new
    /// order. It returns false for a key that normalizes to empty, for a move that changes nothing,
    /// or for a failed save.
    /// </summary>
    private bool MoveSettingsShellMetricOrderItemToInsertionIndex(string metricKey, int insertionIndex)
    {
        string normalizedKey = AppSettings.NormalizeMetricKey(metricKey);
        if (normalizedKey.Length == 0)
        {
            return false;
        }

        // Taken before the move so the commit can tell whether the order changed and so a failed
        // save can put the list back.
        List<string> previousOrder = ReadSettingsShellMetricOrder();
        if (!TryMoveShellMetricOrderItemToInsertionIndex(normalizedKey, insertionIndex))
        {
            return false;
        }

        // The moved item is selected again before saving, so the inspector still shows it whether
        // the save succeeds or the order is restored.
        SelectSettingsShellMetric(normalizedKey);

        if (!TryCommitSettingsShellMetricOrder(previousOrder))
        {
            // Rebuilds the list from the snapshot and selects the same metric, so the screen
            // matches the settings that are still saved.
            RestoreSettingsShellMetricOrder(previousOrder, normalizedKey);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Moves the selected metric by a relative offset; for example, -1 moves it up one place and 1
    /// moves it down one place.
    /// </summary>
    private bool TryMoveSelectedSettingsShellMetric(int offset)
    {
        SettingsShellMetricItem? item = GetSelectedSettingsShellMetricItem();
        if (item is null)
        {
            return false;
        }

        List<string> previousOrder = ReadSettingsShellMetricOrder();
        if (!TryMoveShellMetricOrderItem(item.Key, offset))
        {
            return false;
        }

        SelectSettingsShellMetric(item.Key);
        // A failed save restores the earlier order, but the method still returns true because the
        // move itself took place.
        if (!TryCommitSettingsShellMetricOrder(previousOrder))
        {
            RestoreSettingsShellMetricOrder(previousOrder, item.Key);
        }

        return true;
    }

    /// <summary>
    /// Saves one metric's visibility right after its toggle changes; previousVisible is the value
    /// to go back to if the save is refused.
    /// </summary>
    private bool TryCommitSettingsShellMetricVisibility(
        SettingsShellMetricItem item,
        bool previousVisible,
        bool showValidationMessage)
    {
        AppSettings updated = _settingsService.Current.Clone();
        PatchMetricVisibility(updated, item.Key, item.IsVisible);

        // The change is refused if it would leave no metric visible. In that case, or when the
        // save fails, the item's toggle is set back.
        if (!this.EnsureAtLeastOneMetricVisible(updated, showValidationMessage)
            || !this.TryUpdateSettings(updated))
        {
            RollBackSettingsShellMetricVisibility(item, previousVisible);
            return false;
        }

        // Only the field that changed is copied into the baseline, so other edits still waiting in
        // the window stay marked as pending.
        RefreshSettingsShellVisibilityBaseline(item.Key, item.IsVisible);
        return true;
    }

    /// <summary>
    /// Saves a metric's display mode right away and, if the save fails, puts the item's mode back
    /// to previousMode.
    /// </summary>
    private bool TryCommitSettingsShellMetricDisplayMode(
        SettingsShellMetricItem item,
        MetricDisplayMode previousMode)
    {
        AppSettings updated = _settingsService.Current.Clone();
        PatchSelectedResourceDisplayMode(updated, item.Key, item.DisplayMode);

        if (!this.TryUpdateSettings(updated))
        {
            RollBackSettingsShellMetricDisplayMode(item, previousMode);
            return false;
        }

        RefreshSettingsShellDisplayModeBaseline(item.Key, item.DisplayMode);
        return true;
    }

    /// <summary>
    /// Writes the list's current key order to MetricBoxOrder, but only when it differs from
    /// previousOrder. An unchanged order returns true and writes nothing.
    /// </summary>
    private bool TryCommitSettingsShellMetricOrder(IReadOnlyList<string> previousOrder)
    {
        List<string> currentOrder = ReadSettingsShellMetricOrder();
        if (MetricOrdersEqual(previousOrder, currentOrder))
        {
            return true;
        }

        AppSettings updated = _settingsService.Current.Clone();
        updated.MetricBoxOrder = currentOrder;

        if (!this.TryUpdateSettings(updated))
        {
            return false;
        }

        RefreshSettingsShellOrderBaseline(currentOrder);
        return true;
    }

    /// <summary>
    /// Saves the chosen data source for the Disk, Network or Gpu metric as soon as it is picked.
    /// Any other metric returns true without doing anything.
    /// </summary>
    private bool TryCommitImmediateSourceSelection(SettingsShellMetricItem item)
    {
        string normalizedKey = AppSettings.NormalizeMetricKey(item.Key);
        if (normalizedKey is not ("Disk" or "Network" or "Gpu"))
        {
            return true;
        }

        AppSettings settings = _settingsService.Current.Clone();
        // The value picked in the combo box is compared below with the saved value, which is
        // converted to the same UI form. Without that conversion, matching values could look
        // different.
        string selectedValue = normalizedKey switch
        {
            "Disk" => this.ReadSelectedDiskSourceValue(),
            "Network" => this.ReadSelectedNetworkSourceValue(),
            "Gpu" => this.ReadSelectedGpuSourceValue(),
            _ => string.Empty
        };
        string savedValue = normalizedKey switch
        {
            "Disk" => NormalizeDiskSelectionForUi(settings.SelectedDiskInstance),
            "Network" => NormalizeNetworkSelectionForUi(settings.SelectedNetworkAdapter),
            "Gpu" => ReadVisibleGpuSelectionForUi(settings),
            _ => string.Empty
        };
        // When the pick matches what is already saved, only the baseline is brought in line and no
        // save takes place.
        if (StringEquals(savedValue, selectedValue))
        {
            this.RefreshSelectedResourceSourceBaseline(normalizedKey, selectedValue);
            return true;
        }

        // The settings are cloned a second time so the untouched settings remain available to
        // restore the combo boxes if the save fails.
        AppSettings updated = settings.Clone();
        if (normalizedKey == "Disk")
        {
            updated.SelectedDiskInstance = selectedValue;
            _pendingDiskSelection = selectedValue;
        }
        else if (normalizedKey == "Network")
        {
            updated.SelectedNetworkAdapter = selectedValue;
            _pendingNetworkSelection = selectedValue;
        }
        else if (normalizedKey == "Gpu")
        {
            // The GPU choice goes through a patch helper rather than a single field, unlike the
            // disk and network choices.
            PatchPreferredGpuDeviceSelection(updated, selectedValue);
            _pendingGpuSelection = selectedValue;
        }

        if (!this.TryUpdateSettings(updated))
        {
            // While the flag is raised, the failing metric's combo box and pending field are set
            // back to the saved choice. The finally block clears the flag even if a combo update
            // throws.
            _isSyncingSourceOptions = true;
            try
            {
                if (normalizedKey == "Disk")
                {
                    _pendingDiskSelection = NormalizeDiskSelectionForUi(settings.SelectedDiskInstance);
                    SelectComboValue(DiskComboBox, _pendingDiskSelection, NormalizeDiskSelectionForUi);
                }
                else if (normalizedKey == "Network")
                {
                    _pendingNetworkSelection = NormalizeNetworkSelectionForUi(settings.SelectedNetworkAdapter);
                    SelectComboValue(NetworkComboBox, _pendingNetworkSelection, NormalizeNetworkSelectionForUi);
                }
                else if (normalizedKey == "Gpu")
                {
                    _pendingGpuSelection = ReadVisibleGpuSelectionForUi(settings);
                    SelectComboValue(GpuComboBox, _pendingGpuSelection, NormalizeGpuSelectionForUi);
                }
            }
            finally
            {
                _isSyncingSourceOptions = false;
            }

            return false;
        }

        this.RefreshSelectedResourceSourceBaseline(normalizedKey, selectedValue);
        // The list of available GPU temperature sensors is marked stale after a GPU change is
        // saved.
        if (string.Equals(normalizedKey, "Gpu", StringComparison.Ordinal))
        {
            this.InvalidateGpuTemperatureSensorOptions();
        }

        return true;
    }

    /// <summary>
    /// Saves the temperature-sensor choice for a CPU or GPU temperature metric. Any other metric
    /// returns true without doing anything.
    /// </summary>
    private bool TryCommitImmediateTemperatureSensorSelection(
        SettingsShellMetricItem item,
        HardwareTemperatureSensorSelectionMode mode,
        string manualSensorKey)
    {
        string normalizedKey = AppSettings.NormalizeMetricKey(item.Key);
        HardwareTemperatureMetricKind expectedKind = ResolveTemperatureMetricKind(normalizedKey);
        if (expectedKind == HardwareTemperatureMetricKind.Unknown)
        {
            return true;
        }

        // Only Manual mode keeps a sensor key. If Manual is asked for with a key that normalizes
        // to empty, the mode falls back to Auto, so Auto is always stored with an empty key.
        string normalizedManualKey = mode == HardwareTemperatureSensorSelectionMode.Manual
            ? NormalizeTemperatureManualSensorKey(manualSensorKey)
            : string.Empty;
        var effectiveMode = mode == HardwareTemperatureSensorSelectionMode.Manual
            && normalizedManualKey.Length > 0
            ? HardwareTemperatureSensorSelectionMode.Manual
            : HardwareTemperatureSensorSelectionMode.Auto;

        AppSettings settingsBeforeChange = _settingsService.Current.Clone();
        // The saved mode and key are read from the GPU fields or the CPU fields, chosen by the
        // metric kind, and normalized in the same way as the new values.
        HardwareTemperatureSensorSelectionMode currentMode = expectedKind == HardwareTemperatureMetricKind.GpuTemperature
            ? settingsBeforeChange.GpuTemperatureSensorSelectionMode
            : settingsBeforeChange.CpuTemperatureSensorSelectionMode;
        string currentManualKey = expectedKind == HardwareTemperatureMetricKind.GpuTemperature
            ? NormalizeTemperatureManualSensorKey(settingsBeforeChange.GpuTemperatureManualSensorKey)
            : NormalizeTemperatureManualSensorKey(settingsBeforeChange.CpuTemperatureManualSensorKey);
        // A choice that matches what is saved only updates the baseline; nothing is written.
        if (currentMode == effectiveMode && StringEquals(currentManualKey, normalizedManualKey))
        {
            this.RefreshSelectedResourceTemperatureBaseline(normalizedKey, effectiveMode, normalizedManualKey);
            return true;
        }

        AppSettings updated = settingsBeforeChange.Clone();
        PatchTemperatureSensorSelection(updated, normalizedKey, effectiveMode, normalizedManualKey);
        if (!this.TryUpdateSettings(updated))
        {
            return false;
        }

        this.RefreshSelectedResourceTemperatureBaseline(normalizedKey, effectiveMode, normalizedManualKey);
        return true;
    }

    /// <summary>
    /// Saves the "show remaining" checkbox for the Claude or Codex metric right away. Any other key
    /// returns true without doing anything.
    /// </summary>
    private bool TryCommitImmediateAiUsageOptions(SettingsShellMetricItem item)
    {
        string normalizedKey = AppSettings.NormalizeMetricKey(item.Key);
        if (normalizedKey is not ("Claude" or "Codex"))
        {
            return true;
        }

        AppSettings settingsBeforeChange = _settingsService.Current.Clone();
        AppSettings updated = settingsBeforeChange.Clone();
        if (normalizedKey == "Claude")
        {
            // IsChecked is a nullable bool, so an indeterminate checkbox is stored as false.
            updated.ClaudeShowRemaining = ClaudeShowRemainingCheckBox.IsChecked == true;
            if (settingsBeforeChange.ClaudeShowRemaining == updated.ClaudeShowRemaining)
            {
                this.RefreshSelectedResourceAiUsageBaseline(normalizedKey, updated);
                return true;
            }
        }
        else
        {
            updated.CodexShowRemaining = CodexShowRemainingCheckBox.IsChecked == true;
            if (settingsBeforeChange.CodexShowRemaining == updated.CodexShowRemaining)
            {
                this.RefreshSelectedResourceAiUsageBaseline(normalizedKey, updated);
                return true;
            }
        }

        if (!this.TryUpdateSettings(updated))
        {
            // Both checkboxes are set back from the settings as they were before the change, not
            // only the one that was edited.
            this.RollBackImmediateAiUsageControls(settingsBeforeChange);
            return false;
        }

        this.RefreshSelectedResourceAiUsageBaseline(normalizedKey, updated);
        return true;
    }

    /// <summary>
    /// Puts an item's visibility back after a failed save. The syncing flag is raised around the
    /// assignment so code watching that flag treats the change as programmatic.
    /// </summary>
    private void RollBackSettingsShellMetricVisibility(SettingsShellMetricItem item, bool previousVisible)
    {
        _isSyncingSettingsShellControls = true;
        try
        {
            item.IsVisible = previousVisible;
        }
        finally
        {
            _isSyncingSettingsShellControls = false;
        }

        // The inspector is refreshed only when the reverted item is still the selected one; a
        // change to any other item is not shown there.
        if (ReferenceEquals(item, this.GetSelectedSettingsShellMetricItem()))
        {
            this.UpdateInspectorControls(item);
        }
    }

    private void RollBackSettingsShellMetricDisplayMode(SettingsShellMetricItem item, MetricDisplayMode previousMode)
    {
        _isSyncingSettingsShellControls = true;
        try
        {
            item.DisplayMode = previousMode;
        }
        finally
        {
            _isSyncingSettingsShellControls = false;
        }

        if (ReferenceEquals(item, this.GetSelectedSettingsShellMetricItem()))
        {
            this.UpdateInspectorControls(item);
        }
    }

    /// <summary>
    /// Rebuilds the observable metric list in the given order, reusing the existing item objects
    /// looked up by key. Keys must be unique, or ToDictionary throws.
    /// </summary>
    private void RestoreSettingsShellMetricOrder(IReadOnlyList<string> order, string selectedMetricKey)
    {
        Dictionary<string, SettingsShellMetricItem> items = _settingsShellMetricItems
            .ToDictionary(item => item.Key, StringComparer.Ordinal);
        _settingsShellMetricItems.Clear();

        // Items whose keys do not appear in the normalized order are dropped from the list, and
        // keys without an item are skipped.
        foreach (string key in AppSettings.NormalizeMetricBoxOrder(order))
        {
            if (items.TryGetValue(key, out SettingsShellMetricItem? item))
            {
                _settingsShellMetricItems.Add(item);
            }
        }

        // Move-button states depend on each item's position, so they are updated before the
        // selection is restored.
        this.UpdateSettingsShellMoveStates();
        this.SelectSettingsShellMetric(selectedMetricKey);
    }

    /// <summary>
    /// Brings the baseline's visibility for one metric in line with what was just saved, then
    /// rebuilds the pending state from that baseline. When there is no baseline yet, nothing
    /// happens.
    /// </summary>
    private void RefreshSettingsShellVisibilityBaseline(string metricKey, bool visible)
    {
        if (_controlBaselineSettings is null)
        {
            return;
        }

        AppSettings baseline = _controlBaselineSettings.Clone();
        PatchMetricVisibility(baseline, metricKey, visible);
        _controlBaselineSettings = baseline;
        _pendingState = this.GetPendingState().WithRepresentedSettings(baseline);
    }

    /// <summary>
    /// Does the same as the visibility baseline refresh, but for a single metric's display mode.
    /// </summary>
    private void RefreshSettingsShellDisplayModeBaseline(string metricKey, MetricDisplayMode displayMode)
    {
        if (_controlBaselineSettings is null)
        {
            return;
        }

        AppSettings baseline = _controlBaselineSettings.Clone();
        PatchSelectedResourceDisplayMode(baseline, metricKey, displayMode);
        _controlBaselineSettings = baseline;
        _pendingState = this.GetPendingState().WithRepresentedSettings(baseline);
    }

    /// <summary>
    /// Stores the normalized order as the baseline order and rebuilds the pending state from it.
    /// </summary>
    private void RefreshSettingsShellOrderBaseline(IReadOnlyList<string> order)
    {
        if (_controlBaselineSettings is null)
        {
            return;
        }

        AppSettings baseline = _controlBaselineSettings.Clone();
        baseline.MetricBoxOrder = AppSettings.NormalizeMetricBoxOrder(order);
        _controlBaselineSettings = baseline;
        _pendingState = this.GetPendingState().WithRepresentedSettings(baseline);
    }

    /// <summary>
    /// Records a saved source choice in the baseline and in the matching pending field. Any key
    /// other than Disk, Network or Gpu changes no field, but the pending state is still rebuilt.
    /// </summary>
    private void RefreshSelectedResourceSourceBaseline(string metricKey, string selectedValue)
    {
        if (_controlBaselineSettings is null)
        {
            return;
        }

        AppSettings baseline = _controlBaselineSettings.Clone();
        switch (AppSettings.NormalizeMetricKey(metricKey))
        {
            case "Disk":
                baseline.SelectedDiskInstance = selectedValue;
                _pendingDiskSelection = selectedValue;
                break;
            case "Network":
                baseline.SelectedNetworkAdapter = selectedValue;
                _pendingNetworkSelection = selectedValue;
                break;
            case "Gpu":
                PatchPreferredGpuDeviceSelection(baseline, selectedValue);
                // The GPU pending value is stored in its UI form; the disk and network values are
                // stored as given.
                _pendingGpuSelection = NormalizeGpuSelectionForUi(selectedValue);
                break;
        }

        _controlBaselineSettings = baseline;
        _pendingState = this.GetPendingState().WithRepresentedSettings(baseline);
    }

    /// <summary>
    /// Applies a saved temperature-sensor choice to the baseline, then copies the baseline's
    /// resulting mode and key into the pending sensor selection for that CPU or GPU kind.
    /// </summary>
    private void RefreshSelectedResourceTemperatureBaseline(
        string metricKey,
        HardwareTemperatureSensorSelectionMode mode,
        string manualSensorKey)
    {
        if (_controlBaselineSettings is null)
        {
            return;
        }

        AppSettings baseline = _controlBaselineSettings.Clone();
        PatchTemperatureSensorSelection(baseline, metricKey, mode, manualSensorKey);
        HardwareTemperatureMetricKind metricKind = ResolveTemperatureMetricKind(metricKey);
        if (metricKind == HardwareTemperatureMetricKind.GpuTemperature)
        {
            this.SetPendingTemperatureSensorSelection(
                metricKind,
                baseline.GpuTemperatureSensorSelectionMode,
                baseline.GpuTemperatureManualSensorKey);
        }
        else if (metricKind == HardwareTemperatureMetricKind.CpuTemperature)
        {
            this.SetPendingTemperatureSensorSelection(
                metricKind,
                baseline.CpuTemperatureSensorSelectionMode,
                baseline.CpuTemperatureManualSensorKey);
        }

        _controlBaselineSettings = baseline;
        _pendingState = this.GetPendingState().WithRepresentedSettings(baseline);
    }

    /// <summary>
    /// Copies only the flag for the given Claude or Codex key from the saved settings into the
    /// baseline.
    /// </summary>
    private void RefreshSelectedResourceAiUsageBaseline(string metricKey, AppSettings updated)
    {
        if (_controlBaselineSettings is null)
        {
            return;
        }

        AppSettings baseline = _controlBaselineSettings.Clone();
        switch (AppSettings.NormalizeMetricKey(metricKey))
        {
            case "Claude":
                baseline.ClaudeShowRemaining = updated.ClaudeShowRemaining;
                break;
            case "Codex":
                baseline.CodexShowRemaining = updated.CodexShowRemaining;
                break;
        }

        _controlBaselineSettings = baseline;
        _pendingState = this.GetPendingState().WithRepresentedSettings(baseline);
    }

    /// <summary>
    /// Sets both usage checkboxes back to the given settings while the syncing flag is raised, so
    /// code watching that flag treats the change as programmatic.
    /// </summary>
    private void RollBackImmediateAiUsageControls(AppSettings previous)
    {
        _isSyncingSettingsShellControls = true;
        try
        {
            ClaudeShowRemainingCheckBox.IsChecked = previous.ClaudeShowRemaining;
            CodexShowRemainingCheckBox.IsChecked = previous.CodexShowRemaining;
        }
        finally
        {
            _isSyncingSettingsShellControls = false;
        }
    }

    /// <summary>
    /// A key that ToolbarMetricCatalog cannot parse leaves the settings unchanged.
    /// </summary>
    private static void PatchMetricVisibility(AppSettings settings, string metricKey, bool visible)
    {
        if (!ToolbarMetricCatalog.TryParse(metricKey, out ToolbarMetricKey key))
        {
            return;
        }

        ToolbarMetricCatalog.SetVisible(settings, key, visible);
    }

    /// <summary>
    /// Moves an item by offset positions within the observable list. It returns false for an empty
    /// list, an unknown key, or a target outside the list; for example, moving the first item by -1
    /// gives target -1.
    /// </summary>
    private bool TryMoveShellMetricOrderItem(string metricKey, int offset)
    {
        if (_settingsShellMetricItems is null || _settingsShellMetricItems.Count == 0)
        {
            return false;
        }

        int currentIndex = -1;
        // The scan does not stop at the first match, so if a key appeared twice the last position
        // would be used.
        for (int i = 0; i < _settingsShellMetricItems.Count; i++)
        {
            if (string.Equals(_settingsShellMetricItems[i].Key, metricKey, StringComparison.Ordinal))
            {
                currentIndex = i;
            }
        }

        if (currentIndex < 0)
        {
            return false;
        }

        int targetIndex = currentIndex + offset;
        if (targetIndex < 0 || targetIndex >= _settingsShellMetricItems.Count)
        {
            return false;
        }

        _settingsShellMetricItems.Move(currentIndex, targetIndex);
        this.UpdateSettingsShellMoveStates();
        return true;
    }

    /// <summary>
    /// insertionIndex counts the gaps between items, from 0 to Count. With [A,B,C,D], moving B to
    /// gap 3 gives target 2 and [A,C,B,D]; gap 4 gives target 3 and [A,C,D,B].
    /// </summary>
    private bool TryMoveShellMetricOrderItemToInsertionIndex(string metricKey, int insertionIndex)
    {
        if (_settingsShellMetricItems is null || _settingsShellMetricItems.Count == 0)
        {
            return false;
        }

        int currentIndex = -1;
        for (int index = 0; index < _settingsShellMetricItems.Count; index++)
        {
            if (string.Equals(_settingsShellMetricItems[index].Key, metricKey, StringComparison.Ordinal))
            {
                currentIndex = index;
            }
        }

        if (currentIndex < 0 || insertionIndex < 0 || insertionIndex > _settingsShellMetricItems.Count)
        {
            return false;
        }

        // Removing the item first shifts every later gap down by one, so a gap past the item's
        // current position is reduced by one.
        int targetIndex = insertionIndex;
        if (targetIndex > currentIndex)
        {
            targetIndex--;
        }

        targetIndex = Math.Clamp(targetIndex, 0, _settingsShellMetricItems.Count - 1);
        // Dropping an item into either gap beside it, such as gap 1 or gap 2 for B at index 1,
        // maps to its own index and counts as no move.
        if (currentIndex == targetIndex)
        {
            return false;
        }

        _settingsShellMetricItems.Move(currentIndex, targetIndex);
        this.UpdateSettingsShellMoveStates();
        return true;
    }

    /// <summary>
    /// Normalizes a required hex colour; on failure it may show a warning using the field label and
    /// returns false with normalized set to empty.
    /// </summary>
    private bool TryReadHexColor(string label, string raw, out string normalized, bool showValidationMessage)
    {
        if (MetricColorPaletteSettings.TryNormalizeHexColor(raw, out normalized))
        {
            return true;
        }

        this.ShowCustomizationValidationMessage(label + " must be a hex color like #00FF64.", showValidationMessage);
        normalized = string.Empty;
        return false;
    }

    // Companion to TryReadHexColor for fields where empty is a valid value.
    // Empty input returns true with an empty `normalized`.
    private bool TryReadOptionalHexColor(string label, string raw, out string normalized, bool showValidationMessage)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            normalized = string.Empty;
            return true;
        }
        return this.TryReadHexColor(label, raw, out normalized, showValidationMessage);
    }

    // Mirror of TryReadHexColor for the integer TextBox holding the static
    // temperature-scale maximum.
    private bool TryReadMaxTemperatureScaleC(out int value, bool showValidationMessage)
    {
        // If the text is blank, value keeps this initial number on return. If parsing fails,
        // TryParse has already replaced it with 0.
        value = 110;
        string raw = MaxTemperatureScaleCTextBox.Text;
        // The current culture is tried first and the invariant culture second, so digits written
        // either way are accepted before the range check.
        if (string.IsNullOrWhiteSpace(raw)
            || (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out value)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            || value < ToolbarValueFormatting.MinMaxTemperatureScaleC
            || value > ToolbarValueFormatting.MaxMaxTemperatureScaleC)
        {
            this.ShowCustomizationValidationMessage(
                "Temperature scale maximum must be between 80 and 150.",
                showValidationMessage);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Callers that validate silently pass false, so the same validation code can run without
    /// showing a dialog.
    /// </summary>
    private void ShowCustomizationValidationMessage(string message, bool showValidationMessage)
    {
        if (!showValidationMessage)
        {
            return;
        }

        MessageBox.Show(this, message, "Resource Radar Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Writes the settings that are currently saved, not unsaved control edits, to a JSON file
    /// chosen by the user. Only I/O and access errors are caught and reported.
    /// </summary>
    private void OnExportSettingsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Resource Radar Settings",
            Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
            DefaultExt = "json",
            FileName = "ResourceRadarSettings.json",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Serialization uses ExportJsonOptions, while import below reads the file with the
            // serializer's default options.
            System.IO.File.WriteAllText(
                dialog.FileName,
                System.Text.Json.JsonSerializer.Serialize(_settingsService.Current, ExportJsonOptions));
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            ShowSettingsFileErrorMessage("Failed to export settings: " + exception.Message);
        }
    }

    /// <summary>
    /// Reads an AppSettings object from a JSON file and saves it as a whole, then reloads every
    /// control from the new settings.
    /// </summary>
    private void OnImportSettingsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Resource Radar Settings",
            Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
            DefaultExt = "json"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        AppSettings? imported;
        try
        {
            imported = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(dialog.FileName));
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            ShowSettingsFileErrorMessage("Failed to import settings: " + exception.Message);
            return;
        }

        // A file whose JSON content is the literal null deserializes to null and is reported as a
        // failed import, the same as a refused save.
        if (imported is null || !this.TryUpdateSettings(imported))
        {
            ShowSettingsFileErrorMessage("Failed to import settings.");
            return;
        }

        this.LoadCurrentSettings();
    }

    /// <summary>
    /// Asks for confirmation, resets the settings service to its defaults, and reloads the window;
    /// if the reset fails, an error is shown instead.
    /// </summary>
    private void OnResetSettingsClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                this,
                "Reset all settings to their defaults?",
                "Resource Radar Settings",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        if (!_settingsService.TryResetToDefaults())
        {
            ShowSettingsFileErrorMessage("Failed to reset settings.");
            return;
        }

        this.LoadCurrentSettings();
    }

    private void ShowSettingsFileErrorMessage(string message)
    {
        MessageBox.Show(this, message, "Resource Radar Settings", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Shows a notice explaining the elevation status. Any exception while checking the identity
    /// leaves isAdmin false, so the non-administrator notice is shown.
    /// </summary>
    private void ApplyAdminStatus()
    {
        bool isAdmin = false;
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            isAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
        }

        (string text, Color color) = CreateAdminStatusPresentation(isAdmin);

        AdminStatusText.Text = text;
        AdminStatusText.Foreground = new SolidColorBrush(color);
        // The notice is collapsed when running as administrator, so in practice only the
        // non-administrator message and colour are ever shown.
        AdminStatusText.Visibility = ResolveAdminStatusVisibility(isAdmin);
    }

    internal static Visibility ResolveAdminStatusVisibility(bool isAdmin)
    {
        return isAdmin ? Visibility.Collapsed : Visibility.Visible;
    }

    internal static (string Text, Color Color) CreateAdminStatusPresentation(bool isAdmin)
    {
        return isAdmin
            ? (
                "* Running as administrator. CPU Temp and GPU Temp can use direct hardware sensors when this hardware exposes them.",
                SettingsStatusSuccessColor)
            : (
                "* Running without administrator privileges. CPU Temp and GPU Temp require administrator privileges for direct hardware sensors and may show unavailable values.",
                SettingsStatusErrorColor);
    }

    // ── Inspector appearance: live preview helpers ────────────────────────────

    private void RefreshInspectorAppearanceControls(SettingsShellMetricItem item)
    {
        // The flag is raised for the whole refresh, so OnInspectorTitleTextChanged returns early
        // while the title box is filled.
        _isSyncingInspectorAppearance = true;
        try
        {
            if (InspectorTitleBox is not null)
            {
                InspectorTitleBox.Text = item.TitleName;
            }

            if (CustomPalettePanel is not null)
            {
                CustomPalettePanel.Visibility = Visibility.Visible;
            }

            // The slots are filled first, because the visibility check and colour lookup below
            // depend on the slot set for the current mode.
            this.ConfigureInspectorAppearanceSlots(item);
            if (!this.IsActiveInspectorAppearanceSlotVisible())
            {
                this.CloseInspectorColorEditor();
            }
            else if (_activeInspectorAppearanceColorSlot is InspectorAppearanceColorSlot activeSlot
                     && this.TryGetInspectorSlotColor(activeSlot, item, out string activeColor))
            {
                // If the active slot's colour is not a valid hex value, the slot's default colour
                // for this metric is used instead.
                this.SetInspectorColorEditorColor(
                    MetricColorPaletteSettings.NormalizeHexColor(activeColor, GetInspectorSlotDefaultHex(activeSlot, item.Key)),
                    updateText: true);
            }

            this.ApplyInspectorAppearanceToShellItem(item);
            // With the appearance at defaults, the styling section is unchecked and the colour
            // editor is closed.
            bool hasCustomStyle = !this.IsInspectorAppearanceAtDefaults(item);
            if (StylingSectionToggle is not null)
            {
                StylingSectionToggle.IsChecked = hasCustomStyle;
            }

            // Keep the section in sync with whether this metric has any
            // customizations to surface.
            if (!hasCustomStyle)
            {
                this.CloseInspectorColorEditor();
            }
            this.RefreshSelectedResourceActionButtons(item);
        }
        finally
        {
            _isSyncingInspectorAppearance = false;
        }
    }

    /// <summary>
    /// Fills the four shared slot buttons for the item's mode. In Line &amp; Area mode, Low and
    /// Moderate become the line colours and High and Critical are hidden. Otherwise all four show
    /// the threshold colours from the palette.
    /// </summary>
    private void ConfigureInspectorAppearanceSlots(SettingsShellMetricItem item)
    {
        string key = item.Key;
        // Title slots are available for every metric.
        this.ConfigureInspectorColorSlot(
            TitleBgSlotButton,
            TitleBgSlotLabel,
            TitleBgSlotSwatch,
            InspectorAppearanceColorSlot.TitleBackground,
            "Title Bg",
            item.TitleBackgroundColorHex,
            true,
            "Edit selected metric title background color");
        this.ConfigureInspectorColorSlot(
            TitleColorSlotButton,
            TitleColorSlotLabel,
            TitleColorSlotSwatch,
            InspectorAppearanceColorSlot.TitleFont,
            "Title Color",
            item.TitleFontColorHex,
            true,
            "Edit selected metric title font color");

        // Line & Area mode replaces the threshold slots with one or two line
        // slots.
        if (item.DisplayMode == MetricDisplayMode.LineArea
            && item.SupportsLineAreaDisplayMode)
        {
            // Network and Disk name their two lines, so the slots read Download/Upload and
            // Write/Read; other metrics use generic labels.
            string lowLabel = key switch
            {
                "Network" => "Download",
                "Disk" => "Write",
                _ => "Line Area"
            };
            this.ConfigureInspectorColorSlot(
                LowSlotButton,
                LowSlotLabel,
                LowSlotSwatch,
                InspectorAppearanceColorSlot.LineAreaPrimary,
                lowLabel,
                item.LineAreaColorHex,
                true,
                "Edit " + lowLabel + " line color");
            bool showSecondary = HasSecondaryLineAreaSlot(key);
            string moderateLabel = key switch
            {
                "Network" => "Upload",
                "Disk" => "Read",
                _ => "Secondary"
            };
            this.ConfigureInspectorColorSlot(
                ModerateSlotButton,
                ModerateSlotLabel,
                ModerateSlotSwatch,
                InspectorAppearanceColorSlot.LineAreaSecondary,
                moderateLabel,
                item.SecondaryLineAreaColorHex,
                showSecondary,
                "Edit " + moderateLabel + " line color");
            // The hidden threshold slots still receive a fixed colour so their swatches are never
            // left without one.
            this.ConfigureInspectorColorSlot(
                HighSlotButton,
                HighSlotLabel,
                HighSlotSwatch,
                InspectorAppearanceColorSlot.High,
                "High",
                "#FF8C00",
                false,
                "Edit high color");
            this.ConfigureInspectorColorSlot(
                CriticalSlotButton,
                CriticalSlotLabel,
                CriticalSlotSwatch,
                InspectorAppearanceColorSlot.Critical,
                "Critical",
                "#FF3C3C",
                false,
                "Edit critical color");
            this.RefreshInspectorAppearanceColorSlotSelection();
            return;
        }

        MetricColorPaletteSettings palette = ResolveInspectorMetricColorPalette(item);

        this.ConfigureInspectorColorSlot(
            LowSlotButton,
            LowSlotLabel,
            LowSlotSwatch,
            InspectorAppearanceColorSlot.Low,
            "Low",
            palette.LowColorHex,
            true,
            "Edit low color");
        this.ConfigureInspectorColorSlot(
            ModerateSlotButton,
            ModerateSlotLabel,
            ModerateSlotSwatch,
            InspectorAppearanceColorSlot.Moderate,
            "Moderate",
            palette.MediumColorHex,
            true,
            "Edit moderate color");
        this.ConfigureInspectorColorSlot(
            HighSlotButton,
            HighSlotLabel,
            HighSlotSwatch,
            InspectorAppearanceColorSlot.High,
            "High",
            palette.OrangeColorHex,
            true,
            "Edit high color");
        this.ConfigureInspectorColorSlot(
            CriticalSlotButton,
            CriticalSlotLabel,
            CriticalSlotSwatch,
            InspectorAppearanceColorSlot.Critical,
            "Critical",
            palette.HighColorHex,
            true,
            "Edit critical color");
        this.RefreshInspectorAppearanceColorSlotSelection();
    }

    /// <summary>
    /// Fills one slot button. Its Tag holds the slot value, and the same text is used as the
    /// accessible name and the tooltip.
    /// </summary>
    private void ConfigureInspectorColorSlot(
        Button button,
        TextBlock label,
        Border swatch,
        InspectorAppearanceColorSlot slot,
        string labelText,
        string hex,
        bool isVisible,
        string automationName)
    {
        button.Tag = slot;
        // Hidden, not Collapsed, keeps the button's layout space; disabling it keeps the hidden
        // button out of clicks.
        button.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden;
        button.IsEnabled = isVisible;
        label.Text = labelText;
        AutomationProperties.SetName(button, automationName);
        button.ToolTip = automationName;
        UpdateColorPreview(hex, swatch);
    }

    /// <summary>
    /// Resets the item's title and colours to the metric defaults in memory only, without saving,
    /// and returns whether any value changed.
    /// </summary>
    private bool StageDefaultStylingForSelectedMetric(SettingsShellMetricItem item)
    {
        bool changed = false;
        _isSyncingInspectorAppearance = true;
        try
        {
            changed |= SetStringValue(item.TitleName, GetMetricDefaultTitle(item.Key), value => item.TitleName = value);
            changed |= SetStringValue(item.TitleBackgroundColorHex, GetMetricDefaultTitleBackground(item.Key), value => item.TitleBackgroundColorHex = value);
            changed |= SetStringValue(item.TitleFontColorHex, GetMetricDefaultTitleFont(item.Key), value => item.TitleFontColorHex = value);
            changed |= SetStringValue(item.LineAreaColorHex, GetMetricDefaultLineArea(item.Key), value => item.LineAreaColorHex = value);
            // The secondary line colour is reset only for metrics that have that slot.
            if (HasSecondaryLineAreaSlot(item.Key))
            {
                changed |= SetStringValue(item.SecondaryLineAreaColorHex, GetMetricDefaultSecondaryLineArea(item.Key), value => item.SecondaryLineAreaColorHex = value);
            }
            // The threshold colours are cleared to empty, which is the accepted empty value for
            // optional hex fields.
            changed |= SetStringValue(item.LowColorHex, string.Empty, value => item.LowColorHex = value);
            changed |= SetStringValue(item.MediumColorHex, string.Empty, value => item.MediumColorHex = value);
            changed |= SetStringValue(item.OrangeColorHex, string.Empty, value => item.OrangeColorHex = value);
            changed |= SetStringValue(item.HighColorHex, string.Empty, value => item.HighColorHex = value);
        }
        finally
        {
            _isSyncingInspectorAppearance = false;
        }

        return changed;
    }

    /// <summary>
    /// Sets the pending sensor choice back to Auto with no manual key and refreshes the sensor
    /// controls. It returns false for metrics that are not temperature metrics or that have no
    /// sensor selection.
    /// </summary>
    private bool StageDefaultTemperatureSensorSelectionForSelectedMetric(SettingsShellMetricItem item)
    {
        HardwareTemperatureMetricKind metricKind = ResolveTemperatureMetricKind(item.Key);
        if (metricKind == HardwareTemperatureMetricKind.Unknown)
        {
            return false;
        }

        if (!this.HasSelectedMetricTemperatureSensorSelection(item))
        {
            return false;
        }

        SetPendingTemperatureSensorSelection(metricKind, HardwareTemperatureSensorSelectionMode.Auto, string.Empty);
        this.RefreshTemperatureSensorControlsForSelectedMetric();
        return true;
    }

    private void OnInspectorTitleTextChanged(object sender, TextChangedEventArgs e)
    {
        // Two flags are checked: one for programmatic inspector fills, and one for the rewrite
        // below, which raises TextChanged again.
        if (_isSyncingInspectorAppearance || _isNormalizingInspectorTitle)
        {
            return;
        }

        if (sender is not TextBox box)
        {
            return;
        }

        string normalizedTitle = MetricAppearanceEntry.NormalizeTitleName(box.Text);
        if (!string.Equals(box.Text, normalizedTitle, StringComparison.Ordinal))
        {
            _isNormalizingInspectorTitle = true;
            try
            {
                box.Text = normalizedTitle;
                // After the text is replaced, the caret is moved to the end so typing carries on
                // after the normalized text.
                box.CaretIndex = normalizedTitle.Length;
            }
            finally
            {
                _isNormalizingInspectorTitle = false;
            }
        }

        SettingsShellMetricItem? item = this.GetSelectedSettingsShellMetricItem();
        if (item is null)
        {
            return;
        }

        item.TitleName = normalizedTitle;
        this.ApplyInspectorAppearanceToShellItem(item);
        if (CustomPalettePanel is not null)
        {
            CustomPalettePanel.Visibility = Visibility.Visible;
        }
        this.RefreshSelectedResourceActionButtons(item);
        // Title edits are held as pending changes and marked dirty, not saved at once like the
        // source and sensor choices.
        this.MarkSettingsDirty();
    }

    private void OnInspectorAppearanceColorSlotClick(object sender, RoutedEventArgs e)
    {
        if (!this.TryReadInspectorAppearanceColorSlot(sender, out InspectorAppearanceColorSlot slot))
        {
            return;
        }

        this.ActivateInspectorAppearanceColorSlot(slot);
    }

    /// <summary>
    /// Hovering or focusing a slot shows its cue; leaving it or losing focus redraws the slots to
    /// show the real selection again.
    /// </summary>
    private void OnInspectorAppearanceColorSlotMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        this.ShowInspectorAppearanceColorSlotCue(sender);
    }

    private void OnInspectorAppearanceColorSlotMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        this.RefreshInspectorAppearanceColorSlotSelection();
    }

    private void OnInspectorAppearanceColorSlotGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        this.ShowInspectorAppearanceColorSlotCue(sender);
    }

    private void OnInspectorAppearanceColorSlotLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        this.RefreshInspectorAppearanceColorSlotSelection();
    }
}
