/*
 * Keeps the settings window's pending choices for hardware sources and temperature sensors in step
 * with its controls, and commits general toggles straight to the settings service. CPU and GPU
 * temperature state lives in paired pending fields and load flags, chosen by a metric kind that
 * modal kinds and metric keys are mapped to. The disk, network and GPU combo boxes share
 * loading-placeholder rules, a fallback selection order and two deferred targets: one combo to
 * focus and one drop-down to reopen once options load. Startup-related toggles apply the
 * registration first and save afterwards. If the save fails, they undo the registration and reset
 * the check boxes under a sync flag, so the reset does not trigger a new commit.
 */
using ResourceRadar.SettingsUi;

namespace ResourceRadar;

public partial class SettingsWindow
{
    /// <summary>
    /// Only the two temperature-sensor modals map to a metric kind; any other modal, including
    /// none, gives Unknown, which the setters below ignore.
    /// </summary>
    private static ResourceRadar.Hardware.HardwareTemperatureMetricKind ResolveTemperatureMetricKind(SettingsShellModalKind modalKind)
    {
        return modalKind switch
        {
            SettingsShellModalKind.CpuTemperatureSensor => ResourceRadar.Hardware.HardwareTemperatureMetricKind.CpuTemperature,
            SettingsShellModalKind.GpuTemperatureSensor => ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature,
            _ => ResourceRadar.Hardware.HardwareTemperatureMetricKind.Unknown
        };
    }

    /// <summary>
    /// The key is normalized first and then matched ordinally and case-sensitively, so only a key
    /// that normalizes to exactly "CpuTemp" or "GpuTemp" resolves; every other key gives Unknown.
    /// </summary>
    private static ResourceRadar.Hardware.HardwareTemperatureMetricKind ResolveTemperatureMetricKind(string metricKey)
    {
        return AppSettings.NormalizeMetricKey(metricKey) switch
        {
            "CpuTemp" => ResourceRadar.Hardware.HardwareTemperatureMetricKind.CpuTemperature,
            "GpuTemp" => ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature,
            _ => ResourceRadar.Hardware.HardwareTemperatureMetricKind.Unknown
        };
    }

    /// <summary>
    /// This is not an exact inverse of the modal mapping: Unknown and CpuTemperature both give the
    /// CPU modal, and only GpuTemperature gives the GPU modal.
    /// </summary>
    private static SettingsShellModalKind ResolveTemperatureSensorModalKind(ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind)
    {
        return metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature
            ? SettingsShellModalKind.GpuTemperatureSensor
            : SettingsShellModalKind.CpuTemperatureSensor;
    }

    /// <summary>
    /// When no temperature-sensor modal is open, this yields Unknown.
    /// </summary>
    private ResourceRadar.Hardware.HardwareTemperatureMetricKind ResolveOpenTemperatureSensorModalMetricKind()
    {
        return ResolveTemperatureMetricKind(GetPendingState().OpenModal);
    }

    /// <summary>
    /// Any key that does not normalize to "GpuTemp", including non-temperature keys, is labelled
    /// "CPU Temp".
    /// </summary>
    private static string GetTemperatureMetricDisplayName(string metricKey)
    {
        return string.Equals(AppSettings.NormalizeMetricKey(metricKey), "GpuTemp", StringComparison.Ordinal)
            ? "GPU Temp"
            : "CPU Temp";
    }

    /// <summary>
    /// The getters treat Unknown as CPU, while SetPendingTemperatureSensorSelection ignores
    /// Unknown, so reads and writes for Unknown do not reach the same state.
    /// </summary>
    private ResourceRadar.Hardware.HardwareTemperatureSensorSelectionMode GetPendingTemperatureSensorMode(
        ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind)
    {
        return metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature
            ? _pendingGpuTemperatureSensorMode
            : _pendingCpuTemperatureSensorMode;
    }

    private string GetPendingTemperatureManualSensorKey(ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind)
    {
        return metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature
            ? _pendingGpuTemperatureManualSensorKey
            : _pendingCpuTemperatureManualSensorKey;
    }

