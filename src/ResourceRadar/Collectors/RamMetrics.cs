namespace ResourceRadar.Collectors;

internal readonly record struct RamMetrics(float UsagePercent, float UsedGB, float TotalGB);
