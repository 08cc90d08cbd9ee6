/*
 * Checks the instrument status widgets: device status cards and table, the bell and info bar, the
 * run status bar, the method preview, and the parsing of spoken settings. Context fixes the UI
 * culture to en-US before the test context is built, so the English texts and "0.00" number
 * formats compared here hold. Several tests change state that outlives the context, namely the
 * user configuration, data ignores, visibility and raised errors, and put it back in finally
 * blocks. The run status bar test replaces ISysCtrl with a DispatchProxy whose Status object the
 * test changes directly.
 */
using System.Globalization;
using System.Reflection;
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Pelbenor.Components.Core;
using Pelbenor.Components.Core.Extensions;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace Pelbenor.Tests;

public class StatusTests
{
    private static PelbenorTestContext Context()
    {
        // Set before the context is built so the components it creates render in English.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        return new PelbenorTestContext();
    }

    /// <summary>
    /// Finds the table row whose first cell span shows the given display name; First throws if none
    /// has rendered yet.
    /// </summary>
    private static AngleSharp.Dom.IElement Row(IRenderedComponent<BootstrapBlazorRoot> cut, string name) =>
        cut.FindAll(".table-row").First(r => r.QuerySelector(".table-cell span")?.TextContent == name);

    [Fact]
    public async Task DeviceStatus_ShowsGroupsAsCardsOrOneTableAndKeepsTheStyle()
    {
        await using var ctx = Context();
        var sysCtrl = ctx.Services.GetRequiredService<ISysCtrl>();
        sysCtrl.UsrCfg.DataDisplayType = DataDisplayType.CardStyle;
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorDeviceStatus>());
        // One card header per data group, in GetDataGroups order.
        cut.WaitForAssertion(() => Assert.Equal(sysCtrl.GetDataGroups(), cut.FindAll(".card-header").Select(h => h.TextContent.Trim())));
        Assert.Contains("Inlet 1 temperature", cut.Markup);

