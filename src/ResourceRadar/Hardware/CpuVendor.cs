/*
 * CPU vendor. Unknown is 0, so an unset value reads as Unknown.
 */
namespace ResourceRadar.Hardware;

internal enum CpuVendor
{
    Unknown,
    Intel,
    Amd,
}
