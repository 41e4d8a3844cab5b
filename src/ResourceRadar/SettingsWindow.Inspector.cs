/*
 * Runs the inspector pane beside the settings window's metric list. It works out where a dragged
 * metric row would drop, selects a metric, and fills in the inspector header, display-mode cards
 * and per-metric panels. It also fetches a detected-device snapshot off the UI thread and shows
 * header status for the two AI provider metrics. A selection flows from SelectSettingsShellMetric
 * to the pending state, then the list selection, then the header, the controls, the settings
 * panels and finally the detected-device panel. The Apply*ProviderHeaderStatus methods cache
 * provider status text and brushes in fields, and UpdateInspectorProviderStatus reads them back
 * whenever the matching metric is selected.
 */
using ResourceRadar.AiProviders;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Diagnostics;
using ResourceRadar.Security;
using ResourceRadar.SettingsUi;
using ResourceRadar.Toolbar;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace ResourceRadar;

public partial class SettingsWindow : Window
{
        /// <summary>
        /// Gets the vertical extent of the "MetricRowBorder" element inside the row container, in
        /// MetricListBox coordinates. For example, a border 40 px below the list's top and 32 px
        /// tall gives top 40 and bottom 72. It returns false, leaving both outs at 0, when the
        /// container has not been generated or its template has no border by that name.
        /// </summary>
        private bool TryGetSettingsShellMetricRowBounds(int index, out double top, out double bottom)
        {
            top = 0;
            bottom = 0;

            if (MetricListBox?.ItemContainerGenerator.ContainerFromIndex(index) is not ListBoxItem container)
            {
                return false;
            }

            if (FindVisualDescendantByName<Border>(container, "MetricRowBorder") is not { } border)
            {
                return false;
            }

            top = border.TransformToAncestor(MetricListBox).Transform(new Point(0, 0)).Y;
            bottom = top + border.ActualHeight;
            return true;
        }

        /// <summary>
        /// Turns a pointer position into an insertion index in the current item list in three
        /// passes: a hit on a row, then a gap between two rows, then the area above the first row
        /// or below the last. A false result means no valid drop, and insertIndex stays -1.
        /// </summary>
        private bool TryResolveSettingsShellMetricDropPlacement(Point listPointerPosition, out int insertIndex)
        {
            insertIndex = -1;
            // Without an active drag, items or a list box there is nothing to place against.
            if (_draggedSettingsShellMetricItem == null || _settingsShellMetricItems.Count == 0 || MetricListBox == null)
            {
                return false;
            }

            for (var index = 0; index < _settingsShellMetricItems.Count; index++)
            {
                // Containers that have not been generated (for example, scrolled away under
                // virtualization) are skipped, so only realized rows can be hit.
                if (MetricListBox.ItemContainerGenerator.ContainerFromIndex(index) is not ListBoxItem container)
                {
                    continue;
                }

                var topLeft = container.TransformToAncestor(MetricListBox).Transform(new Point(0, 0));
                var offsetFromTop = listPointerPosition.Y - topLeft.Y;
                // Both ends are inclusive, so a pointer exactly on the shared edge of two touching
                // rows matches the earlier row first.
                if (offsetFromTop < 0 || offsetFromTop > container.ActualHeight)
                {
                    continue;
                }

                var item = _settingsShellMetricItems[index];
                // Dropping a row onto itself is not a move, so the whole resolution stops with
                // false rather than trying the later passes.
                if (ReferenceEquals(item, _draggedSettingsShellMetricItem))
                {
                    return false;
                }

                // The row's midpoint picks the side. For a row at index 2 with top 100 and height
                // 40, a pointer at y 125 gives an offset of 25, which is greater than 20, so
                // insertIndex becomes 3. A pointer at y 110 gives 2.
                var placeAfter = offsetFromTop > container.ActualHeight / 2.0;
                insertIndex = index + (placeAfter ? 1 : 0);
                return true;
            }

            // Second pass for spacing between rows: a pointer with currentBottom <= y <= nextTop
            // inserts between row index and row index + 1. It needs both neighbouring containers
            // to be realized.
            for (var index = 0; index < _settingsShellMetricItems.Count - 1; index++)
            {
                if (MetricListBox.ItemContainerGenerator.ContainerFromIndex(index) is not ListBoxItem currentContainer)
                {
                    continue;
                }

                if (MetricListBox.ItemContainerGenerator.ContainerFromIndex(index + 1) is not ListBoxItem nextContainer)
                {
                    continue;
                }

                var currentBottom = currentContainer.TransformToAncestor(MetricListBox).Transform(new Point(0, 0)).Y + currentContainer.ActualHeight;
                var nextTop = nextContainer.TransformToAncestor(MetricListBox).Transform(new Point(0, 0)).Y;
                if (listPointerPosition.Y < currentBottom || listPointerPosition.Y > nextTop)
                {
                    continue;
                }

                var currentItem = _settingsShellMetricItems[index];
                var nextItem = _settingsShellMetricItems[index + 1];

                if (ReferenceEquals(currentItem, _draggedSettingsShellMetricItem))
                {
                    if (ReferenceEquals(nextItem, _draggedSettingsShellMetricItem))
                    {
                        return false;
                    }

                    insertIndex = index + 1;
                    return true;
                }

                // A gap always resolves to index + 1. For example, the gap between rows 1 and 2
                // gives 2, whatever row is being dragged.
                insertIndex = index + 1;
                return true;
            }

            // Only reached when the pointer is over no realized row and in no gap, so the pointer
            // is outside the rows' span or over an unrealized area.
            return TryResolveOuterSettingsShellMetricDropPlacement(listPointerPosition, out insertIndex);
        }

