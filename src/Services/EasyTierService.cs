/*
 * Runs the EasyTier engine for one network: easytier-core.exe joins it through the network's
 * anchor, and easytier-cli.exe is asked over the core's RPC portal for this node's virtual IP and
 * for the peers. The engine files lie in SYMEFEN_ENGINE_DIR, else in engine/ beside the program.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using NorleRen.Client.Models;

namespace NorleRen.Client.Services;

public sealed class EasyTierService
{
    /// <summary>
    /// One fixed local address, which the core is told to serve its RPC on and every CLI call
    /// connects to.
    /// </summary>
    private const string RpcPortal = "127.0.0.1:15888";
    private Process? _core;

    /// <summary>
    /// This is read on every use, so a changed SYMEFEN_ENGINE_DIR takes effect on the next Start or
    /// CLI call. An empty variable counts as unset.
    /// </summary>
    private static string EngineDir =>
        Environment.GetEnvironmentVariable("SYMEFEN_ENGINE_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(AppContext.BaseDirectory, "engine");

    /// <summary>
    /// Null when the core file is missing, which Start turns into an error message naming the
    /// folder.
    /// </summary>
    public string? CoreExe => File.Exists(Path.Combine(EngineDir, "easytier-core.exe")) ? Path.Combine(EngineDir, "easytier-core.exe") : null;

    /// <summary>
    /// False before any Start and also after the process has exited on its own.
    /// </summary>
    public bool IsRunning => _core is { HasExited: false };

    public void Start(RoomConfig cfg)
    {
        // Stopping first keeps at most one core per service, so starting another network replaces
        // the old engine.
        Stop();
        var exe = CoreExe ?? throw new InvalidOperationException("未找到 EasyTier 引擎（easytier-core.exe）：" + EngineDir);
        _core = Process.Start(new ProcessStartInfo(exe, new[] {
            "--network-name", cfg.NetworkName, "--network-secret", cfg.NetworkSecret, "--ipv4", cfg.Ipv4,
            "--peers", $"tcp://{cfg.ServerHost}:{cfg.AnchorPort}", "--hostname", Environment.MachineName,
            "--rpc-portal", RpcPortal })
        {
            // CreateNoWindow only takes effect when UseShellExecute is false.
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    public void Stop()
    {
        if (IsRunning)
        {
            // This kills the whole process tree, then waits so the core is gone before Stop
            // returns and a following Start begins.
            _core!.Kill(entireProcessTree: true);
            _core.WaitForExit();
        }
        // The field is cleared even when the process had already exited, which drops the stale
        // handle.
        _core = null;
    }

    public async Task<string?> GetLocalIpAsync()
    {
        var output = await RunCliAsync("node");
        // Empty output gives null instead of a parse error, so callers can poll while the core
        // starts.
        if (output.Trim() == "")
        {
            return null;
        }
        using var doc = JsonDocument.Parse(output);
        return doc.RootElement.TryGetProperty("ipv4_addr", out var ip) ? ip.GetString()?.Split('/')[0] : null;
    }

    public async Task<List<PeerInfo>> GetPeersAsync()
    {
        // The peer output must be a JSON array. Empty or other output throws from Parse or
        // EnumerateArray.
        using var doc = JsonDocument.Parse(await RunCliAsync("peer"));
        // Each field becomes text: cost becomes Route, and lat_ms 12 gives "12 ms". A peer lacking
        // any of these properties makes GetProperty throw KeyNotFoundException.
        return doc.RootElement.EnumerateArray().Select(p => new PeerInfo
        {
            Hostname = p.GetProperty("hostname").ToString(),
            Route = p.GetProperty("cost").ToString(),
            Latency = $"{p.GetProperty("lat_ms")} ms",
            Via = p.GetProperty("tunnel_proto").ToString(),
        }).ToList();
    }

    private static async Task<string> RunCliAsync(string command)
    {
        // Each query starts a new CLI process, pointed at the core's RPC portal and asked for
        // JSON.
        using var cli = Process.Start(new ProcessStartInfo(Path.Combine(EngineDir, "easytier-cli.exe"),
            new[] { "-p", RpcPortal, "-o", "json", command })
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        })!;
        // Output is read to the end before waiting for exit, so a full pipe cannot stall the CLI.
        var output = await cli.StandardOutput.ReadToEndAsync();
        await cli.WaitForExitAsync();
        return output;
    }
}
