/*
 * Builds a dynamic table context for a component from a table data source. The table is fetched,
 * optionally updated by dataProcessType, then localized for the current UI culture. The column
 * flags become name lists that decide which columns are invisible, hidden, read-only or sortable.
 * Each edit, delete and add de-localizes the captured table, pushes the change through UpdateTable
 * keyed by the row's "Guid" value, then calls callback. All the lambdas capture one tableData
 * variable and reassign it, so they share its latest state.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BootstrapBlazor.Components;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;
public static class DataTableDynamicExtensions
{
    public static BootstrapBlazor.Components.DataTableDynamicContext InitDataTableContext(
        this IPelbenorTableData pelbenorTable,
        ComponentBase component,
        IPelbenorLocalizationResolve localizer,
        Action callback,
        string? sortName = null,
        string? guid = null,
        DataProcessType? dataProcessType = null)
    {
        var tableData = pelbenorTable.GetTable();
        // Without a dataProcessType the table is used as GetTable returns it.
        if (dataProcessType != null)
            tableData = pelbenorTable.UpdateTable(tableData, guid, sortName, dataProcessType);
        tableData = localizer.GetLocalizedTableByCulture(pelbenorTable.TableType, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());

        var dataSource = tableData.Items;
        var invisibleColumns = tableData.ColParams.Where(i => !i.Visible).Select(i => i.Name).ToList()!;
        // Visible=false columns are passed as invisible, while DefaultVisible=false columns go in
        // the separate hidden list.
        var hiddenColumns = tableData.ColParams.Where(i => !i.DefaultVisible).Select(i => i.Name).ToList()!;
        var readonlyColumns = tableData.ColParams.Where(i => !i.Editable).Select(i => i.Name).ToList()!;
        var sortColumns = tableData.ColParams.Where(i => i.Sortable).Select(i => i.Name).ToList()!;

        return new DataTableDynamicContext(dataSource, (context, col) =>
        {
            col.Sortable = sortColumns.Any(i => i == col.GetFieldName());
            col.Readonly = readonlyColumns.Any(i => i == col.GetFieldName());
            // The header text is the raw field name; only the cell data is localized.
            col.Text = col.GetFieldName();
            col.IsPopover = true;
            col.EditTemplate = row =>
            {
                return builder =>
                {
                    if (row is DynamicObject newRow)
                    {
                        var fieldName = col.GetFieldName();
                        // The options come from the first column parameter with this name that has
                        // a non-empty Items list, and each option uses the same string as value
                        // and text.
                        var items = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName && i.Items.Any())?.Items;
                        if (items != null)
                        {
                            col.Items = items.Select(i => new SelectedItem(i, i)).ToList();
                        }
                        var val = newRow.GetValue(fieldName);
                        builder.CreateCellComponent(component, newRow, col, val, (row, col, val) =>
                        {
                            // The edited value is formatted and stored on the row before the table
                            // is de-localized and sent as an Update for that row's Guid.
                            row.SetValue(col.GetFieldName(), RenderTreeBuilderExtensions.FormatValue(row, col, val));
                            tableData = localizer.DeLocalizedTableByCulture(pelbenorTable.TableType, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                            pelbenorTable.UpdateTable(tableData, row.GetValue("Guid")?.ToString(), sortName, DataProcessType.Update);
                            callback();
                            return Task.CompletedTask;
                        });
                    }
                };
            };
        }, invisibleColumns, null, hiddenColumns)
        {
            OnDeleteAsync = items =>
            {
                // The Select is deferred and runs inside the loop below, and a row without a Guid
                // gives null.
                var currentGuids = items.Select(i => i.GetValue("Guid")?.ToString());
                tableData = localizer.DeLocalizedTableByCulture(pelbenorTable.TableType, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                // Each deleted row gets its own Delete call, and the handler always reports
                // success.
                foreach (var guid in currentGuids)
                {
                    pelbenorTable.UpdateTable(tableData, guid, sortName, DataProcessType.Delete);
                }
                callback();
                return Task.FromResult(true);
            },
            OnAddAsync = items =>
            {
                var newItem = items.FirstOrDefault();
                // Only the first added item is used, and a missing Guid becomes an empty string.
                var guid = newItem?.GetValue("Guid")?.ToString() ?? string.Empty;
                tableData = localizer.DeLocalizedTableByCulture(pelbenorTable.TableType, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                pelbenorTable.UpdateTable(tableData, guid, sortName, DataProcessType.Add);
                callback();
                return Task.CompletedTask;
            },
            EqualityComparer = (x, y) => Equals(x.GetValue("Guid"), y.GetValue("Guid"))
        };
    }
}
