using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace ObbeTra.Service.Tests;

public class EnforcementTests
{
    internal static async Task<string?> AskPipe(string pipe, string command)
    {
        using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await client.ConnectAsync(cts.Token);
        using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
        using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
        await writer.WriteLineAsync(command.AsMemory(), cts.Token);
        return await reader.ReadLineAsync(cts.Token);
    }

    [Fact]
    public async Task BlockedProcessIsEndedAndReportedOnStatusPipe()
    {
        // A uniquely named copy of sleep, so the policy can touch nothing else on this machine.
        var name = "obt" + Guid.NewGuid().ToString("N")[..8];
        var exe = Path.Combine(Path.GetTempPath(), name);
        File.Copy("/bin/sleep", exe, true);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var victim = Process.Start(exe, "300");

        var state = new BlockState();
        using var enforcer = new ProcessEnforcer(NullLogger<ProcessEnforcer>.Instance, state);
        var pipe = new PipeServer(PipeCommands.StatusPipe, new PipeCommands(state, null!).StatusAsync, NullLogger.Instance);
        await pipe.StartAsync(CancellationToken.None);
        try
        {
            Assert.Equal("{\"time\":\"none\",\"app\":null,\"appAt\":0}", await AskPipe(PipeCommands.StatusPipe, "status"));
            var composite = new CompositeEnforcer([enforcer], NullLogger<CompositeEnforcer>.Instance);
            await composite.ApplyAsync(new DevicePolicy
            {
                Content = new PolicyContent { Enabled = true, BlockedApps = [name + ".exe"] },
            }, CancellationToken.None);

            Assert.True(victim.WaitForExit(10_000));
            using var status = JsonDocument.Parse((await AskPipe(PipeCommands.StatusPipe, "status"))!);
            Assert.Equal(name, status.RootElement.GetProperty("app").GetString());
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - status.RootElement.GetProperty("appAt").GetInt64(), 0, 15_000);
            Assert.Equal("none", status.RootElement.GetProperty("time").GetString());
        }
        finally
        {
            await pipe.StopAsync(CancellationToken.None);
            if (!victim.HasExited) victim.Kill();
            File.Delete(exe);
        }
    }

    [Fact]
    public void PlanSparesSelfAndCriticalAndFollowsTheMode()
    {
        Assert.Equal("chrome", ProcessBlockPlan.NormalizeOne(@" C:\Apps\Chrome.EXE "));
        ProcessInfo[] snap = [new(1, "chrome"), new(2, "explorer"), new(3, "obbetra"), new(4, "notepad"), new(5, "obdanortray")];
        var critical = ProcessBlockPlan.DefaultCriticalAllowlist;
        string[] Names(PolicyContent c) =>
            ProcessBlockPlan.Decide(snap, c, critical, "obbetra").Select(p => p.Name).ToArray();

        Assert.Empty(Names(new PolicyContent { Enabled = false, BlockedApps = ["chrome"] }));
        Assert.Equal(["chrome"], Names(new PolicyContent { Enabled = true, BlockedApps = ["Chrome.exe", "explorer"] }));
        Assert.Equal(["notepad"], Names(new PolicyContent { Enabled = true, AppWhitelist = true, AllowedApps = ["chrome"] }));
    }

    [Fact]
    public void ScheduleClassifiesInPrecedenceOrder()
    {
        var night = new DateTime(2026, 12, 13, 23, 0, 0);
        var noon = new DateTime(2026, 12, 13, 12, 0, 0);
        var p = new DevicePolicy
        {
            Limits = new PolicyLimits
            {
                BedtimeEnabled = true, Bedtime = "21:30", WakeTime = "06:30",
                ScreenTimeEnabled = true, EntertainmentWindowEnabled = true,
                EntertainmentWindowStart = "16:00", EntertainmentWindowEnd = "19:00",
            },
        };
        Assert.Equal("entertainment", ScreenTimeSchedule.Classify(p, night));
        p.Limits.EntertainmentWindowEnabled = false;
        Assert.Equal("sleep", ScreenTimeSchedule.Classify(p, night));
        Assert.Equal("none", ScreenTimeSchedule.Classify(p, noon));
        p.Limits.EntertainmentGateEnabled = true;
        p.EntertainmentLocked = true;
        Assert.Equal("after-tasks", ScreenTimeSchedule.Classify(p, noon));
        p.Limits.TravelMode = true;
        Assert.Equal("none", ScreenTimeSchedule.Classify(p, night));

        // A blocking schedule forces the whitelist with nothing allowed.
        p.Limits.TravelMode = false;
        var forced = ProcessEnforcer.EffectiveContent(p, noon);
        Assert.True(forced.Enabled && forced.AppWhitelist && forced.AllowedApps.Count == 0);
    }

    [Fact]
    public void WebFilterAllowBeatsDenyAndDenyCoversSubdomains()
    {
        var c = new PolicyContent
        {
            Enabled = true, WebAdultFilter = true,
            AllowDomains = ["good.example.com"], DenyDomains = ["*.example.com"],
        };
        Assert.Equal(WebAction.ForwardDirect, WebFilterDecision.Decide("https://Good.Example.com:443/x", c));
        Assert.Equal(WebAction.Block, WebFilterDecision.Decide("ads.example.com", c));
        Assert.Equal(WebAction.ForwardFiltered, WebFilterDecision.Decide("notexample.com", c));
        Assert.Equal(WebAction.ForwardFiltered, WebFilterDecision.Decide("", c));
        c.Enabled = false;
        Assert.Equal(WebAction.ForwardDirect, WebFilterDecision.Decide("ads.example.com", c));
    }

    private sealed class Layer(bool fail, List<string> calls) : IPolicyEnforcer
    {
        public Task ApplyAsync(DevicePolicy policy, CancellationToken ct) =>
            fail ? throw new InvalidOperationException() : Record("apply");
        public Task TeardownAsync(CancellationToken ct) =>
            fail ? throw new InvalidOperationException() : Record("teardown");
        private Task Record(string what) { calls.Add(what); return Task.CompletedTask; }
    }

    [Fact]
    public async Task CompositeGoesOnPastAFailingLayer()
    {
        var calls = new List<string>();
        var composite = new CompositeEnforcer([new Layer(true, calls), new Layer(false, calls)],
            NullLogger<CompositeEnforcer>.Instance);
        await composite.ApplyAsync(new DevicePolicy(), CancellationToken.None);
        await composite.TeardownAsync(CancellationToken.None);
        Assert.Equal(["apply", "teardown"], calls);
    }
}
