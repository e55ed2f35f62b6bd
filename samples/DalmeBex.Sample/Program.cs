using DalmeBex.Blazor;
using DalmeBex.Configuration;
using DalmeBex.Sample;

var builder = WebApplication.CreateBuilder(args);
// Serves _content/DalmeBex.Blazor/* from the build output in every environment, not only Development.
builder.WebHost.UseStaticWebAssets();
builder.AddDbMasking().AddBlazorUi();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(DalmeBexUi.Assembly);
app.Run();
