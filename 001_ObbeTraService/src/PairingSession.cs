using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>
/// The ObbeTra.Pairing pipe: pair-start asks the API for a code and polls it every 3 s; once the
/// parent claims it, the device approves and AgentConfig is saved. pair-status reports where that
/// stands, pair-cancel stops it.
/// </summary>
public sealed class PairingSession
{
    public const string PipeName = "ObbeTra.Pairing";
    private readonly IHttpClientFactory _httpFactory;
    private readonly string _apiBaseUrl;
    private readonly ILogger<PairingSession> _log;
    private readonly object _lock = new();
    private CancellationTokenSource? _run;
    private string _status = Json("idle");

    public PairingSession(IHttpClientFactory httpFactory, IConfiguration config, ILogger<PairingSession> log)
    {
        _httpFactory = httpFactory;
        _apiBaseUrl = config["ApiBaseUrl"] ?? "";
        _log = log;
    }

    public async Task<string> HandleAsync(string line, CancellationToken ct)
    {
        switch (line)
        {
            case "pair-start": await StartAsync(); break;
            case "pair-cancel": Cancel(); break;
            case "pair-status": break;
            default: return PipeCommands.Error("unknown-command");
        }
        lock (_lock) return _status;
    }

    private async Task StartAsync()
    {
        var run = new CancellationTokenSource();
        lock (_lock)
        {
            if (_run is not null) return;   // a code is already waiting
            _run = run;
        }
        var client = new PairingClient(_httpFactory.CreateClient("obdanor"), _apiBaseUrl);
        try
        {
            var request = await client.RequestAsync(run.Token);
            Set(run, Json("waiting", request.Code));
            _ = PollAsync(client, request, run);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Pairing code request failed.");
            Finish(run, Error("تعذّر بدء الربط. تأكّد من اتصال الإنترنت وحاول مجددًا."));
        }
    }

    private async Task PollAsync(PairingClient client, PairingRequestResult request, CancellationTokenSource run)
    {
        var deadline = DateTime.UtcNow.AddSeconds(request.TtlSeconds);
        try
        {
            while (DateTime.UtcNow <= deadline)
            {
                PairingStatusResult? status = null;
                try { status = await client.GetStatusAsync(request.Code, run.Token); }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !run.IsCancellationRequested)
                { /* the network may come back before the code expires */ }

                if (status?.Status == "claimed")
                {
                    var approved = await client.ApproveAsync(request.Code, request.DeviceSecret, TimeZoneInfo.Local.Id, run.Token);
                    if (!approved.Linked || approved.Child is null || string.IsNullOrWhiteSpace(approved.DeviceToken))
                    {
                        Finish(run, Error("لم يكتمل الربط — لم يُصدر الخادم رمز الجهاز."));
                        return;
                    }
                    new AgentConfig
                    {
                        ApiBaseUrl = _apiBaseUrl,
                        ChildId = approved.Child.Id,
                        DeviceToken = approved.DeviceToken,
                        PollSeconds = 60,
                    }.Save();
                    Finish(run, Json("linked"));
                    return;
                }
                if (status?.Status == "expired") break;
                await Task.Delay(TimeSpan.FromSeconds(3), run.Token);
            }
            Finish(run, Json("expired"));
        }
        catch (OperationCanceledException) when (run.IsCancellationRequested) { }
        catch (PairingException ex) { Finish(run, Error("تعذّر الربط: " + ex.Message)); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Pairing failed.");
            Finish(run, Error("تعذّر الربط. حاول مجددًا."));
        }
    }

    /// <summary>Sets the status, unless this run was cancelled or replaced meanwhile.</summary>
    private void Set(CancellationTokenSource run, string status)
    {
        lock (_lock) if (_run == run) _status = status;
    }

    private void Finish(CancellationTokenSource run, string status)
    {
        lock (_lock) if (_run == run) { _status = status; _run = null; }
    }

    private void Cancel()
    {
        lock (_lock)
        {
            _run?.Cancel();
            _run = null;
            _status = Json("idle");
        }
    }

    private static string Json(string state, string? code = null) =>
        code is null ? JsonSerializer.Serialize(new { state }) : JsonSerializer.Serialize(new { state, code });

    private static string Error(string message) => JsonSerializer.Serialize(new { state = "error", error = message });
}
