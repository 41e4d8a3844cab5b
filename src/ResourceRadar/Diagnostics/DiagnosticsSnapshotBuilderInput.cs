/*
 * Gathers the inputs for a diagnostics snapshot as init-only properties, each defaulted so callers
 * set only the sections they have, and defines a record struct describing one current issue as
 * five strings.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace ResourceRadar.Diagnostics;

internal sealed class DiagnosticsSnapshotBuilderInput
{
    public DateTime? GeneratedAtUtc { get; init; }
    public DiagnosticsAppEnvironmentProjectionInput AppEnvironment { get; init; } = new();
    public DiagnosticsResourceBoxProjectionInput ResourceBoxes { get; init; } = new();
    /// <summary>
    /// An unset cloud identity is built from nulls and a false flag rather than left null.
    /// </summary>
    public CloudReportingInstallIdentity CloudReporting { get; init; } = new CloudReportingInstallIdentity(null, null, null, null, false, null);
    public ClaudeDiagnosticsProjectionInput Claude { get; init; } = new();
    public CodexDiagnosticsProjectionInput Codex { get; init; } = new();
    /// <summary>
    /// Both lists default to empty arrays, so leaving either unset never yields null.
    /// </summary>
    public IReadOnlyList<DiagnosticsEventEntry> RecentEvents { get; init; } = Array.Empty<DiagnosticsEventEntry>();
    public IReadOnlyList<DiagnosticsErrorEntry> ErrorsAndWarnings { get; init; } = Array.Empty<DiagnosticsErrorEntry>();
    public int RecentEventLimit { get; init; } = 100;
    public int WarningErrorLimit { get; init; } = 50;
}

internal readonly record struct DiagnosticsCurrentIssue(
    string Component,
    string Severity,
    string State,
    string Kind,
    string Summary);
