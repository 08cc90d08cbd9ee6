using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelbenorWeb.App;

namespace Pelbenor.Tests;

/// <summary>
/// A bUnit context with the services the program registers, from the program's own settings.
/// </summary>
public class PelbenorTestContext : BunitContext
{
    public PelbenorTestContext()
    {
        var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
        Services.AddSingleton<IConfiguration>(configuration);
        Services.AddSingleton<Microsoft.Extensions.Hosting.IHostEnvironment>(new Microsoft.Extensions.Hosting.Internal.HostingEnvironment { EnvironmentName = "Production" });
        Services.AddPelbenor(configuration);
        JSInterop.Mode = JSRuntimeMode.Loose;
    }
}
