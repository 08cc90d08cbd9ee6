/*
 * Hosts the events grid of the method being edited. Each action (moving rows, sorting, toggling a
 * column, switching the event-list mode, a parameter check) records its state in properties and
 * then rebuilds the grid context through InitDataTableContext and re-renders. ProcessType and
 * ActiveRowGuid are handed to a single rebuild and then cleared. Column visibility is written back
 * to MtdService and to ViewConfigs under the "GridEvent" key.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;
using PelteTor.Common;
using PelteTor.Service;
using PelteTor.Logger;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using PelbenorAdmin.Authentication;

namespace Pelbenor.Components.Core
{
    public partial class PelbenorEvents
    {
        /// <summary>
        /// Filled by the callback passed to InitDataTableContext with the table that the context
        /// was built from.
        /// </summary>
        private TableData? _tableData = null;
        private DataTableDynamicContext DataTableDynamicContext { get; set; }
        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorEvents>? Localizer { get; set; }
        [Inject]
        [NotNull]
        private IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }
        [Parameter]
        public Func<Task>? OnEventListChanged { get; set; }
        private bool IsEventList { get; set; } = false;

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // The same key the row component uses, so both work on one stored table.
            CtrlName = "GridEvent";
        }

        private void InitDataTableContext()
        {
            DataTableDynamicContext = MethodTableExtensions.InitDataTableContext(MtdService, this, TableType.EventTable, CtrlName, PelbenorLocalizer,
                () =>
                {
                    InitDataTableContext();
                    StateHasChanged();
                }, SortName, SortOrder, ActiveRowGuid, ProcessType, d => _tableData = d);
            // Cleared after use so a later sort or toggle does not repeat the move or reselect the
            // row.
            ProcessType = null;
            ActiveRowGuid = null;
        }

        private DataProcessType? ProcessType { get; set; } = null;
        private string? ActiveRowGuid { get; set; } = null;
        private Task MoveData(IEnumerable<DynamicObject> items, DataProcessType dataProcessType)
        {
            ProcessType = dataProcessType;
            // The first moved row's Guid marks the row to keep active after the rebuild.
            ActiveRowGuid = items.First().GetValue("Guid")?.ToString();
            InitDataTableContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        private string? SortName { get; set; } = null;
        private SortOrder SortOrder { get; set; } = SortOrder.Unset;

        private string OnSort(string sortName, SortOrder sortOrder)
        {
            // The grid reports the localized header; it is mapped back to the column enum, and its
            // description is stored without a language argument.
            SortName = sortName.ParseFromDesc<EventTableColID>(CultureInfo.CurrentUICulture.ToLanguageDef()).GetDescription();
            SortOrder = sortOrder;
            InitDataTableContext();
            StateHasChanged();
            // The returned text is always empty.
            return "";
        }
        private Task OnToggleColumnVisible(string columnName, bool visible)
        {
            var mtd = MtdService.EditingMtd;
            var td = MtdService.GetMtdTable(mtd, CtrlName);
            // Localized first so columnName, a displayed header, can match ColParams names, then
            // de-localized before the table is applied and the column configuration refreshed.
            td = PelbenorLocalizer.GetLocalizedTableByCulture(TableType.EventTable, td, CultureInfo.CurrentUICulture.ToLanguageDef());
            var cf = td.ColParams.FirstOrDefault(col => col.Name == columnName);
            if (cf != null)
                cf.DefaultVisible = visible;
            td = PelbenorLocalizer.DeLocalizedTableByCulture(TableType.EventTable, td, CultureInfo.CurrentUICulture.ToLanguageDef());
            MtdService.ApplyMtdTable(mtd, td, CtrlName);
            ViewConfigs.GetInstance().RefreshTableColumnConfig(CtrlName, td.ColParams);
            InitDataTableContext();
            StateHasChanged();
            return Task.CompletedTask;
        }
        /// <summary>
        /// MtdValues and the parent see the new mode before the grid is rebuilt; any exception is
        /// logged and not rethrown.
        /// </summary>
        private async Task OnValueChanged(bool val)
        {
            IsEventList = val;
            try
            {
                if (MtdValues != null)
                {
                    MtdValues.IsEventList = IsEventList;
                    if (OnEventListChanged != null)
                        await OnEventListChanged();
                }
                InitDataTableContext();
                StateHasChanged();
            }
            catch (Exception ec)
            {
                Log.Error(ec);
            }
        }
        protected override Task<bool> OnCheckParameters() 
        {
            // The mode is taken from MtdValues each time parameters are checked, and the check
            // always passes.
            if (MtdValues != null)
                IsEventList = MtdValues.IsEventList;
            InitDataTableContext();
            return Task.FromResult<bool>(true);
        }
    }
}
