/*
 * A disposable native-API contract that reads an Intel Level Zero Sysman temperature result for a
 * selected GPU, with cancellation.
 */
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ResourceRadar.Hardware;

internal interface IIntelLevelZeroSysmanTemperatureNativeApi : IDisposable
{
    IntelLevelZeroSysmanTemperatureNativeResult ReadTemperature(
        SelectedGpuIdentity selectedGpu,
        CancellationToken cancellationToken);
}
