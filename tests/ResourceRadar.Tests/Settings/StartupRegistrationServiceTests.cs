using Xunit;

namespace ResourceRadar.Tests.Settings;

public sealed class StartupRegistrationServiceTests
{
    [Fact]
    public void ApplyingTheSettingsRequestWithoutTheWindowsRegistryFailsWithAReason()
    {
        if (OperatingSystem.IsWindows())
        {
            return; // would change this machine's real startup entries
        }

        var service = new StartupRegistrationService();

        // Without the registry, each path fails with its own reason prefix.
        var enable = service.Apply(StartupRegistrationRequest.FromSettings(new AppSettings { StartWithWindows = true }));
        Assert.False(enable.Succeeded);
        Assert.StartsWith("Enable run entry failed:", enable.FailureReason);
        Assert.False(enable.StartupTaskDisabledByUser);

        // Asking for elevated startup goes through the scheduled-task path.
        var elevated = service.Apply(new StartupRegistrationRequest(true, true));
        Assert.False(elevated.Succeeded);
        Assert.StartsWith("Enable elevated task failed:", elevated.FailureReason);

        // Default settings request removal of the startup entry.
        var disable = service.Apply(StartupRegistrationRequest.FromSettings(new AppSettings()));
        Assert.False(disable.Succeeded);
        Assert.StartsWith("Disable failed:", disable.FailureReason);
    }
}
