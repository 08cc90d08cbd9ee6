/*
 * Drives four OxyPlot charts in a Blazor component, each plotting the trend of one parameter tied
 * to its own method table. On initialization each chart gets a time axis, a value axis and its
 * mouse bindings. After the first render each slot looks up its table's control name in the shared
 * view state's bind list to get a parameter name, then redraws. Redrawing asks the method service
 * for that parameter's trend over MtdValues and draws it as a single line, and OnViewChanged
 * redraws one slot on demand.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Blazor;
using OxyPlot.Series;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace Pelbenor.Components.Core
{
    public partial class PelbenorOven
    {
        [Inject] IStringLocalizer<PelbenorOven> Localizer { get; set; }
        [Inject, NotNull]
        private IMethodService? Service { get; set; }

        [Parameter]
        public List<PlotModel> Models { get; set; } = new List<PlotModel>() { new PlotModel(), new PlotModel(), new PlotModel(), new PlotModel() };

        /// <summary>
        /// Indexed in step with Models and Controllers; an empty name means the slot draws no
        /// series.
        /// </summary>
        List<string> PlotParamNames { get; set; } = new List<string>() { "", "", "", "" };

        [Parameter]
        public List<PlotController> Controllers { get; set; } = new List<PlotController>() { new PlotController(), new PlotController(), new PlotController(), new PlotController() };

        IEnumerable<SelectedItem> OvenSpeedValues { get; set; }
        /// <summary>
        /// Each Init_PlotOven call overwrites this, but each command captures its own index and
        /// stays bound to that slot's controller.
        /// </summary>
        IViewCommand<OxyMouseDownEventArgs> _plotTrack { get; set; }
        static ViewState ViewState => ViewConfigs.GetInstance().GetMtdViewConfig();

        private PelbenorMethodTable? OvenTemp { get; set; }
        private PelbenorMethodTable? OvenTemp2 { get; set; }
        private PelbenorMethodTable? OvenTemp3 { get; set; }
        private PelbenorMethodTable? OvenTemp4 { get; set; }

        /// <summary>
        /// Any index outside 0 to 3 falls back to the first table.
        /// </summary>
        private PelbenorMethodTable? GetOvenTemp(int index) => index switch
        {
            0 => OvenTemp,
            1 => OvenTemp2,
            2 => OvenTemp3,
            3 => OvenTemp4,
            _ => OvenTemp
        };

        protected override void OnInitialized()
        {
            base.OnInitialized();

            var lan = CultureInfo.CurrentUICulture.ToLanguageDef();
            // Dropdown items are keyed by the enum name and show its description in the current UI
            // language.
            OvenSpeedValues = Enum.GetValues<COOLDOWN_SPEED>().Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan, true)));

            // Each call adds axes, so calling Init_PlotOven twice for a slot would give that chart
            // a second pair of axes.
            Init_PlotOven(0);
            Init_PlotOven(1);
            Init_PlotOven(2);
            Init_PlotOven(3);
        }

        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                // A slot keeps its empty name and is not redrawn when its table is null, has no
                // control name, or has no bind entry with a non-empty name.
                for (int i = 0; i < PlotParamNames.Count; i++)
                {
                    var ovenTemp = GetOvenTemp(i);
                    if (ovenTemp != null && !string.IsNullOrEmpty(ovenTemp.CtrlName))
                    {
                        var item = ViewState.BindList.FirstOrDefault(s => s.ctrlname == ovenTemp.CtrlName);
                        if (item != null && !string.IsNullOrEmpty(item.name))
                        {
                            PlotParamNames[i] = item.name;
                            Refresh_PlotOven(i);
                        }
                    }
                }
            }
        }

        private void OnViewChanged(int index)
        {
            Refresh_PlotOven(index);
        }

        private void Init_PlotOven(int index)
        {
            Models[index].Title = "";
            Models[index].TitleFontSize = 13;

            // The time axis never scrolls below zero minutes.
            Models[index].Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = Localizer["TimeText"],
                TitlePosition = 0.9,
                AbsoluteMinimum = 0,
                TickStyle = TickStyle.Inside,
                Unit = "min",
            });

            // Padding leaves 20% of the data range below the line and 40% above it.
            Models[index].Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "",
                TitlePosition = 0.7,
                MinimumPadding = 0.2,
                MaximumPadding = 0.4,
                TickStyle = TickStyle.Inside,
                Unit = null,
            });

            _plotTrack = new DelegatePlotCommand<OxyMouseDownEventArgs>((view, ctrl, args) =>
            {
                Controllers[index].AddMouseManipulator(
                view,
                new MTrackerManipulator(view) { Snap = false, PointsOnly = false },
                args);
            });

            // Default bindings are cleared. A double left-click resets the view, a single left
            // press shows an unsnapped tracker, and the right button gets a null command.
            Controllers[index].InputCommandBindings.Clear();
            Controllers[index].BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
            Controllers[index].BindMouseDown(OxyMouseButton.Left, _plotTrack);
            Controllers[index].BindMouseDown(OxyMouseButton.Right, null);

            Models[index].InvalidatePlot(true);
        }

        private void Refresh_PlotOven(int index)
        {
            try
            {
                // Clearing and invalidating before the name check means an empty name leaves a
                // blank chart rather than the previous line.
                Models[index].Series.Clear();
                Models[index].InvalidatePlot(true);

                if (string.IsNullOrEmpty(PlotParamNames[index]))
                {
                    return;
                }

                // A null trend leaves the chart empty.
                var points = Service.GetParamTrend(MtdValues, PlotParamNames[index]);
                if (points != null)
                {
                    var line = PlotDef.LineCreate();

                    line.Points.AddRange(points);

                    Models[index].Series.Add(line);

                    // Axes are refitted to the new points so an earlier zoom does not hide them.
                    Models[index].ResetAllAxes();

                    Models[index].InvalidatePlot(true);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the chart can stay cleared.
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
    }
}
