namespace ResourceRadar;

internal enum GpuTemperatureUnavailableHintState
{
    None,
}