        /// <summary>
        /// Handles pointers beyond the list's edges. At or above the first row's top it inserts at
        /// 0; at or below the last row's bottom it inserts at Count. Either case is rejected when
        /// the dragged item already sits at that end. It needs both the first and last containers
        /// to be realized, and any other position gives false.
        /// </summary>
        private bool TryResolveOuterSettingsShellMetricDropPlacement(Point listPointerPosition, out int insertIndex)
        {
            insertIndex = -1;
            if (MetricListBox == null ||
                MetricListBox.ItemContainerGenerator.ContainerFromIndex(0) is not ListBoxItem firstContainer ||
                MetricListBox.ItemContainerGenerator.ContainerFromIndex(_settingsShellMetricItems.Count - 1) is not ListBoxItem lastContainer)
            {
                return false;
            }

            var firstTop = firstContainer.TransformToAncestor(MetricListBox).Transform(new Point(0, 0)).Y;
            var lastTopLeft = lastContainer.TransformToAncestor(MetricListBox).Transform(new Point(0, 0));
            var lastBottom = lastTopLeft.Y + lastContainer.ActualHeight;

            if (listPointerPosition.Y <= firstTop)
            {
                if (ReferenceEquals(_settingsShellMetricItems[0], _draggedSettingsShellMetricItem))
                {
                    return false;
                }

                insertIndex = 0;
                return true;
            }

            if (listPointerPosition.Y >= lastBottom)
            {
                if (ReferenceEquals(_settingsShellMetricItems[_settingsShellMetricItems.Count - 1], _draggedSettingsShellMetricItem))
                {
                    return false;
                }

                insertIndex = _settingsShellMetricItems.Count;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Selecting a metric updates the pending state first, so the chosen key is recorded even
        /// when no list item matches. The inspector is refreshed only when an item with that exact
        /// key exists.
        /// </summary>
        private void SelectSettingsShellMetric(string metricKey)
        {
            var normalizedMetricKey = AppSettings.NormalizeMetricKey(metricKey);
            // A key that normalizes to empty falls back to the CPU metric, so the pending state
            // never holds an empty selection.
            if (normalizedMetricKey.Length == 0)
            {
                normalizedMetricKey = nameof(ToolbarMetricKey.Cpu);
            }

            _pendingState = GetPendingState().WithSelectedMetric(normalizedMetricKey);
            // Passes the temperature kind of the new key so the temperature sensor sampler can
            // respond to the selection change before the panels are rebuilt.
            StopTemperatureSensorModalSamplerIfMetricChanged(ResolveTemperatureMetricKind(normalizedMetricKey));

            var targetItem = _settingsShellMetricItems?.FirstOrDefault(
                candidate => string.Equals(candidate.Key, normalizedMetricKey, StringComparison.Ordinal));
            if (targetItem is null)
            {
                return;
            }

            // The flag stays raised while SelectedItem is assigned, so any code that reads it
            // during the resulting selection change sees a programmatic change. The finally block
            // clears it even if a handler throws.
            _isSyncingSettingsShellSelection = true;
            try
            {
                // Skipping the assignment when the item is already selected avoids raising a
                // redundant selection change.
                if (MetricListBox != null && !ReferenceEquals(MetricListBox.SelectedItem, targetItem))
                {
                    MetricListBox.SelectedItem = targetItem;
                }
            }
            finally
            {
                _isSyncingSettingsShellSelection = false;
            }

            UpdateInspectorHeader(targetItem);
            UpdateInspectorControls(targetItem);
        }

        /// <summary>
        /// Copies the item's title, icon geometry and badge brush into the header; each named
        /// element is checked for null first. It ends by refreshing the provider status line for
        /// the item.
        /// </summary>
        private void UpdateInspectorHeader(SettingsShellMetricItem item)
        {
            if (InspectorMetricTitleText != null)
            {
                InspectorMetricTitleText.Text = item.DisplayName;
            }

            if (InspectorMetricBadgeIconPath != null)
            {
                InspectorMetricBadgeIconPath.Data = item.IconGeometry;
            }

            if (InspectorMetricBadge != null)
            {
                InspectorMetricBadge.Background = item.BadgeBrush;
            }

            UpdateInspectorProviderStatus(item);
        }

        /// <summary>
        /// Sets the display-mode cards and panels while _isSyncingSettingsShellControls is raised,
        /// so Checked handlers fired by these IsChecked assignments can see that the change is not
        /// a user edit. The finally block always clears it.
        /// </summary>
        private void UpdateInspectorControls(SettingsShellMetricItem item)
        {
            _isSyncingSettingsShellControls = true;
            try
            {
                if (DefaultDisplayModeCard != null)
                {
                    UpdateDisplayModeCardLabels(item);
                    // The default card is checked only for MetricDisplayMode.Default. An item
                    // whose DisplayMode is LineArea but which does not support LineArea ends up
                    // with neither card checked.
                    DefaultDisplayModeCard.IsChecked = item.DisplayMode == MetricDisplayMode.Default;
                }

                if (LineAreaDisplayModeCard != null)
                {
                    // When LineArea is unsupported the card is disabled, collapsed and unchecked
                    // together, so it cannot stay checked while hidden.
                    LineAreaDisplayModeCard.IsEnabled = item.SupportsLineAreaDisplayMode;
                    LineAreaDisplayModeCard.Visibility = item.SupportsLineAreaDisplayMode
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    LineAreaDisplayModeCard.IsChecked = item.SupportsLineAreaDisplayMode &&
                                                        item.DisplayMode == MetricDisplayMode.LineArea;
                }

                UpdateInspectorSettingsPanels(item.Key);
                RefreshInspectorAppearanceControls(item);
                RefreshDisplayModeCardPreviews(item);
            }
            finally
            {
                _isSyncingSettingsShellControls = false;
            }
        }

        /// <summary>
        /// Shows exactly the panels that belong to the metric key. The comparisons are ordinal and
        /// exact, so the key must already be normalized; callers here pass item.Key. For example,
        /// "Gpu" shows the sources group and the GPU source panel and collapses the disk, network,
        /// temperature and provider panels.
        /// </summary>
        private void UpdateInspectorSettingsPanels(string metricKey)
        {
            var showDisk = string.Equals(metricKey, nameof(ToolbarMetricKey.Disk), StringComparison.Ordinal);
            var showNetwork = string.Equals(metricKey, nameof(ToolbarMetricKey.Network), StringComparison.Ordinal);
            var showGpu = string.Equals(metricKey, nameof(ToolbarMetricKey.Gpu), StringComparison.Ordinal);
            var isTemperatureMetric = string.Equals(metricKey, nameof(ToolbarMetricKey.CpuTemp), StringComparison.Ordinal) ||
                                      string.Equals(metricKey, nameof(ToolbarMetricKey.GpuTemp), StringComparison.Ordinal);
            var showClaude = string.Equals(metricKey, nameof(ToolbarMetricKey.Claude), StringComparison.Ordinal);
            var showCodex = string.Equals(metricKey, nameof(ToolbarMetricKey.Codex), StringComparison.Ordinal);
            // The shared sources group is visible whenever any one of the disk, network or GPU
            // source panels is.
            var showSources = showDisk || showNetwork || showGpu;

            if (SourcesGroupBox != null)
            {
                SourcesGroupBox.Visibility = showSources ? Visibility.Visible : Visibility.Collapsed;
            }

            if (DiskSourceInspectorPanel != null)
            {
                DiskSourceInspectorPanel.Visibility = showDisk ? Visibility.Visible : Visibility.Collapsed;
            }

            if (NetworkSourceInspectorPanel != null)
            {
                NetworkSourceInspectorPanel.Visibility = showNetwork ? Visibility.Visible : Visibility.Collapsed;
            }

            if (GpuSourceInspectorPanel != null)
            {
                GpuSourceInspectorPanel.Visibility = showGpu ? Visibility.Visible : Visibility.Collapsed;
            }

            if (TemperatureSettingsPanel != null)
            {
                TemperatureSettingsPanel.Visibility = isTemperatureMetric ? Visibility.Visible : Visibility.Collapsed;
            }

            // Temperature sensor controls are refreshed only for the two temperature metrics,
            // after their panel has been made visible.
            if (isTemperatureMetric)
            {
                RefreshTemperatureSensorControlsForSelectedMetric();
            }

            if (ClaudeProviderInspectorPanel != null)
            {
                ClaudeProviderInspectorPanel.Visibility = showClaude ? Visibility.Visible : Visibility.Collapsed;
            }

            if (CodexProviderInspectorPanel != null)
            {
                CodexProviderInspectorPanel.Visibility = showCodex ? Visibility.Visible : Visibility.Collapsed;
            }

            if (ClaudeAiPanel != null)
            {
                ClaudeAiPanel.Visibility = showClaude ? Visibility.Visible : Visibility.Collapsed;
            }

            if (CodexPanel != null)
            {
                CodexPanel.Visibility = showCodex ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateDetectedDevicePanel(metricKey);

            // Source options are loaded only when a source panel is actually shown, and after the
            // visibility changes.
            if (showSources)
            {
                EnsureSourceOptionsLoaded();
            }
        }

        /// <summary>
        /// Shows the detected-device text when the current snapshot has a value for the normalized
        /// key and collapses the panel otherwise. A background capture is queued only on the branch
        /// where a value was found.
        /// </summary>
        private void UpdateDetectedDevicePanel(string metricKey)
        {
            if (DetectedDevicePanel == null || DetectedDeviceText == null)
            {
                return;
            }

            var normalizedMetricKey = AppSettings.NormalizeMetricKey(metricKey);
            if (_detectedDeviceSnapshot.TryGetDisplayValue(normalizedMetricKey, out var displayValue))
            {
                DetectedDeviceText.Text = displayValue;
                DetectedDevicePanel.Visibility = Visibility.Visible;
                QueueDetectedDeviceSnapshotCaptureIfNeeded();
                return;
            }

            DetectedDeviceText.Text = string.Empty;
            DetectedDevicePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Posts at most one capture request at a time, at ApplicationIdle priority so it waits
        /// until pending UI work is done. The queued flag stops duplicate posts, and once a capture
        /// has started every later call returns early.
        /// </summary>
        private void QueueDetectedDeviceSnapshotCaptureIfNeeded()
        {
            if (_detectedDeviceSnapshotCaptureQueued ||
                _detectedDeviceSnapshotCaptureStarted ||
                _isWindowClosingOrClosed)
            {
                return;
            }

            _detectedDeviceSnapshotCaptureQueued = true;
            Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                new Action(StartDetectedDeviceSnapshotCaptureIfSelectedMetricStillNeedsIt));
        }

        private void StartDetectedDeviceSnapshotCaptureIfSelectedMetricStillNeedsIt()
        {
            // The queued flag is cleared first so a later call can queue again if this run bails
            // out.
            _detectedDeviceSnapshotCaptureQueued = false;
            // The selection may have changed between posting and running, so the check is repeated
            // here and the capture runs only if a detected-device metric is still selected.
            if (_isWindowClosingOrClosed ||
                _detectedDeviceSnapshotCaptureStarted ||
                !IsDetectedDeviceMetric(GetSelectedSettingsShellMetricKey()))
            {
                return;
            }

            _detectedDeviceSnapshotCaptureStarted = true;
            _ = CaptureDetectedDeviceSnapshotAsync();
        }

        /// <summary>
        /// Runs the snapshot provider on the thread pool. Because of ConfigureAwait(false) the
        /// continuation also runs on a pool thread, so applying the result must go back through the
        /// Dispatcher.
        /// </summary>
        private async Task CaptureDetectedDeviceSnapshotAsync()
        {
            var snapshot = await Task.Run(CaptureDetectedDeviceSnapshotSafely).ConfigureAwait(false);
            try
            {
                _ = Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => ApplyDetectedDeviceSnapshot(snapshot)));
            }
            catch (InvalidOperationException)
            {
                // Window closed while this presentation-only capture was running.
            }
        }

        /// <summary>
        /// Any exception from the provider becomes the Empty snapshot, so the task never faults and
        /// the discarded task started in
        /// StartDetectedDeviceSnapshotCaptureIfSelectedMetricStillNeedsIt carries no exception.
        /// </summary>
        private DetectedDevicePresentationSnapshot CaptureDetectedDeviceSnapshotSafely()
        {
            try
            {
                return _detectedDeviceSnapshotProvider();
            }
            catch
            {
                return DetectedDevicePresentationSnapshot.Empty;
            }
        }

        /// <summary>
        /// Runs on the UI thread. It always stores the new snapshot, but repaints the panel only
        /// when a detected-device metric is selected. That repaint calls
        /// QueueDetectedDeviceSnapshotCaptureIfNeeded again, which returns early because a capture
        /// has already started.
        /// </summary>
        private void ApplyDetectedDeviceSnapshot(DetectedDevicePresentationSnapshot snapshot)
        {
            if (_isWindowClosingOrClosed)
            {
                return;
            }

            _detectedDeviceSnapshot = snapshot;
            var selectedMetricKey = GetSelectedSettingsShellMetricKey();
            if (IsDetectedDeviceMetric(selectedMetricKey))
            {
                UpdateDetectedDevicePanel(selectedMetricKey);
            }
        }

        /// <summary>
        /// Falls back to the pending state's key when the list has no selected item.
        /// </summary>
        private string GetSelectedSettingsShellMetricKey()
        {
            return GetSelectedSettingsShellMetricItem()?.Key ?? GetPendingState().SelectedMetricKey;
        }

        /// <summary>
        /// Only the CPU, CPU temperature, GPU, GPU temperature and RAM keys count; disk, network
        /// and the provider metrics do not. The key is normalized before matching.
        /// </summary>
        private static bool IsDetectedDeviceMetric(string metricKey)
        {
            return AppSettings.NormalizeMetricKey(metricKey) switch
            {
                nameof(ToolbarMetricKey.Cpu) => true,
                nameof(ToolbarMetricKey.CpuTemp) => true,
                nameof(ToolbarMetricKey.Gpu) => true,
                nameof(ToolbarMetricKey.GpuTemp) => true,
                nameof(ToolbarMetricKey.Ram) => true,
                _ => false
            };
        }

        /// <summary>
        /// The line-area preview gets null when the item cannot use that mode, so it does not keep
        /// showing an earlier metric's preview.
        /// </summary>
        private void RefreshDisplayModeCardPreviews(SettingsShellMetricItem item)
        {
            GetDefaultDisplayModePreviewControl().SetPreview(CreateToolbarMetricBoxPreviewModel(
                item,
                MetricDisplayMode.Default));
            GetLineAreaDisplayModePreviewControl().SetPreview(
                item.SupportsLineAreaDisplayMode
                    ? CreateToolbarMetricBoxPreviewModel(item, MetricDisplayMode.LineArea)
                    : null);
        }

        private void UpdateDisplayModeCardLabels(SettingsShellMetricItem item)
        {
            if (DefaultDisplayModeLabelText != null)
            {
                // For example, a label of "Bars" is shown as "Bars:".
                DefaultDisplayModeLabelText.Text = $"{item.DefaultDisplayModeLabel}:";
            }
        }

        /// <summary>
        /// Only the two provider metrics have status. Every other metric resolves to null text, so
        /// the panel collapses and its text is cleared. A null cached brush falls back to gray, and
        /// the dot and the text share one brush.
        /// </summary>
        private void UpdateInspectorProviderStatus(SettingsShellMetricItem item)
        {
            if (InspectorProviderStatusPanel == null ||
                InspectorProviderStatusDot == null ||
                InspectorProviderStatusText == null)
            {
                return;
            }

            var status = item.MetricKey switch
            {
                ToolbarMetricKey.Claude => (Text: _claudeProviderHeaderText, Brush: _claudeProviderHeaderBrush),
                ToolbarMetricKey.Codex => (Text: _codexProviderHeaderText, Brush: _codexProviderHeaderBrush),
                _ => (Text: null, Brush: null)
            };

            if (string.IsNullOrWhiteSpace(status.Text))
            {
                InspectorProviderStatusPanel.Visibility = Visibility.Collapsed;
                InspectorProviderStatusText.Text = string.Empty;
                return;
            }

            var brush = status.Brush ?? Brushes.Gray;
            InspectorProviderStatusDot.Fill = brush;
            InspectorProviderStatusText.Text = status.Text;
            InspectorProviderStatusText.Foreground = brush;
            InspectorProviderStatusPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Repaints provider status only when that provider's metric is the one selected. The
        /// cached fields are still updated by the callers, so the status appears when the metric is
        /// selected later.
        /// </summary>
        private void RefreshInspectorProviderStatusForMetric(string metricKey)
        {
            var item = GetSelectedSettingsShellMetricItem();
            if (item is null || !string.Equals(item.Key, metricKey, StringComparison.Ordinal))
            {
                return;
            }

            UpdateInspectorProviderStatus(item);
        }

        /// <summary>
        /// Caches the header text and brush before calling RefreshInspectorProviderStatusForMetric,
        /// because that refresh reads the cached fields. The provider's own status dot is repainted
        /// with the same brush.
        /// </summary>
        private void ApplyClaudeProviderHeaderStatus(ClaudeSettingsStatusPresentation presentation)
        {
            var brush = CreateProviderHeaderStatusBrush(presentation.HeaderTone);
            _claudeProviderHeaderText = presentation.HeaderText;
            _claudeProviderHeaderBrush = brush;
            if (ClaudeAiDot != null)
            {
                ClaudeAiDot.Fill = brush;
            }

            RefreshInspectorProviderStatusForMetric(nameof(ToolbarMetricKey.Claude));
        }

        /// <summary>
        /// Same order as the other provider's version: cache the header text and brush, paint the
        /// dot, then refresh the inspector line if this metric is selected.
        /// </summary>
        private void ApplyCodexProviderHeaderStatus(CodexSettingsHeaderDetailPresentation presentation)
        {
            var brush = CreateProviderHeaderStatusBrush(presentation.HeaderTone);
            _codexProviderHeaderText = presentation.HeaderText;
            _codexProviderHeaderBrush = brush;
            if (CodexStatusDot != null)
            {
                CodexStatusDot.Fill = brush;
            }

            RefreshInspectorProviderStatusForMetric(nameof(ToolbarMetricKey.Codex));
        }

        /// <summary>
        /// Builds the header from a plain status string. The text comes from
        /// ResolveClaudeFallbackProviderHeaderText and the tone from ResolveFallbackHeaderTone,
        /// which overrides the requested tone.
        /// </summary>
        private void ApplyClaudeFallbackProviderHeaderStatus(string statusText, AiRefreshTone tone)
        {
            var headerText = ResolveClaudeFallbackProviderHeaderText(statusText);
            var headerTone = ResolveFallbackHeaderTone(headerText, tone);
            var brush = CreateProviderHeaderStatusBrush(headerTone);
            _claudeProviderHeaderText = headerText;
            _claudeProviderHeaderBrush = brush;
            if (ClaudeAiDot != null)
            {
                ClaudeAiDot.Fill = brush;
            }

            RefreshInspectorProviderStatusForMetric(nameof(ToolbarMetricKey.Claude));
        }

        /// <summary>
        /// Like the other fallback, except that showUseAutoButton alone is enough to produce "Token
        /// Found".
        /// </summary>
        private void ApplyCodexFallbackProviderHeaderStatus(string statusText, bool showUseAutoButton, AiRefreshTone tone)
        {
            var headerText = ResolveCodexFallbackProviderHeaderText(statusText, showUseAutoButton);
            var headerTone = ResolveFallbackHeaderTone(headerText, tone);
            var brush = CreateProviderHeaderStatusBrush(headerTone);
            _codexProviderHeaderText = headerText;
            _codexProviderHeaderBrush = brush;
            if (CodexStatusDot != null)
            {
                CodexStatusDot.Fill = brush;
            }

            RefreshInspectorProviderStatusForMetric(nameof(ToolbarMetricKey.Codex));
        }

        /// <summary>
        /// Checks in this order: a status that starts with the exact token-found prefix, then any
        /// non-blank cached header, then the last credential status kind. A non-blank cached header
        /// therefore beats the credential status, and unknown kinds become "Disconnected".
        /// </summary>
        private string ResolveClaudeFallbackProviderHeaderText(string statusText)
        {
            var text = statusText?.Trim() ?? string.Empty;
            if (text.StartsWith("Token found (Claude Code)", StringComparison.Ordinal))
            {
                return "Token Found";
            }

            if (!string.IsNullOrWhiteSpace(_claudeProviderHeaderText))
            {
                return _claudeProviderHeaderText;
            }

            return _lastClaudeCredentialStatus.Kind switch
            {
                ClaudeCredentialStatusKind.ClaudeCodeTokenValid => "Token Found",
                ClaudeCredentialStatusKind.None or
                ClaudeCredentialStatusKind.CredentialsFileCorrupt or
                ClaudeCredentialStatusKind.CredentialsFilePermissionDenied
                    => "Token not Found",
                _ => "Disconnected"
            };
        }

        /// <summary>
        /// Checks in this order: found, then disconnected, then not found, using case-insensitive
        /// matches. For example, "Token found but expired" gives "Token Found" because the prefix
        /// check comes first. Text matching nothing keeps the cached header, or "Token not Found"
        /// if that is blank.
        /// </summary>
        private string ResolveCodexFallbackProviderHeaderText(string statusText, bool showUseAutoButton)
        {
            var text = statusText?.Trim() ?? string.Empty;
            if (showUseAutoButton ||
                text.StartsWith("Token found", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("Credential found", StringComparison.OrdinalIgnoreCase))
            {
                return "Token Found";
            }

            if (text.Contains("expired", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("rejected", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("unsupported", StringComparison.OrdinalIgnoreCase))
            {
                return "Disconnected";
            }

            if (text.Contains("missing", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("not connected", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("auth file", StringComparison.OrdinalIgnoreCase))
            {
                return "Token not Found";
            }

            return string.IsNullOrWhiteSpace(_codexProviderHeaderText) ? "Token not Found" : _codexProviderHeaderText;
        }


        /// <summary>
        /// Returns a new brush on every call, so brushes are never shared between the two
        /// providers' cached fields.
        /// </summary>
        private static Brush CreateProviderHeaderStatusBrush(AiRefreshTone tone)
        {
            return tone switch
            {
                AiRefreshTone.Active => new SolidColorBrush(Color.FromRgb(0, 255, 100)),
                AiRefreshTone.Error => new SolidColorBrush(Color.FromRgb(255, 92, 92)),
                AiRefreshTone.Warning => new SolidColorBrush(Color.FromRgb(255, 140, 0)),
                _ => new SolidColorBrush(Colors.Gray)
            };
        }

        /// <summary>
        /// Only the exact text "Connected" gets Active. For example, "Token Found" with Active
        /// requested resolves to Warning, and any text with Error requested stays Error.
        /// </summary>
        private static AiRefreshTone ResolveFallbackHeaderTone(string headerText, AiRefreshTone requestedTone)
        {
            return string.Equals(headerText, "Connected", StringComparison.Ordinal)
                ? AiRefreshTone.Active
                : requestedTone == AiRefreshTone.Error
                    ? AiRefreshTone.Error
                    : AiRefreshTone.Warning;
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "green" or any unknown name maps to Warning.
        /// </summary>
        private static AiRefreshTone MapClaudeFallbackHeaderTone(string colorName)
        {
            return colorName switch
            {
                "Green" => AiRefreshTone.Active,
                "Red" => AiRefreshTone.Error,
                "Orange" => AiRefreshTone.Warning,
                _ => AiRefreshTone.Warning
            };
        }

        /// <summary>
        /// Compares exact ARGB values, so only Colors.Green and Colors.Red are recognised. Any
        /// other shade, such as Colors.LimeGreen, maps to Warning.
        /// </summary>
        private static AiRefreshTone MapCodexFallbackHeaderTone(Color color)
        {
            if (color == Colors.Green)
            {
                return AiRefreshTone.Active;
            }

            if (color == Colors.Red)
            {
                return AiRefreshTone.Error;
            }

            return AiRefreshTone.Warning;
        }

        private void UpdateClaudeStatusDetailText(string detailStatusText)
        {
            UpdateProviderStatusDetailText(ClaudeStatusDetailRow, ClaudeAiStatusText, detailStatusText);
        }

        private void UpdateCodexStatusDetailText(string detailStatusText)
        {
            UpdateProviderStatusDetailText(CodexStatusDetailRow, CodexStatusText, detailStatusText);
        }

        /// <summary>
        /// Collapses the row and clears both Text and Inlines when there is nothing to show, so no
        /// inline runs from an earlier summary remain. Otherwise it writes the text through
        /// SetSettingsSummaryText and turns on wrapping.
        /// </summary>
        private static void UpdateProviderStatusDetailText(FrameworkElement? detailRow, TextBlock? detailTextBlock, string detailStatusText)
        {
            if (detailRow == null || detailTextBlock == null)
            {
                return;
            }

            var detailRowText = BuildProviderStatusDetailRowText(detailStatusText);
            if (string.IsNullOrWhiteSpace(detailRowText))
            {
                detailTextBlock.Text = string.Empty;
                detailTextBlock.Inlines.Clear();
                detailRow.Visibility = Visibility.Collapsed;
                return;
            }

            SetSettingsSummaryText(detailTextBlock, detailRowText);
            detailTextBlock.TextWrapping = TextWrapping.Wrap;
            detailRow.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns null for blank text or the exact text "Connected", which hides the row.
        /// Otherwise it ensures one "Status:" prefix: "  Rate limited " becomes "Status: Rate
        /// limited", and "Status: Idle" is kept as it is.
        /// </summary>
        private static string? BuildProviderStatusDetailRowText(string detailStatusText)
        {
            if (string.IsNullOrWhiteSpace(detailStatusText))
            {
                return null;
            }

            var detailText = detailStatusText.Trim();
            if (string.Equals(detailText, "Connected", StringComparison.Ordinal))
            {
                return null;
            }

            return detailText.StartsWith("Status:", StringComparison.Ordinal)
                ? detailText
                : $"Status: {detailText}";
        }

        /// <summary>
        /// Creates the preview control on first use with the current renderer. It is placed in its
        /// host only if the host exists, but is returned either way so SetPreview calls still work.
        /// </summary>
        private ToolbarMetricBoxPreviewControl GetDefaultDisplayModePreviewControl()
        {
            if (_defaultDisplayModePreviewControl is not null)
            {
                return _defaultDisplayModePreviewControl;
            }

            _defaultDisplayModePreviewControl = new ToolbarMetricBoxPreviewControl(_toolbarMetricBoxPreviewRenderer);
            if (DefaultDisplayModePreviewHost is not null)
            {
                DefaultDisplayModePreviewHost.Content = _defaultDisplayModePreviewControl;
            }

            return _defaultDisplayModePreviewControl;
        }

        /// <summary>
        /// Same lazy creation as the default preview, for the line-area card's host.
        /// </summary>
        private ToolbarMetricBoxPreviewControl GetLineAreaDisplayModePreviewControl()
        {
            if (_lineAreaDisplayModePreviewControl is not null)
            {
                return _lineAreaDisplayModePreviewControl;
            }

            _lineAreaDisplayModePreviewControl = new ToolbarMetricBoxPreviewControl(_toolbarMetricBoxPreviewRenderer);
            if (LineAreaDisplayModePreviewHost is not null)
            {
                LineAreaDisplayModePreviewHost.Content = _lineAreaDisplayModePreviewControl;
            }

            return _lineAreaDisplayModePreviewControl;
        }

        /// <summary>
        /// Rejects a null renderer, then always builds new controls for both hosts, even if
        /// controls already exist, so no preview keeps drawing with the previous renderer. It
        /// redraws the previews for the current selection, if there is one.
        /// </summary>
        internal void SetToolbarMetricBoxPreviewRenderer(IToolbarMetricBoxPreviewRenderer renderer)
        {
            _toolbarMetricBoxPreviewRenderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
            _defaultDisplayModePreviewControl = new ToolbarMetricBoxPreviewControl(_toolbarMetricBoxPreviewRenderer);
            _lineAreaDisplayModePreviewControl = new ToolbarMetricBoxPreviewControl(_toolbarMetricBoxPreviewRenderer);
            if (DefaultDisplayModePreviewHost is not null)
            {
                DefaultDisplayModePreviewHost.Content = _defaultDisplayModePreviewControl;
            }

            if (LineAreaDisplayModePreviewHost is not null)
            {
                LineAreaDisplayModePreviewHost.Content = _lineAreaDisplayModePreviewControl;
            }

            var selectedItem = GetSelectedSettingsShellMetricItem();
            if (selectedItem is not null)
            {
                RefreshDisplayModeCardPreviews(selectedItem);
            }
        }

}
