/*
 * Identifies one engine on a GPU adapter by adapter key and index.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct GpuEngineKey(GpuAdapterKey AdapterKey, int EngineIndex);
