using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using OxyPlot.Series;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using PelteTor.Chroma;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Peak-result table. Each rebuild of the table context reads the current DataSource, column
    /// settings, the unknown-peak toggle and the stored sort and active-row state. The JS module
    /// supplies the "scroll" call.
    /// </summary>
    [JSModuleAutoLoader("./_content/Pelbenor.Components.Core/Components/Data/PelbenorResult.razor.js")]
    public class PelbenorResult : PelbenorComponentBase
    {
        /// <summary>
        /// Set by UpdateSelectedRow and consumed in OnAfterRenderAsync, so scrolling runs only
        /// after the render that shows the new selection.
        /// </summary>
        bool _scrollToRow = false;
        [Inject]
        private IStringLocalizer<PelbenorResult>? Localizer { get; set; }
        [Inject, NotNull]
        private IChromaService? Chroma { get; set; }
        [Inject, NotNull]
        private ToastService? ToastService { get; set; }
        [Inject, NotNull]
        IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }
        private IEnumerable<PeakStruct>? PeakStructs { get; set; }

        [Parameter]
        public Func<Task>? OnImported { get; set; }

        [Parameter]
        public ChannelDataPackage? DataSource { get; set; }
        [Parameter]
        public bool IsShow { get; set; } = true;
        string CtrlName { get; set; } = TableType.PeakResult.ToString();
        [Parameter]
        public int Decimals { get; set; } = 4;
        [Parameter]
        public bool ShowUnknownPeaks { get; set; } = false;
        Color color { get; set; } = Color.Secondary;
        [Parameter]
        public Func<PeakStruct, Task>? RowClicked { get; set; }
        private DataTableDynamicContext? DataTableDynamicContext { get; set; }
        private List<DynamicObject> SelectedRows { get; set; } = [];
        string? SortName { get; set; }
        SortOrder SortOrder { get; set; }
        DataProcessType? ProcessType { get; set; }
        string? ActiveRowGuid { get; set; }

        /// <summary>  
        /// get or set selected rows  
        /// </summary>  
        [Parameter]
        public Func<List<PeakStruct>, Task>? SelectedRowsChanged { get; set; }

        /// <summary>
        /// Maps the clicked row back to its peak by the hidden "Guid" value. If no result has that
        /// Guid, RowClicked receives null. Exceptions are logged and the click completes normally.
        /// </summary>
        private Task OnClickRowCallback(DynamicObject context)
        {
            try
            {
                if (DataSource != null
                    && RowClicked != null
                    && context != null)
                {
                    var guid = context.GetValue("Guid")?.ToString() ?? "";
                    var peak = DataSource.Results.List.Find(a => a.Guid == guid);
                    return RowClicked(peak);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The context is rebuilt on every parameter set, so any change to DataSource or
        /// ShowUnknownPeaks from the parent shows on the next render.
        /// </summary>
        protected override void OnParametersSet()
        {
            InitDataTableContext();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            if (_scrollToRow)
            {
                // Cleared before the JS call so a render during the await does not scroll again.
                _scrollToRow = false;
                await InvokeVoidAsync("scroll", Id);
            }
        }
        private void InitDataTableContext()
        {
            // Without data the previous context, possibly null, stays in place.
            if (DataSource == null) { return; }
            // The callback lets the service request a rebuild plus re-render. Sort, active row and
            // process type are passed through so a rebuild keeps them.
            DataTableDynamicContext = Chroma.InitResultTableContext(this, DataSource, CtrlName, ShowUnknownPeaks, () =>
            {
                InitDataTableContext();
                StateHasChanged();
            }, Localizer, PelbenorLocalizer, SortName, SortOrder, ActiveRowGuid, ProcessType);

        }
        public void UpdateSelectedRow(string peakName)
        {
            if (DataTableDynamicContext != null && !string.IsNullOrEmpty(peakName))
            {
                // Matches on the PeakName column under its header in the current culture. Only the
                // first row with that name is selected.
                var row = DataTableDynamicContext.GetItems().FirstOrDefault(i => i.GetValue(ResultColID.PeakName.GetDescription(CultureInfo.CurrentCulture.ToLanguageDef(), true))?.ToString() == peakName);
                // The selection is cleared even when no row matches, but a re-render and scroll
                // are requested only on a match.
                SelectedRows.Clear();
                if (row is DynamicObject r)
                {
                    SelectedRows.Add(r);
                    _scrollToRow = true;

                    StateHasChanged();
                }
            }

        }
        private Task OnToggleColumnVisible(string columnName, bool visible)
        {
            if (DataSource == null)
            {
                return Task.CompletedTask;
            }
            var tableObj = Chroma.GetResultTable(DataSource, CtrlName, ShowUnknownPeaks);
            // columnName is the displayed header, so the table is localized before matching and
            // de-localized before being stored.
            tableObj = PelbenorLocalizer.GetLocalizedTableByCulture(TableType.PeakResult, tableObj, CultureInfo.CurrentUICulture.ToLanguageDef());
            var col = tableObj.ColParams.FirstOrDefault(col => col.Name == columnName);
            if (col != null)
            {
                col.DefaultVisible = visible;//不要修改原始数据，保留原始状态，否则语言切换时，列表存在字段缺失问题
            }
            tableObj = PelbenorLocalizer.DeLocalizedTableByCulture(TableType.PeakResult, tableObj, CultureInfo.CurrentUICulture.ToLanguageDef());
            Chroma.ApplyResultTable(DataSource, tableObj, CtrlName);//存储表设置

            ViewConfigs.GetInstance().RefreshTableColumnConfig(CtrlName, tableObj.ColParams);//刷新当前值，语言切换时，不会修改工作区的值

            InitDataTableContext();
            StateHasChanged();
            return Task.CompletedTask;
        }
        private async Task OnImportCalib(IEnumerable<DynamicObject> items)
        {
            if (DataSource != null)
            {
                // Rows without a Guid yield null and match no result.
                var ids = items.Select(i => i.GetValue("Guid")?.ToString()!);
                // New numeric names continue after the highest existing one, e.g. names "1", "2",
                // "5" give 6. A computed value of 0 or below restarts at 1.
                var id = 1;
                if (DataSource.Calibs.List.Count > 0)
                {
                    id = DataSource.Calibs.List.Max(a => AConvert.ToInt32(a.name)) + 1;
                }
                if (id <= 0) id = 1;
                foreach (var i in ids)
                {
                    var peakItem = DataSource.Results.List.Find(a => a.Guid == i);
                    if (peakItem != null)
                    {
                        var calibItem = peakItem.Clone();
                        // Unnamed peaks get the next free number. Named peaks keep their name and
                        // become the next level of it, e.g. two existing entries named "A" give
                        // level 3.
                        if (string.IsNullOrWhiteSpace(calibItem.name))
                        {
                            calibItem.name = id.ToString();
                            id++;//总体计数++
                        }
                        else
                        {
                            // Counted against the list as it grows, so repeated names within one
                            // import also get rising levels.
                            var count = DataSource.Calibs.List.FindAll(a => a.name == calibItem.name).Count;
                            calibItem.level = count + 1;
                        }
                        DataSource.Calibs.List.Add(calibItem.Clone());
                    }
                }
                // Shown even when no selected row matched a result.
                await ToastService.Information(Localizer!["ToastTitle"], Localizer?["ToastContent"], true);

                if (OnImported != null)
                {
                    await OnImported();
                }
            }
        }
        /// <summary>
        /// The selected rows are ignored; the conversion works on the whole result list.
        /// </summary>
        private async Task OnUnknown2Calib(IEnumerable<DynamicObject> items)
        {
            if (DataSource != null)
            {
                DataSource.Results.List.UnknownPeak2CalibTable(DataSource.Calibs);
                await ToastService.Information(Localizer!["ToastTitle"], Localizer?["ToastContent"], true);

                if (OnImported != null)
                {
                    await OnImported();
                }
            }
        }
        private Task OnShowUnknownPeaks(IEnumerable<DynamicObject> items)
        {
            ShowUnknownPeaks = !ShowUnknownPeaks;
            // Button colour follows the toggle: Success when unknown peaks are shown.
            color = ShowUnknownPeaks ? Color.Success : Color.Secondary;
            InitDataTableContext();
            StateHasChanged();
            return Task.CompletedTask;
        }
        /// <summary>
        /// The selection is kept even without a subscriber, so a later render still shows it. Rows
        /// whose Guid matches no result are left out of the list passed on.
        /// </summary>
        private Task OnSelectedRowsChanged(List<DynamicObject> items)
        {
            SelectedRows = items;
            if (SelectedRowsChanged == null)
                return Task.CompletedTask;
            List<PeakStruct> pks = new List<PeakStruct>();
            try
            {
                if (DataTableDynamicContext == null) return Task.CompletedTask;
                var items0 = DataTableDynamicContext.GetItems().ToList();
                foreach (var item in items)
                {
                    var guid = item.GetValue("Guid")?.ToString();
                    var pk = DataSource?.Results.List.Find(a => a.Guid == guid);
                    if (pk != null)
                    {
                        pks.Add(pk);
                    }

                }

                return SelectedRowsChanged(pks);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Table<DynamicObject>>(0);
            builder.AddAttribute(1, "DynamicContext", DataTableDynamicContext);
            builder.AddAttribute(2, "class", "pelbenor-result");
            builder.AddAttribute(3, "Id", Id);
            builder.AddAttribute(4, "IsBordered", true);
            builder.AddAttribute(5, "IsExcel", true);
            builder.AddAttribute(6, "IsFixedHeader", true);
            builder.AddAttribute(7, "IsPopoverToolbarDropdownButton", true);
            builder.AddAttribute(8, "SelectedRows", SelectedRows);
            builder.AddAttribute(9, "ShowToolbar", true);
            builder.AddAttribute(10, "ShowColumnList", true);
            builder.AddAttribute(11, "AllowResizing", true);
            builder.AddAttribute(12, "ClientTableName", "result");
            // Only the three custom toolbar buttons are offered; default add/edit/delete buttons
            // are hidden.
            builder.AddAttribute(13, "ShowDefaultButtons", false);
            builder.AddAttribute(14, "ShowRefresh", false);
            builder.AddAttribute(15, "SelectedRowsChanged", EventCallback.Factory.Create<List<DynamicObject>>(this, OnSelectedRowsChanged));
            builder.AddAttribute(16, "OnColumnVisibleChanged", new Func<string, bool, Task>(OnToggleColumnVisible));
            builder.AddAttribute(17, "OnClickRowCallback", new Func<DynamicObject, Task>(OnClickRowCallback));
            builder.AddAttribute(18, "TableToolbarTemplate", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<TableToolbarButton<DynamicObject>>(19);
                toolbar.AddAttribute(20, "Color", Color.Primary);
                toolbar.AddAttribute(21, "Icon", "fa-solid fa-file-import");
                toolbar.AddAttribute(22, "Text", Localizer!["Import"].Value);
                toolbar.AddAttribute(23, "OnClickCallback", new Func<IEnumerable<DynamicObject>, Task>(OnImportCalib));
                toolbar.AddAttribute(24, "TooltipPlacement", Placement.Top);
                toolbar.AddAttribute(25, "TooltipText", Localizer!["ImportButtonTooltipText"].Value);
                toolbar.AddAttribute(26, "TooltipTrigger", "hover");
                toolbar.CloseComponent();

                toolbar.OpenComponent<TableToolbarButton<DynamicObject>>(27);
                toolbar.AddAttribute(28, "Color", color);
                toolbar.AddAttribute(29, "Icon", "fa-solid fa-fw fa-gear");
                toolbar.AddAttribute(30, "Text", Localizer!["ShowUnknownGroup"].Value);
                toolbar.AddAttribute(31, "OnClickCallback", new Func<IEnumerable<DynamicObject>, Task>(OnShowUnknownPeaks));
                toolbar.AddAttribute(32, "TooltipPlacement", Placement.Top);
                toolbar.AddAttribute(33, "TooltipText", Localizer!["UnknownButtonTooltipText"].Value);
                toolbar.AddAttribute(34, "TooltipTrigger", "hover");
                toolbar.CloseComponent();

                toolbar.OpenComponent<TableToolbarButton<DynamicObject>>(35);
                toolbar.AddAttribute(36, "Color", Color.Primary);
                toolbar.AddAttribute(37, "Icon", "fa-solid  fa-file-import");
                toolbar.AddAttribute(38, "Text", Localizer!["Unknown2Calib"].Value);
                toolbar.AddAttribute(39, "OnClickCallback", new Func<IEnumerable<DynamicObject>, Task>(OnUnknown2Calib));
                toolbar.AddAttribute(40, "TooltipPlacement", Placement.Top);
                toolbar.AddAttribute(41, "TooltipText", Localizer!["UnknownImportButtonTooltipText"].Value);
                toolbar.AddAttribute(42, "TooltipTrigger", "hover");
                toolbar.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
