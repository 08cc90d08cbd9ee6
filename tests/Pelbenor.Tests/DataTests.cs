/*
 * Checks for single-package viewing and the data pages: tree listing, search and sort, upload,
 * opening a package, renaming folders, integration events, saving with calibration, loading
 * incomplete packages, e-signatures, chroma settings, the select dialog, print preview and plot
 * export. `Package` writes a two-channel package with three known peaks below Data/DataTests, and
 * every test builds its own folder there. Most tests render components in `PelbenorTestContext`
 * and reach the `IChromaService` from its services, so its `SelectedDatas` and `PlotModels` show
 * what the components did. Tests that change the `ProChromCfg` singleton restore the old values in
 * `finally`.
 */
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using OxyPlot;
using Pelbenor.Components.Core;
using Pelbenor.Components.Core.Components.Data;
using PelteTor.Chroma;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using DataPage = PelbenorWeb.App.Components.Pages.Data;

namespace Pelbenor.Tests;

public class DataTests
{
    /// <summary>
    /// A package under {root}/Data/DataTests/{folder} with two channels of three peaks (0.5, 1.0, 1.6 min).
    /// </summary>
    private static ChromDataPackage Package(string folder, string sample)
    {
        // This gives 1800 samples 0.1 s apart, about 0 to 3 min, with a 0.001 sine ripple on a
        // baseline of 1. Gaussian peaks with σ = 0.01 min sit at 0.5, 1.0 and 1.6 min with heights
        // 50, 80 and 30. A sample named "low" gets peaks 100 times smaller.
        var signal = Enumerable.Range(0, 1800).Select(i => i * 0.1 / 60).Select(t => 1 + 0.001 * Math.Sin(t * 500)
            + new[] { (0.5, 50.0), (1.0, 80.0), (1.6, 30.0) }.Sum(p => p.Item2 * Math.Exp(-Math.Pow(t - p.Item1, 2) / (2 * 0.01 * 0.01))) * (sample == "low" ? 0.01 : 1)).ToArray();
        // Both channels carry the identical signal.
        return ChromDataPackage.Create($"{TestRoot.Path}/Data/DataTests/{folder}/{sample}.data", sample, "M1", "op", DateTime.Now, new(),
            [("FID1", "pA", 0.1, signal), ("FID2", "pA", 0.1, signal)]);
    }

    [Fact]
    public void Tree_ListsSearchesAndSortsDataFolders()
    {
        Package("sort", "b_first");
        // The pause makes the two creation times differ. The names run opposite to creation order,
        // so the name sort and the time sort disagree.
        Thread.Sleep(20);
        Package("sort", "a_second");
        Package("search/deep", "needle");
        Package("multi/x", "qq1");
        Package("multi/x/qq2", "in");
        Package("multi/y/z", "qq3");
        Package("multi/y", "qq4");
        var cfg = ProChromCfg.GetInstance().UsrCfg;
        // The sort settings are saved here to be put back in `finally`.
        var (type, desc) = (cfg.SortType, cfg.SortDesc);
        try
        {
            string[] Names(DataSortType sort, bool descending)
            {
                (cfg.SortType, cfg.SortDesc) = (sort, descending);
                return $"{TestRoot.Path}/Data/DataTests/sort".GetDataTreeViewItems(true, true).Select(i => i.Text).ToArray();
            }
            // Both entries share the .data extension, so this order comes from the names: a_second
            // before b_first.
            Assert.Equal(["a_second", "b_first"], Names(DataSortType.FileExtension, false));
            Assert.Equal(["b_first", "a_second"], Names(DataSortType.FileExtension, true));
            // By creation time ascending, b_first comes first because it was made 20 ms earlier.
            Assert.Equal(["b_first", "a_second"], Names(DataSortType.CreationTime, false));
            Assert.Equal(["a_second", "b_first"], Names(DataSortType.CreationTime, true));
            // By name, qq2 comes after qq1 has listed it, and qq4 after qq3 has built its folder y.
            (cfg.SortType, cfg.SortDesc) = (DataSortType.FileExtension, false);
            // Every "qq" match lies under multi, so the result is a single top node. qq2 matches
            // as a folder that holds the package "in".
            var multi = Assert.Single(DataTreeExtensions.GetSearchedTreeViewItems($"{TestRoot.Path}/Data/DataTests", "qq"));
            // The order of x's children is not fixed by the test, so it is sorted before
            // comparing.
            Assert.Equal(["qq1", "qq2"], multi.Items.Single(i => i.Text == "x").Items.Select(i => i.Text).Order());
            Assert.Contains(multi.Items.Single(i => i.Text == "y").Items, i => i.Text == "qq4");
        }
        finally
        {
            (cfg.SortType, cfg.SortDesc) = (type, desc);
        }
        // A match deep down comes with its folders, expanded.
        var found = DataTreeExtensions.GetSearchedTreeViewItems($"{TestRoot.Path}/Data/DataTests", "needle");
        // needle sits under search/deep, so the top node is "search", expanded, with "deep" and
        // then "needle" below it.
        var search = Assert.Single(found);
        Assert.Equal("search", search.Text);
        Assert.True(search.IsExpand);
        Assert.Equal("needle", search.Items.Single().Items.Single().Text);
    }

