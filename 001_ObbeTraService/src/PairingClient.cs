using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObbeTra.Service;

/// <summary>
/// The device side of pairing against the backend: ask for a code, poll it, approve it.
/// A refusal by the API is a <see cref="PairingException"/>; network failures stay
/// HttpRequestException / TaskCanceledException, which the callers retry.
/// </summary>
public sealed class PairingClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _apiBaseUrl;

    public PairingClient(HttpClient http, string apiBaseUrl)
    {
        _http = http;
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
    }

    public Task<PairingRequestResult> RequestAsync(CancellationToken ct) =>
        SendAsync<PairingRequestResult>(HttpMethod.Post, "/pairing/request", new { }, ct);

    public Task<PairingStatusResult> GetStatusAsync(string code, CancellationToken ct) =>
        SendAsync<PairingStatusResult>(HttpMethod.Get, "/pairing/status?code=" + Uri.EscapeDataString(code), null, ct);

    public Task<PairingApproveResult> ApproveAsync(string code, string deviceSecret, string timeZone, CancellationToken ct) =>
        SendAsync<PairingApproveResult>(HttpMethod.Post, "/pairing/approve", new { code, deviceSecret, timeZone }, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, _apiBaseUrl + path);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new PairingException(ErrorOf(text) ?? "HTTP " + (int)response.StatusCode);
        return JsonSerializer.Deserialize<T>(text, Json) ?? throw new PairingException("empty reply");
    }

    private static string? ErrorOf(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}

public sealed class PairingRequestResult
{
    public string Code { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
    public int TtlSeconds { get; set; }
}

public sealed class PairingStatusResult
{
    /// <summary>waiting | claimed | expired</summary>
    public string Status { get; set; } = "";
    public string? FamilyName { get; set; }
    public string? ChildName { get; set; }
}

public sealed class PairingApproveResult
{
    public bool Linked { get; set; }
    public PairedChild? Child { get; set; }
    public string DeviceToken { get; set; } = "";

    public sealed class PairedChild
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }
}

public sealed class PairingException : Exception
{
    public PairingException(string message) : base(message) { }
}
