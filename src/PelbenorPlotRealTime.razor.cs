/*
 * Keeps a live plot of every configured detector during a run. OnInitialized loads the settings,
 * builds the axes and one line per detector, and draws once. After the first render a timer calls
 * Update every half second until the component's cancellation token fires, and closing the
 * settings dialog saves the settings and calls Update too. Update holds the model's lock while it
 * appends points, rebuilds the peak overlays and legend statistics and moves the axes, then asks
 * the view to redraw. Axes[0] is time and Axes[1] the signal, an order Update relies on.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Blazor;
using OxyPlot.Legends;
using OxyPlot.Series;
using System.Diagnostics.CodeAnalysis;
using PelteTor.Chroma.Algorithm;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.DataDef.DevConfig;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Real-time chromatogram of the running acquisition: each detector's signal over the last
    /// XRange minutes, with peak areas, noise and drift as PlotCfg sets them. The settings dialog
    /// edits PlotCfg, kept in {root}/UsrCfg/PlotRealTime.xml.
    /// </summary>
    public class PelbenorPlotRealTime : PelbenorComponentBase
    {
        [Inject]
        [NotNull]
        private ISysCtrl? SysCtrl { get; set; }

        [Inject]
        [NotNull]
        private DialogService? DialogService { get; set; }

        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorPlotRealTime>? Localizer { get; set; }

        private static string CfgPath => mConfig.GetRootPath() + "/UsrCfg/PlotRealTime.xml";

        private PlotCfg Config { get; set; } = new();

        private PlotModel Model { get; } = new();

        private readonly Dictionary<string, LineSeries> _signals = new();

        /// <summary>
        /// Peak area series added on the last redraw, kept so they can be removed before the next
        /// one.
        /// </summary>
        private readonly List<Series> _overlays = new();

        /// <summary>
        /// Starts true so the first Update sets axes and titles even before any points arrive.
        /// </summary>
        private bool _changed = true;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            Config = mConfig.XmlRead<PlotCfg>(CfgPath, false);
            Model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "min" });
            Model.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            Model.Legends.Add(new Legend { LegendPosition = LegendPosition.TopRight });
            foreach (var det in ConfigManager.GetDevCfgUsrCfg().Status.Detectors)
            {
                _signals[det.Name] = new LineSeries { Title = det.Name, StrokeThickness = 1, Decimator = Decimator.Decimate };
                Model.Series.Add(_signals[det.Name]);
                // Each detector's signal unit replaces YUnit in turn, so the last detector that
                // has one wins; without any, the saved unit stays.
                Config.YUnit = SysCtrl.GetData(det.Name + "Signal")?.Unit ?? Config.YUnit;
            }
            Update();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                _ = Follow(CancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Polls the instrument twice a second until the component is disposed.
        /// </summary>
        private async Task Follow(CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
            try
            {
                while (await timer.WaitForNextTickAsync(token))
                {
                    Update();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Appends the new signal (a new run starts the line again) and, when anything changed,
        /// redraws overlays and axes.
        /// </summary>
        private void Update()
        {
            // OxyPlot's renderer also takes SyncRoot, and Update runs from both the timer and the
            // dialog close, so all changes happen under this lock.
            lock (Model.SyncRoot)
            {
                foreach (var (det, line) in _signals)
                {
                    // The last X, or -1 for an empty line, tells the instrument service where this
                    // line ends.
                    var points = SysCtrl.GetRunSignal(det, line.Points.Count > 0 ? line.Points[^1].X : -1);
                    if (points.Count == 0) continue;
                    // A first new point at or before the line's end means a new run: with the line
                    // ending at 12.5 min and new data starting at 0.02, the line is cleared before
                    // appending.
                    if (line.Points.Count > 0 && points[0].X <= line.Points[^1].X) line.Points.Clear();
                    line.Points.AddRange(points);
                    _changed = true;
                }
                if (!_changed) return;
                _changed = false;
                _overlays.ForEach(s => Model.Series.Remove(s));
                _overlays.Clear();
                // now is the latest time over all lines; DefaultIfEmpty keeps Max from throwing
                // when there are no detectors.
                var now = _signals.Values.Select(l => l.Points.Count > 0 ? l.Points[^1].X : 0).DefaultIfEmpty(0).Max();
                foreach (var (det, line) in _signals)
                {
                    // The title is rebuilt from the name each time, so the statistics are
                    // replaced, not appended.
                    line.Title = det + Statistics(line.Points, now);
                    if (Config.ShowPeak && line.Points.Count > 1) AddPeaks(line.Points);
                }
                // With XRange 10, now 25 shows 15 to 25 and now 3 shows 0 to 10, so early data
                // fills the window from the left.
                Model.Axes[0].Minimum = Math.Max(0, now - Config.XRange);
                Model.Axes[0].Maximum = Model.Axes[0].Minimum + Config.XRange;
                // YOffset is the share of YRange below zero: YRange 100 and YOffset 0.1 give -10
                // to 90.
                Model.Axes[1].Minimum = -Config.YOffset * Config.YRange;
                Model.Axes[1].Maximum = Model.Axes[1].Minimum + Config.YRange;
                Model.Axes[1].Title = Config.YUnit;
                Model.ResetAllAxes();
            }
            Model.InvalidatePlot(true);
        }

        /// <summary>
        /// Shades each integrated peak between the signal and its baseline.
        /// </summary>
        private void AddPeaks(List<DataPoint> points)
        {
            // Seconds between the first two points, with X in minutes; the caller ensures at least
            // two points, and the spacing is taken as even.
            var interval = (points[1].X - points[0].X) * 60;
            var fill = OxyColor.Parse(Config.PeakAreaColor ?? "#00000000");
            foreach (var peak in ChromAlgorithm.Integrate(points.Select(p => p.Y).ToArray(), interval, ChromAlgorithm.DefaultEvents().ToList(), 0))
            {
                var area = new AreaSeries { Fill = fill, Color = OxyColors.Transparent, Color2 = OxyColors.Transparent };
                // Each area runs along the signal between the peak's start and end times and
                // closes along the straight baseline between its two ends.
                area.Points.AddRange(points.Where(p => p.X >= peak.startTime && p.X <= peak.endTime));
                area.Points2.Add(new DataPoint(peak.startTime, peak.baseStart));
                area.Points2.Add(new DataPoint(peak.endTime, peak.baseEnd));
                _overlays.Add(area);
                Model.Series.Add(area);
            }
        }

        /// <summary>
        /// Legend text: peak-to-peak noise over the last NoiseRange minutes and drift (least-squares
        /// slope per hour) over the last DriftRange minutes.
        /// </summary>
        private string Statistics(List<DataPoint> points, double now)
        {
            var text = "";
            // Noise is max minus min over the window, so values from 1.20 to 1.50 give 0.300;
            // fewer than two points add nothing.
            var noise = Config.ShowNoise ? points.Where(p => p.X >= now - Config.NoiseRange).Select(p => p.Y).ToList() : [];
            if (noise.Count > 1)
            {
                text += $"  {Localizer["Noise"]} {noise.Max() - noise.Min():0.000} {Config.YUnit}";
            }
            var drift = Config.ShowDrift ? points.Where(p => p.X >= now - Config.DriftRange).ToList() : [];
            if (drift.Count > 1)
            {
                var (mx, my) = (drift.Average(p => p.X), drift.Average(p => p.Y));
                // The least-squares slope is in units per minute, and times 60 gives units per
                // hour: points (0,0), (1,0.01) and (2,0.02) give 0.600.
                var slope = drift.Sum(p => (p.X - mx) * (p.Y - my)) / drift.Sum(p => (p.X - mx) * (p.X - mx));
                text += $"  {Localizer["Drift"]} {slope * 60:0.000} {Config.YUnit}/h";
            }
            return text;
        }

        private Task OnSettings() => DialogService.Show(new DialogOption
        {
            Title = Localizer["ConfigTitle"],
            ShowFooter = false,
            BodyTemplate = builder =>
            {
                builder.OpenComponent<PelbenorPlotRealTimeConfigDialog>(0);
                builder.AddAttribute(1, "Config", Config);
                builder.CloseComponent();
            },
            OnCloseAsync = () =>
            {
                // Runs on every close, so the settings are saved and redrawn even if nothing was
                // changed; _changed forces the redraw when no new signal arrived.
                mConfig.XmlWrite(CfgPath, Config);
                _changed = true;
                Update();
                return Task.CompletedTask;
            }
        });

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pelbenor-plotrealtime");
            builder.OpenComponent<Button>(2);
            builder.AddAttribute(3, "class", "pelbenor-plotrealtime-config");
            builder.AddAttribute(4, "Icon", "fa-solid fa-gear");
            builder.AddAttribute(5, "Text", Localizer["ConfigTitle"].Value);
            builder.AddAttribute(6, "OnClickWithoutRender", (Func<Task>)OnSettings);
            builder.CloseComponent();
            builder.OpenComponent<BlazorPlotView>(7);
            builder.AddAttribute(8, "Width", "100%");
            builder.AddAttribute(9, "Height", "100%");
            builder.AddAttribute(10, "Model", Model);
            builder.AddAttribute(11, "RefreshTime", 100);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
