/*
 * Renders and edits one row of the events grid. RenderCell picks each cell's choice list: first
 * from the table's column settings, then, for parameter columns, from the selections of the method
 * named in the row's step cell. OnCellValueChanged stores the edit, hands the whole table to
 * MtdService in culture-neutral form under the "GridEvent" key, localizes it again and copies the
 * matching row back into the displayed row.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Service;
using PelteTor.Logger;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using BootstrapBlazor.AzureTranslator;
using PelbenorAdmin.Authentication;

namespace Pelbenor.Components.Core
{
    public partial class PelbenorEventTableRow
    {
        /// <summary>
        /// Key under which MtdService stores this table; PelbenorEvents sets the same value.
        /// </summary>
        private const string CtrlName = "GridEvent";
        [Parameter]
        [NotNull]
        public TableRowContext<DynamicObject>? Context { get; set; }
        [Parameter]
        [NotNull]
        public TableData? TableData { get; set; }
        [Inject]
        [NotNull]
        private IMethodService? MtdService { get; set; }
        [Inject]
        [NotNull]
        private IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }

        private RenderFragment RenderCell(ITableColumn col) => builder =>
        {
            var row = Context.Row;
            var ld = CultureInfo.CurrentUICulture.ToLanguageDef();

            var colName = col.GetFieldName();
            // Cleared first so that items set while rendering an earlier cell do not remain when
            // this column has neither table items nor parameter selections.
            col.Items = null;
            // Only a column setting with the same name and at least one item supplies choices;
            // each value is used as both text and value.
            var items = TableData.ColParams.FirstOrDefault(i => i.Name == colName && i.Items.Any())?.Items;
            if (items != null)
                col.Items = items.Select(i => new SelectedItem(i, i)).ToList();
            // Event parameter columns are named "<param header>(n)" with n counting from 1.
            // With a header "Param", column "Param(2)" gives paramIdx 1.
            if (colName.Contains(EventTableColID.Params.GetDescription(ld) + "("))
            {
                var stepName = row.GetValue(EventTableColID.Step.GetDescription(ld));
                if (stepName != null)
                {
                    // The step cell holds a localized name, so it is turned back into a parameter
                    // name before the method is looked up.
                    var mtd = MtdService.GetMtdItem(PelbenorLocalizer.GetParamName(stepName.ToString(), ld));
                    int paramIdx = colName.Replace(EventTableColID.Params.GetDescription(ld), "").TrimStart('(').TrimEnd(')').ToInt32() - 1;
                    // The count check keeps paramIdx inside the method's parameter list; a step
                    // with fewer parameters keeps the table items.
                    if (mtd != null && mtd.Params.Count > paramIdx)
                    {
                        if (mtd.Params[paramIdx].Selections.Count > 0)
                        {

                            // Parameter selections replace the table's items only through
                            // PelteTorLocalizer. With any other localizer the table items stay.
                            if (PelbenorLocalizer is PelteTorLocalizer pelbenorLocalizer)
                                col.Items = mtd.Params[paramIdx].Selections.Select(a => new SelectedItem(pelbenorLocalizer[a], pelbenorLocalizer[a]));
                        }
                    }
                }
            }

            var colHeader = col.GetFieldName();
            var val = row.GetValue(colHeader);
            // The cell editor reports changes through OnCellValueChanged with this row's model.
            builder.CreateCellComponent(this, row, col, val, OnCellValueChanged);
        };

        private Task OnCellValueChanged(DynamicObject model, ITableColumn col, object? val)
        {
            var colHeader = col.GetFieldName();
            // The value is formatted for the column before it is written, so the model keeps the
            // column's own representation.
            model.SetValue(colHeader, model.FormatValue(col, val));

            // MtdService receives the table in culture-neutral form, and the table is localized
            // again afterwards so its columns can be read by the displayed headers.
            TableData = PelbenorLocalizer.DeLocalizedTableByCulture(TableType.EventTable, TableData, CultureInfo.CurrentUICulture.ToLanguageDef());
            MtdService.UpdateMtdTable(MtdService.EditingMtd, TableData, model.GetValue("Guid")?.ToString(), CtrlName, DataProcessType.Update);
            MtdService.ApplyMtdTable(MtdService.EditingMtd, TableData, CtrlName);
            TableData = PelbenorLocalizer.GetLocalizedTableByCulture(TableType.EventTable, TableData, CultureInfo.CurrentUICulture.ToLanguageDef());

            // Rows are matched by Guid, and every visible column is copied back, so values the
            // service changed in other cells of this row also show.
            foreach (DataRow td in TableData.Items.Rows)
            {
                if (td["Guid"]?.ToString() == model.GetValue("Guid")?.ToString())
                {
                    foreach (var column in Context.Columns)
                    {
                        var fieldHeader = column.GetFieldName();
                        var fieldVal = td[fieldHeader];
                        // DataRow marks empty cells with DBNull, which becomes null for the row
                        // model.
                        if (fieldVal == DBNull.Value)
                            fieldVal = null;
                        Context.Row.SetValue(fieldHeader, fieldVal);
                    }
                    break;
                }
            }
            StateHasChanged();
            return Task.CompletedTask;
        }

    }
}
