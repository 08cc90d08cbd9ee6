/*
 * Exercises the history screens against runs that Run saves to the database. It covers the paged
 * result table, the links from a run's inject time, the result dialog's set-default and delete
 * actions, the concentration trend with its range and RSD, and the real-time plot fed by
 * SignalSource. Each test uses its own sample name and day, so runs saved by other tests fall
 * outside its query. The concentrations the table and trend show come from the calibration Run
 * attaches, so every expected number follows from the amount passed to Run.
 */
using System.Globalization;
using System.Reflection;
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Blazor;
using OxyPlot.Series;
using Pelbenor.Components.Core;
using PelteTor.DataDef;
using PelteTor.Modules;
using HistoryPage = PelbenorWeb.App.Components.Pages.History;

namespace Pelbenor.Tests;

public class HistoryTests
{
    /// <summary>
    /// A saved run with one peak at 1 min; with a compound, quantified as amount × 10 ppm.
    /// </summary>
    private static ChromDataPackage Run(string sample, DateTime time, double amount, string? compound = "Benzene")
    {
        // t runs in minutes from 0 to just under 2. On a baseline of 1, a Gaussian of height
        // amount × 50 peaks at t = 1, so the peak area grows in proportion to amount.
        var signal = Enumerable.Range(0, 1200).Select(i => i * 0.1 / 60).Select(t => 1 + amount * 50 * Math.Exp(-Math.Pow(t - 1, 2) / 2e-4)).ToArray();
        // The file name holds the sample and its time, so each run gets its own file.
        var data = ChromDataPackage.Create($"{TestRoot.Path}/Data/HistoryTests/{sample}_{time:yyyyMMddHHmmss}.data", sample, "M1", "op", time, new(),
            [("FID1", "pA", 0.1, signal)]);
        if (compound != null)
        {
            var chan = data.Channels[0];
            // The calibration entry is the run's own single peak area divided by amount, at 10
            // ppm. After Calibrate the peak therefore reads back as amount × 10 ppm; for amount
            // 1.2 that is 12 ppm.
            chan.Calibs.List.Add(new PeakStruct { name = compound, apexTime = 1, area = chan.Results.List.Single().area / amount, rawCon = 10, level = 1, unit = "ppm", unitFactor = 1 });
            data.Calibrate();
        }
        // Saving puts the run in the database that the history queries read; without it the table
        // and trend would find nothing.
        Sqliter.GetInstance().SaveResult(data);
        return data;
    }

