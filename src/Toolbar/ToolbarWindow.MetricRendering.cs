/*
 * Turns each metric snapshot into the toolbar sections for GPU usage, GPU temperature, network,
 * disk and the Claude and Codex usage windows, and builds the matching tooltip strings. Each
 * hardware Render method computes the throttle flag once and feeds history buffers before it
 * checks that flag, so samples keep accumulating on passes where drawing is skipped. It then
 * either draws a line-area graph or falls back to text plus a horizontal bar. Network and disk
 * share one line-area renderer and a pair of render-history buffers, and they queue scale
 * persistence and touches instead of writing them inline. SetSectionToolTip caches the last text
 * in the TextBlock's Tag and renders "Label: value" lines with a bold label.
 */
using System.Drawing;
using System.Windows;
using ResourceRadar.AiProviders.Claude;
using ResourceRadar.AiProviders.Codex;
using ResourceRadar.Hardware;
using ResourceRadar.Toolbar;
using Controls = System.Windows.Controls;
using Documents = System.Windows.Documents;
using Media = System.Windows.Media;

namespace ResourceRadar;

public partial class ToolbarWindow
{
    /// <summary>
    /// GPU history is still sampled on throttled passes, because the early returns on
    /// shouldApplyVisualUpdate come only after TrackMetricHistorySample. On those passes only the
    /// drawing is skipped.
    /// </summary>
    private void RenderGpu(MetricSnapshot snapshot)
    {
        // Evaluated once and passed to every helper below, so tooltip, history reset and drawing
        // all agree on whether this pass touches visuals.
        bool shouldApplyVisualUpdate = ShouldRefreshMetricSectionUi(ToolbarMetricKey.Gpu);

        // While the source prompt is shown, only the tooltip is refreshed. Unlike the temperature
        // path, the history state is left as it was.
        if (GpuPromptPanel.Visibility == Visibility.Visible)
        {
            UpdateGpuToolTipIfVisible(snapshot, shouldApplyVisualUpdate, sourcePromptVisible: true);
            return;
        }

        // Runs before the tooltip update and before TrackMetricHistorySample. Any history reset
        // caused by an availability change therefore lands before this pass's sample is added, not
        // after it.
        ResetMetricHistoryIfTransitioned(
            _gpuLineAreaState,
            snapshot.GpuAvailable ? LineAreaAvailableStateKey : LineAreaUnavailableStateKey,
            _gpuBuffer,
            GpuLineArea,
            shouldApplyVisualUpdate);
        UpdateGpuToolTipIfVisible(snapshot, shouldApplyVisualUpdate, sourcePromptVisible: false);

        if (!snapshot.GpuAvailable)
        {
            // A true result means line-area mode handled the unavailable display, so the bar path
            // is skipped. Otherwise the section is in bar mode and falls through.
            if (TryShowMetricLineAreaUnavailableUi(ToolbarMetricKey.Gpu, shouldApplyVisualUpdate, GpuLineArea, "--"))
            {
                return;
            }

            if (!shouldApplyVisualUpdate)
            {
                return;
            }

            // In bar mode, unavailable shows "--" in the unavailable colour with an empty bar.
            GpuText.Text = "--";
            AnimateBrushColor(_gpuTextBrush, _unavailableMetricColor);
            DrawHorizontalBar(ToolbarMetricKey.Gpu, GpuBar, 0);
            return;
        }

        float gpuUsage = snapshot.GpuUsage;
        // The rounded value drives text, colour and bar length so all three agree. History gets
        // the raw usage on the next line.
        float barValueUsage = RoundPercentForBarModeDisplay(gpuUsage);
        TrackMetricHistorySample(_gpuBuffer, gpuUsage);
        Media.Color displayedValueColor = GetBarModeValueTextColor(ToolbarMetricKey.Gpu, barValueUsage);
        if (TryDrawMetricLineAreaUi(
                ToolbarMetricKey.Gpu,
                shouldApplyVisualUpdate,
                GpuLineArea,
                _gpuBuffer,
                _gpuLineAreaColor))
        {
            return;
        }

        if (!shouldApplyVisualUpdate)
        {
            return;
        }

        // Bar fill is the rounded percent as a fraction: 42 shows "42%" and fills 0.42 of the bar.
        GpuText.Text = $"{barValueUsage:F0}%";
        AnimateBrushColor(_gpuTextBrush, displayedValueColor);
        DrawHorizontalBar(ToolbarMetricKey.Gpu, GpuBar, barValueUsage / 100f);
    }

