using OxyPlot;
using OxyPlot.Axes;

namespace PelteTor.Chroma.Views
{
    /// <summary>
    /// Prepares a chromatogram plot for the interactive preview: time and signal axes that zoom and pan, full view.
    /// </summary>
    public class PelbenorPlotViewManager
    {
        public void Init(PlotModel plot)
        {
            if (!plot.Axes.Any(a => a.IsHorizontal()))
                plot.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "min" });
            if (!plot.Axes.Any(a => a.IsVertical()))
                plot.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            foreach (var axis in plot.Axes)
            {
                axis.IsZoomEnabled = true;
                axis.IsPanEnabled = true;
                axis.Reset();
            }
            plot.InvalidatePlot(true);
        }
    }
}
