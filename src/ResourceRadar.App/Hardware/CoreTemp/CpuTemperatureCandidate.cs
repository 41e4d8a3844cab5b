/*
 * Holds one CPU temperature reading as a name and a float value.
 */
namespace ResourceRadar.Hardware;

internal readonly record struct CpuTemperatureCandidate(string Name, float TemperatureC);
