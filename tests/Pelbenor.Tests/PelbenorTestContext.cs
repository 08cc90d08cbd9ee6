using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelbenorWeb.App;

namespace Pelbenor.Tests;

/// <summary>
/// A bUnit context with the services the program registers, from the program's own settings, but
/// for an admin address where no app of the README listens.
/// </summary>
public class PelbenorTestContext : BunitContext
{
    public PelbenorTestContext()
    {
        var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json")
            .AddInMemoryCollection(new Dictionary<string, string?> { ["AdminAuthenticationOptions:AdminUrl"] = "http://127.0.0.1:9/api/" }).Build();
        Services.AddSingleton<IConfiguration>(configuration);
        Services.AddSingleton<Microsoft.Extensions.Hosting.IHostEnvironment>(new Microsoft.Extensions.Hosting.Internal.HostingEnvironment { EnvironmentName = "Production" });
        Services.AddPelbenor(configuration);
        JSInterop.Mode = JSRuntimeMode.Loose;
    }
}
