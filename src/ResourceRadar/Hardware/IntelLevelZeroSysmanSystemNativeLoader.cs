/*
 * Loads the Level Zero loader library from the Windows system directory and wraps its handle in a
 * native API object. Failures come back as an unavailable load result with an error type.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

internal sealed class IntelLevelZeroSysmanSystemNativeLoader : IIntelLevelZeroSysmanTemperatureNativeLoader
{
    private const string LevelZeroLoaderLibraryName = "ze_loader.dll";

    public IntelLevelZeroSysmanTemperatureLoadResult Load()
    {
        var path = Path.Combine(Environment.SystemDirectory, LevelZeroLoaderLibraryName);
        // A missing file and a library that fails to load both map to MissingRuntime.
        if (!File.Exists(path))
        {
            return IntelLevelZeroSysmanTemperatureLoadResult.Unavailable(GpuTemperatureProviderErrorType.MissingRuntime);
        }

        if (!NativeLibrary.TryLoad(path, out var handle))
        {
            return IntelLevelZeroSysmanTemperatureLoadResult.Unavailable(GpuTemperatureProviderErrorType.MissingRuntime);
        }

        try
        {
            return IntelLevelZeroSysmanTemperatureLoadResult.Success(new IntelLevelZeroSysmanNativeApi(handle));
        }
        catch (Exception)
        {
            // The handle is freed here because no wrapper exists to hold it after the constructor
            // failed.
            NativeLibrary.Free(handle);
            return IntelLevelZeroSysmanTemperatureLoadResult.Unavailable(GpuTemperatureProviderErrorType.DependencyUnavailable);
        }
    }
}
