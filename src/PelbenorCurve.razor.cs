using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Blazor;
using OxyPlot.Legends;
using OxyPlot.Series;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Pelbenor.Components.Core;
using PelteTor.Chroma;
using PelteTor.Chroma.Algorithm;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace Pelbenor.Components.Core
{
    // PelbenorCurve component is used for display data from storage
    // User can : review chromatogram, multi-sample's history trend curve.
    // Options: chromatogram for every sample, samples' trend curve
    [JSModuleAutoLoader("./_content/Pelbenor.Components.Core/Components/Data/PelbenorData.razor.js", 
        AutoInvokeInit = false, AutoInvokeDispose = false)]

    public partial class PelbenorCurve : PelbenorComponentBase
    {
        #region Items for call

        [Inject]
        [NotNull]
        private DialogService? DialogService { get; set; }

        [Inject]
        [NotNull]
        private IChromaService? Chroma { get; set; }

        [Inject]
        private IStringLocalizer<PelbenorCurve>? Localizer { get; set; }

        [Inject]
        [NotNull]
        private ToastService? ToastService { get; set; }



        // Compound names for multi select
        [NotNull]
        private List<string> CpdNamesValue { get; set; } = new List<string>();

        private IViewCommand<OxyMouseDownEventArgs>? _plotClick { get; set; } = null;

        private List<SelectedItem>? CpdNames { get; set; } = new List<SelectedItem>();

        // We save all param names to match the value's param name

        [NotNull]
        private List<SelectedItem>? ParamNames { get; set; }

        Task OnShowRSDChanged()
        {
            // Titles of lines already drawn keep their old form until RenderPlot runs again.
            ShowRSD = !ShowRSD;
            this.StateHasChanged();

            return Task.CompletedTask;
        }

        // Mask is displayed for plot drawing 
        Task ToggleMask(bool show)
        {
            return InvokeVoidAsync("toggleMask", show);
        }
        #endregion

        #region Member

        // Selected curve name, but it should collect name from value when there is CPPtrans
        [Parameter]
        [NotNull]
        public string? Gas { get; set; }

        [Parameter]
        [NotNull]
        public HistoryDataParam? Value { get; set; }

        [Parameter]
        public PlotModel? Model { get; set; }

        [Parameter]
        public PlotController? Controller { get; set; }

        // View the chromatogram or not, once you click the PelbenorCurve.
        // Or click the data point in PelbenorCurve will jump to data page
        [Parameter]
        public bool NavigateToPage { get; set; } = false;

        // Option to view rsd for point of view
        bool ShowRSD { get; set; } = true;
        #endregion

        /// <summary>
        /// The date axis shows the last 24 hours until RenderPlot sets the query range.
        /// </summary>
        static PlotModel ModelCreate()
        {
            DateTime End = DateTime.Now;
            DateTime Begin = End.AddDays(-1);

            var plotModel = new PlotModel { Title = "" };
            plotModel.Axes.Add(new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Time",
                TitlePosition = 0.9,// Should be near to Text position
                AbsoluteMinimum = 0,//对于时间轴，不能低于0
                Minimum = DateTimeAxis.ToDouble(Begin),
                Maximum = DateTimeAxis.ToDouble(End),
                TitleFontSize = 15
            });
            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Amount",
                TitlePosition = 0.9,  // Should be near to Text position
                MaximumPadding = 0.1,
                MinimumPadding = 0.1,
                TitleFontSize = 15
            });
            plotModel.Background = OxyColor.FromRgb(255, 255, 255);
            plotModel.Legends.Add(new Legend
            {
                LegendFontSize = 20,
                LegendPadding = 30,
                LegendLineSpacing = 20,
                LegendPosition = LegendPosition.TopRight,
                LegendBackground = OxyColor.FromAColor(200, OxyColors.White),
                LegendBorder = OxyColors.Black
            });
            return plotModel;
        }
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // One list entry is made per HistoryDataType value.
            var names = Enum.GetValues<HistoryDataType>();
            var lan = CultureInfo.CurrentUICulture.ToLanguageDef();

            // cppName is statistic name for every component, which can fetch from raw files
            ParamNames = names.Select(s => new SelectedItem
                (s.GetDescription(),
                s.GetDescription(lan))).ToList();

            // When bound, a left mouse down runs PlotView1_ClickPressed on the clicked point.
            _plotClick = new DelegatePlotCommand<OxyMouseDownEventArgs>((view, controller, args) =>
            {
                controller.AddMouseManipulator(view, new MClickManipulator(view, PlotView1_ClickPressed), args);
            });
            CpdNames = HistoryData.GetInstance().GetCompoundName
                (Value.BeginTime, Value.EndTime)
                .Select(s => new SelectedItem(s, s))
                .ToList();

            // We switch the values to correct names if there is CPPTrans
            // Or it's fixed we won't need gas.
            if (!string.IsNullOrEmpty(Gas))
            {
                // Gas is preselected only if it is among the compounds of the current range.
                // Distinct keeps it from being added twice.
                var gas = CpdNames.Where(i => i.Text == Gas).Select(i => i.Text);

                CpdNamesValue.AddRange(gas);
                CpdNamesValue = CpdNamesValue.Distinct().ToList();
            }
            Model = ModelCreate();// Init model  first

            Controller = PlotDef.ControllerCreate();
        }

        protected async override Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            // The mask is hidden after every render, not only the first.
            await ToggleMask(false);
        }
        #region Draw Plot

        class DateValue
        {
            public DateTime Date { get; set; }
            public double Value { get; set; }
        }

        async Task<LineSeries> GetDataPlot(string sample, string name, DateTime beginTime, DateTime endTime,
            string concentration, string unit)
        {
            var line = PlotDef.LineCreate();
            line.Color = OxyColor.FromArgb(255, 78, 154, 6);
            line.MarkerFill = OxyColor.FromArgb(255, 78, 154, 6);
            line.MarkerStroke = OxyColors.ForestGreen;
            line.MarkerType = MarkerType.Circle;
            line.StrokeThickness = 1;
            line.Title = name;

            List<DateValue> listDraft = new List<DateValue>();
            try
            {
                // RenderPlot turns an empty sample into "all", and here it becomes empty again for
                // the history query.
                if (sample == "all")
                {
                    sample = "";
                }
                HistoryData.GetInstance().BeginLoadPlot(sample, name, beginTime, endTime);

                // Polls every 100 ms and reads the plot only after IsLoading turns false.
                while (HistoryData.GetInstance().IsLoading)
                {
                    await Task.Delay(100);
                }
                var list = HistoryData.GetInstance().GetPlot();

                HistoryData.GetInstance().Convert2ShowPlot(ref list, concentration, unit);

                foreach (var item in list)
                {
                    listDraft.Add(new DateValue { Date = item.InjectTime, Value = AConvert.ToDouble(item.Result.Comment) });
                }
                // These strings must match the DateValue property names, or the series plots
                // nothing.
                line.DataFieldX = "Date";
                line.DataFieldY = "Value";

                line.ItemsSource = listDraft;
                if (ShowRSD)
                {
                    // Calculate the value range and the RSD in percentage
                    var max = listDraft.Max(a => a.Value);
                    var min = listDraft.Min(a => a.Value);
                    var rsd = ChromAlgorithm.GetRSD(listDraft.Select(a => a.Value).ToList());

                    // A NaN RSD is shown as 0.
                    if (Double.IsNaN(rsd))
                    {
                        rsd = 0;
                    }

                    // For example "A(1.200~3.400) [RSD=2.500%]".
                    line.Title = $"{name}({min:0.000}~{max:0.000}) [RSD={rsd:0.000}%]";

                }
            }
            catch(Exception ex) 
            {
                Log.Error(ex);
            }

            return line;
        }

        public async Task RenderPlot(string? gas, HistoryDataParam value)
        {
            try
            {
                Value = value;
                // It's data check, make sure we didn't change the curves.
                if (Model != null
                && Value.Sample != null
                && Value.ParamName != null
                && Value.Unit != null
                && CpdNamesValue != null)
                {
                    var sampleName = Value.Sample.ToString();
                    if (string.IsNullOrEmpty(sampleName))
                    {
                        sampleName = "all";
                    }

                    // The lines are built before taking the lock because GetDataPlot awaits, and
                    // C# allows no await inside a lock block.
                    var lines = new List<LineSeries>();
                    foreach (var cpd in CpdNamesValue)
                    {
                        var line = await GetDataPlot(sampleName, cpd, Value.BeginTime, Value.EndTime, Value.ParamName, Value.Unit);
                        var index = lines.Count;
                        line.Color = OxyColor.FromRgb((byte)Math.Min(255, 50 * index), (byte)Math.Max(0, 255 - 50 * index), (byte)Math.Max(0, 125 - 25 * index));
                        line.MarkerStroke = line.MarkerFill = line.Color;
                        lines.Add(line);
                    }
                    // Series and axes are swapped under SyncRoot so the plot view never renders a
                    // half-replaced model.
                    lock (Model.SyncRoot)
                    {
                        Model.Series.Clear();// Clear first
                        foreach (var line in lines)
                        {
                            Model.Series.Add(line);
                        }

                        // Axes[0] is the date axis and Axes[1] the amount axis, as ModelCreate
                        // adds them in that order.
                        Model.Axes[0].Minimum = DateTimeAxis.ToDouble(Value.BeginTime);
                        Model.Axes[0].Maximum = DateTimeAxis.ToDouble(Value.EndTime);
                        // set Y axis's title, which is the param name
                        var cpp = ParamNames.Find(a => a.Value == Value.ParamName);
                        if (cpp == null)
                        {
                            Model.Axes[1].Title = Value.ParamName;
                        }
                        else
                        {
                            Model.Axes[1].Title = cpp.Text;
                        }
                    }

                    // Passing true makes OxyPlot reread each series' ItemsSource, not only redraw.
                    Model.InvalidatePlot(true);   // it will fresh data from model
                }
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }



        #endregion

        protected override ValueTask DisposeAsync(bool disposing)
        {
            if (Model != null)
            {
                // Detach the plot view to avoid the plot model being used by multiple plot views
                ((IPlotModel)Model).AttachPlotView(null);
            }
            return base.DisposeAsync(disposing);
        }


        #region 绘制图表上的功能

        // Refresh the compound names for the new time range
        public void UpdateComponentNames(HistoryDataParam value)
        {
            Value = value;

            CpdNames = HistoryData.GetInstance()
                .GetCompoundName(Value.BeginTime, Value.EndTime).
                Select(s => new SelectedItem(s, s)).ToList();
            // Selections missing from the new range's compounds are dropped.
            CpdNamesValue.RemoveAll(i => CpdNames.Find(v => v.Value == i) == null);

            this.StateHasChanged();
        }

        // 绘图点击功能，点击跳转数据页
        void PlotView1_ClickPressed(object sender, ClickEventArgs e)
        {
            try
            {

                if (Model == null)
                {
                    return;
                }
                // Only the first series is searched, so with several lines a click maps to that
                // line's points.
                var series = Model.Series[0];

                if (!(series is LineSeries)) return;
                // Without interpolation the result is an actual measured point, so its X gives a
                // real inject time.
                var result = (series as LineSeries)!.GetNearestPoint(e.ClickPoint, false);
                var date = DateTimeAxis.ToDateTime(result.DataPoint.X);
                var path = DataDefiner.GetDataPath(date, "", "", "");
                // The same "yyyy-MM-dd HH:mm:ss" text is used for the raw-path lookup, the page
                // jump and the dialog. A raw path, when found, replaces the default data path.
                var rpath = Sqliter.GetInstance().GetRawPathFromResultDate(date.ToString("yyyy-MM-dd HH:mm:ss"));
                if (!string.IsNullOrEmpty(rpath))
                {
                    path = rpath;
                }

                var module = SysCtrl.GetInstance().GetFirstModule<IChromaInterface>();
                if (module != null)
                {
                    var resp = module.DisplayData(path);
                    if (!resp.Result)
                    {
                        // resp.Info is used as a localizer key.
                        mMessageBox.ShowInfo(date.ToString() + Localizer![resp.Info]);
                    }
                    else // View data
                    {
                        if (NavigateToPage)
                        {
                            // These tasks run detached, so the catch below does not see their
                            // failures. OpenChromaData logs its own.
                            Task.Run(async () => await InvokeVoidAsync("nav", date.ToString("yyyy-MM-dd HH:mm:ss")));
                        }
                        else
                        {
                            Task.Run(async () => await OpenChromaData(date.ToString("yyyy-MM-dd HH:mm:ss"), path));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        private async Task OpenChromaData(string time, string path)
        {
            try
            {
                // Get data source from the raw file path
                var dataSource = PelbenorChroma.GetInstance().GetDataPackageFromPath(path);
                // No data source means only a toast is shown and no dialog opens.
                if (dataSource == null)
                {
                    await ToastService.Error(Localizer!["ToastErrorTitle"], Localizer!["ToastErrorContent", time]);
                    return;
                }
                // Init chroma's data for view, in fact we recovery the data, in the future
                // We should recovery the data from storage(if we change the compoundtable)
                Chroma.UpdatePlotModels(dataSource);

                var option = new DialogOption()
                {
                    ShowFooter = false,
                    Class = "modal-data",
                    Title = Localizer!["DialogTitle"],
                    BodyTemplate =
                       builder =>
                       {
                           // Sequence numbers run 0, 1, 2 in call order.
                           var j = 0;
                           builder.OpenComponent<PelbenorChromaView>(j++);
                           builder.AddAttribute(j++, "DataSource", dataSource);
                           builder.AddAttribute(j++, "ChromaService", this.Chroma);
                           builder.CloseComponent();
                       }
                };

                await DialogService.Show(option);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        #endregion

        /// <summary>
        /// Only the selection changes here, and the plot is redrawn only by RenderPlot.
        /// </summary>
        Task OnCpdNamesChanged(List<string> names)
        {
            CpdNamesValue = names;

            return Task.CompletedTask;
        }

        Task OnViewChromaChanged()
        {
            ViewChroma = !ViewChroma;
            if (Model != null)
            {
                if (ViewChroma)
                {
                    Model.PlotView.SetCursorType(CursorType.ZoomVertical);
                    // Unbinding first keeps exactly one command on the left button. ViewChroma on
                    // opens the clicked run, and off restores rectangle zoom.
                    Controller!.UnbindMouseDown(OxyMouseButton.Left);
                    Controller.BindMouseDown(OxyMouseButton.Left, _plotClick);
                }
                else
                {
                    Model.PlotView.SetCursorType(CursorType.Default);
                    Controller!.UnbindMouseDown(OxyMouseButton.Left);
                    Controller.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
                }
            }

            return Task.CompletedTask;
        }
        bool ViewChroma { get; set; }
    }
}
