/*
 * Renders the calibration entries of a ChannelDataPackage as a BootstrapBlazor dynamic table
 * inside a context-menu zone, with a detail panel beside it and a spreadsheet view in an iframe
 * that can replace the table. Each change path (parameter updates, column toggles, retention-time
 * and area replacement, importing results) alters DataSource or its stored table layout, then
 * rebuilds CorrectionDynamicContext through InitDynamicContext and re-renders. Rows are mapped
 * back to calibration entries by the peak-name or Guid value read from the dynamic row. Selecting
 * a row from code sets _scrollToRow, so the next OnAfterRenderAsync scrolls the table through the
 * component's script module.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// The script module named here is loaded for the component and is the target of the "scroll"
    /// call made in OnAfterRenderAsync.
    /// </summary>
    [JSModuleAutoLoader("./_content/Pelbenor.Components.Core/Components/Data/PelbenorCorrection.razor.js")]
    public class PelbenorCorrection : PelbenorComponentBase
    {
        /// <summary>
        /// Receives the calibration entries that match the user's table selection, as built in
        /// OnSelectedRowsChanged; selections set from code through UpdateSelectedRow or
        /// SetCalibSelectGuid do not raise it.
        /// </summary>
        [Parameter]
        public Func<List<PeakStruct>, Task>? SelectedRowsChanged { get; set; }

        /// <summary>
        /// Invoked from OnClickRowCallback with the first calibration entry whose Guid equals the
        /// clicked row's Guid; when no entry matches, Find yields null and that null is what gets
        /// passed.
        /// </summary>
        [Parameter]
        public Func<PeakStruct, Task>? RowClicked { get; set; }

        /// <summary>
        /// Supplies the Results and Calibs lists that the handlers read and change; outside
        /// Configure and OnImportCalibration it is used without a null check, so it must be set
        /// before the user interacts.
        /// </summary>
        [Parameter, NotNull]
        public ChannelDataPackage? DataSource { get; set; }

        /// <summary>
        /// Cascaded from an enclosing Tab; Configure uses it to activate the first tab.
        /// </summary>
        [CascadingParameter]
        public Tab? Tab { get; set; }

        /// <summary>
        /// Builds the table context and loads and stores the calibration table layout under
        /// CtrlName.
        /// </summary>
        [Parameter, NotNull]
        public IChromaService? ChromaService { get; set; }

        [Inject, NotNull]
        private IStringLocalizer<PelbenorCorrection>? Localizer { get; set; }

        [Inject, NotNull]
        private IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }

        /// <summary>
        /// Key under which the table layout is loaded, applied and refreshed in ViewConfigs; every
        /// call in this class passes the same value.
        /// </summary>
        private string CtrlName { get; set; } = nameof(PelbenorCorrection);

        /// <summary>
        /// Replaced on every InitDynamicContext call, so row objects taken from an earlier build
        /// belong to a discarded context; that is why OnParametersSet looks up _context again by
        /// peak name.
        /// </summary>
        private DataTableDynamicContext? CorrectionDynamicContext { get; set; }

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it stays null until the first render
        /// has completed.
        /// </summary>
        [NotNull]
        private PelbenorCorrectionDetail? _detail;

        /// <summary>
        /// Row shown in the detail panel, passed as its Context parameter on every render.
        /// </summary>
        private IDynamicObject? _context;

        /// <summary>
        /// Requests a fresh context from the service and hands it a callback that rebuilds the
        /// context again and re-renders, so any later use of that callback by the service refreshes
        /// this table.
        /// </summary>
        public void InitDynamicContext()
        {
            CorrectionDynamicContext = ChromaService.InitDataTableContext(this, DataSource, CtrlName, () =>
            {
                InitDynamicContext();
                StateHasChanged();
            }, Localizer, PelbenorLocalizer);
        }

        /// <summary>
        /// Selects the one row whose peak-name value equals peakName. The column key is the
        /// PeakName description for the current culture, so it must match the key the context was
        /// built with. An empty name or a missing context leaves the selection untouched; a name
        /// with no matching row clears the selection and does not re-render.
        /// </summary>
        public void UpdateSelectedRow(string peakName)
        {
            if (CorrectionDynamicContext != null && !string.IsNullOrEmpty(peakName))
            {
                var item = CorrectionDynamicContext.GetItems().FirstOrDefault(i =>
                {
                    return i.GetValue(CalibColumnID.PeakName.GetDescription(CultureInfo.CurrentCulture.ToLanguageDef()))?.ToString() == peakName;
                });

                SelectedRows.Clear();
                if (item is DynamicObject dy)
                {
                    SelectedRows.Add(dy);
                    // The scroll waits for OnAfterRenderAsync so the row is already rendered as
                    // selected when the script runs.
                    _scrollToRow = true;
                    StateHasChanged();
                }
            }
        }

        private List<DynamicObject> SelectedRows { get; set; } = new List<DynamicObject>();

        /// <summary>
        /// Each parameter set rebuilds the context. While the detail panel is open, _context is
        /// pointed at the new row object for the same peak. _context falls back to the first row
        /// only when it is null.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            InitDynamicContext();

            // Example: if the panel shows peak "A" and the rebuilt context still has a row named
            // "A", _context becomes that new row. If "A" is gone, the lookup yields null and the
            // next statement takes the first row instead.
            if (_detail != null && _detail.IsOpen)
                _context = CorrectionDynamicContext?.GetItems().FirstOrDefault(i => i.GetValue(CalibColumnID.PeakName.GetDescription(CultureInfo.CurrentCulture.ToLanguageDef()))?.ToString() == _context?.GetValue(CalibColumnID.PeakName.GetDescription(CultureInfo.CurrentCulture.ToLanguageDef()))?.ToString());

            _context ??= CorrectionDynamicContext?.GetItems().FirstOrDefault();
        }

        private bool _scrollToRow;

        /// <summary>
        /// The flag is cleared before awaiting the script call, so a render that runs during the
        /// await does not trigger a second scroll.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            if (_scrollToRow)
            {
                _scrollToRow = false;
                await InvokeVoidAsync("scroll", Id);
            }
        }

        /// <summary>
        /// Activates tab index 0 only when a data source is present; with no enclosing Tab it does
        /// nothing.
        /// </summary>
        public Task Configure()
        {
            if (DataSource != null)
                Tab?.ActiveTab(0);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores a column's visibility when the user shows or hides it. The layout is localized
        /// for the current UI culture so columnName is matched against the localized column names.
        /// The flag is then set, and the layout is de-localized before ApplyCalibTable stores it.
        /// ViewConfigs gets the same column parameters, and the context is rebuilt. An unknown
        /// column name changes no flag but still re-applies the layout and rebuilds.
        /// </summary>
        private Task OnToggleColumnVisible(string columnName, bool visible)
        {
            var tablec = ChromaService.GetCalibTable(DataSource, CtrlName);
            tablec = PelbenorLocalizer.GetLocalizedTableByCulture(TableType.Correction_TableView, tablec, CultureInfo.CurrentUICulture.ToLanguageDef());
            var col = tablec.ColParams.FirstOrDefault(col => col.Name == columnName);
            if (col != null)
                col.DefaultVisible = visible;
            tablec = PelbenorLocalizer.DeLocalizedTableByCulture(TableType.Correction_TableView, tablec, CultureInfo.CurrentUICulture.ToLanguageDef());
            ChromaService.ApplyCalibTable(DataSource, tablec, CtrlName);
            ViewConfigs.GetInstance().RefreshTableColumnConfig(CtrlName, tablec.ColParams);

            InitDynamicContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// While the detail panel is open it follows the clicked row; the clicked row's Guid then
        /// selects the calibration entry handed to RowClicked. Exceptions are logged, and the click
        /// completes normally.
        /// </summary>
        private Task OnClickRowCallback(IDynamicObject context)
        {
            try
            {
                // 记录弹窗内容
                if (_detail.IsOpen)
                {
                    _context = context;
                    _detail.Update(context);
                }

                if (RowClicked != null && context is not null)
                {
                    var guid = context.GetValue(nameof(ResultLite.Guid))?.ToString() ?? "";
                    var peak = DataSource.Calibs.List.Find(a => a.Guid == guid);
                    return RowClicked.Invoke(peak);
                }
            }
            catch (Exception ex)
            {
                PelteTor.Logger.Log.Error(ex);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Passes the result and calibration lists to ReplaceAllRT, then rebuilds the context so
        /// the table shows the new values; the menu item and its value are not read.
        /// </summary>
        private Task OnReplaceAllRT(ContextMenuItem item, object val)
        {
            PelbenorChromaExtensions.ReplaceAllRT(DataSource.Results.List, DataSource.Calibs.List);
            InitDynamicContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Acts only when val is a DynamicObject row. Its peak name selects the first calibration
        /// entry with that name for ReplaceSingleRT. For a non-row value, an unknown name or a
        /// logged exception the data stays unchanged, but the table is still rebuilt.
        /// </summary>
        private Task OnReplaceSelectedRT(ContextMenuItem item, object val)
        {
            try
            {
                if (val is DynamicObject dy)
                {
                    var name = dy.GetValue(CalibColumnID.PeakName.GetDescription(CultureInfo.CurrentCulture.ToLanguageDef()));
                    var peak = DataSource.Calibs.List.Find(a => a.name == name?.ToString());
                    if (peak != null)
                        PelbenorChromaExtensions.ReplaceSingleRT(DataSource.Results.List, peak);
                }
            }
            catch (Exception ex)
            {
                PelteTor.Logger.Log.Error(ex);
            }

            InitDynamicContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        private Task OnReplaceAllArea(ContextMenuItem item, object val)
        {
            PelbenorChromaExtensions.ReplaceAllArea(DataSource.Results.List, DataSource.Calibs.List);
            InitDynamicContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Area counterpart of OnReplaceSelectedRT: the first calibration entry named like the row
        /// is passed to ReplaceSingleArea, and the table is rebuilt whether or not an entry was
        /// found.
        /// </summary>
        private Task OnReplaceSelectedArea(ContextMenuItem item, object val)
        {
            if (val is DynamicObject dy)
            {
                var name = dy.GetValue(CalibColumnID.PeakName.GetDescription(CultureInfo.CurrentCulture.ToLanguageDef()));
                var peak = DataSource.Calibs.List.Find(a => a.name == name?.ToString());
                if (peak != null)
                    PelbenorChromaExtensions.ReplaceSingleArea(DataSource.Results.List, peak);
            }
            InitDynamicContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shared by the toolbar import button and the last context-menu item. Result2CalibTable
        /// receives the result list and the Calibs package. When its returned message reports
        /// failure, Info is only logged under a "[CalibTable]" prefix. The table is rebuilt in
        /// either case.
        /// </summary>
        private Task OnImportCalibration()
        {
            if (DataSource is not null)
            {
                var msg = PelbenorChromaExtensions.Result2CalibTable(DataSource.Results.List, DataSource.Calibs);
                if (!msg.Result)
                    PelteTor.Logger.Log.Error("[CalibTable] " + msg.Info);
            }

            InitDynamicContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shows the first selected row in the detail panel, or the table's first row when nothing
        /// is selected; with an empty table nothing changes.
        /// </summary>
        private Task ShowDetail(IEnumerable<IDynamicObject> items)
        {
            IDynamicObject? context = items.FirstOrDefault();
            if (context == null)
                context = CorrectionDynamicContext?.GetItems().FirstOrDefault();

            if (context != null)
            {
                _context = context;
                _detail.Update(context);
            }
            return Task.CompletedTask;
        }

        [Inject, NotNull]
        private DialogService? DialogService { get; set; }

        /// <summary>
        /// Opens a medium-size dialog hosting PelbenorCorrectionConfig with this component's
        /// DataSource; the selected items are not used.
        /// </summary>
        private Task ShowConfig(IEnumerable<IDynamicObject> items)
        {
            return DialogService.Show(new DialogOption() { Title = Localizer["CalibCfg"], Size = Size.Medium, Component = BootstrapDynamicComponent.CreateComponent<PelbenorCorrectionConfig>(new Dictionary<string, object?>() {
                {"DataSource",DataSource}
            }) });
        }

        /// <summary>
        /// Stores the new selection, then maps each selected row's peak name to a calibration entry
        /// for SelectedRowsChanged. The lookup skips entries whose level is above 1, so for a name
        /// shared by several entries the first one at level 1 or lower is used. Rows with an empty
        /// name or no such entry are left out. Example: selecting rows "A" and "B" when only "A"
        /// has a matching entry passes a one-item list.
        /// </summary>
        private Task OnSelectedRowsChanged(List<DynamicObject> items)
        {
            SelectedRows = items;
            if (SelectedRowsChanged is null)
                return Task.CompletedTask;

            List<PeakStruct>? peaks = new();
            try
            {
                if (CorrectionDynamicContext == null)
                    return Task.CompletedTask;

                foreach (var item in items)
                {
                    var name = item.GetValue(CalibColumnID.PeakName.GetDescription(CultureInfo.CurrentCulture.ToLanguageDef()))?.ToString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        var peak = DataSource.Calibs.List.Find(a => a.name == name?.ToString() && !(a.level > 1));
                        if (peak != null)
                            peaks.Add(peak);
                    }
                }
                return SelectedRowsChanged.Invoke(peaks);
            }
            catch (Exception ex)
            {
                PelteTor.Logger.Log.Error(ex);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// When true, BuildRenderTree renders only the spreadsheet iframe in place of the table.
        /// </summary>
        private bool _isExcel;

        /// <summary>
        /// Anonymous object built by SwitchExcel and handed to the iframe's Data parameter.
        /// </summary>
        private object? _excelData;

        /// <summary>
        /// Switches to the spreadsheet view, building its data from the stored layout localized for
        /// the current UI culture. The column names form the header list, each DataRow becomes a
        /// list of cell values in column order, and ColParams is sent as columnSetting.
        /// </summary>
        private Task SwitchExcel()

        {
            _isExcel = true;
            var tablec = ChromaService.GetCalibTable(DataSource, CtrlName);
            tablec = PelbenorLocalizer.GetLocalizedTableByCulture(TableType.Correction_TableView, tablec, CultureInfo.CurrentUICulture.ToLanguageDef());

            var columns = new List<object>(50);

            foreach (DataColumn column in tablec.Items.Columns)
            {
                columns.Add(column.ColumnName);
            }
            var tableItems = new List<List<object>>(50);
            var unmergecells = new List<object>(50);

            foreach (DataRow row in tablec.Items.Rows)
            {
                var rowd = new List<object>(columns.Count);
                foreach (DataColumn column in tablec.Items.Columns)
                {
                    object val = row[column];

                    // Example: a cell holding double.NaN is sent as the string "0", while 12.5 is
                    // sent unchanged; values of other types always pass through as stored.
                    if (val is double vald)
                    {
                        if (double.IsNaN(vald))
                        {
                            val = "0";
                        }
                    }

                    rowd.Add(val);
                }
                tableItems.Add(rowd);
            }
            _excelData = new
            {
                columns,
                tableItems,
                columnSetting = tablec.ColParams,
                unmergecells
            };

            // The button calls this through OnClickWithoutRender, so this explicit re-render is
            // what swaps the table for the iframe.
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when the iframe posts back; it returns to the table view without applying the
        /// posted object.
        /// </summary>
        private Task OnPostDataAsync(object data)
        {
            _isExcel = false;
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gives the Guid of the first selected row, or null when nothing is selected or the row
        /// has no Guid value.
        /// </summary>
        public string? GetCalibSelectGuid()
        {
            return SelectedRows.FirstOrDefault()?.GetValue(nameof(ResultLite.Guid))?.ToString();
        }

        /// <summary>
        /// Replaces the selection with the row whose Guid matches and schedules a scroll to it.
        /// With no match or no context, the selection is just cleared and no render is requested.
        /// </summary>
        public Task SetCalibSelectGuid(string guid)
        {
            SelectedRows.Clear();
            if (CorrectionDynamicContext != null)
            {
                if (CorrectionDynamicContext.GetItems().FirstOrDefault(i => i.GetValue(nameof(ResultLite.Guid))?.ToString() == guid) is DynamicObject item)
                {
                    SelectedRows.Add(item);
                    _scrollToRow = true;
                    StateHasChanged();
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The spreadsheet branch returns early, so the table, context menu and detail panel are
        /// not rendered while the sheet is shown. Sequence numbers are fixed literals in each
        /// branch because Blazor's diffing relies on them staying stable.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (_isExcel)
            {
                builder.OpenComponent<IFrame>(0);
                builder.AddAttribute(1, "Src", "./luckysheet/correction/index.html");
                builder.AddAttribute(2, "Data", _excelData);
                builder.AddAttribute(3, "OnPostDataAsync", new Func<object, Task>(OnPostDataAsync));
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "correction form-toolbar");

            builder.OpenComponent<ContextMenuZone>(6);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildZoneContent);
            builder.CloseComponent();

            // The detail panel receives _context on each render, and its instance is captured into
            // _detail for the IsOpen checks and Update calls.
            builder.OpenComponent<PelbenorCorrectionDetail>(8);
            builder.AddAttribute(9, "DataSource", DataSource);
            builder.AddAttribute(10, "ChromaService", ChromaService);
            builder.AddAttribute(11, "Context", _context);
            builder.AddComponentReferenceCapture(12, value => _detail = (PelbenorCorrectionDetail)value);
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// SelectedRows is handed over as a list object, so the in-place Clear and Add in
        /// UpdateSelectedRow and SetCalibSelectGuid change the list the table reads at the next
        /// render.
        /// </summary>
        private void BuildZoneContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Table<DynamicObject>>(0);
            builder.AddAttribute(1, "DynamicContext", (IDynamicObjectContext?)CorrectionDynamicContext);
            builder.AddAttribute(2, "class", "table-correct");
            // The same Id is passed to the scroll script, which ties scrolling to this table.
            builder.AddAttribute(3, "Id", Id);
            builder.AddAttribute(4, "IsFixedHeader", true);
            builder.AddAttribute(5, "AllowResizing", true);
            builder.AddAttribute(6, "SelectedRows", SelectedRows);
            builder.AddAttribute(7, "ClientTableName", "correction");
            builder.AddAttribute(8, "IsBordered", true);
            builder.AddAttribute(9, "IsExcel", true);
            builder.AddAttribute(10, "IsPopoverToolbarDropdownButton", true);
            builder.AddAttribute(11, "EnableKeyboardNavigationCell", false);
            builder.AddAttribute(12, "ShowToolbar", true);
            builder.AddAttribute(13, "ShowEditButton", false);
            builder.AddAttribute(14, "ShowRefresh", false);
            builder.AddAttribute(15, "ShowColumnList", true);
            builder.AddAttribute(16, "OnColumnVisibleChanged", new Func<string, bool, Task>(OnToggleColumnVisible));
            builder.AddAttribute(17, "SelectedRowsChanged", EventCallback.Factory.Create<List<DynamicObject>>(this, OnSelectedRowsChanged));
            builder.AddAttribute(18, "OnClickRowCallback", new Func<DynamicObject, Task>(OnClickRowCallback));
            builder.AddAttribute(19, "TableToolbarTemplate", (RenderFragment)BuildToolbar);
            builder.AddAttribute(20, "TableExtensionToolbarBeforeTemplate", (RenderFragment)BuildExtensionToolbar);
            builder.CloseComponent();

            builder.OpenComponent<ContextMenu>(21);
            builder.AddAttribute(22, "ChildContent", (RenderFragment)BuildContextMenu);
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds three toolbar buttons: the configuration dialog, the detail panel and the import
        /// into the calibration table.
        /// </summary>
        private void BuildToolbar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TableToolbarButton<DynamicObject>>(0);
            builder.AddAttribute(1, "Color", Color.Primary);
            builder.AddAttribute(2, "Icon", "fa-solid fa-fw fa-gear");
            builder.AddAttribute(3, "OnClickCallback", new Func<IEnumerable<DynamicObject>, Task>(ShowConfig));
            builder.AddAttribute(4, "TooltipPlacement", Placement.Top);
            builder.AddAttribute(5, "TooltipText", (string)Localizer["ConfigButtonTooltipText"]);
            builder.AddAttribute(6, "TooltipTrigger", "hover");
            builder.CloseComponent();

            builder.OpenComponent<TableToolbarButton<DynamicObject>>(7);
            builder.AddAttribute(8, "Color", Color.Primary);
            builder.AddAttribute(9, "Icon", "fa-solid fa-crop");
            builder.AddAttribute(10, "OnClickCallback", new Func<IEnumerable<DynamicObject>, Task>(ShowDetail));
            builder.AddAttribute(11, "TooltipPlacement", Placement.Top);
            builder.AddAttribute(12, "TooltipText", (string)Localizer["DetailButtonTooltipText"]);
            builder.AddAttribute(13, "TooltipTrigger", "hover");
            builder.CloseComponent();

            builder.OpenComponent<TableToolbarButton<DynamicObject>>(14);
            builder.AddAttribute(15, "Color", Color.Primary);
            builder.AddAttribute(16, "Icon", "fa-solid fa-file-import");
            builder.AddAttribute(17, "OnClickCallback", new Func<IEnumerable<DynamicObject>, Task>(_ => OnImportCalibration()));
            builder.AddAttribute(18, "TooltipPlacement", Placement.Top);
            builder.AddAttribute(19, "TooltipText", (string)Localizer["ImportCorrection"]);
            builder.AddAttribute(20, "TooltipTrigger", "hover");
            builder.CloseComponent();
        }

        /// <summary>
        /// The button opens the spreadsheet view through SwitchExcel.
        /// </summary>
        private void BuildExtensionToolbar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Button>(0);
            builder.AddAttribute(1, "Color", Color.Secondary);
            builder.AddAttribute(2, "Icon", "fa-solid fa-table");
            builder.AddAttribute(3, "OnClickWithoutRender", new Func<Task>(SwitchExcel));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the menu for the ContextMenuZone around the table, with retention-time items,
        /// area items and import separated by dividers; each handler rebuilds the table after
        /// changing the data.
        /// </summary>
        private void BuildContextMenu(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ContextMenuItem>(0);
            builder.AddAttribute(1, "Text", (string)Localizer["ReplaceAllTime"]);
            builder.AddAttribute(2, "OnClick", new Func<ContextMenuItem, object, Task>(OnReplaceAllRT));
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuItem>(3);
            builder.AddAttribute(4, "Text", (string)Localizer["ReplaceSelectedTime"]);
            builder.AddAttribute(5, "OnClick", new Func<ContextMenuItem, object, Task>(OnReplaceSelectedRT));
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuDivider>(6);
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuItem>(7);
            builder.AddAttribute(8, "Text", (string)Localizer["ReplaceAllArea"]);
            builder.AddAttribute(9, "OnClick", new Func<ContextMenuItem, object, Task>(OnReplaceAllArea));
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuItem>(10);
            builder.AddAttribute(11, "Text", (string)Localizer["ReplaceSelectedArea"]);
            builder.AddAttribute(12, "OnClick", new Func<ContextMenuItem, object, Task>(OnReplaceSelectedArea));
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuDivider>(13);
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuItem>(14);
            builder.AddAttribute(15, "Text", (string)Localizer["ImportCorrection"]);
            builder.AddAttribute(16, "OnClick", new Func<ContextMenuItem, object, Task>((_, _) => OnImportCalibration()));
            builder.CloseComponent();
        }
    }
}
