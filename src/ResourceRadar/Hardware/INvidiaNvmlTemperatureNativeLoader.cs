/*
 * Loads the NVIDIA NVML native API and returns a load result.
 */
namespace ResourceRadar.Hardware;

internal interface INvidiaNvmlTemperatureNativeLoader
{
    NvidiaNvmlTemperatureLoadResult Load();
}
