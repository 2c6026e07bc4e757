/*
 * Checks that settings saved on a first start load back with the same token, network and device
 * UID, and that the file lands in NorleRen/settings.json under the configuration folder.
 */
using NorleRen.Client.Services;

namespace NorleRen.Client.Tests;

public class AppSettingsTests
{
    [Fact]
    public void WhatIsSavedLoadsBackWithTheSameDevice()
    {
        // A folder that does not exist yet, as on a first start.
        var dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "config");
        // On Linux and macOS, ApplicationData follows XDG_CONFIG_HOME, so the file goes into the
        // temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);

        var first = AppSettings.Load();
        Assert.Equal(("http://localhost:5000/", ""), (first.ApiBaseUrl, first.Token));
        first.Token = "token";
        first.CurrentNetworkId = 7;
        first.Save();

        var again = AppSettings.Load();
        Assert.Equal(("token", 7L, first.DeviceUid), (again.Token, again.CurrentNetworkId, again.DeviceUid));
        Assert.True(File.Exists(Path.Combine(dir, "NorleRen", "settings.json")));
    }
}
