/*
 * GPU vendor category. Unknown is the default 0, and Other is a separate member.
 */
using Microsoft.Win32;

namespace ResourceRadar.Hardware;

public enum GpuHardwareType
{
    Unknown,
    Intel,
    Nvidia,
    Amd,
    Other,
}
