/*
 * Declares the DXGI adapter COM interface so managed code can call it through a runtime callable
 * wrapper, mainly to read an adapter's details with GetDesc1.
 */
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

// dxgi.h: the IDXGIObject and IDXGIAdapter slots come first in the vtable, in this order.
[ComImport]
[Guid("29038f61-3839-4626-91fd-086879011a05")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDXGIAdapter1
{
    /// <summary>
    /// PreserveSig on every member makes each call return the raw HRESULT as an int instead of
    /// throwing, so a caller must check for a negative result itself.
    /// </summary>
    [PreserveSig]
    int SetPrivateData(ref Guid name, uint dataSize, IntPtr data);

    [PreserveSig]
    int SetPrivateDataInterface(ref Guid name, IntPtr unknown);

    [PreserveSig]
    int GetPrivateData(ref Guid name, ref uint dataSize, IntPtr data);

    [PreserveSig]
    int GetParent(ref Guid riid, out IntPtr parent);

    [PreserveSig]
    int EnumOutputs(uint output, out IntPtr ppOutput);

    [PreserveSig]
    int GetDesc(IntPtr desc);

    [PreserveSig]
    int CheckInterfaceSupport(ref Guid interfaceName, out long umdVersion);

    /// <summary>
    /// Unlike GetDesc, which takes a raw pointer, this fills a marshalled DXGI_ADAPTER_DESC1 struct
    /// directly.
    /// </summary>
    [PreserveSig]
    int GetDesc1(out DXGI_ADAPTER_DESC1 desc);
}
