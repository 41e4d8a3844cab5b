/*
 * Bundles the data one diagnostics app-environment projection is built from. One init-only input
 * class gathers app, system, settings, health and lifecycle details, and small record structs hold
 * the app, system and startup-registration metadata. Each section defaults to a static Unknown
 * value or the text "unknown", so an input that sets only some properties still carries a value
 * for every field.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using ResourceRadar.Hardware;

namespace ResourceRadar.Diagnostics;

/// <summary>
/// Properties are init-only, so every value is fixed in the object initializer; anything left out
/// keeps the fallback shown beside it.
/// </summary>
internal sealed class DiagnosticsAppEnvironmentProjectionInput
{
    /// <summary>
    /// Stays null unless the caller sets it; unlike most members here, it has no placeholder
    /// default.
    /// </summary>
    public DateTime? GeneratedAtUtc { get; init; }
    public DiagnosticsAppMetadata App { get; init; } = DiagnosticsAppMetadata.Unknown;
    public DiagnosticsSystemMetadata System { get; init; } = DiagnosticsSystemMetadata.Unknown;

    /// <summary>
    /// Both settings snapshots are optional and independent, and nothing here requires them to be
    /// equal.
    /// </summary>
    public AppSettings? PersistedSettings { get; init; }

    public AppSettings? RepresentedSettings { get; init; }
    /// <summary>
    /// These string states fall back to the literal "unknown" rather than null.
    /// </summary>
    public string SettingsStateCategory { get; init; } = "unknown";
    public string SettingsSaveHealth { get; init; } = "unknown";
    public string PreviousSessionExitState { get; init; } = "unknown";
    public EnvironmentCapabilitySnapshot EnvironmentCapability { get; init; } = EnvironmentCapabilitySnapshot.Unknown;
    public PerformanceCounterHealthSnapshot PerformanceCounterHealth { get; init; } = PerformanceCounterHealthSnapshot.Unknown;
    public HardwareReaderContentionCounters HardwareReaderContention { get; init; } = HardwareReaderContentionCounters.Unknown;
    public DiagnosticsStartupRegistrationProjection StartupRegistration { get; init; } = DiagnosticsStartupRegistrationProjection.Unknown;
    public DiagnosticsLocalDataProjection LocalData { get; init; } = DiagnosticsLocalDataProjection.Unknown;
    /// <summary>
    /// Defaults to an empty collection, so readers can enumerate it without a null check unless a
    /// caller assigns null.
    /// </summary>
    public IReadOnlyList<DiagnosticsLifecycleCategory> LifecycleEntries { get; init; } = [];
}

/// <summary>
/// Value equality comes from the record struct; nullable members hold null when a detail is
/// unavailable.
/// </summary>
internal readonly record struct DiagnosticsAppMetadata(
    string Name,
    string? Version,
    string? Build,
    string ReleaseChannel,
    string InstallType,
    string ProcessName,
    int? ProcessId,
    string? ProcessArchitecture,
    string? ProcessBitness,
    string? ProcessElevation,
    string? ManifestElevationPolicy,
    string? Runtime,
    string? RuntimeCategory,
    string? UptimeBucket,
    string? SingleInstanceState)
{
    /// <summary>
    /// Built once by the static initializer; Name, ProcessName and ManifestElevationPolicy carry
    /// fixed text, and the other members are "unknown" or null.
    /// </summary>
    public static DiagnosticsAppMetadata Unknown { get; } = new(
        Name: "Resource Radar",
        Version: null,
        Build: null,
        ReleaseChannel: "unknown",
        InstallType: "unknown",
        ProcessName: "ResourceRadar",
        ProcessId: null,
        ProcessArchitecture: null,
        ProcessBitness: null,
        ProcessElevation: null,
        ManifestElevationPolicy: "asInvoker",
        Runtime: null,
        RuntimeCategory: null,
        UptimeBucket: null,
        SingleInstanceState: null);
}

internal readonly record struct DiagnosticsSystemMetadata(
    string OsFamily,
    string? OsBuildCategory,
    string? OsSupportCategory,
    string? SystemArchitecture,
    string MachineType,
    string PowerMode,
    string DpiAwareness,
    string ManifestDpiAwareness,
    string PrimaryScaleBucket,
    string CurrentWindowScaleBucket,
    string MonitorCountBucket)
{
    /// <summary>
    /// OsFamily and ManifestDpiAwareness get fixed values, and every other non-null member reads
    /// "unknown".
    /// </summary>
    public static DiagnosticsSystemMetadata Unknown { get; } = new(
        OsFamily: "Windows",
        OsBuildCategory: null,
        OsSupportCategory: "unknown",
        SystemArchitecture: null,
        MachineType: "unknown",
        PowerMode: "unknown",
        DpiAwareness: "unknown",
        ManifestDpiAwareness: "PerMonitorV2",
        PrimaryScaleBucket: "unknown",
        CurrentWindowScaleBucket: "unknown",
        MonitorCountBucket: "unknown");
}

internal readonly record struct DiagnosticsStartupRegistrationProjection(
    string Category,
    string LastResult,
    string ExitCodeBucket,
    string FailureCode)
{
    /// <summary>
    /// FailureCode falls back to "none", while the other three members read "unknown".
    /// </summary>
    public static DiagnosticsStartupRegistrationProjection Unknown { get; } = new(
        Category: "unknown",
        LastResult: "unknown",
        ExitCodeBucket: "unknown",
        FailureCode: "none");
}
