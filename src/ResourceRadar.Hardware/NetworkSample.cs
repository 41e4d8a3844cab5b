/*
 * Immutable value records for network monitoring: an adapter's throughput sample in Mbps, its
 * bytes-per-second counter reading, and an interface snapshot with state flags and byte counts.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;

namespace ResourceRadar.Hardware;

internal readonly record struct NetworkSample(string Adapter, float? DownMbps, float? UpMbps);

internal readonly record struct NetworkCounterReading(string Adapter, double DownBytesPerSec, double UpBytesPerSec);

internal readonly record struct FallbackInterfaceSnapshot(
    string StableKey,
    string Description,
    string Name,
    bool IsOperational,
    bool IsLoopback,
    bool IsTunnel,
    long BytesReceived,
    long BytesSent);
