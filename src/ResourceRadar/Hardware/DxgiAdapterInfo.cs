/*
 * Adapter details from DXGI, tied to an adapter key, with hardware type and vendor classification.
 */
namespace ResourceRadar.Hardware;

internal sealed record DxgiAdapterInfo(
    GpuAdapterKey AdapterKey,
    uint VendorId,
    uint DeviceId,
    uint SubSysId,
    uint Revision,
    string Description,
    GpuHardwareType HardwareType,
    bool IsIntegrated,
    bool IsDiscrete,
    bool IsSoftware,
    string Vendor);
