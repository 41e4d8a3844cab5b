/*
 * Builds a diagnostics report snapshot out of one projection input. The input carries app and
 * system metadata, a capability snapshot, counter health, persisted and represented settings,
 * startup-trace and hardware-temperature artifact summaries, reader contention counters and
 * lifecycle entries. Project assembles five sections in a fixed order, and each section builder
 * turns input values into text fields through a few shared normalizers: Safe, Category, Token and
 * the list tokenizers. Values that are blank, too long, contain unexpected characters or fall
 * outside an allow-list collapse to a fallback such as "unknown". Settings identifiers are never
 * printed; they show up as configured/notConfigured states and are tallied in the redaction
 * summary. The class keeps no mutable state, so every call works only from its argument.
 */
using System.Globalization;
using ResourceRadar.Toolbar;

namespace ResourceRadar.Diagnostics;

internal sealed class DiagnosticsAppEnvironmentProjector
{
    /// <summary>
    /// Capitalized fallback used by Safe's default, FormatPositive and the two app-server
    /// startup-trace fields. Most other fields fall back to the lowercase literal "unknown", so
    /// both spellings can appear in one report.
    /// </summary>
    private const string Unknown = "Unknown";
    /// <summary>
    /// Used both as the fallback label of an artifact and as the single lifecycle field when no
    /// lifecycle entries exist.
    /// </summary>
    private const string Unavailable = "Unavailable";

    /// <summary>
    /// Entry point; throws ArgumentNullException for a null input. Null settings are tolerated.
    /// Sections are emitted in this order: App, System, Resource Radar State, External Service
    /// Checks, Application-Specific Diagnostics. The redaction summary is always derived from the
    /// represented settings, the same object every settings-based section reads.
    /// </summary>
    public DiagnosticsReportSnapshot Project(DiagnosticsAppEnvironmentProjectionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A missing persisted settings object becomes a fresh default AppSettings, so the diff and
        // the state section always have something to compare.
        var persistedSettings = input.PersistedSettings ?? new AppSettings();
        // With no represented settings, the persisted object stands in for both sides, and the
        // diff compares that object with itself.
        var representedSettings = input.RepresentedSettings ?? persistedSettings;
        // This persisted-versus-represented diff drives both "Pending Vs Persisted" and "Changed
        // Settings Categories" in the state section.
        var pendingSettingsDiff = AppSettingsDiff.Create(
            persistedSettings,
            representedSettings);

        // Section titles and their order are part of the report text, so renaming or reordering
        // them changes what a reader of the report sees.
        return new DiagnosticsReportSnapshot
        {
            GeneratedAt = input.GeneratedAtUtc,
            Sections =
            [
                new DiagnosticsReportSection("App", BuildAppFields(input.App)),
                new DiagnosticsReportSection("System", BuildSystemFields(
                    input.System,
                    input.EnvironmentCapability,
                    input.PerformanceCounterHealth)),
                new DiagnosticsReportSection("Resource Radar State", BuildStateFields(
                    input,
                    persistedSettings,
                    representedSettings,
                    pendingSettingsDiff)),
                new DiagnosticsReportSection(
                    "External Service Checks",
                    BuildExternalServiceFields(representedSettings)),
                new DiagnosticsReportSection(
                    "Application-Specific Diagnostics",
                    BuildApplicationDiagnosticsFields(input)),
            ],
            RedactionSummary = BuildProjectionRedactionSummary(representedSettings),
        };
    }

    /// <summary>
    /// Every metadata string goes through Safe (trimmed text, any content), Category (exact
    /// allow-list match) or FormatPositive. Nothing is copied through raw except trimmed Name,
    /// Version, Runtime and similar free-text fields.
    /// </summary>
    private static IReadOnlyList<DiagnosticsReportField> BuildAppFields(
        DiagnosticsAppMetadata metadata)
    {
        // Category matches case-sensitively after trimming. A channel of "Beta" or " beta "
        // therefore gives "unknown" and "beta" respectively, and the Process Name field is a fixed
        // literal that does not read the metadata at all.
        return
        [
            DiagnosticsReportField.Text("Name", Safe(metadata.Name, "Resource Radar")),
            DiagnosticsReportField.Text("Version", Safe(metadata.Version)),
            DiagnosticsReportField.Text("Build", SafeBuild(metadata.Build)),
            DiagnosticsReportField.Text("Channel", Category(
                metadata.ReleaseChannel,
                "stable",
                "beta",
                "dev",
                "unknown")),
            DiagnosticsReportField.Text("Install Type", Category(
                metadata.InstallType,
                "installer",
                "portable",
                "unknown")),
            DiagnosticsReportField.Text("Process Name", "ResourceRadar"),
            DiagnosticsReportField.Text("Process ID", FormatPositive(metadata.ProcessId)),
            DiagnosticsReportField.Text(
                "Process Architecture",
                Architecture(metadata.ProcessArchitecture)),
            DiagnosticsReportField.Text("Process Bitness", Category(
                metadata.ProcessBitness,
                "32-bit",
                "64-bit",
                "unknown")),
            DiagnosticsReportField.Text("Process Elevation", Category(
                metadata.ProcessElevation,
                "elevated",
                "standardUser",
                "unknown")),
            DiagnosticsReportField.Text("Manifest Elevation Policy", Category(
                metadata.ManifestElevationPolicy,
                "asInvoker",
                "highestAvailable",
                "requireAdministrator",
                "unknown")),
            DiagnosticsReportField.Text("Runtime", Safe(metadata.Runtime)),
            DiagnosticsReportField.Text(
                "Runtime Category",
                Safe(metadata.RuntimeCategory, "unknown")),
            DiagnosticsReportField.Text(
                "Uptime Bucket",
                Safe(metadata.UptimeBucket, "unknown")),
            DiagnosticsReportField.Text("Single Instance State", Category(
                metadata.SingleInstanceState,
                "owned",
                "duplicateBlocked",
                "unknown")),
        ];
    }

    /// <summary>
    /// Combines three inputs: OS and display metadata, the capability snapshot (integrity, driver
    /// blocklist, thermal counters, driver install state) and the counter-registry health. Each
    /// becomes one text field.
    /// </summary>
    private static IReadOnlyList<DiagnosticsReportField> BuildSystemFields(
        DiagnosticsSystemMetadata metadata,
        EnvironmentCapabilitySnapshot capability,
        PerformanceCounterHealthSnapshot counterHealth)
    {
        // The two DPI fields use different allow-lists: the runtime field expects camelCase values
        // such as "perMonitorV2", while the manifest field expects PascalCase such as
        // "PerMonitorV2". Passing the other casing to either field yields "unknown".
        return
        [
            DiagnosticsReportField.Text("OS", Safe(metadata.OsFamily, "Windows")),
            DiagnosticsReportField.Text("OS Build", Safe(metadata.OsBuildCategory)),
            DiagnosticsReportField.Text(
                "OS Support Category",
                Safe(metadata.OsSupportCategory, "unknown")),
            DiagnosticsReportField.Text(
                "Architecture",
                Architecture(metadata.SystemArchitecture)),
            DiagnosticsReportField.Text("Machine Type", Category(
                metadata.MachineType,
                "desktop",
                "laptop",
                "virtual",
                "unknown")),
            DiagnosticsReportField.Text("Power Mode", Category(
                metadata.PowerMode,
                "plugged",
                "battery",
                "unknown")),
            DiagnosticsReportField.Text("DPI Awareness", Category(
                metadata.DpiAwareness,
                "perMonitorV2",
                "perMonitor",
                "system",
                "unaware",
                "unknown")),
            DiagnosticsReportField.Text("Manifest DPI Awareness", Category(
                metadata.ManifestDpiAwareness,
                "PerMonitorV2",
                "PerMonitor",
                "System",
                "unknown")),
            DiagnosticsReportField.Text(
                "Primary Scale Bucket",
                Safe(metadata.PrimaryScaleBucket, "unknown")),
            DiagnosticsReportField.Text(
                "Current Window Scale Bucket",
                Safe(metadata.CurrentWindowScaleBucket, "unknown")),
            DiagnosticsReportField.Text(
                "Monitor Count Bucket",
                Safe(metadata.MonitorCountBucket, "unknown")),
            DiagnosticsReportField.Text(
                "Memory Integrity (HVCI) Running",
                Category(
                    capability.HvciRunning,
                    "running",
                    "notRunning",
                    "unknown")),
            DiagnosticsReportField.Text(
                "Memory Integrity (HVCI) Configured",
                Category(
                    capability.HvciConfigured,
                    "on",
                    "off",
                    "unknown")),
            DiagnosticsReportField.Text(
                "Vulnerable Driver Blocklist",
                Category(
                    capability.VulnerableDriverBlocklist,
                    "on",
                    "off",
                    "onDefault",
                    "unknown")),
            DiagnosticsReportField.Text(
                "Thermal Zone Counters",
                Category(
                    capability.ThermalZoneCounter,
                    "present",
                    "absent",
                    "unknown")),
            DiagnosticsReportField.Text(
                "PawnIO Driver",
                Category(
                    capability.PawnIoDriver,
                    "installed",
                    "notInstalled",
                    "unknown")),
            DiagnosticsReportField.Text(
                "Performance Counter Registry",
                DescribeCounterRegistryHealth(counterHealth.CounterRegistryHealth)),
        ];
    }

