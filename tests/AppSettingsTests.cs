using NorleRen.Client.Services;

namespace NorleRen.Client.Tests;

public class AppSettingsTests
{
    [Fact]
    public void WhatIsSavedLoadsBackWithTheSameDevice()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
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
