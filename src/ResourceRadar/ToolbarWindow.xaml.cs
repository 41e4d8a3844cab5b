/*
 * Drives part of the floating resource toolbar: it debounces saving of per-source line-area scale
 * data, applies each metric section's display mode and source prompt, builds the right-click menu,
 * and wires the Claude usage service and credential provider. Display state moves in one
 * direction. `ApplyDisplayModes` reads settings into `_appliedDisplayModes` and control
 * visibility, and later checks such as `IsLineAreaMode` and the I/O tooltip cleanup read that
 * dictionary back. Menu actions do not change the UI directly. They clone the settings service's
 * current settings, change one value and submit it with `TryUpdate`. `_activeSettings`,
 * `_isClosing` and `_isContextMenuOpen` are shared across these paths, and `_isClosing` makes the
 * Claude setters and the save timer skip their normal work during shutdown.
 */
using System;
using System.Collections.Generic;

namespace ResourceRadar
{
    public partial class ToolbarWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Starts the debounce timer only when some pending scale work exists, and stops it when
        /// there is none. If the timer is already enabled, `Start` is not called again, so the
        /// "Scheduled flush" log line is written once per idle-to-pending transition, not on every
        /// change.
        /// </summary>
        private void RefreshLineAreaScaleSaveTimer()
        {
            // During shutdown the timer is stopped whatever is pending. The pending collections
            // are left untouched here.
            if (_isClosing)
            {
                _lineAreaScaleSaveTimer.Stop();
                return;
            }
            // Four collections keep the timer alive: scale writes and last-used touches, each for
            // disk and network. Any one of them being non-empty counts as pending work.
            if (this._pendingDiskScaleWrites.Count == 0 && this._pendingNetworkScaleWrites.Count == 0 && this._pendingDiskScaleTouches.Count == 0 && this._pendingNetworkScaleTouches.Count == 0)
            {
                this._lineAreaScaleSaveTimer.Stop();
            }
            else if (!this._lineAreaScaleSaveTimer.IsEnabled)
            {
                this._lineAreaScaleSaveTimer.Start();
                // "F0" prints the debounce without decimals, so a 5-second debounce logs
                // "Scheduled flush in 5s".
                ResourceRadar.Toolbar.LineAreaScaleDiagnostics.Log($"Scheduled flush in {ResourceRadar.ToolbarWindow.LineAreaScaleSaveDebounce.TotalSeconds:F0}s");
            }
        }

