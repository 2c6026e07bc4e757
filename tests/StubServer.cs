/*
 * Starts the stand-in server (stubs/NorleRenServer, built beside the tests) on a free loopback
 * port with a one-second anchor delay, shared by the tests that go through ApiClient.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NorleRen.Client.Models;
using NorleRen.Client.Services;

namespace NorleRen.Client.Tests;

public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public string BaseUrl { get; }

    public StubServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _process = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "NorleRenServer.dll"),
            "--urls", BaseUrl, "--AnchorDelaySeconds=1", "--Logging:LogLevel:Default=Warning"]);
        for (var i = 0; i < 150; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
            }
        }
        throw new TimeoutException("the stand-in server did not start at " + BaseUrl);
    }

    /// <summary>A new user signed up and signed in, as the register button does it.</summary>
    public async Task<(ApiClient Api, string Token)> SignUpAsync()
    {
        var api = new ApiClient(BaseUrl);
        var name = "user" + Guid.NewGuid().ToString("N")[..8];
        await api.RegisterAsync(name, "secret");
        var login = await api.LoginAsync(name, "secret", Guid.NewGuid().ToString(), "PC");
        return (api, login.Token);
    }

    /// <summary>Polls network_config until the anchor is active, as ConnectSelectedAsync does.</summary>
    public static async Task<RoomConfig> WaitForActiveConfigAsync(ApiClient api, long networkId, string token)
    {
        for (var i = 0; ; i++)
        {
            try
            {
                return await api.GetNetworkConfigAsync(networkId, token);
            }
            catch (ApiException ex) when (ex.Code == "ROOM_NOT_READY" && i < 40)
            {
                await Task.Delay(250);
            }
        }
    }

    public void Dispose() => _process.Kill(entireProcessTree: true);
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<StubServer>;