    /// <summary>
    /// Unlike RenderGpu, a visible prompt here also pushes the history state to unavailable. When
    /// the prompt later hides and data is available, the state changes and history starts over.
    /// </summary>
    private void RenderGpuTemperature(MetricSnapshot snapshot)
    {
        bool shouldApplyVisualUpdate = ShouldRefreshMetricSectionUi(ToolbarMetricKey.GpuTemp);

        if (GpuTempPromptPanel.Visibility == Visibility.Visible)
        {
            // Uses the unavailable key regardless of snapshot.GpuTemperatureAvailable, since no
            // samples are tracked while the prompt is up.
            ResetMetricHistoryIfTransitioned(
                _gpuTempLineAreaState,
                LineAreaUnavailableStateKey,
                _gpuTempBuffer,
                GpuTempLineArea,
                shouldApplyVisualUpdate);
            UpdateGpuTemperatureToolTipIfVisible(snapshot, shouldApplyVisualUpdate);
            return;
        }

        ResetMetricHistoryIfTransitioned(
            _gpuTempLineAreaState,
            snapshot.GpuTemperatureAvailable ? LineAreaAvailableStateKey : LineAreaUnavailableStateKey,
            _gpuTempBuffer,
            GpuTempLineArea,
            shouldApplyVisualUpdate);
        UpdateGpuTemperatureToolTipIfVisible(snapshot, shouldApplyVisualUpdate);

        if (!snapshot.GpuTemperatureAvailable)
        {
            if (TryShowMetricLineAreaUnavailableUi(ToolbarMetricKey.GpuTemp, shouldApplyVisualUpdate, GpuTempLineArea, "--"))
            {
                return;
            }

            if (!shouldApplyVisualUpdate)
            {
                return;
            }

            GpuTempText.Text = "--";
            AnimateBrushColor(_gpuTempTextBrush, _unavailableMetricColor);
            DrawHorizontalBar(ToolbarMetricKey.GpuTemp, GpuTempBar, 0);
            return;
        }

        // History stores the value returned by ClampTemperatureC with the configured maximum, not
        // the raw reading. The graph and the bar share that bound.
        float clampedTemperatureC = ToolbarValueFormatting.ClampTemperatureC(
            snapshot.GpuTemperature,
            _activeSettings.MaxTemperatureScaleC);
        TrackMetricHistorySample(_gpuTempBuffer, clampedTemperatureC);
        // The result is treated as a 0–1 fraction. It goes straight to DrawHorizontalBar and is
        // multiplied by 100 for the colour lookup, so 0.65 becomes 65.
        float barValueTemp = ToolbarValueFormatting.NormalizeTemperatureForBar(
            clampedTemperatureC,
            _activeSettings.DisplayTemperatureInFahrenheit,
            _activeSettings.MaxTemperatureScaleC);
        Media.Color displayedValueColor = GetBarModeValueTextColor(ToolbarMetricKey.GpuTemp, barValueTemp * 100f);
        if (TryDrawMetricLineAreaUi(
                ToolbarMetricKey.GpuTemp,
                shouldApplyVisualUpdate,
                GpuTempLineArea,
                _gpuTempBuffer,
                _gpuTempLineAreaColor))
        {
            return;
        }

        if (!shouldApplyVisualUpdate)
        {
            return;
        }

        // The text is formatted from the raw snapshot temperature, with the maximum and the unit
        // flag passed through, rather than from the clamped value used for history.
        string tempText = ToolbarValueFormatting.FormatTemperatureText(
            snapshot.GpuTemperature,
            _activeSettings.DisplayTemperatureInFahrenheit,
            _activeSettings.MaxTemperatureScaleC);
        GpuTempText.Text = tempText;
        AnimateBrushColor(_gpuTempTextBrush, displayedValueColor);
        DrawHorizontalBar(ToolbarMetricKey.GpuTemp, GpuTempBar, barValueTemp);
    }

