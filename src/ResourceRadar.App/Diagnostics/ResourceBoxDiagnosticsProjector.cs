/*
 * Turns app settings and a metric snapshot into one diagnostic record per toolbar resource box,
 * then into a flat list of numbered report fields. Raw device names and identifiers are replaced
 * by coarse tokens, and omissions are counted as it goes. Project walks the normalized metric
 * order and sends each key to a per-metric builder. It threads a redaction summary by ref through
 * every identity resolution, then adds a separate count of raw identifiers found in settings and
 * snapshot. ProjectSnapshot calls Project and flattens the boxes into a single report section. For
 * the two GPU boxes, a selection-state string comes first and decides availability, reason,
 * display state and source category.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ResourceRadar.Hardware;
using ResourceRadar.Toolbar;

namespace ResourceRadar.Diagnostics;

/// <summary>
/// Holds no fields and every helper is static, so one instance can serve any number of calls.
/// </summary>
internal sealed class ResourceBoxDiagnosticsProjector
{
    /// <summary>
    /// Shared sentinel texts: Unknown for values that cannot be classified, Unavailable for missing
    /// identities and summaries, and Placeholder as display text when no reading can be shown.
    /// </summary>
    private const string Unknown = "Unknown";
    private const string Unavailable = "Unavailable";
    private const string Placeholder = "--";

    /// <summary>
    /// Builds one box per metric in the order NormalizeMetricOrder returns for the saved
    /// MetricBoxOrder. Throws ArgumentNullException on null input; a null Settings falls back to a
    /// default AppSettings.
    /// </summary>
    public DiagnosticsResourceBoxProjection Project(DiagnosticsResourceBoxProjectionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var settings = input.Settings ?? new AppSettings();
        var snapshot = input.Snapshot;
        var boxes = new List<DiagnosticsResourceBox>();
        // Starts empty and is updated by ref inside the builders whenever a raw device identity is
        // replaced with a coarse token.
        var redactionSummary = DiagnosticsRedactionSummary.Empty;

        foreach (var metricKey in ToolbarMetricCatalog.NormalizeMetricOrder(settings.MetricBoxOrder))
        {
            // Passing the summary by ref lets builders that resolve identities add to it; hidden
            // boxes, provider placeholders and early source-selection returns leave it untouched.
            var box = BuildBox(metricKey, settings, snapshot, input, ref redactionSummary);
            boxes.Add(box);
        }

        // The settings and snapshot count is computed independently of the per-box counts and
        // merged in. For example, a pinned GPU adapter id adds 1 here, and a resolved GPU identity
        // adds another 1 inside its box.
        redactionSummary = redactionSummary.Add(CountRawIdentifiers(settings, snapshot, input));
        return new DiagnosticsResourceBoxProjection(boxes, redactionSummary);
    }

    /// <summary>
    /// Wraps the Project output in a report with one section. GeneratedAt is taken from the input
    /// rather than the clock, so the same input produces the same report.
    /// </summary>
    public DiagnosticsReportSnapshot ProjectSnapshot(DiagnosticsResourceBoxProjectionInput input)
    {
        var projection = Project(input);
        return new DiagnosticsReportSnapshot
        {
            GeneratedAt = input.GeneratedAtUtc,
            Sections = new[]
            {
                new DiagnosticsReportSection("Application-Specific Diagnostics", BuildFields(projection.Boxes))
            },
            RedactionSummary = projection.RedactionSummary
        };
    }

    /// <summary>
    /// Flattens each box into text fields labeled with its 1-based position; the third box yields
    /// "Resource Box 3 Key", "Resource Box 3 Label" and so on. Field order per box is fixed.
    /// </summary>
    private static IReadOnlyList<DiagnosticsReportField> BuildFields(
        IReadOnlyList<DiagnosticsResourceBox> boxes)
    {
        var fields = new List<DiagnosticsReportField>();

        for (var index = 0; index < boxes.Count; index++)
        {
            var box = boxes[index];
            var prefix = $"Resource Box {index + 1}";

            fields.Add(DiagnosticsReportField.Text($"{prefix} Key", box.Key));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Label", box.Label));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Visible", FormatBool(box.Visible)));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Required", FormatBool(box.Required)));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Display Mode", box.DisplayMode));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Display State", box.DisplayState));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Source Category", box.SourceCategory));
            // Only the GPU builders set a selection state other than the CreateBox default
            // notApplicable, so other boxes never emit this field.
            if (!string.Equals(box.SelectionState, "notApplicable", StringComparison.Ordinal))
            {
                fields.Add(DiagnosticsReportField.Text($"{prefix} Selection State", box.SelectionState));
            }
            fields.Add(DiagnosticsReportField.Text($"{prefix} Display Text", box.DisplayText));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Unavailable Reason", box.UnavailableReason));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Device Identity", box.DeviceIdentity));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Value Summary", box.ValueSummary));

            // Only the network and disk builders pass directions, and every other box gets an
            // empty array from CreateBox. Direction names become part of the label, for example
            // "Resource Box 6 Down Available".
            foreach (var direction in box.Directions)
            {
                fields.Add(DiagnosticsReportField.Text($"{prefix} {direction.Name} Available", FormatBool(direction.Available)));
                fields.Add(DiagnosticsReportField.Text($"{prefix} {direction.Name} Display Text", direction.DisplayText));
                fields.Add(DiagnosticsReportField.Text($"{prefix} {direction.Name} Unavailable Reason", direction.UnavailableReason));
            }
        }

        return fields;
    }

    /// <summary>
    /// Checks visibility first: a hidden box short-circuits to a fixed NotRequired record before
    /// any snapshot value or device identity is read, so it adds nothing to the redaction summary.
    /// </summary>
    private static DiagnosticsResourceBox BuildBox(
        ToolbarMetricKey metricKey,
        AppSettings settings,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input,
        ref DiagnosticsRedactionSummary summary)
    {
        var visible = ToolbarMetricCatalog.IsVisible(settings, metricKey);
        var key = ToolbarMetricCatalog.ToAppSettingsKey(metricKey);
        var label = ToolbarMetricCatalog.GetMenuLabel(metricKey);
        // Display mode is read before the visibility check, so the report shows the configured
        // mode even for a box that is not on the toolbar.
        var displayMode = settings.GetDisplayMode(key).ToString();
        if (!visible)
        {
            return CreateBox(
                key,
                label,
                visible: false,
                required: false,
                displayMode: displayMode,
                displayState: "hidden",
                sourceCategory: "notRequired",
                displayText: Placeholder,
                unavailableReason: "NotRequired",
                deviceIdentity: Unavailable,
                valueSummary: Unavailable);
        }

        // Keys with no arm fall through to a generic visible, required, unavailable record whose
        // category and reason are Unknown.
        return metricKey switch
        {
            ToolbarMetricKey.Cpu => BuildCpuBox(key, label, displayMode, snapshot, input, ref summary),
            ToolbarMetricKey.CpuTemp => BuildCpuTemperatureBox(key, label, displayMode, settings, snapshot, input, ref summary),
            ToolbarMetricKey.Ram => BuildRamBox(key, label, displayMode, snapshot, input, ref summary),
            ToolbarMetricKey.Gpu => BuildGpuBox(key, label, displayMode, settings, snapshot, input, ref summary),
            ToolbarMetricKey.GpuTemp => BuildGpuTemperatureBox(key, label, displayMode, settings, snapshot, input, ref summary),
            ToolbarMetricKey.Network => BuildNetworkBox(key, label, displayMode, settings, snapshot, input, ref summary),
            ToolbarMetricKey.Disk => BuildDiskBox(key, label, displayMode, settings, snapshot, input, ref summary),
            ToolbarMetricKey.Claude => BuildProviderPlaceholderBox(key, label, displayMode, "claudeProvider"),
            ToolbarMetricKey.Codex => BuildProviderPlaceholderBox(key, label, displayMode, "codexProvider"),
            _ => CreateBox(
                key,
                label,
                visible: true,
                required: true,
                displayMode: displayMode,
                displayState: "unavailable",
                sourceCategory: Unknown,
                displayText: Placeholder,
                unavailableReason: Unknown,
                deviceIdentity: Unavailable,
                valueSummary: Unavailable)
        };
    }

    /// <summary>
    /// Usage counts as available only when the snapshot flags it and the value is finite. NaN or
    /// infinity makes the box unavailable with CounterReadFailed.
    /// </summary>
    private static DiagnosticsResourceBox BuildCpuBox(
        string key,
        string label,
        string displayMode,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input,
        ref DiagnosticsRedactionSummary summary)
    {
        var available = snapshot.CpuUsageAvailable && IsFinite(snapshot.CpuUsage);
        // The CPU name is never emitted. If either the device-snapshot entry or the snapshot name
        // is non-blank, the fixed token "processor" is returned and one omission is counted.
        var deviceIdentity = ResolveCoarseDeviceIdentity(
            "processor",
            input.DeviceSnapshot.CpuDevice,
            snapshot.CpuName,
            ref summary);
        // Clamped to 0–100 and formatted with no decimals, so 102.6 shows as "100%" and 37.4 as
        // "37%".
        var display = available
            ? Math.Clamp(snapshot.CpuUsage, 0f, 100f).ToString("F0", CultureInfo.InvariantCulture) + "%"
            : Placeholder;
        // The core summary goes through SafeSummary, which turns long, identifier-like or oddly
        // punctuated text into Unknown.
        var summaryText = available
            ? $"usagePercent={Math.Clamp(snapshot.CpuUsage, 0f, 100f).ToString("F0", CultureInfo.InvariantCulture)},mode={snapshot.ActiveCpuMode},cores={SafeSummary(input.CpuCoreSummary)}"
            : Unavailable;

        return CreateBox(
            key,
            label,
            visible: true,
            required: true,
            displayMode: displayMode,
            displayState: available ? "available" : "unavailable",
            sourceCategory: $"hardwareSnapshot:{snapshot.ActiveCpuMode}",
            displayText: display,
            unavailableReason: available ? "None" : "CounterReadFailed",
            deviceIdentity: deviceIdentity,
            valueSummary: summaryText);
    }

    /// <summary>
    /// Availability comes from the snapshot flag alone, with no finiteness check. Display text is
    /// built by ToolbarValueFormatting from the Fahrenheit setting and the configured maximum
    /// Celsius scale.
    /// </summary>
    private static DiagnosticsResourceBox BuildCpuTemperatureBox(
        string key,
        string label,
        string displayMode,
        AppSettings settings,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input,
        ref DiagnosticsRedactionSummary summary)
    {
        var available = snapshot.CpuTemperatureAvailable;
        var deviceIdentity = ResolveCoarseDeviceIdentity(
            "processor",
            input.DeviceSnapshot.CpuDevice,
            snapshot.CpuName,
            ref summary);
        var display = available
            ? ToolbarValueFormatting.FormatTemperatureText(
                snapshot.CpuTemperature,
                settings.DisplayTemperatureInFahrenheit,
                settings.MaxTemperatureScaleC)
            : Placeholder;
        var summaryText = available
            ? FormatCpuTemperatureValueSummary(snapshot)
            : Unavailable;

        return CreateBox(
            key,
            label,
            visible: true,
            required: true,
            displayMode: displayMode,
            displayState: available ? "available" : "unavailable",
            sourceCategory: FormatTemperatureSourceCategory(
                available,
                snapshot.CpuTemperatureSource.ToString(),
                snapshot.CpuTemperatureMetadata),
            displayText: display,
            unavailableReason: available ? "None" : "NoSupportedSensor",
            deviceIdentity: deviceIdentity,
            valueSummary: summaryText);
    }

    /// <summary>
    /// Memory has no fallback name, so the "memory" token appears only when the device snapshot has
    /// a RAM entry.
    /// </summary>
    private static DiagnosticsResourceBox BuildRamBox(
        string key,
        string label,
        string displayMode,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input,
        ref DiagnosticsRedactionSummary summary)
    {
        var available = snapshot.RamUsageAvailable && IsFinite(snapshot.RamUsagePercent);
        var deviceIdentity = ResolveCoarseDeviceIdentity(
            "memory",
            input.DeviceSnapshot.RamDevice,
            null,
            ref summary);
        // Unlike the CPU box, the RAM percent is not clamped before formatting.
        var display = available
            ? snapshot.RamUsagePercent.ToString("F0", CultureInfo.InvariantCulture) + "%"
            : Placeholder;
        // Available memory is total minus used, floored at zero; total 16 and used 10.5 give "5.5
        // GB". Because FormatGb turns zero into Unknown, a used value at or above total shows
        // available=Unknown.
        var summaryText = available
            ? $"used={FormatGb(snapshot.RamUsedGB)},total={FormatGb(snapshot.RamTotalGB)},available={FormatGb(Math.Max(0f, snapshot.RamTotalGB - snapshot.RamUsedGB))}"
            : Unavailable;

        return CreateBox(
            key,
            label,
            visible: true,
            required: true,
            displayMode: displayMode,
            displayState: available ? "available" : "unavailable",
            sourceCategory: "globalMemoryStatusEx",
            displayText: display,
            unavailableReason: available ? "None" : "CounterReadFailed",
            deviceIdentity: deviceIdentity,
            valueSummary: summaryText);
    }

    /// <summary>
    /// Usage counts as available only when the selection state is selectedDeviceConfigured and the
    /// snapshot has a finite reading. In states that still describe a device (configured, mismatch,
    /// unavailable), class and vendor are reported even without a reading. In the other states
    /// identity and summary are Unavailable.
    /// </summary>
    private static DiagnosticsResourceBox BuildGpuBox(
        string key,
        string label,
        string displayMode,
        AppSettings settings,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input,
        ref DiagnosticsRedactionSummary summary)
    {
        var selectionState = ResolveVisibleGpuSelectionState(settings, snapshot, input);
        var reportsSelectedDevice = ShouldReportSelectedGpuDevice(selectionState);
        var selectionTelemetryUsable = IsGpuSelectionTelemetryUsable(selectionState);
        var available = selectionTelemetryUsable && snapshot.GpuAvailable && IsFinite(snapshot.GpuUsage);
        // Identity resolution, and with it the omission count, happens only in states that report
        // a device.
        var deviceIdentity = reportsSelectedDevice ? ResolveGpuIdentity(snapshot, input, ref summary) : Unavailable;
        var display = available
            ? snapshot.GpuUsage.ToString("F0", CultureInfo.InvariantCulture) + "%"
            : Placeholder;
        var summaryText = available
            ? $"usagePercent={snapshot.GpuUsage.ToString("F0", CultureInfo.InvariantCulture)},class={ResolveGpuClass(snapshot.SelectedGpu)},vendor={ResolveGpuVendor(snapshot.SelectedGpu)}"
            : reportsSelectedDevice
                ? $"class={ResolveGpuClass(snapshot.SelectedGpu)},vendor={ResolveGpuVendor(snapshot.SelectedGpu)}"
                : Unavailable;
        // Always computed, but only used when the box ends up unavailable.
        var unavailableReason = ResolveGpuUsageUnavailableReason(selectionState, snapshot);

        return CreateBox(
            key,
            label,
            visible: true,
            required: true,
            displayMode: displayMode,
            displayState: available ? "available" : ResolveGpuDisplayState(selectionState),
            sourceCategory: available ? "hardwareSnapshot:gpuUsage" : ResolveGpuSourceCategory(selectionState, snapshot),
            displayText: display,
            unavailableReason: available ? "None" : unavailableReason,
            deviceIdentity: deviceIdentity,
            valueSummary: summaryText,
            selectionState: selectionState);
    }

    /// <summary>
    /// Uses the same selection gating as the usage box, but the reason comes from
    /// MapGpuTemperatureReason, which puts selection problems ahead of the sensor's reason. Display
    /// state here is only available or unavailable, whereas the usage box shows
    /// sourceSelectionRequired when no GPU is pinned.
    /// </summary>
    private static DiagnosticsResourceBox BuildGpuTemperatureBox(
        string key,
        string label,
        string displayMode,
        AppSettings settings,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input,
        ref DiagnosticsRedactionSummary summary)
    {
        var selectionState = ResolveVisibleGpuSelectionState(settings, snapshot, input);
        var reportsSelectedDevice = ShouldReportSelectedGpuDevice(selectionState);
        var selectionTelemetryUsable = IsGpuSelectionTelemetryUsable(selectionState);
        var available = selectionTelemetryUsable && snapshot.GpuTemperatureAvailable;
        var deviceIdentity = reportsSelectedDevice ? ResolveGpuIdentity(snapshot, input, ref summary) : Unavailable;
        var display = available
            ? ToolbarValueFormatting.FormatTemperatureText(
                snapshot.GpuTemperature,
                settings.DisplayTemperatureInFahrenheit,
                settings.MaxTemperatureScaleC)
            : Placeholder;
        var unavailableReason = available
            ? "None"
            : MapGpuTemperatureReason(snapshot.GpuTemperatureUnavailableReason, selectionState);
        var summaryText = available
            ? FormatGpuTemperatureValueSummary(snapshot)
            : reportsSelectedDevice
                ? $"class={ResolveGpuClass(snapshot.SelectedGpu)},vendor={ResolveGpuVendor(snapshot.SelectedGpu)}"
                : Unavailable;

        return CreateBox(
            key,
            label,
            visible: true,
            required: true,
            displayMode: displayMode,
            displayState: available ? "available" : "unavailable",
            sourceCategory: reportsSelectedDevice
                ? FormatTemperatureSourceCategory(
                    available,
                    snapshot.GpuTemperatureSource.ToString(),
                    snapshot.GpuTemperatureMetadata)
                : "none",
            displayText: display,
            unavailableReason: unavailableReason,
            deviceIdentity: deviceIdentity,
            valueSummary: summaryText,
            selectionState: selectionState);
    }

    /// <summary>
    /// Without a configured adapter, the box returns early as sourceSelectionRequired, before any
    /// identity is resolved or counted.
    /// </summary>
    private static DiagnosticsResourceBox BuildNetworkBox(
        string key,
        string label,
        string displayMode,
        AppSettings settings,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input,
        ref DiagnosticsRedactionSummary summary)
    {
        if (string.IsNullOrWhiteSpace(settings.SelectedNetworkAdapter))
        {
            return CreateBox(
                key,
                label,
                visible: true,
                required: true,
                displayMode: displayMode,
                displayState: "sourceSelectionRequired",
                sourceCategory: "none",
                displayText: Placeholder,
                unavailableReason: "SourceSelectionRequired",
                deviceIdentity: Unavailable,
                valueSummary: Unavailable);
        }

        // The safe label is checked first and the snapshot adapter name second, but neither is
        // emitted; only the token "networkAdapter" is returned when either is non-blank.
        var deviceIdentity = ResolveCoarseDeviceIdentity(
            "networkAdapter",
            input.SafeNetworkSourceLabel,
            snapshot.NetAdapter,
            ref summary);
        // Each direction needs its availability flag plus a finite, non-negative rate, so a
        // negative rate is reported as CounterReadFailed.
        var down = snapshot.NetDownAvailable && IsFiniteNonNegative(snapshot.NetDownMbps);
        var up = snapshot.NetUpAvailable && IsFiniteNonNegative(snapshot.NetUpMbps);
        var downValue = ToolbarValueFormatting.FormatNetworkSpeed(snapshot.NetDownMbps, down);
        var upValue = ToolbarValueFormatting.FormatNetworkSpeed(snapshot.NetUpMbps, up);
        // Only both directions together make the box available. With one or both missing the state
        // is partialUnavailable; this builder has no fully unavailable state.
        var available = down && up;

        return CreateBox(
            key,
            label,
            visible: true,
            required: true,
            displayMode: displayMode,
            displayState: available ? "available" : "partialUnavailable",
            sourceCategory: "networkAdapter",
            displayText: $"down={FormatScaled(downValue)},up={FormatScaled(upValue)}",
            unavailableReason: available ? "None" : "CounterReadFailed",
            deviceIdentity: deviceIdentity,
            valueSummary: "selectedSource=configured",
            directions:
            [
                new DiagnosticsResourceBoxDirection("Down", down, FormatScaled(downValue), down ? "None" : "CounterReadFailed"),
                new DiagnosticsResourceBoxDirection("Up", up, FormatScaled(upValue), up ? "None" : "CounterReadFailed")
            ]);
    }

    /// <summary>
    /// Mirrors the network box: without a configured disk instance it returns early as
    /// sourceSelectionRequired, before any identity is counted.
    /// </summary>
    private static DiagnosticsResourceBox BuildDiskBox(
        string key,
        string label,
        string displayMode,
        AppSettings settings,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input,
        ref DiagnosticsRedactionSummary summary)
    {
        if (string.IsNullOrWhiteSpace(settings.SelectedDiskInstance))
        {
            return CreateBox(
                key,
                label,
                visible: true,
                required: true,
                displayMode: displayMode,
                displayState: "sourceSelectionRequired",
                sourceCategory: "none",
                displayText: Placeholder,
                unavailableReason: "SourceSelectionRequired",
                deviceIdentity: Unavailable,
                valueSummary: Unavailable);
        }

        // Identity is reduced to an uppercase drive letter taken from the safe label, or from the
        // configured instance if the label has none. For example, the label "c: System" yields
        // "C:".
        var deviceIdentity = ResolveSafeDiskIdentity(
            input.SafeDiskSourceLabel,
            settings.SelectedDiskInstance,
            ref summary);
        var read = snapshot.DiskReadAvailable && IsFiniteNonNegative(snapshot.DiskReadMBps);
        var write = snapshot.DiskWriteAvailable && IsFiniteNonNegative(snapshot.DiskWriteMBps);
        var readValue = ToolbarValueFormatting.FormatDriveSpeed(snapshot.DiskReadMBps, read);
        var writeValue = ToolbarValueFormatting.FormatDriveSpeed(snapshot.DiskWriteMBps, write);
        var available = read && write;
        // Capacity and free space come from the input's disk summary when it is known, converted
        // at 1024³ bytes per GB; 512110190592 bytes give "476.9 GB".
        var summaryText = input.DiskSummary.IsKnown
            ? $"capacity={FormatGb(input.DiskSummary.TotalBytes)},free={FormatGb(input.DiskSummary.FreeBytes)}"
            : "selectedSource=configured";

        return CreateBox(
            key,
            label,
            visible: true,
            required: true,
            displayMode: displayMode,
            displayState: available ? "available" : "partialUnavailable",
            sourceCategory: "diskPerformanceCounter",
            displayText: $"read={FormatScaled(readValue)},write={FormatScaled(writeValue)}",
            unavailableReason: available ? "None" : "CounterReadFailed",
            deviceIdentity: deviceIdentity,
            valueSummary: summaryText,
            directions:
            [
                new DiagnosticsResourceBoxDirection("Read", read, FormatScaled(readValue), read ? "None" : "CounterReadFailed"),
                new DiagnosticsResourceBoxDirection("Write", write, FormatScaled(writeValue), write ? "None" : "CounterReadFailed")
            ]);
    }

    /// <summary>
    /// Shared by the Claude and Codex keys; only the source category differs between them.
    /// </summary>
    private static DiagnosticsResourceBox BuildProviderPlaceholderBox(
        string key,
        string label,
        string displayMode,
        string sourceCategory)
        => CreateBox(
            key,
            label,
            visible: true,
            required: true,
            displayMode: displayMode,
            displayState: "providerDetailsReportedSeparately",
            sourceCategory: sourceCategory,
            displayText: Placeholder,
            unavailableReason: "ProviderDetailsReportedSeparately",
            deviceIdentity: Unavailable,
            valueSummary: Unavailable);

    /// <summary>
    /// The single construction path for boxes. Selection state defaults to notApplicable, which
    /// BuildFields uses to drop that field, and null directions become an empty array so callers
    /// can iterate without a null check.
    /// </summary>
    private static DiagnosticsResourceBox CreateBox(
        string key,
        string label,
        bool visible,
        bool required,
        string displayMode,
        string displayState,
        string sourceCategory,
        string displayText,
        string unavailableReason,
        string deviceIdentity,
        string valueSummary,
        IReadOnlyList<DiagnosticsResourceBoxDirection>? directions = null,
        string selectionState = "notApplicable")
        => new(
            key,
            label,
            visible,
            required,
            displayMode,
            displayState,
            sourceCategory,
            displayText,
            unavailableReason,
            deviceIdentity,
            valueSummary,
            selectionState,
            directions ?? Array.Empty<DiagnosticsResourceBoxDirection>());

    /// <summary>
    /// Adds at most one per check for raw identifiers that exist but are kept out of the report; a
    /// pinned adapter id plus a manual CPU sensor key gives 2. The selected GPU counts once whether
    /// it has a Windows adapter identity, a legacy stable id or both.
    /// </summary>
    private static DiagnosticsRedactionSummary CountRawIdentifiers(
        AppSettings settings,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input)
    {
        var rawIdentifierCount = 0;
        if (!string.IsNullOrWhiteSpace(settings.PreferredGpuAdapterId))
        {
            rawIdentifierCount++;
        }

        if (!string.IsNullOrWhiteSpace(settings.LegacyPreferredGpuStableId))
        {
            rawIdentifierCount++;
        }

        if (snapshot.SelectedGpu.HasWindowsAdapterIdentity
            || !string.IsNullOrWhiteSpace(snapshot.SelectedGpu.LegacyStableId))
        {
            rawIdentifierCount++;
        }

        if (!string.IsNullOrWhiteSpace(settings.CpuTemperatureManualSensorKey))
        {
            rawIdentifierCount++;
        }

        if (!string.IsNullOrWhiteSpace(settings.GpuTemperatureManualSensorKey))
        {
            rawIdentifierCount++;
        }

        // A disk label counts only when it holds more than a bare drive letter such as "D:".
        if (!string.IsNullOrWhiteSpace(input.SafeDiskSourceLabel) && IsDiskLabelMoreThanDriveLetter(input.SafeDiskSourceLabel))
        {
            rawIdentifierCount++;
        }

        // A configured adapter or disk instance with no safe label counts as a withheld raw name.
        if (!string.IsNullOrWhiteSpace(settings.SelectedNetworkAdapter)
            && string.IsNullOrWhiteSpace(input.SafeNetworkSourceLabel))
        {
            rawIdentifierCount++;
        }

        if (!string.IsNullOrWhiteSpace(settings.SelectedDiskInstance)
            && string.IsNullOrWhiteSpace(input.SafeDiskSourceLabel))
        {
            rawIdentifierCount++;
        }

        return new DiagnosticsRedactionSummary { RawIdentifierOmittedCount = rawIdentifierCount };
    }

    /// <summary>
    /// Looks for a raw name in order: device snapshot, selected GPU display name, snapshot GPU
    /// name. If all are blank it returns Unavailable without counting; otherwise the token depends
    /// only on the integrated/discrete class, never on the name.
    /// </summary>
    private static string ResolveGpuIdentity(
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input,
        ref DiagnosticsRedactionSummary summary)
    {
        var rawValue = FirstNonEmpty(
            input.DeviceSnapshot.GpuDevice,
            snapshot.SelectedGpu.DisplayName,
            snapshot.GpuName);
        if (rawValue.Length == 0)
        {
            return Unavailable;
        }

        var identityToken = ResolveGpuDeviceIdentityToken(snapshot.SelectedGpu);
        AddOmittedRawDeviceIdentity(ref summary);
        return identityToken;
    }

    /// <summary>
    /// Counts an omission only when the safe label itself held more than a drive letter; a letter
    /// taken from the configured instance adds nothing. So "D:" gives "D:" with no count, and "Data
    /// (E:)" gives "E:" plus one omitted identifier and field.
    /// </summary>
    private static string ResolveSafeDiskIdentity(
        string? safeDiskSourceLabel,
        string selectedDiskInstance,
        ref DiagnosticsRedactionSummary summary)
    {
        var value = FirstNonEmpty(
            ExtractSafeDiskDriveLabel(safeDiskSourceLabel),
            ExtractSafeDiskDriveLabel(selectedDiskInstance));
        if (value.Length == 0)
        {
            return Unavailable;
        }

        if (IsDiskLabelMoreThanDriveLetter(safeDiskSourceLabel))
        {
            summary = summary.Add(new DiagnosticsRedactionSummary
            {
                RawIdentifierOmittedCount = 1,
                OmittedFieldCount = 1
            });
        }

        return value;
    }

    /// <summary>
    /// Returns the caller's fixed token when either input is non-blank and records one omission.
    /// With both blank it returns Unavailable and leaves the summary unchanged.
    /// </summary>
    private static string ResolveCoarseDeviceIdentity(
        string coarseIdentity,
        string? primary,
        string? fallback,
        ref DiagnosticsRedactionSummary summary)
    {
        if (FirstNonEmpty(primary, fallback).Length == 0)
        {
            return Unavailable;
        }

        AddOmittedRawDeviceIdentity(ref summary);
        return coarseIdentity;
    }

    /// <summary>
    /// Records one raw identifier and one field as omitted; shared by the coarse and GPU identity
    /// paths.
    /// </summary>
    private static void AddOmittedRawDeviceIdentity(ref DiagnosticsRedactionSummary summary)
    {
        summary = summary.Add(new DiagnosticsRedactionSummary
        {
            RawIdentifierOmittedCount = 1,
            OmittedFieldCount = 1
        });
    }

    /// <summary>
    /// An unknown class yields the plain "gpu" token.
    /// </summary>
    private static string ResolveGpuDeviceIdentityToken(SelectedGpuIdentity identity)
        => ResolveGpuClass(identity) switch
        {
            "integrated" => "gpuIntegrated",
            "discrete" => "gpuDiscrete",
            _ => "gpu"
        };

    /// <summary>
    /// Finds the first letter-colon pair not directly preceded or followed by another letter. So
    /// "C:" in "C:\" matches, but "ab:" does not. Blank input or no match returns an empty string.
    /// </summary>
    private static string ExtractSafeDiskDriveLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var match = Regex.Match(
            value.Trim(),
            @"(?<![A-Za-z])([A-Za-z]:)(?![A-Za-z])",
            RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return string.Empty;
        }

        return match.Groups[1].Value.ToUpperInvariant();
    }

    /// <summary>
    /// True for any non-blank text other than exactly one letter and a colon after trimming; " d: "
    /// gives false and "D:\" gives true.
    /// </summary>
    private static bool IsDiskLabelMoreThanDriveLetter(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return !Regex.IsMatch(value.Trim(), "^[A-Za-z]:$", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Integrated is checked first, so an identity flagged both ways is reported as integrated.
    /// </summary>
    private static string ResolveGpuClass(SelectedGpuIdentity identity)
    {
        if (identity.IsIntegrated)
        {
            return "integrated";
        }

        if (identity.IsDiscrete)
        {
            return "discrete";
        }

        return "unknown";
    }

    /// <summary>
    /// Uses the vendor text, or the hardware type name when the vendor is blank, and matches
    /// substrings case-insensitively in the fixed order Intel, NVIDIA, AMD, Other. Text containing
    /// both "Intel" and "AMD" therefore reports Intel.
    /// </summary>
    private static string ResolveGpuVendor(SelectedGpuIdentity identity)
    {
        var vendor = FirstNonEmpty(identity.Vendor, identity.HardwareType.ToString());
        if (vendor.Contains("Intel", StringComparison.OrdinalIgnoreCase))
        {
            return "Intel";
        }

        if (vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            || vendor.Contains("Nvidia", StringComparison.OrdinalIgnoreCase))
        {
            return "NVIDIA";
        }

        if (vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || vendor.Contains("Amd", StringComparison.OrdinalIgnoreCase))
        {
            return "AMD";
        }

        if (vendor.Contains("Other", StringComparison.OrdinalIgnoreCase))
        {
            return "Other";
        }

        return Unknown;
    }

    /// <summary>
    /// Selection problems take priority, so a missing or ambiguous device gives NoSelectedGpu
    /// whatever the sensor reported. For the configured and unavailable states the snapshot reason
    /// is translated, and unlisted values, including None, fall to NoSupportedSensor.
    /// </summary>
    private static string MapGpuTemperatureReason(
        GpuTemperatureUnavailableReason reason,
        string selectionState)
    {
        if (selectionState == "chooseNotConfigured")
        {
            return "SourceSelectionRequired";
        }

        if (selectionState == "selectedDeviceMissing" || selectionState == "selectedDeviceAmbiguous")
        {
            return "NoSelectedGpu";
        }

        if (selectionState == "selectedAdapterMismatch")
        {
            return "SelectedAdapterMismatch";
        }

        return reason switch
        {
            GpuTemperatureUnavailableReason.NoSelectedGpu => "NoSelectedGpu",
            GpuTemperatureUnavailableReason.SourceSelectionRequired => "SourceSelectionRequired",
            GpuTemperatureUnavailableReason.NoSupportedSource => "NoSupportedSensor",
            GpuTemperatureUnavailableReason.WaitingForIntegratedProxy => "WarmupSamplePending",
            GpuTemperatureUnavailableReason.SelectedGpuChanged => "SelectedAdapterMismatch",
            GpuTemperatureUnavailableReason.SharedProxyRestricted => "PolicyRejectedSensor",
            _ => "NoSupportedSensor"
        };
    }

    /// <summary>
    /// Decision order matters: an unpinned selection wins, then a missing or ambiguous hint from
    /// the caller, then an adapter-change signal, then an unknown selected GPU. Only after that
    /// does a live reading, or a temperature reason of None, mark the selection configured;
    /// otherwise it is selectedDeviceUnavailable.
    /// </summary>
    private static string ResolveVisibleGpuSelectionState(
        AppSettings settings,
        MetricSnapshot snapshot,
        DiagnosticsResourceBoxProjectionInput input)
    {
        if (!HasConfiguredGpuDeviceSelection(settings))
        {
            return "chooseNotConfigured";
        }

        // Other recognized hint values survive normalization but do not short-circuit; the
        // snapshot checks below decide those cases.
        var hint = NormalizeGpuSelectionStateHint(input.SafeGpuSelectionStateHint);
        if (hint is "selectedDeviceMissing" or "selectedDeviceAmbiguous")
        {
            return hint;
        }

        if (IsSelectedAdapterMismatch(snapshot))
        {
            return "selectedAdapterMismatch";
        }

        if (!snapshot.SelectedGpu.IsKnown)
        {
            return "selectedDeviceMissing";
        }

        if (snapshot.GpuAvailable
            || snapshot.GpuTemperatureAvailable
            || snapshot.GpuTemperatureUnavailableReason == GpuTemperatureUnavailableReason.None)
        {
            return "selectedDeviceConfigured";
        }

        return "selectedDeviceUnavailable";
    }

    /// <summary>
    /// A selection counts only when the policy is Pinned and an adapter id is set; any other policy
    /// gives chooseNotConfigured even if an id is saved.
    /// </summary>
    private static bool HasConfiguredGpuDeviceSelection(AppSettings settings)
        => settings.PreferredGpuPolicy == PreferredGpuPolicy.Pinned
           && !string.IsNullOrWhiteSpace(settings.PreferredGpuAdapterId);

    /// <summary>
    /// A SelectedGpuChanged reason from either the snapshot's GPU temperature reason or its
    /// temperature metadata marks a mismatch.
    /// </summary>
    private static bool IsSelectedAdapterMismatch(MetricSnapshot snapshot)
        => snapshot.GpuTemperatureUnavailableReason == GpuTemperatureUnavailableReason.SelectedGpuChanged
           || snapshot.GpuTemperatureMetadata.UnavailableReason == TemperatureUnavailableReason.SelectedGpuChanged;

    /// <summary>
    /// Passes through only the five known state names; anything else, including null, becomes empty
    /// and matches no hint check.
    /// </summary>
    private static string NormalizeGpuSelectionStateHint(string? value)
        => value switch
        {
            "selectedDeviceConfigured" => "selectedDeviceConfigured",
            "selectedDeviceMissing" => "selectedDeviceMissing",
            "selectedDeviceAmbiguous" => "selectedDeviceAmbiguous",
            "selectedAdapterMismatch" => "selectedAdapterMismatch",
            "selectedDeviceUnavailable" => "selectedDeviceUnavailable",
            _ => string.Empty
        };

    /// <summary>
    /// Only the unpinned case gets its own display state; every other unusable selection shows as
    /// unavailable.
    /// </summary>
    private static string ResolveGpuDisplayState(string selectionState)
        => selectionState == "chooseNotConfigured" ? "sourceSelectionRequired" : "unavailable";

    /// <summary>
    /// Reports the identity category only for states that describe a device and only when the
    /// selected GPU is known; a mismatch with an unknown GPU gives "none".
    /// </summary>
    private static string ResolveGpuSourceCategory(string selectionState, MetricSnapshot snapshot)
    {
        if (!ShouldReportSelectedGpuDevice(selectionState))
        {
            return "none";
        }

        return snapshot.SelectedGpu.IsKnown
            ? "hardwareSnapshot:gpuIdentity"
            : "none";
    }

    /// <summary>
    /// Telemetry is trusted only in the configured state, while ShouldReportSelectedGpuDevice also
    /// covers the mismatch and unavailable states. That gap is why a box can show class and vendor
    /// but no reading.
    /// </summary>
    private static bool IsGpuSelectionTelemetryUsable(string selectionState)
        => selectionState == "selectedDeviceConfigured";

    private static bool ShouldReportSelectedGpuDevice(string selectionState)
        => selectionState is "selectedDeviceConfigured"
            or "selectedAdapterMismatch"
            or "selectedDeviceUnavailable";

    /// <summary>
    /// The default arm is reached for selectedDeviceConfigured. By then
    /// ResolveVisibleGpuSelectionState has already required a known selected GPU, so that state
    /// yields FallbackUnavailable.
    /// </summary>
    private static string ResolveGpuUsageUnavailableReason(
        string selectionState,
        MetricSnapshot snapshot)
        => selectionState switch
        {
            "chooseNotConfigured" => "SourceSelectionRequired",
            "selectedDeviceMissing" => "NoSelectedGpu",
            "selectedDeviceAmbiguous" => "NoSelectedGpu",
            "selectedAdapterMismatch" => "SelectedAdapterMismatch",
            "selectedDeviceUnavailable" => "SelectedDeviceUnavailable",
            _ => snapshot.SelectedGpu.IsKnown ? "FallbackUnavailable" : "NoSelectedGpu"
        };

    /// <summary>
    /// Reports the snapshot's source name, except that an available reading with no accepted sensor
    /// appears as "temperature:available". An unavailable reading always shows the source name.
    /// </summary>
    private static string FormatTemperatureSourceCategory(
        bool available,
        string source,
        TemperatureMetadata metadata)
        => "temperature:" + (available && !metadata.HasAcceptedSensor ? "available" : source);

    /// <summary>
    /// Confidence and the coarse flag are appended only when the metadata has an accepted sensor.
    /// The value stays in Celsius regardless of the user's display unit.
    /// </summary>
    private static string FormatCpuTemperatureValueSummary(MetricSnapshot snapshot)
    {
        var prefix = $"temperatureC={snapshot.CpuTemperature.ToString("F0", CultureInfo.InvariantCulture)}";
        if (!snapshot.CpuTemperatureMetadata.HasAcceptedSensor)
        {
            return prefix;
        }

        return $"{prefix},confidence={snapshot.CpuTemperatureConfidence},coarse={FormatBool(snapshot.CpuTemperatureIsCoarse)}";
    }

    /// <summary>
    /// Confidence is appended only for an accepted sensor, but class and vendor are always
    /// appended.
    /// </summary>
    private static string FormatGpuTemperatureValueSummary(MetricSnapshot snapshot)
    {
        var prefix = $"temperatureC={snapshot.GpuTemperature.ToString("F0", CultureInfo.InvariantCulture)}";
        if (snapshot.GpuTemperatureMetadata.HasAcceptedSensor)
        {
            prefix += $",confidence={snapshot.GpuTemperatureConfidence}";
        }

        return $"{prefix},class={ResolveGpuClass(snapshot.SelectedGpu)},vendor={ResolveGpuVendor(snapshot.SelectedGpu)}";
    }

    /// <summary>
    /// Used for network and disk direction text; a blank unit drops the separating space.
    /// </summary>
    private static string FormatScaled(ScaledValue value)
        => string.IsNullOrWhiteSpace(value.Unit) ? value.Value : $"{value.Value} {value.Unit}";

    /// <summary>
    /// Float overload for RAM gigabytes: zero, negative, NaN or infinite values become Unknown.
    /// Otherwise the value is printed with one decimal in invariant culture, so 15.94 gives "15.9
    /// GB".
    /// </summary>
    private static string FormatGb(float value)
    {
        if (value <= 0f || float.IsNaN(value) || float.IsInfinity(value))
        {
            return Unknown;
        }

        return value.ToString("F1", CultureInfo.InvariantCulture) + " GB";
    }

    private static bool IsFinite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool IsFiniteNonNegative(float value)
        => IsFinite(value) && value >= 0f;

    /// <summary>
    /// Byte overload for disk sizes: null or non-positive becomes Unknown. The division by 1024
    /// three times is done in double.
    /// </summary>
    private static string FormatGb(long? bytes)
    {
        if (!bytes.HasValue || bytes.Value <= 0L)
        {
            return Unknown;
        }

        return (bytes.Value / 1024d / 1024d / 1024d).ToString("F1", CultureInfo.InvariantCulture) + " GB";
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when all values are blank or
    /// none are given; callers test Length == 0 for absence.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static string FormatBool(bool value)
        => value ? "true" : "false";

    /// <summary>
    /// Flags text that resembles a MAC address, an IPv4 address or a GUID, contains one of the
    /// listed keywords (matched case-insensitively), or contains a slash or backslash. It is only
    /// called from SafeSummary.
    /// </summary>
    private static bool LooksLikeForbiddenIdentifier(string value)
    {
        var text = value.Trim();
        if (text.Length == 0)
        {
            return false;
        }

        return Regex.IsMatch(text, @"\b[0-9A-Fa-f]{2}([:-][0-9A-Fa-f]{2}){5}\b", RegexOptions.CultureInvariant)
               || Regex.IsMatch(text, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.CultureInvariant)
               || Regex.IsMatch(text, @"\b[0-9A-Fa-f]{8}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{12}\b", RegexOptions.CultureInvariant)
               || text.Contains("LUID", StringComparison.OrdinalIgnoreCase)
               || text.Contains("stableId", StringComparison.OrdinalIgnoreCase)
               || text.Contains("serial", StringComparison.OrdinalIgnoreCase)
               || text.Contains("volume label", StringComparison.OrdinalIgnoreCase)
               || text.Contains("VPN", StringComparison.OrdinalIgnoreCase)
               || text.Contains("virtual switch", StringComparison.OrdinalIgnoreCase)
               || text.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
               || text.Contains("SMBIOS", StringComparison.OrdinalIgnoreCase)
               || text.Contains("DIMM", StringComparison.OrdinalIgnoreCase)
               || text.Contains('\\', StringComparison.Ordinal)
               || text.Contains('/', StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only trimmed text of at most 64 characters that is not identifier-like and holds
    /// only letters, digits, spaces, commas, equals signs, hyphens and periods. So
    /// "physical=8,logical=16" passes, while "p=8;l=16" becomes Unknown because of the semicolon.
    /// </summary>
    private static string SafeSummary(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Unknown;
        }

        var text = value.Trim();
        if (text.Length > 64 || LooksLikeForbiddenIdentifier(text))
        {
            return Unknown;
        }

        foreach (var ch in text)
        {
            if (!char.IsLetterOrDigit(ch) && ch != ' ' && ch != ',' && ch != '=' && ch != '-' && ch != '.')
            {
                return Unknown;
            }
        }

        return text;
    }
}
