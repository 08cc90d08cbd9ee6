/*
 * Renders a compound's calibration curve as a Blazor component that wraps an OxyPlot view.
 * OnInitialized builds an empty model with two linear axes and a mouse controller. OnParametersSet
 * then supplies a default algorithm service if none was passed, hands it the calibration table,
 * and asks it to draw the curve into the shared Model. Drawing is skipped unless the compound
 * name, the service and the table are all present, and exceptions are logged rather than rethrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Blazor;
using OxyPlot.Series;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    public class PelbenorPlotCalib : PelbenorComponentBase
    {
        [Parameter]
        public PlotModel Model { get; set; } = new PlotModel();

        [Parameter]
        public int Digital { get; set; } = 3;

        [Parameter]
        public PlotController? Controller { get; set; }

        [Parameter]
        public bool XAxisArea { get; set; } = true;

        [Parameter]
        public bool ShowFormula { get; set; } = false;

        [Parameter]
        public string CpdName { get; set; } = "";

        /// <summary>
        /// A backing field is kept so the table can be passed by ref to SetIntegCalibTable.
        /// </summary>
        private IntegCalibs _calibs;
        [Parameter]
        public IntegCalibs Calibs
        {
            get { return _calibs; }
            set { _calibs = value;}
        }

        [Parameter]
        public IChromaAlgorithm? AlgorithmSerivce { get; set; }

        [Inject]
        private IStringLocalizer<PelbenorPlotCalib> Localizer { [return: NotNull] get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers 0 to 7 are fixed constants, which is what Blazor's diffing
            // expects from hand-written render trees.
            builder.OpenComponent<BlazorPlotView>(0);
            builder.AddAttribute(1, "Width", "100%");
            builder.AddAttribute(2, "Height", "100%");
            builder.AddAttribute(3, "Model", Model);
            builder.AddAttribute(4, "Controller", (IPlotController?)Controller);
            builder.AddAttribute(5, "MouseOptimized", true);
            builder.AddAttribute(6, "RefreshTime", 100);
            builder.AddAttribute(7, "ReverseMouseWheel", true);
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            try 
            {
                // This replaces any Model or Controller supplied by the parent, so the axes built
                // here are what the first OnParametersSet draws into.
                Model = CreatePlotModel();
                Controller = CreateController();
            } 
            catch (Exception ex) 
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // A fresh service is created and given the table whenever the parameter is null at
            // this point.
            if (AlgorithmSerivce == null)
            {
                AlgorithmSerivce = new PelteTor.Chroma.Algorithm.ChromAlgorithm();
                AlgorithmSerivce.SetIntegCalibTable(ref _calibs);
            }
            Refresh_PlotView();
        }

        private PlotModel CreatePlotModel() 
        {
            var plotModel = new PlotModel{ Title = "", TitleFontSize = 13 };

            // When XAxisArea is true, the bottom axis shows peak area and the left shows
            // concentration; when false, the two labels swap.
            string xLabel = XAxisArea ? Localizer["PeakArea"] : Localizer["Concentration"];
            string yLabel = XAxisArea ? Localizer["Concentration"] : Localizer["PeakArea"];
            // AbsoluteMinimum of 0 stops panning or zooming the bottom axis below zero.
            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = xLabel,
                TitlePosition = 0.8,
                AbsoluteMinimum = 0,
                TickStyle = TickStyle.Inside
            });

            plotModel.Axes.Add(new LinearAxis 
            { 
                Position = AxisPosition.Left, 
                Title = yLabel,
                TitlePosition = 0.9,
                TickStyle = TickStyle.Inside,
            });
            return plotModel;
        }

        private PlotController CreateController() 
        {
            var controller = new PlotController();
            // The default bindings are cleared first, so only the four bindings below stay active.
            controller.InputCommandBindings.Clear();
            // A double left click (click count 2) resets the view, a single left click tracks, a
            // right click does nothing, and the wheel zooms, with its direction reversed by
            // ReverseMouseWheel.
            controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
            controller.BindMouseDown(OxyMouseButton.Left, PlotCommands.Track);
            controller.BindMouseDown(OxyMouseButton.Right, null);
            controller.BindMouseWheel(PlotCommands.ZoomWheel);
            return controller;
        }

        private void Refresh_PlotView() 
        {
            try
            {
                if (!string.IsNullOrEmpty(CpdName) && AlgorithmSerivce != null && Calibs != null) 
                {
                    AlgorithmSerivce.RefreshCalibCurvePlot(Model, CpdName, XAxisArea, ShowFormula);
                    // Passing true makes OxyPlot re-read the series data, not just redraw.
                    Model.InvalidatePlot(true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }

        /// <summary>
        /// Each call appends another vertical line at XValue, spanning Y from min to max (by
        /// default −200000 to 200000). Earlier lines are kept, so two calls with the same X stack
        /// two annotations.
        /// </summary>
        private void Refresh_Annotation(double XValue, OxyColor color, string title, double max = 200000, double min = -200000, int thickness = 1) 
        {
            Model.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
                X = XValue,
                MaximumY = max,
                MinimumY = min,
                Color = color,
                Text = title,
                FontSize = 10,
                StrokeThickness = thickness,
            });
        }
    }
}