    /// <summary>
    /// Maps an exact-case registry status to report text. Only the three known values pass through,
    /// and "corrupted" gains a repair hint naming the lodctr /R command. Null, other casing or any
    /// other string falls to the discard arm and reads "unknown".
    /// </summary>
    private static string DescribeCounterRegistryHealth(string status)
    {
        return status switch
        {
            "healthy" => "healthy",
            "degraded" => "degraded",
            "corrupted" => "corrupted (repair with lodctr /R)",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Reports settings as flags, enum names, counts and category lists rather than raw values. Two
    /// diffs feed it: the pending diff passed in (persisted vs represented) and a customization
    /// diff built here against default settings.
    /// </summary>
    private static IReadOnlyList<DiagnosticsReportField> BuildStateFields(
        DiagnosticsAppEnvironmentProjectionInput input,
        AppSettings persisted,
        AppSettings represented,
        AppSettingsDiff diff)
    {
        // Diffing a fresh default AppSettings against the represented settings shows what the user
        // has customized at all, as opposed to what is pending; this diff feeds "Customized
        // Settings Categories" and the palette/appearance flags.
        var customizedCategories = AppSettingsDiff.Create(new AppSettings(), represented);
        // Computed once because four fields below read from the same summary: the color and title
        // override counts, the overridden title metrics and the per-metric summary.
        var colorAndTitleSummary = BuildMetricAppearanceDiagnosticsSummary(represented);

        // Temperature scale and counts use the invariant culture, so a decimal separator never
        // depends on the user's locale. Manual sensor keys and network or disk selections appear
        // only as configured/notConfigured, and their raw values are instead counted by
        // BuildProjectionRedactionSummary.
        return
        [
            DiagnosticsReportField.Text(
                "Settings State",
                Token(input.SettingsStateCategory, "loaded")),
            DiagnosticsReportField.Text(
                "Pending Vs Persisted",
                diff.HasChanges ? "pendingChanges" : "matched"),
            DiagnosticsReportField.Text(
                "Settings Save Health",
                Token(input.SettingsSaveHealth, "unknown")),
            DiagnosticsReportField.Text(
                "Always On Top",
                FormatBool(represented.AlwaysOnTop)),
            DiagnosticsReportField.Text(
                "Start With Windows",
                FormatBool(represented.StartWithWindows)),
            DiagnosticsReportField.Text(
                "Start Elevated For Hardware Sensors",
                FormatBool(represented.StartElevatedForHardwareSensors)),
            DiagnosticsReportField.Text(
                "Temperature Unit",
                represented.DisplayTemperatureInFahrenheit ? "Fahrenheit" : "Celsius"),
            DiagnosticsReportField.Text(
                "Temperature Scale C",
                represented.MaxTemperatureScaleC.ToString(CultureInfo.InvariantCulture)),
            DiagnosticsReportField.Text(
                "GPU Device Selection State",
                FormatVisibleGpuDeviceSelectionState(represented)),
            DiagnosticsReportField.Text(
                "GPU Device Selection Configured",
                FormatBool(HasConfiguredGpuDeviceSelection(represented))),
            DiagnosticsReportField.Text(
                "GPU Temperature Selection Source",
                "sharedGpuDeviceSelection"),
            DiagnosticsReportField.Text(
                "CPU Temperature Selection Mode",
                represented.CpuTemperatureSensorSelectionMode.ToString()),
            DiagnosticsReportField.Text(
                "CPU Temperature Manual Sensor Key State",
                FormatSourcePreference(represented.CpuTemperatureManualSensorKey)),
            DiagnosticsReportField.Text(
                "GPU Temperature Selection Mode",
                represented.GpuTemperatureSensorSelectionMode.ToString()),
            DiagnosticsReportField.Text(
                "GPU Temperature Manual Sensor Key State",
                FormatSourcePreference(represented.GpuTemperatureManualSensorKey)),
            DiagnosticsReportField.Text(
                "Network Source Preference",
                FormatSourcePreference(represented.SelectedNetworkAdapter)),
            DiagnosticsReportField.Text(
                "Disk Source Preference",
                FormatSourcePreference(represented.SelectedDiskInstance)),
            DiagnosticsReportField.Text(
                "Metric Order",
                string.Join(
                    ",",
                    AppSettings.NormalizeMetricBoxOrder(represented.MetricBoxOrder))),
            DiagnosticsReportField.Text(
                "Metric Visibility",
                FormatMetricVisibility(represented)),
            DiagnosticsReportField.Text(
                "Metric Display Modes",
                FormatMetricDisplayModes(represented)),
            DiagnosticsReportField.Text(
                "Changed Settings Categories",
                FormatSettingsCategories(diff)),
            DiagnosticsReportField.Text(
                "Customized Settings Categories",
                FormatSettingsCategories(customizedCategories)),
            DiagnosticsReportField.Text(
                "Toolbar Placement Configured",
                FormatBool(IsToolbarPlacementConfigured(represented))),
            DiagnosticsReportField.Text(
                "Metric Palette Customized",
                FormatBool(customizedCategories.HasChanged(
                    AppSettingsFieldChanges.MetricPalette))),
            DiagnosticsReportField.Text(
                "Metric Appearance Customized",
                FormatBool(customizedCategories.HasChanged(
                    AppSettingsFieldChanges.MetricAppearance))),
            DiagnosticsReportField.Text(
                "Metric Color Override Count",
                colorAndTitleSummary.ColorOverrideCount.ToString(
                    CultureInfo.InvariantCulture)),
            DiagnosticsReportField.Text(
                "Metric Title Override Count",
                colorAndTitleSummary.TitleOverrideCount.ToString(
                    CultureInfo.InvariantCulture)),
            DiagnosticsReportField.Text(
                "Metric Title Override Metrics",
                colorAndTitleSummary.TitleOverrideMetrics),
            DiagnosticsReportField.Text(
                "Per-Metric Appearance Override Summary",
                colorAndTitleSummary.PerMetricOverrideSummary),
            DiagnosticsReportField.Text(
                "Line Area Persistence Counts",
                FormatLineAreaPersistenceCounts(represented)),
        ];
    }

    /// <summary>
    /// Reports visibility, browserless-recovery and auto-connect suppression flags for the two
    /// external-service boxes, all taken from the represented settings. Each usage-display setting
    /// is shown as "remaining" or "used" rather than true/false.
    /// </summary>
    private static IReadOnlyList<DiagnosticsReportField> BuildExternalServiceFields(
        AppSettings settings)
    {
        return
        [
            DiagnosticsReportField.Text(
                "Claude Box Visible",
                FormatBool(settings.ShowClaudeBox)),
            DiagnosticsReportField.Text(
                "Claude Browserless Recovery Enabled",
                FormatBool(settings.ClaudeBrowserlessRecoveryEnabled)),
            DiagnosticsReportField.Text(
                "Claude Auto Connect Suppressed",
                FormatBool(settings.ClaudeAutoConnectSuppressed)),
            DiagnosticsReportField.Text(
                "Claude Usage Display",
                settings.ClaudeShowRemaining ? "remaining" : "used"),
            DiagnosticsReportField.Text(
                "Codex Box Visible",
                FormatBool(settings.ShowCodexBox)),
            DiagnosticsReportField.Text(
                "Codex Auto Connect Suppressed",
                FormatBool(settings.CodexAutoConnectSuppressed)),
            DiagnosticsReportField.Text(
                "Codex Usage Display",
                settings.CodexShowRemaining ? "remaining" : "used"),
        ];
    }

    /// <summary>
    /// Starts with startup-registration, session-exit and local-data fields, then appends artifact,
    /// summary, contention and lifecycle groups. The order of the appends below fixes the order in
    /// which those fields appear in the section.
    /// </summary>
    private static IReadOnlyList<DiagnosticsReportField> BuildApplicationDiagnosticsFields(
        DiagnosticsAppEnvironmentProjectionInput input)
    {
        // Fallbacks differ per field: failure codes default to "none", the storage root to
        // "localAppData", and everything else to "unknown" when the token is blank or malformed.
        // Local Data Health is delegated to DiagnosticsLocalDataHealthClassifier with the save
        // health and local-data input.
        var fields = new List<DiagnosticsReportField>
        {
            DiagnosticsReportField.Text(
                "Startup Registration Category",
                Token(input.StartupRegistration.Category, "unknown")),
            DiagnosticsReportField.Text(
                "Startup Registration Last Result",
                Token(input.StartupRegistration.LastResult, "unknown")),
            DiagnosticsReportField.Text(
                "Startup Registration Exit Code Bucket",
                Token(input.StartupRegistration.ExitCodeBucket, "unknown")),
            DiagnosticsReportField.Text(
                "Startup Registration Failure Code",
                Token(input.StartupRegistration.FailureCode, "none")),
            DiagnosticsReportField.Text(
                "Previous Session Exit",
                Token(input.PreviousSessionExitState, "unknown")),
            DiagnosticsReportField.Text(
                "Local Data Health",
                DiagnosticsLocalDataHealthClassifier.ResolveHealth(
                    input.SettingsSaveHealth,
                    input.LocalData)),
            DiagnosticsReportField.Text(
                "Storage Root Kind",
                Token(input.LocalData.StorageRootKind, "localAppData")),
            DiagnosticsReportField.Text(
                "Settings File Health",
                Token(input.LocalData.SettingsFileHealth, "unknown")),
            DiagnosticsReportField.Text(
                "Settings Temp State",
                Token(input.LocalData.SettingsTempState, "unknown")),
            DiagnosticsReportField.Text(
                "Settings Backup State",
                Token(input.LocalData.SettingsBackupState, "unknown")),
            DiagnosticsReportField.Text(
                "App Data Write Health",
                Token(input.LocalData.AppDataWriteHealth, "unknown")),
        };

        // The artifact metadata for the startup trace is adjusted by its parsed summary before
        // printing, so the read status can reflect a summary parse rather than the raw file read.
        AppendStartupTraceArtifactFields(
            fields,
            input.LocalData.StartupTrace,
            input.LocalData.StartupTraceSummary);
        AppendStartupTraceSummaryFields(fields, input.LocalData.StartupTraceSummary);
        // Same pattern for the hardware temperature artifact, but only summaries that came from an
        // artifact source can override its read status.
        AppendHardwareTemperatureArtifactFields(
            fields,
            input.LocalData.HardwareTemperatureDiagnostics,
            input.LocalData.HardwareTemperatureSummary);
        AppendHardwareTemperatureArtifactSummaryFields(
            fields,
            input.LocalData.HardwareTemperatureSummary);
        // Contention counters come last before lifecycle entries; when the counters are not known,
        // each of the four buckets reads "unknown".
        AppendHardwareReaderContentionFields(fields, input.HardwareReaderContention);

        // With no lifecycle entries the section gets one "Lifecycle Categories" field set to
        // "Unavailable" instead of an empty run of numbered fields.
        if (input.LifecycleEntries.Count == 0)
        {
            fields.Add(DiagnosticsReportField.Text("Lifecycle Categories", Unavailable));
        }
        else
        {
            // Each entry yields four fields numbered from 1. With two entries the labels run
            // "Lifecycle 1 Category" through "Lifecycle 2 Observed UTC", eight fields in total, in
            // input order.
            for (var i = 0; i < input.LifecycleEntries.Count; i++)
            {
                var state = input.LifecycleEntries[i];
                var prefix = "Lifecycle " + (i + 1).ToString(CultureInfo.InvariantCulture);
                fields.Add(DiagnosticsReportField.Text(
                    prefix + " Category",
                    Token(state.Category, "unknown")));
                fields.Add(DiagnosticsReportField.Text(
                    prefix + " State",
                    Token(state.State, "unknown")));
                fields.Add(DiagnosticsReportField.Text(
                    prefix + " Code",
                    Token(state.Code, "none")));
                // The observation time is passed as a timestamp field rather than text, so its
                // formatting is left to DiagnosticsReportField.TimestampUtc.
                fields.Add(DiagnosticsReportField.TimestampUtc(
                    prefix + " Observed UTC",
                    state.ObservedAtUtc));
            }
        }

        return fields;
    }

    /// <summary>
    /// Emits six label-prefixed fields for one known artifact. The artifact label goes through
    /// Safe, so any non-blank trimmed text is kept; the five bucket fields go through Token and
    /// read "unknown" when missing or malformed.
    /// </summary>
    private static void AppendArtifactFields(
        ICollection<DiagnosticsReportField> fields,
        DiagnosticsKnownArtifactMetadata metadata,
        string label)
    {
        fields.Add(DiagnosticsReportField.Text(
            label + " Label",
            Safe(metadata.Label, Unavailable)));
        fields.Add(DiagnosticsReportField.Text(
            label + " Exists",
            Token(metadata.ExistsBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            label + " Size",
            Token(metadata.SizeBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            label + " Age",
            Token(metadata.AgeBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            label + " Line Count",
            Token(metadata.LineCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            label + " Read Status",
            Token(metadata.ReadStatusBucket, "unknown")));
    }

    /// <summary>
    /// Thin wrapper that resolves the effective metadata first and then prints it under the
    /// "Startup Trace Artifact" prefix.
    /// </summary>
    private static void AppendStartupTraceArtifactFields(
        ICollection<DiagnosticsReportField> fields,
        DiagnosticsKnownArtifactMetadata metadata,
        DiagnosticsStartupTraceSummary summary)
    {
        AppendArtifactFields(
            fields,
            ResolveStartupTraceArtifactMetadata(metadata, summary),
            "Startup Trace Artifact");
    }

    /// <summary>
    /// Replaces the artifact's read status with one derived from the startup trace summary when
    /// that summary reached a parse outcome. For example, a summary status "partial" with an
    /// artifact read status "ok" gives new metadata with read status "summaryPartial" and line
    /// count "notReported", while exists, size and age keep their tokenized values.
    /// </summary>
    private static DiagnosticsKnownArtifactMetadata ResolveStartupTraceArtifactMetadata(
        DiagnosticsKnownArtifactMetadata metadata,
        DiagnosticsStartupTraceSummary summary)
    {
        var readStatus = ResolveStartupTraceSummaryReadStatus(summary);
        // A summary status other than parsed, partial or parseFailed gives null, and the artifact
        // metadata is printed exactly as supplied.
        if (readStatus is null)
        {
            return metadata;
        }

        var existsBucket = Token(metadata.ExistsBucket, "unknown");
        var sizeBucket = Token(metadata.SizeBucket, "unknown");
        var ageBucket = Token(metadata.AgeBucket, "unknown");
        // When the summary-derived read status equals the artifact's own tokenized read status,
        // the original metadata is kept unchanged, including its line count bucket.
        if (string.Equals(
                readStatus,
                Token(metadata.ReadStatusBucket, "unknown"),
                StringComparison.Ordinal)
            && string.Equals(
                existsBucket,
                Token(metadata.ExistsBucket, "unknown"),
                StringComparison.Ordinal)
            && string.Equals(
                sizeBucket,
                Token(metadata.SizeBucket, "unknown"),
                StringComparison.Ordinal)
            && string.Equals(
                ageBucket,
                Token(metadata.AgeBucket, "unknown"),
                StringComparison.Ordinal))
        {
            return metadata;
        }

        // The rebuilt record carries already-tokenized buckets; AppendArtifactFields tokenizes
        // them again, which leaves valid tokens unchanged.
        return new DiagnosticsKnownArtifactMetadata(
            metadata.Label,
            existsBucket,
            sizeBucket,
            ageBucket,
            LineCountBucket: "notReported",
            readStatus);
    }

    /// <summary>
    /// Wrapper that prints the hardware temperature artifact under its own prefix after resolving
    /// its effective metadata.
    /// </summary>
    private static void AppendHardwareTemperatureArtifactFields(
        ICollection<DiagnosticsReportField> fields,
        DiagnosticsKnownArtifactMetadata metadata,
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        AppendArtifactFields(
            fields,
            ResolveHardwareTemperatureArtifactMetadata(metadata, summary),
            "Hardware Temperature Diagnostics Artifact");
    }

    /// <summary>
    /// Unlike the startup-trace variant there is no unchanged shortcut: any non-null summary read
    /// status rebuilds the metadata with tokenized buckets and a "notReported" line count.
    /// </summary>
    private static DiagnosticsKnownArtifactMetadata ResolveHardwareTemperatureArtifactMetadata(
        DiagnosticsKnownArtifactMetadata metadata,
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        var readStatus = ResolveHardwareTemperatureSummaryReadStatus(summary);
        if (readStatus is null)
        {
            return metadata;
        }

        return new DiagnosticsKnownArtifactMetadata(
            metadata.Label,
            Token(metadata.ExistsBucket, "unknown"),
            Token(metadata.SizeBucket, "unknown"),
            Token(metadata.AgeBucket, "unknown"),
            LineCountBucket: "notReported",
            readStatus);
    }

    /// <summary>
    /// Only summaries whose source names an artifact (file, fallback, fallback after timeout,
    /// fallback with a probe in flight) may override the artifact read status; live-probe sources
    /// return null. Among artifact sources, a status of "parsed" or "stale" gives "summaryParsed",
    /// and anything else gives null so the raw metadata is kept.
    /// </summary>
    private static string? ResolveHardwareTemperatureSummaryReadStatus(
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        var source = Token(summary.SummarySource, "unknown");
        if (source is not ("artifactFile" or "artifactFallback"
            or "artifactFallbackAfterTimeout" or "artifactFallbackProbeInFlight"))
        {
            return null;
        }

        return Token(summary.SummaryStatus, "unknown") switch
        {
            "parsed" or "stale" => "summaryParsed",
            _ => null,
        };
    }

    /// <summary>
    /// Maps the startup trace summary status to a read status: parsed, partial and parseFailed get
    /// "summary"-prefixed names; missing, malformed or other values give null.
    /// </summary>
    private static string? ResolveStartupTraceSummaryReadStatus(
        DiagnosticsStartupTraceSummary summary)
    {
        return Token(summary.SummaryStatus, "unknown") switch
        {
            "parsed" => "summaryParsed",
            "partial" => "summaryPartial",
            "parseFailed" => "summaryParseFailed",
            _ => null,
        };
    }

    /// <summary>
    /// Copies the startup trace summary field by field. State-like fields fall back to
    /// "notObserved" when blank or malformed, count buckets and outcomes to "unknown", and the two
    /// app-server fields to the capitalized Unknown constant.
    /// </summary>
    private static void AppendStartupTraceSummaryFields(
        ICollection<DiagnosticsReportField> fields,
        DiagnosticsStartupTraceSummary summary)
    {
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Summary Status",
            Token(summary.SummaryStatus, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Latest Session Completeness",
            Token(summary.LatestSessionCompleteness, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Latest Session Outcome",
            Token(summary.LatestSessionOutcome, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Startup Count Bucket",
            Token(summary.StartupCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Owner Session Correlation",
            Token(summary.OwnerSessionCorrelation, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Toolbar Shown",
            Token(summary.ToolbarShown, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Toolbar Show Delay Bucket",
            Token(summary.ToolbarShowDelayBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Hardware Start State",
            Token(summary.HardwareStartState, "notObserved")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Hardware Start Delay Bucket",
            Token(summary.HardwareStartDelayBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Startup Guard State",
            Token(summary.StartupGuardState, "notObserved")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Startup Registration State",
            Token(summary.StartupRegistrationState, "notObserved")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Codex Startup State",
            Token(summary.CodexStartupState, "notObserved")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Codex App Server Start Status",
            Token(summary.CodexAppServerStartStatus, Unknown)));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Codex App Server Location Status",
            Token(summary.CodexAppServerLocationStatus, Unknown)));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Codex Runtime Auth Category",
            Token(summary.CodexRuntimeAuthCategory, "notObserved")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Claude Startup State",
            Token(summary.ClaudeStartupState, "notObserved")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Claude Browserless Recovery State",
            Token(summary.ClaudeBrowserlessRecoveryState, "notObserved")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Lifecycle Recovery Count Bucket",
            Token(summary.LifecycleRecoveryCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Settings Window Open Count Bucket",
            Token(summary.SettingsWindowOpenCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Settings Window Stale Reference Count Bucket",
            Token(summary.SettingsWindowStaleReferenceCountBucket, "unknown")));
        // Failure categories are a comma list; one malformed item turns the whole field into
        // "unknown" instead of dropping just that item.
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Failure Categories",
            TokenList(summary.FailureCategories, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Startup Trace Skipped Unsafe Line Count Bucket",
            Token(summary.SkippedUnsafeLineCountBucket, "unknown")));
    }

    /// <summary>
    /// The first six fields are always written. Everything after them needs a non-absent summary: a
    /// status token of "absent" returns early, so an absent capture shows only status, age, source,
    /// probe state, reliability and requirement source.
    /// </summary>
    private static void AppendHardwareTemperatureArtifactSummaryFields(
        ICollection<DiagnosticsReportField> fields,
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Summary Status",
            Token(summary.SummaryStatus, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Capture Age",
            Token(summary.CaptureAge, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Summary Source",
            Token(summary.SummarySource, "unknown")));
        // Probe state and reliability are both derived from the summary source; reliability also
        // folds in the summary status.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Support Probe State",
            ResolveHardwareTemperatureSupportProbeState(summary.SummarySource)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Diagnostics Reliability",
            ResolveHardwareTemperatureDiagnosticsReliability(summary)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Requirement Source",
            Token(summary.TemperatureRequirementSource, "unknown")));

        // The early return compares the tokenized status, so a blank or malformed status reads
        // "unknown" and does not stop the output.
        if (string.Equals(
            Token(summary.SummaryStatus, "unknown"),
            "absent",
            StringComparison.Ordinal))
        {
            return;
        }

        // A selected sensor counts as accepted only when its state is "selected" and provider
        // kind, physical domain and confidence all parse to known enum values. These flags decide
        // below whether selected-sensor details, source and confidence are shown or replaced with
        // "unknown".
        var cpuHasAcceptedCandidateMetadata =
            HasAcceptedTemperatureCandidateMetadata(
                summary.CpuSelectedSensorState,
                summary.CpuSelectedCandidateProviderKind,
                summary.CpuSelectedCandidatePhysicalDomain,
                summary.CpuConfidence);
        // The fallback flag is computed with the primary CpuConfidence value, so fallback sensor
        // details are shown only when that confidence parses as a known value.
        var cpuFallbackHasAcceptedCandidateMetadata =
            HasAcceptedTemperatureCandidateMetadata(
                summary.CpuFallbackSelectedSensorState,
                summary.CpuFallbackSelectedCandidateProviderKind,
                summary.CpuFallbackSelectedCandidatePhysicalDomain,
                summary.CpuConfidence);
        // CPU source and confidence stay visible when either the primary or the fallback selection
        // was accepted.
        var cpuHasAnyAcceptedCandidateMetadata =
            cpuHasAcceptedCandidateMetadata ||
            cpuFallbackHasAcceptedCandidateMetadata;
        var gpuHasAcceptedCandidateMetadata =
            HasAcceptedTemperatureCandidateMetadata(
                summary.GpuSelectedSensorState,
                summary.GpuSelectedCandidateProviderKind,
                summary.GpuSelectedCandidatePhysicalDomain,
                summary.GpuConfidence);

        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Process Elevated",
            Token(summary.ProcessElevated, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature LHM Open State",
            Token(summary.LhmOpenState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature LHM Read State",
            Token(summary.LhmReadState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Hardware Presence",
            Token(summary.CpuHardwarePresence, "unknown")));
        // Attempt state is derived from whether CPU temperature is required and from the shared
        // open/read states; the GPU block below calls the same resolver with its own required
        // flag.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Provider Attempt State",
            ResolveTemperatureProviderAttemptState(
                summary.CpuRequired,
                summary.LhmOpenState,
                summary.LhmReadState)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Provider Result Category",
            ResolveTemperatureProviderResultCategory(
                summary.CpuTemperatureDiagnosisCategory)));
        // The failure reason is a derived field that combines availability, requirement, diagnosis
        // category and sensor counts; see ResolveCpuTemperatureFailureReason for the order of
        // checks.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Failure Reason",
            ResolveCpuTemperatureFailureReason(summary)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Temperature Sensor Count Bucket",
            Token(summary.CpuTemperatureSensorCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Valued Temperature Sensor Count Bucket",
            Token(summary.CpuValuedTemperatureSensorCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Missing Value Temperature Sensor Count Bucket",
            Token(summary.CpuMissingValueTemperatureSensorCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Selected Sensor State",
            Token(summary.CpuSelectedSensorState, "unknown")));
        // When the sensor state says "selected" but the metadata was not accepted, the category,
        // provider and domain fields read "unknown" instead of echoing their tokens.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Selected Sensor Category",
            ResolveVisibleSelectedSensorToken(
                summary.CpuSelectedSensorState,
                summary.CpuSelectedSensorCategory,
                cpuHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Selected Candidate Provider",
            ResolveVisibleSelectedSensorToken(
                summary.CpuSelectedSensorState,
                summary.CpuSelectedCandidateProviderKind,
                cpuHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Selected Candidate Physical Domain",
            ResolveVisibleSelectedSensorToken(
                summary.CpuSelectedSensorState,
                summary.CpuSelectedCandidatePhysicalDomain,
                cpuHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Rejected Candidate Count Bucket",
            Token(summary.CpuRejectedCandidateCountBucket, "unknown")));
        // Rejected candidates use a stricter tuple format, category=domain=reason with an optional
        // trailing "+N" marker, validated by TokenCpuRejectedCandidates.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Rejected Candidates",
            TokenCpuRejectedCandidates(summary.CpuRejectedCandidates, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Diagnosis Category",
            Token(summary.CpuTemperatureDiagnosisCategory, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Selection Mode",
            Token(summary.CpuTemperatureSelectionMode, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Selected Key State",
            Token(summary.CpuTemperatureSelectedKeyState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Manual Sensor State",
            Token(summary.CpuTemperatureManualSensorState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Manual Value State",
            Token(summary.CpuTemperatureManualValueState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Manual Cache State",
            Token(summary.CpuTemperatureManualCacheState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Manual Provider",
            Token(summary.CpuTemperatureManualProviderKind, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Manual Physical Domain",
            Token(summary.CpuTemperatureManualPhysicalDomain, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Manual Confidence",
            Token(summary.CpuTemperatureManualConfidence, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Manual Failure Reason",
            Token(summary.CpuTemperatureManualFailureReason, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Attempted",
            Token(summary.CpuFallbackAttempted, "unknown")));
        // Derived from the fallback-attempted token alone: "true" reads "attempted", "false" or
        // "notAttempted" read "notAttempted".
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Provider Attempt State",
            ResolveCpuFallbackProviderAttemptState(summary.CpuFallbackAttempted)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Result Category",
            ResolveTemperatureProviderResultCategory(
                summary.CpuFallbackDiagnosisCategory)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Hardware Presence",
            Token(summary.CpuFallbackHardwarePresence, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Hardware Count Bucket",
            Token(summary.CpuFallbackHardwareCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Temperature Sensor Count Bucket",
            Token(summary.CpuFallbackTemperatureSensorCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Valued Candidate Count Bucket",
            Token(summary.CpuFallbackValuedCandidateCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Selected Sensor State",
            Token(summary.CpuFallbackSelectedSensorState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Selected Sensor Category",
            ResolveVisibleSelectedSensorToken(
                summary.CpuFallbackSelectedSensorState,
                summary.CpuFallbackSelectedSensorCategory,
                cpuFallbackHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Selected Candidate Provider",
            ResolveVisibleSelectedSensorToken(
                summary.CpuFallbackSelectedSensorState,
                summary.CpuFallbackSelectedCandidateProviderKind,
                cpuFallbackHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Selected Candidate Physical Domain",
            ResolveVisibleSelectedSensorToken(
                summary.CpuFallbackSelectedSensorState,
                summary.CpuFallbackSelectedCandidatePhysicalDomain,
                cpuFallbackHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Rejected Candidate Count Bucket",
            Token(summary.CpuFallbackRejectedCandidateCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Rejected Candidates",
            TokenCpuRejectedCandidates(summary.CpuFallbackRejectedCandidates, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Selected Sensor Reason",
            ResolveVisibleSelectedSensorToken(
                summary.CpuFallbackSelectedSensorState,
                summary.CpuFallbackSelectedSensorReason,
                cpuFallbackHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Fallback Diagnosis Category",
            Token(summary.CpuFallbackDiagnosisCategory, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Required",
            Token(summary.CpuRequired, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Available",
            Token(summary.CpuAvailable, "unknown")));
        // If CPU temperature is reported available but no accepted metadata backs it, the source
        // is printed as "unknown"; otherwise the tokenized source is shown as given.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Source",
            ResolveVisibleTemperatureSource(
                summary.CpuSource,
                summary.CpuAvailable,
                cpuHasAnyAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Confidence",
            ResolveVisibleTemperatureConfidence(
                summary.CpuConfidence,
                summary.CpuAvailable,
                cpuHasAnyAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature CPU Unavailable Reason",
            Token(summary.CpuUnavailableReason, "unknown")));

        // The GPU block mirrors the CPU block but has no fallback provider; it adds per-provider
        // attempt states, per-provider failure reasons and a manual mismatch state.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Hardware Presence",
            Token(summary.GpuHardwarePresence, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Provider Attempt State",
            ResolveTemperatureProviderAttemptState(
                summary.GpuRequired,
                summary.LhmOpenState,
                summary.LhmReadState)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Provider Result Category",
            ResolveTemperatureProviderResultCategory(
                summary.GpuTemperatureDiagnosisCategory)));
        // Both per-provider lists are key=value pairs whose keys must parse as known provider
        // kinds; one bad pair replaces the whole list with "unknown".
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Provider Attempt States",
            TokenGpuProviderAttemptStates(
                summary.GpuProviderAttemptStates,
                "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Provider Failure Reasons",
            TokenGpuProviderFailureReasons(
                summary.GpuProviderFailureReasons,
                "unknown")));
        // GPU failure reason also consults the unavailable reason and, as a last resort, the
        // per-provider failure list; see ResolveGpuTemperatureFailureReason.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Failure Reason",
            ResolveGpuTemperatureFailureReason(summary)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Temperature Sensor Count Bucket",
            Token(summary.GpuTemperatureSensorCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Valued Temperature Sensor Count Bucket",
            Token(summary.GpuValuedTemperatureSensorCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Selected Sensor State",
            Token(summary.GpuSelectedSensorState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Selected Sensor Category",
            ResolveVisibleSelectedSensorToken(
                summary.GpuSelectedSensorState,
                summary.GpuSelectedSensorCategory,
                gpuHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Selected Candidate Provider",
            ResolveVisibleSelectedSensorToken(
                summary.GpuSelectedSensorState,
                summary.GpuSelectedCandidateProviderKind,
                gpuHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Selected Candidate Physical Domain",
            ResolveVisibleSelectedSensorToken(
                summary.GpuSelectedSensorState,
                summary.GpuSelectedCandidatePhysicalDomain,
                gpuHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Rejected Candidate Count Bucket",
            Token(summary.GpuRejectedCandidateCountBucket, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Diagnosis Category",
            Token(summary.GpuTemperatureDiagnosisCategory, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Selection Mode",
            Token(summary.GpuTemperatureSelectionMode, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Selected Key State",
            Token(summary.GpuTemperatureSelectedKeyState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Manual Sensor State",
            Token(summary.GpuTemperatureManualSensorState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Manual Value State",
            Token(summary.GpuTemperatureManualValueState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Manual Cache State",
            Token(summary.GpuTemperatureManualCacheState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Manual Provider",
            Token(summary.GpuTemperatureManualProviderKind, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Manual Physical Domain",
            Token(summary.GpuTemperatureManualPhysicalDomain, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Manual Confidence",
            Token(summary.GpuTemperatureManualConfidence, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Manual Failure Reason",
            Token(summary.GpuTemperatureManualFailureReason, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Manual Mismatch State",
            Token(summary.GpuTemperatureManualMismatchState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Required",
            Token(summary.GpuRequired, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Available",
            Token(summary.GpuAvailable, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Source",
            ResolveVisibleTemperatureSource(
                summary.GpuSource,
                summary.GpuAvailable,
                gpuHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Confidence",
            ResolveVisibleTemperatureConfidence(
                summary.GpuConfidence,
                summary.GpuAvailable,
                gpuHasAcceptedCandidateMetadata)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Unavailable Reason",
            Token(summary.GpuUnavailableReason, "unknown")));

        // These adapter-discovery fields are plain tokens with no cross-checking against each
        // other.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Effective GPU Selection Source",
            Token(summary.EffectiveGpuSelectionSource, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Windows GPU Detected",
            Token(summary.WindowsGpuDetected, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature LHM GPU Found",
            Token(summary.LhmGpuFound, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature DXGI State",
            Token(summary.DxgiState, "unknown")));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature GPU Counter State",
            Token(summary.GpuCounterState, "unknown")));
        // Keys and bucket values are both allow-listed. "cpuTempSensors=2-5,gpuTempSensors=0"
        // prints as given, while "cpuTempSensors=3" or an unlisted key turns the whole field into
        // "unknown".
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Sensor Count Buckets",
            TokenExpectedKeyValueList(
                summary.SensorCountBuckets,
                "unknown",
                ["cpuTempSensors", "gpuTempSensors", "gpuLoadSensors"],
                ["0", "1", "2-5", "6-20", "over20"])));
        // Same bucket vocabulary as ContentionCountBucket produces, applied to adapter counts
        // under the keys visible, mapped and dxgi.
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Temperature Adapter Count Buckets",
            TokenExpectedKeyValueList(
                summary.AdapterCountBuckets,
                "unknown",
                ["visible", "mapped", "dxgi"],
                ["0", "1", "2-5", "6-20", "over20"])));

        // The redaction flags field is written only when the summary supplies flags, so an omitted
        // field means no flags were supplied, while "unknown" means flags were present but
        // malformed or unlisted.
        if (!string.IsNullOrWhiteSpace(summary.RedactionFlags))
        {
            fields.Add(DiagnosticsReportField.Text(
                "Hardware Temperature Redaction Flags",
                TokenExpectedKeyValueList(
                    summary.RedactionFlags,
                    "unknown",
                    ["credentialFilesRead", "tokensCollected", "credentialMaterialCollected"],
                    ["true", "false"])));
        }
    }

    /// <summary>
    /// Four counters share one IsKnown flag; when it is false, each of the four fields reads
    /// "unknown" whatever the counts are.
    /// </summary>
    private static void AppendHardwareReaderContentionFields(
        ICollection<DiagnosticsReportField> fields,
        ResourceRadar.Hardware.HardwareReaderContentionCounters counters)
    {
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Reader In-Flight Skip Count Bucket",
            ContentionCountBucket(counters.IsKnown, counters.InFlightSkipCount)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Reader Operation Timeout Count Bucket",
            ContentionCountBucket(counters.IsKnown, counters.OperationTimeoutCount)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Reader Deferred Preference Apply Count Bucket",
            ContentionCountBucket(counters.IsKnown, counters.DeferredPreferenceApplyCount)));
        fields.Add(DiagnosticsReportField.Text(
            "Hardware Reader Deferred Immediate Refresh Count Bucket",
            ContentionCountBucket(counters.IsKnown, counters.DeferredImmediateRefreshCount)));
    }

    /// <summary>
    /// Buckets a counter into the same labels the key-value lists accept. Zero or negative gives
    /// "0", 1 gives "1", 4 gives "2-5", 7 gives "6-20" and 21 gives "over20"; checks run in
    /// ascending order, so the first matching upper bound wins.
    /// </summary>
    private static string ContentionCountBucket(bool isKnown, long count)
    {
        if (!isKnown)
        {
            return "unknown";
        }

        if (count <= 0) return "0";
        if (count == 1) return "1";
        if (count <= 5) return "2-5";
        if (count <= 20) return "6-20";
        return "over20";
    }

    /// <summary>
    /// Counts identifier-like settings that the report deliberately does not print: each non-blank
    /// GPU id, manual sensor key, network adapter or disk instance adds one. Every entry in the
    /// four line-area persistence dictionaries adds one as well. For example, an adapter id, a
    /// network adapter and three disk scale entries give a count of 5.
    /// </summary>
    private static DiagnosticsRedactionSummary BuildProjectionRedactionSummary(
        AppSettings represented)
    {
        var omittedIdentifiers = 0;
        if (!string.IsNullOrWhiteSpace(represented.PreferredGpuAdapterId))
        {
            omittedIdentifiers++;
        }

        if (!string.IsNullOrWhiteSpace(represented.LegacyPreferredGpuStableId))
        {
            omittedIdentifiers++;
        }

        if (!string.IsNullOrWhiteSpace(represented.CpuTemperatureManualSensorKey))
        {
            omittedIdentifiers++;
        }

        if (!string.IsNullOrWhiteSpace(represented.GpuTemperatureManualSensorKey))
        {
            omittedIdentifiers++;
        }

        if (!string.IsNullOrWhiteSpace(represented.SelectedNetworkAdapter))
        {
            omittedIdentifiers++;
        }

        if (!string.IsNullOrWhiteSpace(represented.SelectedDiskInstance))
        {
            omittedIdentifiers++;
        }

        // Line-area dictionaries are keyed by source, so each entry is treated as one omitted
        // identifier; the same four dictionaries are only counted, never listed, in the state
        // section.
        omittedIdentifiers += CountLineAreaPersistenceKeys(represented);

        // The credential and token flags are fixed to false here; the projection itself never
        // reads credential material.
        return new DiagnosticsRedactionSummary
        {
            RawIdentifierOmittedCount = omittedIdentifiers,
            CredentialsCollected = false,
            TokensCollected = false,
        };
    }

    /// <summary>
    /// Always lists the nine metrics in this fixed order, independent of the user's metric order,
    /// for example "Cpu=visible,CpuTemp=hidden,Ram=visible,...".
    /// </summary>
    private static string FormatMetricVisibility(AppSettings settings)
    {
        return string.Join(
            ",",
            FormatMetricState("Cpu", settings.ShowCpuBox),
            FormatMetricState("CpuTemp", settings.ShowCpuTempBox),
            FormatMetricState("Ram", settings.ShowRamBox),
            FormatMetricState("Gpu", settings.ShowGpuBox),
            FormatMetricState("GpuTemp", settings.ShowGpuTempBox),
            FormatMetricState("Network", settings.ShowNetworkBox),
            FormatMetricState("Disk", settings.ShowDiskBox),
            FormatMetricState("Claude", settings.ShowClaudeBox),
            FormatMetricState("Codex", settings.ShowCodexBox));
    }

    /// <summary>
    /// Iterates the normalized metric order, the same sequence the "Metric Order" field prints, so
    /// both fields line up key for key. Each mode is appended through string concatenation, which
    /// uses the mode's ToString.
    /// </summary>
    private static string FormatMetricDisplayModes(AppSettings settings)
    {
        var modes = new List<string>();
        foreach (var key in AppSettings.NormalizeMetricBoxOrder(settings.MetricBoxOrder))
        {
            var mode = settings.GetDisplayMode(key);
            modes.Add(key + "=" + mode);
        }

        return string.Join(",", modes);
    }

    /// <summary>
    /// Turns a diff into short category labels in a fixed order, so the output does not depend on
    /// which fields changed first. Used for both the pending diff and the customization diff; with
    /// no changed categories the result is "none".
    /// </summary>
    private static string FormatSettingsCategories(AppSettingsDiff diff)
    {
        var changes = new List<string>();
        AddIfChanged(changes, diff, AppSettingsFieldChanges.StartWithWindows, "startupRegistration");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.StartElevatedForHardwareSensors, "startupElevation");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.AlwaysOnTop, "alwaysOnTop");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.DisplayTemperatureUnit, "temperatureUnit");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.MaxTemperatureScale, "temperatureScale");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.SelectedDiskSource, "diskSource");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.SelectedNetworkSource, "networkSource");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.PreferredGpuSelection, "gpuPreference");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.MetricVisibility, "metricVisibility");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.MetricOrder, "metricOrder");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.MetricDisplayModes, "metricDisplayModes");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.MetricPalette, "metricPalette");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.MetricAppearance, "metricAppearance");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.ToolbarPlacement, "toolbarPlacement");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.ClaudeServiceEnabled, "claudeService");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.ClaudeBrowserlessRecoveryEnabled,
            "claudeBrowserlessRecovery");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.ClaudeAutoConnectSuppressed,
            "claudeAutoConnectSuppression");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.ClaudeShowRemaining,
            "claudeUsageDisplay");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.CodexServiceEnabled, "codexService");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.CodexAutoConnectSuppressed,
            "codexAutoConnectSuppression");
        AddIfChanged(changes, diff, AppSettingsFieldChanges.CodexShowRemaining, "codexUsageDisplay");
        // The four line-area persistence flags, disk and network scales plus their timestamps,
        // collapse into one "lineAreaScalePersistence" label if any of them changed.
        if (diff.Intersects(AppSettingsFieldChanges.PersistedDiskLineAreaScales
            | AppSettingsFieldChanges.PersistedNetworkLineAreaScales
            | AppSettingsFieldChanges.PersistedDiskLineAreaTimestamps
            | AppSettingsFieldChanges.PersistedNetworkLineAreaTimestamps))
        {
            changes.Add("lineAreaScalePersistence");
        }

        return changes.Count == 0 ? "none" : string.Join(",", changes);
    }

    /// <summary>
    /// Adds the label only when the diff reports that field changed; the caller's call order fixes
    /// the label order.
    /// </summary>
    private static void AddIfChanged(
        ICollection<string> changes,
        AppSettingsDiff diff,
        AppSettingsFieldChanges field,
        string label)
    {
        if (diff.HasChanged(field))
        {
            changes.Add(label);
        }
    }

    private static string FormatMetricState(string key, bool visible)
    {
        return key + "=" + (visible ? "visible" : "hidden");
    }

    /// <summary>
    /// Placement counts as configured when either coordinate is set, so a stored left without a top
    /// still reports true.
    /// </summary>
    private static bool IsToolbarPlacementConfigured(AppSettings settings)
        => settings.ToolbarLeft.HasValue || settings.ToolbarTop.HasValue;

    /// <summary>
    /// Prints entry counts only, never keys, for example
    /// "diskScales=2,networkScales=0,diskTouches=2,networkTouches=0"; a null dictionary counts as
    /// 0.
    /// </summary>
    private static string FormatLineAreaPersistenceCounts(AppSettings settings)
        => "diskScales=" + CountDictionaryEntries(settings.PersistedDiskLineAreaScaleMBpsBySource)
              .ToString(CultureInfo.InvariantCulture) +
           ",networkScales=" + CountDictionaryEntries(settings.PersistedNetworkLineAreaScaleMbpsBySource)
              .ToString(CultureInfo.InvariantCulture) +
           ",diskTouches=" + CountDictionaryEntries(settings.PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource)
              .ToString(CultureInfo.InvariantCulture) +
           ",networkTouches=" + CountDictionaryEntries(settings.PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource)
              .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Sums the same four dictionaries that FormatLineAreaPersistenceCounts prints, so the
    /// redaction count stays consistent with the printed counts.
    /// </summary>
    private static int CountLineAreaPersistenceKeys(AppSettings settings)
        => CountDictionaryEntries(settings.PersistedDiskLineAreaScaleMBpsBySource)
            + CountDictionaryEntries(settings.PersistedNetworkLineAreaScaleMbpsBySource)
            + CountDictionaryEntries(settings.PersistedDiskLineAreaScaleLastUsedUnixSecondsBySource)
            + CountDictionaryEntries(settings.PersistedNetworkLineAreaScaleLastUsedUnixSecondsBySource);

    /// <summary>
    /// Null-tolerant count helper: a missing dictionary is treated as empty rather than throwing.
    /// </summary>
    private static int CountDictionaryEntries<TKey, TValue>(
        IReadOnlyDictionary<TKey, TValue>? values)
        where TKey : notnull
    {
        return values?.Count ?? 0;
    }

    /// <summary>
    /// Compares every metric's normalized appearance with the normalized defaults. A null
    /// MetricAppearance is replaced by defaults before normalizing, so it reports no overrides. For
    /// example, a custom CPU line color and title plus a custom RAM high color give 2 color
    /// overrides, 1 title override, title metrics "Cpu" and summary
    /// "Cpu=lineAreaColor,titleName;Ram=highColor".
    /// </summary>
    private static MetricAppearanceDiagnosticsSummary BuildMetricAppearanceDiagnosticsSummary(
        AppSettings settings)
    {
        // Both sides pass through CloneNormalized, so only differences that survive normalization
        // count as overrides.
        var defaults = new PerMetricAppearanceSettings().CloneNormalized();
        var current = (settings.MetricAppearance ?? new PerMetricAppearanceSettings())
            .CloneNormalized();
        var titleOverrideMetrics = new List<string>();
        var perMetricSummaries = new List<string>();
        var colorOverrideCount = 0;
        var titleOverrideCount = 0;

        // The nine calls share the two lists and the two counters by ref; their order fixes the
        // order of metrics in the title list and the per-metric summary.
        AddMetricAppearanceSummary(
            "Cpu", defaults.Cpu, current.Cpu,
            titleOverrideMetrics, perMetricSummaries,
            ref colorOverrideCount, ref titleOverrideCount);
        AddMetricAppearanceSummary(
            "CpuTemp", defaults.CpuTemp, current.CpuTemp,
            titleOverrideMetrics, perMetricSummaries,
            ref colorOverrideCount, ref titleOverrideCount);
        AddMetricAppearanceSummary(
            "Ram", defaults.Ram, current.Ram,
            titleOverrideMetrics, perMetricSummaries,
            ref colorOverrideCount, ref titleOverrideCount);
        AddMetricAppearanceSummary(
            "Gpu", defaults.Gpu, current.Gpu,
            titleOverrideMetrics, perMetricSummaries,
            ref colorOverrideCount, ref titleOverrideCount);
        AddMetricAppearanceSummary(
            "GpuTemp", defaults.GpuTemp, current.GpuTemp,
            titleOverrideMetrics, perMetricSummaries,
            ref colorOverrideCount, ref titleOverrideCount);
        AddMetricAppearanceSummary(
            "Network", defaults.Network, current.Network,
            titleOverrideMetrics, perMetricSummaries,
            ref colorOverrideCount, ref titleOverrideCount);
        AddMetricAppearanceSummary(
            "Disk", defaults.Disk, current.Disk,
            titleOverrideMetrics, perMetricSummaries,
            ref colorOverrideCount, ref titleOverrideCount);
        AddMetricAppearanceSummary(
            "Claude", defaults.Claude, current.Claude,
            titleOverrideMetrics, perMetricSummaries,
            ref colorOverrideCount, ref titleOverrideCount);
        AddMetricAppearanceSummary(
            "Codex", defaults.Codex, current.Codex,
            titleOverrideMetrics, perMetricSummaries,
            ref colorOverrideCount, ref titleOverrideCount);

        // Empty lists become "none" so the report never shows an empty value; metrics are joined
        // by ";" and categories within a metric by ",".
        return new MetricAppearanceDiagnosticsSummary(
            colorOverrideCount,
            titleOverrideCount,
            titleOverrideMetrics.Count == 0
                ? "none"
                : string.Join(",", titleOverrideMetrics),
            perMetricSummaries.Count == 0
                ? "none"
                : string.Join(";", perMetricSummaries));
    }

    /// <summary>
    /// Checks eight color slots and then the title for one metric. Each differing color raises the
    /// shared color count, and a differing title raises the title count and records the metric key.
    /// A summary entry is added only if at least one category differed.
    /// </summary>
    private static void AddMetricAppearanceSummary(
        string metricKey,
        MetricAppearanceEntry defaults,
        MetricAppearanceEntry current,
        ICollection<string> titleOverrideMetrics,
        ICollection<string> perMetricSummaries,
        ref int colorOverrideCount,
        ref int titleOverrideCount)
    {
        var categories = new List<string>();

        AddColorOverrideCategory(
            categories,
            defaults.LineAreaColorHex,
            current.LineAreaColorHex,
            "lineAreaColor",
            ref colorOverrideCount);
        AddColorOverrideCategory(
            categories,
            defaults.SecondaryLineAreaColorHex,
            current.SecondaryLineAreaColorHex,
            "secondaryLineAreaColor",
            ref colorOverrideCount);
        AddColorOverrideCategory(
            categories,
            defaults.TitleBackgroundColorHex,
            current.TitleBackgroundColorHex,
            "titleBackground",
            ref colorOverrideCount);
        AddColorOverrideCategory(
            categories,
            defaults.TitleFontColorHex,
            current.TitleFontColorHex,
            "titleFont",
            ref colorOverrideCount);
        AddColorOverrideCategory(
            categories,
            defaults.LowColorHex,
            current.LowColorHex,
            "lowColor",
            ref colorOverrideCount);
        AddColorOverrideCategory(
            categories,
            defaults.MediumColorHex,
            current.MediumColorHex,
            "mediumColor",
            ref colorOverrideCount);
        AddColorOverrideCategory(
            categories,
            defaults.OrangeColorHex,
            current.OrangeColorHex,
            "orangeColor",
            ref colorOverrideCount);
        AddColorOverrideCategory(
            categories,
            defaults.HighColorHex,
            current.HighColorHex,
            "highColor",
            ref colorOverrideCount);

        // Ordinal comparison, so a title that differs from the default only by letter case still
        // counts as an override.
        if (!string.Equals(defaults.TitleName, current.TitleName, StringComparison.Ordinal))
        {
            titleOverrideCount++;
            titleOverrideMetrics.Add(metricKey);
            categories.Add("titleName");
        }

        if (categories.Count > 0)
        {
            perMetricSummaries.Add(
                metricKey + "=" + string.Join(",", categories));
        }
    }

    /// <summary>
    /// Counts one color override and records its category when the current hex string differs
    /// ordinally from the default, so any difference left after normalization, including case,
    /// counts.
    /// </summary>
    private static void AddColorOverrideCategory(
        ICollection<string> categories,
        string defaults,
        string current,
        string category,
        ref int colorOverrideCount)
    {
        if (string.Equals(defaults, current, StringComparison.Ordinal))
        {
            return;
        }

        colorOverrideCount++;
        categories.Add(category);
    }

    /// <summary>
    /// Reduces an identifier to whether it is set, so the report never carries the identifier
    /// itself; whitespace-only counts as not configured.
    /// </summary>
    private static string FormatSourcePreference(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "notConfigured" : "configured";
    }

    /// <summary>
    /// Report wording for the GPU selection; it uses the same test as the "GPU Device Selection
    /// Configured" flag, so the two fields always agree.
    /// </summary>
    private static string FormatVisibleGpuDeviceSelectionState(AppSettings settings)
    {
        return HasConfiguredGpuDeviceSelection(settings)
            ? "selectedDeviceConfigured"
            : "chooseNotConfigured";
    }

    /// <summary>
    /// Both conditions are needed: a stored adapter id under a policy other than Pinned reports not
    /// configured here, though BuildProjectionRedactionSummary still counts that id as an omitted
    /// identifier.
    /// </summary>
    private static bool HasConfiguredGpuDeviceSelection(AppSettings settings)
    {
        return settings.PreferredGpuPolicy == ResourceRadar.Hardware.PreferredGpuPolicy.Pinned &&
               !string.IsNullOrWhiteSpace(settings.PreferredGpuAdapterId);
    }

    /// <summary>
    /// Null, zero and negative process ids all print as the capitalized Unknown constant; only
    /// positive values are printed, using invariant formatting.
    /// </summary>
    private static string FormatPositive(int? value)
    {
        return value is > 0 ? value.Value.ToString(CultureInfo.InvariantCulture) : Unknown;
    }

    /// <summary>
    /// Architecture values share one allow-list for both the process and the system architecture
    /// fields; "unknown" is itself one of the allowed values.
    /// </summary>
    private static string Architecture(string value)
    {
        return Category(value, "x64", "arm64", "x86", "unknown");
    }

    /// <summary>
    /// Returns the allow-listed literal rather than the input, so the output never carries caller
    /// text. Trimming happens first, but matching is case-sensitive: " x64 " gives "x64", while
    /// "X64", blank or null give "unknown".
    /// </summary>
    private static string Category(string? value, params string[] allowedValues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        var candidate = value.Trim();
        foreach (var allowed in allowedValues)
        {
            if (string.Equals(candidate, allowed, StringComparison.Ordinal))
            {
                return allowed;
            }
        }

        return "unknown";
    }

    /// <summary>
    /// Maps a summary source to a coarse probe state. Live and artifact sources that waited on a
    /// probe map to "inFlight", both timeout variants map to "timedOut", and pure artifact sources
    /// map to "artifactOnly"; any other or malformed source gives "unknown".
    /// </summary>
    private static string ResolveHardwareTemperatureSupportProbeState(string? summarySource)
    {
        return Token(summarySource, "unknown") switch
        {
            "liveProbe" or "cachedLiveProbe" => "completed",
            "liveProbeInFlight" or "artifactFallbackProbeInFlight" => "inFlight",
            "liveProbeTimedOut" or "artifactFallbackAfterTimeout" => "timedOut",
            "liveProbeFailed" => "failed",
            "artifactFile" or "artifactFallback" => "artifactOnly",
            "absent" => "notAvailable",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Joins the status token with a source suffix, for example status "stale" and source
    /// "cachedLiveProbe" give "staleCachedLiveProbe". An "absent" source gives "absent" whatever
    /// the status is, and an unlisted source gives the status token alone.
    /// </summary>
    private static string ResolveHardwareTemperatureDiagnosticsReliability(
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        var status = Token(summary.SummaryStatus, "unknown");
        var source = Token(summary.SummarySource, "unknown");
        return source switch
        {
            "liveProbe" => status + "LiveProbe",
            "cachedLiveProbe" => status + "CachedLiveProbe",
            "liveProbeInFlight" => status + "LiveProbeInFlight",
            "artifactFallbackProbeInFlight" => status + "ArtifactFallbackProbeInFlight",
            "liveProbeTimedOut" => status + "LiveProbeTimedOut",
            "artifactFallbackAfterTimeout" => status + "ArtifactFallbackAfterTimeout",
            "liveProbeFailed" => status + "LiveProbeFailed",
            "artifactFile" => status + "ArtifactFile",
            "artifactFallback" => status + "ArtifactFallback",
            "absent" => "absent",
            _ => status,
        };
    }

    /// <summary>
    /// Checks run in order: not required gives "skippedNotRequired", and a required flag other than
    /// the exact token "true" gives "unknown". After that, "notAttempted" in either state outranks
    /// "failed". Only both states "succeeded" give "attempted", and pairs such as succeeded plus
    /// unknown give "unknown".
    /// </summary>
    private static string ResolveTemperatureProviderAttemptState(
        string? required,
        string? lhmOpenState,
        string? lhmReadState)
    {
        var requiredToken = Token(required, "unknown");
        if (string.Equals(requiredToken, "false", StringComparison.Ordinal))
        {
            return "skippedNotRequired";
        }

        if (!string.Equals(requiredToken, "true", StringComparison.Ordinal))
        {
            return "unknown";
        }

        var openState = Token(lhmOpenState, "unknown");
        var readState = Token(lhmReadState, "unknown");

        if (openState == "notAttempted" || readState == "notAttempted")
        {
            return "notAttempted";
        }

        if (openState == "failed" || readState == "failed")
        {
            return "attemptedFailed";
        }

        return openState == "succeeded" && readState == "succeeded"
            ? "attempted"
            : "unknown";
    }

    /// <summary>
    /// Accepts "notAttempted" as well as "false" for a fallback that did not run; any other token,
    /// including blank, gives "unknown".
    /// </summary>
    private static string ResolveCpuFallbackProviderAttemptState(string? attempted)
    {
        return Token(attempted, "unknown") switch
        {
            "true" => "attempted",
            "false" or "notAttempted" => "notAttempted",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Groups many diagnosis names, including CPU, GPU and fallback variants, into a handful of
    /// result categories such as "sensorPresentButNull", "policyRejected" and "unavailable". A
    /// missing hardware or elevation problem is grouped with "unavailable" here, while the
    /// failure-reason resolvers keep them distinct.
    /// </summary>
    private static string ResolveTemperatureProviderResultCategory(string? diagnosisCategory)
    {
        return Token(diagnosisCategory, "unknown") switch
        {
            "available" => "available",
            "notRequired" or "notAttempted" => "skipped",
            "lhmOpenFailed" or "lhmReadFailed" => "providerUnavailable",
            "cpuTemperatureSensorsPresentNoValues"
                or "gpuTemperatureSensorsPresentNoValues"
                or "cpuTemperatureSensorsPresentNoValuesElevated"
                or "cpuTemperatureFallbackSensorsPresentNoValues"
                or "fallbackTemperatureSensorsPresentNoValues" => "sensorPresentButNull",
            "invalidSensorValue"
                or "cpuTemperatureFallbackInvalidSensorValue"
                or "fallbackInvalidSensorValue" => "validationRejected",
            "cpuCandidatesPolicyRejected"
                or "gpuCandidatesPolicyRejected"
                or "cpuTemperatureFallbackCandidatesPolicyRejected"
                or "fallbackCandidatesPolicyRejected" => "policyRejected",
            "cpuTemperatureFallbackSensorsMissing"
                or "processNotElevated"
                or "cpuHardwareMissing"
                or "gpuHardwareMissing"
                or "cpuTemperatureSensorsMissing"
                or "gpuTemperatureSensorsMissing"
                or "cpuTemperatureFallbackHardwareMissing"
                or "cpuTemperatureFallbackUnavailable"
                or "fallbackTemperatureSensorsMissing"
                or "fallbackHardwareMissing" => "unavailable",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Order matters: an unusable summary (status not parsed or stale) gives a probe-based
    /// "unknown..." reason, and available gives "none" before any category is read. Explicitly not
    /// required gives "notRequired", and only then is the diagnosis category consulted.
    /// </summary>
    private static string ResolveCpuTemperatureFailureReason(
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        if (!HasUsableHardwareTemperatureSummary(summary))
        {
            return ResolveUnknownHardwareTemperatureFailureReason(summary);
        }

        if (string.Equals(Token(summary.CpuAvailable, "unknown"), "true", StringComparison.Ordinal))
        {
            return "none";
        }

        if (string.Equals(Token(summary.CpuRequired, "unknown"), "false", StringComparison.Ordinal))
        {
            return "notRequired";
        }

        var category = Token(summary.CpuTemperatureDiagnosisCategory, "unknown");
        // Infers a null-values reason when no category was recorded. For example, category
        // missing, sensor count bucket "2-5" and valued count "0" give
        // "sensorNamesPresentAllValuesNull".
        if (category == "unknown" &&
            IsPositiveCountBucket(summary.CpuTemperatureSensorCountBucket) &&
            string.Equals(
                Token(summary.CpuValuedTemperatureSensorCountBucket, "unknown"),
                "0",
                StringComparison.Ordinal))
        {
            return "sensorNamesPresentAllValuesNull";
        }

        // Primary and fallback diagnosis names map onto one shared failure-reason vocabulary; for
        // instance both "cpuCandidatesPolicyRejected" and "fallbackCandidatesPolicyRejected"
        // become "rejectedSensorDomain".
        return category switch
        {
            "available" => "none",
            "notRequired" or "notAttempted" => "notRequired",
            "lhmOpenFailed" or "lhmReadFailed" => "providerUnavailable",
            "processNotElevated" => "processNotElevated",
            "cpuHardwareMissing" => "cpuHardwareMissing",
            "cpuTemperatureSensorsMissing" => "sensorNamesMissing",
            "cpuTemperatureSensorsPresentNoValues"
                or "cpuTemperatureSensorsPresentNoValuesElevated"
                or "cpuTemperatureFallbackSensorsPresentNoValues"
                or "fallbackTemperatureSensorsPresentNoValues" => "sensorNamesPresentAllValuesNull",
            "invalidSensorValue"
                or "cpuTemperatureFallbackInvalidSensorValue"
                or "fallbackInvalidSensorValue" => "invalidSensorValue",
            "cpuCandidatesPolicyRejected"
                or "cpuTemperatureFallbackCandidatesPolicyRejected"
                or "fallbackCandidatesPolicyRejected" => "rejectedSensorDomain",
            "cpuTemperatureFallbackHardwareMissing"
                or "fallbackHardwareMissing" => "fallbackHardwareMissing",
            "cpuTemperatureFallbackSensorsMissing"
                or "fallbackTemperatureSensorsMissing" => "fallbackSensorsMissing",
            "cpuTemperatureFallbackUnavailable" => "fallbackUnavailable",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Same leading checks as the CPU resolver. The unavailable reason is consulted before the
    /// diagnosis category, and any category without a mapping falls back to the highest-priority
    /// reason in the per-provider failure list.
    /// </summary>
    private static string ResolveGpuTemperatureFailureReason(
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        if (!HasUsableHardwareTemperatureSummary(summary))
        {
            return ResolveUnknownHardwareTemperatureFailureReason(summary);
        }

        if (string.Equals(Token(summary.GpuAvailable, "unknown"), "true", StringComparison.Ordinal))
        {
            return "none";
        }

        if (string.Equals(Token(summary.GpuRequired, "unknown"), "false", StringComparison.Ordinal))
        {
            return "notRequired";
        }

        var unavailableReason = Token(summary.GpuUnavailableReason, "unknown");
        // Unavailable reasons are matched exactly as spelled here, in PascalCase; both
        // selection-missing values map to "gpuDeviceNotSelected".
        if (unavailableReason is "SourceSelectionRequired" or "NoSelectedGpu")
        {
            return "gpuDeviceNotSelected";
        }

        if (string.Equals(unavailableReason, "SelectedGpuChanged", StringComparison.Ordinal))
        {
            return "selectedAdapterMismatch";
        }

        if (string.Equals(unavailableReason, "SharedProxyRestricted", StringComparison.Ordinal))
        {
            return "rejectedSensorDomain";
        }

        var category = Token(summary.GpuTemperatureDiagnosisCategory, "unknown");
        if (category == "unknown" &&
            IsPositiveCountBucket(summary.GpuTemperatureSensorCountBucket) &&
            string.Equals(
                Token(summary.GpuValuedTemperatureSensorCountBucket, "unknown"),
                "0",
                StringComparison.Ordinal))
        {
            return "sensorNamesPresentAllValuesNull";
        }

        var reasonFromCategory = category switch
        {
            "available" => "none",
            "notRequired" or "notAttempted" => "notRequired",
            "lhmOpenFailed" or "lhmReadFailed" => "providerUnavailable",
            "processNotElevated" => "processNotElevated",
            "gpuHardwareMissing" => "gpuHardwareMissing",
            "gpuTemperatureSensorsMissing" => "sensorNamesMissing",
            "gpuTemperatureSensorsPresentNoValues" => "sensorNamesPresentAllValuesNull",
            "invalidSensorValue" => "invalidSensorValue",
            "gpuCandidatesPolicyRejected" => "rejectedSensorDomain",
            _ => "unknown",
        };

        // For example, category "unknown", no inferred null-value case and per-provider reasons
        // listing "providerTimeout" give "providerTimeout".
        return reasonFromCategory != "unknown"
            ? reasonFromCategory
            : ResolvePrimaryGpuProviderFailureReason(summary.GpuProviderFailureReasons);
    }

    /// <summary>
    /// Only parsed and stale summaries are trusted for failure reasons; any other status, including
    /// blank, sends the resolvers to the probe-based reason.
    /// </summary>
    private static bool HasUsableHardwareTemperatureSummary(
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        var status = Token(summary.SummaryStatus, "unknown");
        return status is "parsed" or "stale";
    }

    /// <summary>
    /// Distinguishes why the reason is unknown: probe in flight, timed out or failed get their own
    /// labels. Every other probe state, including "completed" and "artifactOnly", asks for a
    /// diagnostics artifact.
    /// </summary>
    private static string ResolveUnknownHardwareTemperatureFailureReason(
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        return ResolveHardwareTemperatureSupportProbeState(summary.SummarySource) switch
        {
            "inFlight" => "unknownLiveProbeInFlight",
            "timedOut" => "unknownProbeTimedOut",
            "failed" => "unknownLiveProbeFailed",
            _ => "unknownNeedsDiagnosticsArtifact",
        };
    }

    /// <summary>
    /// Picks one reason from a provider=reason list by priority. The outer loop walks the priority
    /// list and the inner loop walks the pairs, so the earliest priority wins regardless of pair
    /// order: pairs with "providerTimeout" and "selectedAdapterMismatch" give
    /// "selectedAdapterMismatch". Reasons missing from the priority list, such as "notRequired",
    /// give "unknown".
    /// </summary>
    private static string ResolvePrimaryGpuProviderFailureReason(string? value)
    {
        var tokenized = TokenGpuProviderFailureReasons(value, "unknown");
        // "none" is only reached when the whole field is literally "none"; a malformed list
        // tokenizes to "unknown" and stays "unknown" here.
        if (string.Equals(tokenized, "none", StringComparison.Ordinal))
        {
            return "none";
        }

        if (string.Equals(tokenized, "unknown", StringComparison.Ordinal))
        {
            return "unknown";
        }

        var pairs = tokenized.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var preferredFailure in new[]
                 {
                     "selectedAdapterMismatch",
                     "providerRuntimeMissing",
                     "providerTimeout",
                     "providerUnsupportedSensor",
                     "sensorNamesPresentAllValuesNull",
                     "selectedGpuSleepingLowPower",
                     "rejectedSensorDomain",
                     "ambiguousSensorDomain",
                     "invalidSensorValue",
                     "gpuDeviceNotSelected",
                     "providerDependencyUnavailable",
                     "providerDeviceLost",
                     "providerProbeInFlight",
                     "providerBackoffActive",
                     "providerNotApplicable",
                     "providerException",
                     "unavailable",
                 })
        {
            foreach (var pair in pairs)
            {
                // The list was already validated, so every pair has a key before '='; the
                // separator check still guards the slice.
                var separator = pair.IndexOf('=');
                if (separator > 0
                    && string.Equals(
                        pair[(separator + 1)..],
                        preferredFailure,
                        StringComparison.Ordinal))
                {
                    return preferredFailure;
                }
            }
        }

        return "unknown";
    }

    /// <summary>
    /// Hides the source behind "unknown" when the temperature is reported available but the
    /// selected candidate's metadata was not accepted. When not available, the raw source token is
    /// shown as given.
    /// </summary>
    private static string ResolveVisibleTemperatureSource(
        string? source,
        string? available,
        bool hasAcceptedMetadata)
    {
        if (string.Equals(Token(available, "unknown"), "true", StringComparison.Ordinal)
            && !hasAcceptedMetadata)
        {
            return "unknown";
        }

        return Token(source, "unknown");
    }

    /// <summary>
    /// Same guard as the source resolver, applied to confidence, so source and confidence are
    /// hidden or shown together for the same inputs.
    /// </summary>
    private static string ResolveVisibleTemperatureConfidence(
        string? confidence,
        string? available,
        bool hasAcceptedMetadata)
    {
        if (string.Equals(Token(available, "unknown"), "true", StringComparison.Ordinal)
            && !hasAcceptedMetadata)
        {
            return "unknown";
        }

        return Token(confidence, "unknown");
    }

    /// <summary>
    /// Only a "selected" state without accepted metadata is masked; other states, such as none
    /// selected, still show whatever value token was supplied.
    /// </summary>
    private static string ResolveVisibleSelectedSensorToken(
        string? selectedState,
        string? value,
        bool hasAcceptedMetadata)
    {
        if (string.Equals(Token(selectedState, "unknown"), "selected", StringComparison.Ordinal)
            && !hasAcceptedMetadata)
        {
            return "unknown";
        }

        return Token(value, "unknown");
    }

    /// <summary>
    /// All four parts must hold; a selected state with a provider kind that parses to the enum's
    /// Unknown member, for example, is not accepted.
    /// </summary>
    private static bool HasAcceptedTemperatureCandidateMetadata(
        string? selectedState,
        string? providerKind,
        string? physicalDomain,
        string? confidence)
    {
        return string.Equals(
                   Token(selectedState, "unknown"),
                   "selected",
                   StringComparison.Ordinal)
               && IsKnownProviderKind(providerKind)
               && IsKnownPhysicalDomain(physicalDomain)
               && IsKnownTemperatureConfidence(confidence);
    }

    /// <summary>
    /// Exact-case parse of the provider kind enum name; the enum's Unknown member is rejected, and
    /// the same check validates keys in both GPU per-provider lists.
    /// </summary>
    private static bool IsKnownProviderKind(string? value)
    {
        return Enum.TryParse<ResourceRadar.Hardware.HardwareTemperatureProviderKind>(
                   value,
                   ignoreCase: false,
                   out var parsed)
               && parsed != ResourceRadar.Hardware.HardwareTemperatureProviderKind.Unknown;
    }

    /// <summary>
    /// Exact-case parse that rejects the Unknown member; IsKnownRejectedCandidatePhysicalDomain, by
    /// contrast, accepts any parsed member as well as the literal "unknown".
    /// </summary>
    private static bool IsKnownPhysicalDomain(string? value)
    {
        return Enum.TryParse<ResourceRadar.Hardware.HardwareTemperaturePhysicalDomain>(
                   value,
                   ignoreCase: false,
                   out var parsed)
               && parsed != ResourceRadar.Hardware.HardwareTemperaturePhysicalDomain.Unknown;
    }

    /// <summary>
    /// Confidence must name a member of TemperatureConfidence other than Unknown, matched
    /// case-sensitively.
    /// </summary>
    private static bool IsKnownTemperatureConfidence(string? value)
    {
        return Enum.TryParse<TemperatureConfidence>(value, ignoreCase: false, out var parsed)
               && parsed != TemperatureConfidence.Unknown;
    }

    /// <summary>
    /// Core normalizer for free-form tokens. Blank gives the fallback; so does a trimmed value
    /// longer than 64 characters or one containing anything but letters, digits, '_', '-' or '.'.
    /// Otherwise it returns the trimmed value. For example " 2-5 " gives "2-5", while "a b" or
    /// "x=y" give the fallback.
    /// </summary>
    private static string Token(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        if (trimmed.Length > 64)
        {
            return fallback;
        }

        foreach (var ch in trimmed)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-' && ch != '.')
            {
                return fallback;
            }
        }

        return trimmed;
    }

    /// <summary>
    /// Validates a comma list of at most 256 characters (after trimming). Every item must already
    /// be a valid token, so a single bad item turns the whole result into the fallback. The result
    /// is rejoined without spaces, so "a, b" becomes "a,b".
    /// </summary>
    private static string TokenList(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        if (trimmed.Length > 256)
        {
            return fallback;
        }

        var tokens = trimmed.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return fallback;
        }

        foreach (var item in tokens)
        {
            // An item passes only if Token returns it unchanged; since items are already trimmed,
            // this rejects over-long items and items with disallowed characters.
            var tokenized = Token(item, fallback);
            if (!string.Equals(tokenized, item, StringComparison.Ordinal))
            {
                return fallback;
            }
        }

        return string.Join(",", tokens);
    }

    /// <summary>
    /// Validates key=value pairs against two allow-lists. A pair with no '=', with '=' first or
    /// last, or with a second '=' in the value fails. So does any key or value outside its list,
    /// and any one failure yields the fallback for the whole list.
    /// </summary>
    private static string TokenExpectedKeyValueList(
        string? value,
        string fallback,
        IReadOnlyList<string> allowedKeys,
        IReadOnlyList<string> allowedValues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        if (trimmed.Length > 256)
        {
            return fallback;
        }

        var pairs = trimmed.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (pairs.Length == 0)
        {
            return fallback;
        }

        var tokenized = new List<string>(pairs.Length);
        foreach (var pair in pairs)
        {
            var separatorIndex = pair.IndexOf('=');
            if (separatorIndex <= 0 || separatorIndex == pair.Length - 1)
            {
                return fallback;
            }

            var key = pair[..separatorIndex];
            var item = pair[(separatorIndex + 1)..];
            if (!string.Equals(Token(key, fallback), key, StringComparison.Ordinal) ||
                !string.Equals(Token(item, fallback), item, StringComparison.Ordinal) ||
                !ContainsAllowedValue(allowedKeys, key) ||
                !ContainsAllowedValue(allowedValues, item))
            {
                return fallback;
            }

            tokenized.Add(key + "=" + item);
        }

        return string.Join(",", tokenized);
    }

    /// <summary>
    /// A bare "none" is returned before the length check. Otherwise each pair needs a known
    /// provider kind as key and an accepted attempt state as value, within 256 characters; any
    /// failure yields the fallback.
    /// </summary>
    private static string TokenGpuProviderAttemptStates(
        string? value,
        string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        if (string.Equals(trimmed, "none", StringComparison.Ordinal))
        {
            return "none";
        }

        if (trimmed.Length > 256)
        {
            return fallback;
        }

        var pairs = trimmed.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (pairs.Length == 0)
        {
            return fallback;
        }

        var tokenized = new List<string>(pairs.Length);
        foreach (var pair in pairs)
        {
            var separatorIndex = pair.IndexOf('=');
            if (separatorIndex <= 0 || separatorIndex == pair.Length - 1)
            {
                return fallback;
            }

            var key = pair[..separatorIndex];
            var item = pair[(separatorIndex + 1)..];
            if (!IsKnownProviderKind(key) || !IsKnownGpuProviderAttemptState(item))
            {
                return fallback;
            }

            tokenized.Add(key + "=" + item);
        }

        return string.Join(",", tokenized);
    }

    /// <summary>
    /// Same shape as the attempt-state tokenizer but with a 512-character limit and values checked
    /// against the failure-reason allow-list.
    /// </summary>
    private static string TokenGpuProviderFailureReasons(
        string? value,
        string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        if (string.Equals(trimmed, "none", StringComparison.Ordinal))
        {
            return "none";
        }

        if (trimmed.Length > 512)
        {
            return fallback;
        }

        var pairs = trimmed.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (pairs.Length == 0)
        {
            return fallback;
        }

        var tokenized = new List<string>(pairs.Length);
        foreach (var pair in pairs)
        {
            var separatorIndex = pair.IndexOf('=');
            if (separatorIndex <= 0 || separatorIndex == pair.Length - 1)
            {
                return fallback;
            }

            var key = pair[..separatorIndex];
            var item = pair[(separatorIndex + 1)..];
            if (!IsKnownProviderKind(key) || !IsKnownGpuProviderFailureReason(item))
            {
                return fallback;
            }

            tokenized.Add(key + "=" + item);
        }

        return string.Join(",", tokenized);
    }

    /// <summary>
    /// Validates a list of category=domain=reason tuples of at most 512 characters; a bare "none"
    /// passes through. Only the last element may be an overflow marker such as "+12". For example
    /// "coreMax=unknown=unknown,+12" passes, while a "+12" in any earlier position has one field
    /// and fails the whole list.
    /// </summary>
    private static string TokenCpuRejectedCandidates(
        string? value,
        string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        if (string.Equals(trimmed, "none", StringComparison.Ordinal))
        {
            return "none";
        }

        if (trimmed.Length > 512)
        {
            return fallback;
        }

        var tuples = trimmed.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tuples.Length == 0)
        {
            return fallback;
        }

        var tokenized = new List<string>(tuples.Length);
        for (var tupleIndex = 0; tupleIndex < tuples.Length; tupleIndex++)
        {
            var tuple = tuples[tupleIndex];
            if (tupleIndex == tuples.Length - 1 &&
                IsRejectedCandidateOverflowMarker(tuple))
            {
                tokenized.Add(tuple);
                continue;
            }

            // Split keeps empty parts, so "a==b" gives three fields with an empty domain, which
            // then fails the domain check.
            var fields = tuple.Split('=');
            if (fields.Length != 3 ||
                !IsKnownCpuSensorNameCategory(fields[0]) ||
                !IsKnownRejectedCandidatePhysicalDomain(fields[1]) ||
                !IsKnownRejectedCandidateReason(fields[2]))
            {
                return fallback;
            }

            tokenized.Add(fields[0] + "=" + fields[1] + "=" + fields[2]);
        }

        return string.Join(",", tokenized);
    }

    /// <summary>
    /// Accepts "+" followed by 1 to 4 digits, from "+1" to "+9999"; NumberStyles.None rejects
    /// signs, spaces and separators in the digits, and "+0" fails the positive check.
    /// </summary>
    private static bool IsRejectedCandidateOverflowMarker(string value)
    {
        if (value.Length < 2 || value.Length > 5 || value[0] != '+')
        {
            return false;
        }

        return int.TryParse(
                   value.AsSpan(1),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out var remainingCount)
               && remainingCount > 0;
    }

    /// <summary>
    /// Fixed allow-list of CPU sensor-name categories, matched exactly; "unknown" is accepted as a
    /// category.
    /// </summary>
    private static bool IsKnownCpuSensorNameCategory(string? value)
    {
        return value switch
        {
            "cpuPackage" or "cpuGeneric" or "coreMax" or "amdTdie"
                or "amdTccd" or "amdTctl" or "cpuPeci" or "unknown"
                or "individualCore" or "amdTctlTdie" or "coreAverage"
                or "cpuTsi" or "cpuTcase" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Accepts the literal "unknown" or any exact-case name of the physical domain enum.
    /// </summary>
    private static bool IsKnownRejectedCandidatePhysicalDomain(string? value)
    {
        return string.Equals(value, "unknown", StringComparison.Ordinal)
            || Enum.TryParse<ResourceRadar.Hardware.HardwareTemperaturePhysicalDomain>(
                value,
                ignoreCase: false,
                out _);
    }

    /// <summary>
    /// Accepts the literal "unknown" or any reject-reason enum name except None.
    /// </summary>
    private static bool IsKnownRejectedCandidateReason(string? value)
    {
        if (string.Equals(value, "unknown", StringComparison.Ordinal))
        {
            return true;
        }

        return Enum.TryParse<ResourceRadar.Hardware.HardwareTemperatureRejectReason>(
                   value,
                   ignoreCase: false,
                   out var parsed)
               && parsed != ResourceRadar.Hardware.HardwareTemperatureRejectReason.None;
    }

    /// <summary>
    /// Accepts "available", "unavailable" or any exact-case name from the provider error,
    /// skipped-reason or reject-reason enums.
    /// </summary>
    private static bool IsKnownGpuProviderAttemptState(string? value)
    {
        return string.Equals(value, "available", StringComparison.Ordinal)
            || string.Equals(value, "unavailable", StringComparison.Ordinal)
            || Enum.TryParse<ResourceRadar.Hardware.GpuTemperatureProviderErrorType>(
                value,
                ignoreCase: false,
                out _)
            || Enum.TryParse<ResourceRadar.Hardware.GpuTemperatureProviderSkippedReason>(
                value,
                ignoreCase: false,
                out _)
            || Enum.TryParse<ResourceRadar.Hardware.HardwareTemperatureRejectReason>(
                value,
                ignoreCase: false,
                out _);
    }

    /// <summary>
    /// Closed allow-list for per-provider failure reasons; it covers every entry in the priority
    /// list used by ResolvePrimaryGpuProviderFailureReason plus "none", "notRequired" and
    /// "unknown".
    /// </summary>
    private static bool IsKnownGpuProviderFailureReason(string? value)
    {
        return value switch
        {
            "none" or "notRequired" or "unavailable" or "gpuDeviceNotSelected"
                or "rejectedSensorDomain" or "providerBackoffActive"
                or "providerProbeInFlight" or "providerNotApplicable"
                or "ambiguousSensorDomain" or "sensorNamesPresentAllValuesNull"
                or "invalidSensorValue" or "providerDeviceLost"
                or "providerRuntimeMissing" or "providerUnsupportedSensor"
                or "providerDependencyUnavailable" or "providerTimeout"
                or "selectedAdapterMismatch" or "selectedGpuSleepingLowPower"
                or "providerException" or "unknown" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Only buckets of one or more count as positive; "0", blank or malformed values do not.
    /// </summary>
    private static bool IsPositiveCountBucket(string? value)
    {
        var bucket = Token(value, "unknown");
        return bucket is "1" or "2-5" or "6-20" or "over20";
    }

    /// <summary>
    /// Linear ordinal search; the allow-lists passed in hold only a few entries.
    /// </summary>
    private static bool ContainsAllowedValue(
        IReadOnlyList<string> allowedValues,
        string value)
    {
        foreach (var allowedValue in allowedValues)
        {
            if (string.Equals(allowedValue, value, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static string FormatBool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Only trims; unlike Token it applies no length or character limits, so it is used for
    /// descriptive fields such as name, version and runtime.
    /// </summary>
    private static string Safe(string? value, string fallback = Unknown)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static string SafeBuild(string? value)
    {
        var safe = Safe(value);
        if (!System.Version.TryParse(safe, out var version) || version.Revision < 0)
        {
            return safe;
        }

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{version.Major}.{version.Minor}.{version.Build} revision {version.Revision}");
    }

    /// <summary>
    /// Carries the four appearance values from BuildMetricAppearanceDiagnosticsSummary to the state
    /// fields; the two string members already hold "none" when empty.
    /// </summary>
    private readonly record struct MetricAppearanceDiagnosticsSummary(
        int ColorOverrideCount,
        int TitleOverrideCount,
        string TitleOverrideMetrics,
        string PerMetricOverrideSummary);
}
