using GALRALIX.Connector.Service.Api;
using GALRALIX.Connector.Service.Hosting;
using Serilog;
using Serilog.Events;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // A Windows service starts in the system folder; the settings, profiles and page assets sit
    // beside the program.
    ContentRootPath = AppContext.BaseDirectory,
});

// Runs as a Windows service when the service manager starts it, as a console program otherwise.
builder.Host.UseWindowsService(options => options.ServiceName = "GALRALIX Connector");
builder.Host.UseSerilog((_, logging) => logging
    .MinimumLevel.Information()
    .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
    .WriteTo.Console()
    .WriteTo.File(
        Path.Combine(ConnectorPaths.Logs, "connector-.log"),
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: 30,
        shared: true));

// Only this machine reaches the service: the admin pages and the desktop program run here.
builder.WebHost.UseUrls("http://127.0.0.1:5208");
builder.WebHost.UseStaticWebAssets();

builder.Services.AddAntiforgery(options => options.HeaderName = "X-CSRF-TOKEN");
builder.Services.AddRazorPages();
builder.Services.AddConnectorServices();

var app = builder.Build();
StartupTrace.Write("host: built");

app.UseStaticFiles();
app.MapRazorPages();

app.MapHealthEndpoints();
app.MapLicenseEndpoints();
app.MapSetupEndpoints();
app.MapCatalogEndpoints();
app.MapTaxonomyEndpoints();
app.MapPublicationEndpoints();
app.MapCatalogSyncEndpoints();
app.MapCatalogAutoSyncEndpoints();
app.MapMediaEndpoints();
app.MapSupplierPhotoEndpoints();
app.MapSyncEndpoints();
app.MapProtectionEndpoints();
app.MapRemoteMonitorEndpoints();
app.MapDiagnosticsEndpoints();

app.Run();

/// <summary>Visible to the API tests (WebApplicationFactory).</summary>
public partial class Program;