    /// <summary>
    /// Drives the dual download/upload graph. In text mode it only feeds the buffers, and
    /// RenderNetworkText paints the numbers.
    /// </summary>
    private void RenderNetwork(MetricSnapshot snapshot)
    {
        bool shouldApplyVisualUpdate = ShouldRefreshMetricSectionUi(ToolbarMetricKey.Network);

        if (ShouldShowSourcePrompt(ToolbarMetricKey.Network))
        {
            UpdateNetworkToolTipIfVisible(snapshot, shouldApplyVisualUpdate, sourcePromptVisible: true);
            return;
        }

        // A true result means the scale's source changed; the snapshot is passed so the adapter
        // can be taken into account.
        bool scaleReset = EnsureNetworkLineAreaScale(snapshot);
        if (scaleReset)
        {
            // Clear first, then start warmup. While warmup is active in line-area mode, no samples
            // are pushed, so the old source's samples are dropped.
            ClearNetworkLineAreaBuffers();
            BeginNetworkLineAreaWarmup();
            LineAreaScaleDiagnostics.Log(
                $"Network source -> '{_networkLineAreaScale.CurrentSourceKey}', scale={_networkLineAreaScale.CurrentScale:F2}, adapter='{snapshot.NetAdapter}'");
        }

        float down = snapshot.NetDownMbps;
        float up = snapshot.NetUpMbps;
        // Both directions must be available. If either is missing, both buffers are cleared below
        // so the two series stay aligned.
        bool hasBothValues = snapshot.NetDownAvailable && snapshot.NetUpAvailable;
        bool isLineAreaMode = IsLineAreaMode(ToolbarMetricKey.Network);
        // Warmup only suppresses samples in line-area mode. In text mode samples are always
        // pushed.
        bool warmupActive = isLineAreaMode && IsNetworkLineAreaWarmupActive();
        UpdateNetworkToolTipIfVisible(snapshot, shouldApplyVisualUpdate, sourcePromptVisible: false);
        // The bool from TryShowMetricLineAreaUnavailableUi is ignored because the unavailable text
        // for bar mode is handled by RenderNetworkText.
        if (!hasBothValues)
        {
            ClearNetworkLineAreaBuffers();
            TryShowMetricLineAreaUnavailableUi(ToolbarMetricKey.Network, shouldApplyVisualUpdate, NetworkLineArea, "--");
            return;
        }

        // Buffers are fed in both modes, so switching to line-area mode starts with existing
        // history.
        if (!warmupActive)
        {
            _netDownBuffer.Push(down);
            _netUpBuffer.Push(up);
        }

        // Scale touch, scale observation and drawing apply only to line-area mode.
        if (!isLineAreaMode)
        {
            return;
        }

        // The touch is queued only on the pass that reset the scale, and only after the mode
        // check, so text mode never queues one.
        if (scaleReset)
        {
            QueueLineAreaScaleTouch(_pendingNetworkScaleTouches, _networkLineAreaScale);
        }

        // When Observe returns true, a persistence write is queued for later rather than written
        // during rendering.
        if (_networkLineAreaScale.Observe(down, up))
        {
            QueueLineAreaScalePersistence(_pendingNetworkScaleWrites, _networkLineAreaScale);
        }

        // Scale observation above runs even on throttled passes, so the scale keeps learning from
        // every sample.
        if (!shouldApplyVisualUpdate)
        {
            return;
        }

        // Combines the persisted scale, both buffers, the 10f argument and the previous render
        // scale in _networkLineAreaRenderScale. Disk uses the same resolver.
        float renderScale = IoLineAreaRenderScaleResolver.Resolve(
            _networkLineAreaScale.CurrentScale,
            _netDownBuffer,
            _netUpBuffer,
            10f,
            _networkLineAreaRenderScale);
        // Fills the shared _ioPrimaryRenderHistory and _ioSecondaryRenderHistory. Download is
        // passed first, so it is primary and drawn in _networkLineAreaColor.
        BuildIoRenderHistories(_netDownBuffer, _netUpBuffer, renderScale);
        _lineAreaRenderer.DrawDualUniform(
            NetworkLineArea,
            _ioPrimaryRenderHistory,
            _ioSecondaryRenderHistory,
            _networkLineAreaColor,
            _networkSecondaryLineAreaColor);
    }

    /// <summary>
    /// Bar/text-mode counterpart of RenderNetwork. It returns when the pass is throttled, a prompt
    /// is shown or line-area mode is on, and it never touches the buffers.
    /// </summary>
    private void RenderNetworkText(MetricSnapshot snapshot)
    {
        if (!ShouldRefreshMetricSectionUi(ToolbarMetricKey.Network) ||
            ShouldShowSourcePrompt(ToolbarMetricKey.Network) ||
            IsLineAreaMode(ToolbarMetricKey.Network))
            return;

        float down = snapshot.NetDownMbps;
        float up = snapshot.NetUpMbps;
        // Each direction is formatted with its own availability flag, so one side can show a value
        // while the other is unavailable.
        ScaledValue d = ToolbarValueFormatting.FormatNetworkSpeed(down, snapshot.NetDownAvailable);
        ScaledValue u = ToolbarValueFormatting.FormatNetworkSpeed(up, snapshot.NetUpAvailable);

        NetDownText.Text = d.Value;
        NetUpText.Text = u.Value;
        NetDownUnit.Text = d.Unit;
        NetUpUnit.Text = u.Unit;

        // Colour follows the speed only when that direction is available; otherwise it uses the
        // shared unavailable colour.
        AnimateBrushColor(
            _netDownTextBrush,
            snapshot.NetDownAvailable
                ? GetSpeedValueColor(ToolbarMetricKey.Network, down)
                : _unavailableMetricColor);
        AnimateBrushColor(
            _netUpTextBrush,
            snapshot.NetUpAvailable
                ? GetSpeedValueColor(ToolbarMetricKey.Network, up)
                : _unavailableMetricColor);
    }

