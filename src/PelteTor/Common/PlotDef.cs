using OxyPlot;
using OxyPlot.Series;

namespace PelteTor.Common
{
    /// <summary>
    /// Presets for OxyPlot controllers and series shared by the plots.
    /// </summary>
    public static class PlotDef
    {
        /// <summary>
        /// OxyPlot's default bindings (right drag pans, the wheel zooms), with left drag zooming a
        /// rectangle and left double-click resetting the axes.
        /// </summary>
        public static PlotController ControllerCreate()
        {
            var controller = new PlotController();
            controller.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
            controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
            return controller;
        }

        public static LineSeries LineCreate() => new()
        {
            Color = OxyColor.FromRgb(31, 119, 180),
            StrokeThickness = 1.5,
            LineJoin = LineJoin.Round,
            MarkerSize = 3,
            CanTrackerInterpolatePoints = false,
        };
    }

    /// <summary>
    /// File formats of a plot export; the names are the file extensions.
    /// </summary>
    public enum PlotExportFormat
    {
        svg,
        png,
        csv,
        txt,
    }

    /// <summary>
    /// Tracker shown while the mouse button is held down.
    /// </summary>
    public class MTrackerManipulator : TrackerManipulator
    {
        public MTrackerManipulator(IPlotView plotView) : base(plotView) { }
    }

    /// <summary>
    /// Raises a handler with the screen point where the mouse was pressed.
    /// </summary>
    public class MClickManipulator : MouseManipulator
    {
        private readonly EventHandler<ClickEventArgs> _handler;

        public MClickManipulator(IPlotView plotView, EventHandler<ClickEventArgs> handler) : base(plotView)
        {
            _handler = handler;
        }

        public override void Started(OxyMouseEventArgs e)
        {
            base.Started(e);
            _handler?.Invoke(this, new ClickEventArgs(e.Position));
            e.Handled = true;
        }
    }

    /// <summary>
    /// The clicked point of a plot, in screen coordinates.
    /// </summary>
    public class ClickEventArgs(ScreenPoint clickPoint) : EventArgs
    {
        public ScreenPoint ClickPoint { get; } = clickPoint;
    }
}
