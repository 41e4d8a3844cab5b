/*
 * Turns system power, session and network events into recovery signals: resume from sleep, session
 * unlock, network becoming available, and any change of network address. Start subscribes once,
 * and Dispose unsubscribes only if Start ran. Start can run again after Dispose because the
 * started flag is cleared.
 */
using System;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace ResourceRadar;

internal sealed class AppLifecycleRecoveryEventSource : IAppLifecycleRecoveryEventSource
{
    /// <summary>
    /// Guards against double subscription and against unsubscribing handlers that were never added.
    /// </summary>
    private bool _started;

    public event EventHandler<AppLifecycleRecoveryEventArgs>? SignalReceived;

    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        // SystemEvents and NetworkChange are static, so these subscriptions keep this object alive
        // until Dispose removes them.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Other power mode changes, such as suspend, raise no signal.
        if (e.Mode == PowerModes.Resume)
        {
            Raise(AppLifecycleRecoverySignal.Resume);
        }
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionUnlock)
        {
            Raise(AppLifecycleRecoverySignal.SessionUnlock);
        }
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Losing network availability raises no signal; only regaining it does.
        if (e.IsAvailable)
        {
            Raise(AppLifecycleRecoverySignal.NetworkAvailabilityChanged);
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Fires on every address change, with no filtering.
        Raise(AppLifecycleRecoverySignal.NetworkAddressChanged);
    }

    private void Raise(AppLifecycleRecoverySignal signal)
    {
        // Subscribers run on the thread that raised the system event, which may not be the UI
        // thread.
        SignalReceived?.Invoke(this, new AppLifecycleRecoveryEventArgs(signal));
    }

    public void Dispose()
    {
        // Without this check, Dispose before Start would remove handlers that were never added.
        if (!_started)
        {
            return;
        }

        _started = false;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
    }
}
