/*
 * Three diagnostics event severities, numbered 0–2 from Info to Error.
 */
using ResourceRadar.Hardware;

namespace ResourceRadar.Diagnostics;

internal enum DiagnosticsEventLevel
{
    Info,
    Warning,
    Error,
}
