/*
 * Two contracts. A client names its provider kind and reads a GPU temperature for a request, with
 * cancellation. A separate clock supplies the current UTC time to provider code.
 */
using System.Threading;

namespace ResourceRadar.Hardware;

internal interface IGpuTemperatureProviderClient
{
    HardwareTemperatureProviderKind Provider { get; }

    GpuTemperatureProviderResult ReadTemperature(
        GpuTemperatureProviderRequest request,
        CancellationToken cancellationToken);
}

internal interface IGpuTemperatureProviderClock
{
    DateTime UtcNow { get; }
}
