/*
 * Builds tooltip text for temperature readings and drives toolbar tooltips by hand from hover and
 * visibility events, placing each one above or below its target from screen-pixel metrics.
 * Placement results are cached per tooltip and cleared whenever a tooltip opens or closes. Opening
 * and closing these tooltips also keeps the window's always-on-top ordering in step, using the set
 * of open tooltips. The rest lays out the metric sections: it reorders the panel, sets section
 * visibility, trims the last visible section's right margin, draws bars and picks value colors
 * from the per-metric palette.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ResourceRadar.Hardware;
using ResourceRadar.Security;
using ResourceRadar.Toolbar;
using WinForms = System.Windows.Forms;

namespace ResourceRadar;

public partial class ToolbarWindow : Window
{
    /// <summary>
    /// Returns null when no sensor was accepted, so AppendOptionalDetail leaves the value line
    /// alone. Otherwise it returns two lines, source then confidence, joined with
    /// Environment.NewLine.
    /// </summary>
    private static string FormatTemperatureMetadataToolTipDetail(TemperatureMetadata metadata)
    {
        if (!metadata.HasAcceptedSensor)
        {
            return null;
        }

        var lines = new List<string>
        {
            "Source: " + FormatTemperatureSource(metadata),
            $"Confidence: {metadata.Confidence}"
        };
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Drops the sensor name when it is blank, or when it repeats the domain label after spaces and
    /// hyphens are removed and case is ignored. Example: domain CpuPackage gives "CPU package"; a
    /// sensor named "CPU-Package" compares as "CPUPackage" against "CPUpackage", so only "CPU
    /// package" is shown; a sensor named "Tctl" gives "CPU package: Tctl".
    /// </summary>
    private static string FormatTemperatureSource(TemperatureMetadata metadata)
    {
        var categoryLabel = FormatTemperaturePhysicalDomain(metadata.PhysicalDomain);
        var buttonSensorName = NormalizeTemperatureSourceSensorName(metadata.SensorName);
        if (buttonSensorName.Length == 0
            || string.Equals(
                NormalizeTemperatureSourceComparisonText(categoryLabel),
                NormalizeTemperatureSourceComparisonText(buttonSensorName),
                StringComparison.OrdinalIgnoreCase))
        {
            return categoryLabel;
        }

        return categoryLabel + ": " + buttonSensorName;
    }

    private static string FormatTemperaturePhysicalDomain(HardwareTemperaturePhysicalDomain physicalDomain)
    {
        // Any domain without a label here falls back to its enum member name.
        return physicalDomain switch
        {
            HardwareTemperaturePhysicalDomain.CpuPackage => "CPU package",
            HardwareTemperaturePhysicalDomain.CpuDie => "CPU die",
            HardwareTemperaturePhysicalDomain.CpuCore => "CPU core",
            HardwareTemperaturePhysicalDomain.CpuCoreMax => "CPU core max",
            HardwareTemperaturePhysicalDomain.CpuMotherboardFallback => "CPU motherboard fallback",
            HardwareTemperaturePhysicalDomain.GpuCore => "GPU core",
            HardwareTemperaturePhysicalDomain.GpuGlobal => "GPU global",
            HardwareTemperaturePhysicalDomain.GpuEdge => "GPU edge",
            HardwareTemperaturePhysicalDomain.GpuHotspot => "GPU hotspot",
            HardwareTemperaturePhysicalDomain.GpuJunction => "GPU junction",
            HardwareTemperaturePhysicalDomain.GpuMemory => "GPU memory",
            HardwareTemperaturePhysicalDomain.GpuVrm => "GPU VRM",
            HardwareTemperaturePhysicalDomain.GpuBoard => "GPU board",
            HardwareTemperaturePhysicalDomain.GpuPower => "GPU power",
            HardwareTemperaturePhysicalDomain.GpuFan => "GPU fan",
            HardwareTemperaturePhysicalDomain.GpuLoad => "GPU load",
            HardwareTemperaturePhysicalDomain.GpuClock => "GPU clock",
            _ => physicalDomain.ToString()
        };
    }

    /// <summary>
    /// Null, empty and whitespace-only names all become empty, so the caller's single Length check
    /// covers every blank case.
    /// </summary>
    private static string NormalizeTemperatureSourceSensorName(string value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim();

    /// <summary>
    /// Only ordinary spaces and hyphens are removed; tabs and other characters still count in the
    /// comparison.
    /// </summary>
    private static string NormalizeTemperatureSourceComparisonText(string value) =>
        value.Replace(" ", string.Empty, StringComparison.Ordinal)
             .Replace("-", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// A null or whitespace-only detail returns the value line unchanged; otherwise the detail goes
    /// on its own line below it.
    /// </summary>
    private static string AppendOptionalDetail(string valueLine, string? detailText = null)
    {
        return string.IsNullOrWhiteSpace(detailText)
            ? valueLine
            : string.Join(Environment.NewLine, valueLine, detailText);
    }

    /// <summary>
    /// Registers the pair in _toolbarToolTipByTarget so the hover handlers can find the tooltip
    /// from the target, and starts the Tag at the "above" value until a placement is computed. The
    /// ToolTipService flag set false on the target is also a condition checked in
    /// ApplyToolbarToolTipOpenState, so hover opens the tooltip only once that flag is true again.
    /// </summary>
    private void ConfigureAiResetToolTip(FrameworkElement placementTarget, ToolTip toolTip)
    {
        _toolbarToolTipByTarget[placementTarget] = toolTip;
        toolTip.Placement = PlacementMode.Custom;
        toolTip.PlacementTarget = placementTarget;
        toolTip.Tag = AiToolTipPlacementAboveTag;
        // The lambda captures the target and the tooltip, so each placement request can reach that
        // tooltip's cache entry.
        toolTip.CustomPopupPlacementCallback = (popupSize, targetSize, _) =>
            GetAiResetToolTipPlacement(placementTarget, toolTip, popupSize, targetSize);
        toolTip.Opened += OnAiResetToolTipOpened;
        toolTip.Closed += OnAiResetToolTipClosed;
        placementTarget.MouseEnter += OnToolbarToolTipTargetMouseEnter;
        placementTarget.MouseLeave += OnToolbarToolTipTargetMouseLeave;
        placementTarget.IsVisibleChanged += OnToolbarToolTipTargetIsVisibleChanged;
        ToolTipService.SetIsEnabled(placementTarget, false);
    }

    /// <summary>
    /// Closes every other registered tooltip first, so hovering a new target never leaves a
    /// previous toolbar tooltip open.
    /// </summary>
    private void OnToolbarToolTipTargetMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement placementTarget
            || !_toolbarToolTipByTarget.TryGetValue(placementTarget, out var toolTip))
        {
            return;
        }

        CloseToolbarToolTipsExcept(toolTip);
        ApplyToolbarToolTipOpenState(placementTarget, toolTip, isTargetHovered: true);
    }

    private void OnToolbarToolTipTargetMouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement placementTarget
            || !_toolbarToolTipByTarget.TryGetValue(placementTarget, out var toolTip))
        {
            return;
        }

        ApplyToolbarToolTipOpenState(placementTarget, toolTip, isTargetHovered: false);
    }

    /// <summary>
    /// Reacts only when the target becomes hidden. Becoming visible again does not reopen the
    /// tooltip; the next mouse enter does.
    /// </summary>
    private void OnToolbarToolTipTargetIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not FrameworkElement placementTarget
            || !_toolbarToolTipByTarget.TryGetValue(placementTarget, out var toolTip)
            || placementTarget.IsVisible)
        {
            return;
        }

        ApplyToolbarToolTipOpenState(placementTarget, toolTip, isTargetHovered: false);
    }

    /// <summary>
    /// PlacementTarget may not be a FrameworkElement; the cast then gives null, and
    /// ApplyToolbarToolTipOpenState takes its closing branch.
    /// </summary>
    private void CloseToolbarToolTipsExcept(ToolTip activeToolTip)
    {
        foreach (var toolTip in _toolbarToolTipByTarget.Values)
        {
            if (!ReferenceEquals(toolTip, activeToolTip))
            {
                ApplyToolbarToolTipOpenState(toolTip.PlacementTarget as FrameworkElement, toolTip, isTargetHovered: false);
            }
        }
    }

    /// <summary>
    /// Opens only when all five checks pass: a non-null target that is hovered and visible, the
    /// ToolTipService flag enabled on the target, and the tooltip itself enabled. Any failed check
    /// closes it. IsOpen is written only when it differs from the wanted state.
    /// </summary>
    private static void ApplyToolbarToolTipOpenState(
        FrameworkElement placementTarget,
        ToolTip toolTip,
        bool isTargetHovered)
    {
        if (placementTarget is not null
            && isTargetHovered
            && placementTarget.IsVisible
            && ToolTipService.GetIsEnabled(placementTarget)
            && toolTip.IsEnabled)
        {
            if (!toolTip.IsOpen)
            {
                toolTip.IsOpen = true;
            }

            return;
        }

        if (toolTip.IsOpen)
        {
            toolTip.IsOpen = false;
        }
    }

    /// <summary>
    /// A cache hit reuses the stored placement and still refreshes the Tag, which is set on every
    /// path. On a miss it resolves pixel metrics, picks a side and builds the offsets. It caches
    /// only when the metrics resolved, so a failure such as an unloaded target is tried again on
    /// the next call.
    /// </summary>
    private CustomPopupPlacement[] GetAiResetToolTipPlacement(
        FrameworkElement placementTarget,
        ToolTip toolTip,
        Size popupSize,
        Size targetSize)
    {
        if (TryGetCachedAiToolTipPlacement(toolTip, placementTarget, popupSize, targetSize, out var cachedPlacement))
        {
            toolTip.Tag = cachedPlacement.PlaceBelow
                ? AiToolTipPlacementBelowTag
                : AiToolTipPlacementAboveTag;
            return cachedPlacement.Placements;
        }

        var metricsResolved = TryGetAiToolTipPlacementMetrics(
            placementTarget,
            popupSize,
            out var targetTopPx,
            out var targetBottomPx,
            out var popupHeightPx,
            out var workingArea);
        // When metrics could not be resolved, the tooltip defaults to the above side.
        var placeBelow = metricsResolved
            && ShouldPlaceAiToolTipBelow(targetTopPx, targetBottomPx, popupHeightPx, workingArea);

        toolTip.Tag = placeBelow ? AiToolTipPlacementBelowTag : AiToolTipPlacementAboveTag;
        var placements = CreateAiToolTipPlacement(popupSize, targetSize, placeBelow);
        if (metricsResolved)
        {
            CacheAiToolTipPlacement(
                toolTip,
                placementTarget,
                popupSize,
                targetSize,
                placeBelow,
                placements);
        }

        return placements;
    }

    /// <summary>
    /// Goes below only when the popup does not fit above but fits below; any fit above wins. When
    /// neither side fits, the larger space wins and ties go above. Example: working area 0 to 1040,
    /// target 10 to 50, popup 120: above has 10, below has 990, so it goes below. Spaces are
    /// clamped at zero, so a target edge outside the area counts as no room.
    /// </summary>
    internal static bool ShouldPlaceAiToolTipBelow(
        double targetTopPx,
        double targetBottomPx,
        double popupHeightPx,
        System.Drawing.Rectangle workingArea)
    {
        var spaceAboveTargetPx = Math.Max(0, targetTopPx - workingArea.Top);
        var spaceBelowTargetPx = Math.Max(0, workingArea.Bottom - targetBottomPx);
        var fitsAbove = popupHeightPx <= spaceAboveTargetPx;
        var fitsBelow = popupHeightPx <= spaceBelowTargetPx;

        if (!fitsAbove && fitsBelow)
        {
            return true;
        }
        if (fitsAbove)
        {
            return false;
        }

        return spaceBelowTargetPx > spaceAboveTargetPx;
    }

    /// <summary>
    /// Centers the popup horizontally: a 100-wide target and a 200-wide popup give an offset of
    /// -50. Below starts at the target's height; above uses minus the popup height, so the popup's
    /// bottom edge meets the target's top. Only one placement is offered.
    /// </summary>
    private static CustomPopupPlacement[] CreateAiToolTipPlacement(Size popupSize, Size targetSize, bool placeBelow)
    {
        var horizontalOffset = (targetSize.Width - popupSize.Width) / 2;
        var verticalOffset = placeBelow ? targetSize.Height : -popupSize.Height;
        return
        [
            new CustomPopupPlacement(new Point(horizontalOffset, verticalOffset), PopupPrimaryAxis.Horizontal)
        ];
    }

    /// <summary>
    /// A hit needs the same target reference and exactly equal popup and target sizes, so any
    /// resize forces a fresh computation. On a miss the out value is reset to default.
    /// </summary>
    private bool TryGetCachedAiToolTipPlacement(
        ToolTip toolTip,
        FrameworkElement placementTarget,
        Size popupSize,
        Size targetSize,
        out AiToolTipPlacementSessionCacheEntry cachedPlacement)
    {
        if (_aiToolTipPlacementSessionCache.TryGetValue(toolTip, out cachedPlacement)
            && ReferenceEquals(cachedPlacement.PlacementTarget, placementTarget)
            && cachedPlacement.PopupSize == popupSize
            && cachedPlacement.TargetSize == targetSize)
        {
            return true;
        }

        cachedPlacement = default;
        return false;
    }

    private void CacheAiToolTipPlacement(
        ToolTip toolTip,
        FrameworkElement placementTarget,
        Size popupSize,
        Size targetSize,
        bool placeBelow,
        CustomPopupPlacement[] placements)
    {
        // Overwrites any earlier entry for this tooltip, keeping one entry per tooltip.
        _aiToolTipPlacementSessionCache[toolTip] = new AiToolTipPlacementSessionCacheEntry(
            placementTarget,
            popupSize,
            targetSize,
            placeBelow,
            placements);
    }

    private void InvalidateAiToolTipPlacementSessionCache()
    {
        // Drops every cached placement so each tooltip recomputes on its next placement request.
        _aiToolTipPlacementSessionCache.Clear();
    }

    private void InvalidateAiToolTipPlacementSessionCache(ToolTip toolTip)
    {
        // Removing an absent tooltip is harmless, so the open and close handlers call this
        // unconditionally.
        _aiToolTipPlacementSessionCache.Remove(toolTip);
    }

    private bool TryGetAiToolTipPlacementMetrics(
        FrameworkElement placementTarget,
        Size popupSize,
        out double targetTopPx,
        out double targetBottomPx,
        out double popupHeightPx,
        out System.Drawing.Rectangle workingArea)
    {
        // The outputs are zeroed first, so every failing return leaves defined values.
        targetTopPx = 0;
        targetBottomPx = 0;
        popupHeightPx = 0;
        workingArea = System.Drawing.Rectangle.Empty;

        // When set, the override replaces the whole pixel computation, and a null result counts as
        // failure.
        if (_aiToolTipPlacementMetricsOverride is not null)
        {
            var metrics = _aiToolTipPlacementMetricsOverride(placementTarget, popupSize);
            if (metrics is not { } resolvedMetrics)
            {
                return false;
            }

            targetTopPx = resolvedMetrics.TargetTopPx;
            targetBottomPx = resolvedMetrics.TargetBottomPx;
            popupHeightPx = resolvedMetrics.PopupHeightPx;
            workingArea = resolvedMetrics.WorkingArea;
            return true;
        }

        if (!placementTarget.IsLoaded)
        {
            return false;
        }

        // The window handle is fetched lazily and kept in _windowHandle; it stays zero until the
        // window exists, so a later call tries again.
        if (_windowHandle == IntPtr.Zero)
        {
            _windowHandle = new WindowInteropHelper(this).Handle;
        }

        if (_windowHandle == IntPtr.Zero || !GetWindowRect(_windowHandle, out var windowRect))
        {
            return false;
        }

        if (PresentationSource.FromVisual(placementTarget) is not HwndSource hwndSource
            || hwndSource.CompositionTarget is null)
        {
            return false;
        }

        GeneralTransform targetTransform;
        try
        {
            // TransformToAncestor throws InvalidOperationException when the target is not a
            // descendant of this window, which is treated as a failed lookup.
            targetTransform = placementTarget.TransformToAncestor(this);
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        // Converts the target's corners from device-independent units relative to this window into
        // screen pixels: window rectangle origin plus offset times the DPI scale. Example: window
        // top 800, target top 4 units, scale 1.5 gives 806 px. The popup height is scaled by the
        // same vertical factor.
        var targetSize = placementTarget.RenderSize;
        var targetTopLeft = targetTransform.Transform(new Point(0, 0));
        var targetBottomRight = targetTransform.Transform(new Point(targetSize.Width, targetSize.Height));
        var dpiTransform = hwndSource.CompositionTarget.TransformToDevice;
        var targetLeftPx = windowRect.Left + (targetTopLeft.X * dpiTransform.M11);
        var targetRightPx = windowRect.Left + (targetBottomRight.X * dpiTransform.M11);
        targetTopPx = windowRect.Top + (targetTopLeft.Y * dpiTransform.M22);
        targetBottomPx = windowRect.Top + (targetBottomRight.Y * dpiTransform.M22);
        popupHeightPx = popupSize.Height * dpiTransform.M22;

        // The monitor is chosen from the target's rounded center point, and its working area is
        // used as the space the popup must fit into.
        var targetCenterX = (int)Math.Round((targetLeftPx + targetRightPx) / 2.0);
        var targetCenterY = (int)Math.Round((targetTopPx + targetBottomPx) / 2.0);
        workingArea = WinForms.Screen.FromPoint(new System.Drawing.Point(targetCenterX, targetCenterY)).WorkingArea;
        return true;
    }

    /// <summary>
    /// Dropping the cache entry on open makes each showing start from a fresh placement. With
    /// always-on-top, promotion is queued at Send priority so it runs right after this handler.
    /// </summary>
    private void OnAiResetToolTipOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ToolTip toolTip)
        {
            return;
        }

        InvalidateAiToolTipPlacementSessionCache(toolTip);
        _openAiToolTips.Add(toolTip);
        if (_activeSettings.AlwaysOnTop)
        {
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Send,
                new Action(() => TryPromoteToolTipToTop(toolTip)));
        }
    }

    /// <summary>
    /// Only when the last tracked tooltip closes in always-on-top mode does it request the topmost
    /// restore and queue EnforceTopmostZOrder at Background priority, after pending higher-priority
    /// work.
    /// </summary>
    private void OnAiResetToolTipClosed(object sender, RoutedEventArgs e)
    {
        if (sender is not ToolTip toolTip)
        {
            return;
        }

        InvalidateAiToolTipPlacementSessionCache(toolTip);
        _openAiToolTips.Remove(toolTip);
        if (_activeSettings.AlwaysOnTop && _openAiToolTips.Count == 0)
        {
            RequestToolbarTopmostRestore();
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(EnforceTopmostZOrder));
        }
    }

    /// <summary>
    /// Setting Handled cancels the built-in opening when the section's ToolTipService flag or the
    /// tooltip itself is disabled.
    /// </summary>
    private void OnClaudeSectionToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (!ShouldOpenAiSectionToolTip(ClaudeSection, ClaudeResetToolTip))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Nothing happens while the window is closing or before it is loaded. Calls from other threads
    /// re-post themselves to the UI thread at Render priority, and an InvalidOperationException
    /// from that post is ignored.
    /// </summary>
    private void RequestClaudeUiRefresh()
    {
        if (_isClosing)
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RequestClaudeUiRefresh));
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        if (!IsLoaded)
        {
            return;
        }

        // Render failures are logged at most once per 30 seconds, and the rest are swallowed.
        // Example: failures at 0 s, 10 s and 31 s are logged at 0 s and 31 s only.
        try
        {
            RenderClaude();
        }
        catch (Exception ex)
        {
            var now = DateTime.UtcNow;
            if (_lastRenderErrorUtc == DateTime.MinValue || now - _lastRenderErrorUtc >= TimeSpan.FromSeconds(30))
            {
                RecordRenderDiagnostics("ClaudeRenderFailed", ex);
                _lastRenderErrorUtc = now;
            }
        }
    }

    private void OnCodexSectionToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (!ShouldOpenAiSectionToolTip(CodexSection, CodexResetToolTip))
        {
            e.Handled = true;
        }
    }

    private static bool ShouldOpenAiSectionToolTip(FrameworkElement section, ToolTip toolTip)
    {
        return ToolTipService.GetIsEnabled(section)
            && toolTip.IsEnabled;
    }

    /// <summary>
    /// Not connected when the service is missing or disabled in settings. With no credential
    /// provider it counts as connected; otherwise only a status kind of ClaudeCodeTokenValid
    /// counts.
    /// </summary>
    private bool IsClaudeConnected()
    {
        if (_claudeService is null || !_activeSettings.ClaudeServiceEnabled)
        {
            return false;
        }

        if (_claudeCredentialProvider is null)
        {
            return true;
        }

        return _claudeCredentialProvider.InspectStatus().Kind == ClaudeCredentialStatusKind.ClaudeCodeTokenValid;
    }

    /// <summary>
    /// Skips the work when visibility was applied before and both availability flags match the last
    /// applied values. Changes to _activeSettings alone do not pass this check, but force bypasses
    /// it.
    /// </summary>
    private void ApplyMetricVisibilityIfNeeded(bool gpuAvailable, bool cpuTempAvailable, bool force = false)
    {
        if (!force
            && _hasAppliedMetricVisibility
            && _lastAppliedGpuAvailability == gpuAvailable
            && _lastAppliedCpuTempAvailability == cpuTempAvailable)
        {
            return;
        }

        ApplyMetricVisibility(_activeSettings, gpuAvailable, cpuTempAvailable);
        _lastAppliedGpuAvailability = gpuAvailable;
        _lastAppliedCpuTempAvailability = cpuTempAvailable;
        _hasAppliedMetricVisibility = true;
    }

    /// <summary>
    /// Moves sections into the normalized order in place. targetIndex counts sections already
    /// placed, and keys with no registered section or no panel entry are skipped without advancing
    /// it. Example: panel [A,B,C] with order [C,A,B]: C moves from 2 to 0, giving [C,A,B]; A and B
    /// are then already at 1 and 2.
    /// </summary>
    private void ApplyMetricOrder(AppSettings settings)
    {
        var orderedKeys = ToolbarMetricCatalog.NormalizeMetricOrder(settings.MetricBoxOrder);
        var targetIndex = 0;
        foreach (var key in orderedKeys)
        {
            if (!_metricSections.TryGetValue(key, out var section))
            {
                continue;
            }

            var currentIndex = MetricsPanel.Children.IndexOf(section);
            if (currentIndex < 0)
            {
                continue;
            }

            if (currentIndex == targetIndex)
            {
                targetIndex++;
                continue;
            }

            MetricsPanel.Children.RemoveAt(currentIndex);
            MetricsPanel.Children.Insert(targetIndex, section);
            targetIndex++;
        }
    }

    /// <summary>
    /// Each section follows the catalog's visibility setting; the CPU temperature section also
    /// needs cpuTempAvailable. The margin is adjusted last because these changes can move which
    /// section is last visible.
    /// </summary>
    private void ApplyMetricVisibility(AppSettings settings, bool gpuAvailable, bool cpuTempAvailable)
    {
        CpuSection.Visibility = ToolbarMetricCatalog.IsVisible(settings, ToolbarMetricKey.Cpu)
            ? Visibility.Visible
            : Visibility.Collapsed;
        CpuTempSection.Visibility = ToolbarMetricCatalog.IsVisible(settings, ToolbarMetricKey.CpuTemp) && cpuTempAvailable
            ? Visibility.Visible
            : Visibility.Collapsed;
        RamSection.Visibility = ToolbarMetricCatalog.IsVisible(settings, ToolbarMetricKey.Ram)
            ? Visibility.Visible
            : Visibility.Collapsed;
        NetworkSection.Visibility = ToolbarMetricCatalog.IsVisible(settings, ToolbarMetricKey.Network)
            ? Visibility.Visible
            : Visibility.Collapsed;
        DiskSection.Visibility = ToolbarMetricCatalog.IsVisible(settings, ToolbarMetricKey.Disk)
            ? Visibility.Visible
            : Visibility.Collapsed;
        GpuSection.Visibility = ToolbarMetricCatalog.IsVisible(settings, ToolbarMetricKey.Gpu)
            ? Visibility.Visible
            : Visibility.Collapsed;
        GpuTempSection.Visibility = ToolbarMetricCatalog.IsVisible(settings, ToolbarMetricKey.GpuTemp)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ClaudeSection.Visibility = ToolbarMetricCatalog.IsVisible(settings, ToolbarMetricKey.Claude)
            ? Visibility.Visible
            : Visibility.Collapsed;
        CodexSection.Visibility = ToolbarMetricCatalog.IsVisible(settings, ToolbarMetricKey.Codex)
            ? Visibility.Visible
            : Visibility.Collapsed;
        AdjustLastVisibleSectionRightMargin();
    }

    /// <summary>
    /// True only when the section is available, configured visible, registered and currently
    /// Visible, so hidden sections skip UI refresh work.
    /// </summary>
    private bool ShouldRefreshMetricSectionUi(ToolbarMetricKey metricKey, bool sectionAvailable = true)
    {
        return sectionAvailable
            && ToolbarMetricCatalog.IsVisible(_activeSettings, metricKey)
            && _metricSections.TryGetValue(metricKey, out var section)
            && section.Visibility == Visibility.Visible;
    }

    /// <summary>
    /// Scans from the end for the last visible Border. When that changes, the previous section's
    /// right margin is set to 0 and the new one's to -1. An unchanged result returns early, so
    /// margins are touched only on change.
    /// </summary>
    private void AdjustLastVisibleSectionRightMargin()
    {
        Border? lastVisibleSection = null;
        for (var index = MetricsPanel.Children.Count - 1; index >= 0; index--)
        {
            if (MetricsPanel.Children[index] is Border section && section.Visibility == Visibility.Visible)
            {
                lastVisibleSection = section;
                break;
            }
        }

        if (ReferenceEquals(lastVisibleSection, _lastVisibleSectionForMarginAdjust))
        {
            return;
        }

        if (_lastVisibleSectionForMarginAdjust is not null)
        {
            var previousMargin = _lastVisibleSectionForMarginAdjust.Margin;
            _lastVisibleSectionForMarginAdjust.Margin = new Thickness(
                previousMargin.Left,
                previousMargin.Top,
                0,
                previousMargin.Bottom);
        }

        _lastVisibleSectionForMarginAdjust = lastVisibleSection;
        if (_lastVisibleSectionForMarginAdjust is not null)
        {
            var margin = _lastVisibleSectionForMarginAdjust.Margin;
            _lastVisibleSectionForMarginAdjust.Margin = new Thickness(
                margin.Left,
                margin.Top,
                -1,
                margin.Bottom);
        }
    }

    private void DrawHorizontalBar(ToolbarMetricKey metricKey, Canvas canvas, float percent)
    {
        _barRenderer.Draw(canvas, percent, ResolveMetricColorPalette(metricKey));
    }

    private void DrawHorizontalBarWithActiveColor(ToolbarMetricKey metricKey, Canvas canvas, float percent, Color activeColor)
    {
        _barRenderer.Draw(canvas, percent, ResolveMetricColorPalette(metricKey), activeColor);
    }

    private static float RoundPercentForBarModeDisplay(float value)
    {
        // NaN and infinities show as 0. Other values are rounded and clamped to 0 to 100: 99.6
        // gives 100 and -3 gives 0. MathF.Round rounds halves to even, so 2.5 gives 2.
        if (!float.IsFinite(value))
        {
            return 0f;
        }

        return Math.Clamp(MathF.Round(value), 0f, 100f);
    }

    /// <summary>
    /// Forces measure, arrange and render again on every bar and line-area canvas.
    /// </summary>
    private void InvalidateToolbarRenderCanvases()
    {
        InvalidateToolbarRenderCanvas(CpuBar);
        InvalidateToolbarRenderCanvas(CpuTempBar);
        InvalidateToolbarRenderCanvas(RamBar);
        InvalidateToolbarRenderCanvas(GpuBar);
        InvalidateToolbarRenderCanvas(GpuTempBar);
        InvalidateToolbarRenderCanvas(Claude5hBar);
        InvalidateToolbarRenderCanvas(Claude7dBar);
        InvalidateToolbarRenderCanvas(Codex5hBar);
        InvalidateToolbarRenderCanvas(Codex7dBar);
        InvalidateToolbarRenderCanvas(CpuLineArea);
        InvalidateToolbarRenderCanvas(CpuTempLineArea);
        InvalidateToolbarRenderCanvas(RamLineArea);
        InvalidateToolbarRenderCanvas(GpuLineArea);
        InvalidateToolbarRenderCanvas(GpuTempLineArea);
        InvalidateToolbarRenderCanvas(NetworkLineArea);
        InvalidateToolbarRenderCanvas(DiskLineArea);
    }

    /// <summary>
    /// All three invalidations are issued so layout and drawing both run again, not only the
    /// visual.
    /// </summary>
    private static void InvalidateToolbarRenderCanvas(Canvas canvas)
    {
        canvas.InvalidateMeasure();
        canvas.InvalidateArrange();
        canvas.InvalidateVisual();
    }

    /// <summary>
    /// An equal color returns early so a running animation is not restarted. The shared animation's
    /// To is changed before each BeginAnimation, so it always carries the latest target.
    /// </summary>
    private static void AnimateBrushColor(SolidColorBrush brush, Color targetColor)
    {
        var currentColor = brush.Color;
        if (currentColor == targetColor)
        {
            return;
        }

        SharedColorAnimation.To = targetColor;
        brush.BeginAnimation(SolidColorBrush.ColorProperty, SharedColorAnimation);
    }

    private Color GetSpeedValueColor(ToolbarMetricKey metricKey, float value)
    {
        return GetSpeedValueColor(value, ResolveMetricColorPalette(metricKey));
    }

    /// <summary>
    /// A null palette is replaced by a default one, and a normalized copy is used. Bands: below 10
    /// gives low, below SpeedOrangeThreshold gives medium, below SpeedRedThreshold gives orange,
    /// anything else gives high. Each hex falls back to a fixed color. NaN fails every comparison
    /// and gets the high color.
    /// </summary>
    internal static Color GetSpeedValueColor(float value, MetricColorPaletteSettings? palette)
    {
        var safePalette = (palette ?? new MetricColorPaletteSettings()).CloneNormalized();
        if (value < 10f)
        {
            return ParseHexColorOrDefault(safePalette.LowColorHex, Color.FromRgb(0, 255, 100));
        }

        if (value < SpeedOrangeThreshold)
        {
            return ParseHexColorOrDefault(safePalette.MediumColorHex, Color.FromRgb(255, 220, 0));
        }

        if (value < SpeedRedThreshold)
        {
            return ParseHexColorOrDefault(safePalette.OrangeColorHex, Color.FromRgb(255, 140, 0));
        }

        return ParseHexColorOrDefault(safePalette.HighColorHex, Color.FromRgb(255, 60, 60));
    }

    private Color GetBarModeValueTextColor(ToolbarMetricKey metricKey, float value)
    {
        return GetBarModeValueTextColor(value, ResolveMetricColorPalette(metricKey));
    }

    /// <summary>
    /// Divides the percent by 100 for the renderer, so 75 becomes 0.75. This overload passes no
    /// palette.
    /// </summary>
    internal static Color GetBarModeValueTextColor(float value)
    {
        return HorizontalBarRenderer.ResolveValueTextColor(value / 100f, null);
    }

    internal static Color GetBarModeValueTextColor(float value, MetricColorPaletteSettings? palette)
    {
        return HorizontalBarRenderer.ResolveValueTextColor(value / 100f, palette);
    }

    /// <summary>
    /// The palette comes from the metric's appearance entry, resolved against the shared metric
    /// color settings.
    /// </summary>
    private MetricColorPaletteSettings ResolveMetricColorPalette(ToolbarMetricKey metricKey)
    {
        return ResolveMetricAppearanceEntry(metricKey).ResolveMetricColorPalette(_activeSettings.MetricColors);
    }
}