        /// <summary>
        /// Copies the four persisted per-source maps (disk and network scales, and their last-used
        /// Unix-second timestamps) from the service's current settings into `_activeSettings`. Each
        /// copy is a new dictionary with a case-insensitive comparer, so later edits to the active
        /// maps do not write through to the service's object, and lookups such as "C:" and "c:"
        /// resolve to the same entry.
        /// </summary>
        private void SyncActiveLineAreaPersistenceState()
        {
            ResourceRadar.AppSettings current = this._settingsService.Current;
            this._activeSettings.PersistedDiskLineAreaScaleMBpsBySource = new Dictionary<string, float>(current.PersistedDiskLineAreaScaleMBpsBySource, System.StringComparer.OrdinalIgnoreCase);
            this._activeSettings.PersistedNetworkLineAreaScaleMbpsBySource = new Dictionary<string, float>(current.PersistedNetworkLineAreaScaleMbpsBySource, System.StringComparer.OrdinalIgnoreCase);
            this._activeSettings.PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource = new Dictionary<string, long>(current.PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource, System.StringComparer.OrdinalIgnoreCase);
            this._activeSettings.PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource = new Dictionary<string, long>(current.PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource, System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null map counts as empty. The counts must match, and then every key in `left` must be
        /// found in `right` with a value within 0.0001. For example, 1.00005 against 1.0 compares
        /// equal, but 1.0002 against 1.0 does not. Because the counts are equal and every left key
        /// is found, the key sets match under `right`'s comparer.
        /// </summary>
        private static bool PersistedScaleMapsEqual(System.Collections.Generic.IReadOnlyDictionary<string, float>? left, System.Collections.Generic.IReadOnlyDictionary<string, float>? right)
        {
            int leftCount = ((left != null) ? left.Count : 0);
            int rightCount = ((right != null) ? right.Count : 0);
            if (leftCount != rightCount)
            {
                return false;
            }
            // Past the count check both counts are equal, so a null map can only reach this point
            // when both counts are 0. Returning here means neither map can be null in the loop
            // below.
            if (leftCount == 0)
            {
                return true;
            }
            foreach (System.Collections.Generic.KeyValuePair<string, float> item in left)
            {
                if (!right.TryGetValue(item.Key, out var value) || Math.Abs(value - item.Value) > 0.0001f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same null-as-empty and count-first rules as the scale comparison, but timestamps must
        /// match exactly, with no tolerance.
        /// </summary>
        private static bool PersistedTimestampMapsEqual(System.Collections.Generic.IReadOnlyDictionary<string, long>? left, System.Collections.Generic.IReadOnlyDictionary<string, long>? right)
        {
            int leftCount = ((left != null) ? left.Count : 0);
            int rightCount = ((right != null) ? right.Count : 0);
            if (leftCount != rightCount)
            {
                return false;
            }
            if (leftCount == 0)
            {
                return true;
            }
            foreach (System.Collections.Generic.KeyValuePair<string, long> item in left)
            {
                if (!right.TryGetValue(item.Key, out var value) || value != item.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reports a change for a single key. Gaining or losing the entry counts as changed. When
        /// both maps hold it, the scales must differ by more than 0.0001. When neither holds it, it
        /// is unchanged. An empty key reads as absent on both sides, so it always gives false.
        /// </summary>
        private static bool PersistedScaleEntryChanged(System.Collections.Generic.IReadOnlyDictionary<string, float>? oldValues, System.Collections.Generic.IReadOnlyDictionary<string, float>? newValues, string key)
        {
            bool hasOldScale = ResourceRadar.ToolbarWindow.TryGetPersistedScale(oldValues, key, out var oldScale);
            bool hasNewScale = ResourceRadar.ToolbarWindow.TryGetPersistedScale(newValues, key, out var newScale);
            if (hasOldScale != hasNewScale)
            {
                return true;
            }
            if (hasOldScale)
            {
                return Math.Abs(oldScale - newScale) > 0.0001f;
            }
            return false;
        }

        /// <summary>
        /// Returns false with `scale` set to 0 when the map is null or the key is empty, so callers
        /// can treat both cases as "no persisted scale".
        /// </summary>
        private static bool TryGetPersistedScale(System.Collections.Generic.IReadOnlyDictionary<string, float>? values, string key, out float scale)
        {
            scale = 0f;
            if (values != null && key.Length > 0)
            {
                return values.TryGetValue(key, out scale);
            }
            return false;
        }

        /// <summary>
        /// Drops all pending scale writes and touches without stopping the timer. A following
        /// `RefreshLineAreaScaleSaveTimer` call sees four empty collections and stops it.
        /// </summary>
        private void ClearPendingLineAreaScales()
        {
            this._pendingDiskScaleWrites.Clear();
            this._pendingNetworkScaleWrites.Clear();
            this._pendingDiskScaleTouches.Clear();
            this._pendingNetworkScaleTouches.Clear();
        }

        /// <summary>
        /// Turns a user-entered hex color into an opaque WPF color. Anything `TryNormalizeHexColor`
        /// rejects gives `fallback`.
        /// </summary>
        private static System.Windows.Media.Color ParseHexColorOrDefault(string? rawHex, System.Windows.Media.Color fallback)
        {
            if (!ResourceRadar.MetricColorPaletteSettings.TryNormalizeHexColor(rawHex, out var normalizedHex))
            {
                return fallback;
            }
            try
            {
                // Skips the first character and reads three two-digit hex pairs. If the normalized
                // text were "#1A2B3C", the result would be r=26, g=43, b=60. `FromRgb` always
                // gives alpha 255.
                byte r = System.Convert.ToByte(normalizedHex.Substring(1, 2), 16);
                byte g = System.Convert.ToByte(normalizedHex.Substring(3, 2), 16);
                byte b = System.Convert.ToByte(normalizedHex.Substring(5, 2), 16);
                return System.Windows.Media.Color.FromRgb(r, g, b);
            }
            catch (Exception)
            {
                // A normalized string that is too short, or contains non-hex pairs, lands here and
                // gives `fallback` instead of throwing.
                return fallback;
            }
        }

        /// <summary>
        /// Checks the mode last applied to the UI by `ApplyDisplayModes`, not the current settings.
        /// A metric that has never been applied reads as not in line-area mode.
        /// </summary>
        private bool IsLineAreaMode(ResourceRadar.Toolbar.ToolbarMetricKey metricKey)
        {
            return this._appliedDisplayModes.TryGetValue(metricKey, out var value) && value == ResourceRadar.Toolbar.MetricDisplayMode.LineArea;
        }

        /// <summary>
        /// Re-applies the layout of every section from `settings`. The five bar metrics use
        /// single-bar widths; only the GPU and GPU temperature sections have prompt panels. Network
        /// and disk use the dual-text width, with their own line-area widths.
        /// </summary>
        private void ApplyDisplayModes(ResourceRadar.AppSettings settings)
        {
            this.ApplyDisplayModeForSingleBarSection(settings, ResourceRadar.Toolbar.ToolbarMetricKey.Cpu, this.CpuSection, this.CpuBarPanel, this.CpuLineArea);
            this.ApplyDisplayModeForSingleBarSection(settings, ResourceRadar.Toolbar.ToolbarMetricKey.CpuTemp, this.CpuTempSection, this.CpuTempBarPanel, this.CpuTempLineArea);
            this.ApplyDisplayModeForSingleBarSection(settings, ResourceRadar.Toolbar.ToolbarMetricKey.Ram, this.RamSection, this.RamBarPanel, this.RamLineArea);
            this.ApplyDisplayModeForSingleBarSection(settings, ResourceRadar.Toolbar.ToolbarMetricKey.Gpu, this.GpuSection, this.GpuBarPanel, this.GpuLineArea, this.GpuPromptPanel);
            this.ApplyDisplayModeForSingleBarSection(settings, ResourceRadar.Toolbar.ToolbarMetricKey.GpuTemp, this.GpuTempSection, this.GpuTempBarPanel, this.GpuTempLineArea, this.GpuTempPromptPanel);
            this.ApplyDisplayModeForDualTextSection(settings, ResourceRadar.Toolbar.ToolbarMetricKey.Network, this.NetworkSection, this.NetworkTextPanel, this.NetworkLineArea, this.NetworkPromptPanel, ResourceRadar.ToolbarWindow.NetworkLineAreaSectionWidth);
            this.ApplyDisplayModeForDualTextSection(settings, ResourceRadar.Toolbar.ToolbarMetricKey.Disk, this.DiskSection, this.DiskTextPanel, this.DiskLineArea, this.DiskPromptPanel, ResourceRadar.ToolbarWindow.DualTextLineAreaSectionWidth);
            // Must run after the network and disk calls above, because it reads the modes those
            // calls just recorded in `_appliedDisplayModes`.
            this.ClearIoLineAreaToolTipsOutsideLineAreaMode();
            // The Claude and Codex sections never follow a display-mode setting. The layout call
            // records `Default` and picks which panel shows. The width update runs afterwards so
            // it sees that visibility.
            this.ApplyLayoutForAiUsageTwoBarSection(ResourceRadar.Toolbar.ToolbarMetricKey.Claude, this.ClaudeSection, this.ClaudeBarPanel, this.ClaudeSignInPanel);
            this.UpdateAiUsageTwoBarModeWidth(ResourceRadar.Toolbar.ToolbarMetricKey.Claude, this.ClaudeSection, this.ClaudeBarPanel, this.ClaudeSignInPanel, this.Claude5hText, this.Claude7dText);
            this.ApplyLayoutForAiUsageTwoBarSection(ResourceRadar.Toolbar.ToolbarMetricKey.Codex, this.CodexSection, this.CodexBarPanel, this.CodexSignInPanel);
            this.UpdateAiUsageTwoBarModeWidth(ResourceRadar.Toolbar.ToolbarMetricKey.Codex, this.CodexSection, this.CodexBarPanel, this.CodexSignInPanel, this.Codex5hText, this.Codex7dText);
        }

        /// <summary>
        /// Resets the network and disk tooltips to their plain text, with no detail content,
        /// whenever the section is not showing its line-area graph. That happens when the mode is
        /// not line area, or when the source prompt replaces the graph.
        /// </summary>
        private void ClearIoLineAreaToolTipsOutsideLineAreaMode()
        {
            if (!this.IsLineAreaMode(ResourceRadar.Toolbar.ToolbarMetricKey.Network) || this.ShouldShowSourcePrompt(ResourceRadar.Toolbar.ToolbarMetricKey.Network))
            {
                ResourceRadar.ToolbarWindow.SetSectionToolTip(this.NetworkSection, this.NetworkDetailToolTip, this.NetworkTooltipText, null, false);
            }
            if (!this.IsLineAreaMode(ResourceRadar.Toolbar.ToolbarMetricKey.Disk) || this.ShouldShowSourcePrompt(ResourceRadar.Toolbar.ToolbarMetricKey.Disk))
            {
                ResourceRadar.ToolbarWindow.SetSectionToolTip(this.DiskSection, this.DiskDetailToolTip, this.DiskTooltipText, null, false);
            }
        }

        /// <summary>
        /// Bar sections switch between `SingleBarSectionWidth` for bar or prompt and
        /// `SingleBarLineAreaSectionWidth` for the graph. Only the GPU sections pass a prompt
        /// panel, so only they can show a source prompt.
        /// </summary>
        private void ApplyDisplayModeForSingleBarSection(ResourceRadar.AppSettings settings, ResourceRadar.Toolbar.ToolbarMetricKey metricKey, System.Windows.Controls.Border section, System.Windows.Controls.StackPanel barPanel, System.Windows.Controls.Canvas lineAreaCanvas, System.Windows.FrameworkElement? promptPanel = null)
        {
            this.ApplyDisplayModeForSection(settings, metricKey, section, barPanel, lineAreaCanvas, promptPanel, ResourceRadar.ToolbarWindow.SingleBarSectionWidth, ResourceRadar.ToolbarWindow.SingleBarLineAreaSectionWidth);
        }

        /// <summary>
        /// Text sections use the fixed `DualTextSectionWidth` for text or prompt. The caller
        /// chooses the line-area width, which is why network and disk can differ.
        /// </summary>
        private void ApplyDisplayModeForDualTextSection(ResourceRadar.AppSettings settings, ResourceRadar.Toolbar.ToolbarMetricKey metricKey, System.Windows.Controls.Border section, System.Windows.Controls.StackPanel textPanel, System.Windows.Controls.Canvas lineAreaCanvas, System.Windows.FrameworkElement promptPanel, double lineAreaSectionWidth)
        {
            this.ApplyDisplayModeForSection(settings, metricKey, section, textPanel, lineAreaCanvas, promptPanel, ResourceRadar.ToolbarWindow.DualTextSectionWidth, lineAreaSectionWidth);
        }

        /// <summary>
        /// Forces `Default` into `_appliedDisplayModes` whatever the settings say. The two-bar
        /// panel is hidden only while the alternate (sign-in) panel is visible.
        /// </summary>
        private void ApplyLayoutForAiUsageTwoBarSection(ResourceRadar.Toolbar.ToolbarMetricKey metricKey, System.Windows.Controls.Border section, System.Windows.Controls.StackPanel twoBarPanel, System.Windows.FrameworkElement? alternatePanel)
        {
            this._appliedDisplayModes[metricKey] = ResourceRadar.Toolbar.MetricDisplayMode.Default;
            // Visibility is one-way here: a non-null alternate panel that is hidden or collapsed
            // leaves the two-bar panel visible.
            twoBarPanel.Visibility = ((alternatePanel != null && alternatePanel.Visibility == System.Windows.Visibility.Visible) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
            section.Width = ResourceRadar.ToolbarWindow.AiUsageTwoBarSectionWidth;
        }

        /// <summary>
        /// Picks one of three states: source prompt, line-area graph, or the default content panel.
        /// Each state makes exactly one of the three visible and sets the matching width. The
        /// configured mode is recorded even when the prompt wins, so `IsLineAreaMode` can be true
        /// while the prompt is shown.
        /// </summary>
        private void ApplyDisplayModeForSection(ResourceRadar.AppSettings settings, ResourceRadar.Toolbar.ToolbarMetricKey metricKey, System.Windows.Controls.Border section, System.Windows.Controls.StackPanel contentPanel, System.Windows.Controls.Canvas lineAreaCanvas, System.Windows.FrameworkElement? promptPanel, double contentSectionWidth, double lineAreaSectionWidth)
        {
            string appSettingsKey = ResourceRadar.Toolbar.ToolbarMetricCatalog.ToAppSettingsKey(metricKey);
            ResourceRadar.Toolbar.MetricDisplayMode displayMode = settings.GetDisplayMode(appSettingsKey);
            this._appliedDisplayModes[metricKey] = displayMode;
            // The prompt takes priority over the display mode. It is only possible for sections
            // given a prompt panel, and it uses the narrower content width.
            if (promptPanel != null && this.ShouldShowSourcePrompt(metricKey))
            {
                contentPanel.Visibility = System.Windows.Visibility.Collapsed;
                lineAreaCanvas.Visibility = System.Windows.Visibility.Collapsed;
                promptPanel.Visibility = System.Windows.Visibility.Visible;
                section.Width = contentSectionWidth;
            }
            else
            {
                // The prompt is hidden explicitly so a section that just got its source configured
                // leaves the prompt state.
                if (promptPanel != null)
                {
                    promptPanel.Visibility = System.Windows.Visibility.Collapsed;
                }
                if (displayMode == ResourceRadar.Toolbar.MetricDisplayMode.LineArea)
                {
                    contentPanel.Visibility = System.Windows.Visibility.Collapsed;
                    lineAreaCanvas.Visibility = System.Windows.Visibility.Visible;
                    section.Width = lineAreaSectionWidth;
                }
                else
                {
                    contentPanel.Visibility = System.Windows.Visibility.Visible;
                    lineAreaCanvas.Visibility = System.Windows.Visibility.Collapsed;
                    section.Width = contentSectionWidth;
                }
            }
        }

        /// <summary>
        /// Decides from `_activeSettings` whether a section should ask the user to pick a source.
        /// Network and disk ask when no adapter or disk instance is selected, and GPU asks when
        /// there is no pinned GPU selection. Every other metric never asks.
        /// </summary>
        private bool ShouldShowSourcePrompt(ResourceRadar.Toolbar.ToolbarMetricKey metricKey)
        {
            var activeSettings = this._activeSettings;
            bool result;
            switch (metricKey)
            {
                default:
                    result = false;
                    break;
                case ResourceRadar.Toolbar.ToolbarMetricKey.Network:
                    result = string.IsNullOrWhiteSpace(activeSettings.SelectedNetworkAdapter);
                    break;
                case ResourceRadar.Toolbar.ToolbarMetricKey.Disk:
                    result = string.IsNullOrWhiteSpace(activeSettings.SelectedDiskInstance);
                    break;
                case ResourceRadar.Toolbar.ToolbarMetricKey.Gpu:
                    result = !HasConfiguredGpuDeviceSelection(this._activeSettings);
                    break;
                case ResourceRadar.Toolbar.ToolbarMetricKey.GpuTemp:
                    // GPU temperature prompts only when the GPU box is hidden and no GPU is
                    // pinned. While the GPU box is visible, that box carries the prompt and GPU
                    // temperature shows its normal content.
                    result = !ResourceRadar.Toolbar.ToolbarMetricCatalog.IsVisible(this._activeSettings, ResourceRadar.Toolbar.ToolbarMetricKey.Gpu) && !HasConfiguredGpuDeviceSelection(this._activeSettings);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Requires both the `Pinned` policy and a non-blank adapter id. `Pinned` with a blank id
        /// counts as not configured.
        /// </summary>
        private static bool HasConfiguredGpuDeviceSelection(ResourceRadar.AppSettings settings)
        {
            return settings.PreferredGpuPolicy == ResourceRadar.Hardware.PreferredGpuPolicy.Pinned && !string.IsNullOrWhiteSpace(settings.PreferredGpuAdapterId);
        }

        /// <summary>
        /// Clones the service's current settings, changes one metric's mode and submits it. The
        /// `TryUpdate` result is ignored, and nothing here re-applies display modes to the UI.
        /// </summary>
        private void SetDisplayMode(ResourceRadar.Toolbar.ToolbarMetricKey metricKey, ResourceRadar.Toolbar.MetricDisplayMode displayMode)
        {
            ResourceRadar.AppSettings appSettings = this._settingsService.Current.Clone();
            string appSettingsKey = ResourceRadar.Toolbar.ToolbarMetricCatalog.ToAppSettingsKey(metricKey);
            appSettings.SetDisplayMode(appSettingsKey, displayMode);
            this._settingsService.TryUpdate(appSettings);
        }

        private void OnWindowDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // `DragMove` is only valid while the left button is down, so other buttons are
            // ignored.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Builds a new menu on every right-click, so checkmarks reflect current settings. The menu
        /// opens scoped to the metric section under the cursor, if any.
        /// </summary>
        private void OnWindowRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string contextMetricKey = ResolveContextMetricSettingsKey(e.OriginalSource as System.Windows.DependencyObject);
            System.Windows.Controls.ContextMenu contextMenu = this.BuildContextMenu(contextMetricKey);
            // The flag is set before opening. The `Opened` handler also sets it, and `Closed`
            // clears it.
            _isContextMenuOpen = true;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// With no metric context, the Settings item opens the general settings page.
        /// </summary>
        private System.Windows.Controls.ContextMenu BuildContextMenu()
        {
            return BuildContextMenu(string.Empty);
        }

        private System.Windows.Controls.ContextMenu BuildContextMenu(string contextMetricKey)
        {
            System.Windows.Controls.ContextMenu contextMenu = new System.Windows.Controls.ContextMenu
            {
                PlacementTarget = this,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
            };
            contextMenu.Opened += delegate
            {
                _isContextMenuOpen = true;
                // When the toolbar is always on top, the menu is promoted after it opens. `Send`
                // is the highest dispatcher priority, so this runs ahead of other queued work.
                if (this._activeSettings.AlwaysOnTop)
                {
                    base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(delegate
                    {
                        TryPromoteContextMenuToTop(contextMenu);
                    }));
                }
            };
            contextMenu.Closed += delegate
            {
                _isContextMenuOpen = false;
                // After closing, the toolbar's topmost state is restored first. Z-order
                // enforcement is queued at `Background` priority so it runs after pending input
                // and render work.
                if (this._activeSettings.AlwaysOnTop)
                {
                    RequestToolbarTopmostRestore();
                    base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(EnforceTopmostZOrder));
                }
            };
            // Menu order: Metric Boxes, Display Mode, Hide Toolbar, Settings, a separator, then
            // Exit.
            contextMenu.Items.Add(CreateMetricBoxesMenuItem());
            contextMenu.Items.Add(CreateDisplayModeMenuItem());
            contextMenu.Items.Add(CreateHideMenuItem());
            contextMenu.Items.Add(CreateSettingsMenuItem(contextMetricKey));
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            contextMenu.Items.Add(CreateExitMenuItem());
            return contextMenu;
        }

        /// <summary>
        /// Walks up from the clicked element and returns the settings key of the first ancestor
        /// that is a registered metric section border. For example, a click on text inside
        /// `CpuSection` reaches `CpuSection` and returns the CPU key. Reaching the window itself,
        /// or running out of parents, gives an empty string.
        /// </summary>
        private string ResolveContextMetricSettingsKey(System.Windows.DependencyObject? source)
        {
            for (System.Windows.DependencyObject? dependencyObject = source; dependencyObject != null; dependencyObject = ResolveContextParent(dependencyObject))
            {
                foreach (System.Collections.Generic.KeyValuePair<ResourceRadar.Toolbar.ToolbarMetricKey, System.Windows.Controls.Border> metricSection in this._metricSections)
                {
                    if (dependencyObject == metricSection.Value)
                    {
                        return ResourceRadar.Toolbar.ToolbarMetricCatalog.ToAppSettingsKey(metricSection.Key);
                    }
                }
                // Stops at the window so the walk never goes above it. The window is still checked
                // against the sections before stopping.
                if (!ReferenceEquals(dependencyObject, this))
                {
                    continue;
                }
                break;
            }
            return string.Empty;
        }

        /// <summary>
        /// Prefers the visual parent. `VisualTreeHelper.GetParent` throws
        /// `InvalidOperationException` for elements that are not `Visual` or `Visual3D`, such as
        /// text runs. That case, and a null visual parent, fall back to the logical parent.
        /// </summary>
        private static System.Windows.DependencyObject? ResolveContextParent(System.Windows.DependencyObject current)
        {
            try
            {
                System.Windows.DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(current);
                if (parent != null)
                {
                    return parent;
                }
            }
            catch (System.InvalidOperationException)
            {
            }
            return System.Windows.LogicalTreeHelper.GetParent(current);
        }

        private System.Windows.Controls.MenuItem CreateMetricBoxesMenuItem()
        {
            System.Windows.Controls.MenuItem menuItem = new System.Windows.Controls.MenuItem
            {
                Header = "Metric Boxes"
            };
            // Both submenus list metrics in the normalized box order, so the menu matches the
            // toolbar's layout.
            foreach (ResourceRadar.Toolbar.ToolbarMetricKey item in ResourceRadar.Toolbar.ToolbarMetricCatalog.NormalizeMetricOrder(this._activeSettings.MetricBoxOrder))
            {
                menuItem.Items.Add(CreateMetricToggleMenuItem(item));
            }
            return menuItem;
        }

        private System.Windows.Controls.MenuItem CreateMetricToggleMenuItem(ResourceRadar.Toolbar.ToolbarMetricKey metricKey)
        {
            System.Windows.Controls.MenuItem menuItem = new System.Windows.Controls.MenuItem
            {
                Header = ResourceRadar.Toolbar.ToolbarMetricCatalog.GetMenuLabel(metricKey),
                IsCheckable = true,
                IsChecked = ResourceRadar.Toolbar.ToolbarMetricCatalog.IsVisible(this._activeSettings, metricKey)
            };
            menuItem.Click += delegate
            {
                ToggleMetricVisibility(metricKey);
            };
            return menuItem;
        }

        private System.Windows.Controls.MenuItem CreateDisplayModeMenuItem()
        {
            System.Windows.Controls.MenuItem displayMenu = new System.Windows.Controls.MenuItem
            {
                Header = "Display Mode"
            };
            foreach (ResourceRadar.Toolbar.ToolbarMetricKey key in ResourceRadar.Toolbar.ToolbarMetricCatalog.NormalizeMetricOrder(this._activeSettings.MetricBoxOrder))
            {
                System.Windows.Controls.MenuItem metricMenuItem = new System.Windows.Controls.MenuItem
                {
                    Header = ResourceRadar.Toolbar.ToolbarMetricCatalog.GetMenuLabel(key)
                };
                string appSettingsKey = ResourceRadar.Toolbar.ToolbarMetricCatalog.ToAppSettingsKey(key);
                ResourceRadar.Toolbar.MetricDisplayMode currentDisplayMode = this._activeSettings.GetDisplayMode(appSettingsKey);
                // Claude and Codex offer only their default "Two Bar" mode, matching
                // `ApplyLayoutForAiUsageTwoBarSection`, which ignores the setting.
                bool showLineAreaOption = key != ResourceRadar.Toolbar.ToolbarMetricKey.Claude && key != ResourceRadar.Toolbar.ToolbarMetricKey.Codex;
                string defaultModeHeader;
                // The label for `Default` depends on what that mode draws: "Text" for network and
                // disk, "Two Bar" for the AI sections, and "Bar" for everything else.
                switch (key)
                {
                    default:
                        defaultModeHeader = "Bar";
                        break;
                    case ResourceRadar.Toolbar.ToolbarMetricKey.Network:
                    case ResourceRadar.Toolbar.ToolbarMetricKey.Disk:
                        defaultModeHeader = "Text";
                        break;
                    case ResourceRadar.Toolbar.ToolbarMetricKey.Claude:
                    case ResourceRadar.Toolbar.ToolbarMetricKey.Codex:
                        defaultModeHeader = "Two Bar";
                        break;
                }
                // Each item is checked only when it matches the stored mode. Clicking an item
                // writes that mode through `SetDisplayMode`, even when it is already selected.
                System.Windows.Controls.MenuItem defaultModeItem = new System.Windows.Controls.MenuItem
                {
                    Header = defaultModeHeader,
                    IsCheckable = true,
                    IsChecked = currentDisplayMode == ResourceRadar.Toolbar.MetricDisplayMode.Default
                };
                defaultModeItem.Click += delegate
                {
                    SetDisplayMode(key, ResourceRadar.Toolbar.MetricDisplayMode.Default);
                };
                metricMenuItem.Items.Add(defaultModeItem);
                if (showLineAreaOption)
                {
                    System.Windows.Controls.MenuItem lineAreaItem = new System.Windows.Controls.MenuItem
                    {
                        Header = "Line Area",
                        IsCheckable = true,
                        IsChecked = (currentDisplayMode == ResourceRadar.Toolbar.MetricDisplayMode.LineArea)
                    };
                    lineAreaItem.Click += delegate
                    {
                        SetDisplayMode(key, ResourceRadar.Toolbar.MetricDisplayMode.LineArea);
                    };
                    metricMenuItem.Items.Add(lineAreaItem);
                }
                displayMenu.Items.Add(metricMenuItem);
            }
            return displayMenu;
        }

        /// <summary>
        /// Reads from the service's current settings, not `_activeSettings`. Hiding is refused when
        /// the count of visible boxes, given live GPU availability, is already 1 or less. For
        /// example, with only RAM visible, hiding RAM shows the message and changes nothing.
        /// Showing a box is never refused.
        /// </summary>
        private void ToggleMetricVisibility(ResourceRadar.Toolbar.ToolbarMetricKey metricKey)
        {
            ResourceRadar.AppSettings appSettings = _settingsService.Current.Clone();
            bool visible = !ResourceRadar.Toolbar.ToolbarMetricCatalog.IsVisible(appSettings, metricKey);
            bool gpuAvailable = _monitorService.GetSnapshot().GpuAvailable;
            if (!visible && ResourceRadar.Toolbar.ToolbarMetricCatalog.CountVisibleMetricBoxes(appSettings, gpuAvailable) <= 1)
            {
                System.Windows.MessageBox.Show(this, "At least one metric box must stay visible.", "Resource Radar", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
            }
            else
            {
                ResourceRadar.Toolbar.ToolbarMetricCatalog.SetVisible(appSettings, metricKey, visible);
                _settingsService.TryUpdate(appSettings);
            }
        }

        /// <summary>
        /// The factory is static, so the click handler finds the window through its menu's
        /// `PlacementTarget`. If the item is not inside a context menu targeting a `ToolbarWindow`,
        /// the click does nothing. The window is hidden, not closed.
        /// </summary>
        private static System.Windows.Controls.MenuItem CreateHideMenuItem()
        {
            System.Windows.Controls.MenuItem hide = new System.Windows.Controls.MenuItem
            {
                Header = "Hide Toolbar"
            };
            hide.Click += delegate
            {
                if (hide.Parent is System.Windows.Controls.ContextMenu { PlacementTarget: ToolbarWindow self })
                {
                    self.Hide();
                }
            };
            return hide;
        }

        private static System.Windows.Controls.MenuItem CreateSettingsMenuItem(string contextMetricKey)
        {
            // The key is normalized once, when the item is built. An empty result opens the
            // general settings page instead of a metric's page.
            string normalizedMetricKey = ResourceRadar.AppSettings.NormalizeMetricKey(contextMetricKey);
            System.Windows.Controls.MenuItem settings = new System.Windows.Controls.MenuItem
            {
                Header = "Settings"
            };
            settings.Click += delegate
            {
                if (System.Windows.Application.Current is ResourceRadar.App app)
                {
                    if (normalizedMetricKey.Length > 0)
                    {
                        app.OpenSettingsWindowAtMetric(normalizedMetricKey);
                    }
                    else
                    {
                        app.OpenSettingsWindow();
                    }
                }
            };
            return settings;
        }

        private static System.Windows.Controls.MenuItem CreateExitMenuItem()
        {
            System.Windows.Controls.MenuItem exit = new System.Windows.Controls.MenuItem
            {
                Header = "Exit"
            };
            // Prefers the app's own exit path and falls back to a plain `Shutdown` when the
            // current application is not this app type.
            exit.Click += delegate
            {
                if (System.Windows.Application.Current is ResourceRadar.App app)
                {
                    app.RequestExit();
                }
                else
                {
                    System.Windows.Application.Current.Shutdown();
                }
            };
            return exit;
        }

        /// <summary>
        /// Stores or clears the diagnostics callback. Null is accepted and replaces any earlier
        /// sink.
        /// </summary>
        internal void SetDiagnosticsEventSink(Action<ResourceRadar.Diagnostics.DiagnosticsEventLevel, string, string, string?>? sink)
        {
            _diagnosticsEventSink = sink;
        }


        /// <summary>
        /// While closing, only the field is updated: the snapshot subscription is not rewired and
        /// no refresh is requested. Otherwise the subscription follows the new service, and a UI
        /// refresh is requested once the window has loaded.
        /// </summary>
        public void SetClaudeService(ResourceRadar.AiProviders.Claude.ClaudeUsageService? service)
        {
            if (_isClosing)
            {
                _claudeService = service;
                return;
            }

            _claudeService = service;
            _claudeSnapshotSubscription.SetService(service);
            if (this.IsLoaded)
            {
                this.RequestClaudeUiRefresh();
            }
        }

        public void SetClaudeCredentialProvider(ResourceRadar.Security.ClaudeCredentialProvider? credentialProvider)
        {
            // During shutdown the old provider's handler is removed, but the new provider is
            // stored without subscribing, so no discovery events reach a closing window.
            if (_isClosing)
            {
                DetachClaudeCredentialProvider();
                _claudeCredentialProvider = credentialProvider;
                return;
            }

            // Handlers are swapped only when the instance changes, so passing the same provider
            // again never subscribes twice. The refresh below still runs in that case.
            if (!object.ReferenceEquals(this._claudeCredentialProvider, credentialProvider))
            {
                if (this._claudeCredentialProvider != null)
                {
                    // Unsubscribes with a new delegate for the same method and target. Delegate
                    // equality matches it against the one that was added.
                    this._claudeCredentialProvider.ClaudeCliDiscoverySnapshotChanged -= new System.EventHandler<ResourceRadar.Security.ClaudeCliDiscoverySnapshot>(this.OnClaudeCliDiscoverySnapshotChanged);
                }
                this._claudeCredentialProvider = credentialProvider;
                if (this._claudeCredentialProvider != null)
                {
                    this._claudeCredentialProvider.ClaudeCliDiscoverySnapshotChanged += new System.EventHandler<ResourceRadar.Security.ClaudeCliDiscoverySnapshot>(this.OnClaudeCliDiscoverySnapshotChanged);
                }
            }
            if (this.IsLoaded)
            {
                this.RequestClaudeUiRefresh();
            }
        }

        /// <summary>
        /// Any discovery change triggers a full Claude UI refresh. The snapshot contents are not
        /// read here.
        /// </summary>
        private void OnClaudeCliDiscoverySnapshotChanged(object? sender, ResourceRadar.Security.ClaudeCliDiscoverySnapshot snapshot)
        {
            this.RequestClaudeUiRefresh();
        }

        /// <summary>
        /// Safe to call repeatedly. The field ends null either way.
        /// </summary>
        private void DetachClaudeCredentialProvider()
        {
            if (_claudeCredentialProvider != null)
            {
                _claudeCredentialProvider.ClaudeCliDiscoverySnapshotChanged -= new System.EventHandler<ResourceRadar.Security.ClaudeCliDiscoverySnapshot>(OnClaudeCliDiscoverySnapshotChanged);
            }
            _claudeCredentialProvider = null;
        }

        /// <summary>
        /// Uses the override when given, otherwise the live connection check. Sign-in and bar
        /// panels are made mutually exclusive. The tooltip is only touched when disconnected: reset
        /// if the section is visible, disabled if not. The width update comes last so it sees the
        /// new panel visibility.
        /// </summary>
        private void UpdateClaudeSignInState(bool? isConnectedOverride = null)
        {
            bool connected = isConnectedOverride ?? this.IsClaudeConnected();
            this.ClaudeSignInPanel.Visibility = (connected ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
            this.ClaudeBarPanel.Visibility = (connected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            if (!connected)
            {
                if (this.ClaudeSection.Visibility == System.Windows.Visibility.Visible)
                {
                    ResourceRadar.ToolbarWindow.SetSectionToolTip(this.ClaudeSection, this.ClaudeResetToolTip, this.ClaudeResetTooltipText, null, false);
                }
                else
                {
                    ResourceRadar.ToolbarWindow.DisableSectionToolTip(this.ClaudeSection, this.ClaudeResetToolTip);
                }
            }
            this.UpdateAiUsageTwoBarModeWidth(ResourceRadar.Toolbar.ToolbarMetricKey.Claude, this.ClaudeSection, this.ClaudeBarPanel, this.ClaudeSignInPanel, this.Claude5hText, this.Claude7dText);
        }

        private void OnClaudeSignInClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled stops it bubbling to ancestor mouse handlers that do not
            // listen for handled events.
            e.Handled = true;
            ResourceRadar.ToolbarWindow.OpenClaudeAiServicesSettings();
        }

        private void OnClaudeSignInKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (ResourceRadar.ToolbarWindow.TryHandlePromptActivationKey(e))
            {
                ResourceRadar.ToolbarWindow.OpenClaudeAiServicesSettings();
            }
        }

        /// <summary>
        /// Only Enter (`Key.Return`) and Space activate a prompt, and only those keys are marked
        /// handled. Every other key continues to route normally.
        /// </summary>
        private static bool TryHandlePromptActivationKey(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return && e.Key != System.Windows.Input.Key.Space)
            {
                return false;
            }
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Does nothing when the current application is not this app type. The network, disk and
        /// GPU openers below follow the same rule.
        /// </summary>
        private static void OpenClaudeAiServicesSettings()
        {
            if (System.Windows.Application.Current is ResourceRadar.App app)
            {
                app.OpenSettingsWindowAtAiServices();
            }
        }

        /// <summary>
        /// Each source prompt supports both mouse and keyboard activation. Both routes lead to the
        /// same settings page for that source.
        /// </summary>
        private void OnNetworkPromptClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            ResourceRadar.ToolbarWindow.OpenNetworkSourceSettings();
        }

        private void OnNetworkPromptKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (ResourceRadar.ToolbarWindow.TryHandlePromptActivationKey(e))
            {
                ResourceRadar.ToolbarWindow.OpenNetworkSourceSettings();
            }
        }

        private static void OpenNetworkSourceSettings()
        {
            if (System.Windows.Application.Current is ResourceRadar.App app)
            {
                app.OpenSettingsWindowAtNetworkSource();
            }
        }

        private void OnDiskPromptClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            ResourceRadar.ToolbarWindow.OpenDiskSourceSettings();
        }

        private void OnDiskPromptKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (ResourceRadar.ToolbarWindow.TryHandlePromptActivationKey(e))
            {
                ResourceRadar.ToolbarWindow.OpenDiskSourceSettings();
            }
        }

        private static void OpenDiskSourceSettings()
        {
            if (System.Windows.Application.Current is ResourceRadar.App app)
            {
                app.OpenSettingsWindowAtDiskSource();
            }
        }

        private void OnGpuPromptClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            ResourceRadar.ToolbarWindow.OpenGpuSourceSettings();
        }

        private void OnGpuPromptKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (ResourceRadar.ToolbarWindow.TryHandlePromptActivationKey(e))
            {
                ResourceRadar.ToolbarWindow.OpenGpuSourceSettings();
            }
        }

        private static void OpenGpuSourceSettings()
        {
            if (System.Windows.Application.Current is ResourceRadar.App app)
            {
                app.OpenSettingsWindowAtGpuSource();
            }
        }
    }
}
