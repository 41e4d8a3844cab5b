/*
 * Reads physical memory figures from the Win32 GlobalMemoryStatusEx call and converts them into a
 * RamMetrics value. TryRead returns false with default metrics when the native call fails, so
 * callers must check the result before using the output.
 */
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

internal sealed class RamCollector
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    public bool TryRead(out RamMetrics metrics)
    {
        // dwLength must hold the struct size before the call, because the API checks it to
        // recognise the buffer layout.
        var status = new MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>()
        };

        if (!GlobalMemoryStatusEx(ref status))
        {
            metrics = default;
            return false;
        }

        // The API reports dwMemoryLoad as a whole percentage, and the byte counts are divided by
        // 1024³ to get gibibytes; for example, 17179869184 total bytes becomes 16.0.
        metrics = new RamMetrics(
            status.dwMemoryLoad,
            (float)((status.ullTotalPhys - status.ullAvailPhys) / (1024d * 1024d * 1024d)),
            (float)(status.ullTotalPhys / (1024d * 1024d * 1024d)));

        return true;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}
