/*
 * Loads the AMD ADLX native API and reports the outcome as a load result.
 */
using Microsoft.Win32.SafeHandles;

namespace ResourceRadar.Hardware;

internal interface IAmdAdlxTemperatureNativeLoader
{
    AmdAdlxTemperatureLoadResult Load();
}
