/*
 * The client's settings, kept in NorleRen/settings.json under the user's application data folder.
 * A first start has no file and begins from defaults with a new DeviceUid, which the first Save
 * keeps, so this PC is the same device on every login.
 */
using System.IO;
using System.Text.Json;

namespace NorleRen.Client.Services;

public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string ApiBaseUrl { get; set; } = "http://localhost:5000/";
    public string Username { get; set; } = "";
    public string Token { get; set; } = "";
    public string DeviceUid { get; set; } = Guid.NewGuid().ToString();
    public string DeviceName { get; set; } = "";
    public long? CurrentNetworkId { get; set; }

    // DoNotVerify: the folder may not exist yet; Save creates it.
    private static string FilePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "NorleRen", "settings.json");

    public static AppSettings Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
