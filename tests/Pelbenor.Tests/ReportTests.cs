/*
 * Runs the report settings page and the binding, button and audit services against a real web host
 * built with AddPelbenor and UsePelbenor, so admin calls travel over HTTP to it. Settings are
 * ViewState XML files under mConfig.GetRootPath(), and they are read back with mConfig.XmlRead to
 * compare what the UI saved with what it reloads. ReportConfigBindingService maps a control name
 * to a ViewItem, either in BindList, found by control name, or in ViewList, matched on element
 * too. The later tests pin its conversions and defaults directly. Block rights come from
 * Admin/BlockRights.json, and button clicks are written to Audit/audit.jsonl.
 */
using System.Globalization;
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Pelbenor.Components.Core;
using Pelbenor.Components.Core.Services;
using PelbenorAdmin.Authentication;
using PelbenorWeb.App;
using PelteTor.Common;
using PelteTor.DataDef;
using ReportPage = PelbenorWeb.App.Components.Pages.Report;

namespace Pelbenor.Tests;

/// <summary>
/// The program's host (admin stand-in, report files made on start) on a free local port.
/// </summary>
public sealed class ReportHost : IAsyncLifetime
{
    private WebApplication? _app;

    public string AdminUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system pick a free port, so the real address is known only
        // from _app.Urls after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddPelbenor(builder.Configuration);
        _app = builder.Build();
        _app.UsePelbenor();
        await _app.StartAsync();
        // The admin API is served by this same host under /api/.
        AdminUrl = _app.Urls.First() + "/api/";
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

/// <summary>
/// IClassFixture gives every test in the class one shared host, started before the first test and
/// disposed after the last.
/// </summary>
public class ReportTests(ReportHost host) : IClassFixture<ReportHost>
{
    /// <summary>
    /// The settings file that Save and Apply write and that the report page loads when it opens.
    /// </summary>
    private static string ReportSetPath => mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml";

    private PelbenorTestContext Context()
    {
        // Buttons are found by English text such as Save and Apply, so the UI culture is fixed
        // first.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        var ctx = new PelbenorTestContext();
        ctx.Services.Configure<AdminAuthenticationOptions>(options => options.AdminUrl = host.AdminUrl);
        return ctx;
    }

    /// <summary>
    /// Each call renders a new page, so reopening reads the stored settings afresh.
    /// </summary>
    private static IRenderedComponent<PelbenorReportSetting> OpenReport(PelbenorTestContext ctx)
        => ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<ReportPage>()).FindComponent<PelbenorReportSetting>();

    private static IRenderedComponent<T> Control<T>(IRenderedComponent<PelbenorReportSetting> cut, string ctrlName) where T : PelbenorBindingComponentBase
        => cut.FindComponents<T>().First(c => c.Instance.CtrlName == ctrlName);

    private static bool IsOn(IRenderedComponent<PelbenorReportSetting> cut, string ctrlName)
        => Control<PelbenorSwitch>(cut, ctrlName).Find(".switch").ClassList.Contains("is-checked");

    /// <summary>
    /// Returns null when the file has no binding entry for ctrlName.
    /// </summary>
    private static ViewItem? Stored(string path, string ctrlName) => mConfig.XmlRead<ViewState>(path).BindList.Find(i => i.ctrlname == ctrlName);

    [Fact]
    public async Task ReportSetting_ShowsStoredSettings_AndKeepsSavedChanges()
    {
        await using var ctx = Context();
        var cut = OpenReport(ctx);
        // Stored defaults: the header is on and the top margin is 15.
        Assert.True(IsOn(cut, "checkHeader"));
        Assert.Equal("15", Control<PelbenorParameters>(cut, "numPageTop").Find("input").GetAttribute("value"));

        Control<PelbenorSwitch>(cut, "checkAuto").Find(".switch-core").Click();
        Control<PelbenorParameters>(cut, "numPageRight").Find("input").Change("25");
        // The second radio input stores its index as the text "1".
        Control<PelbenorRadio>(cut, "radioSignal").FindAll("input")[1].Click();
        cut.FindAll("button").First(b => b.TextContent == "Save").Click();

        // The file is read right after the click, with no wait, so the save has finished by the
        // time Click returns.
        Assert.True(Stored(ReportSetPath, "checkAuto")!.mBool);
        Assert.Equal("25", Stored(ReportSetPath, "numPageRight")!.mString);
        Assert.Equal("1", Stored(ReportSetPath, "radioSignal")!.mString);
        var reopened = OpenReport(ctx);
        Assert.True(IsOn(reopened, "checkAuto"));
        Assert.Equal("25", Control<PelbenorParameters>(reopened, "numPageRight").Find("input").GetAttribute("value"));
        Assert.True(Control<PelbenorRadio>(reopened, "radioSignal").FindAll("input")[1].HasAttribute("checked"));
    }