    [Fact]
    public void Tree_ShowsWhatTheUploadCallbackAdded()
    {
        using var ctx = new PelbenorTestContext();
        // The tree renders this list, and the callback appends to it after awaiting.
        List<TreeViewItem<string>> items = [];
        var cut = ctx.Render<PelbenorTree>(p => p.Add(x => x.Items, items).Add(x => x.OnFileUpload, async e =>
        {
            // The yield makes the callback finish asynchronously, so the markup must update after
            // the await.
            await Task.Yield();
            items.Add(new TreeViewItem<string>(e.File.Name) { Text = e.File.Name });
        }));
        cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromText("x", "uploaded.txt"));
        cut.WaitForAssertion(() => Assert.Contains("uploaded.txt", cut.Markup));
    }

    [Fact]
    public void Page_OpensClickedPackageWithOnePlotPerChannel()
    {
        var data = Package("page", "opened");
        using var ctx = new PelbenorTestContext();
        var chroma = ctx.Services.GetRequiredService<IChromaService>();
        var cut = ctx.Render<DataPage>();
        cut.FindAll(".tree-node").First(n => n.TextContent.Contains("DataTests")).Click();
        cut.WaitForAssertion(() => cut.FindAll(".tree-node").First(n => n.TextContent.Contains("page")).Click());
        cut.WaitForAssertion(() => cut.FindAll(".tree-node").First(n => n.TextContent.Contains("opened")).Click());
        // Only one channel element is rendered, while plot models exist for both channels.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".pelbenor-plot-channel")));
        Assert.Equal(data.ChromInfo.RawPath, Assert.Single(chroma.SelectedDatas).ChromInfo.RawPath);
        Assert.Equal(2, chroma.PlotModels.Count);
        // There are three annotations, matching the three peaks of the first channel.
        Assert.Equal(3, chroma.PlotModels[0].Annotations.Count);
        Assert.Contains("FID2", cut.Markup);
    }

    [Fact]
    public async Task Page_RenamesTheFolderFromTheTree()
    {
        Directory.CreateDirectory($"{TestRoot.Path}/Data/RenameMe");
        Directory.CreateDirectory($"{TestRoot.Path}/Data/Taken");
        using var ctx = new PelbenorTestContext();
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<DataPage>());
        var tree = cut.FindComponent<PelbenorTree>();
        // The rename is started by the folder's index in the flattened tree.
        await cut.InvokeAsync(() => tree.Instance.TriggerRename(tree.Instance.Items.ToFlat().FindIndex(i => i.Text == "RenameMe")));
        // "Taken" already exists, so the dialog must come up a second time, and "Renamed" is
        // entered there.
        foreach (var name in new[] { "Taken", "Renamed" })
        {
            cut.WaitForElement(".modal-body input").Change(name);
            cut.Find(".modal-footer .btn-primary").Click();
        }
        // The rename completes asynchronously, so the check retries.
        TestRoot.Eventually(() => Assert.True(Directory.Exists($"{TestRoot.Path}/Data/Renamed")));
        Assert.True(Directory.Exists($"{TestRoot.Path}/Data/Taken"));
        cut.WaitForAssertion(() => Assert.Contains(tree.Instance.Items, i => i.Text == "Renamed"));
    }

    [Fact]
    public void Toolbar_IntegratesWithTheChangedEvents()
    {
        var data = Package("integ", "events");
        using var ctx = new PelbenorTestContext();
        var chroma = ctx.Services.GetRequiredService<IChromaService>();
        var cut = ctx.Render<PelbenorChromaView>(p => p.Add(x => x.DataSource, data).Add(x => x.ChromaService, chroma));
        // All three peaks are found before any event is added.
        Assert.Equal(3, data.Channels[0].Results.List.Count);
        // Integration off from 0.8 min drops the two later peaks; a minimum height drops all.
        data.Channels[0].Events.List.Add(new IntegEvent { Name = nameof(IntegEventID.IntegrationOff), Value = "True", Type = typeof(bool).ToString(), Time = 0.8 });
        // A minimum height of 1000 exceeds every peak, whose tallest is about 81, so channel 1
        // ends up with none.
        data.Channels[1].Events.List.Find(e => e.Name == nameof(IntegEventID.MinHeight))!.Value = "1000";
        // Toolbar button 1 re-integrates, after which the first plot keeps one annotation.
        cut.FindAll(".pelbenor-chroma-toolbar button")[1].Click();
        Assert.Equal(0.5, Assert.Single(data.Channels[0].Results.List).apexTime, 2);
        Assert.Empty(data.Channels[1].Results.List);
        Assert.Single(chroma.PlotModels[0].Annotations);
    }

    [Fact]
    public void Toolbar_SaveMakesThePackageItsOwnCalibrationSourceAndStoresItsResults()
    {
        var data = Package("save", "histsave");
        var chan = data.Channels[0];
        // The calibration uses half the measured area of the 1.0 min peak at 10 ppm. The measured
        // peak therefore reads 2 × 10 = 20 ppm, the value the history view shows below.
        chan.Calibs.List.Add(new PeakStruct { name = "Benzene", apexTime = 1.0, area = chan.Results.List[1].area / 2, rawCon = 10, level = 1, unit = "ppm", unitFactor = 1 });
        using var ctx = new PelbenorTestContext();
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorChromaView>(v => v.Add(x => x.DataSource, data).Add(x => x.ChromaService, ctx.Services.GetRequiredService<IChromaService>())));
        // Toolbar button 2 saves, and its completion is signalled by a toast.
        cut.FindAll(".pelbenor-chroma-toolbar button")[2].Click();
        cut.WaitForAssertion(() => cut.Find(".toast"));
        // The calibration source is stored as the package's path with the root path removed.
        Assert.Equal(data.ChromInfo.RawPath.Replace(mConfig.GetRootPath(), ""), ChromDataPackage.Load(data.ChromInfo.RawPath)!.ChromInfo.CalibSource);
        // History looks up the sample by name within an hour either side of now.
        var history = ctx.Render<PelbenorData>(p => p.Add(x => x.Value, new HistoryDataParam { Sample = "histsave", BeginTime = DateTime.Now.AddHours(-1), EndTime = DateTime.Now.AddHours(1) }));
        history.WaitForAssertion(() => Assert.Equal("20.000ppm", history.Find(".pelbenor-unit").ParentElement!.TextContent));
    }

    [Fact]
    public void IntegralEvent_ShowsTheSavedEventsByTheirLocaleText()
    {
        var path = Package("integ", "saved").ChromInfo.RawPath;
        using var ctx = new PelbenorTestContext();
        // The table lays out for the browser's width before it shows rows.
        ctx.JSInterop.SetupModule(_ => true).Setup<BreakPoint>("getResponsive", _ => true).SetResult(BreakPoint.ExtraExtraLarge);
        var cut = ctx.Render<PelbenorIntegralEvent>(p => p.Add(x => x.DataSource, ChromDataPackage.Load(path)!.Channels[0]));
        // The six default events appear in this order by their English text.
        cut.WaitForAssertion(() => Assert.Equal(["Peak width", "Slope sensitivity", "Minimum area", "Minimum height", "Integration off", "Dead time"],
            cut.FindAll(".select input").Select(i => i.GetAttribute("value"))));
    }

    [Fact]
    public void Load_KeepsChannelsWhoseFilesAreMissing()
    {
        var data = Package("missing", "part");
        var path = data.ChromInfo.RawPath;
        // channel1 is the second channel, and both of its files are removed.
        File.Delete($"{path}/channel1.json");
        File.Delete($"{path}/channel1.signal.json");
        // The path is given with a trailing "/".
        var loaded = new PelbenorChroma().GetDataPackageFromPath(path + "/")!;
        Assert.Equal(2, loaded.Channels.Count);
        // Channel 0 loads whole, while channel 1 is kept but empty.
        Assert.Equal(3, loaded.Channels[0].Results.List.Count);
        Assert.Empty(loaded.Channels[1].Signal);
        Assert.Empty(loaded.Channels[1].Results.List);
        File.Delete($"{path}/info.json");
        // Without info.json there is no package, and `Load` returns null.
        Assert.Null(ChromDataPackage.Load(path));
    }

    [Fact]
    public void Signature_IsOfferedUntilTheCurrentUserSigned()
    {
        var data = Package("sign", "signed");
        using var ctx = new PelbenorTestContext();
        var user = ctx.Services.GetRequiredService<IAppContext>().UserName;
        ESignature? signature = null;
        // The callback only captures the signature it receives.
        var dialog = ctx.Render<PelbenorSignuatureDialog>(p => p.Add(x => x.SignCallback, s => { signature = s; return Task.CompletedTask; }));
        // Submitting without a password does not call back.
        dialog.Find("form").Submit();
        Assert.Null(signature);
        dialog.Find("input[type=password]").Change("secret");
        dialog.Find("form").Submit();
        // With a password entered, the signature carries the context's user name.
        dialog.WaitForAssertion(() => Assert.Equal(user, signature?.SignedBy));

        data.ChromInfo.ESignatures = null;
        // A null list and an empty list both offer the sign button.
        Assert.Single(ctx.Render<PelbenorSignuature>(p => p.Add(x => x.DataSource, data)).FindAll("button"));
        data.ChromInfo.ESignatures = [];
        var cut = ctx.Render<PelbenorSignuature>(p => p.Add(x => x.DataSource, data));
        Assert.Single(cut.FindAll("button"));
        data.ChromInfo.ESignatures!.Add(signature!);
        data.Save();
        // This reloads from disk, so the saved signature is what hides the button.
        cut = ctx.Render<PelbenorSignuature>(p => p.Add(x => x.DataSource, ChromDataPackage.Load(data.ChromInfo.RawPath)));
        Assert.Empty(cut.FindAll("button"));
        Assert.Contains(user, cut.Markup);
    }

    [Fact]
    public void ChromaConfig_SavesTheSettings()
    {
        using var ctx = new PelbenorTestContext();
        var saved = false;
        var cfg = ProChromCfg.GetInstance().UsrCfg;
        var maxCount = cfg.MultiMaxCount;
        try
        {
            var cut = ctx.Render<PelbenorChromaConfig>(p => p.Add(x => x.OnSaveConfig, () => { saved = true; return Task.CompletedTask; }));
            // Editing the field leaves the singleton unchanged until the form is saved.
            cut.Find(".data-max-count input").Change((maxCount + 1).ToString());
            Assert.Equal(maxCount, cfg.MultiMaxCount);
            // Footer button 1 saves: it calls `OnSaveConfig` and writes the user settings file
            // with the new count.
            cut.FindAll(".form-footer button")[1].Click();
            Assert.True(saved);
            Assert.Contains($"\"MultiMaxCount\": {maxCount + 1}", File.ReadAllText($"{TestRoot.Path}/UsrCfg/ProChromUsrCfg.json"));
        }
        finally
        {
            // This restores the in-memory value other tests read.
            cfg.MultiMaxCount = maxCount;
        }
    }

    [Fact]
    public void SelectDialog_PreviewsTheClickedPackage()
    {
        var data = Package("select", "preview");
        var one = Package("select", "single");
        // The second entry is dropped and saved, so "single" has one channel.
        one.ChromInfo.List.RemoveAt(1);
        one.Save();
        using var ctx = new PelbenorTestContext();
        (string Path, int Channel) chosen = default;
        var cut = ctx.Render<PelbenorChromaSelectDataDialog>(p => p.Add(x => x.Callback, (path, channel) => { chosen = (path, channel); return Task.CompletedTask; }));
        // No preview is shown before a package is clicked.
        Assert.Empty(cut.FindAll(".plot-view"));
        cut.FindAll(".tree-node").First(n => n.TextContent.Contains("DataTests")).Click();
        cut.WaitForAssertion(() => cut.FindAll(".tree-node").First(n => n.TextContent.Contains("select")).Click());
        cut.WaitForAssertion(() => cut.FindAll(".tree-node").First(n => n.TextContent.Contains("preview")).Click());
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".plot-view .pelbenor-plot-channel")));
        cut.Find(".form-footer button").Click();
        // The callback receives the path with a trailing "/" and the chosen channel.
        Assert.Equal((data.ChromInfo.RawPath + "/", 0), chosen);
        // After the second channel, a file with one channel opens at its first.
        cut.FindAll(".pelbenor-chroma-select-dialog-plot .dropdown-item")[1].Click();
        cut.FindAll(".tree-node").First(n => n.TextContent.Contains("single")).Click();
        cut.Find(".form-footer button").Click();
        Assert.Equal((one.ChromInfo.RawPath + "/", 0), chosen);
    }

    [Fact]
    public void PrintPreview_ShowsTheReportPage()
    {
        var data = Package("print", "report");
        using var ctx = new PelbenorTestContext();
        // The settings the app starts with, or those other tests saved, with header and footer heights set.
        var path = mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml";
        // The settings are read from the user copy if present, otherwise from the app's Config
        // folder.
        var set = mConfig.XmlRead<ViewState>(File.Exists(path) ? path : AppContext.BaseDirectory + "/Config/ViewReportSet.xml");
        (set.BindList.Find(i => i.ctrlname == "numHeaderHeight")!.mString, set.BindList.Find(i => i.ctrlname == "numFooterHeight")!.mString) = ("30", "20");
        mConfig.XmlWrite(path, set);
        // Each report is written below this temporary web root. `Shown` reads it back by joining
        // the root with the iframe's src.
        var web = new WebEnvironment { WebRootPath = Directory.CreateTempSubdirectory("pelbenor-web-").FullName };
        ctx.Services.AddSingleton<IWebHostEnvironment>(web);
        IRenderedComponent<ChromaReportView> View(ChromDataPackage package) =>
            ctx.Render<ChromaReportView>(p => p.Add(x => x.DataSource, package).Add(x => x.ChromaService, ctx.Services.GetRequiredService<IChromaService>()));
        string Shown(IRenderedComponent<ChromaReportView> view)
        {
            var src = "";
            view.WaitForAssertion(() => src = view.Find("iframe").GetAttribute("src")!);
            return File.ReadAllText(web.WebRootPath + src);
        }
        var cut = View(data);
        var html = Shown(cut);
        Assert.Contains("<title>report</title>", html);
        Assert.Contains("<svg", html);
        Assert.Contains(".header{height:30mm}.footer{height:20mm}", html);
        // A second view open at the same time keeps to its own report.
        Assert.Contains("<title>second</title>", Shown(View(Package("print", "second"))));
        // The first view still shows its own report after the second one was made.
        Assert.Contains("<title>report</title>", Shown(cut));

        // A failure that throws (here the report folder can't be made) is told.
        web.WebRootPath = Directory.CreateTempSubdirectory("pelbenor-web-").FullName;
        // A file named "report" at the new root blocks the report folder. The view is rendered
        // inside a root so the resulting error can show as a toast.
        File.WriteAllText(web.WebRootPath + "/report", "");
        var root = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<ChromaReportView>(v => v.Add(x => x.DataSource, data).Add(x => x.ChromaService, ctx.Services.GetRequiredService<IChromaService>())));
        root.WaitForAssertion(() => root.Find(".toast"));
    }

    [Fact]
    public async Task ExportPlot_DownloadsEachFormatFromTheReportFolder()
    {
        var data = Package("export", "plot");
        using var ctx = new PelbenorTestContext();
        var chroma = ctx.Services.GetRequiredService<IChromaService>();
        // This fills the service's `PlotModels` from the package, which `ExportPlot` then uses.
        chroma.UpdatePlotModels(data);
        ctx.Render<BootstrapBlazorRoot>();
        var download = ctx.Services.GetRequiredService<DownloadService>();
        // Enum order gives the svg, png, csv and txt order asserted below.
        foreach (var format in Enum.GetValues<PlotExportFormat>())
        {
            await chroma.PlotModels[0].ExportPlot("dataexport", format, download);
        }
        Assert.Equal(["dataexport.svg", "dataexport.png", "dataexport.csv", "dataexport.txt"],
            ctx.JSInterop.Invocations["downloadFileFromStream"].Select(i => i.Arguments[0]));
        // None of the exported files remain in the Report folder.
        Assert.Empty(Directory.GetFiles($"{TestRoot.Path}/Report", "dataexport.*"));
    }

    /// <summary>
    /// A minimal host environment whose `WebRootPath` is settable, so the print test can switch
    /// roots on the same registered instance.
    /// </summary>
    private class WebEnvironment : IWebHostEnvironment
    {
        public string WebRootPath { get; set; } = "";
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string ContentRootPath { get; set; } = "";
        public string EnvironmentName { get; set; } = "Production";
    }
}
