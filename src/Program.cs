using MudBlazor.Services;
using PriveRex;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMudServices();

var app = builder.Build();

app.UseStaticFiles();
app.UseAntiforgery();
// The window opens on the databases page; there is no page of its own at the root.
app.MapGet("/", () => Results.Redirect("/database"));
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
