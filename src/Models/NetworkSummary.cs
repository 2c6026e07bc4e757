/*
 * One row of the network list, bound by name in MainWindow.xaml; AnchorPort stays null until the
 * network's anchor is active.
 */
namespace NorleRen.Client.Models;

public sealed class NetworkSummary
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Role { get; set; } = "";
    public string? Ipv4 { get; set; }
    public string ServerLocation { get; set; } = "";
    public string ServerHost { get; set; } = "";
    public int? AnchorPort { get; set; }
    public string AnchorStatus { get; set; } = "";
}

public sealed class NetworkListData
{
    public List<NetworkSummary> Networks { get; set; } = new();
}
