/*
 * Toolbar metrics, with Cpu (0) as the default key.
 */
namespace ResourceRadar.Toolbar;

internal enum ToolbarMetricKey
{
    Cpu,
    CpuTemp,
    Ram,
    Gpu,
    GpuTemp,
    Network,
    Disk,
    Claude,
    Codex,
}
