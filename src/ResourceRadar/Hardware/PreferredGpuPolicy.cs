/*
 * How the preferred GPU is chosen. AutoDedicated (0) is the default.
 */
namespace ResourceRadar.Hardware;

public enum PreferredGpuPolicy
{
    AutoDedicated,
    AutoDynamic,
    Pinned,
}
