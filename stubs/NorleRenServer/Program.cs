/*
 * Stand-in for the NorleRen account and network server, kept in memory: users, tokens and devices,
 * networks with their codes, members and virtual IPs, and for each network a stand-in anchor node,
 * a TCP listener on a free loopback port that opens once AnchorDelaySeconds have passed.
 * Every action is POST /{action} with a snake_case JSON body, answered as ApiClient expects.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var anchorDelay = TimeSpan.FromSeconds(app.Configuration.GetValue("AnchorDelaySeconds", 5));
var users = new Dictionary<string, User>();
var tokens = new Dictionary<string, User>();
var networks = new SortedDictionary<long, Network>();
long lastId = 0;

app.MapPost("/{action}", (string action, JsonElement body, HttpRequest request) =>
{
    string Text(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) ? v.ToString().Trim() : "";
    var host = request.Host.Host;
    lock (users)
    {
        if (action == "register")
        {
            if (Text("username") == "" || Text("password") == "") return Fail(400, "INVALID_INPUT", "用户名和密码不能为空");
            if (users.ContainsKey(Text("username"))) return Fail(409, "USER_EXISTS", "用户名已存在");
            users[Text("username")] = new User(Text("username"), Text("password"));
            return Ok(null);
        }
        if (action == "login")
        {
            if (Text("username") == "" || Text("password") == "") return Fail(400, "INVALID_INPUT", "用户名和密码不能为空");
            if (!users.TryGetValue(Text("username"), out var u) || u.Password != Text("password")) return Fail(401, "BAD_CREDENTIALS", "用户名或密码错误");
            if (!u.Devices.ContainsKey(Text("device_uid")))
            {
                if (u.Devices.Count >= User.MaxDevices) return Fail(403, "DEVICE_LIMIT", $"设备数已达上限（{User.MaxDevices}）");
                u.Devices[Text("device_uid")] = Text("device_name");
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            tokens[token] = u;
            return Ok(LoginData(token, u));
        }

        var sent = request.Headers.Authorization.ToString().Replace("Bearer ", "");
        if (!tokens.TryGetValue(sent, out var me)) return Fail(401, "UNAUTHORIZED", "登录已失效，请重新登录");
        networks.TryGetValue(long.TryParse(Text("network_id"), out var id) ? id : 0, out var net);
        switch (action)
        {
            case "me":
                return Ok(LoginData(sent, me));
            case "logout":
                tokens.Remove(sent);
                return Ok(null);
            case "network_list":
                return Ok(new { Networks = networks.Values.Where(n => n.Ips.ContainsKey(me.Name)).Select(n => Summary(n, me, host)) });
            case "network_create":
                if (Text("name") == "") return Fail(400, "INVALID_INPUT", "组网名称不能为空");
                string code;
                do code = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 6);
                while (networks.Values.Any(n => n.Code == code));
                net = new Network(++lastId, Text("name"), code, me.Name, DateTime.UtcNow + anchorDelay);
                networks[net.Id] = net;
                net.Join(me.Name);
                return Ok(Config(net, me, host));
            case "network_join":
                net = networks.Values.FirstOrDefault(n => n.Code == Text("code"));
                if (net is null) return Fail(404, "NOT_FOUND", "适配码不存在");
                net.Join(me.Name);
                return Ok(Config(net, me, host));
        }
        if (net is null || !net.Ips.ContainsKey(me.Name)) return Fail(404, "NOT_FOUND", "组网不存在");
        switch (action)
        {
            case "network_leave":
                if (net.Owner == me.Name) return Fail(403, "FORBIDDEN", "房主不能退出，请删除组网");
                net.Ips.Remove(me.Name);
                return Ok(null);
            case "network_delete":
                if (net.Owner != me.Name) return Fail(403, "FORBIDDEN", "只有房主可以删除组网");
                networks.Remove(net.Id);
                net.Anchor?.Stop();
                return Ok(null);
            case "network_config":
                if (net.Status == "starting") return Fail(409, "ROOM_NOT_READY", "组网锚点启动中");
                return Ok(Config(net, me, host));
        }
        return Fail(404, "NOT_FOUND", "未知操作：" + action);
    }
});

app.Run();

static IResult Ok(object? data) => Results.Json(new { Ok = true, Data = data });
static IResult Fail(int status, string code, string message) => Results.Json(new { Ok = false, Code = code, Message = message }, statusCode: status);

static object LoginData(string token, User u) => new
{
    Token = token,
    User = new { Username = u.Name, Plan = "free" },
    Devices = u.Devices.Select(d => new { DeviceUid = d.Key, DeviceName = d.Value }),
    MaxDevices = User.MaxDevices,
};

static object Summary(Network n, User u, string host) => new
{
    n.Id, n.Name, n.Code, Role = n.Owner == u.Name ? "owner" : "member", Ipv4 = n.Ips[u.Name],
    ServerLocation = "local", ServerHost = host, AnchorPort = n.Port, AnchorStatus = n.Status,
};

static object Config(Network n, User u, string host) => new
{
    n.Id, n.Name, n.Code, Ipv4 = n.Ips[u.Name], AnchorStatus = n.Status, ServerHost = host,
    AnchorPort = n.Port, n.NetworkName, n.NetworkSecret,
};

sealed record User(string Name, string Password)
{
    public const int MaxDevices = 3;
    public Dictionary<string, string> Devices { get; } = new();
}

sealed record Network(long Id, string Name, string Code, string Owner, DateTime ActiveAt)
{
    public string NetworkName { get; } = "net-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
    public string NetworkSecret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public Dictionary<string, string> Ips { get; } = new();
    public TcpListener? Anchor { get; private set; }
    private int _lastHost;

    public void Join(string user)
    {
        if (!Ips.ContainsKey(user)) Ips[user] = $"10.126.{Id}.{++_lastHost}";
    }

    // The anchor turns active the first time it is looked at after ActiveAt; its listener then
    // accepts and drops connections until the network is deleted.
    public string Status
    {
        get
        {
            if (Anchor is null && DateTime.UtcNow >= ActiveAt)
            {
                Anchor = new TcpListener(IPAddress.Loopback, 0);
                Anchor.Start();
                _ = Task.Run(async () =>
                {
                    try { while (true) (await Anchor.AcceptTcpClientAsync()).Dispose(); }
                    catch (Exception) { }
                });
            }
            return Anchor is null ? "starting" : "active";
        }
    }

    public int? Port => Status == "active" ? ((IPEndPoint)Anchor!.LocalEndpoint).Port : null;
}
