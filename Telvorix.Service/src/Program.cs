/*
 * Runs as a Windows service: registers the toolbox singletons and one hosted worker, then builds
 * the host and blocks until it stops.
 */
using Telvorix.Service;

// The content root is the executable's folder, so configuration files are found there even when
// the service starts in another working directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});

builder.Services.AddWindowsService(o => o.ServiceName = "TelvorixSvc");

builder.Services.AddSingleton<TweakProbe>();
// Quelle des Werkzeugkastens: Server-Adresse und Signierschlüssel kommen
// aus der Konfiguration.
builder.Services.AddSingleton(sp => new KatalogQuelle(
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<KatalogQuelle>>(),
    builder.Configuration["Server:Url"],
    builder.Configuration["Server:Signierschluessel"]));
// Anwender-Werkzeugkasten
builder.Services.AddSingleton<TweakEngine>();
builder.Services.AddSingleton<Debloat>();
builder.Services.AddSingleton<Cleaner>();
builder.Services.AddSingleton<SystemScan>();

builder.Services.AddHostedService<PipeWorker>();

var host = builder.Build();
host.Run();
