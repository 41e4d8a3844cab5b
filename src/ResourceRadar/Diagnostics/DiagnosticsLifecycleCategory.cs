/*
 * Record holding a lifecycle category's state, code and optional UTC observation time.
 */
using System.Collections.Concurrent;

namespace ResourceRadar.Diagnostics;

internal readonly record struct DiagnosticsLifecycleCategory(
    string Category,
    string State,
    string Code,
    DateTime? ObservedAtUtc);