    /// <summary>
    /// The manual key is normalized before it is stored, so a blank key is kept as string.Empty. An
    /// Unknown metric kind leaves both pairs of fields untouched.
    /// </summary>
    private void SetPendingTemperatureSensorSelection(
        ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind,
        ResourceRadar.Hardware.HardwareTemperatureSensorSelectionMode mode,
        string manualSensorKey)
    {
        var normalizedManualSensorKey = NormalizeTemperatureManualSensorKey(manualSensorKey);
        if (metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature)
        {
            _pendingGpuTemperatureSensorMode = mode;
            _pendingGpuTemperatureManualSensorKey = normalizedManualSensorKey;
            return;
        }

        if (metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.CpuTemperature)
        {
            _pendingCpuTemperatureSensorMode = mode;
            _pendingCpuTemperatureManualSensorKey = normalizedManualSensorKey;
        }
    }

    /// <summary>
    /// For example, "  abc " becomes "abc", and null or "   " becomes string.Empty.
    /// </summary>
    private static string NormalizeTemperatureManualSensorKey(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// This reports the load-started flag, not a separate loading flag. The flag stays true until
    /// SetTemperatureOptionsLoadStarted clears it, and Unknown is never loading.
    /// </summary>
    private bool IsTemperatureOptionsLoading(ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind)
    {
        return metricKind switch
        {
            ResourceRadar.Hardware.HardwareTemperatureMetricKind.CpuTemperature => _cpuTemperatureOptionsLoadStarted,
            ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature => _gpuTemperatureOptionsLoadStarted,
            _ => false
        };
    }

    private bool IsTemperatureOptionsLoaded(ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind)
    {
        return metricKind switch
        {
            ResourceRadar.Hardware.HardwareTemperatureMetricKind.CpuTemperature => _cpuTemperatureOptionsLoaded,
            ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature => _gpuTemperatureOptionsLoaded,
            _ => false
        };
    }

    /// <summary>
    /// Only GPU options carry a revision counter. CPU always reports 0, so
    /// IsStaleTemperatureOptionsLoad can never flag a CPU load.
    /// </summary>
    private int GetTemperatureOptionsRevision(ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind)
    {
        return metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature
            ? _gpuTemperatureOptionsRevision
            : 0;
    }

    /// <summary>
    /// A GPU load that captured revision 3 is stale once the counter has moved to 4; CPU loads are
    /// never stale.
    /// </summary>
    private bool IsStaleTemperatureOptionsLoad(ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind, int optionsRevision)
    {
        return metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature
            && optionsRevision != _gpuTemperatureOptionsRevision;
    }

    /// <summary>
    /// Unknown is ignored, so neither flag changes.
    /// </summary>
    private void SetTemperatureOptionsLoadStarted(
        ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind,
        bool isStarted)
    {
        if (metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.CpuTemperature)
        {
            _cpuTemperatureOptionsLoadStarted = isStarted;
        }
        else if (metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature)
        {
            _gpuTemperatureOptionsLoadStarted = isStarted;
        }
    }

    private void SetTemperatureOptionsLoaded(
        ResourceRadar.Hardware.HardwareTemperatureMetricKind metricKind,
        bool isLoaded)
    {
        if (metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.CpuTemperature)
        {
            _cpuTemperatureOptionsLoaded = isLoaded;
        }
        else if (metricKind == ResourceRadar.Hardware.HardwareTemperatureMetricKind.GpuTemperature)
        {
            _gpuTemperatureOptionsLoaded = isLoaded;
        }
    }

    /// <summary>
    /// When the combo holds only the loading placeholder, the callback rebuilds the loading list
    /// from the pending selection. Otherwise the current options are kept as they are.
    /// </summary>
    private static IReadOnlyList<SettingsOptionItem> ResolveSourceOptionsForCurrentSelection(
        IReadOnlyList<SettingsOptionItem> currentOptions,
        string? pendingSelection,
        Func<string?, List<SettingsOptionItem>> buildLoadingOptions)
    {
        return IsLoadingPlaceholderOnly(currentOptions)
            ? buildLoadingOptions(pendingSelection)
            : currentOptions;
    }

    /// <summary>
    /// The placeholder is recognized as exactly one item with a blank Value and the ordinal Display
    /// "Loading...". A list with the placeholder plus real items does not count here, though
    /// ContainsLoadingPlaceholder still detects it.
    /// </summary>
    private static bool IsLoadingPlaceholderOnly(IReadOnlyList<SettingsOptionItem> options)
    {
        return options.Count == 1
            && string.IsNullOrWhiteSpace(options[0].Value)
            && string.Equals(options[0].Display, "Loading...", StringComparison.Ordinal);
    }

    private static bool ContainsLoadingPlaceholder(IReadOnlyList<SettingsOptionItem> options)
    {
        return options.Any(static option =>
            string.IsNullOrWhiteSpace(option.Value)
            && string.Equals(option.Display, "Loading...", StringComparison.Ordinal));
    }

    /// <summary>
    /// Selection falls through four steps: an item whose non-blank Value matches the normalized
    /// preference ignoring case; then, only for an empty preference, the first blank-value item;
    /// then the first item with a value; and last, index 0, or -1 when the list is empty. Items
    /// that are not SettingsOptionItem are skipped by OfType.
    /// </summary>
    private static void SelectComboValue(
        System.Windows.Controls.ComboBox comboBox,
        string? preferred,
        Func<string?, string> normalizeSelection)
    {
        var normalizedPreferred = normalizeSelection(preferred);
        if (!string.IsNullOrWhiteSpace(normalizedPreferred))
        {
            var existing = comboBox.Items
                .Cast<object>()
                .OfType<SettingsOptionItem>()
                .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Value)
                    && string.Equals(option.Value, normalizedPreferred, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                comboBox.SelectedItem = existing;
                return;
            }
        }

        // An unmatched non-empty preference such as "D:" skips this step and falls to the first
        // selectable item, not to the automatic option.
        if (normalizedPreferred.Length == 0)
        {
            var automaticOption = comboBox.Items
                .Cast<object>()
                .OfType<SettingsOptionItem>()
                .FirstOrDefault(static option => string.IsNullOrWhiteSpace(option.Value));
            if (automaticOption != null)
            {
                comboBox.SelectedItem = automaticOption;
                return;
            }
        }

        var firstSelectable = comboBox.Items
            .Cast<object>()
            .OfType<SettingsOptionItem>()
            .FirstOrDefault(static option => !string.IsNullOrWhiteSpace(option.Value));
        if (firstSelectable != null)
        {
            comboBox.SelectedItem = firstSelectable;
            return;
        }

        // Reached when no item has a value. For example, a list holding only the loading
        // placeholder with a non-empty preference ends here and selects the placeholder at index
        // 0.
        comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Blank-value items, such as the automatic option or the loading placeholder, are not counted
    /// as selectable.
    /// </summary>
    private static bool HasSelectableSourceOptions(System.Windows.Controls.ComboBox comboBox)
    {
        return comboBox.Items
            .Cast<object>()
            .OfType<SettingsOptionItem>()
            .Any(static option => !string.IsNullOrWhiteSpace(option.Value));
    }

    /// <summary>
    /// SelectedItem is checked before SelectedValue, and SelectedValue counts only when it is a
    /// string. A blank result becomes string.Empty, never null or whitespace.
    /// </summary>
    private static string ReadSelectedSourceValue(System.Windows.Controls.ComboBox comboBox)
    {
        if (comboBox.SelectedItem is SettingsOptionItem selectedOption && !string.IsNullOrWhiteSpace(selectedOption.Value))
        {
            return selectedOption.Value;
        }

        if (comboBox.SelectedValue is string selectedValue && !string.IsNullOrWhiteSpace(selectedValue))
        {
            return selectedValue;
        }

        return string.Empty;
    }

    private string ReadSelectedDiskSourceValue()
    {
        return ReadSelectedSourceValueOrPending(DiskComboBox, _pendingDiskSelection);
    }

    private string ReadSelectedNetworkSourceValue()
    {
        return ReadSelectedSourceValueOrPending(NetworkComboBox, _pendingNetworkSelection);
    }

    private string ReadSelectedGpuSourceValue()
    {
        return ReadSelectedSourceValueOrPending(GpuComboBox, _pendingGpuSelection);
    }

    /// <summary>
    /// While the combo shows only the loading placeholder, the pending value is returned so an
    /// unloaded choice is not read back as empty. In every other case an empty selection stays
    /// empty.
    /// </summary>
    private static string ReadSelectedSourceValueOrPending(System.Windows.Controls.ComboBox comboBox, string pendingValue)
    {
        var selectedValue = ReadSelectedSourceValue(comboBox);
        if (!string.IsNullOrWhiteSpace(selectedValue))
        {
            return selectedValue;
        }

        return IsLoadingPlaceholderOnly(GetSourceOptions(comboBox)) ? pendingValue ?? string.Empty : selectedValue;
    }

    private void OnSourceComboInteraction(object sender, System.Windows.RoutedEventArgs e)
    {
        EnsureSourceOptionsLoaded();
    }

    /// <summary>
    /// The target is recorded before the load call, and only while options are not loaded, so
    /// ReopenPendingSourceDropDown can open that drop-down again later.
    /// </summary>
    private void OnSourceComboDropDownOpened(object sender, EventArgs e)
    {
        var target = ResolveSourceComboTarget(sender);
        if (!_sourceOptionsLoaded && target != SourceFocusTarget.None)
        {
            _pendingSourceDropDownReopenTarget = target;
        }

        EnsureSourceOptionsLoaded();
    }

    /// <summary>
    /// The sender is matched by reference; an unrecognized sender gives None, and the drop-down
    /// handler then records nothing.
    /// </summary>
    private SourceFocusTarget ResolveSourceComboTarget(object sender)
    {
        if (ReferenceEquals(sender, DiskComboBox))
        {
            return SourceFocusTarget.Disk;
        }

        if (ReferenceEquals(sender, NetworkComboBox))
        {
            return SourceFocusTarget.Network;
        }

        if (ReferenceEquals(sender, GpuComboBox))
        {
            return SourceFocusTarget.Gpu;
        }

        return SourceFocusTarget.None;
    }

    private void ReopenPendingSourceDropDown()
    {
        // The target is cleared before any check, so each recorded target is used at most once,
        // even when the reopen is abandoned.
        var target = _pendingSourceDropDownReopenTarget;
        _pendingSourceDropDownReopenTarget = SourceFocusTarget.None;

        var comboBox = target switch
        {
            SourceFocusTarget.Disk => DiskComboBox,
            SourceFocusTarget.Network => NetworkComboBox,
            SourceFocusTarget.Gpu => GpuComboBox,
            _ => null
        };

        if (comboBox == null || !comboBox.IsEnabled || !HasSelectableSourceOptions(comboBox))
        {
            return;
        }

        // Opening the drop-down is queued at Input priority instead of done directly. The queued
        // action checks the closing flag, the enabled state and the options again, because any of
        // them can change before it runs.
        _ = Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                if (_isWindowClosingOrClosed || !comboBox.IsEnabled || !HasSelectableSourceOptions(comboBox))
                {
                    return;
                }

                comboBox.IsDropDownOpen = true;
            }));
    }

    /// <summary>
    /// A blank value and "_Total" (any case) both become string.Empty, which SelectComboValue
    /// treats as the automatic option. For example, " _total " gives "".
    /// </summary>
    private static string NormalizeDiskSelectionForUi(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim();
        return string.Equals(normalized, "_Total", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : normalized;
    }

    /// <summary>
    /// The same rule applies here with "Auto": " auto " and null both give string.Empty.
    /// </summary>
    private static string NormalizeNetworkSelectionForUi(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim();
        return string.Equals(normalized, "Auto", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : normalized;
    }

    private static string NormalizeGpuSelectionForUi(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// The adapter id is shown only under the Pinned policy; any other policy shows an empty
    /// selection, which SelectComboValue resolves to the automatic option.
    /// </summary>
    private static string ReadVisibleGpuSelectionForUi(AppSettings settings)
    {
        return settings.PreferredGpuPolicy == ResourceRadar.Hardware.PreferredGpuPolicy.Pinned
            ? NormalizeGpuSelectionForUi(settings.PreferredGpuAdapterId)
            : string.Empty;
    }

    /// <summary>
    /// The focus request stays pending until focus succeeds. It is dropped early only when
    /// clearIfUnavailable is set and the target combo is missing or disabled.
    /// </summary>
    private void TryFocusPendingSourceCombo(bool clearIfUnavailable = false)
    {
        if (_pendingSourceFocusTarget == SourceFocusTarget.None)
        {
            return;
        }

        var targetComboBox = _pendingSourceFocusTarget switch
        {
            SourceFocusTarget.Disk => DiskComboBox,
            SourceFocusTarget.Network => NetworkComboBox,
            SourceFocusTarget.Gpu => GpuComboBox,
            _ => null
        };
        if (targetComboBox == null)
        {
            if (clearIfUnavailable)
            {
                _pendingSourceFocusTarget = SourceFocusTarget.None;
            }

            return;
        }

        SourcesGroupBox?.BringIntoView();
        targetComboBox.BringIntoView();
        if (targetComboBox.IsEnabled && targetComboBox.Focus())
        {
            System.Windows.Input.Keyboard.Focus(targetComboBox);
            // The drop-down opens here only when options are already loaded; the reopen target is
            // then cleared so ReopenPendingSourceDropDown does not open it a second time.
            if (_sourceOptionsLoaded && HasSelectableSourceOptions(targetComboBox))
            {
                targetComboBox.IsDropDownOpen = true;
                _pendingSourceDropDownReopenTarget = SourceFocusTarget.None;
            }

            _pendingSourceFocusTarget = SourceFocusTarget.None;
        }
        else if (clearIfUnavailable && !targetComboBox.IsEnabled)
        {
            _pendingSourceFocusTarget = SourceFocusTarget.None;
        }
    }

    /// <summary>
    /// The baseline is what Clone returns, overwritten with what the controls currently show:
    /// visibility, display modes and box order. All three are written before it is stored and
    /// handed to the pending state.
    /// </summary>
    private void RefreshControlBaseline(AppSettings currentSettings)
    {
        var baseline = currentSettings.Clone();
        WriteMetricVisibilityControls(baseline);
        WriteDisplayModeControls(baseline);
        baseline.MetricBoxOrder = ReadSettingsShellMetricOrder();
        _controlBaselineSettings = baseline;
        _pendingState = GetPendingState().WithRepresentedSettings(baseline);
    }

    private void WriteDisplayModeControls(AppSettings settings)
    {
        // Each shell item's display mode is written under its key, so settings keys without a
        // shell item keep their existing mode.
        foreach (var item in _settingsShellMetricItems)
        {
            settings.SetDisplayMode(item.Key, item.DisplayMode);
        }
    }

    private void LoadPendingSettingsState(AppSettings settings)
    {
        // A null palette is replaced by a default MetricColorPaletteSettings before
        // CloneNormalized is called.
        _pendingMetricColors = (settings.MetricColors ?? new MetricColorPaletteSettings()).CloneNormalized();
        ClaudeShowRemainingCheckBox.IsChecked = settings.ClaudeShowRemaining;
        CodexShowRemainingCheckBox.IsChecked = settings.CodexShowRemaining;
    }

    /// <summary>
    /// A valid hex value fills the preview and hides the border. An invalid one leaves the fill
    /// transparent and draws a red border instead.
    /// </summary>
    private static void UpdateColorPreview(string? rawHex, System.Windows.Controls.Border previewBorder)
    {
        static void SetPreviewFill(System.Windows.Controls.Border border, System.Windows.Media.Brush brush)
        {
            // When the preview wraps an inner Border, the colour goes on the inner one and the
            // outer background is made transparent.
            if (border.Child is System.Windows.Controls.Border innerBorder)
            {
                border.Background = System.Windows.Media.Brushes.Transparent;
                innerBorder.Background = brush;
                return;
            }

            border.Background = brush;
        }

        if (MetricColorPaletteSettings.TryNormalizeHexColor(rawHex, out var normalizedHex))
        {
            SetPreviewFill(previewBorder, new System.Windows.Media.SolidColorBrush(ParseHexColor(normalizedHex)));
            previewBorder.BorderBrush = System.Windows.Media.Brushes.Transparent;
            return;
        }

        SetPreviewFill(previewBorder, System.Windows.Media.Brushes.Transparent);
        previewBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(186, 60, 60));
    }

    /// <summary>
    /// The fixed offsets expect one leading character followed by six hex digits; for example,
    /// "#1A2B3C" gives red 26, green 43 and blue 60.
    /// </summary>
    private static System.Windows.Media.Color ParseHexColor(string normalizedHex)
    {
        var red = byte.Parse(normalizedHex.AsSpan(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var green = byte.Parse(normalizedHex.AsSpan(3, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var blue = byte.Parse(normalizedHex.AsSpan(5, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        return System.Windows.Media.Color.FromRgb(red, green, blue);
    }

    private void ConfigureNumericInputRestrictions()
    {
        AttachNumericInputFilter(MaxTemperatureScaleCTextBox);
    }

    /// <summary>
    /// Typed and pasted input are both checked against the text as it would read after the
    /// insertion replaces the selection. That text is rejected when it exceeds MaxLength or
    /// contains a non-digit, and a paste without a Text format is cancelled outright.
    /// </summary>
    private static void AttachNumericInputFilter(System.Windows.Controls.TextBox textBox)
    {
        textBox.PreviewTextInput += (sender, e) =>
        {
            var individualInput = (System.Windows.Controls.TextBox)sender;
            var prospectiveText = GetProspectiveText(individualInput, e.Text);
            e.Handled = !IsWithinMaxLength(individualInput, prospectiveText) || !IsProspectiveTextValid(prospectiveText);
        };

        System.Windows.DataObject.AddPastingHandler(textBox, (sender, e) =>
        {
            if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var pastedText = e.DataObject.GetData(System.Windows.DataFormats.Text) as string ?? string.Empty;
            var individualInput = (System.Windows.Controls.TextBox)sender;
            var prospectiveText = GetProspectiveText(individualInput, pastedText);
            if (!IsWithinMaxLength(individualInput, prospectiveText) || !IsProspectiveTextValid(prospectiveText))
            {
                e.CancelCommand();
            }
        });
    }

    /// <summary>
    /// The selection is clamped to the text bounds so that Remove and Insert cannot go out of
    /// range. For example, "123" with start 1, length 1 and insert "9" gives "193".
    /// </summary>
    private static string GetProspectiveText(System.Windows.Controls.TextBox textBox, string insertedText)
    {
        var currentText = textBox.Text ?? string.Empty;
        var selectionStart = textBox.SelectionStart;
        var selectionLength = textBox.SelectionLength;
        if (selectionStart < 0 || selectionStart > currentText.Length)
        {
            selectionStart = currentText.Length;
        }

        if (selectionLength < 0)
        {
            selectionLength = 0;
        }

        if (selectionStart + selectionLength > currentText.Length)
        {
            selectionLength = currentText.Length - selectionStart;
        }

        return currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, insertedText);
    }

    private static bool IsWithinMaxLength(System.Windows.Controls.TextBox textBox, string text)
    {
        // A MaxLength of zero or less is treated as no limit, matching TextBox, where 0 means
        // unlimited.
        return textBox.MaxLength <= 0 || text.Length <= textBox.MaxLength;
    }

    private static bool IsProspectiveTextValid(string text)
    {
        // Empty text is accepted so the field can be cleared completely.
        if (text.Length == 0)
        {
            return true;
        }

        foreach (var character in text)
        {
            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
            if (!char.IsDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    private void MarkSettingsDirty()
    {
        // While either sync flag is set, control changes do not refresh the action buttons.
        if (_isSyncingSourceOptions || _isSyncingTemperatureControls)
        {
            return;
        }

        RefreshSelectedResourceActionButtons(GetSelectedSettingsShellMetricItem());
    }

    /// <summary>
    /// Any startup registration change is applied before saving. If it fails, nothing is saved; if
    /// the save then fails after a registration was applied, that registration is rolled back. True
    /// means the settings were saved.
    /// </summary>
    private bool TryUpdateSettings(AppSettings updated)
    {
        if (!TryApplyStartupRegistrationChangeBeforePersist(
                updated,
                out var startupRegistrationApplied,
                out var startupRegistrationRequest))
        {
            return false;
        }

        if (_settingsService.TryUpdate(updated))
        {
            return true;
        }

        if (startupRegistrationApplied)
        {
            TryRollbackStartupRegistrationAfterPersistFailure(startupRegistrationRequest);
        }

        return false;
    }

    /// <summary>
    /// As an async void event handler, it catches every exception and records it, so a failure in
    /// the awaited commit does not escape the handler.
    /// </summary>
    private async void OnGeneralSettingsToggleChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // RollBackImmediateGeneralSettingControl sets IsChecked while this flag is raised. The
            // check changes it causes raise this handler again, and this return stops them from
            // committing.
            if (_isSyncingGeneralSettings)
            {
                return;
            }

            if (ReferenceEquals(sender, AlwaysOnTopCheckBox))
            {
                TryCommitImmediateGeneralSetting(ImmediateGeneralSettingsField.AlwaysOnTop);
                return;
            }

            if (ReferenceEquals(sender, StartWithWindowsCheckBox) ||
                ReferenceEquals(sender, StartElevatedForHardwareSensorsCheckBox))
            {
                await TryCommitStartupRegistrationSettingsAsync();
            }
        }
        catch (Exception ex)
        {
            RecordSettingsUiHandlerFault("GeneralSettingsToggleFault", ex);
        }
    }

    /// <summary>
    /// One commit runs at a time. Without a registration service or a registration change, both
    /// fields are saved directly. Otherwise the check boxes are disabled, the registration is
    /// applied asynchronously and only then saved; if the save fails, the previous registration is
    /// reapplied.
    /// </summary>
    private async Task TryCommitStartupRegistrationSettingsAsync()
    {
        if (_isCommittingStartupRegistrationSettings)
        {
            return;
        }

        // This snapshot is taken before any await and is what the registration rollback restores.
        var previousSettings = _settingsService.Current.Clone();
        var requestedSettings = previousSettings.Clone();
        requestedSettings.StartWithWindows = StartWithWindowsCheckBox.IsChecked == true;
        requestedSettings.StartElevatedForHardwareSensors = StartElevatedForHardwareSensorsCheckBox.IsChecked == true;

        if (_startupRegistrationService == null || !RequiresStartupRegistrationApply(previousSettings, requestedSettings))
        {
            if (!TryUpdateSettings(requestedSettings))
            {
                RollBackImmediateGeneralSettingControl(ImmediateGeneralSettingsField.StartWithWindows);
                RollBackImmediateGeneralSettingControl(ImmediateGeneralSettingsField.StartElevatedForHardwareSensors);
                return;
            }

            RefreshImmediateGeneralSettingBaseline(
                ImmediateGeneralSettingsField.StartWithWindows,
                requestedSettings);
            RefreshImmediateGeneralSettingBaseline(
                ImmediateGeneralSettingsField.StartElevatedForHardwareSensors,
                requestedSettings);
            return;
        }

        _isCommittingStartupRegistrationSettings = true;
        StartWithWindowsCheckBox.IsEnabled = false;
        StartElevatedForHardwareSensorsCheckBox.IsEnabled = false;
        try
        {
            var result = await ApplyStartupRegistrationChangeAsync(
                StartupRegistrationRequest.FromSettings(requestedSettings));
            // The window may have closed during the await, so the check boxes are touched only
            // when this still allows it.
            if (!CanApplySettingsWindowUiAfterAwait())
            {
                return;
            }

            UpdateStartupTaskDisabledByUserHint(result);
            if (!result.Succeeded)
            {
                WriteStartupRegistrationChangeFailureDebug(
                    "Startup registration change failed before settings save.",
                    result);
                RollBackImmediateGeneralSettingControl(ImmediateGeneralSettingsField.StartWithWindows);
                RollBackImmediateGeneralSettingControl(ImmediateGeneralSettingsField.StartElevatedForHardwareSensors);
                return;
            }

            // Settings are read again after the await because other fields may have changed
            // meanwhile; only the two startup fields are laid over the fresh copy.
            var committedSettings = _settingsService.Current.Clone();
            committedSettings.StartWithWindows = requestedSettings.StartWithWindows;
            committedSettings.StartElevatedForHardwareSensors = requestedSettings.StartElevatedForHardwareSensors;

            if (_settingsService.TryUpdate(committedSettings))
            {
                RefreshImmediateGeneralSettingBaseline(
                    ImmediateGeneralSettingsField.StartWithWindows,
                    committedSettings);
                RefreshImmediateGeneralSettingBaseline(
                    ImmediateGeneralSettingsField.StartElevatedForHardwareSensors,
                    committedSettings);
                return;
            }

            // When saving fails, the registration that was already applied is reverted. The check
            // boxes are reset whether or not that revert succeeds.
            var rollbackResult = await ApplyStartupRegistrationChangeAsync(
                StartupRegistrationRequest.FromSettings(previousSettings));
            if (!CanApplySettingsWindowUiAfterAwait())
            {
                return;
            }

            if (!rollbackResult.Succeeded)
            {
                WriteStartupRegistrationChangeFailureDebug(
                    "Startup registration rollback failed after settings save failed.",
                    rollbackResult);
            }

            RollBackImmediateGeneralSettingControl(ImmediateGeneralSettingsField.StartWithWindows);
            RollBackImmediateGeneralSettingControl(ImmediateGeneralSettingsField.StartElevatedForHardwareSensors);
        }
        finally
        {
            // The guard is cleared on every path, including early returns, but the check boxes are
            // re-enabled only while the window UI can still be touched.
            _isCommittingStartupRegistrationSettings = false;
            if (CanApplySettingsWindowUiAfterAwait())
            {
                StartWithWindowsCheckBox.IsEnabled = true;
                StartElevatedForHardwareSensorsCheckBox.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// One field of the current settings is changed and saved through TryUpdateSettings. On
    /// failure, the control is reset from the stored value; on success, only that field's baseline
    /// is refreshed.
    /// </summary>
    private bool TryCommitImmediateGeneralSetting(ImmediateGeneralSettingsField field)
    {
        var updated = _settingsService.Current.Clone();
        switch (field)
        {
            case ImmediateGeneralSettingsField.AlwaysOnTop:
                updated.AlwaysOnTop = AlwaysOnTopCheckBox.IsChecked == true;
                break;

            case ImmediateGeneralSettingsField.StartWithWindows:
                updated.StartWithWindows = StartWithWindowsCheckBox.IsChecked == true;
                break;

            case ImmediateGeneralSettingsField.StartElevatedForHardwareSensors:
                updated.StartElevatedForHardwareSensors = StartElevatedForHardwareSensorsCheckBox.IsChecked == true;
                break;
        }

        if (!TryUpdateSettings(updated))
        {
            RollBackImmediateGeneralSettingControl(field);
            return false;
        }

        RefreshImmediateGeneralSettingBaseline(field, updated);
        return true;
    }

    /// <summary>
    /// Each check box is reset from the stored settings under the sync flag, so the reset does not
    /// start a new commit. The finally clause lowers the flag even if a setter throws.
    /// </summary>
    private void RollBackImmediateGeneralSettingControl(ImmediateGeneralSettingsField field)
    {
        _isSyncingGeneralSettings = true;
        try
        {
            switch (field)
            {
                case ImmediateGeneralSettingsField.AlwaysOnTop:
                    AlwaysOnTopCheckBox.IsChecked = _settingsService.Current.AlwaysOnTop;
                    break;

                case ImmediateGeneralSettingsField.StartWithWindows:
                    StartWithWindowsCheckBox.IsChecked = _settingsService.Current.StartWithWindows;
                    break;

                case ImmediateGeneralSettingsField.StartElevatedForHardwareSensors:
                    StartElevatedForHardwareSensorsCheckBox.IsChecked = _settingsService.Current.StartElevatedForHardwareSensors;
                    break;
            }
        }
        finally
        {
            _isSyncingGeneralSettings = false;
        }
    }
}
