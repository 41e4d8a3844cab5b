/*
 * Builds one diagnostics report snapshot from a single input object by running injected projector
 * delegates, merging their sections and deriving a list of current issues from state strings.
 * BuildSnapshot drives everything. For each subsection it may run a structured projector that
 * returns typed data for issue detection, then a snapshot projector whose sections are merged by
 * title into a private SectionAccumulator. A recoverable exception from either one becomes an
 * error field rather than failing the report. Temperature resource boxes are cross-checked against
 * a hardware temperature summary, and events and warnings are trimmed to capped limits. BuildText
 * renders the same snapshot through a text builder that shares the clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ResourceRadar.Diagnostics;

/// <summary>
/// BuildSnapshot keeps its working state in locals, so the only instance state is the clock, the
/// text builder and the delegates fixed at construction.
/// </summary>
internal sealed class DiagnosticsSnapshotBuilder
{
    /// <summary>
    /// Defaults offered to callers; BuildSnapshot reads its limits from the input instead of these.
    /// </summary>
    public const int DefaultRecentEventLimit = 100;
    public const int DefaultWarningErrorLimit = 50;
    /// <summary>
    /// Upper bounds used by Cap: a requested limit above these is lowered to them, and one below 1
    /// is raised to 1.
    /// </summary>
    public const int MaximumRecentEventLimit = 300;
    public const int MaximumWarningErrorLimit = 100;
    private readonly IDiagnosticsClock _clock;
    private readonly DiagnosticsTextBuilder _textBuilder;
    private readonly Func<DiagnosticsAppEnvironmentProjectionInput, DiagnosticsReportSnapshot> _appEnvironmentProjector;
    private readonly Func<DiagnosticsResourceBoxProjectionInput, DiagnosticsReportSnapshot> _resourceBoxSnapshotProjector;
    private readonly Func<DiagnosticsResourceBoxProjectionInput, DiagnosticsResourceBoxProjection> _resourceBoxProjector;
    private readonly Func<ClaudeDiagnosticsProjectionInput, DiagnosticsReportSnapshot> _claudeSnapshotProjector;
    private readonly Func<ClaudeDiagnosticsProjectionInput, ClaudeDiagnosticsProjection> _claudeProjector;
    private readonly Func<CodexDiagnosticsProjectionInput, DiagnosticsReportSnapshot> _codexSnapshotProjector;
    private readonly Func<CodexDiagnosticsProjectionInput, CodexDiagnosticsProjection> _codexProjector;

    /// <summary>
    /// Wires the default projectors; each delegate is bound to its own new instance, so the
    /// structured and snapshot delegates of a subsection do not share a projector object.
    /// </summary>
    public DiagnosticsSnapshotBuilder(IDiagnosticsClock clock)
        : this(
            clock,
            new DiagnosticsAppEnvironmentProjector().Project,
            new ResourceBoxDiagnosticsProjector().ProjectSnapshot,
      new ResourceBoxDiagnosticsProjector().Project,
            new ClaudeDiagnosticsReportProjector().ProjectSnapshot,
            new ClaudeDiagnosticsReportProjector().Project,
            new CodexDiagnosticsReportProjector().ProjectSnapshot,
            new CodexDiagnosticsReportProjector().Project)
    {
    }

    /// <summary>
    /// Lets every projector be replaced. Each argument is null-checked, and the text builder is
    /// made from the same clock, so BuildText and BuildSnapshot read one time source.
    /// </summary>
    internal DiagnosticsSnapshotBuilder(
        IDiagnosticsClock clock,
        Func<DiagnosticsAppEnvironmentProjectionInput, DiagnosticsReportSnapshot> appEnvironmentProjector,
        Func<DiagnosticsResourceBoxProjectionInput, DiagnosticsReportSnapshot> resourceBoxSnapshotProjector,
        Func<DiagnosticsResourceBoxProjectionInput, DiagnosticsResourceBoxProjection> resourceBoxProjector,
        Func<ClaudeDiagnosticsProjectionInput, DiagnosticsReportSnapshot> claudeSnapshotProjector,
        Func<ClaudeDiagnosticsProjectionInput, ClaudeDiagnosticsProjection> claudeProjector,
        Func<CodexDiagnosticsProjectionInput, DiagnosticsReportSnapshot> codexSnapshotProjector,
      Func<CodexDiagnosticsProjectionInput, CodexDiagnosticsProjection> codexProjector)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _textBuilder = new DiagnosticsTextBuilder(clock);
        _appEnvironmentProjector = appEnvironmentProjector ?? throw new ArgumentNullException(nameof(appEnvironmentProjector));
        _resourceBoxSnapshotProjector = resourceBoxSnapshotProjector ?? throw new ArgumentNullException(nameof(resourceBoxSnapshotProjector));
      _resourceBoxProjector = resourceBoxProjector ?? throw new ArgumentNullException(nameof(resourceBoxProjector));
        _claudeSnapshotProjector = claudeSnapshotProjector ?? throw new ArgumentNullException(nameof(claudeSnapshotProjector));
        _claudeProjector = claudeProjector ?? throw new ArgumentNullException(nameof(claudeProjector));
        _codexSnapshotProjector = codexSnapshotProjector ?? throw new ArgumentNullException(nameof(codexSnapshotProjector));
        _codexProjector = codexProjector ?? throw new ArgumentNullException(nameof(codexProjector));
    }

    /// <summary>
    /// Builds the full snapshot first and then renders it, so any exception BuildSnapshot lets
    /// through, such as a null input, also comes out of here.
    /// </summary>
    public DiagnosticsTextReport BuildText(DiagnosticsSnapshotBuilderInput input)
    {
        return _textBuilder.Build(BuildSnapshot(input));
    }

    public DiagnosticsReportSnapshot BuildSnapshot(DiagnosticsSnapshotBuilderInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A timestamp supplied in the input wins over the clock. The normalized value is used both
        // for the report header and as the cut-off for recent events.
        var generatedUtc = DiagnosticsTimestamp.NormalizeUtc(input.GeneratedAtUtc ?? _clock.UtcNow);
    var sections = new SectionAccumulator();
        // Starts empty and is combined, by ref, with the redaction summary of each snapshot
        // projection that completes.
        var redactionSummary = DiagnosticsRedactionSummary.Empty;
    // Collects one field per failed projection; these fields are appended to Application-Specific
    // Diagnostics only after every subsection has run.
    var subsectionErrors = new List<DiagnosticsReportField>();
        var issues = new List<DiagnosticsCurrentIssue>();

        // The App section has no structured projection: app issues are read directly from
        // input.AppEnvironment, so they are still reported when the App projector throws.
        AddSnapshotSection("App", () => _appEnvironmentProjector(input.AppEnvironment), sections, subsectionErrors, ref redactionSummary);
        AddAppIssues(issues, input.AppEnvironment);

        // The typed resource box projection runs before its snapshot counterpart. The correlation
        // fields therefore reach Application-Specific Diagnostics ahead of any fields the snapshot
        // projectors or error list add to that section later.
        var resourceBoxProjection = AddStructuredProjection("Resource Boxes", () => _resourceBoxProjector(input.ResourceBoxes), subsectionErrors);
        if (resourceBoxProjection is not null)
        {
            AddHardwareTemperatureResourceBoxCorrelationFields(
                sections,
                input.AppEnvironment.LocalData.HardwareTemperatureSummary,
                resourceBoxProjection.Value);
        }

        // If both resource box projections fail, two error fields with the same "Resource Boxes
        // Subsection Error" label are recorded.
        AddSnapshotSection("Resource Boxes", () => _resourceBoxSnapshotProjector(input.ResourceBoxes), sections, subsectionErrors, ref redactionSummary);
        if (resourceBoxProjection is not null)
        {
            // Issues for resource boxes depend only on the typed projection, so they are still
            // raised if the snapshot projection for the same subsection failed.
            AddResourceBoxIssues(
                issues,
                resourceBoxProjection.Value,
                input.AppEnvironment.LocalData.HardwareTemperatureSummary);
        }

        // The same pattern as resource boxes: a typed projection for issues, then a snapshot
        // projection for display; a failed typed projection simply adds no issues.
        var claudeProjection = AddStructuredProjection("Claude", () => _claudeProjector(input.Claude), subsectionErrors);
        AddSnapshotSection("Claude", () => _claudeSnapshotProjector(input.Claude), sections, subsectionErrors, ref redactionSummary);
        if (claudeProjection is not null)
        {
            AddClaudeIssues(issues, claudeProjection.Value);
        }

        var codexProjection = AddStructuredProjection("Codex", () => _codexProjector(input.Codex), subsectionErrors);
        AddSnapshotSection("Codex", () => _codexSnapshotProjector(input.Codex), sections, subsectionErrors, ref redactionSummary);
        if (codexProjection is not null)
        {
            AddCodexIssues(issues, codexProjection.Value);
        }

        // Issue fields are built only after every subsection has contributed its issues, so the
        // count covers all of them.
        sections.AddFields("Resource Radar State", BuildIssueFields(issues));
        sections.AddFields("User Identity", CloudReportingInstallIdentityProjector.Project(input.CloudReporting, generatedUtc));
        // Added last, so subsection errors follow any fields already placed in this section,
        // including the temperature correlation fields.
        sections.AddFields("Application-Specific Diagnostics", subsectionErrors);

        // Recent events are first limited to those seen at or before generatedUtc and then capped;
        // errors and warnings are capped without any time filter.
        return new DiagnosticsReportSnapshot
        {
            GeneratedAt = generatedUtc,
            Sections = sections.ToSections(),
            RecentEvents = Cap(FilterEventsThroughGeneratedAt(input.RecentEvents, generatedUtc), input.RecentEventLimit, MaximumRecentEventLimit),
            ErrorsAndWarnings = Cap(input.ErrorsAndWarnings, input.WarningErrorLimit, MaximumWarningErrorLimit),
            RedactionSummary = redactionSummary,
        };
    }

    /// <summary>
    /// Merges each section of a snapshot projection into the accumulator by title, so one projector
    /// may add fields to any shared section. The redaction summary is added only after all sections
    /// are merged, so a projection that throws part-way keeps any fields it already merged but
    /// contributes no redaction summary.
    /// </summary>
    private static void AddSnapshotSection(
        string subsectionName,
        Func<DiagnosticsReportSnapshot> project,
    SectionAccumulator sections,
    ICollection<DiagnosticsReportField> subsectionErrors,
        ref DiagnosticsRedactionSummary summary)
    {
        try
        {
            var snapshot = project();
            foreach (var section in snapshot.Sections)
            {
                sections.AddFields(section.Title, section.Fields);
            }

            summary = summary.Add(snapshot.RedactionSummary);
        }
        catch (Exception exception) when (IsRecoverableSubsectionException(exception))
        {
            subsectionErrors.Add(BuildSubsectionError(subsectionName, exception));
        }
    }

    /// <summary>
    /// The struct constraint lets a null T? stand for a failed projection. The error field is
    /// recorded here, so callers only need to test for null.
    /// </summary>
    private static T? AddStructuredProjection<T>(
      string subsectionName,
      Func<T> project,
      ICollection<DiagnosticsReportField> subsectionErrors)
      where T : struct
    {
      try
      {
        return project();
      }
      catch (Exception exception) when (IsRecoverableSubsectionException(exception))
      {
        subsectionErrors.Add(BuildSubsectionError(subsectionName, exception));
        return null;
      }
    }

    /// <summary>
    /// Cancellation and out-of-memory exceptions propagate and abort the whole build; every other
    /// exception is turned into a subsection error.
    /// </summary>
    private static bool IsRecoverableSubsectionException(Exception ex)
    {
        return ex is not OperationCanceledException and not OutOfMemoryException;
    }

    private static DiagnosticsReportField BuildSubsectionError(string subsectionName, Exception ex)
    {
        // Only the exception type name is reported, never its message. For example, an
        // InvalidOperationException in the resource box projector yields "Resource Boxes
        // Subsection Error" = "InvalidOperationException: Unavailable".
        var exceptionType = string.IsNullOrWhiteSpace(ex.GetType().Name) ? "Exception" : ex.GetType().Name;
        return DiagnosticsReportField.Text($"{subsectionName} Subsection Error", $"{exceptionType}: Unavailable");
    }

    /// <summary>
    /// Each check supplies its own list of healthy values. A state outside that list becomes an
    /// issue only if it also contains a problem token (see AddIssueIfStateProblem). Lifecycle
    /// entries use their sanitized category as the issue kind, falling back to "LifecycleState".
    /// </summary>
    private static void AddAppIssues(ICollection<DiagnosticsCurrentIssue> issues, DiagnosticsAppEnvironmentProjectionInput input)
    {
        // Example: a settings state of "loadFailed" is not in the list and contains "fail", so an
        // issue is raised with Settings component, state "degraded", kind SettingsState and
        // summary "Settings is loadFailed."; a state of "pending" is also unlisted but has no
        // problem token, so no issue is raised.
        AddIssueIfStateProblem(issues, "Settings", input.SettingsStateCategory, "SettingsState", ["loaded", "unknown"]);
        AddIssueIfStateProblem(issues, "Settings", input.SettingsSaveHealth, "SettingsSaveHealth", ["lastSaveSucceeded", "notObserved", "unknown"]);
        AddIssueIfStateProblem(issues, "StartupRegistration", input.StartupRegistration.LastResult, "StartupRegistration", ["ok", "enabled", "disabled", "notObserved", "notRequired", "unknown"]);
        AddIssueIfStateProblem(issues, "App", input.PreviousSessionExitState, "PreviousSessionExit", ["cleanExit", "notObserved", "unknown"]);
        AddLocalDataIssues(issues, input.SettingsSaveHealth, input.LocalData);
        foreach (var lifecycle in input.LifecycleEntries)
        {
            AddIssueIfStateProblem(issues, "Lifecycle", lifecycle.State, SafeKind(lifecycle.Category, "LifecycleState"), ["completed", "ready", "healthy", "unknown"]);
        }
    }

    /// <summary>
    /// Runs the specific local data checks first. The overall LocalDataHealth check runs only when
    /// none of them added an issue, which the before and after counts detect.
    /// </summary>
    private static void AddLocalDataIssues(
        ICollection<DiagnosticsCurrentIssue> issues,
        string settingsSaveHealth,
        DiagnosticsLocalDataProjection localData)
    {
        var startingIssueCount = issues.Count;
        AddLocalDataStateIssue(issues, "LocalData", localData.SettingsFileHealth, "SettingsFileHealth", "Settings file health");
        AddLocalDataStateIssue(issues, "LocalData", localData.SettingsTempState, "SettingsTempState", "Settings temp state");
        AddLocalDataStateIssue(issues, "LocalData", localData.SettingsBackupState, "SettingsBackupState", "Settings backup state");
        AddAppDataWriteIssue(issues, localData.AppDataWriteHealth);
        AddStartupTraceIssue(issues, localData.StartupTrace, localData.StartupTraceSummary);
        AddHardwareTemperatureIssue(issues, localData.HardwareTemperatureDiagnostics, localData.HardwareTemperatureSummary);

        if (issues.Count == startingIssueCount)
        {
            // When the classifier treats the settings save health as a problem and the overall
            // local data health is exactly "degraded", no generic local data issue is added.
            if (DiagnosticsLocalDataHealthClassifier.IsSettingsSaveProblem(settingsSaveHealth)
                && string.Equals(SafeKind(localData.LocalDataHealth, "unknown"), "degraded", StringComparison.Ordinal))
            {
                return;
            }

            // Passes "notObserved" and the local data to the classifier, then tests the resolved
            // health against "healthy" and "unknown" like any other app state.
            AddIssueIfStateProblem(
                issues,
                "LocalData",
                DiagnosticsLocalDataHealthClassifier.ResolveHealth("notObserved", localData),
                "LocalDataHealth",
                ["healthy", "unknown"]);
        }
    }

    /// <summary>
    /// The classifier decides whether the state is a problem. Unlike AddIssueIfStateProblem, the
    /// issue state is the sanitized value itself, e.g. "Settings file health is corrupt." for a
    /// "corrupt" state flagged by the classifier.
    /// </summary>
    private static void AddLocalDataStateIssue(
        ICollection<DiagnosticsCurrentIssue> issues,
        string component,
        string state,
        string kind,
        string summaryLabel)
    {
        if (!DiagnosticsLocalDataHealthClassifier.IsSettingsFileStateProblem(state))
        {
            return;
        }

        var safeState = SafeKind(state, "unknown");
        issues.Add(new DiagnosticsCurrentIssue(component, "warning", safeState, kind, $"{summaryLabel} is {safeState}."));
    }

    private static void AddAppDataWriteIssue(ICollection<DiagnosticsCurrentIssue> issues, string state)
    {
        if (!DiagnosticsLocalDataHealthClassifier.IsAppDataWriteProblem(state))
        {
            return;
        }

        var safeState = SafeKind(state, "unknown");
        issues.Add(new DiagnosticsCurrentIssue("LocalData", "warning", safeState, "AppDataWriteHealth", $"App data write health is {safeState}."));
    }

    /// <summary>
    /// Checks run in priority order and the first match returns, so at most one startup trace issue
    /// is added: artifact read status, then summary status, then a failed latest session, then
    /// skipped unsafe lines.
    /// </summary>
    private static void AddStartupTraceIssue(
        ICollection<DiagnosticsCurrentIssue> issues,
        DiagnosticsKnownArtifactMetadata metadata,
        DiagnosticsStartupTraceSummary summary)
    {
        if (DiagnosticsLocalDataHealthClassifier.IsArtifactReadStatusProblem(metadata.ReadStatusBucket))
        {
            var bucket = SafeKind(metadata.ReadStatusBucket, "unknown");
            issues.Add(new DiagnosticsCurrentIssue("StartupTrace", "warning", bucket, "StartupTraceArtifactReadStatus", $"Startup trace artifact read status is {bucket}."));
            return;
        }

        if (DiagnosticsLocalDataHealthClassifier.IsActionableStartupTraceSummaryStatus(summary.SummaryStatus))
        {
            var status = SafeKind(summary.SummaryStatus, "unknown");
            issues.Add(new DiagnosticsCurrentIssue("StartupTrace", "warning", status, "StartupTraceSummaryStatus", $"Startup trace diagnostics are {status}."));
            return;
        }

        if (DiagnosticsLocalDataHealthClassifier.HasStartupTraceFailure(summary))
        {
            issues.Add(new DiagnosticsCurrentIssue("StartupTrace", "warning", "startupFailed", "StartupTraceOutcome", "Startup trace latest session outcome is startupFailed."));
            return;
        }

        if (DiagnosticsLocalDataHealthClassifier.HasUnsafeStartupTraceLines(summary))
        {
            // The issue state carries the sanitized skipped-line bucket, and the summary text
            // omits it.
            var skipped = SafeKind(summary.SkippedUnsafeLineCountBucket, "unknown");
            issues.Add(new DiagnosticsCurrentIssue("StartupTrace", "warning", skipped, "StartupTraceUnsafeLines", "Startup trace diagnostics skipped unsafe lines."));
        }
    }

    /// <summary>
    /// Follows the same first-match order as the startup trace check: read status, then summary
    /// status, then unsafe redaction flags, with at most one issue added.
    /// </summary>
    private static void AddHardwareTemperatureIssue(
        ICollection<DiagnosticsCurrentIssue> issues,
        DiagnosticsKnownArtifactMetadata metadata,
        DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        if (DiagnosticsLocalDataHealthClassifier.IsArtifactReadStatusProblem(metadata.ReadStatusBucket))
        {
            var bucket = SafeKind(metadata.ReadStatusBucket, "unknown");
            issues.Add(new DiagnosticsCurrentIssue("HardwareTemperatureDiagnostics", "warning", bucket, "HardwareTemperatureArtifactReadStatus", $"Hardware temperature diagnostics artifact read status is {bucket}."));
            return;
        }

        if (DiagnosticsLocalDataHealthClassifier.IsActionableHardwareTemperatureSummaryStatus(summary.SummaryStatus))
        {
            var status = SafeKind(summary.SummaryStatus, "unknown");
            issues.Add(new DiagnosticsCurrentIssue("HardwareTemperatureDiagnostics", "warning", status, "HardwareTemperatureSummaryStatus", $"Hardware temperature diagnostics are {status}."));
            return;
        }

        if (DiagnosticsLocalDataHealthClassifier.HasUnsafeHardwareTemperatureRedactionFlags(summary))
        {
            issues.Add(new DiagnosticsCurrentIssue("HardwareTemperatureDiagnostics", "warning", "unsafe", "HardwareTemperatureRedactionFlags", "Hardware temperature diagnostics artifact reports unsafe collection flags."));
        }
    }

    /// <summary>
    /// Correlates the CpuTemp and GpuTemp boxes with the hardware temperature summary taken from
    /// the app environment input. A field is added only for a box that is present, and nothing is
    /// added when neither box exists.
    /// </summary>
    private static void AddHardwareTemperatureResourceBoxCorrelationFields(
        SectionAccumulator sections,
        DiagnosticsHardwareTemperatureArtifactSummary summary,
        DiagnosticsResourceBoxProjection projection)
    {
        var fields = new List<DiagnosticsReportField>();

        if (TryFindResourceBox(projection, "CpuTemp", out var cpuBox))
        {
            fields.Add(DiagnosticsReportField.Text(
                "Hardware Temperature CPU Resource Box Correlation",
                ResolveTemperatureResourceBoxCorrelation(cpuBox, summary.CpuAvailable, summary.CpuSource, summary)));
        }

        if (TryFindResourceBox(projection, "GpuTemp", out var gpuBox))
        {
            fields.Add(DiagnosticsReportField.Text(
                "Hardware Temperature GPU Resource Box Correlation",
                ResolveTemperatureResourceBoxCorrelation(gpuBox, summary.GpuAvailable, summary.GpuSource, summary, isGpuTemperature: true)));
        }

        if (fields.Count > 0)
        {
            sections.AddFields("Application-Specific Diagnostics", fields);
        }
    }

    /// <summary>
    /// Returns the first box whose key matches exactly (ordinal, case-sensitive). On a miss the out
    /// value is a default placeholder, so callers must check the return value.
    /// </summary>
    private static bool TryFindResourceBox(
        DiagnosticsResourceBoxProjection projection,
        string key,
        out DiagnosticsResourceBox box)
    {
        foreach (var candidate in projection.Boxes)
        {
            if (string.Equals(candidate.Key, key, StringComparison.Ordinal))
            {
                box = candidate;
                return true;
            }
        }

        box = default!;
        return false;
    }

    /// <summary>
    /// Resolves one correlation token in a fixed order: not visible or not required, then GPU
    /// selection problems, an unusable summary, a manual selection failure, and finally the
    /// availability matrix. Most results append the timing token. For example, a box that is
    /// available with a "parsed" summary, an available flag of "true", matching sources and
    /// SummarySource "liveProbeTimedOut" yields "matchedAvailableLiveProbeTimedOut".
    /// </summary>
    private static string ResolveTemperatureResourceBoxCorrelation(
        DiagnosticsResourceBox box,
        string summaryAvailable,
        string summarySource,
        DiagnosticsHardwareTemperatureArtifactSummary summary,
        bool isGpuTemperature = false)
    {
        if (!box.Visible || !box.Required)
        {
            return "notRequired";
        }

        if (isGpuTemperature)
        {
            // For the GPU box, a device selection problem takes precedence over everything about
            // the summary and carries no timing suffix.
            var selectionCorrelationReason = ResolveGpuSelectionCorrelationReason(box.SelectionState);
            if (!string.Equals(selectionCorrelationReason, "none", StringComparison.Ordinal))
            {
                return selectionCorrelationReason;
            }
        }

        var timing = ResolveHardwareTemperatureSummaryTimingToken(summary);
        var summaryUsable = IsUsableHardwareTemperatureSummary(summary);
        var boxAvailable = string.Equals(box.DisplayState, "available", StringComparison.Ordinal);

        // An unusable summary is one whose status is neither "parsed" nor "stale"; the result then
        // depends only on the box display state.
        if (!summaryUsable)
        {
            return boxAvailable
                ? $"resourceBoxAvailableSummaryUnavailable{timing}"
                : $"resourceBoxOutcomeOnlySummaryUnavailable{timing}";
        }

        // The hardware flag counts as available only when its sanitized value is exactly "true";
        // "True" or "yes" do not.
        var hardwareSummaryAvailable = string.Equals(SafeKind(summaryAvailable, "unknown"), "true", StringComparison.Ordinal);
        var manualMismatch = ResolveManualTemperatureResourceBoxCorrelation(
            box,
            summary,
            isGpuTemperature,
            hardwareSummaryAvailable,
            timing);
        // A non-empty manual result replaces the availability matrix, because a failed manual
        // selection explains both sides.
        if (!string.IsNullOrWhiteSpace(manualMismatch))
        {
            return manualMismatch;
        }

        if (boxAvailable && hardwareSummaryAvailable)
        {
            var boxSource = ExtractTemperatureSourceToken(box.SourceCategory);
            var artifactSource = SafeKind(summarySource, "unknown");
            // An unknown artifact source beside a known box source gets its own token. Two known
            // sources that differ are a mismatch. An unknown box source never causes a mismatch
            // and falls through to matchedAvailable.
            if (IsUnknownTemperatureSource(artifactSource) && !IsUnknownTemperatureSource(boxSource))
            {
                return $"resourceBoxAvailableSummarySourceUnknown{timing}";
            }

            if (!IsUnknownTemperatureSource(boxSource) &&
                !IsUnknownTemperatureSource(artifactSource) &&
                !string.Equals(boxSource, artifactSource, StringComparison.Ordinal))
            {
                return $"temperatureSourceMismatch{timing}";
            }

            return $"matchedAvailable{timing}";
        }

        // The remaining branches cover the cases where availability disagrees, plus both
        // unavailable, which counts as a match.
        if (boxAvailable)
        {
            return $"resourceBoxAvailableSummaryUnavailableMismatch{timing}";
        }

        if (hardwareSummaryAvailable)
        {
            return $"resourceBoxUnavailableSummaryAvailableMismatch{timing}";
        }

        return $"matchedUnavailable{timing}";
    }

    /// <summary>
    /// Maps GPU selection states to correlation tokens. Any other value, including null, maps to
    /// "none", which the caller treats as "no selection problem".
    /// </summary>
    private static string ResolveGpuSelectionCorrelationReason(string selectionState)
    {
        return selectionState switch
        {
            "chooseNotConfigured" => "gpuDeviceNotSelected",
            "selectedDeviceMissing" => "pinnedGpuMissing",
            "selectedDeviceAmbiguous" => "pinnedGpuAmbiguous",
            "selectedAdapterMismatch" => "selectedAdapterMismatch",
            _ => "none",
        };
    }

    /// <summary>
    /// Returns an empty string unless the selection mode is exactly "Manual" and a concrete failure
    /// reason is present. The reason is embedded in the token: with reason R and no timing, an
    /// available box gives "resourceBoxManualStateMismatch" + R, while both sides unavailable give
    /// "manualUnavailable" + R.
    /// </summary>
    private static string ResolveManualTemperatureResourceBoxCorrelation(
        DiagnosticsResourceBox box,
        DiagnosticsHardwareTemperatureArtifactSummary summary,
        bool isGpuTemperature,
        bool hardwareSummaryAvailable,
        string timing)
    {
        var selectionMode = SafeKind(isGpuTemperature ? summary.GpuTemperatureSelectionMode : summary.CpuTemperatureSelectionMode, "unknown");
        if (!string.Equals(selectionMode, "Manual", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var manualFailureReason = SafeKind(isGpuTemperature ? summary.GpuTemperatureManualFailureReason : summary.CpuTemperatureManualFailureReason, "unknown");
        if (manualFailureReason is "None" or "unknown")
        {
            return string.Empty;
        }

        var boxAvailable = string.Equals(box.DisplayState, "available", StringComparison.Ordinal);
        return boxAvailable || hardwareSummaryAvailable
            ? $"resourceBoxManualStateMismatch{manualFailureReason}{timing}"
            : $"manualUnavailable{manualFailureReason}{timing}";
    }

    /// <summary>
    /// A stale summary still counts as usable; only its timing suffix and sources affect the
    /// result.
    /// </summary>
    private static bool IsUsableHardwareTemperatureSummary(DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        var status = SafeKind(summary.SummaryStatus, "unknown");
        return status is "parsed" or "stale";
    }

    /// <summary>
    /// Turns known summary sources into a PascalCase suffix for correlation tokens; any other
    /// source adds no suffix.
    /// </summary>
    private static string ResolveHardwareTemperatureSummaryTimingToken(DiagnosticsHardwareTemperatureArtifactSummary summary)
    {
        return SafeKind(summary.SummarySource, "unknown") switch
        {
            "liveProbeInFlight" => "LiveProbeInFlight",
            "artifactFallbackProbeInFlight" => "ArtifactFallbackProbeInFlight",
            "liveProbeTimedOut" => "LiveProbeTimedOut",
            "artifactFallbackAfterTimeout" => "ArtifactFallbackAfterTimeout",
            "liveProbeFailed" => "LiveProbeFailed",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Example: "temperature:X" gives "X". Both "temperature:" and a category without the prefix
    /// give "unknown", and so does "temperature:a:b", because SafeKind rejects the colon.
    /// </summary>
    private static string ExtractTemperatureSourceToken(string sourceCategory)
    {
        const string prefix = "temperature:";
        if (!sourceCategory.StartsWith(prefix, StringComparison.Ordinal))
        {
            return "unknown";
        }

        return SafeKind(sourceCategory[prefix.Length..], "unknown");
    }

    /// <summary>
    /// These three values are treated as "no identifiable source", so they never produce a source
    /// mismatch.
    /// </summary>
    private static bool IsUnknownTemperatureSource(string source)
    {
        return source is "unknown" or "Unavailable" or "available";
    }

    /// <summary>
    /// A box produces an issue only if it is visible and required and its display state is neither
    /// "available" nor "providerDetailsReportedSeparately". A temperature-specific issue replaces
    /// the generic one. In the generic issue, only the kind is sanitized; the label and display
    /// state are used as given.
    /// </summary>
    private static void AddResourceBoxIssues(
        ICollection<DiagnosticsCurrentIssue> issues,
        DiagnosticsResourceBoxProjection projection,
        DiagnosticsHardwareTemperatureArtifactSummary hardwareTemperatureSummary)
    {
        foreach (var box in projection.Boxes)
        {
            if (box.Visible
                && box.Required
                && !string.Equals(box.DisplayState, "available", StringComparison.Ordinal)
                && !string.Equals(box.DisplayState, "providerDetailsReportedSeparately", StringComparison.Ordinal))
            {
                if (TryCreateTemperatureResourceBoxIssue(
                    box,
                    hardwareTemperatureSummary,
                    out var temperatureIssue))
                {
                    issues.Add(temperatureIssue);
                    continue;
                }

                issues.Add(new DiagnosticsCurrentIssue(
                    box.Label,
                    "warning",
                    box.DisplayState,
                    SafeKind(box.UnavailableReason, "ResourceBoxUnavailable"),
                    $"{box.Label} is {box.DisplayState}."));
            }
        }
    }

    /// <summary>
    /// Handles only CpuTemp and GpuTemp. A manual selection failure wins first. A box with its own
    /// unavailable reason then returns false, so the generic issue keeps that reason. Otherwise an
    /// in-flight or timed-out probe produces a specific issue, and any other timing returns false.
    /// </summary>
    private static bool TryCreateTemperatureResourceBoxIssue(
        DiagnosticsResourceBox box,
        DiagnosticsHardwareTemperatureArtifactSummary hardwareTemperatureSummary,
        out DiagnosticsCurrentIssue issue)
    {
        issue = default!;
        var isTemperatureBox = string.Equals(box.Key, "CpuTemp", StringComparison.Ordinal) ||
                               string.Equals(box.Key, "GpuTemp", StringComparison.Ordinal);
        if (!isTemperatureBox)
        {
            return false;
        }

        var selectionMode = SafeKind(
            string.Equals(box.Key, "GpuTemp", StringComparison.Ordinal)
                ? hardwareTemperatureSummary.GpuTemperatureSelectionMode
                : hardwareTemperatureSummary.CpuTemperatureSelectionMode,
            "unknown");
        if (string.Equals(selectionMode, "Manual", StringComparison.Ordinal))
        {
            var manualFailureReason = SafeKind(
                string.Equals(box.Key, "GpuTemp", StringComparison.Ordinal)
                    ? hardwareTemperatureSummary.GpuTemperatureManualFailureReason
                    : hardwareTemperatureSummary.CpuTemperatureManualFailureReason,
                "unknown");
            if (manualFailureReason is not ("None" or "unknown"))
            {
                issue = new DiagnosticsCurrentIssue(
                    box.Label,
                    "warning",
                    box.DisplayState,
                    $"ManualTemperature{manualFailureReason}",
                    $"{box.Label} manual temperature selection is {manualFailureReason}.");
                return true;
            }
        }

        // Sanitizing with an empty fallback means an invalid reason, such as one over 64
        // characters, counts as absent, so the probe timing checks still run.
        if (!string.IsNullOrWhiteSpace(SafeKind(box.UnavailableReason, string.Empty)))
        {
            return false;
        }

        var timingToken = ResolveHardwareTemperatureSummaryTimingToken(hardwareTemperatureSummary);
        if (timingToken is "LiveProbeInFlight" or "ArtifactFallbackProbeInFlight")
        {
            issue = new DiagnosticsCurrentIssue(
                box.Label,
                "warning",
                box.DisplayState,
                "HardwareTemperatureLiveProbeInFlight",
                $"{box.Label} is waiting for the hardware temperature probe.");
            return true;
        }

        if (timingToken is "LiveProbeTimedOut" or "ArtifactFallbackAfterTimeout")
        {
            issue = new DiagnosticsCurrentIssue(
                box.Label,
                "warning",
                box.DisplayState,
                "HardwareTemperatureProbeTimedOut",
                $"{box.Label} is using fallback diagnostics after a hardware temperature probe timeout.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Adds at most one issue, checked in this order: disabled adds nothing, then an active
    /// retained snapshot that should be reported, then disconnection with its first reason, then an
    /// active backoff or cooldown.
    /// </summary>
    private static void AddClaudeIssues(ICollection<DiagnosticsCurrentIssue> issues, ClaudeDiagnosticsProjection projection)
    {
        if (!projection.Enabled)
        {
            return;
        }

        // A retained snapshot is not reported when the service is disconnected for a credential
        // reason; the disconnected issue below is raised instead.
        if (projection.RetainedSnapshotActive && ShouldReportClaudeRetainedIssue(projection))
        {
            issues.Add(new DiagnosticsCurrentIssue("Claude", "warning", "degraded", "RetainedSnapshot", "Claude usage is using a retained snapshot."));
            return;
        }

        if (!projection.Connected)
        {
            issues.Add(new DiagnosticsCurrentIssue("Claude", "warning", "unavailable", FirstReason(projection.UnavailableReasons, "ClaudeUnavailable"), "Claude usage is not connected."));
            return;
        }

        if (projection.BackoffUntilUtc.HasValue || projection.CooldownUntilUtc.HasValue)
        {
            issues.Add(new DiagnosticsCurrentIssue("Claude", "warning", "degraded", "BackoffOrCooldownActive", "Claude usage refresh is delayed."));
        }
    }

    /// <summary>
    /// If connected, always report the retained snapshot; if disconnected, report it only when none
    /// of the unavailable reasons is a credential reason.
    /// </summary>
    private static bool ShouldReportClaudeRetainedIssue(ClaudeDiagnosticsProjection projection)
    {
        if (projection.Connected)
        {
            return true;
        }

        return !projection.UnavailableReasons.Any(IsClaudeCredentialUnavailableReason);
    }

    private static bool IsClaudeCredentialUnavailableReason(string reason)
    {
        return reason is
            "CredentialStatusUnknown" or
            "CredentialMissing" or
            "CredentialExpired" or
            "CredentialMissingScope" or
            "CredentialRejected" or
            "CredentialFileCorrupt" or
            "CredentialFilePermissionDenied";
    }

    /// <summary>
    /// Adds at most one issue. Unlike the previous service, disconnection is checked before the
    /// retained snapshot, so a disconnected service never reports its retained snapshot.
    /// </summary>
    private static void AddCodexIssues(ICollection<DiagnosticsCurrentIssue> issues, CodexDiagnosticsProjection projection)
    {
        if (!projection.Enabled)
        {
            return;
        }

        if (!projection.Connected)
        {
            issues.Add(BuildCodexUnavailableIssue(projection));
            return;
        }

        if (projection.RetainedPreviousSnapshot)
        {
            issues.Add(new DiagnosticsCurrentIssue("Codex", "warning", "degraded", "RetainedPreviousSnapshot", "Codex usage is using a retained snapshot."));
            return;
        }

        if (projection.PendingAccountSwitch || projection.WatcherEventDropped)
        {
            // When both flags are set, the kind is PendingAccountSwitch.
            issues.Add(new DiagnosticsCurrentIssue("Codex", "warning", "degraded", projection.PendingAccountSwitch ? "PendingAccountSwitch" : "WatcherEventDropped", "Codex usage is waiting for current account state."));
        }
    }

    /// <summary>
    /// The two specific reasons are looked for anywhere in the list, not just first, and
    /// QuotaReadNotAttempted beats RateLimitsReadFailed. Only the first of these yields the state
    /// "pending".
    /// </summary>
    private static DiagnosticsCurrentIssue BuildCodexUnavailableIssue(CodexDiagnosticsProjection projection)
    {
        if (projection.UnavailableReasons.Contains("QuotaReadNotAttempted", StringComparer.Ordinal))
        {
            return new DiagnosticsCurrentIssue("Codex", "warning", "pending", "QuotaReadNotAttempted", "Codex quota has not been read yet.");
        }

        if (projection.UnavailableReasons.Contains("RateLimitsReadFailed", StringComparer.Ordinal))
        {
            return new DiagnosticsCurrentIssue("Codex", "warning", "unavailable", "RateLimitsReadFailed", "Codex quota read failed.");
        }

        var reason = FirstReason(projection.UnavailableReasons, "CodexUnavailable");
        return new DiagnosticsCurrentIssue("Codex", "warning", "unavailable", reason, "Codex usage is not connected.");
    }

    /// <summary>
    /// Produces a count field, then five fields per issue numbered from 1. For example, two issues
    /// give 1 + 10 = 11 fields, and no issues give the count plus "Current Issues" = "none".
    /// </summary>
    private static IReadOnlyList<DiagnosticsReportField> BuildIssueFields(IReadOnlyList<DiagnosticsCurrentIssue> issues)
    {
        var fields = new List<DiagnosticsReportField>
        {
            DiagnosticsReportField.Text("Current Issue Count", issues.Count.ToString(CultureInfo.InvariantCulture)),
        };

        if (issues.Count == 0)
        {
            fields.Add(DiagnosticsReportField.Text("Current Issues", "none"));
            return fields;
        }

        for (var index = 0; index < issues.Count; index++)
        {
            var issue = issues[index];
            var prefix = "Current Issue " + (index + 1).ToString(CultureInfo.InvariantCulture);
            fields.Add(DiagnosticsReportField.Text($"{prefix} Component", issue.Component));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Severity", issue.Severity));
            fields.Add(DiagnosticsReportField.Text($"{prefix} State", issue.State));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Kind", issue.Kind));
            fields.Add(DiagnosticsReportField.Text($"{prefix} Summary", issue.Summary));
        }

        return fields;
    }

    /// <summary>
    /// A blank state adds nothing. Every healthy list used in this class includes "unknown", and
    /// SafeKind turns a state with invalid characters into "unknown", so such states never raise an
    /// issue here. The issue state is always "degraded", and the raw value appears only in the
    /// summary.
    /// </summary>
    private static void AddIssueIfStateProblem(
        ICollection<DiagnosticsCurrentIssue> issues,
        string component,
        string state,
        string kind,
        IReadOnlyList<string> healthyValues)
    {
        if (string.IsNullOrWhiteSpace(state))
        {
            return;
        }

        var safeState = SafeKind(state, "unknown");
        foreach (var healthyValue in healthyValues)
        {
            if (string.Equals(safeState, healthyValue, StringComparison.Ordinal))
            {
                return;
            }
        }

        if (ContainsProblemToken(safeState))
        {
            issues.Add(new DiagnosticsCurrentIssue(component, "warning", "degraded", kind, $"{component} is {safeState}."));
        }
    }

    /// <summary>
    /// Case-insensitive substring match: "lastSaveFailed" matches "fail", but "notAvailable" does
    /// not match "unavailable".
    /// </summary>
    private static bool ContainsProblemToken(string value)
    {
        return value.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || value.Contains("error", StringComparison.OrdinalIgnoreCase)
            || value.Contains("denied", StringComparison.OrdinalIgnoreCase)
            || value.Contains("corrupt", StringComparison.OrdinalIgnoreCase)
            || value.Contains("unavailable", StringComparison.OrdinalIgnoreCase)
            || value.Contains("stale", StringComparison.OrdinalIgnoreCase)
            || value.Contains("degraded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first reason that is not "none" after sanitizing. An invalid entry sanitizes to
    /// the fallback, which is then returned at once. An empty list also returns the fallback.
    /// </summary>
    private static string FirstReason(IReadOnlyList<string> reasons, string fallback)
    {
        foreach (var reason in reasons)
        {
            var safeReason = SafeKind(reason, fallback);
            if (!string.Equals(safeReason, "none", StringComparison.Ordinal))
            {
                return safeReason;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Trims the value, then falls back if it is blank, longer than 64 characters, or contains
    /// anything other than letters, digits, '_', '-' or '.'. For example, " ok " becomes "ok",
    /// while "a b" and "x:y" return the fallback. char.IsLetterOrDigit also accepts non-ASCII
    /// letters.
    /// </summary>
    private static string SafeKind(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var normalized = value.Trim();
        if (normalized.Length > 64)
        {
            return fallback;
        }

        foreach (var ch in normalized)
        {
            if (!char.IsLetterOrDigit(ch) && ch is not '_' and not '-' and not '.')
            {
                return fallback;
            }
        }

        return normalized;
    }

    /// <summary>
    /// Keeps the last `limit` entries. Examples: 150 entries with a requested limit of 0 keep the
    /// final 1, and a requested 500 events is clamped to 300. A new array is returned in every
    /// case.
    /// </summary>
    private static IReadOnlyList<T> Cap<T>(IReadOnlyList<T> values, int requestedLimit, int maximumLimit)
    {
        var limit = Math.Clamp(requestedLimit, 1, maximumLimit);
        return values.Count <= limit
            ? values.ToArray()
            : values.Skip(values.Count - limit).ToArray();
    }

    /// <summary>
    /// An empty list is returned as the same instance. Otherwise, entries whose normalized
    /// LastSeenUtc is later than the report time are dropped.
    /// </summary>
    private static IReadOnlyList<DiagnosticsEventEntry> FilterEventsThroughGeneratedAt(
        IReadOnlyList<DiagnosticsEventEntry> events,
        DateTime generatedUtc)
    {
        if (events.Count == 0)
        {
            return events;
        }

        var normalizedGeneratedUtc = DiagnosticsTimestamp.NormalizeUtc(generatedUtc);
        return events
            .Where(entry => DiagnosticsTimestamp.NormalizeUtc(entry.LastSeenUtc) <= normalizedGeneratedUtc)
            .ToArray();
    }

    /// <summary>
    /// Groups fields by trimmed section title. Listed titles come first in a fixed order, followed
    /// by any other titles in ordinal order.
    /// </summary>
    private sealed class SectionAccumulator
    {
        /// <summary>
        /// Titles here get fixed positions and appear only if some fields were added under them.
        /// Unlisted titles sort ordinally after all of these, so "Alpha" comes before "Zeta" and
        /// uppercase letters sort before lowercase.
        /// </summary>
        private static readonly string[] SectionOrder =
        [
            "App",
            "User Identity",
            "System",
            "Resource Radar State",
            "External Service Checks",
            "Application-Specific Diagnostics",
        ];

        private readonly Dictionary<string, List<DiagnosticsReportField>> _fieldsBySection = new(StringComparer.Ordinal);

        public void AddFields(string title, IEnumerable<DiagnosticsReportField> fields)
        {
            // A blank title is filed under Application-Specific Diagnostics. Titles that differ
            // only by surrounding spaces merge, while titles that differ in case stay separate.
            var normalizedTitle = string.IsNullOrWhiteSpace(title) ? "Application-Specific Diagnostics" : title.Trim();
            if (!_fieldsBySection.TryGetValue(normalizedTitle, out var fieldList))
            {
                fieldList = [];
                _fieldsBySection.Add(normalizedTitle, fieldList);
            }

            // Fields keep arrival order within a section; the sections built later hold these same
            // lists.
            fieldList.AddRange(fields);
        }

        public IReadOnlyList<DiagnosticsReportSection> ToSections()
        {
            var sections = new List<DiagnosticsReportSection>();
            foreach (var title in SectionOrder)
            {
                if (_fieldsBySection.TryGetValue(title, out var fields))
                {
                    sections.Add(new DiagnosticsReportSection(title, fields));
                }
            }

            // Ordinal ordering of keys, so section placement does not depend on culture.
            foreach (var section in _fieldsBySection.OrderBy(item => item.Key, StringComparer.Ordinal))
            {
                if (!SectionOrder.Contains(section.Key, StringComparer.Ordinal))
                {
                    sections.Add(new DiagnosticsReportSection(section.Key, section.Value));
                }
            }

            return sections;
        }
    }
}
