using ObbeTra.Service;

// The Windows service "ObbeTra"; off Windows (and from a terminal) it runs as a console host.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "ObbeTra");
builder.Services.AddHttpClient("obdanor");
builder.Services.AddSingleton<BlockState>();
builder.Services.AddSingleton<ProcessEnforcer>();
builder.Services.AddSingleton(sp => new CompositeEnforcer(
    [sp.GetRequiredService<ProcessEnforcer>()], sp.GetRequiredService<ILogger<CompositeEnforcer>>()));
builder.Services.AddSingleton<StatusPipe>();
builder.Services.AddHostedService<UpdateChecker>();
builder.Services.AddHostedService(sp => new PipeServer(StatusPipe.Name,
    sp.GetRequiredService<StatusPipe>().HandleAsync, sp.GetRequiredService<ILogger<PipeServer>>()));
builder.Build().Run();
