/*
 * Copies the two startup choices out of AppSettings into an immutable value, and throws if
 * settings is null.
 */
namespace ResourceRadar;

public readonly record struct StartupRegistrationRequest(
    bool StartWithWindows,
    bool StartElevatedForHardwareSensors)
{
    public static StartupRegistrationRequest FromSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new StartupRegistrationRequest(settings.StartWithWindows, settings.StartElevatedForHardwareSensors);
    }
}
