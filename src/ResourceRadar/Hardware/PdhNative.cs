/*
 * P/Invoke declarations for the Windows Performance Data Helper library. The usual sequence is to
 * open a query, add counters, collect data, read formatted values and close the query. Each
 * function returns a uint status, where ERROR_SUCCESS (0) means success.
 */
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware.Cpu;

internal static class PdhNative
{
    internal const uint ERROR_SUCCESS = 0;
    internal const uint PDH_INVALID_HANDLE = 0xC0000BBC;
    /// <summary>
    /// CStatus codes that mark a returned counter value as usable.
    /// </summary>
    internal const uint PDH_CSTATUS_VALID_DATA = 0x00000000;
    internal const uint PDH_CSTATUS_NEW_DATA = 0x00000001;
    internal const uint PDH_FMT_DOUBLE = 0x00000200;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    internal static extern uint PdhOpenQuery(string? dataSource, nuint userData, out nint query);

    [DllImport("pdh.dll")]
    internal static extern uint PdhCloseQuery(nint query);

    /// <summary>
    /// PdhAddEnglishCounter takes English counter paths on any system language. PdhAddCounter
    /// expects localized paths.
    /// </summary>
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    internal static extern uint PdhAddEnglishCounter(nint query, string fullCounterPath, nuint userData, out nint counter);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    internal static extern uint PdhAddCounter(nint query, string fullCounterPath, nuint userData, out nint counter);

    [DllImport("pdh.dll")]
    internal static extern uint PdhRemoveCounter(nint counter);

    [DllImport("pdh.dll")]
    internal static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    internal static extern uint PdhGetFormattedCounterValue(
        nint counter,
        uint format,
        out uint type,
        out PdhFmtCounterValue value);

    /// <summary>
    /// Mirrors the native formatted counter value. The union's double sits at offset 8 because of
    /// 8-byte alignment, so only PDH_FMT_DOUBLE requests fill DoubleValue.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct PdhFmtCounterValue
    {
        [FieldOffset(0)]
        public uint CStatus;

        [FieldOffset(8)]
        public double DoubleValue;
    }
}
