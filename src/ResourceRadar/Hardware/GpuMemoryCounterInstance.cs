/*
 * Links a memory counter instance name to the GPU adapter it belongs to.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct GpuMemoryCounterInstance(string InstanceName, GpuAdapterKey AdapterKey);
