/*
 * Connects the toolbar to a Codex usage service, refreshes the Codex section on the UI thread, and
 * lifts context menu and tooltip popup windows above other windows. SetCodexService and other
 * callers go through QueueCodexUiRefresh. It merges repeated requests under _codexUiRefreshLock
 * into one Render-priority dispatcher callback, and ProcessQueuedCodexUiRefresh runs RenderCodex.
 * Requests made before the window has loaded are saved as a pending flag instead, which
 * ConsumePendingCodexUiRefreshBeforeLoad reads and clears. The topmost helpers read WS_EX_TOPMOST
 * and call SetWindowPos with HWND_TOPMOST, unless an override delegate has been set to take the
 * place of those Win32 calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ResourceRadar.AiProviders.Codex;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingFont = System.Drawing.Font;
using DrawingPen = System.Drawing.Pen;
using DrawingPoint = System.Drawing.Point;
using ResourceRadar.Compatibility;
using ResourceRadar.Toolbar;
using ResourceRadar.Tray;

namespace ResourceRadar;

public partial class ToolbarWindow
{
    private static readonly Duration TextColorTransitionDuration = new(TimeSpan.FromMilliseconds(320));
    private static readonly IEasingFunction TextTransitionEasing = new QuadraticEase
    {
        EasingMode = EasingMode.EaseOut,
    };
    /// <summary>
    /// One static animation instance shared by every window, using the 320 ms quadratic ease-out
    /// defined above.
    /// </summary>
    private static readonly ColorAnimation SharedColorAnimation = new()
    {
        Duration = TextColorTransitionDuration,
        EasingFunction = TextTransitionEasing,
    };
    /// <summary>
    /// HWND_TOPMOST, passed to SetWindowPos as the insert-after handle so the window is placed
    /// above all non-topmost windows.
    /// </summary>
    private static readonly nint HwndTopmost = new(-1);
    private static readonly TimeSpan LineAreaScaleSaveDebounce = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LineAreaSourceWarmupDuration = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan IoRenderCadence = TimeSpan.FromMilliseconds(500);

    internal readonly record struct AiToolTipPlacementMetrics(
        double TargetTopPx,
        double TargetBottomPx,
        double PopupHeightPx,
        System.Drawing.Rectangle WorkingArea);

    internal readonly record struct ToolbarPlacementMonitor(
        System.Drawing.Rectangle WorkingAreaPx,
        ResourceRadar.Compatibility.DpiScale Dpi);

    private readonly partial record struct AiToolTipPlacementSessionCacheEntry(
        FrameworkElement PlacementTarget,
        Size PopupSize,
        Size TargetSize,
        bool PlaceBelow,
        CustomPopupPlacement[] Placements);

    /// <summary>
    /// While the window is closing, the service is only stored, with no subscription or refresh.
    /// The same instance causes only a refresh, and a new instance is rebound before the refresh.
    /// </summary>
    public void SetCodexService(CodexUsageService service)
    {
        if (_isClosing)
        {
            _codexService = service;
            return;
        }

        // Reference equality skips resubscribing when the caller passes the service that is
        // already active.
        if (ReferenceEquals(_codexService, service))
        {
            if (IsLoaded)
            {
                QueueCodexUiRefresh();
            }
            return;
        }

        _codexService = service;
        // The subscription is switched before refreshing so that RenderCodex sees snapshots from
        // the new service.
        _codexSnapshotSubscription.SetService(service);
        if (IsLoaded)
        {
            QueueCodexUiRefresh();
        }
    }

    private void QueueCodexUiRefresh()
    {
        DebugPerfTrace.StartStopwatch();

        if (_isClosing)
        {
            return;
        }

        // Off the UI thread the loaded state is not checked here; ProcessQueuedCodexUiRefresh
        // checks it again once it runs on the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            lock (_codexUiRefreshLock)
            {
                // A callback is already pending and will render the latest state, so this request
                // merges into it.
                if (_isCodexUiRefreshQueued)
                {
                    return;
                }

                _isCodexUiRefreshQueued = true;
            }

            try
            {
                _ = Dispatcher.BeginInvoke(
                    DispatcherPriority.Render,
                    (Action)ProcessQueuedCodexUiRefresh);
            }
            catch (InvalidOperationException)
            {
                // If the flag stayed true after a failed BeginInvoke, every later request would
                // return early and the section would never refresh again.
                ClearQueuedCodexUiRefresh();
            }
            return;
        }

        lock (_codexUiRefreshLock)
        {
            // Before load no callback is queued; the pending flag records the request so it can be
            // replayed once the window has loaded.
            if (!IsLoaded)
            {
                _hasPendingCodexUiRefreshBeforeLoad = true;
                return;
            }

            _hasPendingCodexUiRefreshBeforeLoad = false;

            if (_isCodexUiRefreshQueued)
            {
                return;
            }

            _isCodexUiRefreshQueued = true;
        }

        try
        {
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.Render,
                (Action)ProcessQueuedCodexUiRefresh);
        }
        catch (InvalidOperationException)
        {
            ClearQueuedCodexUiRefresh();
        }
    }

    /// <summary>
    /// Clears the queued flag under the lock before rendering, so a request that arrives while
    /// RenderCodex runs queues a new pass instead of being lost.
    /// </summary>
    private void ProcessQueuedCodexUiRefresh()
    {
        DebugPerfTrace.StartStopwatch();

        if (!Dispatcher.CheckAccess())
        {
            // Reached only when invoked off the UI thread, so the work is sent back through the
            // queue.
            QueueCodexUiRefresh();
            return;
        }

        lock (_codexUiRefreshLock)
        {
            _isCodexUiRefreshQueued = false;

            if (_isClosing)
            {
                return;
            }

            if (!IsLoaded)
            {
                _hasPendingCodexUiRefreshBeforeLoad = true;
                return;
            }

            _hasPendingCodexUiRefreshBeforeLoad = false;
        }

        try
        {
            RenderCodex();
        }
        catch (Exception ex)
        {
            // Render failures go to HandleUiRenderError instead of escaping the dispatcher
            // callback.
            HandleUiRenderError(ex);
        }
    }

    private void ClearQueuedCodexUiRefresh()
    {
        lock (_codexUiRefreshLock)
        {
            _isCodexUiRefreshQueued = false;
        }
    }

    /// <summary>
    /// Reads and resets the flag in one locked step, so a pending pre-load refresh is reported once
    /// only.
    /// </summary>
    private bool ConsumePendingCodexUiRefreshBeforeLoad()
    {
        lock (_codexUiRefreshLock)
        {
            var hadPendingRefresh = _hasPendingCodexUiRefreshBeforeLoad;
            _hasPendingCodexUiRefreshBeforeLoad = false;
            return hadPendingRefresh;
        }
    }

    /// <summary>
    /// A non-null override is used as the connection state without inspecting credentials. The
    /// sign-in panel and the bar panel are always shown one at a time.
    /// </summary>
    private void UpdateCodexSignInState(bool? isConnectedOverride = null)
    {
        var isConnected = isConnectedOverride ?? IsCodexConnected();
        CodexSignInPanel.Visibility = isConnected ? Visibility.Collapsed : Visibility.Visible;
        CodexBarPanel.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
        if (!isConnected)
        {
            // The reset tooltip is attached only while the section is visible; otherwise it is
            // disabled.
            if (CodexSection.Visibility == Visibility.Visible)
            {
                SetSectionToolTip(CodexSection, CodexResetToolTip, CodexResetTooltipText, null, false);
            }
            else
            {
                DisableSectionToolTip(CodexSection, CodexResetToolTip);
            }
        }

        // The section width is recalculated after the panel swap, because the visible panel has
        // changed.
        UpdateAiUsageTwoBarModeWidth(
            ToolbarMetricKey.Codex,
            CodexSection,
            CodexBarPanel,
            CodexSignInPanel,
            Codex5hText,
            Codex7dText);
    }

    /// <summary>
    /// Returns false without inspecting credentials when no service is set or the Codex service is
    /// disabled in settings.
    /// </summary>
    private bool IsCodexConnected()
    {
        if (_codexService is null || !_activeSettings.CodexServiceEnabled)
        {
            return false;
        }

        var credentialStatus = _codexCredentialProvider.InspectStatus();
        return CodexConnectionState.IsReady(credentialStatus);
    }

    private void OnCodexSignInClick(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the click is not also processed by handlers further up the tree.
        e.Handled = true;
        OpenCodexAiServicesSettings();
    }

    private void OnCodexSignInKeyDown(object sender, KeyEventArgs e)
    {
        // Only keys accepted by TryHandlePromptActivationKey open settings; other keys pass
        // through untouched.
        if (!TryHandlePromptActivationKey(e))
        {
            return;
        }

        OpenCodexAiServicesSettings();
    }

    private static void OpenCodexAiServicesSettings()
    {
        // Does nothing when the current application is not an App instance.
        if (Application.Current is App app)
        {
            app.OpenSettingsWindowAtCodexAiServices();
        }
    }

    private void TryPromoteContextMenuToTop(ContextMenu menu)
    {
        // Menus are promoted only in always-on-top mode and only while open, because a closed
        // popup has no live window handle.
        if (!_activeSettings.AlwaysOnTop || !menu.IsOpen)
        {
            return;
        }

        if (PresentationSource.FromVisual(menu) is not HwndSource source || source.Handle == nint.Zero)
        {
            return;
        }

        TryPromoteContextMenuWindowToTop(source.Handle);
    }

    private void TryPromoteContextMenuWindowToTop(nint windowHandle)
    {
        if (!_activeSettings.AlwaysOnTop ||
            windowHandle == nint.Zero ||
            IsContextMenuWindowTopmost(windowHandle))
        {
            return;
        }

        _ = TryApplyContextMenuTopmostWindowPos(windowHandle);
    }

    private bool IsContextMenuWindowTopmost(nint windowHandle)
    {
        // When set, the override delegate takes the place of the Win32 style read.
        if (_contextMenuTopmostStateOverride is not null)
        {
            return _contextMenuTopmostStateOverride(windowHandle);
        }

        return (GetWindowExStyle(windowHandle) & WsExTopmost) != 0;
    }

    private bool TryApplyContextMenuTopmostWindowPos(nint windowHandle)
    {
        // Only the Z order changes: position, size and activation are kept, and owner windows are
        // not reordered.
        const uint flags = SwpNoMove | SwpNoSize | SwpNoActivate | SwpNoOwnerZOrder;

        if (_contextMenuTopmostWindowPosOverride is not null)
        {
            return _contextMenuTopmostWindowPosOverride(windowHandle);
        }

        if (!SetWindowPos(windowHandle, HwndTopmost, 0, 0, 0, 0, flags))
        {
            // The Win32 error code is read and discarded; failure is reported only through the
            // false return value.
            _ = Marshal.GetLastWin32Error();
            return false;
        }

        return true;
    }

    private void TryPromoteToolTipToTop(ToolTip toolTip)
    {
        // Unlike context menus, tooltips are promoted whether or not always-on-top is enabled.
        if (!toolTip.IsOpen)
        {
            return;
        }

        if (PresentationSource.FromVisual(toolTip) is not HwndSource source || source.Handle == nint.Zero)
        {
            return;
        }

        TryPromoteToolTipWindowToTop(source.Handle);
    }

    private void TryPromoteToolTipWindowToTop(nint windowHandle)
    {
        if (windowHandle == nint.Zero || IsToolTipWindowTopmost(windowHandle))
        {
            return;
        }

        _ = TryApplyToolTipTopmostWindowPos(windowHandle);
    }

    private bool IsToolTipWindowTopmost(nint windowHandle)
    {
        if (_toolTipTopmostStateOverride is not null)
        {
            return _toolTipTopmostStateOverride(windowHandle);
        }

        return (GetWindowExStyle(windowHandle) & WsExTopmost) != 0;
    }

    private bool TryApplyToolTipTopmostWindowPos(nint windowHandle)
    {
        const uint flags = SwpNoMove | SwpNoSize | SwpNoActivate | SwpNoOwnerZOrder;

        if (_toolTipTopmostWindowPosOverride is not null)
        {
            return _toolTipTopmostWindowPosOverride(windowHandle);
        }

        if (!SetWindowPos(windowHandle, HwndTopmost, 0, 0, 0, 0, flags))
        {
            _ = Marshal.GetLastWin32Error();
            return false;
        }

        return true;
    }

    private static nint GetWindowExStyle(nint windowHandle)
    {
        // Reads the extended style through GetWindowLongPtr in a 64-bit process and GetWindowLong
        // in a 32-bit one, since 32-bit user32 does not export GetWindowLongPtr.
        return IntPtr.Size == 8
            ? GetWindowLongPtr64(windowHandle, GwlExStyle)
            : GetWindowLong32(windowHandle, GwlExStyle);
    }
}
