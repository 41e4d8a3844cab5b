/*
 * A disposable counter. Each NextValue call returns the next float sample.
 */
namespace ResourceRadar.Hardware;

internal interface IHardwarePerformanceCounter : IDisposable
{
    float NextValue();
}
