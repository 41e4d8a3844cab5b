using Xunit;

namespace ResourceRadar.Tests.Settings;

public sealed class StartupRegistrationRequestTests
{
    [Fact]
    public void RequestIsTakenFromTheStartupSettings()
    {
        var settings = new AppSettings { StartWithWindows = true, StartElevatedForHardwareSensors = true };

        Assert.Equal(new StartupRegistrationRequest(true, true), StartupRegistrationRequest.FromSettings(settings.Clone()));
        Assert.Equal(new StartupRegistrationRequest(false, false), StartupRegistrationRequest.FromSettings(new AppSettings()));
    }
}
