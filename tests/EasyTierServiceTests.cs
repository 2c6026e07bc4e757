using NorleRen.Client.Models;
using NorleRen.Client.Services;

namespace NorleRen.Client.Tests;

// In the server collection, so that no other test runs while SYMEFEN_ENGINE_DIR is changed.
[Collection("server")]
public class EasyTierServiceTests(StubServer server)
{
    [Fact]
    public async Task ConnectShowsTheLocalIpAndTheAnchorThenStops()
    {
        var (api, token) = await server.SignUpAsync();
        var cfg = await StubServer.WaitForActiveConfigAsync(api, (await api.CreateNetworkAsync("room", token)).Id, token);
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until one holds stubs/engine.
        while (!Directory.Exists(Path.Combine(root, "stubs", "engine")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        }
        Environment.SetEnvironmentVariable("SYMEFEN_ENGINE_DIR", Path.Combine(root, "stubs", "engine"));

        var engine = new EasyTierService();
        engine.Start(cfg);
        try
        {
            Assert.True(engine.IsRunning);
            string? ip = null;
            // Polls up to 50 times, 200 ms apart, about ten seconds in all, until the CLI reports
            // an address.
            for (var i = 0; i < 50 && ip is null; i++, await Task.Delay(200))
            {
                ip = await engine.GetLocalIpAsync();
            }
            Assert.Equal(cfg.Ipv4, ip);
            var anchor = Assert.Single(await engine.GetPeersAsync());
            Assert.Equal(("127.0.0.1", "p2p", "tcp"), (anchor.Hostname, anchor.Route, anchor.Via));
            Assert.EndsWith(" ms", anchor.Latency);
        }
        finally
        {
            // Stop sits in finally so that a failed assert does not leave the core running.
            engine.Stop();
        }
        Assert.False(engine.IsRunning);
    }

    [Fact]
    public void WithoutAnEngineStartFailsWithAMessage()
    {
        // An empty temp folder has no easytier-core.exe.
        Environment.SetEnvironmentVariable("SYMEFEN_ENGINE_DIR", Directory.CreateTempSubdirectory().FullName);
        var engine = new EasyTierService();

        Assert.Null(engine.CoreExe);
        var ex = Assert.Throws<InvalidOperationException>(() => engine.Start(new RoomConfig()));
        Assert.Contains("easytier-core.exe", ex.Message);
    }
}