    /// <summary>
    /// Same flow as RenderNetwork, but the scale check takes no snapshot and the log line has no
    /// adapter.
    /// </summary>
    private void RenderDisk(MetricSnapshot snapshot)
    {
        bool shouldApplyVisualUpdate = ShouldRefreshMetricSectionUi(ToolbarMetricKey.Disk);

        if (ShouldShowSourcePrompt(ToolbarMetricKey.Disk))
        {
            UpdateDiskToolTipIfVisible(snapshot, shouldApplyVisualUpdate, sourcePromptVisible: true);
            return;
        }

        // A true result means the disk scale's source changed. The buffers are then cleared and
        // warmup begins, as for network.
        bool scaleReset = EnsureDiskLineAreaScale();
        if (scaleReset)
        {
            ClearDiskLineAreaBuffers();
            BeginDiskLineAreaWarmup();
            LineAreaScaleDiagnostics.Log(
                $"Disk source -> '{_diskLineAreaScale.CurrentSourceKey}', scale={_diskLineAreaScale.CurrentScale:F2}");
        }

        float read = snapshot.DiskReadMBps;
        float write = snapshot.DiskWriteMBps;
        bool hasBothValues = snapshot.DiskReadAvailable && snapshot.DiskWriteAvailable;
        bool isLineAreaMode = IsLineAreaMode(ToolbarMetricKey.Disk);
        // Warmup only suppresses samples in line-area mode; in text mode read and write are always
        // pushed.
        bool warmupActive = isLineAreaMode && IsDiskLineAreaWarmupActive();
        UpdateDiskToolTipIfVisible(snapshot, shouldApplyVisualUpdate, sourcePromptVisible: false);
        // If either read or write is missing, both buffers are cleared so the two series stay
        // aligned.
        if (!hasBothValues)
        {
            ClearDiskLineAreaBuffers();
            TryShowMetricLineAreaUnavailableUi(ToolbarMetricKey.Disk, shouldApplyVisualUpdate, DiskLineArea, "--");
            return;
        }

        if (!warmupActive)
        {
            _diskReadBuffer.Push(read);
            _diskWriteBuffer.Push(write);
        }

        if (!isLineAreaMode)
        {
            return;
        }

        if (scaleReset)
        {
            QueueLineAreaScaleTouch(_pendingDiskScaleTouches, _diskLineAreaScale);
        }

        // A true result from Observe queues a disk scale write; Observe still runs on throttled
        // passes.
        if (_diskLineAreaScale.Observe(read, write))
        {
            QueueLineAreaScalePersistence(_pendingDiskScaleWrites, _diskLineAreaScale);
        }

        if (!shouldApplyVisualUpdate)
        {
            return;
        }

        float renderScale = IoLineAreaRenderScaleResolver.Resolve(
            _diskLineAreaScale.CurrentScale,
            _diskReadBuffer,
            _diskWriteBuffer,
            10f,
            _diskLineAreaRenderScale);
        // The argument order is the reverse of the resolver call above: write is primary and drawn
        // in _diskLineAreaColor, read is secondary.
        BuildIoRenderHistories(_diskWriteBuffer, _diskReadBuffer, renderScale);
        _lineAreaRenderer.DrawDualUniform(
            DiskLineArea,
            _ioPrimaryRenderHistory,
            _ioSecondaryRenderHistory,
            _diskLineAreaColor,
            _diskSecondaryLineAreaColor);
    }

    /// <summary>
    /// Text/bar-mode counterpart of RenderDisk, with the same three skip conditions as
    /// RenderNetworkText.
    /// </summary>
    private void RenderDiskText(MetricSnapshot snapshot)
    {
        if (!ShouldRefreshMetricSectionUi(ToolbarMetricKey.Disk) ||
            ShouldShowSourcePrompt(ToolbarMetricKey.Disk) ||
            IsLineAreaMode(ToolbarMetricKey.Disk))
            return;

        float read = snapshot.DiskReadMBps;
        float write = snapshot.DiskWriteMBps;
        // Read and write are formatted independently, so one can show a value while the other is
        // unavailable.
        ScaledValue r = ToolbarValueFormatting.FormatDriveSpeed(read, snapshot.DiskReadAvailable);
        ScaledValue w = ToolbarValueFormatting.FormatDriveSpeed(write, snapshot.DiskWriteAvailable);

        DiskReadText.Text = r.Value;
        DiskWriteText.Text = w.Value;
        DiskReadUnit.Text = r.Unit;
        DiskWriteUnit.Text = w.Unit;

        AnimateBrushColor(
            _diskReadTextBrush,
            snapshot.DiskReadAvailable
                ? GetSpeedValueColor(ToolbarMetricKey.Disk, read)
                : _unavailableMetricColor);
        AnimateBrushColor(
            _diskWriteTextBrush,
            snapshot.DiskWriteAvailable
                ? GetSpeedValueColor(ToolbarMetricKey.Disk, write)
                : _unavailableMetricColor);
    }

