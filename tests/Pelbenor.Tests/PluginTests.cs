/*
 * Loads copies of HelloPlugin.dll from the test output into folders under TestRoot.Path, then
 * checks what PelbenorPluginManager and ChromPluginManager expose: its page, its ribbon tab and
 * its result-table hook. It also checks how loading treats a file that is not an assembly and a
 * key claimed twice. The plugin manager's lists are static, so loads add up across tests, and the
 * second test therefore counts from the size it found before loading. The last test checks
 * PeakFilter on its own.
 */
using BootstrapBlazor.Components;
using Bunit;
using Pelbenor.Components.Core;
using PelbenorWeb.App.Components.Layout;
using PelteTor.Chroma;
using PelteTor.DataDef;

namespace Pelbenor.Tests;

public class PluginTests
{
    private static string PluginsFolder(string name, params string[] files)
    {
        var folder = Path.Combine(TestRoot.Path, name);
        Directory.CreateDirectory(folder);
        // Overwriting lets the same folder be refilled on a later run.
        foreach (var file in files) File.Copy(Path.Combine(AppContext.BaseDirectory, "HelloPlugin.dll"), Path.Combine(folder, file), true);
        return folder;
    }

    [Fact]
    public void ExampleAddOn_LoadsAndShowsItsPageMenuAndResultColumn()
    {
        PelbenorPluginManager.LoadPlugins(PluginsFolder("plugins", "HelloPlugin.dll"));
        using var ctx = new PelbenorTestContext();

        var page = ctx.Render<PelbenorPluginComponent>(p => p.Add(x => x.PluginKey, "hello"));
        Assert.Contains("Hello from an add-on", page.Markup);
        Assert.Contains("PluginService", page.Markup);
        // The main layout's ribbon gains a tab for the plugin page, here /plugin/hello with the
        // title Hello.
        Assert.Contains(ctx.Render<MainLayout>().FindComponent<RibbonTab>().Instance.Items, tab => tab.Url == "/plugin/hello" && tab.Text == "Hello");

        var hook = Assert.Single(ChromPluginManager.GetInstance().Models.Where(m => m.GetType().FullName == "HelloPlugin.RetentionSeconds").Take(1));
        var cols = new List<TableColParam>();
        hook.UpdateResultTableColumns(null!, cols);
        // The hook's column is the one it appended to cols, and for an apex time of 1.5 its cell
        // must be 90.0.
        Assert.Equal(90.0, hook.GetResultCell(null!, new PeakStruct { apexTime = 1.5 }, cols[0].Name));

        Assert.Contains("未找到插件 nothing", ctx.Render<PelbenorPluginComponent>(p => p.Add(x => x.PluginKey, "nothing")).Markup);
    }

    [Fact]
    public void PluginLoading_SkipsBrokenAssembliesAndKeepsTheFirstOfTwoKeys()
    {
        // A.dll and B.dll are the same plugin, so both claim the key hello, while Broken.dll is
        // plain text.
        var folder = PluginsFolder("plugins-twice", "A.dll", "B.dll");
        File.WriteAllText(Path.Combine(folder, "Broken.dll"), "not an assembly");
        var before = PelbenorPluginManager.Descriptions.Count;

        PelbenorPluginManager.LoadPlugins(folder);

        // Only the two real assemblies add descriptions; the broken one is skipped and reported in
        // ERROR.log.
        Assert.Equal(before + 2, PelbenorPluginManager.Descriptions.Count);
        var second = PelbenorPluginManager.Descriptions[before + 1].GetPlugins().Single().ComponentType;
        // The key lookup keeps the earlier registration, so hello does not return the later copy's
        // component.
        Assert.NotEqual(second, PelbenorPluginManager.GetPluginByKey("hello")!.ComponentType);
        var warnings = File.ReadAllText(Path.Combine(PelteTor.Logger.Log.LogPath, DateTime.Now.ToString("yyyy-MM-dd"), "WARNING.log"));
        Assert.Contains("the key hello is taken", warnings);
        Assert.Contains("Broken.dll", File.ReadAllText(Path.Combine(PelteTor.Logger.Log.LogPath, DateTime.Now.ToString("yyyy-MM-dd"), "ERROR.log")));
    }

    [Fact]
    public void PeakFilter_CombinesCategoriesWithCustomConditions()
    {
        // An empty name marks an unidentified peak, and Propane is named but has area 0.
        PeakStruct[] peaks = [new() { name = "Methane", area = 10 }, new() { name = "Ethane", area = 2 }, new() { name = "", area = 50 }, new() { name = "Propane", area = 0 }];
        string Names(PeakFilter filter) => string.Join(",", peaks.Where(filter.GetFilters()).Select(p => p.name));

        // Both category filters leave out Propane even though it is named, while a null filter
        // keeps all four peaks.
        Assert.Equal("Methane,Ethane", Names(new PeakFilter { IdentifiedPeaks = true }));
        Assert.Equal("Methane,Ethane,", Names(new PeakFilter { IdentifiedPeaks = true, UnidentifiedPeaks = true }));
        var bigOrNamedEthane = new PeakFilter
        {
            IdentifiedPeaks = true,
            UnidentifiedPeaks = true,
            CustomConditionLogic = FilterLogic.Or,
            Filters = [new FilterKeyValueAction { FieldKey = "area", FilterAction = FilterAction.GreaterThan, FieldValue = 20.0 }, new FilterKeyValueAction { FieldKey = "name", FilterAction = FilterAction.Equal, FieldValue = "Ethane" }],
        };
        // Or joins the two custom conditions. Ethane matches by name and the unnamed peak by area
        // (50 > 20), while Methane (area 10) matches neither.
        Assert.Equal("Ethane,", Names(bigOrNamedEthane));
        Assert.Equal("Methane,Ethane,,Propane", Names(null!));
    }
}
