/*
 * A disposable native-API contract that reads one temperature result for a given selected GPU and
 * takes a cancellation token.
 */
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ResourceRadar.Hardware;

internal interface IAmdAdlxTemperatureNativeApi : IDisposable
{
    AmdAdlxTemperatureNativeResult ReadTemperature(
        SelectedGpuIdentity selectedGpu,
        CancellationToken cancellationToken);
}