    /// <summary>
    /// Sign-in state is updated on every call, before the connection and throttle checks, so the
    /// sign-in panel reacts even on passes that draw nothing else.
    /// </summary>
    private void RenderClaude()
    {
        bool isConnected = IsClaudeConnected();
        UpdateClaudeSignInState(isConnected);
        if (!isConnected || !ShouldRefreshMetricSectionUi(ToolbarMetricKey.Claude))
        {
            return;
        }

        // With no service, the default struct is used, which then counts as not displayable unless
        // its flags say otherwise.
        ClaudeUsageSnapshot usage = _claudeService?.GetSnapshot() ?? default;
        bool shouldShowRemaining = _activeSettings.ClaudeShowRemaining;
        DateTime? lastSuccessfulPollUtc = _claudeService?.GetLastSuccessfulPollUtc();
        // Data is shown when the snapshot is available, or when it has an error and the
        // presentation builder accepts it given the last successful poll. An unavailable snapshot
        // with ErrorKind None shows nothing.
        bool canDisplayPreservedSnapshot =
            usage.IsAvailable
            || (usage.ErrorKind != ClaudeUsageErrorKind.None
                && ClaudeRefreshPresentationBuilder.CanDisplaySnapshot(usage, lastSuccessfulPollUtc));
        UsagePercentDisplay display5h = canDisplayPreservedSnapshot
            ? ToolbarValueFormatting.FormatUsagePercent(usage.FiveHourUtilization, shouldShowRemaining)
            : UsagePercentDisplay.Unavailable;
        Claude5hText.Text = display5h.Text;
        // Colour comes from UsedPercent even when remaining is displayed, so the colour tracks
        // consumption in both modes.
        Media.Color displayedValue5hColor = display5h.IsAvailable
            ? GetBarModeValueTextColor(ToolbarMetricKey.Claude, display5h.UsedPercent)
            : _unavailableMetricColor;
        // In remaining mode the bar is drawn with the same active colour as the text; in used mode
        // the default bar colouring applies.
        if (shouldShowRemaining)
        {
            DrawHorizontalBarWithActiveColor(ToolbarMetricKey.Claude, Claude5hBar, display5h.NormalizedBarPercent, displayedValue5hColor);
        }
        else
        {
            DrawHorizontalBar(ToolbarMetricKey.Claude, Claude5hBar, display5h.NormalizedBarPercent);
        }
        AnimateBrushColor(_claude5hTextBrush, displayedValue5hColor);

        UsagePercentDisplay display7d = canDisplayPreservedSnapshot
            ? ToolbarValueFormatting.FormatUsagePercent(usage.SevenDayUtilization, shouldShowRemaining)
            : UsagePercentDisplay.Unavailable;
        Claude7dText.Text = display7d.Text;
        Media.Color displayedValue7dColor = display7d.IsAvailable
            ? GetBarModeValueTextColor(ToolbarMetricKey.Claude, display7d.UsedPercent)
            : _unavailableMetricColor;
        if (shouldShowRemaining)
        {
            DrawHorizontalBarWithActiveColor(ToolbarMetricKey.Claude, Claude7dBar, display7d.NormalizedBarPercent, displayedValue7dColor);
        }
        else
        {
            DrawHorizontalBar(ToolbarMetricKey.Claude, Claude7dBar, display7d.NormalizedBarPercent);
        }
        AnimateBrushColor(_claude7dTextBrush, displayedValue7dColor);

        // Tooltip text needs a displayable snapshot plus either live availability or at least one
        // reset time.
        bool hasAnyUsageData =
            canDisplayPreservedSnapshot
            && (usage.IsAvailable
                || usage.FiveHourResetsAt.HasValue
                || usage.SevenDayResetsAt.HasValue);
        string? claudeTooltipText = hasAnyUsageData
            ? AiUsageTooltipFormatter.FormatClaudeResetTooltip(usage, shouldShowRemaining)
            : null;
        // preserveOpenWhenBlank keeps an open tooltip as it is when the text turns blank for a
        // pass.
        SetSectionToolTip(ClaudeSection, ClaudeResetToolTip, ClaudeResetTooltipText, claudeTooltipText, preserveOpenWhenBlank: true);
        // Runs after both texts are set, since the two text blocks are passed in for the width
        // update.
        UpdateAiUsageTwoBarModeWidth(
            ToolbarMetricKey.Claude,
            ClaudeSection,
            ClaudeBarPanel,
            ClaudeSignInPanel,
            Claude5hText,
            Claude7dText);
    }

