/*
 * Builds the live previews in the settings window's toolbar metric boxes and handles the shell's
 * header, card and modal events. CreateToolbarMetricBoxPreviewModel captures a metric snapshot and
 * checks the metric's source selection. It then fills either bar, text and AI rows in Default mode
 * or rolling history buffers in LineArea mode. The line-area buffers are window fields that
 * persist between calls, so each refresh pushes one more sample, and an unavailable sample clears
 * them. Event handlers commit pending edits and then refresh the inspector or previews.
 * OpenSettingsModal updates the shared pending state and the modal chrome, then moves focus at
 * dispatcher Input priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ResourceRadar.Toolbar;
using ResourceRadar.Hardware;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;

namespace ResourceRadar;

public partial class SettingsWindow : System.Windows.Window
{
    /// <summary>
    /// Produces one preview model for a metric item in the given mode. The model always receives
    /// the full set of values, and the ones for the mode not taken keep the unavailable defaults
    /// set below.
    /// </summary>
    private SettingsUi.ToolbarMetricBoxPreviewModel CreateToolbarMetricBoxPreviewModel(
        SettingsShellMetricItem item,
        MetricDisplayMode displayMode)
    {
        // A fresh snapshot is captured on every call, so each preview refresh reflects the latest
        // readings.
        var snapshot = CaptureDiagnosticsMetricSnapshot();
        var metricColors = CreateToolbarPreviewMetricColors(item);
        var sourceState = ResolveToolbarPreviewSourceState(item.Key);
        // If the disk, network or GPU chosen in the UI differs from the saved choice, the live
        // snapshot still describes the old device. A default MetricSnapshot is then used instead:
        // its availability flags are false, so the builders show unavailable output and line-area
        // buffers are cleared.
        var previewSnapshot = CanUseCurrentSnapshotForPreview(item.MetricKey)
            ? snapshot
            : default(MetricSnapshot);
        var barValueText = UsagePercentDisplay.Unavailable.Text;
        var barNormalizedPercent = 0f;
        var isBarValueAvailable = false;
        IReadOnlyList<SettingsUi.ToolbarMetricBoxPreviewTextRow> textRows = Array.Empty<SettingsUi.ToolbarMetricBoxPreviewTextRow>();
        MetricDataBuffer? lineAreaBuffer = null;
        IReadOnlyList<float> dualPrimaryHistory = Array.Empty<float>();
        IReadOnlyList<float> dualSecondaryHistory = Array.Empty<float>();
        IReadOnlyList<SettingsUi.ToolbarMetricBoxPreviewAiUsageRow> aiRows = Array.Empty<SettingsUi.ToolbarMetricBoxPreviewAiUsageRow>();

        // A source metric with no device selected skips both builders, so its box shows only the
        // defaults and never stale values.
        if (sourceState != SettingsUi.ToolbarMetricBoxPreviewSourceState.Missing)
        {
            // In LineArea mode only the history outputs are filled. Bar text, fill and rows stay
            // at their unavailable defaults.
            if (displayMode == MetricDisplayMode.LineArea)
            {
                BuildPreviewLineAreaData(item.MetricKey, previewSnapshot, out lineAreaBuffer, out dualPrimaryHistory, out dualSecondaryHistory);
            }
            else
            {
                BuildPreviewDefaultData(
                    item.MetricKey,
                    previewSnapshot,
                    out barValueText,
                    out barNormalizedPercent,
                    out isBarValueAvailable,
                    out textRows,
                    out aiRows);
            }
        }

        return SettingsUi.ToolbarMetricBoxPreviewModel.Create(
            item.MetricKey,
            isVisible: true,
            displayMode,
            item.TitleName,
            item.TitleBackgroundColorHex,
            item.TitleFontColorHex,
            item.LineAreaColorHex,
            item.SecondaryLineAreaColorHex,
            metricColors,
            sourceState,
            barValueText,
            barNormalizedPercent,
            isBarValueAvailable,
            textRows,
            lineAreaBuffer,
            dualPrimaryHistory,
            dualSecondaryHistory,
            aiRows);
    }

    /// <summary>
    /// Fills the Default-mode outputs. Every output is reset first, so an unavailable reading or a
    /// key with no case ends with the unavailable text, a zero fill and empty rows.
    /// </summary>
    private void BuildPreviewDefaultData(
        ToolbarMetricKey metricKey,
        MetricSnapshot snapshot,
        out string barValueText,
        out float barNormalizedPercent,
        out bool isBarValueAvailable,
        out IReadOnlyList<SettingsUi.ToolbarMetricBoxPreviewTextRow> textRows,
        out IReadOnlyList<SettingsUi.ToolbarMetricBoxPreviewAiUsageRow> aiRows)
    {
        barValueText = UsagePercentDisplay.Unavailable.Text;
        barNormalizedPercent = 0f;
        isBarValueAvailable = false;
        textRows = Array.Empty<SettingsUi.ToolbarMetricBoxPreviewTextRow>();
        aiRows = Array.Empty<SettingsUi.ToolbarMetricBoxPreviewAiUsageRow>();

        switch (metricKey)
        {
            case ToolbarMetricKey.Cpu:
                // A missing reading breaks out with the defaults still in place.
                if (!snapshot.CpuUsageAvailable) break;
                // Usage is clamped to 0..100 and the bar fill is that value over 100, e.g. 104.6
                // becomes "100%" with fill 1.0. The cast truncates, so 57.9 shows as "57%".
                var cpuClamped = Math.Clamp(snapshot.CpuUsage, 0f, 100f);
                barValueText = $"{(int)cpuClamped}%";
                barNormalizedPercent = cpuClamped / 100f;
                isBarValueAvailable = true;
                break;

            case ToolbarMetricKey.Ram:
                if (!snapshot.RamUsageAvailable) break;
                var ramClamped = Math.Clamp(snapshot.RamUsagePercent, 0f, 100f);
                // F0 rounds instead of truncating, so a RAM reading of 57.9 shows "58%", unlike
                // the CPU case above.
                barValueText = $"{ramClamped:F0}%";
                barNormalizedPercent = ramClamped / 100f;
                isBarValueAvailable = true;
                break;

            case ToolbarMetricKey.Gpu:
                if (!snapshot.GpuAvailable) break;
                var gpuClamped = Math.Clamp(snapshot.GpuUsage, 0f, 100f);
                barValueText = $"{gpuClamped:F0}%";
                barNormalizedPercent = gpuClamped / 100f;
                isBarValueAvailable = true;
                break;

            case ToolbarMetricKey.CpuTemp:
                if (!snapshot.CpuTemperatureAvailable) break;
                // Unit and scale come from the live controls when they can be read, so the preview
                // follows unsaved edits to either.
                var (cpuTempInFahrenheit, cpuTempMaxScaleC) = ResolveSettingsPreviewTemperatureSettings();
                // The clamped Celsius value drives the bar. The text below is formatted from the
                // raw reading with the same unit and scale.
                var cpuClampedC = ToolbarValueFormatting.ClampTemperatureC(
                    snapshot.CpuTemperature,
                    cpuTempMaxScaleC);
                barValueText = ToolbarValueFormatting.FormatTemperatureText(
                    snapshot.CpuTemperature,
                    cpuTempInFahrenheit,
                    cpuTempMaxScaleC);
                barNormalizedPercent = ToolbarValueFormatting.NormalizeTemperatureForBar(
                    cpuClampedC,
                    cpuTempInFahrenheit,
                    cpuTempMaxScaleC);
                isBarValueAvailable = true;
                break;

            case ToolbarMetricKey.GpuTemp:
                if (!snapshot.GpuTemperatureAvailable) break;
                var (gpuTempInFahrenheit, gpuTempMaxScaleC) = ResolveSettingsPreviewTemperatureSettings();
                var gpuClampedC = ToolbarValueFormatting.ClampTemperatureC(
                    snapshot.GpuTemperature,
                    gpuTempMaxScaleC);
                barValueText = ToolbarValueFormatting.FormatTemperatureText(
                    snapshot.GpuTemperature,
                    gpuTempInFahrenheit,
                    gpuTempMaxScaleC);
                barNormalizedPercent = ToolbarValueFormatting.NormalizeTemperatureForBar(
                    gpuClampedC,
                    gpuTempInFahrenheit,
                    gpuTempMaxScaleC);
                isBarValueAvailable = true;
                break;

            // Network has no bar. It shows two text rows, and the formatter is called even when a
            // direction is unavailable, because it receives the availability flag. Each row also
            // keeps the flag and the raw Mbps value next to the formatted value and unit.
            case ToolbarMetricKey.Network:
                var previewDown = ToolbarValueFormatting.FormatNetworkSpeed(
                    snapshot.NetDownMbps,
                    snapshot.NetDownAvailable);
                var previewUp = ToolbarValueFormatting.FormatNetworkSpeed(
                    snapshot.NetUpMbps,
                    snapshot.NetUpAvailable);
                textRows = new SettingsUi.ToolbarMetricBoxPreviewTextRow[]
                {
                    new("D:", previewDown.Value, previewDown.Unit, snapshot.NetDownAvailable, snapshot.NetDownMbps),
                    new("U:", previewUp.Value, previewUp.Unit, snapshot.NetUpAvailable, snapshot.NetUpMbps)
                };
                break;

            // Disk follows the same two-row pattern as network, with write listed before read.
            case ToolbarMetricKey.Disk:
                var previewWrite = ToolbarValueFormatting.FormatDriveSpeed(
                    snapshot.DiskWriteMBps,
                    snapshot.DiskWriteAvailable);
                var previewRead = ToolbarValueFormatting.FormatDriveSpeed(
                    snapshot.DiskReadMBps,
                    snapshot.DiskReadAvailable);
                textRows = new SettingsUi.ToolbarMetricBoxPreviewTextRow[]
                {
                    new("W:", previewWrite.Value, previewWrite.Unit, snapshot.DiskWriteAvailable, snapshot.DiskWriteMBps),
                    new("R:", previewRead.Value, previewRead.Unit, snapshot.DiskReadAvailable, snapshot.DiskReadMBps)
                };
                break;

            // AI rows come from the provider state, not from the metric snapshot, so a source
            // mismatch does not affect them.
            case ToolbarMetricKey.Claude:
                aiRows = BuildClaudePreviewRows();
                break;

            case ToolbarMetricKey.Codex:
                aiRows = BuildCodexPreviewRows();
                break;
        }
    }

    /// <summary>
    /// Fills the LineArea outputs. The buffers are window fields, so history builds up across calls
    /// and each call adds exactly one sample to every buffer it touches.
    /// </summary>
    private void BuildPreviewLineAreaData(
        ToolbarMetricKey metricKey,
        MetricSnapshot snapshot,
        out MetricDataBuffer? lineAreaBuffer,
        out IReadOnlyList<float> dualPrimaryHistory,
        out IReadOnlyList<float> dualSecondaryHistory)
    {
        lineAreaBuffer = null;
        dualPrimaryHistory = Array.Empty<float>();
        dualSecondaryHistory = Array.Empty<float>();

        switch (metricKey)
        {
            case ToolbarMetricKey.Cpu:
                lineAreaBuffer = UpdatePreviewBuffer(_settingsPreviewCpuBuffer, snapshot.CpuUsage, snapshot.CpuUsageAvailable);
                break;

            case ToolbarMetricKey.Ram:
                lineAreaBuffer = UpdatePreviewBuffer(_settingsPreviewRamBuffer, snapshot.RamUsagePercent, snapshot.RamUsageAvailable);
                break;

            case ToolbarMetricKey.Gpu:
                lineAreaBuffer = UpdatePreviewBuffer(_settingsPreviewGpuBuffer, snapshot.GpuUsage, snapshot.GpuAvailable);
                break;

            case ToolbarMetricKey.CpuTemp:
                // The current scale is read on every call, so a scale edit reaches
                // UpdatePreviewTemperatureBuffer and resets its history.
                lineAreaBuffer = UpdatePreviewTemperatureBuffer(
                    _settingsPreviewCpuTempBuffer,
                    snapshot.CpuTemperature,
                    ResolveSettingsPreviewTemperatureSettings().maxTemperatureScaleC,
                    snapshot.CpuTemperatureAvailable);
                break;

            case ToolbarMetricKey.GpuTemp:
                lineAreaBuffer = UpdatePreviewTemperatureBuffer(
                    _settingsPreviewGpuTempBuffer,
                    snapshot.GpuTemperature,
                    ResolveSettingsPreviewTemperatureSettings().maxTemperatureScaleC,
                    snapshot.GpuTemperatureAvailable);
                break;

            // Both directions are pushed on their own. The single-buffer return is ignored because
            // network is drawn as two normalized histories built only when both directions are
            // available.
            case ToolbarMetricKey.Network:
                UpdatePreviewBuffer(_settingsPreviewNetworkDownBuffer, snapshot.NetDownMbps, snapshot.NetDownAvailable);
                UpdatePreviewBuffer(_settingsPreviewNetworkUpBuffer, snapshot.NetUpMbps, snapshot.NetUpAvailable);
                BuildDualPreviewHistory(
                    snapshot.NetDownAvailable && snapshot.NetUpAvailable,
                    _settingsPreviewNetworkDownBuffer,
                    _settingsPreviewNetworkUpBuffer,
                    out dualPrimaryHistory,
                    out dualSecondaryHistory);
                break;

            case ToolbarMetricKey.Disk:
                UpdatePreviewBuffer(_settingsPreviewDiskWriteBuffer, snapshot.DiskWriteMBps, snapshot.DiskWriteAvailable);
                UpdatePreviewBuffer(_settingsPreviewDiskReadBuffer, snapshot.DiskReadMBps, snapshot.DiskReadAvailable);
                BuildDualPreviewHistory(
                    snapshot.DiskWriteAvailable && snapshot.DiskReadAvailable,
                    _settingsPreviewDiskWriteBuffer,
                    _settingsPreviewDiskReadBuffer,
                    out dualPrimaryHistory,
                    out dualSecondaryHistory);
                break;
        }
    }

    /// <summary>
    /// An unavailable or non-finite reading (NaN, infinity) clears the history, so old samples are
    /// not joined to later ones across the gap. After a push the buffer is returned only once it
    /// holds two samples: the first push after a clear returns null and the second returns the
    /// buffer.
    /// </summary>
    private static MetricDataBuffer? UpdatePreviewBuffer(
        MetricDataBuffer buffer,
        float value,
        bool isAvailable)
    {
        if (!isAvailable || !float.IsFinite(value))
        {
            buffer.Clear();
            return null;
        }

        buffer.Push(value);
        return buffer.Count < 2 ? null : buffer;
    }

    /// <summary>
    /// MinFloor stores the temperature scale the history was gathered under.
    /// </summary>
    private static MetricDataBuffer? UpdatePreviewTemperatureBuffer(
        MetricDataBuffer buffer,
        float temperatureC,
        int maxTemperatureScaleC,
        bool isAvailable)
    {
        // A different scale, e.g. 100 changing to 110, clears the history so samples taken under
        // the old scale are not mixed with new ones. The 0.001 tolerance handles the float
        // comparison with the int scale.
        if (Math.Abs(buffer.MinFloor - maxTemperatureScaleC) > 0.001f)
        {
            buffer.MinFloor = maxTemperatureScaleC;
            buffer.Clear();
        }
        else
        {
            buffer.MinFloor = maxTemperatureScaleC;
        }

        // The reading is clamped against the same scale before it is pushed, which matches the bar
        // path in Default mode.
        var normalizedTemperatureC = ToolbarValueFormatting.ClampTemperatureC(
            temperatureC,
            maxTemperatureScaleC);
        return UpdatePreviewBuffer(buffer, normalizedTemperatureC, isAvailable);
    }

    /// <summary>
    /// Uses the checkbox and the scale control when they can be read and falls back to the stored
    /// settings for each value on its own. A null checkbox reference, or a scale that fails to
    /// parse, uses _settingsService.Current.
    /// </summary>
    private (bool inFahrenheit, int maxTemperatureScaleC) ResolveSettingsPreviewTemperatureSettings()
    {
        var stored = _settingsService.Current;
        var inF = DisplayTempFahrenheitCheckBox?.IsChecked
            ?? stored.DisplayTemperatureInFahrenheit;
        var maxScale = TryReadMaxTemperatureScaleC(out var controlScale, false)
            ? controlScale
            : stored.MaxTemperatureScaleC;
        return (inF, maxScale);
    }

    /// <summary>
    /// Builds two histories against one shared peak so their heights can be compared. If data is
    /// unavailable both buffers are cleared. If data is available but either buffer has fewer than
    /// two samples, the buffers are kept and empty histories are returned.
    /// </summary>
    private void BuildDualPreviewHistory(
        bool isAvailable,
        MetricDataBuffer primaryBuffer,
        MetricDataBuffer secondaryBuffer,
        out IReadOnlyList<float> primaryHistory,
        out IReadOnlyList<float> secondaryHistory)
    {
        primaryHistory = Array.Empty<float>();
        secondaryHistory = Array.Empty<float>();

        if (!isAvailable || primaryBuffer.Count < 2 || secondaryBuffer.Count < 2)
        {
            if (!isAvailable)
            {
                primaryBuffer.Clear();
                secondaryBuffer.Clear();
            }

            return;
        }

        // The shared peak is the larger of the two buffer maxima, but never below 10. For example,
        // maxima of 3 and 4 give 10, while 25 and 40 give 40, so small idle traffic does not fill
        // the whole box.
        var sharedPeak = Math.Max(
            10f,
            Math.Max(primaryBuffer.GetCurrentMaxRaw(), secondaryBuffer.GetCurrentMaxRaw()));
        // Both directions are normalized into reusable field lists. ToArray then hands out copies,
        // so the returned histories do not change when the lists are refilled on a later call.
        IoLineAreaRenderHistoryBuilder.BuildNormalizedHistory(primaryBuffer, sharedPeak, _settingsPreviewPrimaryIoHistory);
        IoLineAreaRenderHistoryBuilder.BuildNormalizedHistory(secondaryBuffer, sharedPeak, _settingsPreviewSecondaryIoHistory);
        primaryHistory = _settingsPreviewPrimaryIoHistory.ToArray();
        secondaryHistory = _settingsPreviewSecondaryIoHistory.ToArray();
    }

    /// <summary>
    /// Builds the 5h and 7d rows for Claude. A null service gives a default snapshot, and the rows
    /// are shown only when canUseCachedSnapshot is true; otherwise both rows are unavailable.
    /// </summary>
    private IReadOnlyList<SettingsUi.ToolbarMetricBoxPreviewAiUsageRow> BuildClaudePreviewRows()
    {
        var snapshot = _claudeService?.GetSnapshot() ?? default;
        var lastSuccessfulPollUtc = _claudeService?.GetLastSuccessfulPollUtc();
        // A snapshot counts if it is available, or if its error is not Unavailable and the
        // presentation builder still allows showing it given the last successful poll time.
        var canUseCachedSnapshot = snapshot.IsAvailable
            || (snapshot.ErrorKind != ClaudeUsageErrorKind.Unavailable
                && ClaudeRefreshPresentationBuilder.CanDisplaySnapshot(snapshot, lastSuccessfulPollUtc));
        // An existing checkbox decides remaining-vs-used, so an unsaved toggle shows up at once.
        // Without the checkbox the stored setting is used.
        var showRemaining = ClaudeShowRemainingCheckBox is not null
            ? ClaudeShowRemainingCheckBox.IsChecked == true
            : _settingsService.Current.ClaudeShowRemaining;
        var fiveHour = canUseCachedSnapshot
            ? ToolbarValueFormatting.FormatUsagePercent(snapshot.FiveHourUtilization, showRemaining)
            : UsagePercentDisplay.Unavailable;
        var sevenDay = canUseCachedSnapshot
            ? ToolbarValueFormatting.FormatUsagePercent(snapshot.SevenDayUtilization, showRemaining)
            : UsagePercentDisplay.Unavailable;

        return new[]
        {
            new SettingsUi.ToolbarMetricBoxPreviewAiUsageRow("5h", fiveHour),
            new SettingsUi.ToolbarMetricBoxPreviewAiUsageRow("7d", sevenDay)
        };
    }

    /// <summary>
    /// Builds the Codex rows from the window's cached snapshot and last-update time. The service is
    /// not queried here, and each window's percent passes through the reset check below.
    /// </summary>
    private IReadOnlyList<SettingsUi.ToolbarMetricBoxPreviewAiUsageRow> BuildCodexPreviewRows()
    {
        var snapshot = _lastCodexUsageSnapshot;
        var now = GetCodexExplicitRefreshNowUtc();
        var lastSuccessfulRefreshUtc = _lastCodexSuccessfulUpdateUtc;
        var showRemaining = CodexShowRemainingCheckBox is not null
            ? CodexShowRemainingCheckBox.IsChecked == true
            : _settingsService.Current.CodexShowRemaining;
        var fiveHour = ToolbarValueFormatting.FormatUsagePercent(
            GetEffectiveCodexPreviewUsedPercent(
                snapshot.PrimaryUsedPercent,
                snapshot.PrimaryResetsAtUtc,
                now,
                lastSuccessfulRefreshUtc),
            showRemaining);
        var sevenDay = ToolbarValueFormatting.FormatUsagePercent(
            GetEffectiveCodexPreviewUsedPercent(
                snapshot.SecondaryUsedPercent,
                snapshot.SecondaryResetsAtUtc,
                now,
                lastSuccessfulRefreshUtc),
            showRemaining);

        return new[]
        {
            new SettingsUi.ToolbarMetricBoxPreviewAiUsageRow("5h", fiveHour),
            new SettingsUi.ToolbarMetricBoxPreviewAiUsageRow("7d", sevenDay)
        };
    }

    /// <summary>
    /// Decides whether a cached used percent still applies. A missing percent gives null. A missing
    /// reset time, or a reset still in the future, keeps the value. Once the reset has passed, the
    /// value is kept only if a successful refresh happened at or after the reset. For example, with
    /// a reset at 12:00 and now 12:05, a refresh at 11:58 gives null but a refresh at 12:01 keeps
    /// the value.
    /// </summary>
    private static double? GetEffectiveCodexPreviewUsedPercent(
        double? usedPercent,
        DateTime? resetsAtUtc,
        DateTime nowUtc,
        DateTime? lastSuccessfulRefreshUtc)
    {
        if (!usedPercent.HasValue)
        {
            return null;
        }

        if (!resetsAtUtc.HasValue)
        {
            return usedPercent;
        }

        // All three times are converted to UTC before comparing, so a local or unspecified Kind
        // does not shift the result by the zone offset.
        var resetAt = resetsAtUtc.Value.Kind == DateTimeKind.Utc
            ? resetsAtUtc.Value
            : resetsAtUtc.Value.ToUniversalTime();
        var now = nowUtc.Kind == DateTimeKind.Utc
            ? nowUtc
            : nowUtc.ToUniversalTime();
        if (resetAt > now)
        {
            return usedPercent;
        }

        if (lastSuccessfulRefreshUtc is not { } refreshedAtRaw)
        {
            return null;
        }

        var refreshedAt = refreshedAtRaw.Kind == DateTimeKind.Utc
            ? refreshedAtRaw
            : refreshedAtRaw.ToUniversalTime();
        return refreshedAt >= resetAt ? usedPercent : null;
    }

    /// <summary>
    /// Takes the pending, unsaved palette but replaces its unavailable color with the one from the
    /// pending state's represented settings. The result is then resolved through this item's
    /// appearance entry.
    /// </summary>
    private MetricColorPaletteSettings CreateToolbarPreviewMetricColors(SettingsShellMetricItem item)
    {
        var representedPalette = GetPendingState()
            .RepresentedSettings
            .MetricColors
            .CloneNormalized();
        var metricColors = _pendingMetricColors.CloneNormalized();
        metricColors.UnavailableColorHex = representedPalette.UnavailableColorHex;

        return CreateMetricAppearanceEntryForItem(item).ResolveMetricColorPalette(metricColors);
    }

    /// <summary>
    /// Only Disk, Network and Gpu have a selectable source, and a blank selection counts as
    /// Missing. Every other key gets NotApplicable. Keys are compared ordinally and are
    /// case-sensitive.
    /// </summary>
    private SettingsUi.ToolbarMetricBoxPreviewSourceState ResolveToolbarPreviewSourceState(string metricKey)
    {
        if (string.Equals(metricKey, "Disk", StringComparison.Ordinal))
        {
            return string.IsNullOrWhiteSpace(ReadSelectedDiskSourceValue())
                ? SettingsUi.ToolbarMetricBoxPreviewSourceState.Missing
                : SettingsUi.ToolbarMetricBoxPreviewSourceState.Selected;
        }

        if (string.Equals(metricKey, "Network", StringComparison.Ordinal))
        {
            return string.IsNullOrWhiteSpace(ReadSelectedNetworkSourceValue())
                ? SettingsUi.ToolbarMetricBoxPreviewSourceState.Missing
                : SettingsUi.ToolbarMetricBoxPreviewSourceState.Selected;
        }

        if (string.Equals(metricKey, "Gpu", StringComparison.Ordinal))
        {
            return string.IsNullOrWhiteSpace(ReadSelectedGpuSourceValue())
                ? SettingsUi.ToolbarMetricBoxPreviewSourceState.Missing
                : SettingsUi.ToolbarMetricBoxPreviewSourceState.Selected;
        }

        return SettingsUi.ToolbarMetricBoxPreviewSourceState.NotApplicable;
    }

    /// <summary>
    /// Metrics without a source always use the live snapshot. Source metrics use it only when the
    /// UI selection matches the stored selection after conversion to its UI form.
    /// </summary>
    private bool CanUseCurrentSnapshotForPreview(ToolbarMetricKey metricKey)
    {
        return metricKey switch
        {
            ToolbarMetricKey.Disk =>
                StringEquals(
                    ReadSelectedDiskSourceValue(),
                    NormalizeDiskSelectionForUi(_settingsService.Current.SelectedDiskInstance)),
            ToolbarMetricKey.Network =>
                StringEquals(
                    ReadSelectedNetworkSourceValue(),
                    NormalizeNetworkSelectionForUi(_settingsService.Current.SelectedNetworkAdapter)),
            ToolbarMetricKey.Gpu =>
                StringEquals(
                    ReadSelectedGpuSourceValue(),
                    ReadVisibleGpuSelectionForUi(_settingsService.Current)),
            _ => true
        };
    }

    /// <summary>
    /// Returns null if the item list has not been built or no key matches, and returns the first
    /// match when keys repeat.
    /// </summary>
    private SettingsShellMetricItem? GetSelectedSettingsShellMetricItem()
    {
        var selectedMetricKey = GetPendingState().SelectedMetricKey;
        return _settingsShellMetricItems?.FirstOrDefault(item =>
            string.Equals(item.Key, selectedMetricKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns early while controls are being synced, so programmatic checkbox updates do not
    /// trigger commits.
    /// </summary>
    private void OnShellMetricVisibilityChanged(object sender, RoutedEventArgs e)
    {
        if (_isSyncingSettingsShellControls)
        {
            return;
        }

        if (sender is not ToggleButton toggleButton ||
            toggleButton.DataContext is not SettingsShellMetricItem item)
        {
            return;
        }

        // Visibility is read from the stored settings before the item is changed, so the commit
        // has the earlier value to work from.
        var previousVisibility = IsMetricVisible(_settingsService.Current, item.Key);
        item.IsVisible = toggleButton.IsChecked == true;
        if (!TryCommitSettingsShellMetricVisibility(item, previousVisibility, showValidationMessage: true))
        {
            return;
        }

        // The inspector is refreshed only when the toggled row is the metric currently being
        // inspected.
        if (ReferenceEquals(item, GetSelectedSettingsShellMetricItem()))
        {
            UpdateInspectorControls(item);
        }
    }

    /// <summary>
    /// Handles display-mode card clicks, ignoring clicks during sync or with no selected metric.
    /// </summary>
    private void OnDisplayModeCardClick(object sender, RoutedEventArgs e)
    {
        if (_isSyncingSettingsShellControls)
        {
            return;
        }

        var item = GetSelectedSettingsShellMetricItem();
        if (item is null)
        {
            return;
        }

        // LineArea is chosen only if the card's tag is "LineArea" and the metric supports it. Any
        // other sender or tag falls back to Default.
        var displayMode = sender is ToggleButton toggleButton &&
                          toggleButton.Tag is string tag &&
                          string.Equals(tag, "LineArea", StringComparison.Ordinal) &&
                          item.SupportsLineAreaDisplayMode
            ? MetricDisplayMode.LineArea
            : MetricDisplayMode.Default;
        var previousMode = _settingsService.Current.GetDisplayMode(item.Key);
        item.DisplayMode = displayMode;
        if (!TryCommitSettingsShellMetricDisplayMode(item, previousMode))
        {
            return;
        }

        UpdateInspectorControls(item);
    }

    /// <summary>
    /// This handler has no shell-sync guard, so previews refresh even while the source options are
    /// being refilled. Commits and action-button updates, however, are skipped during
    /// _isSyncingSourceOptions. Changes for metrics without a source are ignored.
    /// </summary>
    private void OnSourceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var item = GetSelectedSettingsShellMetricItem();
        if (item is null)
        {
            return;
        }

        var isSourceMetric = item.MetricKey == ToolbarMetricKey.Gpu ||
                             item.MetricKey is ToolbarMetricKey.Network or ToolbarMetricKey.Disk;
        if (isSourceMetric)
        {
            if (!_isSyncingSourceOptions)
            {
                TryCommitImmediateSourceSelection(item);
            }

            RefreshDisplayModeCardPreviews(item);
            if (!_isSyncingSourceOptions)
            {
                RefreshSelectedResourceActionButtons(item);
            }
        }
    }

    /// <summary>
    /// Applies AI usage setting changes. The previews are refreshed even when no metric is
    /// selected, so the AI rows pick up the new setting.
    /// </summary>
    private void OnPendingAiUsageSettingChanged(object sender, RoutedEventArgs e)
    {
        var item = GetSelectedSettingsShellMetricItem();
        if (_isSyncingSettingsShellControls)
        {
            return;
        }

        if (item is not null)
        {
            TryCommitImmediateAiUsageOptions(item);
            RefreshSelectedResourceActionButtons(item);
        }

        RefreshSelectedDisplayModeCardPreviews();
    }

    private void OnPreviewRefreshTimerTick(object? sender, EventArgs e)
    {
        RefreshSelectedDisplayModeCardPreviews();
    }

    private void OnHeaderDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        OpenSettingsModal(SettingsShellModalKind.Diagnostics, sender as FrameworkElement);
    }

    private void OnHeaderSettingsClick(object sender, RoutedEventArgs e)
    {
        OpenSettingsModal(SettingsShellModalKind.Settings, sender as FrameworkElement);
    }

    private void OnHeaderUpdateClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(ProductWebsiteUrl);
    }

    private void OnFooterUpdatesLinkClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(ProductWebsiteUrl);
    }

    private void OnHeaderAboutClick(object sender, RoutedEventArgs e)
    {
        OpenSettingsModal(SettingsShellModalKind.About, sender as FrameworkElement);
    }

    private void OnAboutPrivacyPolicyClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(PrivacyPolicyUrl);
    }

    private void OnCpuTemperatureNoSensorHintLinkClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(PrivacyPolicyUrl);
    }

    /// <summary>
    /// Opens the target through the shell's default handler. The three listed launch exceptions are
    /// swallowed so a failed launch does not crash the window, while any other exception still
    /// propagates.
    /// </summary>
    private static void OpenExternalUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or System.IO.FileNotFoundException)
        {
        }
    }

    private void OnModalCloseClick(object sender, RoutedEventArgs e)
    {
        CloseSettingsModal();
    }

    /// <summary>
    /// Cancels any metric drag first, then chooses where focus returns on close: the explicit
    /// target, else the focused element, else a default for this modal kind.
    /// </summary>
    private void OpenSettingsModal(
        SettingsShellModalKind modalKind,
        FrameworkElement? focusReturnTarget = null)
    {
        CancelSettingsShellMetricDrag();
        _modalFocusReturnTarget = focusReturnTarget
            ?? Keyboard.FocusedElement as FrameworkElement
            ?? ResolveModalDefaultReturnTarget(modalKind);
        _pendingState = GetPendingState().WithOpenModal(modalKind);
        if (ModalFrame is not null)
        {
            ModalFrame.Width = ResolveModalWidth(modalKind);
        }

        if (ModalTitleText is not null)
        {
            ModalTitleText.Text = ResolveModalTitle(modalKind);
        }

        if (ModalTitleIconPath is not null)
        {
            ModalTitleIconPath.Data = Geometry.Parse(ResolveModalIconGeometry(modalKind));
        }

        if (modalKind == SettingsShellModalKind.Diagnostics)
        {
            RefreshDiagnosticsModalSummary();
        }

        if (modalKind == SettingsShellModalKind.About)
        {
            RefreshAboutModal();
        }

        // Temperature-sensor modals clear the committed-selection marker, refresh their content
        // and start a sampler. Every other kind stops the sampler, so a sampler never outlives its
        // modal.
        if (IsTemperatureSensorModalKind(modalKind))
        {
            var metric = ResolveTemperatureMetricKind(modalKind);
            _temperatureSensorSelectionCommittedWhileModalOpen = HardwareTemperatureMetricKind.Unknown;
            RefreshTemperatureSensorModal(metric);
            StartTemperatureSensorModalSampler(metric);
        }
        else
        {
            StopTemperatureSensorModalSampler();
        }

        UpdateModalContentVisibility(modalKind);
        if (ModalOverlayHost is not null)
        {
            ModalOverlayHost.Visibility = Visibility.Visible;
        }

        // Focus is moved after the overlay becomes visible, at Input priority, and is skipped if
        // the window has started closing in the meantime.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                if (!_isWindowClosingOrClosed)
                {
                    FocusModalDefaultControl(modalKind);
                }
            }));
    }
}
