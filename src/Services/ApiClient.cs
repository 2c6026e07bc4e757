/*
 * Talks to the account and network server: every action is a POST of a snake_case JSON body to
 * {base}{action}, answered by {"ok":true,"data":...} or {"ok":false,"code":...,"message":...};
 * a failure becomes an ApiException carrying the server's code and the HTTP status.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorleRen.Client.Models;

namespace NorleRen.Client.Services;

public sealed class ApiClient
{
    /// <summary>
    /// SnakeCaseLower works both ways: anonymous bodies such as { deviceUid } go out as device_uid,
    /// and reply fields such as max_devices and anchor_port bind to the PascalCase model
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// One HttpClient serves every request, so each request sets its own absolute URL and bearer
    /// header instead of setting them on the client.
    /// </summary>
    private readonly HttpClient _http = new();
    // Kept here rather than in HttpClient.BaseAddress, which cannot change after the first request.
    private string _baseUrl;

    public ApiClient(string baseUrl) => _baseUrl = baseUrl;

    public void UpdateBaseUrl(string baseUrl) => _baseUrl = baseUrl;

    public async Task<T> PostAsync<T>(string action, object? body, string? token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl.TrimEnd('/') + "/" + action)
        {
            Content = JsonContent.Create(body ?? new { }, options: Json),
        };
        // Register and login pass a null token and so go without an Authorization header.
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        using var response = await _http.SendAsync(request);
        // The envelope is read whatever the HTTP status, because failure replies such as 409 carry
        // their code in the body.
        var reply = await response.Content.ReadFromJsonAsync<Reply<T>>(Json);
        if (reply is null || !reply.Ok)
        {
            // A JSON null reply or ok:false throws. The code falls back to empty and the message
            // to the HTTP reason phrase, and the numeric status is kept so callers can tell 401
            // from 409.
            throw new ApiException(reply?.Code ?? "", reply?.Message ?? response.ReasonPhrase ?? "", (int)response.StatusCode);
        }
        // Data! only silences the nullable warning. Register and leave use T = object? because
        // their data is null.
        return reply.Data!;
    }

    public Task<object?> RegisterAsync(string username, string password) =>
        PostAsync<object?>("register", new { username, password }, null);

    public Task<LoginData> LoginAsync(string username, string password, string deviceUid, string deviceName) =>
        PostAsync<LoginData>("login", new { username, password, deviceUid, deviceName }, null);

    public Task<LoginData> MeAsync(string token) => PostAsync<LoginData>("me", null, token);

    public Task<NetworkListData> ListNetworksAsync(string token) => PostAsync<NetworkListData>("network_list", null, token);

    public Task<RoomConfig> CreateNetworkAsync(string name, string token) =>
        PostAsync<RoomConfig>("network_create", new { name }, token);

    public Task<RoomConfig> JoinNetworkAsync(string code, string token) =>
        PostAsync<RoomConfig>("network_join", new { code }, token);

    /// <summary>
    /// networkId goes out as network_id through the naming policy.
    /// </summary>
    public Task<object?> LeaveNetworkAsync(long networkId, string token) =>
        PostAsync<object?>("network_leave", new { networkId }, token);

    public Task<RoomConfig> GetNetworkConfigAsync(long networkId, string token) =>
        PostAsync<RoomConfig>("network_config", new { networkId }, token);

    private sealed class Reply<T>
    {
        public bool Ok { get; set; }
        public T? Data { get; set; }
        public string? Code { get; set; }
        public string? Message { get; set; }
    }
}
