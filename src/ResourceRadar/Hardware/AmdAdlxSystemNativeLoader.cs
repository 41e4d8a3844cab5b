/*
 * Loads the AMD ADLX runtime library from the Windows system directory and wraps its handle in a
 * native API object. A missing file or a failed load is reported as a missing runtime. If building
 * the API object throws, the handle is freed and the dependency is reported as unavailable.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

internal sealed class AmdAdlxSystemNativeLoader : IAmdAdlxTemperatureNativeLoader
{
    /// <summary>
    /// The 64-bit or 32-bit library name is chosen from the process bitness, because a process can
    /// only load a DLL that matches its own architecture.
    /// </summary>
    private static string AdlxLibraryName => Environment.Is64BitProcess ? "amdadlx64.dll" : "amdadlx32.dll";

    public AmdAdlxTemperatureLoadResult Load()
    {
        string libraryPath = Path.Combine(Environment.SystemDirectory, AdlxLibraryName);
        if (!File.Exists(libraryPath))
        {
            return AmdAdlxTemperatureLoadResult.Unavailable(GpuTemperatureProviderErrorType.MissingRuntime);
        }

        if (!NativeLibrary.TryLoad(libraryPath, out IntPtr handle))
        {
            return AmdAdlxTemperatureLoadResult.Unavailable(GpuTemperatureProviderErrorType.MissingRuntime);
        }

        // On success the handle is handed to the API object. If that constructor throws, the
        // handle is freed here so the library does not stay loaded with no owner.
        try
        {
            return AmdAdlxTemperatureLoadResult.Success(new AmdAdlxNativeApi(handle));
        }
        catch (Exception)
        {
            NativeLibrary.Free(handle);
            return AmdAdlxTemperatureLoadResult.Unavailable(GpuTemperatureProviderErrorType.DependencyUnavailable);
        }
    }
}
