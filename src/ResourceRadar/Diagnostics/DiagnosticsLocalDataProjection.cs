/*
 * Gathers the local-data signals that DiagnosticsLocalDataHealthClassifier.ResolveHealth inspects.
 * These are string health tokens for the settings file, its temp and backup copies and app-data
 * writes, plus metadata and summaries for the startup trace and hardware temperature artifacts.
 */
namespace ResourceRadar.Diagnostics;

internal record struct DiagnosticsLocalDataProjection(
    string LocalDataHealth,
    string StorageRootKind,
    string SettingsFileHealth,
    string SettingsTempState,
    string SettingsBackupState,
    string AppDataWriteHealth,
    DiagnosticsKnownArtifactMetadata StartupTrace,
    DiagnosticsStartupTraceSummary StartupTraceSummary,
    DiagnosticsKnownArtifactMetadata HardwareTemperatureDiagnostics,
    DiagnosticsHardwareTemperatureArtifactSummary HardwareTemperatureSummary)
{
    /// <summary>
    /// StorageRootKind is the only field given a concrete value. The health tokens are "unknown",
    /// and each artifact uses its own unknown preset.
    /// </summary>
    public static DiagnosticsLocalDataProjection Unknown { get; } = new(
        LocalDataHealth: "unknown",
        StorageRootKind: "localAppData",
        SettingsFileHealth: "unknown",
        SettingsTempState: "unknown",
        SettingsBackupState: "unknown",
        AppDataWriteHealth: "unknown",
        StartupTrace: DiagnosticsKnownArtifactMetadata.StartupTraceUnknown,
        StartupTraceSummary: DiagnosticsStartupTraceSummary.Unknown,
        HardwareTemperatureDiagnostics: DiagnosticsKnownArtifactMetadata.HardwareTemperatureDiagnosticsUnknown,
        HardwareTemperatureSummary: DiagnosticsHardwareTemperatureArtifactSummary.Unknown);
}
