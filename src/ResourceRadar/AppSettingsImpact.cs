/*
 * Groups boolean flags that record which parts of the app a settings change touches: startup
 * registration, the two service states, and nested hardware-monitor and toolbar groups. Each
 * record's Any reports whether at least one of its own flags is set.
 */
namespace ResourceRadar;

public sealed record HardwareMonitorSettingsImpact(
    bool DiskSource,
    bool NetworkSource,
    bool GpuPreference,
    bool TemperatureSensorSelection,
    bool PollingRequirements)
{
    public bool Any =>
        DiskSource || NetworkSource || GpuPreference || TemperatureSensorSelection || PollingRequirements;
}

public sealed record ToolbarSettingsImpact(
    bool WindowBehavior,
    bool Layout,
    bool Visibility,
    bool DisplayModes,
    bool Sources,
    bool LineAreaScale,
    bool Rendering,
    bool AiState,
    bool Placement)
{
    public bool Any =>
        WindowBehavior || Layout || Visibility || DisplayModes || Sources || LineAreaScale ||
        Rendering || AiState || Placement;
}

public sealed record AppSettingsDomainImpact(
    bool StartupRegistration,
    bool ClaudeServiceState,
    bool CodexServiceState,
    HardwareMonitorSettingsImpact HardwareMonitor,
    ToolbarSettingsImpact Toolbar)
{
    /// <summary>
    /// Combines the three direct flags with the nested records' own Any results, so one set flag
    /// anywhere in either sub-group makes the whole impact count as non-empty.
    /// </summary>
    public bool Any =>
        StartupRegistration ||
        ClaudeServiceState ||
        CodexServiceState ||
        HardwareMonitor.Any ||
        Toolbar.Any;
}