    [Fact]
    public async Task Results_QueryShowsRunsWithUnitsPageByPage()
    {
        var day = new DateTime(2001, 1, 1, 10, 0, 0);
        // Amounts 1.0, 1.1 and 1.2, one minute apart; the run under another sample name must not
        // appear.
        for (var i = 0; i < 3; i++) Run("HisTable", day.AddMinutes(i), 1 + i * 0.1);
        Run("HisOther", day.AddMinutes(5), 1);
        using var ctx = new PelbenorTestContext();
        // DataCount is the page size: two rows come first, and ReloadData asks for the rest.
        var value = new HistoryDataParam { Sample = "HisTable", BeginTime = day, EndTime = day.AddHours(1), DataCount = 2 };
        var cut = ctx.Render<PelbenorData>(p => p.Add(x => x.Value, value));
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("a").Count));
        // Rows come newest first, so the first concentration is the 1.2 run: 1.2 × 10 = 12 ppm,
        // with the unit in its own element inside the value cell.
        Assert.Equal("12.000ppm", cut.Find(".pelbenor-unit").ParentElement!.TextContent);

        // The script asks for the next page at the end of the table; an empty page adds nothing.
        await cut.InvokeAsync(cut.Instance.ReloadData);
        await cut.InvokeAsync(cut.Instance.ReloadData);
        // All three runs are now listed, newest first, with nothing repeated by the empty second
        // page.
        Assert.Equal(["2001-01-01 10:02:00", "2001-01-01 10:01:00", "2001-01-01 10:00:00"], cut.FindAll("a").Select(a => a.TextContent));

        // A range that ends before any run gives an empty table.
        cut.Render(p => p.Add(x => x.Value, new HistoryDataParam { Sample = "HisTable", BeginTime = day.AddYears(-1), EndTime = day.AddDays(-1) }));
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("a")));

        // Text with an opening bracket but no closing one at its end is shown whole.
        Run("HisTable(", day.AddMinutes(30), 1);
        cut.Render(p => p.Add(x => x.Value, new HistoryDataParam { Sample = "HisTable(", BeginTime = day, EndTime = day.AddHours(1) }));
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("div"), d => d.OuterHtml == "<div>HisTable(</div>"));
    }

    [Fact]
    public void Results_InjectTimeOpensItsRunOrWarnsWhenTheFileIsGone()
    {
        // The UI culture is fixed so the toast is rendered in one known language.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        var day = new DateTime(2001, 2, 1, 10, 0, 0);
        Run("HisLink", day, 1);
        // The second run's raw data folder is removed, so its link has no file to open.
        Directory.Delete(Run("HisLink", day.AddMinutes(1), 1).ChromInfo.RawPath, true);
        using var ctx = new PelbenorTestContext();
        var module = ctx.JSInterop.SetupModule("./_content/Pelbenor.Components.Core/Components/Data/PelbenorData.razor.js");
        // Loose mode lets calls to module functions the test did not set up go through.
        module.Mode = JSRuntimeMode.Loose;
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorData>(d =>
            d.Add(x => x.Value, new HistoryDataParam { Sample = "HisLink", BeginTime = day, EndTime = day.AddHours(1) })));
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("a").Count));

        // Rows are newest first, so index 1 is the older run, whose file still exists; its click
        // passes its inject time to the script's nav function.
        cut.FindAll("a")[1].Click();
        Assert.Equal("2001-02-01 10:00:00", module.VerifyInvoke("nav").Arguments[0]);
        // Index 0 is the run whose folder was deleted, so a toast naming its time appears instead.
        cut.FindAll("a")[0].Click();
        cut.WaitForAssertion(() => Assert.Contains("2001-02-01 10:01:00", cut.Find(".toast").TextContent));
        // nav was invoked exactly once in total, so the missing run did not navigate.
        module.VerifyInvoke("nav", 1);
    }

    [Fact]
    public async Task ResultDialog_OpensTheRunSetsItAsDefaultAndDeletesIt()
    {
        // With no compound, the run is saved without calibration.
        var data = Run("HisDefault", new DateTime(2001, 3, 1, 10, 0, 0), 1, null);
        await using var ctx = new PelbenorTestContext();
        // The time query parameter makes the page open that run on load.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("history?time=2001-03-01%2010:00:00");
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<HistoryPage>());
        // The swal's answer arrives when its modal has closed, which the browser script reports.
        async Task Confirm()
        {
            // Clicks the last button of the swal, retrying until the dialog has rendered.
            cut.WaitForAssertion(() => cut.FindAll(".swal button").Last().Click());
            // Invoking the modal's close callback directly delivers the swal's answer.
            await cut.InvokeAsync(cut.FindComponent<SweetAlert>().FindComponent<Modal>().Instance.CloseCallback);
        }
        try
        {
            cut.WaitForAssertion(() => Assert.Equal(data.ChromInfo.RawPath, cut.FindComponent<PelbenorChromaView>().Instance.DataSource!.ChromInfo.RawPath));
            // The first toolbar button sets this run's processing as the default; the file appears
            // once the swal is confirmed.
            cut.FindAll(".pelbenor-history-result-toolbar button")[0].Click();
            await Confirm();
            TestRoot.Eventually(() => Assert.True(File.Exists(ChromDataPackage.DefaultProcessPath)));
            // The second toolbar button deletes the run, again after confirmation, which removes
            // its raw data folder.
            cut.FindAll(".pelbenor-history-result-toolbar button")[1].Click();
            await Confirm();
            TestRoot.Eventually(() => Assert.False(Directory.Exists(data.ChromInfo.RawPath)));
            // The default processing outlives the file it was taken from.
            Assert.True(File.Exists(ChromDataPackage.DefaultProcessPath));
        }
        finally
        {
            // Removing the default processing file keeps it from affecting other tests, even when
            // an assertion fails.
            File.Delete(ChromDataPackage.DefaultProcessPath);
        }
    }

    [Fact]
    public async Task Trend_ShowsRangeAndRsdAndAClickedPointOpensItsChromatogram()
    {
        var day = new DateTime(2001, 4, 1, 10, 0, 0);
        // Runs at 0, 10 and 20 minutes with amounts 0.9, 1.0 and 1.1 read as 9, 10 and 11 ppm.
        var runs = new[] { 0.9, 1.0, 1.1 }.Select((amount, i) => Run("HisTrend", day.AddMinutes(10 * i), amount)).ToList();
        await using var ctx = new PelbenorTestContext();
        // The window from 15 to 25 minutes holds only the 20-minute run, at 11 ppm.
        var value = new HistoryDataParam { Sample = "HisTrend", BeginTime = day.AddMinutes(15), EndTime = day.AddMinutes(25) };
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorCurve>(c => c.Add(x => x.Gas, "Benzene").Add(x => x.Value, value)));
        var curve = cut.FindComponent<PelbenorCurve>();
        string Title() => curve.Instance.Model!.Series.Single().Title;
        // One point has no RSD (NaN), shown as 0.
        await cut.InvokeAsync(() => curve.Instance.RenderPlot(null, value));
        Assert.Equal("Benzene(11.000~11.000) [RSD=0.000%]", Title());
        // A new parameter object is drawn as passed.
        value = new HistoryDataParam { Sample = "HisTrend", BeginTime = day.AddMinutes(-5), EndTime = value.EndTime };
        await cut.InvokeAsync(() => curve.Instance.RenderPlot(null, value));
        // All three runs give 9 to 11 with mean 10. The sample standard deviation is √((1 + 0 + 1)
        // / 2) = 1, so the RSD is 10%.
        Assert.Equal("Benzene(9.000~11.000) [RSD=10.000%]", Title());

        cut.FindAll(".pelbenor-data-toolbar button")[1].Click();
        var view = cut.FindComponent<BlazorPlotView>();
        // Giving the view a size lets the axes map data values to pixel offsets.
        await cut.InvokeAsync(() => view.Instance.Resize(800, 400));
        var model = curve.Instance.Model!;
        // The press lands on the pixel of the middle run, at 10 minutes and 10 ppm.
        cut.Find("div[style*='cursor']").MouseDown(new MouseEventArgs
        {
            Button = 0, Detail = 1, OffsetX = model.Axes[0].Transform(DateTimeAxis.ToDouble(day.AddMinutes(10))), OffsetY = model.Axes[1].Transform(10),
        });
        cut.WaitForAssertion(() => Assert.Equal(runs[1].ChromInfo.RawPath, cut.FindComponent<PelbenorChromaView>().Instance.DataSource!.ChromInfo.RawPath));
    }

    [Fact]
    public async Task Trend_ShowsConcentrationsInTheChosenUnitOfTheChromaSettings()
    {
        var day = new DateTime(2001, 5, 1, 10, 0, 0);
        Run("HisUnit", day, 1.2, "Xylene");
        await using var ctx = new PelbenorTestContext();
        var value = new HistoryDataParam { Sample = "HisUnit", BeginTime = day, EndTime = day.AddHours(1), Unit = "ppbV" };
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorCurve>(c => c.Add(x => x.Gas, "Xylene").Add(x => x.Value, value)));
        var curve = cut.FindComponent<PelbenorCurve>();
        await cut.InvokeAsync(() => curve.Instance.RenderPlot(null, value));
        // 12 ppm (factor 1) is 12000 ppbV (factor 0.001).
        Assert.Equal("Xylene(12000.000~12000.000) [RSD=0.000%]", curve.Instance.Model!.Series.Single().Title);
    }

    /// <summary>
    /// The instrument's signal for the real-time plot: FID1 runs until End minutes, one point a tenth of a minute.
    /// </summary>
    public class SignalSource : DispatchProxy
    {
        /// <summary>
        /// Minutes of signal available; setting it below the time the plot last asked for looks
        /// like a new run.
        /// </summary>
        public double End { get; set; }

        /// <summary>
        /// Only GetRunSignal answers; other ISysCtrl calls get null, and channels other than FID1
        /// get an empty list. For FID1 it builds points every 0.1 min from 0 to End at height 2,
        /// then keeps only those after args[1]. The 1e-9 margin keeps the point at exactly that
        /// time from being sent again. If args[1] is already past End, the whole run is returned.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name != nameof(ISysCtrl.GetRunSignal) ? null
            : args![0] as string != "FID1" ? new List<DataPoint>()
            : Enumerable.Range(0, (int)Math.Round(End * 10) + 1).Select(i => new DataPoint(i / 10.0, 2))
                .Where(p => (double)args[1]! > End || p.X > (double)args[1]! + 1e-9).ToList();
    }

    [Fact]
    public void RealTime_FollowsTheRunAndItsSettingsDialogChangesIt()
    {
        using var ctx = new PelbenorTestContext();
        var instrument = DispatchProxy.Create<ISysCtrl, SignalSource>();
        // The proxy implements ISysCtrl, and casting it back to SignalSource lets the test move
        // End while the plot polls.
        var source = (SignalSource)(object)instrument;
        // Registered as ISysCtrl, the proxy is what PelbenorPlotRealTime gets from the container.
        ctx.Services.AddSingleton(instrument);
        source.End = 40;
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorPlotRealTime>());
        var model = cut.FindComponent<BlazorPlotView>().Instance.Model!;
        var line = (LineSeries)model.Series[0];
        // 0 to 40 minutes in 0.1 min steps is 401 points; the x axis then spans 10 to 40.
        Assert.Equal(401, line.Points.Count);
        Assert.Equal((10.0, 40.0), (model.Axes[0].Minimum, model.Axes[0].Maximum));

        // End below the time last asked for makes the source return the whole shorter run, which
        // replaces the old points. 0 to 1 minute is 11 points, and the axis starts at 0 again.
        source.End = 1;
        cut.WaitForAssertion(() => Assert.Equal(11, line.Points.Count));
        Assert.Equal(0, model.Axes[0].Minimum);

        cut.Find(".pelbenor-plotrealtime-config").Click();
        // The effect of the dialog's second switch shows in the series title once new signal
        // arrives; End = 2 gives the next poll new points.
        cut.WaitForAssertion(() => cut.FindAll(".pelbenor-plotrealtime-dialog .switch-core")[1].Click());
        source.End = 2;
        cut.WaitForAssertion(() => Assert.Contains("Noise", line.Title));
    }
}
