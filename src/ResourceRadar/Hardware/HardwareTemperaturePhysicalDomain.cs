/*
 * Physical sensor locations. Unknown is 0 and the CPU domains take 1–5. GpuCore is set to 100, so
 * the GPU domains run from 100 to 111.
 */
namespace ResourceRadar.Hardware;

public enum HardwareTemperaturePhysicalDomain
{
    Unknown,
    CpuPackage,
    CpuDie,
    CpuCore,
    CpuCoreMax,
    CpuMotherboardFallback,
    GpuCore = 100,
    GpuGlobal,
    GpuEdge,
    GpuHotspot,
    GpuJunction,
    GpuMemory,
    GpuVrm,
    GpuBoard,
    GpuPower,
    GpuFan,
    GpuLoad,
    GpuClock,
}
