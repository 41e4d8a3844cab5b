/*
 * Declares the DXGI factory COM interface used to walk the display adapters. Every member returns
 * its raw result instead of throwing. Members with pointer or handle parameters pass raw IntPtr
 * values, while EnumAdapters1 hands each adapter back as an IDXGIAdapter1 wrapper.
 */
using System.Runtime.InteropServices;

namespace ResourceRadar.Hardware;

// dxgi.h: the IDXGIObject and IDXGIFactory slots come first in the vtable, in this order.
[ComImport]
[Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDXGIFactory1
{
    [PreserveSig]
    int SetPrivateData(ref Guid name, uint dataSize, IntPtr data);

    [PreserveSig]
    int SetPrivateDataInterface(ref Guid name, IntPtr unknown);

    [PreserveSig]
    int GetPrivateData(ref Guid name, ref uint dataSize, IntPtr data);

    [PreserveSig]
    int GetParent(ref Guid riid, out IntPtr parent);

    [PreserveSig]
    int EnumAdapters(uint adapter, out IntPtr ppAdapter);

    [PreserveSig]
    int MakeWindowAssociation(IntPtr windowHandle, uint flags);

    [PreserveSig]
    int GetWindowAssociation(out IntPtr windowHandle);

    [PreserveSig]
    int CreateSwapChain(IntPtr device, IntPtr desc, out IntPtr swapChain);

    [PreserveSig]
    int CreateSoftwareAdapter(IntPtr module, out IntPtr ppAdapter);

    /// <summary>
    /// DXGI reports DXGI_ERROR_NOT_FOUND once the index passes the last adapter, so an enumeration
    /// loop counts up from zero until the call fails.
    /// </summary>
    [PreserveSig]
    int EnumAdapters1(uint adapter, [MarshalAs(UnmanagedType.Interface)] out IDXGIAdapter1 ppAdapter);

    [PreserveSig]
    bool IsCurrent();
}
