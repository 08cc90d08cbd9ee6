using BootstrapBlazor.Components;
using Pelbenor.Components.Core;
using Pelbenor.Components.Core.Service;
using PelbenorAdmin.Authentication;
using PelteTor.Chroma;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using PelteTor.Service;
using PelteTor.Service.Models;

namespace PelbenorWeb.App;

/// <summary>
/// Registers everything the app uses, so that tests register exactly what the program does.
/// </summary>
public static class PelbenorServices
{
    public static IServiceCollection AddPelbenor(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddBootstrapBlazor(null, options =>
        {
            options.AdditionalJsonFiles = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Locales"), "*.json", SearchOption.AllDirectories);
        });
        services.Configure<AdminAuthenticationOptions>(configuration.GetSection(nameof(AdminAuthenticationOptions)));
        services.Configure<AzureTranslatorOption>(configuration.GetSection(nameof(AzureTranslatorOption)));
        services.AddScoped<IAppContext, PelbenorCoreAppContext>();
        services.AddScoped<IRibbonTabEventBus, RibbonTabEventBus>();
        services.AddSingleton<IAdminService, AdminService>();
        services.AddSingleton<IBlockAuthorize, BlockAuthorizeService>();
        services.AddSingleton<IAuditService, AuditService>();
        services.AddSingleton<IPelbenorLocalizationResolve, PelteTorLocalizer>();
        services.AddSingleton<IMethodService, MethodService>();
        services.AddSingleton<ISeqService, SeqService>();
        services.AddSingleton<ISysCtrl>(sp => SysCtrl.GetInstance().Init(sp.GetRequiredService<IMethodService>(), sp.GetRequiredService<ISeqService>()));
        services.AddSingleton<IUpgradeService, UpgradeManager>();
        services.AddSingleton<IAzureTranslatorService, BootstrapBlazor.AzureTranslator.AzureTranslatorService>();
        services.AddScoped<IChromaService, PelbenorChroma>();
        services.AddBindingService<ViewConfigBindingService>();
        return services;
    }

    /// <summary>
    /// Hands the instrument's messages to the UI and serves the admin stand-in.
    /// </summary>
    public static WebApplication UsePelbenor(this WebApplication app)
    {
        mMessageBox.Handler = new CurveMessageHandler(app.Services.GetRequiredService<IDispatchService<CurveMessage>>());
        app.MapAdminStandIn();
        return app;
    }
}
