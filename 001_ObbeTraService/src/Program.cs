using ObbeTra.Service;

// The Windows service "ObbeTra"; off Windows (and from a terminal) it runs as a console host.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "ObbeTra");
builder.Services.AddHttpClient("obdanor");
builder.Services.AddSingleton<BlockState>();
builder.Services.AddSingleton<ProcessEnforcer>();
builder.Services.AddSingleton(sp => new CompositeEnforcer(
    [sp.GetRequiredService<ProcessEnforcer>()], sp.GetRequiredService<ILogger<CompositeEnforcer>>()));
builder.Services.AddSingleton<DeviceApi>();
builder.Services.AddSingleton<PipeCommands>();
builder.Services.AddSingleton<PairingSession>();
builder.Services.AddHostedService<PolicySync>();
builder.Services.AddHostedService<UpdateChecker>();
AddPipe(PipeCommands.StatusPipe, sp => sp.GetRequiredService<PipeCommands>().StatusAsync);
AddPipe(PairingSession.PipeName, sp => sp.GetRequiredService<PairingSession>().HandleAsync);
AddPipe(PipeCommands.WebSessionPipe, sp => sp.GetRequiredService<PipeCommands>().WebSessionAsync);
builder.Build().Run();

void AddPipe(string name, Func<IServiceProvider, Func<string, CancellationToken, Task<string>>> handler) =>
    builder.Services.AddSingleton<IHostedService>(sp =>
        new PipeServer(name, handler(sp), sp.GetRequiredService<ILogger<PipeServer>>()));
