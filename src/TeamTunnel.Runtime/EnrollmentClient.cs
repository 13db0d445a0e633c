using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TeamTunnel.Core;

namespace TeamTunnel.Runtime;

/// <summary>Activates this device with an invite code and fetches its current node access.</summary>
public sealed class EnrollmentClient : IDisposable
{
    /// <summary>The team service's base address comes from this setting.</summary>
    public const string ServiceUrlVariable = "TEAMTUNNEL_SERVICE_URL";
    internal static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;
    private readonly HttpClient client;

    /// <summary>
    /// Redirects are not followed, so a 3xx answer is not a success and SendAsync throws with that
    /// status.
    /// </summary>
    public EnrollmentClient() : this(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    })
    {
    }

    internal EnrollmentClient(HttpMessageHandler handler)
    {
        // The 30-second limit covers the whole exchange, including reading the body; the 10-second
        // ConnectTimeout covers only the connection.
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        // Default headers go on every request, both activation and access fetches.
        client.DefaultRequestHeaders.Add(ExitTransport.CapabilityHeader, ExitTransport.CapabilityValue);
    }

    public Task<DeviceAccess> ActivateAsync(string inviteCode, string deviceId, string deviceName,
        CancellationToken cancellationToken) =>
        SendAsync(() => new HttpRequestMessage(HttpMethod.Post, Endpoint("api/v1/devices/activate"))
        {
            Content = JsonContent.Create(new { inviteCode, deviceId, deviceName }, options: Json)
        }, cancellationToken);

    public Task<DeviceAccess> FetchAsync(string accessToken, CancellationToken cancellationToken) =>
        SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Endpoint("api/v1/devices/access"))
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
        }, cancellationToken);

    private async Task<DeviceAccess> SendAsync(Func<HttpRequestMessage> create, CancellationToken cancellationToken)
    {
        using var request = create();
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The status travels with the exception, so the window can tell a revoked device apart.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"团队服务拒绝了请求（{(int)response.StatusCode}）。", null, response.StatusCode);
        DeviceAccess? access;
        try { access = await response.Content.ReadFromJsonAsync<DeviceAccess>(Json, cancellationToken).ConfigureAwait(false); }
        catch (JsonException) { throw new InvalidDataException("团队服务返回的设备授权无效。"); }
        return RequireComplete(access);
    }

    /// <summary>A saved or answered access must be whole, and its nodes must pass profile validation.</summary>
    internal static DeviceAccess RequireComplete(DeviceAccess? access)
    {
        // An empty DeviceName passes; a null one does not. One entry with a null node or an empty
        // password rejects the whole access. An empty node list passes this check.
        if (access is null || string.IsNullOrWhiteSpace(access.DeviceId) || access.DeviceName is null
            || string.IsNullOrWhiteSpace(access.AccessToken) || access.Revision is null || access.Nodes is null
            || access.Nodes.Any(item => item?.Node is null || string.IsNullOrEmpty(item.Password)))
            throw new InvalidDataException("设备授权数据不完整。");
        try
        {
            // The first node's id is given as the selection, or "" when there are no nodes. Only
            // ArgumentException from validation is translated; other exceptions pass through.
            ProfileValidator.Validate(new RoutingProfile
            {
                Exits = access.Nodes.Select(item => item.Node).ToList(),
                SelectedExitId = access.Nodes.FirstOrDefault()?.Node.Id ?? ""
            }, true);
        }
        catch (ArgumentException) { throw new InvalidDataException("设备授权中的节点信息无效。"); }
        return access;
    }

    private static Uri Endpoint(string path)
    {
        // The variable is read on every call, so a change takes effect on the next request. Null
        // or empty becomes "/", which is not absolute and throws.
        var value = Environment.GetEnvironmentVariable(ServiceUrlVariable);
        // Plain HTTP is accepted only on this machine, where the stand-in service runs.
        if (!Uri.TryCreate(value?.TrimEnd('/') + "/", UriKind.Absolute, out var baseAddress)
            || !(baseAddress.Scheme == Uri.UriSchemeHttps || baseAddress.Scheme == Uri.UriSchemeHttp && baseAddress.IsLoopback))
            throw new InvalidOperationException($"未设置团队服务地址（{ServiceUrlVariable}），请联系管理员。");
        // The base always ends in "/" and the path has no leading slash, so the base path is kept.
        // A base ending "/t", with or without a trailing slash, gives
        // ".../t/api/v1/devices/access".
        return new Uri(baseAddress, path);
    }

    public void Dispose() => client.Dispose();
}
