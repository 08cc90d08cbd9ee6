/*
 * Checks comparing several chromatography packages at once and the batch work built on that
 * comparison. Covered areas are overlay plots and statistics, the limit on checked files,
 * processing targets against a calibrated source, multi-level calibration, stopping a batch,
 * retention-time alignment, delete backups, and copying or moving packages. Every test builds its
 * own synthetic packages with `Package` under one shared data folder. Calibration runs on the
 * `ProCalib` singleton in the background, so tests start it and then poll it through
 * `WaitForCalib`. Tests that change the shared `ProChromCfg` user settings put the old values back
 * in `finally`.
 */
using System.Data;
using System.Globalization;
using BootstrapBlazor.Components;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using OxyPlot.Blazor;
using Pelbenor.Components.Core;
using PelteTor.Chroma;
using PelteTor.Chroma.Models;
using PelteTor.DataDef;

namespace Pelbenor.Tests;

public class CompareTests
{
    /// <summary>
    /// Packages must sit below Data/CompareTests, because the tree-driven tests open the node text
    /// "CompareTests" and then the subfolder.
    /// </summary>
    private static string Folder(string folder) => $"{TestRoot.Path}/Data/CompareTests/{folder}";

    /// <summary>
    /// A one-channel package with peaks of the given heights at rts (0 height: no peak); when con
    /// is set, its peaks at 1, 2 and 3 min are calibrated as A, B and C of that concentration.
    /// </summary>
    private static ChromDataPackage Package(string folder, string name, double[] heights, double[]? rts = null, double con = 0)
    {
        // `heights` is indexed by the position in `rts`, so it needs at least as many entries as
        // `rts` has.
        rts ??= [1.0, 2.0, 3.0];
        // This gives 2400 samples 0.1 s apart, converted to minutes, so 0 to about 4 min. Each
        // peak is a Gaussian on a baseline of 1 with 2σ² = 2e-4, so σ = 0.01 min. With heights
        // [50, 80, 30], the signal at t = 2.0 is about 81. A height of 0 adds nothing, so no peak
        // forms there.
        var signal = Enumerable.Range(0, 2400).Select(i => i * 0.1 / 60)
            .Select(t => 1 + rts.Select((rt, k) => heights[k] * Math.Exp(-Math.Pow(t - rt, 2) / 2e-4)).Sum()).ToArray();
        // One channel "FID1" in pA, with the same 0.1 s step as the signal. The lookup below
        // searches `Results` right after `Create`, so it relies on peaks being present at this
        // point.
        var data = ChromDataPackage.Create($"{Folder(folder)}/{name}.data", name, "M1", "op", DateTime.Now, new(), [("FID1", "pA", 0.1, signal)]);
        if (con > 0)
        {
            var chan = data.Channels[0];
            string[] names = ["A", "B", "C"];
            for (int k = 0; k < 3; k++)
            {
                // This matches the found peak whose apex lies within 0.02 min of k+1 min. When
                // that height was 0 no peak matches, and that name gets no calibration entry; for
                // example, v3 and s3 have no B.
                var peak = chan.Results.List.Find(p => Math.Abs(p.apexTime - k - 1) < 0.02);
                // The stored area is the measured one, so a file processed against this
                // calibration reads back concentration `con` for a peak of the same size. The 0.06
                // min RToffset is the window the alignment test below depends on.
                if (peak != null) chan.Calibs.List.Add(new PeakStruct { name = names[k], apexTime = k + 1, area = peak.area, rawCon = con, RToffset = 0.06 });
            }
            // `Save` runs after `Calibrate` so that later `Load` calls, and the background
            // calibration reading from disk, see the named peaks.
            data.Calibrate();
            data.Save();
        }
        return data;
    }

    /// <summary>
    /// This polls the singleton every 20 ms until it stops processing or 30 s pass. It returns the
    /// last info either way, so callers assert on its `Msg.ID` and `Result`.
    /// </summary>
    private static ProcessInfo WaitForCalib()
    {
        var end = DateTime.Now.AddSeconds(30);
        ProcessInfo info;
        while ((info = ProCalib.GetInstance().GetCalibDatasInfo()).IsProcessing && DateTime.Now < end) Thread.Sleep(20);
        return info;
    }

    /// <summary>
    /// The package is reloaded from disk so the result reflects what the background work saved.
    /// Peaks left unnamed show up as "".
    /// </summary>
    private static string[] Names(string path) => ChromDataPackage.Load(path)!.Channels[0].Results.List.Where(p => p.area > 0).Select(p => p.name).ToArray();

