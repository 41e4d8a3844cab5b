namespace ResourceRadar;

internal enum SelectedResourceCommitScope
{
    DisplayAndAppearance,
    DisplayAppearanceAndGpuDeviceSelectionReset,
    DisplayAppearanceAndTemperatureSensorSelectionReset,
    SelectedResourceFields,
}
