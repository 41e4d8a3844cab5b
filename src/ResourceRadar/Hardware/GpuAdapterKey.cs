/*
 * Identifies a GPU adapter by its two LUID halves and a physical index.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct GpuAdapterKey(
    ulong LuidLow,
    ulong LuidHigh,
    int PhysicalIndex);
