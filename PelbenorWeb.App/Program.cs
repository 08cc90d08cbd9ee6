/*
 * Starts the web host: registers Razor components and the app's services, creates the data root,
 * and sets up request cultures and a culture-switching endpoint, then maps the app and runs it.
 */
using System.Globalization;
using Microsoft.AspNetCore.Localization;
using PelbenorWeb.App;
using PelbenorWeb.App.Components;
using PelteTor.Common;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddPelbenor(builder.Configuration);

var app = builder.Build();
Directory.CreateDirectory(mConfig.GetRootPath());

var cultures = builder.Configuration.GetSection("SupportedLanguages").Get<string[]>() ?? ["zh-CN", "en-US"];
// The first configured culture is the default, so the list must not be empty; without the setting,
// zh-CN is the default.
app.UseRequestLocalization(new RequestLocalizationOptions().SetDefaultCulture(cultures[0]).AddSupportedCultures(cultures).AddSupportedUICultures(cultures));
app.UseStaticFiles();
app.UseAntiforgery();

// The language dialog and links switch the culture here, then return to the page they came from.
app.MapGet("/Culture/SetCulture", (HttpContext context, string culture, string? redirectUri) =>
{
    context.Response.Cookies.Append(CookieRequestCultureProvider.DefaultCookieName,
        CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture, culture)));
    // Leading '~', '/' and '.' are stripped and one '/' is added back, so "~/method" and
    // "./method" both return to "/method"; an empty redirectUri goes to the root.
    return Results.LocalRedirect(string.IsNullOrEmpty(redirectUri) ? "/" : "/" + redirectUri.TrimStart('~', '/', '.'));
});

app.UsePelbenor();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();

public partial class Program { }