    /// <summary>
    /// Unlike Claude, each window's percent first passes through GetEffectiveCodexUsedPercent, so a
    /// window whose reset has passed without a newer refresh shows as unavailable.
    /// </summary>
    private void RenderCodex()
    {
        bool isConnected = IsCodexConnected();
        UpdateCodexSignInState(isConnected);
        if (!isConnected || !ShouldRefreshMetricSectionUi(ToolbarMetricKey.Codex))
        {
            return;
        }

        CodexUsageSnapshot usage = _codexService?.GetSnapshot() ?? default;
        bool shouldShowRemaining = _activeSettings.CodexShowRemaining;
        // A single timestamp is used for both windows and the tooltip, so they judge expiry
        // against the same instant.
        DateTime nowUtc = DateTime.UtcNow;
        DateTime? lastSuccessfulRefreshUtc = _codexService?.GetLastSuccessfulRefreshUtc();
        UsagePercentDisplay display5h = ToolbarValueFormatting.FormatUsagePercent(
            GetEffectiveCodexUsedPercent(usage.PrimaryUsedPercent, usage.PrimaryResetsAtUtc, nowUtc, lastSuccessfulRefreshUtc),
            shouldShowRemaining);
        Codex5hText.Text = display5h.Text;
        Media.Color displayedValue5hColor = display5h.IsAvailable
            ? GetBarModeValueTextColor(ToolbarMetricKey.Codex, display5h.UsedPercent)
            : _unavailableMetricColor;
        if (shouldShowRemaining)
        {
            DrawHorizontalBarWithActiveColor(ToolbarMetricKey.Codex, Codex5hBar, display5h.NormalizedBarPercent, displayedValue5hColor);
        }
        else
        {
            DrawHorizontalBar(ToolbarMetricKey.Codex, Codex5hBar, display5h.NormalizedBarPercent);
        }
        AnimateBrushColor(_codex5hTextBrush, displayedValue5hColor);

        UsagePercentDisplay display7d = ToolbarValueFormatting.FormatUsagePercent(
            GetEffectiveCodexUsedPercent(usage.SecondaryUsedPercent, usage.SecondaryResetsAtUtc, nowUtc, lastSuccessfulRefreshUtc),
            shouldShowRemaining);
        Codex7dText.Text = display7d.Text;
        Media.Color displayedValue7dColor = display7d.IsAvailable
            ? GetBarModeValueTextColor(ToolbarMetricKey.Codex, display7d.UsedPercent)
            : _unavailableMetricColor;
        if (shouldShowRemaining)
        {
            DrawHorizontalBarWithActiveColor(ToolbarMetricKey.Codex, Codex7dBar, display7d.NormalizedBarPercent, displayedValue7dColor);
        }
        else
        {
            DrawHorizontalBar(ToolbarMetricKey.Codex, Codex7dBar, display7d.NormalizedBarPercent);
        }
        AnimateBrushColor(_codex7dTextBrush, displayedValue7dColor);

        // The tooltip depends only on HasUsageData, not on whether the percents were dropped as
        // expired.
        string? codexTooltipText = usage.HasUsageData
            ? AiUsageTooltipFormatter.FormatCodexResetTooltip(
                usage,
                nowUtc,
                shouldShowRemaining,
                lastSuccessfulRefreshUtc)
            : null;
        SetSectionToolTip(CodexSection, CodexResetToolTip, CodexResetTooltipText, codexTooltipText, preserveOpenWhenBlank: true);
        UpdateAiUsageTwoBarModeWidth(
            ToolbarMetricKey.Codex,
            CodexSection,
            CodexBarPanel,
            CodexSignInPanel,
            Codex5hText,
            Codex7dText);
    }

    /// <summary>
    /// Returns null when there is no percent or when the window's reset passed with no refresh
    /// after it; otherwise the percent unchanged.
    /// </summary>
    private static double? GetEffectiveCodexUsedPercent(
        double? usedPercent,
        DateTime? resetsAtUtc,
        DateTime nowUtc,
        DateTime? lastSuccessfulRefreshUtc)
    {
        if (!usedPercent.HasValue)
        {
            return null;
        }

        return IsCodexResetExpiredWithoutFreshRefresh(resetsAtUtc, nowUtc, lastSuccessfulRefreshUtc)
            ? null
            : usedPercent;
    }

    /// <summary>
    /// Example with reset at 12:00 and now 12:05: a last refresh at 11:50 gives true, 12:01 gives
    /// false, and no refresh gives true. A reset at 12:30 gives false. A refresh exactly at the
    /// reset time still counts as stale because of &lt;=.
    /// </summary>
    private static bool IsCodexResetExpiredWithoutFreshRefresh(
        DateTime? resetsAtUtc,
        DateTime nowUtc,
        DateTime? lastSuccessfulRefreshUtc)
    {
        // With no reset time, expiry cannot be judged, so the percent is kept.
        if (!resetsAtUtc.HasValue)
        {
            return false;
        }

        DateTime normalizedReset = NormalizeUtc(resetsAtUtc.Value);
        if (normalizedReset > NormalizeUtc(nowUtc))
        {
            return false;
        }

        if (!lastSuccessfulRefreshUtc.HasValue)
        {
            return true;
        }

        return NormalizeUtc(lastSuccessfulRefreshUtc.Value) <= normalizedReset;
    }