    [Fact]
    public async Task ReportTemplates_SaveAsListSelectAndApply()
    {
        await using var ctx = Context();
        var cut = OpenReport(ctx);
        Control<PelbenorParameters>(cut, "numPageLeft").Find("input").Change("31");
        // The name typed into the save-as popover becomes the file Report/Lab1.rs.
        cut.Find(".popover-confirm-body input").Change("Lab1");
        cut.Find(".popover-confirm-buttons .btn-primary").Click();
        Assert.Equal("31", Stored(mConfig.GetRootPath() + "/Report/Lab1.rs", "numPageLeft")!.mString);

        var reopened = OpenReport(ctx);
        // Picking the template loads its values into the form, and Apply then copies them into
        // ViewReportSet.xml.
        reopened.FindAll(".dropdown-item").First(i => i.TextContent.Contains("Lab1")).Click();
        Assert.Equal("31", Control<PelbenorParameters>(reopened, "numPageLeft").Find("input").GetAttribute("value"));
        reopened.FindAll("button").First(b => b.TextContent == "Apply").Click();
        Assert.Equal("31", Stored(ReportSetPath, "numPageLeft")!.mString);
    }

    private static void GrantReportBlock()
    {
        Directory.CreateDirectory(mConfig.GetRootPath() + "/Admin");
        // Grants the ReportBlock right to PelbenorLite, the user name that also starts each audit
        // line checked below.
        File.WriteAllText(mConfig.GetRootPath() + "/Admin/BlockRights.json", """{ "PelbenorLite": [ "ReportBlock" ] }""");
    }

    [Fact]
    public async Task Buttons_ShownWhenGranted_AndEachClickAudited()
    {
        GrantReportBlock();
        await using var ctx = Context();
        var button = ctx.Render<PelbenorButton>(p => p.Add(b => b.Text, "Print").Add(b => b.AuthorizationKey, "ReportBlock").Add(b => b.AuditModule, AuditModule.Report));
        var checkedButton = ctx.Render<PelbenorCheckedButton>(p => p.Add(b => b.Text, "Mark").Add(b => b.AuthorizationKey, "ReportBlock"));
        var confirm = ctx.Render<PelbenorPopConfirmButton>(p => p.Add(b => b.Text, "Erase").Add(b => b.AuthorizationKey, "ReportBlock"));
        var erased = 0;
        // A parent's re-render hands the button its handler again.
        confirm.WaitForAssertion(() => confirm.Find("button"));
        // The counter proves that the re-rendered confirm handler ran exactly once.
        confirm.Render(p => p.Add(b => b.OnConfirm, () => Task.FromResult(erased++)));

        // Buttons appear only after authorization finishes, so each click is retried until its
        // button exists.
        button.WaitForAssertion(() => button.Find("button").Click());
        checkedButton.WaitForAssertion(() => checkedButton.Find("button").Click());
        confirm.WaitForAssertion(() => confirm.Find(".popover-confirm-buttons .btn-primary").Click());
        confirm.WaitForAssertion(() => Assert.Equal(1, erased));

        var audit = mConfig.GetRootPath() + "/Audit/audit.jsonl";
        // The audit file is read again on every attempt and counts as empty until it exists.
        TestRoot.Eventually(() =>
        {
            var lines = File.Exists(audit) ? File.ReadAllText(audit) : "";
            // An audit line reads "<user> clicked <text>", followed by the module in brackets when
            // one is set, as for Print.
            Assert.Contains("PelbenorLite clicked Print (Report)", lines);
            Assert.Contains("clicked Mark", lines);
            Assert.Contains("clicked Erase", lines);
        });
    }

