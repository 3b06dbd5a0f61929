using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ObbeTra.Service.Tests;

/// <summary>Everything that reads or writes AgentConfig's one file, so these run one at a time.</summary>
public class PairingAndSyncTests
{
    private static readonly IHttpClientFactory Http =
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    private static IConfiguration Config(string key, string value) =>
        new ConfigurationBuilder().AddInMemoryCollection([new(key, value)]).Build();

    private static JsonNode Json(string text) => JsonNode.Parse(text)!;

    private static async Task<string> Until(Func<Task<string>> read, string expected)
    {
        var last = "";
        for (var i = 0; i < 50 && !last.Contains(expected); i++)
        {
            last = await read();
            if (!last.Contains(expected)) await Task.Delay(200);
        }
        return last;
    }

    [Fact]
    public async Task PairingLinksThenWebSessionAndAppRequestsUseTheToken()
    {
        using var api = new ParentApi(5181);
        if (File.Exists(AgentConfig.FilePath)) File.Delete(AgentConfig.FilePath);
        var commands = new PipeCommands(new BlockState(), new DeviceApi(Http));
        Assert.Equal("{\"error\":\"not-paired\"}", await commands.WebSessionAsync("web-session", default));
        Assert.Equal("{\"error\":\"not-paired\"}", await commands.StatusAsync("request-app-open:chrome", default));

        var pairing = new PairingSession(Http, Config("ApiBaseUrl", api.Url), NullLogger<PairingSession>.Instance);
        var started = Json(await pairing.HandleAsync("pair-start", default));
        Assert.Equal("waiting", (string?)started["state"]);
        var childId = await api.ClaimAsync((string)started["code"]!);
        Assert.Equal("{\"state\":\"linked\"}", await Until(() => pairing.HandleAsync("pair-status", default), "linked"));

        var session = Json(await commands.WebSessionAsync("web-session", default));
        Assert.Equal(childId, (string?)session["child"]!["id"]);
        Assert.Equal(AgentConfig.Load()!.DeviceToken, (string?)session["token"]);
        Assert.Equal("chrome", (string?)Json(await commands.StatusAsync("request-app-open:chrome", default))["item"]!["app"]);
        Assert.Equal("{\"throttled\":true}", await commands.StatusAsync("request-app-open:chrome", default));
        await api.PostAsync($"/parent/children/{childId}/app-rules", new { app = "chrome", decision = "allow" });
        Assert.Equal("{\"decided\":\"allow\",\"priorDecision\":\"allow\"}", await commands.StatusAsync("request-app-open:chrome", default));
    }

    [Fact]
    public async Task PairingEndsIdleOnCancelExpiredOnTimeoutErrorWhenUnreachable()
    {
        using var api = new ParentApi(5182, "--PairingTtlSeconds", "1");
        var pairing = new PairingSession(Http, Config("ApiBaseUrl", api.Url), NullLogger<PairingSession>.Instance);
        Assert.Contains("waiting", await pairing.HandleAsync("pair-start", default));
        Assert.Equal("{\"state\":\"idle\"}", await pairing.HandleAsync("pair-cancel", default));
        Assert.Contains("waiting", await pairing.HandleAsync("pair-start", default));
        Assert.Equal("{\"state\":\"expired\"}", await Until(() => pairing.HandleAsync("pair-status", default), "expired"));

        var down = new PairingSession(Http, Config("ApiBaseUrl", "http://127.0.0.1:9"), NullLogger<PairingSession>.Instance);
        Assert.Equal("error", (string?)Json(await down.HandleAsync("pair-start", default))["state"]);
    }

    [Fact]
    public async Task PairingClientRefusalsThrowPairingExceptionNetworkStaysHttp()
    {
        using var api = new ParentApi(5183);
        var client = new PairingClient(new HttpClient(), api.Url);
        var request = await client.RequestAsync(default);
        await Assert.ThrowsAsync<PairingException>(() => client.ApproveAsync(request.Code, request.DeviceSecret, "UTC", default));
        await api.ClaimAsync(request.Code);
        Assert.Equal("claimed", (await client.GetStatusAsync(request.Code, default)).Status);
        await Assert.ThrowsAsync<PairingException>(() => client.ApproveAsync(request.Code, "wrong", "UTC", default));
        Assert.True((await client.ApproveAsync(request.Code, request.DeviceSecret, "UTC", default)).Linked);
        await Assert.ThrowsAsync<HttpRequestException>(() => new PairingClient(new HttpClient(), "http://127.0.0.1:9").RequestAsync(default));
    }

    private sealed class Layer(List<DevicePolicy?> calls) : IPolicyEnforcer
    {
        public Task ApplyAsync(DevicePolicy policy, CancellationToken ct) { lock (calls) calls.Add(policy); return Task.CompletedTask; }
        public Task TeardownAsync(CancellationToken ct) { lock (calls) calls.Add(null); return Task.CompletedTask; }
    }

    [Fact]
    public async Task SyncAppliesFetchedPolicyKeepsItWhenApiFailsAndTearsDownOnStop()
    {
        using var api = new ParentApi(5184);
        var client = new PairingClient(new HttpClient(), api.Url);
        var request = await client.RequestAsync(default);
        var childId = await api.ClaimAsync(request.Code);
        var approved = await client.ApproveAsync(request.Code, request.DeviceSecret, "UTC", default);
        await api.PutAsync($"/parent/children/{childId}/policy", new { content = new { enabled = true, blockedApps = new[] { "chrome" } } });
        var config = new AgentConfig { ApiBaseUrl = api.Url, ChildId = childId, DeviceToken = approved.DeviceToken, PollSeconds = 1 };
        config.Save();

        var calls = new List<DevicePolicy?>();
        var sync = new PolicySync(new DeviceApi(Http), new CompositeEnforcer([new Layer(calls)], NullLogger<CompositeEnforcer>.Instance),
            NullLogger<PolicySync>.Instance);
        await sync.StartAsync(default);
        await Until(() => Task.FromResult(calls.Count.ToString()), "1");
        Assert.Equal(["chrome"], calls[0]!.Content.BlockedApps);

        config.DeviceToken = "unknown";
        config.Save();
        await Task.Delay(2500);
        lock (calls) Assert.DoesNotContain(null, calls);
        var applied = calls.Count;
        await sync.StopAsync(default);
        Assert.Null(calls[^1]);
        Assert.Equal(applied + 1, calls.Count);
    }

    private sealed class Recorder : ILogger<UpdateChecker>
    {
        public readonly List<string> Lines = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format) =>
            Lines.Add(format(state, ex));
    }

    [Fact]
    public async Task UpdateIsDownloadedHashedThenRefusedBySignatureOffWindows()
    {
        using var api = new ParentApi(5185, "--UpdateVersion", "9.1.0");
        var log = new Recorder();
        var checker = new UpdateChecker(log, Http, Config("UpdateManifestUrl", api.Url + "/updates/windows/latest.json"));
        var check = typeof(UpdateChecker).GetMethod("CheckOnceAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)check.Invoke(checker, [CancellationToken.None])!;
        Assert.Contains("Update available: 9.1.0 > 1.0.0. Downloading.", log.Lines);
        Assert.Contains("update signature not a trusted Obdanor signature", log.Lines);
        Assert.DoesNotContain("update sha256 mismatch", log.Lines);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ObdanorSetup-9.1.0.exe")));
    }
}
