/*
 * A disposable NVML contract that reads a temperature result for a selected GPU, with
 * cancellation.
 */
using System.Threading;

namespace ResourceRadar.Hardware;

internal interface INvidiaNvmlTemperatureNativeApi : IDisposable
{
    NvidiaNvmlTemperatureNativeResult ReadTemperature(
        SelectedGpuIdentity selectedGpu,
        CancellationToken cancellationToken);
}