    [Fact]
    public async Task Buttons_RefusedBlockHidesButton()
    {
        GrantReportBlock();
        await using var ctx = Context();
        var refused = ctx.Render<PelbenorButton>(p => p.Add(b => b.Text, "Secret").Add(b => b.AuthorizationKey, "OtherBlock"));
        var refusedConfirm = ctx.Render<PelbenorPopConfirmButton>(p => p.Add(b => b.Text, "Secret").Add(b => b.AuthorizationKey, "OtherBlock"));
        // The authorization check itself returns false for OtherBlock, as well as hiding the
        // buttons.
        Assert.False(await ctx.Services.GetRequiredService<IBlockAuthorize>().AuthorizingBlock("PelbenorLite", "OtherBlock"));
        var granted = ctx.Render<PelbenorButton>(p => p.Add(b => b.Text, "Open").Add(b => b.AuthorizationKey, "ReportBlock"));
        granted.WaitForAssertion(() => granted.Find("button"));
        // A refused button renders no markup at all, not even a disabled button.
        Assert.Empty(refused.Markup.Trim());
        Assert.Empty(refusedConfirm.Markup.Trim());
    }

    [Fact]
    public async Task Audit_FailureIsLoggedNotThrown()
    {
        // AuditService is built directly with an admin address where nothing answers, so every
        // call to it fails.
        var service = new AuditService(Options.Create(new AdminAuthenticationOptions { AdminUrl = "http://127.0.0.1:9/api/" }), new ConfigurationBuilder().Build());
        await service.Log(new AuditMesg { Description = "lost" });
        // A failed Retrieve gives no rows instead of throwing; Items may be null, hence the empty
        // fallback.
        Assert.Empty((await service.Retrieve(new QueryPageOptions(), "")).Items ?? []);
        var errors = Path.Combine(PelteTor.Logger.Log.LogPath, DateTime.Now.ToString("yyyy-MM-dd"), "ERROR.log");
        // The failure is written to today's ERROR.log under the name AuditService.
        Assert.Contains("AuditService", File.ReadAllText(errors));
    }

    [Fact]
    public void ReportBinding_NewEntriesTakeElementAndPropertyFromBindingType()
    {
        var service = new ReportConfigBindingService { ViewState = new ViewState() };
        service.SetValue("checkA", true, BindingType.Checked);
        service.SetValue("numA", 2.5, BindingType.Double);
        service.SetValue("boolA", true, BindingType.Bool);
        service.SetValue("textA", "x", BindingType.Text);
        var items = service.ViewState.BindList.ToDictionary(i => i.ctrlname!);
        // For a new entry the binding type picks element and property: Checked gives
        // Checked/mBool, Double gives Value/mDouble, Bool gives Value/mString with true stored as
        // "True", and Text gives element Text.
        Assert.Equal(("Checked", "mBool", true), (items["checkA"].element, items["checkA"].type, items["checkA"].mBool));
        Assert.Equal(("Value", "mDouble", 2.5), (items["numA"].element, items["numA"].type, items["numA"].mDouble));
        Assert.Equal(("Value", "mString", "True"), (items["boolA"].element, items["boolA"].type, items["boolA"].mString));
        // Reading boolA as bool turns the stored "True" back into true.
        Assert.True(service.GetValue<bool>("boolA", BindingType.Bool, true));
        Assert.Equal("Text", items["textA"].element);

        // A stored entry keeps its own property, whatever the binding type of the write.
        service.SetValue("numA", "7", BindingType.Text);
        // numA was created as mDouble, so the text "7" written later is stored and read back as
        // 7.0.
        Assert.Equal(7.0, service.GetValue<double>("numA", BindingType.Double, true));
        // An entry whose type names no property drops the value but reports success.
        service.ViewState.BindList.Add(new ViewItem { ctrlname = "odd", type = "mNothing" });
        Assert.True(service.SetValue("odd", "1", BindingType.Text).Result);
        Assert.Null(service.GetValue<string>("odd", BindingType.Text, true));
    }

