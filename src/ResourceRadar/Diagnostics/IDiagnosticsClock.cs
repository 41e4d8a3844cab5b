/*
 * Supplies the current UTC time to diagnostics code through an interface, so it can be replaced.
 */
namespace ResourceRadar.Diagnostics;

internal interface IDiagnosticsClock
{
    DateTime UtcNow { get; }
}
