/*
 * What login and me return: the session token, the account, its devices and the device limit,
 * which the user label shows as "设备 2/5".
 */
namespace NorleRen.Client.Models;

public sealed class LoginData
{
    public string Token { get; set; } = "";
    public UserInfo User { get; set; } = new();
    public List<DeviceInfo> Devices { get; set; } = new();
    public int MaxDevices { get; set; }
}

public sealed class UserInfo
{
    public string Username { get; set; } = "";
    public string Plan { get; set; } = "";
}

public sealed class DeviceInfo
{
    public string DeviceUid { get; set; } = "";
    public string DeviceName { get; set; } = "";
}
