namespace ObbeTra.Service;

/// <summary>The ObbeTra.Status pipe's commands: "status".</summary>
public sealed class StatusPipe
{
    public const string Name = "ObbeTra.Status";
    private readonly BlockState _state;

    public StatusPipe(BlockState state)
    {
        _state = state;
    }

    public Task<string> HandleAsync(string line, CancellationToken ct) =>
        Task.FromResult(line == "status" ? _state.StatusJson() : "{\"error\":\"unknown-command\"}");
}
