/*
 * Mirrors the DXGI_ADAPTER_DESC1 layout for interop. Fields are sequential, Description is a fixed
 * 128-character UTF-16 buffer, and memory sizes are pointer-sized unsigned integers.
 */
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct DXGI_ADAPTER_DESC1
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Description;
    public uint VendorId;
    public uint DeviceId;
    public uint SubSysId;
    public uint Revision;
    public nuint DedicatedVideoMemory;
    public nuint DedicatedSystemMemory;
    public nuint SharedSystemMemory;
    public LUID AdapterLuid;
    public uint Flags;
}