    /// <summary>
    /// The processing drawer with a source, its tree opened at the folder and the targets checked.
    /// </summary>
    private static IRenderedComponent<PelbenorDataProccess> Drawer(BunitContext ctx, string folder, ChromDataPackage source, params ChromDataPackage[] targets)
    {
        // The source reaches the drawer as the selected tree item, by its raw path.
        var cut = ctx.Render<PelbenorDataProccess>(p => p.Add(x => x.IsOpen, true).Add(x => x.SelectedItem, new TreeViewItem<string>(source.ChromInfo.RawPath)));
        // This matches a tree row by its exact node text.
        IElement Row(string text) => cut.FindAll(".tree-content-body").First(n => n.QuerySelector(".tree-node-text")?.TextContent == text);
        Row("CompareTests").QuerySelector(".tree-node")!.Click();
        // The retry repeats the click until the child rows have loaded.
        cut.WaitForAssertion(() => Row(folder).QuerySelector(".tree-node")!.Click());
        foreach (var target in targets)
        {
            // Targets are checked by their sample name, which is the package name given to
            // `Package`.
            cut.WaitForAssertion(() => Row(target.ChromInfo.Sample!).QuerySelector("input[type=checkbox]")!.Click());
        }
        return cut;
    }

    [Fact]
    public void MultiView_ShowsOverlayStatisticsAndPeakDrawer()
    {
        // The three files have close areas for A and C, while v3 lacks B.
        var datas = new[] { Package("view", "v1", [50, 80, 30], con: 10), Package("view", "v2", [55, 78, 33], con: 10), Package("view", "v3", [52, 0, 31], con: 10) };
        using var ctx = new PelbenorTestContext();
        // the tables render as tables (not cards) only on a wide screen
        ctx.JSInterop.SetupModule(_ => true).Setup<BreakPoint>("getResponsive", _ => true).SetResult(BreakPoint.ExtraExtraLarge);
        var chroma = ctx.Services.GetRequiredService<IChromaService>();
        chroma.SelectedDatas.AddRange(datas);
        var cut = ctx.Render<PelbenorChromaMultiView>(p => p.Add(x => x.DataSource, datas[0]).Add(x => x.ChromaService, chroma));
        // There is one series per selected package.
        Assert.Equal(3, cut.FindComponent<BlazorPlotView>().Instance.Model!.Series.Count);

        // The second tab holds the multi-file report, with one row per component A, B and C.
        cut.FindAll(".tabs-item")[1].Click();
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll(".pelbenor-multi-report tbody tr").Count));
        // Row 1 is component B, so the drawer opens titled "B".
        cut.FindAll(".pelbenor-multi-report tbody tr")[1].Click();
        var drawer = cut.FindComponent<PelbenorChannelMultiReportDrawer>();
        Assert.True(drawer.Instance.IsOpen);
        Assert.Equal("B", drawer.Find(".drawer-header-title").TextContent);
        // a row per file, then the mean and the RSD
        Assert.Equal(5, drawer.FindAll("tbody tr").Count);
    }

    [Fact]
    public async Task Page_ComparesAtMostTheSetNumberOfCheckedFiles()
    {
        // The toast text below is matched in English.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        string[] names = ["max1", "max2", "max3"];
        foreach (var name in names) Package("max", name, [50, 80, 30]);
        var cfg = ProChromCfg.GetInstance().UsrCfg;
        var max = cfg.MultiMaxCount;
        // Three files are checked against a limit of 2. The setting lives in a shared singleton,
        // hence the restore in `finally`.
        cfg.MultiMaxCount = 2;
        try
        {
            await using var ctx = new PelbenorTestContext();
            ctx.SetRendererInfo(new RendererInfo("Server", true));
            var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorWeb.App.Components.Pages.Compare>());
            IElement Row(string text) => cut.FindAll(".tree-content-body").First(n => n.QuerySelector(".tree-node-text")?.TextContent == text);
            Row("CompareTests").QuerySelector(".tree-node")!.Click();
            cut.WaitForAssertion(() => Row("max").QuerySelector(".tree-node")!.Click());
            foreach (var name in names) cut.WaitForAssertion(() => Row(name).QuerySelector("input[type=checkbox]")!.Click());
            // The third check raises the warning, and only two packages stay selected.
            cut.WaitForAssertion(() => Assert.Contains("Only the first 2 checked data files are compared", cut.Find(".toast").TextContent));
            Assert.Equal(2, ctx.Services.GetRequiredService<IChromaService>().SelectedDatas.Count);
        }
        finally
        {
            cfg.MultiMaxCount = max;
        }
    }

    [Fact]
    public void Statistics_LeaveOutFilesMissingAPeak()
    {
        var chroma = new PelbenorChroma();
        // B has heights 80, 40 and 0, so s3 has no B.
        chroma.SelectedDatas.AddRange([Package("stats", "s1", [50, 80, 30], con: 10), Package("stats", "s2", [50, 40, 30], con: 10), Package("stats", "s3", [50, 0, 30], con: 10)]);
        // The report for channel 0 names its area columns "index:sample".
        var rows = chroma.GetMultiChromaReport("CompareTests", 0).Items.Rows.Cast<DataRow>().ToList();
        Assert.Equal(["A", "B", "C"], rows.Select(r => r[0]));
        var b = rows[1];
        Assert.Equal(DBNull.Value, b["3:s3"]);
        // Equal widths make areas proportional to heights, so B's mean comes from s1 and s2 only.
        // Their RSD clears 40% only with the sample standard deviation: 28.3 / 60 ≈ 47%, where the
        // population form would give 33%.
        Assert.Equal(((double)b["1:s1"] + (double)b["2:s2"]) / 2, (double)b["Area Mean"], 3);
        Assert.True((double)b["Area RSD(%)"] > 40);

        // Column 2 of the single-peak report holds the area: it is empty for s3, and the Mean row
        // repeats the report mean.
        var peak = chroma.GetSinglePeakReport("CompareTests", 0, "B").Items.Rows.Cast<DataRow>().ToList();
        Assert.Equal(["s1", "s2", "s3", "Mean", "RSD(%)"], peak.Select(r => r[0]));
        Assert.Equal(DBNull.Value, peak[2][2]);
        Assert.Equal((double)b["Area Mean"], (double)peak[3][2], 3);
    }

    [Fact]
    public async Task Drawer_ProcessesCheckedTargetsWithTheSource()
    {
        // Only the source is calibrated. The uncalibrated targets have peaks at the same times, so
        // processing should name them A, B and C.
        var source = Package("process", "source", [50, 80, 30], con: 10);
        var targets = new[] { Package("process", "t1", [40, 60, 20]), Package("process", "t2", [45, 70, 25]) };
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        // the audited button leaves a service that is only disposed asynchronously
        await using var ctx = new PelbenorTestContext();
        var root = ctx.Render<BootstrapBlazorRoot>();
        var cut = Drawer(ctx, "process", source, targets);
        // The finish message is rendered in the root's toast, not in the drawer.
        cut.FindAll("button").First(b => b.TextContent.Contains("Start processing")).Click();
        root.WaitForAssertion(() => Assert.Contains("Finished: 2 data files", root.Markup));
        Assert.All(targets, t => Assert.Equal(["A", "B", "C"], Names(t.ChromInfo.RawPath)));
    }

    [Fact]
    public void Calib_MakesALevelOfEachFile()
    {
        // std2 and std3 have double and triple heights with concentrations 20 and 30. Area per
        // concentration stays constant, so each curve is linear.
        var source = Package("levels", "std1", [50, 80, 30], con: 10);
        var files = new[] { source, Package("levels", "std2", [100, 160, 60], con: 20), Package("levels", "std3", [150, 240, 90], con: 30) };
        // This takes every file path, the source path and channel 0. It only starts the work;
        // completion is awaited below.
        Assert.True(ProCalib.GetInstance().CalcMultiLevelCalib(files.Select(f => f.ChromInfo.RawPath).ToList(), source.ChromInfo.RawPath, 0, false, false).Result);
        Assert.Equal("CalibFinished", WaitForCalib().Msg.ID);
        var calibs = ChromDataPackage.Load(source.ChromInfo.RawPath)!.Channels[0].Calibs;
        // each file's level takes the file's own concentration
        Assert.Equal([10.0, 20.0, 30.0], calibs.List.Where(p => p.name == "A").OrderBy(p => p.level).Select(p => p.rawCon));
        // There is one curve per component, with three levels each.
        Assert.Equal(3, calibs.Curve.Count);
        Assert.All(calibs.Curve, c => Assert.True(c.R2 > 0.999));
    }

    [Fact]
    public void Calib_StopsARunningBatchAndRefusesASecond()
    {
        var source = Package("stop", "source", [50, 80, 30], con: 10);
        // Thirty targets keep the batch running long enough for the second start and the stop to
        // arrive while it is busy.
        var targets = Enumerable.Range(0, 30).Select(i => Package("stop", $"t{i}", [40, 60, 20]).ChromInfo.RawPath).ToList();
        var calib = ProCalib.GetInstance();
        var cfg = ProChromCfg.GetInstance().UsrCfg;
        Assert.True(calib.StartCalibDatas(source.ChromInfo.RawPath, targets, cfg, AlignAlgorithm.None, false, false).Result);
        // A second start while running is refused with "CalibBusy".
        Assert.Equal("CalibBusy", calib.StartCalibDatas(source.ChromInfo.RawPath, targets, cfg, AlignAlgorithm.None, false, false).Msg.ID);
        Assert.Equal("CalibStopping", calib.StopCalibDatas().Msg.ID);
        var info = WaitForCalib();
        Assert.Equal("CalibStopped", info.Msg.ID);
        Assert.False(info.Result);
        // At least one target was never reached, so it still has only unnamed peaks.
        Assert.Contains(targets, t => Names(t).All(n => n == ""));
        // A folder given as the only target yields "NoTargetData".
        Assert.Equal("NoTargetData", calib.StartCalibDatas(source.ChromInfo.RawPath, [Folder("stop")], cfg, AlignAlgorithm.None, false, false).Msg.ID);
    }

    [Fact]
    public void Align_MovesRetentionTimesOntoShiftedPeaks()
    {
        var source = Package("align", "source", [50, 80, 30], con: 10);
        // stretched and offset: 1.0, 2.1 and 3.2 min
        var target = Package("align", "target", [50, 80, 30], [1.0, 2.1, 3.2]).ChromInfo.RawPath;
        var cfg = ProChromCfg.GetInstance().UsrCfg;
        string[] Run(AlignAlgorithm align)
        {
            Assert.True(ProCalib.GetInstance().StartCalibDatas(source.ChromInfo.RawPath, [target], cfg, align, false, false).Result);
            Assert.True(WaitForCalib().Result);
            return Names(target);
        }
        Assert.Equal(["A", "", ""], Run(AlignAlgorithm.None));
        // `Shift` brings B within the window but not C. `Linear`, which can both stretch and
        // offset, matches all three.
        Assert.Equal(["A", "B", ""], Run(AlignAlgorithm.Shift));
        Assert.Equal(["A", "B", "C"], Run(AlignAlgorithm.Linear));
    }

    [Fact]
    public void Delete_BacksUpIntoTheNewestFiveDayFolders()
    {
        var data = Package("delete", "gone", [50, 80, 30]);
        // Backups go to a sibling of the test root with "_Delete" appended, with one subfolder per
        // day.
        var backups = $"{Path.GetDirectoryName(TestRoot.Path)}/{Path.GetFileName(TestRoot.Path)}_Delete";
        // Six old day folders exist beforehand.
        string[] old = ["20200101", "20200102", "20200103", "20200104", "20200105", "20200106"];
        foreach (var day in old) Directory.CreateDirectory($"{backups}/{day}");
        var today = DateTime.Now.ToString("yyyyMMdd");

        Assert.True(new PelbenorChroma().DeleteChromData(data.ChromInfo).Result);
        Assert.False(Directory.Exists(data.ChromInfo.RawPath));
        // The backup keeps the package's path relative to the test root under today's folder.
        Assert.True(File.Exists(data.ChromInfo.RawPath.Replace(TestRoot.Path, $"{backups}/{today}") + "/info.json"));
        // After the delete, today plus the newest four old folders remain, five in all. 20200101
        // and 20200102 are removed, and the listing is compared newest first.
        Assert.Equal([today, .. old[^4..].Reverse()], Directory.GetDirectories(backups).Select(Path.GetFileName).OrderDescending());
    }

    [Fact]
    public void MoveDatas_CopiesOrMovesBelowTheTargetFolder()
    {
        var datas = new[] { Package("move/from", "m1", [50, 80, 30]), Package("move/from/sub", "m2", [50, 80, 30]) };
        var paths = datas.Select(d => d.ChromInfo.RawPath).ToList();
        // The target is given relative to the root. By default the packages are copied and their
        // layout below the common folder is kept, so m2 lands in sub/ and the sources remain.
        Assert.True(PelbenorDataProccess.MoveDatasToPath(paths, "Data/CompareTests/move/copy").Result);
        Assert.True(File.Exists($"{Folder("move/copy")}/m1.data/info.json"));
        Assert.True(File.Exists($"{Folder("move/copy")}/sub/m2.data/info.json"));
        Assert.All(paths, p => Assert.True(Directory.Exists(p)));
        // A single folder keeps its name below the target.
        Assert.True(PelbenorDataProccess.MoveDatasToPath([Folder("move/from/sub")], "Data/CompareTests/move/one").Result);
        Assert.True(File.Exists($"{Folder("move/one")}/sub/m2.data/info.json"));

        // Passing `false` moves the packages, so the sources are gone afterwards.
        Assert.True(PelbenorDataProccess.MoveDatasToPath(paths, "Data/CompareTests/move/to", false).Result);
        Assert.True(File.Exists($"{Folder("move/to")}/sub/m2.data/info.json"));
        Assert.All(paths, p => Assert.False(Directory.Exists(p)));
    }
}
