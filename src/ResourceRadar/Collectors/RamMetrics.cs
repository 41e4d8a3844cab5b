/*
 * An immutable snapshot of memory load percentage plus used and total physical memory in
 * gibibytes.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct RamMetrics(float UsagePercent, float UsedGB, float TotalGB);
