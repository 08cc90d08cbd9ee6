/*
 * Places an OxyPlot BlazorPlotView for the given model into a parent's render tree, inside a body
 * div and a view div, with fixed view settings (mouse-optimized, 100 ms refresh, reversed wheel).
 * When showToolbar is true, a toolbar div follows it with one Bootstrap Blazor button that resets
 * the zoom.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OxyPlot;
using OxyPlot.Blazor;

namespace Pelbenor.Components.Core
{
    public static class PlotViewRenderExtensions
    {
        /// <summary>
        /// The plot view of model in "{cssClass}-body" / "{cssClass}-view", and with showToolbar a
        /// "{cssClass}-toolbar" on the right whose button resets the zoom.
        /// </summary>
        public static void CreatePlotView(this RenderTreeBuilder builder, int sequence, string cssClass, PlotModel model, bool showToolbar)
        {
            // The region gives the fixed inner sequence numbers 0 to 13 their own scope, so a
            // caller needs only one sequence number for the whole block.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"{cssClass}-body");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", $"{cssClass}-view");
            builder.OpenComponent<BlazorPlotView>(4);
            builder.AddAttribute(5, "Model", model);
            builder.AddAttribute(6, "MouseOptimized", true);
            builder.AddAttribute(7, "RefreshTime", 100);
            builder.AddAttribute(8, "ReverseMouseWheel", true);
            builder.CloseComponent();
            builder.CloseElement();
            if (showToolbar)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", $"{cssClass}-toolbar");
                builder.OpenComponent<Button>(11);
                builder.AddAttribute(12, "Icon", "fa-solid fa-expand");
                builder.AddAttribute(13, "OnClickWithoutRender", new Func<Task>(() =>
                {
                    // ResetAllAxes only resets the axes, so InvalidatePlot(false) then redraws
                    // without updating series data. The Blazor parent needs no re-render because
                    // the button uses OnClickWithoutRender.
                    model.ResetAllAxes();
                    model.InvalidatePlot(false);
                    return Task.CompletedTask;
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
