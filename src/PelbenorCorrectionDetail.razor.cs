/*
 * Two Blazor components for calibration curve settings. PelbenorCorrectionDetail is a right-side
 * drawer for one compound. A parent opens it with Update(row), or by passing Context while it is
 * open, and it then shows the compound's zero and curve type selectors, its per-level detail grid
 * from InitDetailTableContext and a calibration plot. Selector changes there go to the channel's
 * ChromAlgorithm for that compound only. PelbenorCorrectionConfig sets zero and curve type through
 * the algorithm's all-curves calls and stores the show-formula switch in the user configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BootstrapBlazor.Components;
using Microsoft.Extensions.Localization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models;


namespace Pelbenor.Components.Core
{
    #region CorrectionDetail
    public class PelbenorCorrectionDetail : ComponentBase
    {
        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorCorrection>? Localizer { get; set; }

        [Inject]
        [NotNull]
        private IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }

        // Parameters that are inputed
        [Parameter]
        [NotNull]
        public ChannelDataPackage? DataSource { get; set; }

        [Parameter]
        [NotNull]
        public IChromaService? ChromaService { get; set; }

        [Parameter]
        public IDynamicObject? Context { get; set; }

        // get the base cfg, which is the global chroma configuration.
        private ProChromUsrCfg PlotBaseCfg => ProChromCfg.GetInstance().UsrCfg;

        //get the basecfg.Channels[index], which is the channel configuration.
        private PlotChannelUsrCfg ChannelCfg => PlotBaseCfg.Channels[DataSource.Index];

        // set a boolean to control the correction detail's show state.
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Passed as ctrlName to the detail grid methods, so it is the key of this grid's view
        /// config.
        /// </summary>
        private string DetailName { get; set; } = "PelbenorCalibDetail";

        /// <summary>
        /// The compound of the row the drawer was opened for; an unknown Guid leaves it empty.
        /// </summary>
        private string _name = "";
        /// <summary>
        /// Kept so the grid can be rebuilt for the same row after a column visibility change.
        /// </summary>
        private string _guid = "";

        /// <summary>
        /// Stays null until the drawer is first filled, and BuildDrawerContent shows the grid and
        /// plot only once it is set.
        /// </summary>
        private DynamicObjectContext? _context;

        private readonly List<SelectedItem> ZeroType = new();
        private readonly List<SelectedItem> CurveType = new();

        /// <summary>
        /// Selector values are enum member names, matching the SelectedItem values built in
        /// OnInitialized, so Enum.Parse can turn them back into enum values.
        /// </summary>
        private string _currentCurveType = CalibCurveType.None.ToString();
        private string _currentZeroType = CalibCurveZero.None.ToString();

        /// <summary>
        /// Fills both drop-downs once, with one item per enum member: the member name as value and
        /// its description for the current culture as text.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            var lang = CultureInfo.CurrentCulture.ToLanguageDef();

            foreach (var value in Enum.GetValues(typeof(CalibCurveType)).Cast<CalibCurveType>())
            {
                CurveType.Add(new SelectedItem(value.ToString(), value.GetDescription(lang)));
            }

            foreach (var value in Enum.GetValues(typeof(CalibCurveZero)).Cast<CalibCurveZero>())
            {
                ZeroType.Add(new SelectedItem(value.ToString(), value.GetDescription(lang)));
            }
        }

        /// <summary>
        /// Runs each time the parent sets parameters. While the drawer is open and a Context row is
        /// given, it reloads the compound and rebuilds the grid, so a new selection in the parent
        /// shows without another Update call. While the drawer is closed, new parameters change
        /// nothing.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            if (Context != null && IsOpen)
            {
                _guid = Context.GetValue("Guid")?.ToString() ?? "";
                _name = DataSource.Calibs.List.Find(a => a.Guid == _guid)?.name ?? "";
                _context = InitDetailDynamicContext(_guid);

                //initialize the  curveType and zeroType by calib curve.
                var calibCurve = DataSource.Calibs.Curve.Find(i => i.Name == _name);

                // Without a curve of that name, the selectors keep their previous values.
                if (calibCurve != null)
                {
                    _currentCurveType = calibCurve.Type.ToString();
                    _currentZeroType = calibCurve.Zero.ToString();
                }
            }
        }

        private Task OnZeroTypeChanged(string newVal)
        {
            // Selecting the current value again is ignored. The new value is kept even when
            // Algorithm is not a ChromAlgorithm, and in that case nothing is applied.
            if (newVal != _currentZeroType)
            {
                _currentZeroType = newVal;
                //string -> enum
                var zeroType = Enum.Parse<CalibCurveZero>(newVal);

                //applying to algorithm service
                if (DataSource.Algorithm is ChromAlgorithm algorithmSvr)
                {
                    // Changes only the curve of the compound named _name. PelbenorCorrectionConfig
                    // applies the same change to all curves.
                    algorithmSvr.SetCalibCurve(_name, zeroType);
                }

                // Re-renders the drawer, which hands Calibs and the algorithm to the plot again.
                StateHasChanged();
            }

            return Task.CompletedTask;
        }

        private Task OnCurveTypeChanged(string newVal)
        {
            if (newVal != _currentCurveType)
            {
                _currentCurveType = newVal;
                //string -> enum
                var curveType = Enum.Parse<CalibCurveType>(newVal);

                //applying to algorithm service
                if (DataSource.Algorithm is ChromAlgorithm algorithmSvr)
                {
                    // Curve type changes go to the curve of _name only, as zero type changes do.
                    algorithmSvr.SetCalibCurve(_name, curveType);
                }

                StateHasChanged();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the drawer for the given grid row. It reads the row's Guid, resolves the compound
        /// name, builds the detail grid and loads the curve settings, then sets IsOpen and
        /// re-renders. A null row does nothing.
        /// </summary>
        public void Update(IDynamicObject context)
        {
            if (context != null)
            {
                _guid = context.GetValue("Guid")?.ToString() ?? "";
                _name = DataSource.Calibs.List.Find(a => a.Guid == _guid)?.name ?? "";
                _context = InitDetailDynamicContext(_guid);

                //initialize the  curveType and zeroType by calib curve.
                var calibCurve = DataSource.Calibs.Curve.Find(i => i.Name == _name);

                if (calibCurve != null)
                {
                    _currentCurveType = calibCurve.Type.ToString();
                    _currentZeroType = calibCurve.Zero.ToString();
                }

                // IsOpen is set only after the grid is built, so the first render of the open
                // drawer already has _context.
                IsOpen = true;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Wraps InitDetailTableContext for guid. The callback it passes rebuilds the context from
        /// the Guid the grid hands back and re-renders, so each add, edit or delete in the detail
        /// grid shows the rebuilt rows.
        /// </summary>
        private DynamicObjectContext InitDetailDynamicContext(string guid)
        {
            return ChromaService.InitDetailTableContext(
                this,
                DataSource,
                DetailName,
                parentGuid =>
                {
                    _context = InitDetailDynamicContext(parentGuid);
                    StateHasChanged();
                },
                Localizer,
                PelbenorLocalizer,
                guid: guid
            );
        }

        /// <summary>
        /// Stores a column visibility change. A fresh detail table is localized so columnName can
        /// be matched, and the flag is changed. The table is then switched back to stored names and
        /// applied, which also copies the visibility into the column cache and recalculates the
        /// curve. The view config is refreshed and the grid rebuilt.
        /// </summary>
        private Task OnToggleDetailColVisible(string columnName, bool visible)
        {
            var tData = ChromaService.GetCalibDetailTable(DataSource, DetailName, _name);
            tData = PelbenorLocalizer.GetLocalizedTableByCulture(TableType.PelbenorCalibDetail, tData, CultureInfo.CurrentUICulture.ToLanguageDef());

            var col = tData.ColParams.FirstOrDefault(col => col.Name == columnName);
            if (col != null)
            {
                col.DefaultVisible = visible;
            }

            //从表格数据中获取语言表格
            tData = PelbenorLocalizer.DeLocalizedTableByCulture(TableType.PelbenorCalibDetail, tData, CultureInfo.CurrentUICulture.ToLanguageDef());

            //保存表格数据
            ChromaService.ApplyCalibDetailTable(DataSource, tData, DetailName, _name);
            ViewConfigs.GetInstance().RefreshTableColumnConfig(DetailName, tData.ColParams);

            //重新刷新数据表格
            _context = InitDetailDynamicContext(_guid);
            StateHasChanged();

            return Task.CompletedTask;
        }

        //close the detail drawer. when you click the close button
        private Task OnClickClose()
        {
            // Only the flag changes here; the drawer closes when IsOpen is next handed to Drawer
            // on a render.
            if (IsOpen)
            {
                IsOpen = false;
            }

            return Task.CompletedTask;
        }

        // render the drawer which holds the detail content.
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The drawer is always part of the tree, and IsOpen decides whether it shows.
            builder.OpenComponent<Drawer>(0);
            builder.AddAttribute(1, "Placement", Placement.Right);
            builder.AddAttribute(2, "ShowBackdrop", false);
            builder.AddAttribute(3, "IsOpen", IsOpen);
            builder.AddAttribute(4, "AllowResize", true);
            builder.AddAttribute(5, "class", "drawer-correction");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildDrawerContent);
            builder.CloseComponent();
        }

        // render the header, the curve selectors, the detail table and the calib plot.
        private void BuildDrawerContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DrawerHeader>(0);
            builder.AddAttribute(1, "Title", _name);
            builder.AddAttribute(2, "OnClose", new Func<Task>(OnClickClose));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "drawer-body-main scroll");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row-container");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "row form-inline g-2");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-12");
            builder.OpenComponent<Select<string>>(11);
            builder.AddAttribute(12, "Items", ZeroType);
            builder.AddAttribute(13, "ShowLabel", (bool?)true);
            builder.AddAttribute(14, "DisplayText", Localizer["ZeroType"].Value);
            builder.AddAttribute(15, "Value", _currentZeroType);
            builder.AddAttribute(16, "OnValueChanged", new Func<string, Task>(OnZeroTypeChanged));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-12");
            builder.OpenComponent<Select<string>>(19);
            builder.AddAttribute(20, "Items", CurveType);
            builder.AddAttribute(21, "ShowLabel", (bool?)true);
            builder.AddAttribute(22, "DisplayText", Localizer["CurveType"].Value);
            builder.AddAttribute(23, "Value", _currentCurveType);
            builder.AddAttribute(24, "OnValueChanged", new Func<string, Task>(OnCurveTypeChanged));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            if (_context != null)
            {
                builder.OpenComponent<Table<DynamicObject>>(25);
                builder.AddAttribute(26, "DynamicContext", (IDynamicObjectContext)_context);
                builder.AddAttribute(27, "class", "p-2");
                builder.AddAttribute(28, "IsStriped", true);
                builder.AddAttribute(29, "IsBordered", true);
                builder.AddAttribute(30, "IsExcel", true);
                builder.AddAttribute(31, "IsPopoverToolbarDropdownButton", true);
                builder.AddAttribute(32, "ShowToolbar", true);
                builder.AddAttribute(33, "ShowEditButton", false);
                builder.AddAttribute(34, "ShowRefresh", false);
                builder.AddAttribute(35, "ShowColumnList", true);
                // Visibility changes from the column list go through OnToggleDetailColVisible,
                // which stores them.
                builder.AddAttribute(36, "OnColumnVisibleChanged", new Func<string, bool, Task>(OnToggleDetailColVisible));
                builder.CloseComponent();

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "drawer-correction-plot");
                builder.OpenComponent<PelbenorPlotCalib>(39);
                // The plot gets the whole calibration list and the algorithm, and CpdName narrows
                // it to one compound.
                builder.AddAttribute(40, "Calibs", DataSource.Calibs);
                builder.AddAttribute(41, "AlgorithmSerivce", DataSource.Algorithm);
                builder.AddAttribute(42, "CpdName", _name);
                builder.AddAttribute(43, "XAxisArea", PlotBaseCfg.XAxisArea);
                // Read again on every render from the global configuration, so a change made in
                // PelbenorCorrectionConfig shows the next time this drawer renders.
                builder.AddAttribute(44, "ShowFormula", ChannelCfg.ShowCalibFormula);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
    #endregion



    #region PelbenorCorrection Select Component

    public class PelbenorCorrectionConfig : ComponentBase
    {
        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorCorrection>? Localizer { get; set; }

        // the data source can use Chroma API get/set 
        [Parameter]
        [NotNull]
        public ChannelDataPackage? DataSource { get; set; }

        // get the channel configuration from the global chroma configuration.
        private PlotChannelUsrCfg ChannelCfg => ProChromCfg.GetInstance().UsrCfg.Channels[DataSource.Index];

        // initialize a zeroList
        private readonly List<SelectedItem> ZeroType = new();

        // initialize a curveList
        private readonly List<SelectedItem> CurveType = new();

        // initialize the curveType. if muted, you should reset it in the OnValueChanged callback function.
        private string _currentCurveType = CalibCurveType.None.ToString();

        // initialize the zeroType. if muted, you should reset it in the OnValueChanged callback function.
        private string _currentZeroType = CalibCurveZero.None.ToString();

        /// <summary>
        /// Mirrors ChannelCfg.ShowCalibFormula for the switch. It is read once in OnInitialized and
        /// updated in OnFormulaChanged.
        /// </summary>
        private bool _formula;

        // called when the component is initialized 
        protected override void OnInitialized()
        {
            // call the base class to do routine component works 
            base.OnInitialized();

            // change the culture to languageDef using the extensions.
            var lang = CultureInfo.CurrentCulture.ToLanguageDef();

            // initialize the CurveType list.
            foreach (var value in Enum.GetValues(typeof(CalibCurveType)).Cast<CalibCurveType>())
            {
                // get the multi-culture string of 'CurveType' (CurveType == Multi-culture string)
                CurveType.Add(new SelectedItem(value.ToString(), value.GetDescription(lang)));
            }
            // initialize the ZeroType list.
            foreach (var value in Enum.GetValues(typeof(CalibCurveZero)).Cast<CalibCurveZero>())
            {
                ZeroType.Add(new SelectedItem(value.ToString(), value.GetDescription(lang)));
            }
            // initialize the formula state by channel configuration.
            _formula = ChannelCfg.ShowCalibFormula;

            // initialize the  curveType and zeroType by calib curve.
            var curve = DataSource.Calibs.Curve.FirstOrDefault();
            // Both selectors start from the first curve of the channel, so they show that curve's
            // settings even when other curves differ. A channel without curves shows None.
            if (curve != null)
            {
                _currentCurveType = curve.Type.ToString();
                _currentZeroType = curve.Zero.ToString();
            }
        }

        // the call back function of ZeroType Switch.
        private Task OnZeroTypeChanged(string newVal)
        {
            if (newVal != _currentZeroType)
            {
                _currentZeroType = newVal;
                //string -> enum
                var zeroType = Enum.Parse<CalibCurveZero>(newVal);

                //applying to algorithm service
                if (DataSource.Algorithm is ChromAlgorithm algorithmSvr)
                {
                    // Goes to SetCalibCurveAll rather than the per-compound SetCalibCurve the
                    // drawer uses. No re-render is requested here.
                    algorithmSvr.SetCalibCurveAll(zeroType);
                }
            }

            return Task.CompletedTask;
        }

        // the call back function of CurveType Switch.
        private Task OnCurveTypeChanged(string newVal)
        {
            if (newVal != _currentCurveType)
            {
                _currentCurveType = newVal;
                //string -> enum
                var curveType = Enum.Parse<CalibCurveType>(newVal);

                //applying to algorithm service
                if (DataSource.Algorithm is ChromAlgorithm algorithmSvr)
                {
                    // As with the zero type, the value is always kept but applied only when
                    // Algorithm is a ChromAlgorithm.
                    algorithmSvr.SetCalibCurveAll(curveType);
                }
            }

            return Task.CompletedTask;
        }

        // the call back function of showCalibFormula Switch.
        private Task OnFormulaChanged(bool newVal)
        {
            _formula = newVal;

            //applying
            ChannelCfg.ShowCalibFormula = newVal;
            // Saved to the user configuration at once, so the value outlives this component.
            ProChromCfg.GetInstance().SaveUsrCfg();

            return Task.CompletedTask;
        }

        // render the zero type, curve type and formula switches.
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-2 form-inline");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-12");
            builder.OpenComponent<Select<string>>(4);
            builder.AddAttribute(5, "Items", ZeroType);
            builder.AddAttribute(6, "ShowLabel", (bool?)true);
            builder.AddAttribute(7, "DisplayText", Localizer["ZeroType"].Value);
            builder.AddAttribute(8, "Value", _currentZeroType);
            builder.AddAttribute(9, "OnValueChanged", new Func<string, Task>(OnZeroTypeChanged));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col-12");
            builder.OpenComponent<Select<string>>(12);
            builder.AddAttribute(13, "Items", CurveType);
            builder.AddAttribute(14, "ShowLabel", (bool?)true);
            builder.AddAttribute(15, "DisplayText", Localizer["CurveType"].Value);
            builder.AddAttribute(16, "Value", _currentCurveType);
            builder.AddAttribute(17, "OnValueChanged", new Func<string, Task>(OnCurveTypeChanged));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "col-12");
            builder.OpenComponent<Switch>(20);
            builder.AddAttribute(21, "ShowLabel", (bool?)true);
            builder.AddAttribute(22, "DisplayText", Localizer["ShowFormula"].Value);
            builder.AddAttribute(23, "Value", _formula);
            builder.AddAttribute(24, "OnValueChanged", new Func<bool, Task>(OnFormulaChanged));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
    #endregion

}