    [Fact]
    public void ReportBinding_ViewListMatchesElementAndMissingNamesGiveDefaults()
    {
        var service = new ReportConfigBindingService { ViewState = new ViewState() };
        // These lookups pass false and go to ViewList, where the entry must also match the
        // requested element.
        service.ViewState.ViewList.Add(new ViewItem { ctrlname = "label1", element = "Text", mString = "Width" });
        service.ViewState.ViewList.Add(new ViewItem { ctrlname = "label2", element = "Visible", mString = "False" });
        Assert.Equal("Width", service.GetValue<string>("label1", BindingType.Text, false));
        Assert.False(service.GetValue<bool?>("label2", BindingType.Visible, false));
        // label1's entry is for element Text, so asking for Enable finds nothing and gives null.
        Assert.Null(service.GetValue<bool?>("label1", BindingType.Enable, false));
        Assert.Null(service.GetValue<string>("missing", BindingType.Text, false));
        Assert.Null(service.GetValue<string>("missing", BindingType.Text, true));
        // A null control name gives null rather than throwing.
        Assert.Null(service.GetValue<string>(null!, BindingType.Text, true));

        using var ctx = new PelbenorTestContext();
        IRenderedComponent<CascadingValue<IBindingService>> Label(string? name, string text) => ctx.Render<CascadingValue<IBindingService>>(p => p
            .Add(c => c.Value, service).Add(c => c.IsFixed, true)
            .AddChildContent<PelbenorLabel>(l => l.Add(x => x.CtrlName, name).Add(x => x.Text, text)));
        // The ViewList text replaces the label's own Text parameter, and label2's Visible False
        // makes that label render nothing.
        Assert.Contains("Width", Label("label1", "Fallback").Markup);
        Assert.Empty(Label("label2", "Hidden").Markup.Trim());
        var unnamed = Label(null, "Plain");
        // Without a CtrlName the label simply shows its Text.
        Assert.Contains("Plain", unnamed.Markup);
    }

    [Fact]
    public void ReportBinding_ConvertsStoredValues()
    {
        var service = new ReportConfigBindingService { ViewState = new ViewState() };
        service.ViewState.BindList.AddRange(
        [
            new ViewItem { ctrlname = "upper", type = "mString", mString = "TRUE" },
            new ViewItem { ctrlname = "yes", type = "mString", mString = "yes" },
            new ViewItem { ctrlname = "three", type = "mString", mString = "3" },
            new ViewItem { ctrlname = "word", type = "mString", mString = "abc" },
            new ViewItem { ctrlname = "half", type = "mDouble", mDouble = 2.5 },
        ]);
        // "TRUE" reads as true, so case is ignored; "yes" is not a bool word and reads as false.
        Assert.True(service.GetValue<bool>("upper", BindingType.Checked, true));
        Assert.False(service.GetValue<bool?>("yes", BindingType.Checked, true));
        // Numeric text converts to int, and text that is not a number gives 0.
        Assert.Equal(3, service.GetValue<int>("three", BindingType.Text, true));
        Assert.Equal(0, service.GetValue<int>("word", BindingType.Text, true));
        // GetCurrentValue reads the entry's own property, here mDouble, and returns it as text.
        Assert.Equal("2.5", service.GetCurrentValue<string>("half"));
        Assert.Equal(2.5, service.GetValue<double?>("half", BindingType.Double, true));
    }

    [Fact]
    public void Radio_WinformModeBindsEachItem_IndexModeBindsItsPosition()
    {
        var service = new ReportConfigBindingService { ViewState = new ViewState() };
        // Winform mode binds each radio item under its own name, so itemB's Checked entry selects
        // B.
        service.SetValue("itemB", true, BindingType.Checked);
        // Index mode stores the chosen position as text under the radio's own name.
        service.SetValue("radioIndex", "1", BindingType.Text);
        List<SelectedItem> Items() => [new("itemA", "A"), new("itemB", "B")];
        using var ctx = new PelbenorTestContext();
        IRenderedComponent<CascadingValue<IBindingService>> Radio(string name, bool winform) => ctx.Render<CascadingValue<IBindingService>>(p => p
            .Add(c => c.Value, service).Add(c => c.IsFixed, true)
            .AddChildContent<PelbenorRadio>(r => r.Add(x => x.CtrlName, name).Add(x => x.RadioValueList, Items()).Add(x => x.WinformMode, winform)));

        var winform = Radio("radioWinform", true);
        Assert.True(winform.FindAll("input")[1].HasAttribute("checked"));
        winform.FindAll("input")[0].Click();
        Assert.True(service.GetValue<bool>("itemA", BindingType.Checked, true));
        Assert.False(service.GetValue<bool>("itemB", BindingType.Checked, true));
        // In winform mode, clicking writes no entry under the radio's own name.
        Assert.Null(service.ViewState.BindList.Find(i => i.ctrlname == "radioWinform"));

        var index = Radio("radioIndex", false);
        Assert.True(index.FindAll("input")[1].HasAttribute("checked"));
        index.FindAll("input")[0].Click();
        // Clicking the first input stores its index, "0".
        Assert.Equal("0", service.GetValue<string>("radioIndex", BindingType.Text, true));
    }
}
