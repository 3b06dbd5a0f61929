using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace ObbeTra.Service;

/// <summary>The paired device's calls to the backend, authorised with its device token.</summary>
public sealed class DeviceApi
{
    private readonly IHttpClientFactory _httpFactory;

    public DeviceApi(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    /// <summary>The reply body; a non-success status throws HttpRequestException.</summary>
    public async Task<string> SendAsync(AgentConfig config, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, config.ApiBaseUrl.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.DeviceToken);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await _httpFactory.CreateClient("obdanor").SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }
}
