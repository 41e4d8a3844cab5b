/*
 * Pairs the selected GPU identity with its capture time.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct GpuTemperatureProviderRequest(
    SelectedGpuIdentity SelectedGpu,
    DateTime CapturedAtUtc);
