/*
 * Draws one channel's chromatogram from the plot model the session's IChromaService already holds,
 * with an optional caption line above it. The model is looked up again on every parameter set by
 * the channel's own Index. An empty model is used when none exists yet, so the view never receives
 * null.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OxyPlot;
using PelteTor.Chroma;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Chromatogram of one channel: the session's plot of that channel (IChromaService.PlotModels by
    /// channel index, built by UpdatePlotModels); sample and channel above, a zoom reset on the right.
    /// </summary>
    public class PelbenorPlotChannel : PelbenorComponentBase
    {
        [Parameter, NotNull]
        public ChannelDataPackage? DataSource { get; set; }

        [Parameter]
        public DataInfo? ChromaInfo { get; set; }

        [Parameter]
        public Func<Task<string>>? GetCalibSelectGuid { get; set; }

        [Parameter]
        public Func<string, Task<RespMsg>>? SetCalibSelectGuid { get; set; }

        [Parameter]
        public Func<Task>? OnAfterCutBaseline { get; set; }

        [Parameter]
        public bool ShowTopToolbar { get; set; } = true;

        [Parameter]
        public bool ShowRightToolbar { get; set; } = true;

        [Inject, NotNull]
        private IChromaService? ChromaService { get; set; }

        private PlotModel Model { get; set; } = new();

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Uses DataSource.Index, not a separate channel parameter, so the caption and the plot
            // always belong to the same channel.
            Model = ChromaService.PlotModels.ElementAtOrDefault(DataSource.Index) ?? new();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pelbenor-plot-channel");
            if (ShowTopToolbar)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "pelbenor-plot-channel-top");
                // Without ChromaInfo the sample part is empty and the caption starts with a space.
                builder.AddContent(4, $"{ChromaInfo?.Sample} {DataSource.Info.Name} ({DataSource.Info.YUnit})");
                builder.CloseElement();
            }
            builder.CreatePlotView(5, "pelbenor-plot-channel", Model, ShowRightToolbar);
            builder.CloseElement();
        }
    }
}
