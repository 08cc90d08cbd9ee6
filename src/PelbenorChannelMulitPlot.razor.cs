using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using PelteTor.Chroma;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Overlay plot of one channel of every package in ChromaService.SelectedDatas, one line per
    /// file; the right toolbar resets the zoom.
    /// </summary>
    public class PelbenorChannelMulitPlot : PelbenorComponentBase
    {
        [Parameter, NotNull]
        public IChromaService? ChromaService { get; set; }

        [Parameter]
        public int ChannelIndex { get; set; }

        [Parameter]
        public bool ShowRightToolBar { get; set; }

        private PlotModel Model { get; set; } = new();

        private List<ChromDataPackage> _shown = new();
        private int _shownChannel = -1;

        /// <summary>
        /// The model is rebuilt only when the selection or the channel has changed.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            var datas = ChromaService.SelectedDatas.Where(d => ChannelIndex >= 0 && ChannelIndex < d.Channels.Count).ToList();
            if (ChannelIndex == _shownChannel && datas.SequenceEqual(_shown)) return;
            (_shown, _shownChannel) = (datas, ChannelIndex);
            var model = new PlotModel();
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "min" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = datas.FirstOrDefault()?.Channels[ChannelIndex].Info.YUnit, MaximumPadding = 0.1 });
            foreach (var data in datas)
            {
                var series = PelbenorChroma.SignalSeries(data.Channels[ChannelIndex]);
                series.Title = PelbenorChroma.DataName(data);
                series.Color = model.DefaultColors[model.Series.Count % model.DefaultColors.Count];
                model.Series.Add(series);
            }
            Model = model;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pelbenor-multi-plot");
            // The legend is HTML: the plot's own legend is sized by a text measurer narrower than the browser's text.
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pelbenor-multi-plot-legend");
            foreach (var series in Model.Series.OfType<LineSeries>())
            {
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "style", $"color:rgb({series.Color.R},{series.Color.G},{series.Color.B})");
                builder.AddContent(6, "\u2014 " + series.Title);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CreatePlotView(7, "pelbenor-multi-plot", Model, ShowRightToolBar);
            builder.CloseElement();
        }
    }
}
