/*
 * Links a performance counter instance name to an adapter and engine index.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct GpuEngineCounterInstance(
    string InstanceName,
    GpuAdapterKey AdapterKey,
    int EngineIndex);
