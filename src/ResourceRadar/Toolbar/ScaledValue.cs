/*
 * Pairs a formatted number string with its unit label, e.g. "2.5" and "Mb/s".
 */
namespace ResourceRadar.Toolbar;

internal readonly record struct ScaledValue(string Value, string Unit);
