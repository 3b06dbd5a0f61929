using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ObbeTra.Service.Tests;

/// <summary>
/// The backend stand-in (stubs/ParentApi) started as its own process on a test port, with the
/// parent's calls; AgentConfig's file is put back as it was afterwards.
/// </summary>
public sealed class ParentApi : IDisposable
{
    private readonly Process _process;
    private readonly string? _savedConfig = File.Exists(AgentConfig.FilePath) ? File.ReadAllText(AgentConfig.FilePath) : null;
    public string Url { get; }
    public HttpClient Http { get; } = new();

    public ParentApi(int port, params string[] settings)
    {
        Url = "http://127.0.0.1:" + port;
        var bin = AppContext.BaseDirectory.Replace(Path.Combine("tests", "ObbeTra.Service.Tests"), Path.Combine("stubs", "ParentApi"));
        _process = Process.Start(new ProcessStartInfo("dotnet", ["ParentApi.dll", "--urls", Url, .. settings])
        { WorkingDirectory = bin, RedirectStandardOutput = true })!;
        for (var i = 0; i < 100; i++)
        {
            try { Http.GetAsync(Url + "/pairing/status").Wait(); return; }
            catch (AggregateException) { Thread.Sleep(200); }
        }
    }

    public async Task<string> ClaimAsync(string code)
    {
        var reply = await Http.PostAsJsonAsync(Url + "/parent/pairing/claim", new { code, familyName = "F", childName = "Kid" });
        return (await reply.Content.ReadFromJsonAsync<JsonObject>())!["childId"]!.GetValue<string>();
    }

    public Task PostAsync(string path, object body) => Http.PostAsJsonAsync(Url + path, body);
    public Task PutAsync(string path, object body) => Http.PutAsJsonAsync(Url + path, body);

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
        if (_savedConfig is not null) File.WriteAllText(AgentConfig.FilePath, _savedConfig);
        else if (File.Exists(AgentConfig.FilePath)) File.Delete(AgentConfig.FilePath);
    }
}
