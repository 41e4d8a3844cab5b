/*
 * Loads the Intel Level Zero Sysman native API and returns a load result.
 */
using Microsoft.Win32.SafeHandles;

namespace ResourceRadar.Hardware;

internal interface IIntelLevelZeroSysmanTemperatureNativeLoader
{
    IntelLevelZeroSysmanTemperatureLoadResult Load();
}
