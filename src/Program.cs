using Microsoft.ApplicationInsights;
using MudBlazor.Services;
using PriveRex;
using PriveRex.Managers;
using PriveRex.Managers.Distribution;
using PriveRex.Managers.Interfaces;
using PriveRex.Managers.Log;
using PriveRex.Platforms.Web;
using PriveRex.Utilities.LogUtilities;

DistributionData.PrepareStartup();

var builder = WebApplication.CreateBuilder(args);
// The MudBlazor and framework files are served from the build output in every environment.
builder.WebHost.UseStaticWebAssets();

// One browser tab stands for the program's window: a window that goes away is dropped at once,
// so only the open one listens to the app-wide events.
builder.Services.AddRazorComponents().AddInteractiveServerComponents(options => options.DisconnectedCircuitMaxRetained = 0);

var telemetryClient = Telemetry.CreateClient();
builder.Logging.AddProvider(new TelemetryLoggerProvider(telemetryClient));
builder.Services.AddProgramServices(telemetryClient);

var app = builder.Build();
app.Services.StartProgramServices();
// Operation history is saved a minute after each change; stopping saves what is pending.
app.Lifetime.ApplicationStopping.Register(() => app.Services.GetRequiredService<OperationHistoryService>().Flush());

app.MapStaticAssets();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "node_modules", "monaco-editor", "min")),
    RequestPath = "/monaco"
});
app.UseAntiforgery();
// The window opens on the databases page; there is no page of its own at the root.
app.MapGet("/", () => Results.Redirect("/database"));
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

namespace PriveRex
{
    public static class ProgramServices
    {
        /// <summary>
        /// The services the components inject: one of each for the program, and an AppService per window.
        /// </summary>
        public static IServiceCollection AddProgramServices(this IServiceCollection services, TelemetryClient telemetryClient)
        {
            services.AddMudServices();
            services.AddSingleton(telemetryClient);
            services.AddSingleton<EventService>();
            services.AddSingleton<AppSettingsManager>();
            services.AddSingleton<IOperatingSystem, WebOperatingSystem>();
            services.AddSingleton<EntraAuthService>();
            services.AddSingleton<AzureService>();
            services.AddSingleton<ApiService>();
            services.AddSingleton<DataManagerFactory>();
            services.AddSingleton<AiService>();
            services.AddSingleton<QueryTemplateService>();
            services.AddSingleton<PinnedDocumentService>();
            services.AddSingleton<ExportService>();
            services.AddSingleton<AccountManager>();
            services.AddSingleton<NotificationService>();
            services.AddSingleton<OperationHistoryService>();
            services.AddScoped<AppService>();
            services.AddScoped<BulkDataUpdaterService>();
            services.AddScoped<BulkDataTransferService>();
            return services;
        }

        /// <summary>
        /// The notification service listens for the install and update events that loading the settings raises.
        /// </summary>
        public static void StartProgramServices(this IServiceProvider services)
        {
            services.GetRequiredService<NotificationService>();
            services.GetRequiredService<AppSettingsManager>().Load();
        }
    }
}
