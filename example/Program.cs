/*
 * Starts the example as an ASP.NET Core app whose Razor components run interactively on the
 * server.
 */
using SELVILOR.Blazor.Validation.Example;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
