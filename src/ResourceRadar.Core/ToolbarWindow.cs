/*
 * Runs the toolbar window's runtime behaviour: teardown on close, DPI-change handling, keeping the
 * window topmost, debounced position saving, applying settings changes, clamping placement to
 * monitor working areas, and the timer-driven metric rendering with throttled failure diagnostics.
 * Settings changes can arrive on any thread and are marshalled to the UI thread, where
 * ApplyWindowBehaviorCore clones them into _activeSettings; every other path reads that copy. An
 * HWND hook queues one deferred DPI refresh per burst, and a WinEvent foreground hook or
 * deactivation sets _toolbarTopmostRestorePending, which EnforceTopmostZOrder consumes on a later
 * dispatcher pass or refresh tick. _isClosing and _suppressPositionPersistence gate queued
 * callbacks and position saving.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ResourceRadar.Compatibility;
using ResourceRadar.Diagnostics;
using ResourceRadar.Rendering;
using ResourceRadar.Toolbar;

namespace ResourceRadar
{
    public partial class ToolbarWindow : Window
    {
        /// <summary>
        /// Teardown on close. Queued work is disarmed first, then the services, subscriptions and
        /// settings handler are released, then the timers are stopped. Work still pending in the
        /// debounce timers is flushed synchronously so it is kept rather than dropped with the
        /// timer.
        /// </summary>
        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
           // Set before anything else so that ProcessRuntimeDpiRefresh and
           // ProcessQueuedImmediateMetricsRender, which may already be queued on the dispatcher,
           // return early instead of touching released services.
           _isClosing = true;
           _claudeSnapshotSubscription.Dispose();
           _claudeService = null;
           DetachClaudeCredentialProvider();
           _codexSnapshotSubscription.Dispose();
           _codexService = null;
           _settingsService.SettingsChanged -= OnSettingsChanged;
            _refreshTimer.Stop();
            _ioRefreshTimer.Stop();
            // An enabled debounce timer means the window moved since the last save, so that
            // position is written now instead of being lost with the stopped timer.
            if (_positionSaveTimer.IsEnabled)
            {
                _positionSaveTimer.Stop();
                SaveToolbarPosition();
            }
            // The scale timer is stopped before the flush so its tick cannot run a second save
            // afterwards.
            _lineAreaScaleSaveTimer.Stop();
            SavePendingLineAreaScales();
            // Both hooks go last: after this no WM_DPICHANGED can queue a refresh, and no
            // foreground change can queue topmost enforcement on a closing window.
            RemoveWindowMessageHook();
            RemoveForegroundHook();
        }

        /// <summary>
        /// Reapplies DPI awareness and text rendering options to the window and to every text block
        /// inside it. It runs first in the runtime DPI refresh so later measurements use the new
        /// DPI.
        /// </summary>
        private void ApplyToolbarDpiTextOptions()
        {
            DpiAwarenessHelper.ApplyDpiAwarenessToWindow(this);
            TextOptionsManager.ApplyWindowTextOptions(this);
            TextOptionsManager.ApplyToAllTextBlocks(this);
        }

        /// <summary>
        /// Calling it again does nothing. It also does nothing until _windowHandle holds a real
        /// HWND, so it must run after the handle exists. HwndSource.FromHwnd can return null, hence
        /// the null-conditional AddHook.
        /// </summary>
        private void InstallWindowMessageHook()
        {
            if (_windowMessageSource is not null || _windowHandle == IntPtr.Zero)
            {
                return;
            }

            _windowMessageSource = HwndSource.FromHwnd(_windowHandle);
            _windowMessageSource?.AddHook(OnToolbarWindowMessage);
        }

        /// <summary>
        /// Removes the same delegate that was added. Clearing the field allows
        /// InstallWindowMessageHook to hook again later.
        /// </summary>
        private void RemoveWindowMessageHook()
        {
            if (_windowMessageSource is null)
            {
                return;
            }

            _windowMessageSource.RemoveHook(OnToolbarWindowMessage);
            _windowMessageSource = null;
        }

        /// <summary>
        /// Only watches for WM_DPICHANGED. `handled` stays false and zero is returned, so WPF still
        /// processes every message, including the DPI change itself.
        /// </summary>
        private IntPtr OnToolbarWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WmDpiChanged)
            {
                QueueRuntimeDpiRefresh();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Coalesces a burst of DPI messages into one callback: the flag stays set until
        /// ProcessRuntimeDpiRefresh runs. Loaded priority is below Render, so the refresh runs
        /// after pending render-priority work. If BeginInvoke throws InvalidOperationException, the
        /// flag is cleared so a later message can queue again.
        /// </summary>
        private void QueueRuntimeDpiRefresh()
        {
            if (_isClosing || _isRuntimeDpiRefreshQueued)
            {
                return;
            }

            _isRuntimeDpiRefreshQueued = true;
            try
            {
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ProcessRuntimeDpiRefresh));
            }
            catch (InvalidOperationException)
            {
                _isRuntimeDpiRefreshQueued = false;
            }
        }

        private void ProcessRuntimeDpiRefresh()
        {
            // Cleared before the closing check, so the flag never stays stuck once the callback
            // has run.
            _isRuntimeDpiRefreshQueued = false;
            if (_isClosing)
            {
                return;
            }

            RefreshToolbarForRuntimeDpiChange();
        }

        /// <summary>
        /// The order matters. Text options are applied first so new measurements reflect the new
        /// DPI. Cached widths and tooltip placement are invalidated before the canvases are redrawn
        /// and the two-bar widths recomputed. Placement is checked last, against the size that
        /// results.
        /// </summary>
        private void RefreshToolbarForRuntimeDpiChange()
        {
            ApplyToolbarDpiTextOptions();
            InvalidateAiUsageWidthMeasurementState();
            InvalidateAiToolTipPlacementSessionCache();
            InvalidateToolbarRenderCanvases();
            RefreshAiUsageTwoBarModeWidths();
            EnsureCurrentPlacementVisibleOnPrimaryWorkArea();
        }

        /// <summary>
        /// When always-on-top is on, losing activation can let another window cover the toolbar. It
        /// marks a restore as pending and defers EnforceTopmostZOrder to Background priority, so it
        /// runs after the activation change has been processed.
        /// </summary>
        private void OnDeactivated(object? sender, System.EventArgs e)
        {
            if (!_activeSettings.AlwaysOnTop)
            {
                return;
            }

            RequestToolbarTopmostRestore();
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(EnforceTopmostZOrder));
        }

        /// <summary>
        /// Every move invalidates cached tooltip placement. During a programmatic placement,
        /// persistence is suppressed and any pending save is cancelled, so the clamped position is
        /// not written back as if the user chose it.
        /// </summary>
        private void OnLocationChanged(object? sender, System.EventArgs e)
        {
            InvalidateAiToolTipPlacementSessionCache();
            if (_suppressPositionPersistence)
            {
                _positionSaveTimer.Stop();
                return;
            }

            // 위치 저장은 이동이 끝난 후 디바운스 타이머에서 수행한다.
            _ = _positionSaveTimer.IsEnabled;
            // Stop then Start restarts the debounce interval, so a drag that fires many
            // LocationChanged events produces one save, after the last move.
            _positionSaveTimer.Stop();
            _positionSaveTimer.Start();
        }

        private void OnPositionSaveTimerTick(object? sender, System.EventArgs e)
        {
            // Stopping first makes the repeating DispatcherTimer behave as a one-shot until the
            // next move restarts it.
            _positionSaveTimer.Stop();
            SaveToolbarPosition();
        }

        private void OnLineAreaScaleSaveTimerTick(object? sender, System.EventArgs e)
        {
            _lineAreaScaleSaveTimer.Stop();
            SavePendingLineAreaScales();
        }

        /// <summary>
        /// NaN Left/Top means WPF has not placed the window, so nothing is saved. The in-memory
        /// copy is updated only when the save succeeds. A later settings change that carries the
        /// same position then compares equal in ApplyWindowBehaviorCore and does not trigger
        /// re-placement.
        /// </summary>
        private void SaveToolbarPosition()
        {
            if (double.IsNaN(Left) || double.IsNaN(Top))
            {
                return;
            }
            DebugPerfTrace.StartStopwatch();
            if (_settingsService.TrySaveToolbarPosition(Left, Top))
            {
                _activeSettings.ToolbarLeft = Left;
                _activeSettings.ToolbarTop = Top;
            }
        }

        /// <summary>
        /// May be raised off the UI thread. The diff is mapped to action flags, and when
        /// SyncActiveSettings is false nothing is applied, not even the _activeSettings copy.
        /// Dispatcher.Invoke is synchronous, so the raiser waits until the UI thread has applied
        /// the change.
        /// </summary>
        private void OnSettingsChanged(object? sender, AppSettingsChangedEventArgs e)
        {
            var actions = ToolbarWindowApplyActions.FromDiff(e.Diff);
            if (!actions.SyncActiveSettings)
            {
                return;
            }

            Dispatcher.Invoke(() => ApplySettingsChangedWindowBehavior(e.Settings, actions));
        }

        private void ApplyWindowBehavior(AppSettings settings)
        {
            // Initial application uses the Initial action set rather than a diff-derived one.
            ApplyWindowBehaviorCore(settings, ToolbarWindowApplyActions.Initial);
        }

        private void ApplySettingsChangedWindowBehavior(AppSettings settings, ToolbarWindowApplyActions actions)
        {
            ApplyWindowBehaviorCore(settings, actions);
        }

        /// <summary>
        /// Clones the incoming settings so later changes to the caller's object do not reach
        /// _activeSettings. The previous copy is kept so that position and line-area scale maps can
        /// be compared against it. Each step runs only when its action flag is set.
        /// </summary>
        private void ApplyWindowBehaviorCore(AppSettings settings, ToolbarWindowApplyActions actions)
        {
            DebugPerfTrace.StartStopwatch();
            var previousSettings = _activeSettings;
            _activeSettings = settings.Clone();
            // Nullable.Equals treats two nulls as equal and null versus a value as different, so
            // clearing a saved coordinate also counts as a position change.
            var toolbarPositionChanged = !Nullable.Equals(previousSettings.ToolbarLeft, _activeSettings.ToolbarLeft) ||
                                         !Nullable.Equals(previousSettings.ToolbarTop, _activeSettings.ToolbarTop);

            InvalidateAiToolTipPlacementSessionCache();
            if (actions.ApplyMetricPalette)
            {
                ApplyMetricPalette(_activeSettings.MetricColors);
            }

            if (actions.ApplyPerMetricAppearance)
            {
                ApplyPerMetricAppearance(_activeSettings.MetricAppearance);
            }

            // Turning the option on forces an immediate SetWindowPos through the pending-restore
            // path. Turning it off clears the pending flag, so an already-queued
            // EnforceTopmostZOrder finds nothing to do.
            if (actions.ApplyWindowTopmost)
            {
                Topmost = _activeSettings.AlwaysOnTop;
                if (_activeSettings.AlwaysOnTop)
                {
                    RequestToolbarTopmostRestore();
                    EnforceTopmostZOrder();
                }
                else
                {
                    _toolbarTopmostRestorePending = false;
                }
            }

            if (actions.ApplyMetricOrder)
            {
                ApplyMetricOrder(_activeSettings);
            }

            if (actions.ApplyDisplayModes)
            {
                ApplyDisplayModes(_activeSettings);
            }

            if (actions.UpdateClaudeSignInState)
            {
                UpdateClaudeSignInState();
            }

            if (actions.UpdateCodexSignInState)
            {
                UpdateCodexSignInState();
            }

            if (actions.UpdateTempBufferFloors)
            {
                UpdateTempBufferFloors();
            }

            // The monitor snapshot is fetched only when a later step reads it. Otherwise it stays
            // default and is never used.
            var needScaleSnapshot = actions.ApplyLineAreaScaleState || actions.ApplyMetricVisibility;
            MetricSnapshot snapshot = default;
            if (needScaleSnapshot)
            {
                snapshot = _monitorService.GetSnapshot();
            }

            var diskScaleMapChanged = false;
            var networkScaleMapChanged = false;
            var diskScaleTouchChanged = false;
            // When the incoming persisted map for a kind differs from the previous one, that
            // kind's pending writes or touches are discarded. RefreshLineAreaScaleSaveTimer then
            // re-evaluates the save timer against what remains.
            if (actions.ApplyLineAreaScaleState)
            {
                diskScaleMapChanged = !PersistedScaleMapsEqual(
                    previousSettings.PersistedDiskLineAreaScaleMBpsBySource,
                    _activeSettings.PersistedDiskLineAreaScaleMBpsBySource);
                networkScaleMapChanged = !PersistedScaleMapsEqual(
                    previousSettings.PersistedNetworkLineAreaScaleMbpsBySource,
                    _activeSettings.PersistedNetworkLineAreaScaleMbpsBySource);
                diskScaleTouchChanged = !PersistedTimestampMapsEqual(
                    previousSettings.PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource,
                    _activeSettings.PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource);
                var networkScaleTouchChanged = !PersistedTimestampMapsEqual(
                    previousSettings.PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource,
                    _activeSettings.PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource);
                if (diskScaleMapChanged)
                {
                    _pendingDiskScaleWrites.Clear();
                }
                if (networkScaleMapChanged)
                {
                    _pendingNetworkScaleWrites.Clear();
                }
                if (diskScaleTouchChanged)
                {
                    _pendingDiskScaleTouches.Clear();
                }
                if (networkScaleTouchChanged)
                {
                    _pendingNetworkScaleTouches.Clear();
                }
                RefreshLineAreaScaleSaveTimer();
                var diskScaleKeyNow = ResolveDiskLineAreaScaleKey();
                var networkScaleKeyNow = ResolveNetworkLineAreaScaleKey();
                // Persisted scales are reapplied for a kind only when its line area has no current
                // source key yet (length 0) or when the entry for the key resolved now changed.
                // Example: an edit to another disk source's entry leaves the live disk scale
                // alone.
                ApplyPersistedLineAreaScales(
                    snapshot,
                    _diskLineAreaScale.CurrentSourceKey.Length == 0 ||
                    PersistedScaleEntryChanged(
                        previousSettings.PersistedDiskLineAreaScaleMBpsBySource,
                        _activeSettings.PersistedDiskLineAreaScaleMBpsBySource,
                        diskScaleKeyNow),
                    _networkLineAreaScale.CurrentSourceKey.Length == 0 ||
                    PersistedScaleEntryChanged(
                        previousSettings.PersistedNetworkLineAreaScaleMbpsBySource,
                        _activeSettings.PersistedNetworkLineAreaScaleMbpsBySource,
                        networkScaleKeyNow));
            }
            if (actions.ApplyMetricVisibility)
            {
                ApplyMetricVisibilityIfNeeded(
                    snapshot.GpuAvailable,
                    true,
                    true);
            }

            // Re-placement happens only when the saved coordinates themselves changed, not on
            // every settings change.
            if (toolbarPositionChanged)
            {
                if (actions.ApplyDisplayModes || actions.ApplyMetricVisibility)
                {
                    // 창 폭 계산 전에 표시/숨김을 확정한다.
                    UpdateLayout();
                }

                ApplyToolbarPlacementFromActiveSettings();
            }

            // A colour change repaints at once only while the refresh timer is running. Otherwise
            // no render happens here.
            if ((actions.ApplyMetricPalette || actions.ApplyPerMetricAppearance) && _refreshTimer.IsEnabled)
            {
                RenderMetricsAfterRuntimeColorChange();
            }
        }

        /// <summary>
        /// Routes any render exception to the throttled diagnostics instead of letting it escape
        /// the settings handler.
        /// </summary>
        private void RenderMetricsAfterRuntimeColorChange()
        {
            try
            {
                RenderMetrics();
            }
            catch (Exception ex)
            {
                HandleUiRenderError(ex);
            }
        }

        /// <summary>
        /// May be called from any thread. Off the UI thread it re-posts itself at Render priority,
        /// so the queued flag is only read and written on the UI thread. Several requests made
        /// before the render runs collapse into one.
        /// </summary>
        internal void QueueImmediateMetricsRender()
        {
            if (_isClosing)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(QueueImmediateMetricsRender));
                return;
            }

            if (_isImmediateMetricsRenderQueued)
            {
                return;
            }

            _isImmediateMetricsRenderQueued = true;
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ProcessQueuedImmediateMetricsRender));
        }

        private void ProcessQueuedImmediateMetricsRender()
        {
            // Cleared before rendering, so a request made during this render queues a fresh pass
            // instead of being swallowed.
            _isImmediateMetricsRenderQueued = false;
            if (_isClosing)
            {
                return;
            }

            try
            {
                RenderMetrics();
            }
            catch (Exception ex)
            {
                HandleUiRenderError(ex);
            }
        }

        /// <summary>
        /// Cancels any pending debounced save and suppresses persistence while
        /// EnsureVisibleOnPrimaryWorkArea moves the window. OnLocationChanged therefore will not
        /// save the programmatic position. The earlier suppression value is restored in finally, so
        /// a nested call keeps an outer suppression.
        /// </summary>
        private void ApplyToolbarPlacementFromActiveSettings()
        {
            _ = _positionSaveTimer.IsEnabled;
            _positionSaveTimer.Stop();
            var wasSuppressed = _suppressPositionPersistence;
            _suppressPositionPersistence = true;
            try
            {
                EnsureVisibleOnPrimaryWorkArea();
            }
            finally
            {
                _suppressPositionPersistence = wasSuppressed;
            }
        }

        /// <summary>
        /// A saved position is used unchanged if the window fits wholly inside some monitor's
        /// working area. Otherwise the saved position is adopted and then clamped into the primary
        /// work area in DIPs. Without a saved position, the current Left/Top are clamped, and NaN
        /// or infinite values fall back to the work-area origin.
        /// </summary>
        public void EnsureVisibleOnPrimaryWorkArea()
        {
            var size = GetToolbarPlacementSize();
            var width = size.Width;
            var height = size.Height;
            if (_activeSettings.ToolbarLeft is double savedLeft &&
                _activeSettings.ToolbarTop is double savedTop &&
                !double.IsNaN(savedLeft) &&
                !double.IsNaN(savedTop) &&
                !double.IsInfinity(savedLeft) &&
                !double.IsInfinity(savedTop))
            {
                if (DoesWindowFitOnAnyMonitor(savedLeft, savedTop, width, height))
                {
                    Left = savedLeft;
                    Top = savedTop;
                    return;
                }

                Left = savedLeft;
                Top = savedTop;
            }

            var workArea = SystemParameters.WorkArea;
            if (double.IsNaN(Left) || double.IsInfinity(Left))
            {
                Left = workArea.Left;
            }
            if (double.IsNaN(Top) || double.IsInfinity(Top))
            {
                Top = workArea.Top;
            }

            // Example: a work area from 0 to 1920 and width 600 give maxLeft 1320, so Left 1800
            // clamps to 1320. With width 2000, Max(0, -80) gives 0, which pins the left edge
            // rather than producing an inverted range for Math.Clamp.
            var maxLeft = Math.Max(workArea.Left, workArea.Right - width);
            var maxTop = Math.Max(workArea.Top, workArea.Bottom - height);
            Left = Math.Clamp(Left, workArea.Left, maxLeft);
            Top = Math.Clamp(Top, workArea.Top, maxTop);
        }

        /// <summary>
        /// Used after a runtime DPI change. The current position is kept if it fits on any monitor
        /// and is otherwise clamped into the primary work area. NaN or infinite coordinates hand
        /// off to the full routine, which may restore the saved position instead.
        /// </summary>
        private void EnsureCurrentPlacementVisibleOnPrimaryWorkArea()
        {
            var size = GetToolbarPlacementSize();
            var width = size.Width;
            var height = size.Height;
            if (double.IsNaN(Left) || double.IsNaN(Top) ||
                double.IsInfinity(Left) || double.IsInfinity(Top))
            {
                EnsureVisibleOnPrimaryWorkArea();
                return;
            }

            if (DoesWindowFitOnAnyMonitor(Left, Top, width, height))
            {
                return;
            }

            var workArea = SystemParameters.WorkArea;
            var maxLeft = Math.Max(workArea.Left, workArea.Right - width);
            var maxTop = Math.Max(workArea.Top, workArea.Bottom - height);
            Left = Math.Clamp(Left, workArea.Left, maxLeft);
            Top = Math.Clamp(Top, workArea.Top, maxTop);
        }

        /// <summary>
        /// Uses the laid-out size when there is one, then the Width/Height properties (NaN when
        /// sized automatically), then an estimate from settings for width and 40 DIPs for height,
        /// so placement always has positive numbers.
        /// </summary>
        private (double Width, double Height) GetToolbarPlacementSize()
        {
            var width = ActualWidth > 0 ? ActualWidth : Width;
            var height = ActualHeight > 0 ? ActualHeight : Height;
            if (double.IsNaN(width) || width <= 0)
            {
                width = EstimateToolbarWidth(_activeSettings);
            }

            if (double.IsNaN(height) || height <= 0)
            {
                height = 40;
            }

            return (width, height);
        }

        /// <summary>
        /// Builds a monitor description for each entry in Screen.AllScreens and returns true at the
        /// first working area that fully contains the window.
        /// </summary>
        private static bool DoesWindowFitOnAnyMonitor(double left, double top, double width, double height)
        {
            var windowBoundsDips = CreateToolbarPlacementBoundsDips(left, top, width, height);
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (DoesWindowFitInMonitorWorkingAreaDips(
                        windowBoundsDips,
                        CreateToolbarPlacementMonitor(screen)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same containment test to a caller-supplied monitor list instead of the live
        /// screens.
        /// </summary>
        internal static bool DoesWindowFitInAnyMonitorWorkingAreaDips(
            double left,
            double top,
            double width,
            double height,
            IReadOnlyList<ToolbarPlacementMonitor> monitors)
        {
            var windowBounds = CreateToolbarPlacementBoundsDips(left, top, width, height);
            foreach (var monitor in monitors)
            {
                if (DoesWindowFitInMonitorWorkingAreaDips(windowBounds, monitor))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool DoesWindowFitInMonitorWorkingAreaDips(
            Rect windowBoundsDips,
            ToolbarPlacementMonitor monitor)
        {
            // The working area is in device pixels, so it is converted to DIPs with that monitor's
            // own DPI before the comparison. Rect.Contains counts a window flush with an edge as
            // fitting.
            var workingAreaDips = DpiAwarenessHelper.DevicePixelsToDips(
                monitor.WorkingAreaPx,
                monitor.Dpi);
            return workingAreaDips.Contains(windowBoundsDips);
        }

        private static Rect CreateToolbarPlacementBoundsDips(double left, double top, double width, double height)
        {
            // Rounds outward: the origin is floored, the size ceiled, with at least 1. Example:
            // left 10.6 and width 99.2 become x 10 and width 100, so a fractional edge never
            // passes the fit test on rounding alone.
            return new Rect(
                Math.Floor(left),
                Math.Floor(top),
                Math.Max(1.0, Math.Ceiling(width)),
                Math.Max(1.0, Math.Ceiling(height)));
        }

        /// <summary>
        /// The DPI is sampled at the working area's integer centre. Example: Left 1920 and Width
        /// 2560 give centreX 3200.
        /// </summary>
        private static ToolbarPlacementMonitor CreateToolbarPlacementMonitor(System.Windows.Forms.Screen screen)
        {
            var workingArea = screen.WorkingArea;
            var centerX = workingArea.Left + (workingArea.Width / 2);
            var centerY = workingArea.Top + (workingArea.Height / 2);
            return new ToolbarPlacementMonitor(workingArea, DpiAwarenessHelper.GetDpiForPoint(centerX, centerY));
        }

        /// <summary>
        /// Sums the estimated widths of the visible sections plus a fixed 3.0. Used only when the
        /// window has no usable measured or set width.
        /// </summary>
        private double EstimateToolbarWidth(AppSettings settings)
        {
            return 3.0
                + EstimateSectionWidth(settings, ToolbarMetricKey.Cpu)
                + EstimateSectionWidth(settings, ToolbarMetricKey.CpuTemp)
                + EstimateSectionWidth(settings, ToolbarMetricKey.Ram)
                + EstimateSectionWidth(settings, ToolbarMetricKey.Gpu)
                + EstimateSectionWidth(settings, ToolbarMetricKey.GpuTemp)
                + EstimateSectionWidth(settings, ToolbarMetricKey.Network)
                + EstimateSectionWidth(settings, ToolbarMetricKey.Disk)
                + EstimateSectionWidth(settings, ToolbarMetricKey.Claude)
                + EstimateSectionWidth(settings, ToolbarMetricKey.Codex);
        }

        /// <summary>
        /// Hidden sections add 0. Bar metrics and disk pick their line-area or bar-mode constant
        /// from the display mode, and network picks its own line-area constant. The AI sections
        /// take the largest of their three candidate widths, so the estimate never undersizes them.
        /// </summary>
        private double EstimateSectionWidth(AppSettings settings, ToolbarMetricKey metricKey)
        {
            if (!ToolbarMetricCatalog.IsVisible(settings, metricKey))
            {
                return 0;
            }

            return metricKey switch
            {
                ToolbarMetricKey.Cpu or ToolbarMetricKey.CpuTemp or ToolbarMetricKey.Ram or ToolbarMetricKey.Gpu or ToolbarMetricKey.GpuTemp => settings.GetDisplayMode(ToolbarMetricCatalog.ToAppSettingsKey(metricKey)) == MetricDisplayMode.LineArea ? SingleBarLineAreaSectionWidth : SingleBarSectionWidth,
                ToolbarMetricKey.Network => settings.GetDisplayMode(ToolbarMetricCatalog.ToAppSettingsKey(metricKey)) == MetricDisplayMode.LineArea ? NetworkLineAreaSectionWidth : DualTextSectionWidth,
                ToolbarMetricKey.Disk => settings.GetDisplayMode(ToolbarMetricCatalog.ToAppSettingsKey(metricKey)) == MetricDisplayMode.LineArea ? DualTextLineAreaSectionWidth : DualTextSectionWidth,
                ToolbarMetricKey.Claude or ToolbarMetricKey.Codex => Math.Max(AiUsageEstimatedVisibleTwoBarSectionWidth, Math.Max(AiUsageTwoBarSectionWidth, AiSectionWidth)),
                _ => 0
            };
        }

        /// <summary>
        /// Main timer tick. It reasserts topmost first, which only acts when a restore is pending,
        /// then renders. Exceptions are caught so one failure does not escape the tick.
        /// </summary>
        private void OnRefreshTimerTick(object? sender, System.EventArgs e)
        {
            try
            {
                if (_activeSettings.AlwaysOnTop)
                {
                    EnforceTopmostZOrder();
                }

                RenderMetrics();
            }
            catch (Exception ex)
            {
                HandleUiRenderError(ex);
            }
        }

        /// <summary>
        /// Throttles diagnostics to at most one record per 30 seconds. MinValue means nothing has
        /// been logged yet. Example: failures at 0 s, 10 s and 35 s are logged at 0 s and 35 s
        /// only.
        /// </summary>
        private void HandleUiRenderError(Exception ex)
        {
            var now = DateTime.UtcNow;
            if (_lastRenderErrorUtc == DateTime.MinValue || now - _lastRenderErrorUtc >= TimeSpan.FromSeconds(30))
            {
                RecordRenderDiagnostics("RenderFailed", ex);
                _lastRenderErrorUtc = now;
            }
        }

        private void RecordRenderDiagnostics(string code, Exception ex)
        {
            // With no sink attached the record is dropped. The message carries only the exception
            // type name.
            _diagnosticsEventSink?.Invoke(
                DiagnosticsEventLevel.Warning,
                "Toolbar",
                code,
                "UI render failed (" + ex.GetType().Name + ").");
        }

        /// <summary>
        /// Shares _lastRenderErrorUtc with HandleUiRenderError, so main and I/O render failures
        /// fall under one common 30-second window, recorded under the IoRenderFailed code.
        /// </summary>
        private void OnIoRefreshTimerTick(object? sender, System.EventArgs e)
        {
            try
            {
                RenderIoMetrics();
            }
            catch (Exception ex)
            {
                var now = DateTime.UtcNow;
                if (_lastRenderErrorUtc == DateTime.MinValue || now - _lastRenderErrorUtc >= TimeSpan.FromSeconds(30))
                {
                    RecordRenderDiagnostics("IoRenderFailed", ex);
                    _lastRenderErrorUtc = now;
                }
            }
        }

        /// <summary>
        /// Does nothing unless always-on-top is on, the window is visible, and no context menu or
        /// AI tooltip is open. A restore must also be pending. The flag stays set when SetWindowPos
        /// fails, so the next tick or foreground event retries. The handle is fetched lazily if it
        /// was not captured yet.
        /// </summary>
        private void EnforceTopmostZOrder()
        {
            if (!_activeSettings.AlwaysOnTop || !IsVisible ||
                _isContextMenuOpen ||
                _openAiToolTips.Count > 0)
            {
                return;
            }

            if (!_toolbarTopmostRestorePending)
            {
                return;
            }

            if (_windowHandle == IntPtr.Zero)
            {
                _windowHandle = new WindowInteropHelper(this).Handle;
            }

            if (_windowHandle == IntPtr.Zero)
            {
                return;
            }

            if (TryApplyToolbarTopmostWindowPos(_windowHandle))
            {
                _toolbarTopmostRestorePending = false;
            }
        }

        private void RequestToolbarTopmostRestore()
        {
            _toolbarTopmostRestorePending = true;
        }

        private bool TryApplyToolbarTopmostWindowPos(IntPtr windowHandle)
        {
            // When the override delegate is set, it fully replaces the native call and its result
            // decides whether the restore counts as done.
            if (_toolbarTopmostWindowPosOverride is not null)
            {
                return _toolbarTopmostWindowPosOverride(windowHandle);
            }

            // 일반 최상단 핫패스에서는 Activate()로 포커스를 주지 않는다.
            var succeeded = SetWindowPos(
                windowHandle,
                HwndTopmost,
                0,
                0,
                0,
                0,
                SwpNoSize | SwpNoMove | SwpNoOwnerZOrder | SwpNoActivate);
            // The flags change only the z-order: no move, no resize, no activation, and owner
            // windows are not reordered.
            if (!succeeded)
            {
                Marshal.GetLastWin32Error();
                return false;
            }

            return true;
        }

        /// <summary>
        /// The delegate is kept in a field because the native hook holds only a function pointer,
        /// and an unreferenced delegate could be garbage-collected while still hooked. Process and
        /// thread ids of 0 watch foreground changes system-wide, and out-of-context delivery calls
        /// back within this process.
        /// </summary>
        private void InstallForegroundHook()
        {
            if (_foregroundHookHandle != IntPtr.Zero)
            {
                return;
            }

            _foregroundHookCallback = OnForegroundWindowChanged;
            _foregroundHookHandle = SetWinEventHook(
                EventSystemForeground,
                EventSystemForeground,
                IntPtr.Zero,
                _foregroundHookCallback,
                0,
                0,
                WinEventOutOfContext);
            if (_foregroundHookHandle == IntPtr.Zero)
            {
                Marshal.GetLastWin32Error();
            }
        }

        /// <summary>
        /// Clears both fields even if UnhookWinEvent fails, so a later InstallForegroundHook starts
        /// fresh.
        /// </summary>
        private void RemoveForegroundHook()
        {
            if (_foregroundHookHandle == IntPtr.Zero)
            {
                return;
            }

            if (!UnhookWinEvent(_foregroundHookHandle))
            {
                Marshal.GetLastWin32Error();
            }

            _foregroundHookHandle = IntPtr.Zero;
            _foregroundHookCallback = null;
        }

        /// <summary>
        /// Called whenever any window becomes foreground. It marks a restore as pending and defers
        /// the SetWindowPos to Background priority, so it runs after the foreground switch settles
        /// rather than inside the callback.
        /// </summary>
        private void OnForegroundWindowChanged(
            IntPtr hWinEventHook,
            uint eventType,
            IntPtr hwnd,
            int idObject,
            int idChild,
            uint dwEventThread,
            uint dwmsEventTime)
        {
            if (!_activeSettings.AlwaysOnTop)
            {
                return;
            }

            RequestToolbarTopmostRestore();
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(EnforceTopmostZOrder));
        }

        private void RenderMetrics()
        {
            // One snapshot feeds every section so they show the same sample. Network and disk only
            // update their text here; their graphs are drawn by RenderIoMetrics on the I/O timer.
            // Visibility is re-evaluated last, once all values are in.
            var snapshot = _monitorService.GetSnapshot();
            RenderCpu(snapshot);
            RenderRam(snapshot);
            RenderCpuTemperature(snapshot);
            RenderGpu(snapshot);
            RenderGpuTemperature(snapshot);
            RenderNetworkText(snapshot);
            RenderDiskText(snapshot);
            RenderClaude();
            RenderCodex();
            ApplyMetricVisibilityIfNeeded(snapshot.GpuAvailable, true, false);
        }

        private void RenderIoMetrics()
        {
            var snapshot = _monitorService.GetSnapshot();
            RenderNetwork(snapshot);
            RenderDisk(snapshot);
        }

        /// <summary>
        /// Pattern shared by the metric renderers. History is sampled whether or not the UI
        /// refreshes, so line-area graphs stay continuous. When the state key changes, here the CPU
        /// mode name or the unavailable key, the history is reset. An unavailable reading shows
        /// either the line-area placeholder or "--" with the unavailable colour and an empty bar.
        /// </summary>
        private void RenderCpu(MetricSnapshot snapshot)
        {
            var shouldRefreshUi = ShouldRefreshMetricSectionUi(ToolbarMetricKey.Cpu, true);
            UpdateCpuToolTipIfVisible(snapshot, shouldRefreshUi);
            ResetMetricHistoryIfTransitioned(_cpuLineAreaState, snapshot.CpuUsageAvailable ? snapshot.ActiveCpuMode.ToString() : LineAreaUnavailableStateKey, _cpuBuffer, CpuLineArea, shouldRefreshUi);

            if (!snapshot.CpuUsageAvailable)
            {
                if (TryShowMetricLineAreaUnavailableUi(ToolbarMetricKey.Cpu, shouldRefreshUi, CpuLineArea, "--")) return;
                if (!shouldRefreshUi) return;
                CpuText.Text = "--";
                AnimateBrushColor(_cpuTextBrush, _unavailableMetricColor);
                DrawHorizontalBar(ToolbarMetricKey.Cpu, CpuBar, 0);
                return;
            }

            // Clamped to 0 to 100 before sampling. The text cast truncates, so 57.9 shows as "57%"
            // and the bar fraction is 0.579.
            var usage = Math.Clamp(snapshot.CpuUsage, 0.0f, 100.0f);
            TrackMetricHistorySample(_cpuBuffer, usage);

            var valueColor = GetBarModeValueTextColor(ToolbarMetricKey.Cpu, usage);

            if (TryDrawMetricLineAreaUi(ToolbarMetricKey.Cpu, shouldRefreshUi, CpuLineArea, _cpuBuffer, _cpuLineAreaColor)) return;
            if (!shouldRefreshUi) return;

            CpuText.Text = $"{(int)usage}%";
            AnimateBrushColor(_cpuTextBrush, valueColor);
            DrawHorizontalBar(ToolbarMetricKey.Cpu, CpuBar, usage / 100f);
        }

        private void RenderRam(MetricSnapshot snapshot)
        {
            var shouldRefreshUi = ShouldRefreshMetricSectionUi(ToolbarMetricKey.Ram, true);
            UpdateRamToolTipIfVisible(snapshot, shouldRefreshUi);
            ResetMetricHistoryIfTransitioned(
                _ramLineAreaState,
                snapshot.RamUsageAvailable ? LineAreaAvailableStateKey : LineAreaUnavailableStateKey,
                _ramBuffer,
                RamLineArea,
                shouldRefreshUi);

            if (!snapshot.RamUsageAvailable)
            {
                if (TryShowMetricLineAreaUnavailableUi(ToolbarMetricKey.Ram, shouldRefreshUi, RamLineArea, "--")) return;
                if (!shouldRefreshUi) return;
                RamText.Text = "--";
                AnimateBrushColor(_ramTextBrush, _unavailableMetricColor);
                DrawHorizontalBar(ToolbarMetricKey.Ram, RamBar, 0);
                return;
            }

            // RAM is not clamped here, and the F0 format rounds, so 57.6 shows as "58%", unlike
            // the CPU text's truncation.
            var usage = snapshot.RamUsagePercent;
            TrackMetricHistorySample(_ramBuffer, usage);

            var valueColor = GetBarModeValueTextColor(ToolbarMetricKey.Ram, usage);

            if (TryDrawMetricLineAreaUi(ToolbarMetricKey.Ram, shouldRefreshUi, RamLineArea, _ramBuffer, _ramLineAreaColor)) return;
            if (!shouldRefreshUi) return;

            RamText.Text = $"{usage:F0}%";
            AnimateBrushColor(_ramTextBrush, valueColor);
            DrawHorizontalBar(ToolbarMetricKey.Ram, RamBar, usage / 100f);
        }

        private void RenderCpuTemperature(MetricSnapshot snapshot)
        {
            var shouldRefreshUi = ShouldRefreshMetricSectionUi(ToolbarMetricKey.CpuTemp, true);
            UpdateCpuTemperatureToolTipIfVisible(snapshot, shouldRefreshUi);
            ResetMetricHistoryIfTransitioned(
                _cpuTempLineAreaState,
                snapshot.CpuTemperatureAvailable ? LineAreaAvailableStateKey : LineAreaUnavailableStateKey,
                _cpuTempBuffer,
                CpuTempLineArea,
                shouldRefreshUi);

            if (!snapshot.CpuTemperatureAvailable)
            {
                if (TryShowMetricLineAreaUnavailableUi(ToolbarMetricKey.CpuTemp, shouldRefreshUi, CpuTempLineArea, "--")) return;
                if (!shouldRefreshUi) return;
                CpuTempText.Text = "--";
                CpuTempText.ToolTip = null;
                AnimateBrushColor(_cpuTempTextBrush, _unavailableMetricColor);
                DrawHorizontalBar(ToolbarMetricKey.CpuTemp, CpuTempBar, 0);
                return;
            }

            // History stores the temperature clamped against the configured maximum. The text
            // below formats the raw snapshot value, and the bar and colour use the normalized
            // ratio.
            var cpuTemperatureC = ToolbarValueFormatting.ClampTemperatureC(
                snapshot.CpuTemperature,
                _activeSettings.MaxTemperatureScaleC);

            TrackMetricHistorySample(_cpuTempBuffer, cpuTemperatureC);

            var cpuTemperatureBarValue = ToolbarValueFormatting.NormalizeTemperatureForBar(
                cpuTemperatureC,
                _activeSettings.DisplayTemperatureInFahrenheit,
                _activeSettings.MaxTemperatureScaleC);

            // Temp 섹션은 실제 Value Text 숫자가 아니라 막대 정규화 비율로 구간색을 결정한다.
            var valueColor = GetBarModeValueTextColor(ToolbarMetricKey.CpuTemp, cpuTemperatureBarValue * 100f);

            if (TryDrawMetricLineAreaUi(ToolbarMetricKey.CpuTemp, shouldRefreshUi, CpuTempLineArea, _cpuTempBuffer, _cpuTempLineAreaColor)) return;
            if (!shouldRefreshUi) return;

            var cpuTempText = ToolbarValueFormatting.FormatTemperatureText(
                snapshot.CpuTemperature,
                _activeSettings.DisplayTemperatureInFahrenheit,
                _activeSettings.MaxTemperatureScaleC);

            CpuTempText.Text = cpuTempText;
            // Cleared on each refresh because the section-level tooltip carries the temperature
            // details.
            CpuTempText.ToolTip = null;
            AnimateBrushColor(_cpuTempTextBrush, valueColor);
            DrawHorizontalBar(ToolbarMetricKey.CpuTemp, CpuTempBar, cpuTemperatureBarValue);
        }

        private static string GetCpuTemperatureUnavailableToolTip()
        {
            return "CPU temperature unavailable.";
        }

        /// <summary>
        /// Builds tooltip text only when the section is being refreshed. An unavailable reason is
        /// passed only when no reading exists. The line-area flag is passed to the formatter so the
        /// text can match the current display mode.
        /// </summary>
        private void UpdateCpuTemperatureToolTipIfVisible(MetricSnapshot snapshot, bool shouldRefreshUi)
        {
            if (!shouldRefreshUi) return;
            var detailText = FormatTemperatureMetricToolTipText(
                "CPU Temperature",
                snapshot.CpuTemperatureAvailable,
                snapshot.CpuTemperature,
                _activeSettings.DisplayTemperatureInFahrenheit,
                _activeSettings.MaxTemperatureScaleC,
                snapshot.CpuTemperatureAvailable ? null : GetCpuTemperatureUnavailableToolTip(),
                snapshot.CpuTemperatureMetadata,
                IsLineAreaMode(ToolbarMetricKey.CpuTemp));

            SetSectionToolTip(CpuTempSection, CpuTempDetailToolTip, CpuTempTooltipText, detailText, false);
        }
    }
}