    /// <summary>
    /// Local and Unspecified values go through ToUniversalTime, which treats Unspecified as local
    /// time; Utc values pass through unchanged.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
    }

    /// <summary>
    /// The text block's Tag holds the last rendered text. Inlines are rebuilt only when the text
    /// changes, but enable and open state are reapplied on every call.
    /// </summary>
    private static void SetSectionToolTip(
        FrameworkElement placementTarget,
        Controls.ToolTip toolTip,
        Controls.TextBlock toolTipTextBlock,
        string? toolTipText,
        bool preserveOpenWhenBlank = false)
    {
        bool hasToolTip = !string.IsNullOrWhiteSpace(toolTipText);
        // With preservation on and the tooltip open, a blank text returns before anything is
        // touched, including the enabled flags.
        if (!hasToolTip && preserveOpenWhenBlank && toolTip.IsOpen)
        {
            return;
        }

        toolTip.IsEnabled = hasToolTip;
        Controls.ToolTipService.SetIsEnabled(placementTarget, hasToolTip);

        string normalizedToolTipText = hasToolTip ? toolTipText! : string.Empty;
        // On first use Tag is null, which never equals even the empty string, so the first call
        // always builds the inlines.
        if (string.Equals(toolTipTextBlock.Tag as string, normalizedToolTipText, StringComparison.Ordinal))
        {
            // The text is unchanged, so only the open state is resynced to the current hover.
            ApplyToolbarToolTipOpenState(placementTarget, toolTip, placementTarget.IsMouseOver);
            return;
        }

        toolTipTextBlock.Tag = normalizedToolTipText;
        toolTipTextBlock.Inlines.Clear();
        if (!hasToolTip)
        {
            // Blank text closes the tooltip whatever the hover state.
            ApplyToolbarToolTipOpenState(placementTarget, toolTip, isTargetHovered: false);
            return;
        }

        // Splits on Environment.NewLine, the same separator the tooltip builders in this class
        // join with.
        string[] lines = normalizedToolTipText.Split(Environment.NewLine);
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            if (lineIndex > 0)
            {
                toolTipTextBlock.Inlines.Add(new Documents.LineBreak());
            }

            string line = lines[lineIndex];
            // Only the first ": " splits the line. "Download: 12 Mbps" gives index 8, a bold
            // "Download:" and a plain " 12 Mbps" with the space kept.
            int labelSeparatorIndex = line.IndexOf(": ", StringComparison.Ordinal);
            if (labelSeparatorIndex >= 0)
            {
                toolTipTextBlock.Inlines.Add(new Documents.Run(line[..(labelSeparatorIndex + 1)])
                {
                    FontWeight = FontWeights.Bold
                });
                toolTipTextBlock.Inlines.Add(new Documents.Run(line[(labelSeparatorIndex + 1)..]));
                continue;
            }

            // A line ending in a colon with no ": " inside is treated as a heading and made bold
            // as a whole.
            if (line.EndsWith(":", StringComparison.Ordinal))
            {
                toolTipTextBlock.Inlines.Add(new Documents.Run(line)
                {
                    FontWeight = FontWeights.Bold
                });
                continue;
            }

            toolTipTextBlock.Inlines.Add(new Documents.Run(line));
        }

        ApplyToolbarToolTipOpenState(placementTarget, toolTip, placementTarget.IsMouseOver);
    }

    /// <summary>
    /// Leaves the text and Tag alone, so a later SetSectionToolTip with the same text skips the
    /// rebuild but re-enables the tooltip.
    /// </summary>
    private static void DisableSectionToolTip(FrameworkElement placementTarget, Controls.ToolTip toolTip)
    {
        toolTip.IsEnabled = false;
        Controls.ToolTipService.SetIsEnabled(placementTarget, false);
        ApplyToolbarToolTipOpenState(placementTarget, toolTip, isTargetHovered: false);
    }

    /// <summary>
    /// Clamps and then truncates, so 57.8 gives "CPU: 57%" and 120 gives "CPU: 100%". The RAM and
    /// GPU tooltips use F0 formatting instead, which would show 58.
    /// </summary>
    internal static string? GetCpuToolTipText(bool isAvailable, float cpuUsage)
    {
        if (!isAvailable)
        {
            return null;
        }

        string usageText = isAvailable
            ? $"{(int)Math.Clamp(cpuUsage, 0f, 100f)}%"
            : "--";
        return AppendOptionalDetail($"CPU: {usageText}");
    }

    internal static string? GetRamToolTipText(bool isAvailable, float ramUsagePercent)
    {
        return FormatPercentMetricToolTipText("RAM", isAvailable, ramUsagePercent);
    }

    /// <summary>
    /// The detail text exists only when unavailable. FormatPercentMetricToolTipText then returns
    /// that detail alone, so an unavailable GPU shows just the reason sentence.
    /// </summary>
    internal static string? GetGpuToolTipText(bool isAvailable, float gpuUsage, SelectedGpuIdentity detectedGpu)
    {
        return FormatPercentMetricToolTipText("GPU", isAvailable, gpuUsage, GetGpuToolTipText(isAvailable, detectedGpu));
    }

    /// <summary>
    /// Picks the reason from whether a GPU identity is known; returns null when usage is available.
    /// </summary>
    internal static string? GetGpuToolTipText(bool isAvailable, SelectedGpuIdentity detectedGpu)
    {
        if (isAvailable)
        {
            return null;
        }

        return detectedGpu.IsKnown
            ? "GPU usage unavailable for the detected GPU."
            : "No GPU is currently detected.";
    }

    /// <summary>
    /// The overload without metadata: when available it yields "GPU Temperature: " plus the
    /// formatted value, with no detail line.
    /// </summary>
    internal static string? GetGpuTemperatureToolTipText(
        bool isAvailable,
        float temperatureC,
        bool useFahrenheit,
        float maxTemperatureC,
        GpuTemperatureUnavailableReason unavailableReason)
    {
        return FormatTemperatureMetricToolTipText(
            "GPU Temperature",
            isAvailable,
            temperatureC,
            useFahrenheit,
            maxTemperatureC,
            GetGpuTemperatureToolTipText(isAvailable, unavailableReason));
    }

    /// <summary>
    /// When available, a missing metadata detail makes this return null unless
    /// includeValueWhenAvailableWithoutMetadata is true.
    /// </summary>
    internal static string? GetGpuTemperatureToolTipText(
        bool isAvailable,
        float temperatureC,
        bool useFahrenheit,
        float maxTemperatureC,
        GpuTemperatureUnavailableReason unavailableReason,
        TemperatureMetadata? metadata,
        bool includeValueWhenAvailableWithoutMetadata)
    {
        return FormatTemperatureMetricToolTipText(
            "GPU Temperature",
            isAvailable,
            temperatureC,
            useFahrenheit,
            maxTemperatureC,
            GetGpuTemperatureToolTipText(isAvailable, unavailableReason),
            metadata,
            includeValueWhenAvailableWithoutMetadata);
    }

    internal static string? GetGpuTemperatureToolTipText(bool isAvailable, GpuTemperatureUnavailableReason unavailableReason)
    {
        if (isAvailable)
        {
            return null;
        }

        // The discard arm covers every other reason value with a generic sentence.
        return unavailableReason switch
        {
            GpuTemperatureUnavailableReason.NoSelectedGpu => "GPU temperature unavailable. No GPU is currently detected.",
            GpuTemperatureUnavailableReason.SourceSelectionRequired => "GPU temperature unavailable. Select a GPU device in Settings.",
            GpuTemperatureUnavailableReason.NoSupportedSource => "GPU temperature unavailable for the detected GPU.",
            _ => "GPU temperature unavailable."
        };
    }

    /// <summary>
    /// Returns null unless both directions are available. The "Label: value unit" lines get a bold
    /// label in SetSectionToolTip.
    /// </summary>
    internal static string? GetNetworkLineAreaToolTipText(
        float downMbps,
        bool downAvailable,
        float upMbps,
        bool upAvailable)
    {
        if (!downAvailable || !upAvailable)
        {
            return null;
        }

        ScaledValue down = ToolbarValueFormatting.FormatNetworkSpeed(downMbps);
        ScaledValue up = ToolbarValueFormatting.FormatNetworkSpeed(upMbps);
        return string.Join(
            Environment.NewLine,
            $"Download: {down.Value} {down.Unit}",
            $"Upload: {up.Value} {up.Unit}");
    }

    /// <summary>
    /// Write comes first and read second, the same order as the disk line-area primary and
    /// secondary series.
    /// </summary>
    internal static string? GetDiskLineAreaToolTipText(
        float writeMBps,
        bool writeAvailable,
        float readMBps,
        bool readAvailable)
    {
        if (!writeAvailable || !readAvailable)
        {
            return null;
        }

        ScaledValue write = ToolbarValueFormatting.FormatDriveSpeed(writeMBps);
        ScaledValue read = ToolbarValueFormatting.FormatDriveSpeed(readMBps);
        return string.Join(
            Environment.NewLine,
            $"Write: {write.Value} {write.Unit}",
            $"Read: {read.Value} {read.Unit}");
    }

    /// <summary>
    /// When unavailable, the optional detail is returned as is, which may be null and then disables
    /// the tooltip.
    /// </summary>
    private static string? FormatPercentMetricToolTipText(
        string label,
        bool isAvailable,
        float value,
        string? detailText = null)
    {
        if (!isAvailable)
        {
            return detailText;
        }

        string valueText = isAvailable ? $"{value:F0}%" : "--";
        return AppendOptionalDetail($"{label}: {valueText}", detailText);
    }

    /// <summary>
    /// The detail is the metadata text when available and the unavailable reason otherwise. The
    /// final string comes from the shorter overload.
    /// </summary>
    private static string? FormatTemperatureMetricToolTipText(
        string label,
        bool isAvailable,
        float temperatureC,
        bool useFahrenheit,
        float maxTemperatureC,
        string? unavailableDetailText,
        TemperatureMetadata? metadata,
        bool includeValueWhenAvailableWithoutMetadata)
    {
        string? detailText = isAvailable
            ? (metadata.HasValue ? FormatTemperatureMetadataToolTipDetail(metadata.Value) : null)
            : unavailableDetailText;
        if (isAvailable
            && string.IsNullOrWhiteSpace(detailText)
            && !includeValueWhenAvailableWithoutMetadata)
        {
            return null;
        }

        return FormatTemperatureMetricToolTipText(
            label,
            isAvailable,
            temperatureC,
            useFahrenheit,
            maxTemperatureC,
            detailText);
    }

    /// <summary>
    /// Formats "label: temperature" with the configured unit and maximum, then appends the optional
    /// detail.
    /// </summary>
    private static string? FormatTemperatureMetricToolTipText(
        string label,
        bool isAvailable,
        float temperatureC,
        bool useFahrenheit,
        float maxTemperatureC,
        string? detailText = null)
    {
        if (!isAvailable)
        {
            return detailText;
        }

        string temperatureText = isAvailable
            ? ToolbarValueFormatting.FormatTemperatureText(temperatureC, useFahrenheit, maxTemperatureC)
            : "--";
        return AppendOptionalDetail($"{label}: {temperatureText}", detailText);
    }
}
