/*
 * Turns the active settings and each metric snapshot into what the toolbar shows. Per-metric
 * appearance settings become line-area colors, title brushes and title labels. Each section then
 * gets either a line-area graph or a dimmed placeholder, and a tooltip that depends on its display
 * mode, while the two-bar AI usage sections are sized from measured value text. Disk and network
 * line areas keep a persisted scale for each source: a source change clears their history and
 * starts a warmup, and learned floors and last-used touches are queued in dictionaries and flushed
 * together. Placeholders read _unavailableMetricColor, so ApplyMetricPalette must run before they
 * draw.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using ResourceRadar.Toolbar;

namespace ResourceRadar;

public partial class ToolbarWindow
{
    /// <summary>
    /// Never returns null. A missing MetricAppearance object, a key outside the nine cases, or a
    /// null entry each yield a new default MetricAppearanceEntry. It reads the raw settings, not a
    /// normalized copy.
    /// </summary>
    private MetricAppearanceEntry ResolveMetricAppearanceEntry(ToolbarMetricKey metricKey)
    {
        var appearance = _activeSettings.MetricAppearance ?? new PerMetricAppearanceSettings();
        var entry = metricKey switch
        {
            ToolbarMetricKey.Cpu => appearance.Cpu,
            ToolbarMetricKey.CpuTemp => appearance.CpuTemp,
            ToolbarMetricKey.Ram => appearance.Ram,
            ToolbarMetricKey.Gpu => appearance.Gpu,
            ToolbarMetricKey.GpuTemp => appearance.GpuTemp,
            ToolbarMetricKey.Network => appearance.Network,
            ToolbarMetricKey.Disk => appearance.Disk,
            ToolbarMetricKey.Claude => appearance.Claude,
            ToolbarMetricKey.Codex => appearance.Codex,
            _ => null
        };
        return entry ?? new MetricAppearanceEntry();
    }

    /// <summary>
    /// Only the unavailable color is taken from the normalized palette. If its hex fails to parse,
    /// the color falls back to gray 80,80,80, which also tints the placeholder sample and text.
    /// </summary>
    private void ApplyMetricPalette(MetricColorPaletteSettings palette)
    {
        var normalizedPalette = (palette ?? new MetricColorPaletteSettings()).CloneNormalized();
        _unavailableMetricColor = ParseHexColorOrDefault(normalizedPalette.UnavailableColorHex,
            Color.FromRgb(80, 80, 80));
    }

    /// <summary>
    /// Each line-area color has its own fallback when its hex cannot be parsed. CPU and CPU
    /// temperature default to the same cyan. Network defaults to dark green with a dark red
    /// secondary, and disk uses the same two colors swapped.
    /// </summary>
    private void ApplyPerMetricAppearance(PerMetricAppearanceSettings appearance)
    {
        var normalized = (appearance ?? new PerMetricAppearanceSettings()).CloneNormalized();
        _cpuLineAreaColor = ParseHexColorOrDefault(normalized.Cpu.LineAreaColorHex,
            Color.FromRgb(0, 200, 255));
        _cpuTempLineAreaColor = ParseHexColorOrDefault(normalized.CpuTemp.LineAreaColorHex,
            Color.FromRgb(0, 200, 255));
        _ramLineAreaColor = ParseHexColorOrDefault(normalized.Ram.LineAreaColorHex,
            Color.FromRgb(180, 120, 255));
        _gpuLineAreaColor = ParseHexColorOrDefault(normalized.Gpu.LineAreaColorHex,
            Color.FromRgb(128, 128, 128));
        _gpuTempLineAreaColor = ParseHexColorOrDefault(normalized.GpuTemp.LineAreaColorHex,
            Color.FromRgb(128, 128, 128));
        _networkLineAreaColor = ParseHexColorOrDefault(normalized.Network.LineAreaColorHex,
            Color.FromRgb(0, 100, 0));
        _networkSecondaryLineAreaColor = ParseHexColorOrDefault(normalized.Network.SecondaryLineAreaColorHex,
            Color.FromRgb(139, 0, 0));
        _diskLineAreaColor = ParseHexColorOrDefault(normalized.Disk.LineAreaColorHex,
            Color.FromRgb(139, 0, 0));
        _diskSecondaryLineAreaColor = ParseHexColorOrDefault(normalized.Disk.SecondaryLineAreaColorHex,
            Color.FromRgb(0, 100, 0));

        // Title backgrounds, font colors and names are applied for all nine metrics. Claude and
        // Codex get titles here but no line-area color.
        ApplyTitleBackground(ToolbarMetricKey.Cpu, normalized.Cpu.TitleBackgroundColorHex);
        ApplyTitleBackground(ToolbarMetricKey.CpuTemp, normalized.CpuTemp.TitleBackgroundColorHex);
        ApplyTitleBackground(ToolbarMetricKey.Ram, normalized.Ram.TitleBackgroundColorHex);
        ApplyTitleBackground(ToolbarMetricKey.Gpu, normalized.Gpu.TitleBackgroundColorHex);
        ApplyTitleBackground(ToolbarMetricKey.GpuTemp, normalized.GpuTemp.TitleBackgroundColorHex);
        ApplyTitleBackground(ToolbarMetricKey.Network, normalized.Network.TitleBackgroundColorHex);
        ApplyTitleBackground(ToolbarMetricKey.Disk, normalized.Disk.TitleBackgroundColorHex);
        ApplyTitleBackground(ToolbarMetricKey.Claude, normalized.Claude.TitleBackgroundColorHex);
        ApplyTitleBackground(ToolbarMetricKey.Codex, normalized.Codex.TitleBackgroundColorHex);
        ApplyTitleFontColor(ToolbarMetricKey.Cpu, normalized.Cpu.TitleFontColorHex);
        ApplyTitleFontColor(ToolbarMetricKey.CpuTemp, normalized.CpuTemp.TitleFontColorHex);
        ApplyTitleFontColor(ToolbarMetricKey.Ram, normalized.Ram.TitleFontColorHex);
        ApplyTitleFontColor(ToolbarMetricKey.Gpu, normalized.Gpu.TitleFontColorHex);
        ApplyTitleFontColor(ToolbarMetricKey.GpuTemp, normalized.GpuTemp.TitleFontColorHex);
        ApplyTitleFontColor(ToolbarMetricKey.Network, normalized.Network.TitleFontColorHex);
        ApplyTitleFontColor(ToolbarMetricKey.Disk, normalized.Disk.TitleFontColorHex);
        ApplyTitleFontColor(ToolbarMetricKey.Claude, normalized.Claude.TitleFontColorHex);
        ApplyTitleFontColor(ToolbarMetricKey.Codex, normalized.Codex.TitleFontColorHex);
        // An empty custom name falls back to the short label passed here. ApplyTitleName reads
        // Length directly, so it relies on normalization to supply non-null names.
        ApplyTitleName(ToolbarMetricKey.Cpu, normalized.Cpu.TitleName, "CPU");
        ApplyTitleName(ToolbarMetricKey.CpuTemp, normalized.CpuTemp.TitleName, "CTP");
        ApplyTitleName(ToolbarMetricKey.Ram, normalized.Ram.TitleName, "RAM");
        ApplyTitleName(ToolbarMetricKey.Gpu, normalized.Gpu.TitleName, "GPU");
        ApplyTitleName(ToolbarMetricKey.GpuTemp, normalized.GpuTemp.TitleName, "GTP");
        ApplyTitleName(ToolbarMetricKey.Network, normalized.Network.TitleName, "NET");
        ApplyTitleName(ToolbarMetricKey.Disk, normalized.Disk.TitleName, "DRV");
        ApplyTitleName(ToolbarMetricKey.Claude, normalized.Claude.TitleName, "CLD");
        ApplyTitleName(ToolbarMetricKey.Codex, normalized.Codex.TitleName, "CDX");
    }

    /// <summary>
    /// A key with no registered title border is skipped silently. A bad hex gives the gray 80,80,80
    /// background.
    /// </summary>
    private void ApplyTitleBackground(ToolbarMetricKey metricKey, string hexColor)
    {
        if (!_titleBorders.TryGetValue(metricKey, out var titleBorder))
        {
            return;
        }
        var color = ParseHexColorOrDefault(hexColor, Color.FromRgb(80, 80, 80));
        titleBorder.Background = new SolidColorBrush(color);
    }

    /// <summary>
    /// A key with no registered title text is skipped. A color that fails to parse falls back to
    /// white.
    /// </summary>
    private void ApplyTitleFontColor(ToolbarMetricKey metricKey, string hexColor)
    {
        if (!_titleTexts.TryGetValue(metricKey, out var titleText))
        {
            return;
        }
        var color = ParseHexColorOrDefault(hexColor, Colors.White);
        titleText.Foreground = new SolidColorBrush(color);
    }

    private void ApplyTitleName(ToolbarMetricKey key, string customName, string defaultName)
    {
        if (!_titleTexts.TryGetValue(key, out var titleText))
        {
            return;
        }
        titleText.Text = customName.Length > 0 ? customName : defaultName;
    }

    /// <summary>
    /// Both temperature buffers take the configured maximum temperature scale as their MinFloor, so
    /// CPU and GPU temperature graphs share one floor. This must be called again whenever
    /// MaxTemperatureScaleC changes.
    /// </summary>
    private void UpdateTempBufferFloors()
    {
        _cpuTempBuffer.MinFloor = _activeSettings.MaxTemperatureScaleC;
        _gpuTempBuffer.MinFloor = _activeSettings.MaxTemperatureScaleC;
    }

    /// <summary>
    /// Observe decides whether transitionKey counts as a transition. Only then are the buffer and,
    /// when refreshing, the canvas cleared, so samples recorded under the earlier key are not drawn
    /// with the new ones.
    /// </summary>
    private void ResetMetricHistoryIfTransitioned(LineAreaTransitionState transitionState, string transitionKey,
        MetricDataBuffer buffer, Canvas canvas, bool shouldRefreshUi)
    {
        if (transitionState.Observe(transitionKey))
        {
            ResetLineAreaHistory(buffer, canvas, shouldRefreshUi);
        }
    }

    private static void TrackMetricHistorySample(MetricDataBuffer buffer, float value)
    {
        buffer.Push(value);
    }

    /// <summary>
    /// Returns false only when the metric is not in line-area mode, leaving the caller to use
    /// another display. It returns true even when no redraw happens, because line-area mode still
    /// owns the section. The canvas is cleared before Draw so successive frames do not stack
    /// shapes.
    /// </summary>
    private bool TryDrawMetricLineAreaUi(ToolbarMetricKey metricKey, bool shouldRefreshUi, Canvas canvas,
        MetricDataBuffer buffer, Color lineColor)
    {
        if (!IsLineAreaMode(metricKey))
        {
            return false;
        }
        if (shouldRefreshUi)
        {
            _lineAreaRenderer.Clear(canvas);
            _lineAreaRenderer.Draw(canvas, buffer, lineColor);
        }
        return true;
    }

    /// <summary>
    /// Same mode test and return value as the draw path. Only the five single-bar metrics get the
    /// faint sample trace behind the text; Network, Disk, Claude and Codex show text alone.
    /// </summary>
    private bool TryShowMetricLineAreaUnavailableUi(ToolbarMetricKey metricKey, bool shouldRefreshUi,
        Canvas canvas, string text)
    {
        if (!IsLineAreaMode(metricKey))
        {
            return false;
        }
        if (shouldRefreshUi)
        {
            _lineAreaRenderer.Clear(canvas);
            DrawLineAreaPlaceholder(canvas, text, IsSingleBarMetric(metricKey));
        }
        return true;
    }

    /// <summary>
    /// These five are the CPU, CPU temperature, RAM, GPU and GPU temperature keys. Any other key
    /// returns false.
    /// </summary>
    private static bool IsSingleBarMetric(ToolbarMetricKey metricKey)
    {
        return metricKey == ToolbarMetricKey.Cpu
            || metricKey == ToolbarMetricKey.CpuTemp
            || metricKey == ToolbarMetricKey.Ram
            || metricKey == ToolbarMetricKey.Gpu
            || metricKey == ToolbarMetricKey.GpuTemp;
    }

    /// <summary>
    /// The buffer is always emptied, but the canvas is cleared only on refresh ticks. A skipped
    /// tick can therefore leave an old graph on screen until the next draw.
    /// </summary>
    private void ResetLineAreaHistory(MetricDataBuffer buffer, Canvas canvas, bool shouldRefreshUi)
    {
        buffer.Clear();
        if (shouldRefreshUi)
        {
            _lineAreaRenderer.Clear(canvas);
        }
    }

    /// <summary>
    /// The sample is added before the text, so the text sits above it in the canvas child order.
    /// </summary>
    private void DrawLineAreaPlaceholder(Canvas canvas, string text, bool showSample)
    {
        var (width, height) = GetLineAreaCanvasSize(canvas);
        if (showSample)
        {
            DrawLineAreaPlaceholderSample(canvas, width, height);
        }
        const double fontSize = 12;
        // Vertical centering uses a line box of 14, the font size plus 2. For the fallback height
        // 31 the top is (31 - 14) / 2 = 8.5, and Math.Max stops the top going negative on canvases
        // shorter than 14.
        var textHeight = fontSize + 2;
        var textBlock = new TextBlock
        {
            Text = text,
            Width = width,
            FontSize = fontSize,
            Foreground = new SolidColorBrush(_unavailableMetricColor),
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(textBlock, 0);
        Canvas.SetTop(textBlock, Math.Max(0, (height - textHeight) / 2));
        canvas.Children.Add(textBlock);
    }

    /// <summary>
    /// Draws a fixed decorative trace scaled to the canvas. With height 31: traceBottom = 29,
    /// traceTop = min(28, 4) = 4, and the last point sits at y = 9. The other points rise 4 to 13
    /// pixels above the bottom at set fractions of the width.
    /// </summary>
    private void DrawLineAreaPlaceholderSample(Canvas canvas, double width, double height)
    {
        const double leftPadding = 1;
        const double rightPadding = 1;
        // The Math.Max calls keep traceRight at least 2 and traceBottom at least 1 on a tiny or
        // zero-sized canvas.
        var traceRight = Math.Max(leftPadding + 1, width - rightPadding);
        var traceBottom = Math.Max(1, height - 2);
        var traceTop = Math.Min(traceBottom - 1, 4);
        var points = new PointCollection
        {
            new Point(leftPadding, traceBottom - 4),
            new Point(width * 0.18, traceBottom - 8),
            new Point(width * 0.36, traceBottom - 5),
            new Point(width * 0.54, traceBottom - 13),
            new Point(width * 0.72, traceBottom - 9),
            new Point(traceRight, traceTop + 5)
        };

        // The fill polygon starts at the bottom-left, follows the trace, and closes at the
        // bottom-right, so the area under the line is shaded.
        var areaPoints = new PointCollection { new Point(leftPadding, traceBottom) };
        foreach (var point in points)
        {
            areaPoints.Add(point);
        }
        areaPoints.Add(new Point(traceRight, traceBottom));

        // Fill alpha 22 and stroke alpha 70 both use the unavailable color, so the sample stays
        // well below the placeholder text in contrast.
        var area = new Polygon
        {
            Points = areaPoints,
            Fill = new SolidColorBrush(Color.FromArgb(
                22,
                _unavailableMetricColor.R,
                _unavailableMetricColor.G,
                _unavailableMetricColor.B)),
            IsHitTestVisible = false,
            SnapsToDevicePixels = true
        };
        var trace = new Polyline
        {
            Points = points,
            Stroke = new SolidColorBrush(Color.FromArgb(
                70,
                _unavailableMetricColor.R,
                _unavailableMetricColor.G,
                _unavailableMetricColor.B)),
            StrokeThickness = 1.1,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true
        };
        canvas.Children.Add(area);
        canvas.Children.Add(trace);
    }

    /// <summary>
    /// Canvas.Width is NaN when it was never set explicitly. Such a size, or a non-positive one,
    /// falls back to SingleBarSectionWidth wide and 31 high.
    /// </summary>
    private static (double Width, double Height) GetLineAreaCanvasSize(Canvas canvas)
    {
        var width = canvas.Width;
        var height = canvas.Height;
        if (double.IsNaN(width) || width <= 0)
        {
            width = SingleBarSectionWidth;
        }
        if (double.IsNaN(height) || height <= 0)
        {
            height = 31;
        }
        return (width, height);
    }

    /// <summary>
    /// Tooltips change only on refresh ticks. Outside line-area mode the section gets null instead
    /// of CPU detail text.
    /// </summary>
    private void UpdateCpuToolTipIfVisible(MetricSnapshot snapshot, bool shouldRefreshUi)
    {
        if (!shouldRefreshUi)
        {
            return;
        }
        if (!IsLineAreaMode(ToolbarMetricKey.Cpu))
        {
            SetSectionToolTip(CpuSection, CpuDetailToolTip, CpuTooltipText, null);
            return;
        }
        SetSectionToolTip(CpuSection, CpuDetailToolTip, CpuTooltipText,
            GetCpuToolTipText(snapshot.CpuUsageAvailable, snapshot.CpuUsage));
    }

    private void UpdateRamToolTipIfVisible(MetricSnapshot snapshot, bool shouldRefreshUi)
    {
        if (!shouldRefreshUi)
        {
            return;
        }
        if (!IsLineAreaMode(ToolbarMetricKey.Ram))
        {
            SetSectionToolTip(RamSection, RamDetailToolTip, RamTooltipText, null);
            return;
        }
        SetSectionToolTip(RamSection, RamDetailToolTip, RamTooltipText,
            GetRamToolTipText(snapshot.RamUsageAvailable, snapshot.RamUsagePercent));
    }

    /// <summary>
    /// Three cases. With the source prompt visible the tooltip is null; in line-area mode it
    /// includes usage; otherwise it uses the overload without usage.
    /// </summary>
    private void UpdateGpuToolTipIfVisible(MetricSnapshot snapshot, bool shouldRefreshUi, bool sourcePromptVisible = false)
    {
        if (!shouldRefreshUi)
        {
            return;
        }
        var toolTip = !sourcePromptVisible && IsLineAreaMode(ToolbarMetricKey.Gpu)
            ? GetGpuToolTipText(snapshot.GpuAvailable, snapshot.GpuUsage, snapshot.SelectedGpu)
            : sourcePromptVisible
                ? null
                : GetGpuToolTipText(snapshot.GpuAvailable, snapshot.SelectedGpu);
        SetSectionToolTip(GpuSection, GpuDetailToolTip, GpuTooltipText, toolTip);
    }

    /// <summary>
    /// The two branches differ only in includeValueWhenAvailableWithoutMetadata. It is true in
    /// line-area mode and false otherwise.
    /// </summary>
    private void UpdateGpuTemperatureToolTipIfVisible(MetricSnapshot snapshot, bool shouldRefreshUi)
    {
        if (!shouldRefreshUi)
        {
            return;
        }
        var toolTip = IsLineAreaMode(ToolbarMetricKey.GpuTemp)
            ? GetGpuTemperatureToolTipText(snapshot.GpuTemperatureAvailable, snapshot.GpuTemperature,
                _activeSettings.DisplayTemperatureInFahrenheit, (float)_activeSettings.MaxTemperatureScaleC,
                snapshot.GpuTemperatureUnavailableReason, snapshot.GpuTemperatureMetadata,
                includeValueWhenAvailableWithoutMetadata: true)
            : GetGpuTemperatureToolTipText(snapshot.GpuTemperatureAvailable, snapshot.GpuTemperature,
                _activeSettings.DisplayTemperatureInFahrenheit, (float)_activeSettings.MaxTemperatureScaleC,
                snapshot.GpuTemperatureUnavailableReason, snapshot.GpuTemperatureMetadata,
                includeValueWhenAvailableWithoutMetadata: false);
        SetSectionToolTip(GpuTempSection, GpuTempDetailToolTip, GpuTempTooltipText, toolTip);
    }

    /// <summary>
    /// Network detail text is set only in line-area mode with no source prompt; every other case
    /// passes null.
    /// </summary>
    private void UpdateNetworkToolTipIfVisible(MetricSnapshot snapshot, bool shouldRefreshUi,
        bool sourcePromptVisible = false)
    {
        if (!shouldRefreshUi)
        {
            return;
        }
        var toolTip = !sourcePromptVisible && IsLineAreaMode(ToolbarMetricKey.Network)
            ? GetNetworkLineAreaToolTipText(snapshot.NetDownMbps, snapshot.NetDownAvailable,
                snapshot.NetUpMbps, snapshot.NetUpAvailable)
            : null;
        SetSectionToolTip(NetworkSection, NetworkDetailToolTip, NetworkTooltipText, toolTip);
    }

    /// <summary>
    /// Same rule as network. Write comes first as the primary value and read second.
    /// </summary>
    private void UpdateDiskToolTipIfVisible(MetricSnapshot snapshot, bool shouldRefreshUi,
        bool sourcePromptVisible = false)
    {
        if (!shouldRefreshUi)
        {
            return;
        }
        var toolTip = !sourcePromptVisible && IsLineAreaMode(ToolbarMetricKey.Disk)
            ? GetDiskLineAreaToolTipText(snapshot.DiskWriteMBps, snapshot.DiskWriteAvailable,
                snapshot.DiskReadMBps, snapshot.DiskReadAvailable)
            : null;
        SetSectionToolTip(DiskSection, DiskDetailToolTip, DiskTooltipText, toolTip);
    }

    /// <summary>
    /// Keeps the two AI usage value columns equally wide and no wider than
    /// AiUsageValueTextMaxWidth. Two-bar mode counts as visible only when the bar panel is visible
    /// and the alternate panel is absent or hidden.
    /// </summary>
    private void UpdateAiUsageTwoBarModeWidth(ToolbarMetricKey metricKey, Border section,
        StackPanel twoBarPanel, FrameworkElement alternatePanel, TextBlock primaryValueText,
        TextBlock secondaryValueText, bool force = false)
    {
        var twoBarModeVisible = twoBarPanel.Visibility == Visibility.Visible
            && (alternatePanel == null || alternatePanel.Visibility != Visibility.Visible);
        // A hidden section and the non-two-bar case both drop the cached sample, so the section is
        // measured again when it returns. The non-two-bar case also restores the fixed widths.
        if (section.Visibility != Visibility.Visible)
        {
            _aiUsageTwoBarWidthMeasureSamples.Remove(metricKey);
            return;
        }
        if (!twoBarModeVisible)
        {
            _aiUsageTwoBarWidthMeasureSamples.Remove(metricKey);
            primaryValueText.Width = AiUsageValueTextMaxWidth;
            secondaryValueText.Width = AiUsageValueTextMaxWidth;
            section.Width = AiUsageTwoBarSectionWidth;
            return;
        }

        // The combined sample string is the cache key. The text is not measured again when the
        // sample is unchanged and the section is already auto-sized (Width NaN), unless force is
        // set.
        var measureSample = AiUsageLayoutSizing.GetMeasureSample(primaryValueText.Text, secondaryValueText.Text);
        if (!force
            && _aiUsageTwoBarWidthMeasureSamples.TryGetValue(metricKey, out var cachedSample)
            && string.Equals(cachedSample, measureSample, StringComparison.Ordinal)
            && double.IsNaN(section.Width))
        {
            return;
        }

        // Both texts get the same capped width so the columns line up. Setting the section Width
        // to NaN lets it size to its content.
        var measuredWidth = Math.Min(AiUsageValueTextMaxWidth,
            _aiUsageTextWidthMeasurer.Measure(measureSample, primaryValueText));
        primaryValueText.Width = measuredWidth;
        secondaryValueText.Width = measuredWidth;
        section.Width = double.NaN;
        _aiUsageTwoBarWidthMeasureSamples[metricKey] = measureSample;
    }

    /// <summary>
    /// Clears both the per-metric samples and the measurer's cache, so the next update measures
    /// again from scratch.
    /// </summary>
    private void InvalidateAiUsageWidthMeasurementState()
    {
        _aiUsageTwoBarWidthMeasureSamples.Clear();
        _aiUsageTextWidthMeasurer.Clear();
    }

    /// <summary>
    /// force bypasses the cached-sample check, so both sections are measured again even when their
    /// text is unchanged.
    /// </summary>
    private void RefreshAiUsageTwoBarModeWidths()
    {
        UpdateAiUsageTwoBarModeWidth(ToolbarMetricKey.Claude, ClaudeSection, ClaudeBarPanel, ClaudeSignInPanel,
            Claude5hText, Claude7dText, force: true);
        UpdateAiUsageTwoBarModeWidth(ToolbarMetricKey.Codex, CodexSection, CodexBarPanel, CodexSignInPanel,
            Codex5hText, Codex7dText, force: true);
    }

    /// <summary>
    /// SetSource returning true means the scale source changed or was force-reloaded. That clears
    /// the matching histories and render scale and starts a warmup window. A last-used touch is
    /// queued only when that metric is shown in line-area mode.
    /// </summary>
    private void ApplyPersistedLineAreaScales(MetricSnapshot snapshot, bool forceDiskReload = false,
        bool forceNetworkReload = false)
    {
        var diskScaleReloaded = EnsureDiskLineAreaScale(forceDiskReload);
        if (diskScaleReloaded)
        {
            ClearDiskLineAreaBuffers();
            BeginDiskLineAreaWarmup();
            LineAreaScaleDiagnostics.Log($"Disk source -> '{_diskLineAreaScale.CurrentSourceKey}', scale={_diskLineAreaScale.CurrentScale:F2}");
        }

        var networkScaleReloaded = EnsureNetworkLineAreaScale(snapshot, forceNetworkReload);
        if (networkScaleReloaded)
        {
            ClearNetworkLineAreaBuffers();
            BeginNetworkLineAreaWarmup();
            LineAreaScaleDiagnostics.Log($"Network source -> '{_networkLineAreaScale.CurrentSourceKey}', scale={_networkLineAreaScale.CurrentScale:F2}, adapter='{snapshot.NetAdapter}'");
        }

        if (diskScaleReloaded && IsLineAreaMode(ToolbarMetricKey.Disk))
        {
            QueueLineAreaScaleTouch(_pendingDiskScaleTouches, _diskLineAreaScale);
        }
        if (networkScaleReloaded && IsLineAreaMode(ToolbarMetricKey.Network))
        {
            QueueLineAreaScaleTouch(_pendingNetworkScaleTouches, _networkLineAreaScale);
        }
    }

    /// <summary>
    /// The key comes from the configured disk instance. Any stored scales for that key come from
    /// PersistedDiskLineAreaScaleMBpsBySource.
    /// </summary>
    private bool EnsureDiskLineAreaScale(bool forceReload = false)
    {
        return _diskLineAreaScale.SetSource(ResolveDiskLineAreaScaleKey(),
            _activeSettings.PersistedDiskLineAreaScaleMBpsBySource, forceReload);
    }

    /// <summary>
    /// The key comes from the configured network adapter. Stored scales come from
    /// PersistedNetworkLineAreaScaleMbpsBySource.
    /// </summary>
    private bool EnsureNetworkLineAreaScale(MetricSnapshot snapshot, bool forceReload = false)
    {
        return _networkLineAreaScale.SetSource(ResolveNetworkLineAreaScaleKey(),
            _activeSettings.PersistedNetworkLineAreaScaleMbpsBySource, forceReload);
    }

    /// <summary>
    /// The render scale is reset along with both buffers, so new data is not drawn at the previous
    /// source's scale.
    /// </summary>
    private void ClearDiskLineAreaBuffers()
    {
        _diskReadBuffer.Clear();
        _diskWriteBuffer.Clear();
        _diskLineAreaRenderScale.Reset();
    }

    private void ClearNetworkLineAreaBuffers()
    {
        _netDownBuffer.Clear();
        _netUpBuffer.Clear();
        _networkLineAreaRenderScale.Reset();
    }

    /// <summary>
    /// Both series are normalized with the same renderScale, so primary and secondary share one
    /// vertical axis. The output goes into the two reusable history fields.
    /// </summary>
    private void BuildIoRenderHistories(MetricDataBuffer primaryBuffer, MetricDataBuffer secondaryBuffer,
        float renderScale)
    {
        IoLineAreaRenderHistoryBuilder.BuildNormalizedHistory(primaryBuffer, renderScale,
            _ioPrimaryRenderHistory);
        IoLineAreaRenderHistoryBuilder.BuildNormalizedHistory(secondaryBuffer, renderScale,
            _ioSecondaryRenderHistory);
    }

    /// <summary>
    /// The warmup window runs from now to now plus LineAreaSourceWarmupDuration. The pending flag
    /// lets completion be logged exactly once.
    /// </summary>
    private void BeginDiskLineAreaWarmup()
    {
        _diskLineAreaWarmupStartedUtc = DateTime.UtcNow;
        _diskLineAreaWarmupUntilUtc = _diskLineAreaWarmupStartedUtc + LineAreaSourceWarmupDuration;
        _isDiskLineAreaWarmupPending = true;
        LineAreaScaleDiagnostics.Log($"Disk warmup until {_diskLineAreaWarmupUntilUtc:O}");
    }

    private void BeginNetworkLineAreaWarmup()
    {
        _networkLineAreaWarmupStartedUtc = DateTime.UtcNow;
        _networkLineAreaWarmupUntilUtc = _networkLineAreaWarmupStartedUtc + LineAreaSourceWarmupDuration;
        _isNetworkLineAreaWarmupPending = true;
        LineAreaScaleDiagnostics.Log($"Network warmup until {_networkLineAreaWarmupUntilUtc:O}");
    }

    /// <summary>
    /// This has a side effect. The first call after the window ends clears the pending flag and
    /// logs the elapsed time. Math.Max keeps that value from going negative if the clock moved
    /// backwards.
    /// </summary>
    private bool IsDiskLineAreaWarmupActive()
    {
        var active = DateTime.UtcNow < _diskLineAreaWarmupUntilUtc;
        if (!active && _isDiskLineAreaWarmupPending)
        {
            _isDiskLineAreaWarmupPending = false;
            LineAreaScaleDiagnostics.Log($"Disk warmup completed elapsedMs={(long)Math.Max(0, (DateTime.UtcNow - _diskLineAreaWarmupStartedUtc).TotalMilliseconds)}");
        }
        return active;
    }

    /// <summary>
    /// Network counterpart of the disk check, with the same one-time completion logging.
    /// </summary>
    private bool IsNetworkLineAreaWarmupActive()
    {
        var active = DateTime.UtcNow < _networkLineAreaWarmupUntilUtc;
        if (!active && _isNetworkLineAreaWarmupPending)
        {
            _isNetworkLineAreaWarmupPending = false;
            LineAreaScaleDiagnostics.Log($"Network warmup completed elapsedMs={(long)Math.Max(0, (DateTime.UtcNow - _networkLineAreaWarmupStartedUtc).TotalMilliseconds)}");
        }
        return active;
    }

    private string ResolveDiskLineAreaScaleKey()
    {
        return LineAreaScaleSourceKey.GetDiskKey(_monitorService.GetConfiguredDiskInstance());
    }

    private string ResolveNetworkLineAreaScaleKey()
    {
        return LineAreaScaleSourceKey.GetNetworkKey(_monitorService.GetConfiguredNetworkAdapter());
    }

    /// <summary>
    /// An empty source key is skipped. Because the dictionary is keyed by source, repeated queues
    /// for one source keep only the latest learned floor before a flush.
    /// </summary>
    private void QueueLineAreaScalePersistence(Dictionary<string, float> pendingWrites,
        PersistedLineAreaScaleController controller)
    {
        if (controller.CurrentSourceKey.Length == 0)
        {
            return;
        }

        pendingWrites[controller.CurrentSourceKey] = controller.LearnedFloor;
        LineAreaScaleDiagnostics.Log($"Queue learned floor write '{controller.CurrentSourceKey}'={controller.LearnedFloor:F2}");
        RefreshLineAreaScaleSaveTimer();
    }

    /// <summary>
    /// Records the current Unix time in seconds as the source's last-used touch, through the store
    /// helper, and then refreshes the save timer.
    /// </summary>
    private void QueueLineAreaScaleTouch(Dictionary<string, long> pendingTouches,
        PersistedLineAreaScaleController controller)
    {
        if (controller.CurrentSourceKey.Length == 0)
        {
            return;
        }

        PersistedLineAreaScaleStore.QueueLastUsedTouch(pendingTouches, controller.CurrentSourceKey,
            PersistedLineAreaScaleStore.GetCurrentUnixTimeSeconds());
        LineAreaScaleDiagnostics.Log($"Queue touch '{controller.CurrentSourceKey}'");
        RefreshLineAreaScaleSaveTimer();
    }

    /// <summary>
    /// Flushes all four pending collections in one save. It returns at once when all four are
    /// empty.
    /// </summary>
    private void SavePendingLineAreaScales()
    {
        if (_pendingDiskScaleWrites.Count == 0
            && _pendingNetworkScaleWrites.Count == 0
            && _pendingDiskScaleTouches.Count == 0
            && _pendingNetworkScaleTouches.Count == 0)
        {
            return;
        }
        // The stopwatch runs only with diagnostics enabled; otherwise the logged elapsed time is
        // 0.
        var flushTimer = LineAreaScaleDiagnostics.IsEnabled ? System.Diagnostics.Stopwatch.StartNew() : null;

        var saveResult = _settingsService.TrySaveLineAreaScalePersistence(
            new PersistedLineAreaScaleUpdate(_pendingDiskScaleWrites, _pendingNetworkScaleWrites,
                _pendingDiskScaleTouches, _pendingNetworkScaleTouches,
                _diskLineAreaScale.CurrentSourceKey, _networkLineAreaScale.CurrentSourceKey));
        // Pending entries are cleared when the save changed nothing or succeeded. When it changed
        // something but failed, they are kept for a later flush. Active persistence state is
        // synced only after a successful save.
        if (!saveResult.Changed || saveResult.Saved)
        {
            if (saveResult.Saved)
            {
                SyncActiveLineAreaPersistenceState();
            }
            ClearPendingLineAreaScales();
        }

        LineAreaScaleDiagnostics.Log($"Flush pending line-area scales: changed={saveResult.Changed}, saved={saveResult.Saved}, diskScales={_settingsService.Current.PersistedDiskLineAreaScaleMBpsBySource.Count}, networkScales={_settingsService.Current.PersistedNetworkLineAreaScaleMbpsBySource.Count}, elapsedMs={flushTimer?.ElapsedMilliseconds ?? 0}");
        // The save timer is refreshed after every flush attempt, whether the pending entries were
        // cleared or kept.
        RefreshLineAreaScaleSaveTimer();
    }
}
