/*
 * One row of the peer list (lvPeers), as the engine's CLI reports it.
 */
namespace NorleRen.Client.Models;

public sealed class PeerInfo
{
    public string Hostname { get; set; } = "";
    public string Route { get; set; } = "";
    public string Latency { get; set; } = "";
    public string Via { get; set; } = "";
}