        cut.FindAll("button").First(b => b.TextContent.Contains("Switch style")).Click();
        try
        {
            // Switching style persists TableStyle, read back here from the SysCtrl.xml user
            // configuration file.
            Assert.Equal(DataDisplayType.TableStyle, mConfig.XmlRead<SysCtrlUsrCfg>(TestRoot.Path + "/UsrCfg/SysCtrl.xml", false).DataDisplayType);
            var again = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorDeviceStatus>());
            again.WaitForAssertion(() => Assert.Contains("FID2 signal", again.Markup));
            // A fresh render uses the persisted style and shows one table with no cards.
            Assert.Empty(again.FindAll(".card"));
        }
        finally
        {
            // The in-memory setting goes back to cards so later tests start from the same style.
            sysCtrl.UsrCfg.DataDisplayType = DataDisplayType.CardStyle;
        }
    }

    [Fact]
    public async Task DeviceStatus_SettingColumnsHideValuesAndSetTheIgnoresOfEachSequence()
    {
        await using var ctx = Context();
        var sysCtrl = ctx.Services.GetRequiredService<ISysCtrl>();
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorDeviceStatus>());
        cut.FindAll("button").First(b => b.TextContent.Contains("Settings")).Click();
        // The setting switches of a row: Ignore, Show, Ignore2.
        void Toggle(int index)
        {
            // Waits until the row shows its three switches, since each click re-renders the row.
            cut.WaitForAssertion(() => Assert.Equal(3, Row(cut, "Valve box 2").QuerySelectorAll(".switch-core").Length));
            Row(cut, "Valve box 2").QuerySelectorAll(".switch-core")[index].Click();
        }
        try
        {
            // Show is turned off first, then Ignore and Ignore2; the assertions check the three
            // changes together.
            Toggle(1);
            Toggle(0);
            Toggle(2);
            Assert.DoesNotContain(sysCtrl.GetDatas(true), d => d.Name == "VBox2");
            Assert.Contains("VBox2", sysCtrl.UsrCfg.Ignore);
            Assert.Contains("VBox2", sysCtrl.UsrCfg.Ignore2);
            cut.FindAll("button").First(b => b.TextContent.Contains("Hide settings")).Click();
            cut.WaitForAssertion(() => Assert.DoesNotContain("Valve box 2", cut.Markup));
        }
        finally
        {
            // Restores visibility and both ignore lists, index 1 being that of the second
            // sequence, since these settings outlive the context.
            ViewConfigs.GetInstance().SetDatasVisible(new() { ["VBox2"] = true });
            sysCtrl.SetDatasIgnore(new() { ["VBox2"] = false });
            sysCtrl.SetDatasIgnore(new() { ["VBox2"] = false }, 1);
        }
    }

    [Fact]
    public async Task DeviceStatus_SetValueDialog_TheInstrumentMovesToTheNewSetPointOrWarns()
    {
        await using var ctx = Context();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        // A fresh method is applied so the instrument has set points to move towards.
        methods.Apply(methods.CreateMtdValues());
        var sysCtrl = ctx.Services.GetRequiredService<ISysCtrl>();
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorDeviceStatus>());
        void Set(string value)
        {
            // Double-clicking the row's clickable value opens a new editor; its first switch is
            // turned on, the value typed, and the last footer button clicked.
            cut.WaitForAssertion(() => Assert.NotNull(Row(cut, "Valve box 1").QuerySelector(".clickable")));
            // Without JS a closed dialog stays in the markup: the new one is the last.
            var count = cut.FindComponents<PelbenorEditor>().Count;
            Row(cut, "Valve box 1").QuerySelector(".clickable")!.DoubleClick();
            cut.WaitForAssertion(() => Assert.Equal(count + 1, cut.FindComponents<PelbenorEditor>().Count));
            var editor = cut.FindComponents<PelbenorEditor>().Last();
            editor.FindAll(".switch-core")[0].Click();
            editor.Find("input").Change(value);
            cut.FindAll(".modal-footer button").Last().Click();
        }

        Set("123");
        // The simulated value moves towards the new set point and only needs to come within 122 to
        // 124, while Set must equal 123 exactly.
        cut.WaitForAssertion(() => Assert.InRange(sysCtrl.GetData("VBox1")!.Value, 122, 124));
        Assert.Equal(123, sysCtrl.GetData("VBox1")!.Set);

        Set("999");
        // The 999 set point is refused with a toast naming the row and containing "400".
        cut.WaitForAssertion(() => Assert.Contains("Valve box 1", cut.Find(".toast-body").TextContent));
        Assert.Contains("400", cut.Find(".toast-body").TextContent);
    }

    [Fact]
    public async Task BellAndInfoBar_ShowTheInstrumentsMessagesBySeverity()
    {
        await using var ctx = Context();
        // One message of each severity is raised on the shared ErrorHandler singleton, so they
        // must be cleared at the end.
        var cfgs = new[] { new ErrorCfg("TestTrivial", ErrorType.Trivial), new ErrorCfg("TestError", ErrorType.Error), new ErrorCfg("TestWarning", ErrorType.Warning) };
        foreach (var cfg in cfgs) ErrorHandler.GetInstance().Raise(cfg);
        try
        {
            var bell = ctx.Render<ErrorHandlerWidget>();
            var infoBar = ctx.Render<InfoBar>();
            // Each severity is paired with the icon class its bell entry must carry.
            foreach (var (id, icon) in new[] { ("TestTrivial", "text-primary"), ("TestError", "text-error"), ("TestWarning", "text-warning") })
            {
                Assert.Contains(icon, bell.FindAll(".dropdown-item").First(i => i.TextContent.EndsWith(id)).InnerHtml);
            }
            // Collapsed, the bar shows the most severe message in its colour.
            infoBar.WaitForAssertion(() => Assert.EndsWith("TestError", infoBar.Find("span:not(.iconfont)").TextContent));
            Assert.Contains("rgb(237,210,214)", infoBar.Markup);

            // With the Error cleared, the bar falls back to the Warning and the bell drops the
            // Error.
            ErrorHandler.GetInstance().Clear(cfgs[1]);
            infoBar.WaitForAssertion(() => Assert.EndsWith("TestWarning", infoBar.Find("span:not(.iconfont)").TextContent));
            bell.WaitForAssertion(() => Assert.DoesNotContain("TestError", bell.Markup));
        }
        finally
        {
            foreach (var cfg in cfgs) ErrorHandler.GetInstance().Clear(cfg);
        }
    }

    /// <summary>
    /// An instrument whose first sequence is in the given status.
    /// </summary>
    public class StatusSource : DispatchProxy
    {
        public SysCtrlStatus Status { get; } = new() { MtdName = "M1" };

        /// <summary>
        /// Every ISysCtrl call returns null except reads of Status, which always return the same
        /// object, so changes the test makes to it show on the next render.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name.StartsWith("get_Status") ? Status : null;
    }

    [Fact]
    public async Task RunStatusBar_ShowsStateMethodAndProgressAndSwitchesTheIcon()
    {
        await using var ctx = Context();
        var instrument = DispatchProxy.Create<ISysCtrl, StatusSource>();
        var status = ((StatusSource)(object)instrument).Status;
        // Registered as the instrument so RunStatusBar reads this proxy's Status.
        ctx.Services.AddSingleton(instrument);
        var module = ctx.JSInterop.SetupModule("./_content/Pelbenor.Components.Core/Components/RunStatusBar.razor.js");
        // Loose mode lets JS calls that were not set up return defaults while still recording
        // every setLogo invocation.
        module.Mode = JSRuntimeMode.Loose;
        var cut = ctx.Render<RunStatusBar>();
        cut.WaitForAssertion(() => Assert.Equal("favicon.ico", module.Invocations["setLogo"].Last().Arguments[0]));

        (status.RunState, status.NowTime, status.TotalTime, status.RunMsg) = (RUNState.Running, 5, 20, new DisplayMsg("Running", "S1", 1, 2));
        cut.WaitForAssertion(() => Assert.Equal("runicon.ico", module.Invocations["setLogo"].Last().Arguments[0]));
        Assert.Contains("Running S1 (1/2)", cut.Markup);
        Assert.Contains("5.00 min / 20.00", cut.Markup);
        Assert.Contains("width:25.00%", cut.Markup);
        Assert.Contains("M1", cut.Markup);

        (status.RunState, status.RunMsg) = (RUNState.Error, new DisplayMsg("WaitError", "Oven"));
        cut.WaitForAssertion(() => Assert.Equal("erroricon.ico", module.Invocations["setLogo"].Last().Arguments[0]));
        Assert.Contains("rgb(255,80,80)", cut.Markup);
        Assert.Contains("Error: Oven", cut.Markup);
    }

    [Fact]
    public async Task MethodPreview_StepsThroughTheMethodOnTheDeviceDiagram()
    {
        await using var ctx = Context();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        var sysCtrl = ctx.Services.GetRequiredService<ISysCtrl>();
        var template = await ctx.Services.GetRequiredService<IDeviceStatusTemplateProvider>().GetTemplate();
        Assert.DoesNotContain("<", template);
        // The editor keeps a typed, unsaved value as text.
        methods.EditingMtd!.List.Find(v => v.Name == "FID1H2")!.Params.Find(p => p.Name == "Flow")!.Value = "33";
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorMethodPreview>());
        // Computes the oven text expected at a given time from GetPrevDatas and GetDevViewData, so
        // the test does not hard-code it.
        string OvenText(double time) => sysCtrl.GetDevViewData(sysCtrl.GetPrevDatas(methods.EditingMtd!, time)).First(i => i.Tag == "Oven").Text!;
        cut.WaitForAssertion(() => Assert.Contains($">{OvenText(0)}<", cut.Markup));
        Assert.Contains("Inlet1", cut.FindAll("svg text").Select(t => t.TextContent));
        Assert.Contains(">33.00mL/min<", cut.Markup);

        // Stepping forward from 0 jumps to the next step time, shown by the indicator as minutes
        // with two decimals.
        var next = methods.GetMtdForewordTime(methods.EditingMtd!, 0);
        cut.Find("button:has(i.fa-angles-right)").Click();
        cut.WaitForAssertion(() => Assert.StartsWith($"{next:0.00}min", cut.Find(".indicator").TextContent));
        Assert.Contains($">{OvenText(next)}<", cut.Markup);

        // Played to the end, the play button and the step back come back.
        var end = methods.CalcRunTime(methods.EditingMtd!) * 100;
        cut.Find("input[type=range]").Change(end - 1);
        cut.Find("button:has(i.fa-play)").Click();
        cut.WaitForElement("button:has(i.fa-play)");
        Assert.StartsWith($"{end / 100:0.00}min", cut.Find(".indicator").TextContent);
        Assert.False(cut.Find("button:has(i.fa-angles-left)").HasAttribute("disabled"));
    }

    [Fact]
    public async Task AnalyzeSentence_TurnsASpokenSettingIntoAStepAndRejectsUnknownWords()
    {
        await using var ctx = Context();
        var sysCtrl = ctx.Services.GetRequiredService<ISysCtrl>();
        // The four arguments are a number word, a device word, an action word and a value; the
        // result carries the step name, its Flow parameter and a text describing it.
        var item = sysCtrl.AnalyzeSentence("二号", "检测器氢气", "设置", "35")!;
        Assert.Equal("FID2H2", item.MtdValue.Name);
        Assert.Equal(35.0, item.MtdValue.Params.Find(p => p.Name == "Flow")!.Value);
        Assert.Equal("FID2氢气设置到35mL/min", item.MtdValue.Context);
        // Temperatures, and a column's flow or pressure: its Value in constant flow or pressure mode.
        var steps = new[] { ("", "炉膛温度"), ("二号", "进样口温度"), ("一号", "检测器温度"), ("一号", "色谱柱流量"), ("二号", "色谱柱压力") }
            .Select(s => sysCtrl.AnalyzeSentence(s.Item1, s.Item2, "设置", "120")!.MtdValue).ToList();
        // Temperatures set the Temp parameter and column flow or pressure sets Value, with Mode
        // 1.0 for flow and 0.0 for pressure.
        Assert.Equal(["Oven", "Inlet2Temp", "FID1Temp", "Column1", "Column2"], steps.Select(s => s.Name));
        Assert.All(steps, s => Assert.Equal(120.0, s.Params.Find(p => p.Name is "Temp" or "Value")!.Value));
        Assert.Equal(["炉膛温度设置到120摄氏度", "Inlet2温度设置到120摄氏度", "FID1温度设置到120摄氏度", "Column1流量", "Column2压力"], steps.Select(s => s.Context));
        Assert.Equal([1.0, 0.0], steps.Skip(3).Select(s => (double)s.Params.Find(p => p.Name == "Mode")!.Value!));
        Assert.Equal(SpeechCtrlAction.Stop, sysCtrl.AnalyzeSentence("", "运行", "停止", "")!.ActionType);
        // An unknown device word or an empty action word gives null rather than a step.
        Assert.Null(sysCtrl.AnalyzeSentence("一号", "天气", "设置", "35"));
        Assert.Null(sysCtrl.AnalyzeSentence("一号", "检测器氢气", "", "35"));
    }
}
