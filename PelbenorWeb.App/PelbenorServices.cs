/*
 * Wires the application together in two steps. AddPelbenor runs before the app is built and
 * registers the UI library, options, per-scope and shared services, and process-wide shell
 * settings. UsePelbenor runs on the built app: it connects instrument messages to the UI, maps
 * extra endpoints and loads add-ons. It also makes sure the data folders and the report settings
 * exist. UsePelbenor resolves IDispatchService<CurveMessage> from the built container, so it must
 * run after Build.
 */
using BootstrapBlazor.Components;
using Pelbenor.Components.Core;
using Pelbenor.Components.Core.Extensions;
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
            // Every JSON file under Locales, in all subfolders, becomes an extra translation
            // source; Directory.GetFiles throws if the Locales folder is missing next to the
            // binaries.
            options.AdditionalJsonFiles = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Locales"), "*.json", SearchOption.AllDirectories);
        });
        services.Configure<AdminAuthenticationOptions>(configuration.GetSection(nameof(AdminAuthenticationOptions)));
        services.Configure<AzureTranslatorOption>(configuration.GetSection(nameof(AzureTranslatorOption)));
        services.AddHttpContextAccessor();
        // The default user is signed in; the client address comes from the request, the device serial from settings.
        services.AddScoped<IAppContext>(provider =>
        {
            // Scoped, so each scope builds its own context. HttpContext exists only while a
            // request is handled; without it IP is empty, and DeviceSN is empty when the setting
            // is absent.
            var context = ActivatorUtilities.CreateInstance<PelbenorCoreAppContext>(provider);
            context.UserName = context.DisplayName = context.DefaultUserName;
            context.IP = provider.GetRequiredService<IHttpContextAccessor>().HttpContext?.Request.GetRemoteIp() ?? "";
            context.DeviceSN = configuration.GetValue("DeviceSN", "")!;
            return context;
        });
        services.AddScoped<IRibbonTabEventBus, RibbonTabEventBus>();
        services.AddSingleton<IAdminService, AdminService>();
        services.AddSingleton<IBlockAuthorize, BlockAuthorizeService>();
        services.AddSingleton<IAuditService, AuditService>();
        services.AddSingleton<IPelbenorLocalizationResolve, PelteTorLocalizer>();
        services.AddSingleton<IMethodService, MethodService>();
        services.AddSingleton<ISeqService, SeqService>();
        // The factory resolves the method and sequence services first and hands them to SysCtrl's
        // single instance; the value Init returns is what gets registered.
        services.AddSingleton<ISysCtrl>(sp => SysCtrl.GetInstance().Init(sp.GetRequiredService<IMethodService>(), sp.GetRequiredService<ISeqService>()));
        services.AddSingleton<IDeviceStatusTemplateProvider, DeviceStatusTemplateProvider>();
        services.AddSingleton<IUpgradeService, UpgradeManager>();
        services.AddSingleton<IAzureTranslatorService, BootstrapBlazor.AzureTranslator.AzureTranslatorService>();
        services.AddScoped<IChromaService, PelbenorChroma>();
        services.AddSingleton<IPluginService, PluginService>();
        services.AddBindingService<ViewConfigBindingService>();
        // Network and service settings run their shell commands against the stand-ins the settings name.
        if (configuration["ShellStandIns"] is { Length: > 0 } shell)
        {
            // Prepends the configured folder to PATH with the ':' separator, so commands are
            // looked up there before the system folders; this changes the whole process, not one
            // request.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppContext.BaseDirectory, shell) + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("RootPath", mConfig.GetRootPath());
        }
        // Path.Combine keeps an absolute setting as it is and puts a relative one under the root:
        // root /opt/app and "etc/dhcpcd.conf" give /opt/app/etc/dhcpcd.conf. Without the setting,
        // the current default is combined instead.
        IPSetter.DhcpcdConf = Path.Combine(mConfig.GetRootPath(), configuration["DhcpcdConf"] ?? IPSetter.DhcpcdConf);
        return services;
    }

    /// <summary>
    /// Hands the instrument's messages to the UI, serves the admin stand-in and makes the report
    /// templates folder and the default report settings.
    /// </summary>
    public static WebApplication UsePelbenor(this WebApplication app)
    {
        // GetRequiredService throws at startup if no IDispatchService<CurveMessage> is registered.
        mMessageBox.Handler = new CurveMessageHandler(app.Services.GetRequiredService<IDispatchService<CurveMessage>>());
        app.MapAdminStandIn();
        PelbenorPluginManager.LoadPlugins(mConfig.GetRootPath() + "/plugins");
        // BootstrapBlazor's WebClientService reads the client address here.
        app.MapGet("/ip.axd", (HttpContext context) => new Dictionary<string, string?> { ["Id"] = context.Connection.Id, ["Ip"] = context.Request.GetRemoteIp() });
        Directory.CreateDirectory(mConfig.GetRootPath() + "/Report");
        Directory.CreateDirectory(mConfig.GetRootPath() + "/Data");
        var reportSet = mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml";
        // The shipped copy under the app's Config folder is written out only when the user copy is
        // missing, so later user edits are never overwritten.
        if (!File.Exists(reportSet)) mConfig.XmlWrite(reportSet, mConfig.XmlRead<ViewState>(Path.Combine(AppContext.BaseDirectory, "Config", "ViewReportSet.xml"), false));
        return app;
    }
}
