using NorleRen.Client.Services;

namespace NorleRen.Client.Tests;

/// <summary>
/// Tests in this collection share one StubServer instance, and xUnit does not run them in parallel
/// with each other.
/// </summary>
[Collection("server")]
public class ApiClientTests(StubServer server)
{
    [Fact]
    public async Task RegisterSignInCheckTokenAndSignOut()
    {
        // MainWindow builds the client from settings, then sets the base URL again before a login.
        var api = new ApiClient("http://localhost:1/");
        api.UpdateBaseUrl(server.BaseUrl);
        var name = "user" + Guid.NewGuid().ToString("N")[..8];

        await api.RegisterAsync(name, "secret");
        var exists = await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync(name, "secret"));
        // Registering the same name again fails, and both the server code and the 409 status come
        // through ApiException.
        Assert.Equal(("USER_EXISTS", 409), (exists.Code, exists.HttpStatus));
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(name, "nope", "pc-1", "PC"));
        Assert.Equal("BAD_CREDENTIALS", wrong.Code);

        // pc-1 is the account's first device, so the login reports one device against a limit of
        // three.
        var login = await api.LoginAsync(name, "secret", "pc-1", "PC");
        Assert.Equal((name, "free", 1, 3), (login.User.Username, login.User.Plan, login.Devices.Count, login.MaxDevices));
        var me = await api.MeAsync(login.Token);
        Assert.Equal((name, login.Token), (me.User.Username, me.Token));

        // No ApiClient method wraps logout, so PostAsync is called directly. After it, the token
        // no longer authorizes me.
        await api.PostAsync<object?>("logout", null, login.Token);
        var gone = await Assert.ThrowsAsync<ApiException>(() => api.MeAsync(login.Token));
        Assert.Equal(("UNAUTHORIZED", 401), (gone.Code, gone.HttpStatus));
    }

    [Fact]
    public async Task CreateJoinLeaveAndDeleteFollowTheRoles()
    {
        // The first user becomes owner by creating the network, and the second joins it by code.
        var (api, owner) = await server.SignUpAsync();
        var (_, member) = await server.SignUpAsync();

        var created = await api.CreateNetworkAsync("room", owner);
        var mine = Assert.Single((await api.ListNetworksAsync(owner)).Networks);
        Assert.Equal((created.Id, "owner", 6), (mine.Id, mine.Role, mine.Code.Length));

        // A seven-character code cannot match a six-character one, so this join always gives
        // NOT_FOUND.
        var bad = await Assert.ThrowsAsync<ApiException>(() => api.JoinNetworkAsync("ZZZZZZ0", member));
        Assert.Equal("NOT_FOUND", bad.Code);
        var joined = await api.JoinNetworkAsync(mine.Code, member);
        var theirs = Assert.Single((await api.ListNetworksAsync(member)).Networks);
        // The owner took host .1 on creating, so the first member gets .2. For network 4 that is
        // 10.126.4.2.
        Assert.Equal((created.Id, "member", $"10.126.{created.Id}.2"), (theirs.Id, theirs.Role, joined.Ipv4));

        // The owner may not leave and a member may not delete, and both refusals share the
        // FORBIDDEN code.
        var ownerLeaves = await Assert.ThrowsAsync<ApiException>(() => api.LeaveNetworkAsync(created.Id, owner));
        var memberDeletes = await Assert.ThrowsAsync<ApiException>(() =>
            api.PostAsync<object>("network_delete", new { network_id = created.Id }, member));
        Assert.Equal(("FORBIDDEN", "FORBIDDEN"), (ownerLeaves.Code, memberDeletes.Code));

        await api.LeaveNetworkAsync(created.Id, member);
        Assert.Empty((await api.ListNetworksAsync(member)).Networks);
        // After the delete, the network is gone for the owner too.
        await api.PostAsync<object>("network_delete", new { network_id = created.Id }, owner);
        Assert.Empty((await api.ListNetworksAsync(owner)).Networks);
    }

    [Fact]
    public async Task NetworkConfigWaitsForTheAnchor()
    {
        var (api, token) = await server.SignUpAsync();
        var created = await api.CreateNetworkAsync("room", token);

        // Right after creation the anchor is still starting, because StubServer starts the server
        // with a one-second delay, so network_config answers ROOM_NOT_READY.
        var early = await Assert.ThrowsAsync<ApiException>(() => api.GetNetworkConfigAsync(created.Id, token));
        Assert.Equal("ROOM_NOT_READY", early.Code);

        var cfg = await StubServer.WaitForActiveConfigAsync(api, created.Id, token);
        Assert.Equal(("active", "127.0.0.1", created.Ipv4), (cfg.AnchorStatus, cfg.ServerHost, cfg.Ipv4));
        Assert.NotNull(cfg.AnchorPort);
        Assert.NotEqual("", cfg.NetworkName);
        Assert.NotEqual("", cfg.NetworkSecret);
    }
}
