/*
 * What the engine needs to join one network: this PC's virtual IP, the anchor to dial and the
 * network's name and secret. Create, join and network_config all return it.
 */
namespace NorleRen.Client.Models;

public sealed class RoomConfig
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Ipv4 { get; set; } = "";
    public string AnchorStatus { get; set; } = "";
    public string ServerHost { get; set; } = "";
    public int? AnchorPort { get; set; }
    public string NetworkName { get; set; } = "";
    public string NetworkSecret { get; set; } = "";
}
