/*
 * Exercises the method editor through the real Method page and IMethodService, with methods stored
 * as .pm files under TestRoot.Path/Methods. Each UI test seeds files through the service, renders
 * the page, drives it, and then checks both the markup and what the service reloads from disk.
 * Ribbon commands arrive as a RibbonTabEventMessage on IRibbonTabEventBus. A command that opens a
 * sweet alert or a name dialog finishes only after the helpers answer it, so its task is started
 * first and awaited last. The later tests call the service's naming, validation, table and
 * comparison code directly.
 */
using System.Data;
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Pelbenor.Components.Core;
using PelteTor.DataDef;
using MethodPage = PelbenorWeb.App.Components.Pages.Method;

namespace Pelbenor.Tests;

public class MethodTests
{
    /// <summary>
    /// The path where the service stores the method called name; it is used to check that files
    /// appear and disappear.
    /// </summary>
    private static string MtdFile(string name) => $"{TestRoot.Path}/Methods/{name}.pm";

    private static IRenderedComponent<BootstrapBlazorRoot> RenderPage(PelbenorTestContext ctx)
    {
        // The tables lay out for the browser's width before they show rows.
        ctx.JSInterop.SetupModule(_ => true).Setup<BreakPoint>("getResponsive", _ => true).SetResult(BreakPoint.ExtraExtraLarge);
        return ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<MethodPage>());
    }

    /// <summary>
    /// Sends the command as a ribbon tab click would. InvokeAsync runs it on the renderer's
    /// dispatcher, and the returned task ends only when the command's handling ends.
    /// </summary>
    private static Task Publish(IRenderedComponent<BootstrapBlazorRoot> cut, string command) =>
        cut.InvokeAsync(() => cut.Services.GetRequiredService<IRibbonTabEventBus>().PublishAsync(new RibbonTabEventMessage { TabItem = new RibbonTabItem { Command = command } }));

    private static Task Select(IRenderedComponent<BootstrapBlazorRoot> cut, string name) =>
        cut.FindAll(".pelbenor-method-toolbar .dropdown-item").First(i => i.TextContent == name).ClickAsync(new());

    private static void Shown(IRenderedComponent<BootstrapBlazorRoot> cut, string name) =>
        cut.WaitForAssertion(() => Assert.Equal(name, cut.Find(".pelbenor-method-toolbar .select input").GetAttribute("value")));

    private static Task Change(IRenderedComponent<BootstrapBlazorRoot> cut, string selector, int index, object value) =>
        cut.FindAll(selector)[index].ChangeAsync(new() { Value = value });

    /// <summary>
    /// The title is awaited first, so the buttons belong to the intended alert. The last action
    /// button confirms and the first one cancels.
    /// </summary>
    private static async Task Swal(IRenderedComponent<BootstrapBlazorRoot> cut, string title, bool yes)
    {
        cut.WaitForAssertion(() => Assert.Equal(title, cut.Find(".swal2-title").TextContent));
        var buttons = cut.FindAll(".swal2-actions button");
        await (yes ? buttons.Last() : buttons.First()).ClickAsync(new());
        // The browser reports the swal hidden.
        await cut.InvokeAsync(cut.FindComponent<SweetAlert>().FindComponent<Modal>().Instance.CloseCallback);
    }

    private static async Task NameDialog(IRenderedComponent<BootstrapBlazorRoot> cut, string name)
    {
        var input = cut.WaitForComponent<AutoComplete>();
        // TriggerChange sets the AutoComplete's value as if it had been typed, and the last footer
        // button confirms the dialog.
        await cut.InvokeAsync(() => input.Instance.TriggerChange(name));
        await cut.FindAll(".modal-footer button").Last().ClickAsync(new());
        // The browser reports the dialog hidden.
        await cut.InvokeAsync(() => cut.FindComponent<Dialog>().FindComponent<Modal>().Instance.CloseCallback());
    }

    /// <summary>
    /// Returns null when the item lacks the parameter, but throws NullReferenceException when the
    /// item itself is missing, because Find's null result is dereferenced.
    /// </summary>
    private static object? Param(MtdValues mtd, string item, string param) =>
        mtd.List.Find(v => v.Name == item)!.Params.Find(p => p.Name == param)?.Value;

    [Fact]
    public async Task Toolbar_SelectsAddsSavesAsDeletesAndAppliesMethods()
    {
        await using var ctx = new PelbenorTestContext();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        // Seeding the method before rendering lets the toolbar's dropdown list TbA.
        methods.SaveAs(methods.CreateMtdValues(), "TbA");
        var cut = RenderPage(ctx);

        await Select(cut, "TbA");
        Assert.Equal("TbA", methods.EditingMtd!.Name);
        // Not awaited here, because the add command waits for the name dialog that NameDialog then
        // fills and confirms.
        var add = Publish(cut, "MethodAdd");
        await NameDialog(cut, "TbB");
        await add;
        Shown(cut, "TbB");
        Assert.Equal("TbB", methods.EditingMtd!.Name);
        // Adding a method writes its file at once, without an explicit save.
        Assert.True(File.Exists(MtdFile("TbB")));

        // An unsaved edit asks before switching; cancelling keeps the edit.
        await Change(cut, ".pelbenor-inlet input.pelbenor-parameter:not([disabled])", 0, "265");
        var select = Select(cut, "TbA");
        await Swal(cut, "Unsaved changes", false);
        await select;
        Assert.Equal(265.0, Convert.ToDouble(Param(methods.EditingMtd!, "Inlet1Temp", "Temp")));

        // Save as over an existing name overwrites it after confirming.
        var saveAs = Publish(cut, "MethodSaveAs");
        await NameDialog(cut, "TbA");
        await Swal(cut, "Method exists", true);
        await saveAs;
        Shown(cut, "TbA");
        // Loading TbA from disk gives exactly the double 265, so the overwrite carried the unsaved
        // edit.
        Assert.Equal(265.0, Param(methods.LoadFromName("TbA", false)!, "Inlet1Temp", "Temp"));

        await Publish(cut, "MethodApply");
        // Apply fills CurMtd, which is separate from EditingMtd.
        Assert.Equal("TbA", methods.CurMtd?.Name);

        // Deleting the selected method selects the one that followed it.
        var delete = Publish(cut, "MethodDelete");
        await Swal(cut, "Delete method", true);
        await delete;
        // With TbA gone, TbB is the next name, so it becomes both the shown method and the edited
        // one.
        Shown(cut, "TbB");
        Assert.False(File.Exists(MtdFile("TbA")));
        Assert.Equal("TbB", methods.EditingMtd!.Name);
    }

    [Fact]
    public async Task Editor_ValuesOfEverySectionAreKeptAfterSave()
    {
        await using var ctx = new PelbenorTestContext();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        var stored = methods.CreateMtdValues();
        // A Mode of 1.0 for Column1 is the option labelled Constant flow, which the page must show
        // as checked.
        stored.List.Find(v => v.Name == "Column1")!.Params.Find(p => p.Name == "Mode")!.Value = 1.0;
        methods.SaveAs(stored, "EdA");
        var cut = RenderPage(ctx);
        await Select(cut, "EdA");
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".pelbenor-furnace tbody tr").Count));

        // The first enabled inlet input is Inlet1Temp's Temp, and the save must keep it as 265.0.
        await Change(cut, ".pelbenor-inlet input.pelbenor-parameter:not([disabled])", 0, "265");
        // The furnace table starts with two rows; its toolbar button adds a third, and after that
        // the saved method holds 250 for Oven Temp2.
        await cut.Find(".pelbenor-furnace .table-toolbar button").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll(".pelbenor-furnace tbody tr").Count));
        Assert.Contains("Constant flow", cut.Find(".pelbenor-column .form-check.is-checked").TextContent);
        // The first radio sets Column1's Mode back to 0.0.
        await cut.FindAll(".pelbenor-column .form-check-input")[0].ClickAsync(new());
        // The first enabled detector input is FID1H2's Flow, the first heating switch is VBox1's
        // On, and "He" from the config dropdown becomes Inlet1's Gas.
        await Change(cut, ".pelbenor-detector input.pelbenor-parameter:not([disabled])", 0, "35");
        await cut.FindAll(".pelbenor-heating .switch-core")[0].ClickAsync(new());
        await cut.FindAll(".pelbenor-mtdconfig .dropdown-item").First(i => i.TextContent == "He").ClickAsync(new());
        // An added event keeps both of two edits in its row.
        await cut.Find(".pelbenor-events .table-toolbar button").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".pelbenor-events tbody tr")));
        // The second column holds the event's time and the switch holds its first parameter, so
        // the row saves as Time 1.5 with Params[0] set to true.
        await Change(cut, ".pelbenor-events tbody td:nth-child(2) input", 0, "1.5");
        await cut.Find(".pelbenor-events tbody .switch-core").ClickAsync(new());

        await Publish(cut, "MethodSave");
        // Waiting for the saved notice ensures the file is written before it is reloaded.
        cut.WaitForAssertion(() => Assert.Contains("The method EdA is saved", cut.Markup));
        var saved = methods.LoadFromName("EdA", false)!;
        Assert.Equal(265.0, Param(saved, "Inlet1Temp", "Temp"));
        Assert.Equal(250.0, Param(saved, "Oven", "Temp2"));
        Assert.Equal(0.0, Param(saved, "Column1", "Mode"));
        Assert.Equal(35.0, Param(saved, "FID1H2", "Flow"));
        Assert.Equal(true, Param(saved, "VBox1", "On"));
        Assert.Equal("He", Param(saved, "Inlet1", "Gas"));
        var valve = saved.List.Single(v => v.Name == "Valve1");
        Assert.Equal((1.5, true), (valve.Time, valve.Params[0].Value));
    }

    [Fact]
    public async Task Toolbar_UploadsMethodFilesAndDownloadsTheSelectedOne()
    {
        await using var ctx = new PelbenorTestContext();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        var cut = RenderPage(ctx);
        var mtd = methods.CreateMtdValues();
        mtd.List.Find(v => v.Name == "Oven")!.Params.Find(p => p.Name == "Temp")!.Value = 77.0;

        // The upload is a default method with Oven Temp set to 77, serialised with Newtonsoft. Its
        // name comes from the file name without .pm, and it becomes the edited method.
        cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromText(Newtonsoft.Json.JsonConvert.SerializeObject(mtd), "UpA.pm"));
        cut.WaitForAssertion(() => Assert.Equal("UpA", methods.EditingMtd!.Name));
        Assert.Equal(77.0, Param(methods.EditingMtd!, "Oven", "Temp"));
        Assert.Contains("UpA", cut.FindAll(".pelbenor-method-toolbar .dropdown-item").Select(i => i.TextContent));
        // A file without the .pm extension is refused with a message, and nothing is stored under
        // its name.
        cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromText("x", "UpB.txt"));
        cut.WaitForAssertion(() => Assert.Contains("UpB.txt is not a method file", cut.Markup));
        Assert.False(File.Exists(MtdFile("UpB")));

        await Publish(cut, "MethodDownload");
        cut.WaitForAssertion(() => Assert.Contains("UpA downloaded", cut.Markup));
    }

    [Fact]
    public async Task Compare_ListsTheDifferencesOfTwoStoredMethods()
    {
        await using var ctx = new PelbenorTestContext();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        var left = methods.CreateMtdValues();
        methods.SaveAs(left, "CmpA");
        var right = methods.CreateMtdValues();
        // A default Oven Temp is 50, as the expected row shows, so this change and the added
        // Valve2 are the only two differences.
        right.List.Find(v => v.Name == "Oven")!.Params.Find(p => p.Name == "Temp")!.Value = 60.0;
        right.List.Add(methods.CreateMtdValue("Valve2"));
        methods.SaveAs(right, "CmpB");
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorMethodCompare>());

        cut.FindAll(".pelbenor-compare-method-selector")[0].QuerySelectorAll(".dropdown-item").First(i => i.TextContent == "CmpA").Click();
        cut.FindAll(".pelbenor-compare-method-selector")[1].QuerySelectorAll(".dropdown-item").First(i => i.TextContent == "CmpB").Click();
        var rows = cut.FindAll(".pelbenor-compare-method-table tbody tr").Select(r => r.TextContent).ToList();
        // Exactly two rows: a Changed row for the oven temperature and an Added row for the valve
        // event at time 0.
        Assert.Equal(2, rows.Count);
        Assert.Contains(rows, r => r.Contains("Changed") && r.Contains("Oven Temp: 50 → 60"));
        Assert.Contains(rows, r => r.Contains("Added") && r.Contains("Valve2 at 0 min"));
    }

    [Fact]
    public async Task RunningArgs_AMethodWithoutStepListShowsNoValues()
    {
        await using var ctx = new PelbenorTestContext();
        // JSON with "List": null gives a method with no step list, which must render the empty
        // message.
        var cut = ctx.Render<PelbenorRunningArgs>(p => p.Add(a => a.RunningModel, Newtonsoft.Json.JsonConvert.DeserializeObject<MtdValues>("{\"Name\":\"R\",\"List\":null}")));
        Assert.Contains("No method values", cut.Markup);
    }

    [Fact]
    public async Task ReportMethodSetting_CurveWidthKeepsItsValueForTextThatIsNoNumber()
    {
        await using var ctx = new PelbenorTestContext();
        var report = new ReportConfigBindingService();
        var cut = ctx.Render<CascadingValue<ReportConfigBindingService>>(p => p.Add(c => c.Value, report).Add(c => c.IsFixed, true).AddChildContent<MethodSetting>());
        var width = cut.FindComponents<PelbenorParameters>().First(c => c.Instance.CtrlName == "textCurveWidth");
        await width.Find("input").ChangeAsync(new() { Value = "80" });
        await width.Find("input").ChangeAsync(new() { Value = "abc" });
        // Text that is not a number leaves the last valid value, 80, in the entry's mDouble.
        Assert.Equal(80.0, report.ViewState.BindList.Find(i => i.ctrlname == "textCurveWidth")!.mDouble);
    }

    [Fact]
    public async Task MethodService_NamesSaveAsAndBadInput()
    {
        await using var ctx = new PelbenorTestContext();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        // An empty filter lists every name, including Default.
        Assert.Contains("Default", methods.GetMtdNameList(""));
        methods.SaveAs(methods.CreateMtdValues(), "SvB");
        methods.SaveAs(methods.CreateMtdValues(), "SvA");
        // The filter "sv" matches SvA and SvB regardless of case, and the list is sorted: SvB was
        // saved first, yet it comes second.
        Assert.Equal(["SvA", "SvB"], methods.GetMtdNameList("sv"));

        // Save as an existing name replaces it; names a file cannot take are refused.
        var mtd = methods.CreateMtdValues();
        // The value is given as text; once saved and reloaded it is the double 61.
        mtd.List.Find(v => v.Name == "Oven")!.Params.Find(p => p.Name == "Temp")!.Value = "61";
        Assert.True(methods.SaveAs(mtd, "SvA").Result);
        Assert.Equal(61.0, Param(methods.LoadFromName("SvA", true)!, "Oven", "Temp"));
        // SaveAs reports success through .Result, and a name containing a path separator fails.
        Assert.False(methods.SaveAs(mtd, "a/b").Result);

        // A value out of range is invalid; a file that is no method does not load.
        mtd.List.Find(v => v.Name == "Oven")!.Params.Find(p => p.Name == "Temp")!.Value = 999.0;
        // An Oven Temp of 999 is outside the allowed range, so validation reports
        // MtdParamOutOfRange in Msg.ID.
        Assert.Equal("MtdParamOutOfRange", methods.IsValid(mtd).Msg.ID);
        File.WriteAllText(MtdFile("SvBad"), "not json");
        Assert.Null(methods.LoadFromName("SvBad", true));

        var stored = methods.LoadFromName("SvB", true)!;
        Assert.True(methods.Delete(stored).Result);
        // Deleting the same method a second time reports MtdNotExist.
        Assert.Equal("MtdNotExist", methods.Delete(stored).Msg.ID);
    }

    [Fact]
    public async Task MethodTables_UpdateByDataProcessType()
    {
        await using var ctx = new PelbenorTestContext();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        var mtd = methods.CreateMtdValues();
        // Lists the event steps in list order as Name@Time, for example "Valve1@0,AutoZero@2", and
        // skips items that are not events.
        string Steps() => string.Join(",", mtd.List.Where(v => methods.GetMtdItem(v.Name)!.IsEvent).Select(v => $"{v.Name}@{v.Time}"));
        // Each run reads GridEvent afresh, applies one change and writes it back, so mtd.List
        // follows every step.
        TableData Run(string? key, DataProcessType type)
        {
            var table = methods.UpdateMtdTable(mtd, methods.GetMtdTable(mtd, "GridEvent"), key, "GridEvent", type);
            methods.ApplyMtdTable(mtd, table, "GridEvent");
            return table;
        }
        // Rows are addressed by their Guid column, which UpdateMtdTable takes as the key for
        // row-level changes.
        string Guid(int row) => methods.GetMtdTable(mtd, "GridEvent").Items.Rows[row]["Guid"].ToString()!;

        // Insert with no key adds a Valve1 step at time 0, and inserting with the first row's Guid
        // adds a second row.
        Run(null, DataProcessType.Insert);
        Run(Guid(0), DataProcessType.Insert);
        var table = methods.GetMtdTable(mtd, "GridEvent");
        // Column 0 is the time and column 1 the item. The Update switches that row to AutoZero,
        // which takes FID1 as its first parameter.
        table.Items.Rows[1][0] = 2.0;
        table.Items.Rows[1][1] = "AutoZero";
        methods.UpdateMtdTable(mtd, table, table.Items.Rows[1]["Guid"].ToString(), "GridEvent", DataProcessType.Update);
        methods.ApplyMtdTable(mtd, table, "GridEvent");
        // A step switched to another item takes that item's parameters, and keeps later edits.
        Assert.Equal("Valve1@0,AutoZero@2", Steps());
        Assert.Equal("FID1", mtd.List.Single(v => v.Name == "AutoZero").Params[0].Value);
        // Column 3 holds the first parameter, so an edit there replaces FID1 with FID2.
        table.Items.Rows[1][3] = "FID2";
        methods.UpdateMtdTable(mtd, table, table.Items.Rows[1]["Guid"].ToString(), "GridEvent", DataProcessType.Update);
        methods.ApplyMtdTable(mtd, table, "GridEvent");
        Assert.Equal("FID2", mtd.List.Single(v => v.Name == "AutoZero").Params[0].Value);

        // Sorting descending on the Time column reorders mtd.List as well: AutoZero@2 now comes
        // before Valve1@0.
        Run("Time", DataProcessType.Descending);
        Assert.Equal("AutoZero@2,Valve1@0", Steps());
        // Valve1 is now row 1, and MoveUp puts it first again; deleting row 0 then leaves only
        // AutoZero.
        Run(Guid(1), DataProcessType.MoveUp);
        Assert.Equal("Valve1@0,AutoZero@2", Steps());
        Run(Guid(0), DataProcessType.Delete);
        Assert.Equal("AutoZero@2", Steps());

        // A program row added to the oven table extends its temperature trend.
        var ramp = methods.UpdateMtdTable(mtd, methods.GetMtdTable(mtd, "GridOven"), null, "GridOven", DataProcessType.Insert);
        // The new row has index 2, after the oven table's two default rows. Column 1 is its
        // temperature, and 300 becomes the trend's last Y.
        ramp.Items.Rows[2][1] = 300.0;
        methods.ApplyMtdTable(mtd, ramp, "GridOven");
        Assert.Equal(300.0, methods.GetParamTrend(mtd, "Oven")!.Last().Y);
    }

    [Fact]
    public void EventTable_OffersEveryEventItemByItsLocaleText()
    {
        using var ctx = new PelbenorTestContext();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        var localizer = ctx.Services.GetRequiredService<IPelbenorLocalizationResolve>();
        foreach (var (lang, names) in new[] { (LanguageDef.en_US, "Valve 1,Valve 2,Valve 3,Valve 4,Auto zero"), (LanguageDef.zh_CN, "阀1,阀2,阀3,阀4,自动调零") })
        {
            // The table's only column with a list of options is the event item column. Its items
            // are the item names localized for the given culture.
            var table = localizer.GetLocalizedTableByCulture(TableType.EventTable, methods.GetMtdTable(methods.CreateMtdValues(), "GridEvent"), lang);
            Assert.Equal(names, string.Join(",", table.ColParams.Single(c => c.Items.Count > 0).Items));
        }
    }
}
