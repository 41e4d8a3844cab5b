namespace ResourceRadar;

internal enum ImmediateGeneralSettingsField
{
    AlwaysOnTop,
    StartWithWindows,
    StartElevatedForHardwareSensors,
}
