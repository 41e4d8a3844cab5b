namespace ResourceRadar;

/// <summary>
/// None means no modal is open.
/// </summary>
internal enum SettingsShellModalKind
{
    None,
    Settings,
    About,
    Diagnostics,
    CpuTemperatureSensor,
    GpuTemperatureSensor,
}
