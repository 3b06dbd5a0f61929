using System.Text.Json;

namespace ObbeTra.Service;

/// <summary>
/// What the tray shows: the present time block, and the last app a sweep closed with when.
/// Written by the sweep, read by the status pipe.
/// </summary>
public sealed class BlockState
{
    private readonly object _lock = new();
    private string _time = "none";
    private string? _app;
    private long _appAt;

    public void SetTimeBlock(string kind)
    {
        lock (_lock) _time = kind;
    }

    public void ReportAppBlocked(string name)
    {
        lock (_lock) { _app = name; _appAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
    }

    /// <summary>{"time":"none|sleep|entertainment|after-tasks","app":null|"name","appAt":unix ms}</summary>
    public string StatusJson()
    {
        lock (_lock) return JsonSerializer.Serialize(new { time = _time, app = _app, appAt = _appAt });
    }
}
