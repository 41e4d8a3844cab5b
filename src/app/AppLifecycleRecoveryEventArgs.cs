namespace ResourceRadar;

/// <summary>
/// Event data carrying one recovery signal, fixed at construction.
/// </summary>
internal sealed class AppLifecycleRecoveryEventArgs : EventArgs
{
    public AppLifecycleRecoveryEventArgs(AppLifecycleRecoverySignal signal)
    {
        Signal = signal;
    }

    public AppLifecycleRecoverySignal Signal { get; }
}
