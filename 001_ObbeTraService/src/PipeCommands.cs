using System.Text.Json;

namespace ObbeTra.Service;

/// <summary>The commands of the ObbeTra.Status and ObbeTra.WebSession pipes.</summary>
public sealed class PipeCommands
{
    public const string StatusPipe = "ObbeTra.Status";
    public const string WebSessionPipe = "ObbeTra.WebSession";
    private const string RequestAppOpen = "request-app-open:";
    private readonly BlockState _state;
    private readonly DeviceApi _api;

    public PipeCommands(BlockState state, DeviceApi api)
    {
        _state = state;
        _api = api;
    }

    /// <summary>"status" → the block state; "request-app-open:&lt;app&gt;" → the API's reply.</summary>
    public async Task<string> StatusAsync(string line, CancellationToken ct)
    {
        if (line == "status") return _state.StatusJson();
        if (!line.StartsWith(RequestAppOpen, StringComparison.Ordinal)) return Error("unknown-command");
        if (AgentConfig.Load() is not { } config) return Error("not-paired");
        try
        {
            var reply = await _api.SendAsync(config, HttpMethod.Post, "/device/app-requests",
                new { app = line[RequestAppOpen.Length..] }, ct);
            // Re-serialised so the reply stays on one line.
            using var doc = JsonDocument.Parse(reply);
            return doc.RootElement.GetRawText();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Error(ex.Message);
        }
    }

    /// <summary>"web-session" → the device token and the child's id for the child's home page.</summary>
    public Task<string> WebSessionAsync(string line, CancellationToken ct)
    {
        if (line != "web-session") return Task.FromResult(Error("unknown-command"));
        var config = AgentConfig.Load();
        return Task.FromResult(config is null
            ? Error("not-paired")
            : JsonSerializer.Serialize(new { token = config.DeviceToken, child = new { id = config.ChildId } }));
    }

    internal static string Error(string message) => JsonSerializer.Serialize(new { error = message });
}
