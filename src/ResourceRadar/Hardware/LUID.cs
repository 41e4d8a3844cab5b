/*
 * Mirrors the Windows LUID: one 64-bit identifier stored as two halves.
 */
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

[StructLayout(LayoutKind.Sequential)]
internal struct LUID
{
    public uint LowPart;
    public int HighPart;
}
