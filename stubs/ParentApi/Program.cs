// STAND-IN for the backend and the parent's phone app, which are not part of this project
// (DESIGN.md, "The backend API"). In memory; binds 127.0.0.1:5080 unless --urls says otherwise.
// Settings: PairingTtlSeconds, UpdateVersion, UpdateFile (the file the update manifest describes).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
var gate = new object();
var codes = new Dictionary<string, PairingCode>(StringComparer.OrdinalIgnoreCase);
var children = new Dictionary<string, Child>();
var tokens = new Dictionary<string, string>();   // device token → child id

IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);
string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
PairingCode? Live(string? code) =>
    code is not null && codes.TryGetValue(code, out var c) && c.Expires > DateTime.UtcNow ? c : null;
Child? Device(HttpRequest request)
{
    var auth = request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth[7..], out var id) ? children[id] : null;
}

// ---- device side ----
app.MapPost("/pairing/request", () =>
{
    var ttl = config.GetValue("PairingTtlSeconds", 300);
    const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    lock (gate)
    {
        string code;
        do code = new string(Enumerable.Range(0, 3).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray())
                  + "-" + RandomNumberGenerator.GetInt32(10, 100);
        while (Live(code) is not null);
        var pc = new PairingCode(code, Random(16), DateTime.UtcNow.AddSeconds(ttl));
        codes[code] = pc;
        return Results.Json(new { code, deviceSecret = pc.Secret, ttlSeconds = ttl });
    }
});

app.MapGet("/pairing/status", (string? code) =>
{
    lock (gate)
    {
        var pc = Live(code);
        if (pc is null) return Results.Json(new { status = "expired" });
        return pc.Child is null
            ? Results.Json(new { status = "waiting" })
            : Results.Json(new { status = "claimed", familyName = pc.FamilyName, childName = pc.Child.Name });
    }
});

app.MapPost("/pairing/approve", (ApproveBody body) =>
{
    lock (gate)
    {
        var pc = Live(body.Code);
        if (pc is null) return Error("the code has expired");
        if (pc.Secret != body.DeviceSecret) return Error("wrong device secret");
        if (pc.Child is null) return Error("the code is not claimed yet");
        codes.Remove(pc.Code);   // a code links one device once
        var token = Random(24);
        tokens[token] = pc.Child.Id;
        pc.Child.TimeZone = body.TimeZone;
        return Results.Json(new { linked = true, child = new { id = pc.Child.Id, name = pc.Child.Name }, deviceToken = token });
    }
});

app.MapGet("/device/policy", (HttpRequest request) =>
{
    lock (gate)
        return Device(request) is { } child ? Results.Text(child.Policy.ToJsonString(), "application/json") : Error("unknown device", 401);
});

app.MapPost("/device/app-requests", (HttpRequest request, AppBody body) =>
{
    lock (gate)
    {
        if (Device(request) is not { } child) return Error("unknown device", 401);
        if (string.IsNullOrWhiteSpace(body.App)) return Error("app is required");
        var app = body.App.Trim().ToLowerInvariant();
        if (child.Rules.TryGetValue(app, out var decision) && decision == "allow")
            return Results.Json(new { decided = "allow", priorDecision = decision });
        if (child.Requests.Any(r => r.App == app && r.At.Date == DateTimeOffset.Now.Date))
            return Results.Json(new { throttled = true });
        var item = new AppRequest(Random(8), app, DateTimeOffset.Now);
        child.Requests.Add(item);
        return Results.Json(new { item = new { id = item.Id, app = item.App, at = item.At } });
    }
});

// ---- updates ----
string UpdateFile() => config["UpdateFile"] ?? typeof(PairingCode).Assembly.Location;
app.MapGet("/updates/windows/latest.json", (HttpRequest request) => Results.Json(new
{
    version = config["UpdateVersion"] ?? "1.0.1",
    url = $"{request.Scheme}://{request.Host}/updates/windows/ObdanorSetup.exe",
    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(UpdateFile()))).ToLowerInvariant(),
}));
app.MapGet("/updates/windows/ObdanorSetup.exe", () => Results.File(File.ReadAllBytes(UpdateFile()), "application/octet-stream"));

// ---- parent side (what the phone app would do) ----
app.MapPost("/parent/pairing/claim", (ClaimBody body) =>
{
    lock (gate)
    {
        var pc = Live(body.Code);
        if (pc is null) return Error("unknown or expired code", 404);
        if (pc.Child is not null) return Error("the code is already claimed", 409);
        var child = new Child("c-" + Random(6), body.ChildName ?? "");
        children[child.Id] = child;
        pc.Child = child;
        pc.FamilyName = body.FamilyName;
        return Results.Json(new { childId = child.Id });
    }
});

app.MapPut("/parent/children/{childId}/policy", (string childId, JsonObject policy) =>
{
    lock (gate)
    {
        if (!children.TryGetValue(childId, out var child)) return Error("unknown child", 404);
        child.Policy = policy;
        return Results.NoContent();
    }
});

app.MapPost("/parent/children/{childId}/app-rules", (string childId, RuleBody body) =>
{
    lock (gate)
    {
        if (!children.TryGetValue(childId, out var child)) return Error("unknown child", 404);
        if (string.IsNullOrWhiteSpace(body.App) || string.IsNullOrWhiteSpace(body.Decision)) return Error("app and decision are required");
        child.Rules[body.App.Trim().ToLowerInvariant()] = body.Decision;
        return Results.NoContent();
    }
});

app.MapGet("/parent/children/{childId}/app-requests", (string childId) =>
{
    lock (gate)
        return children.TryGetValue(childId, out var child)
            ? Results.Json(child.Requests.Select(r => new { id = r.Id, app = r.App, at = r.At }).ToList())
            : Error("unknown child", 404);
});

app.Run();

internal sealed class PairingCode(string code, string secret, DateTime expires)
{
    public string Code { get; } = code;
    public string Secret { get; } = secret;
    public DateTime Expires { get; } = expires;
    public Child? Child { get; set; }
    public string? FamilyName { get; set; }
}

internal sealed class Child(string id, string name)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string? TimeZone { get; set; }
    public JsonObject Policy { get; set; } = new() { ["content"] = new JsonObject { ["enabled"] = false } };
    public Dictionary<string, string> Rules { get; } = new();
    public List<AppRequest> Requests { get; } = new();
}

internal sealed record AppRequest(string Id, string App, DateTimeOffset At);
internal sealed record ApproveBody(string? Code, string? DeviceSecret, string? TimeZone);
internal sealed record AppBody(string? App);
internal sealed record ClaimBody(string? Code, string? FamilyName, string? ChildName);
internal sealed record RuleBody(string? App, string? Decision);
