using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OxyPlot;
using OxyPlot.Blazor;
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
            Model = ChromaService.PlotModels.ElementAtOrDefault(DataSource.Index) ?? new();
        }

        private Task ResetZoom()
        {
            Model.ResetAllAxes();
            Model.InvalidatePlot(false);
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pelbenor-plot-channel");
            if (ShowTopToolbar)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "pelbenor-plot-channel-top");
                builder.AddContent(4, $"{ChromaInfo?.Sample} {DataSource.Info.Name} ({DataSource.Info.YUnit})");
                builder.CloseElement();
            }
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "pelbenor-plot-channel-body");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "pelbenor-plot-channel-view");
            builder.OpenComponent<BlazorPlotView>(9);
            builder.AddAttribute(10, "Model", Model);
            builder.AddAttribute(11, "MouseOptimized", true);
            builder.AddAttribute(12, "RefreshTime", 100);
            builder.AddAttribute(13, "ReverseMouseWheel", true);
            builder.CloseComponent();
            builder.CloseElement();
            if (ShowRightToolbar)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "pelbenor-plot-channel-toolbar");
                builder.OpenComponent<Button>(16);
                builder.AddAttribute(17, "Icon", "fa-solid fa-expand");
                builder.AddAttribute(18, "OnClickWithoutRender", new Func<Task>(ResetZoom));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
