/*
 * Builds a BootstrapBlazor dynamic table context for one control's rows in a sequence, and writes
 * table edits back through the sequence service. InitDataTableContext picks the current or editing
 * sequence and one of its two item lists, loads that control's table, optionally applies one
 * pending change, localizes it, and derives column lists from its ColParams. The local functions
 * share the captured tableData and seqItems. Each add, delete or cell edit de-localizes tableData,
 * then calls UpdateSeqTable followed by ApplySeqTable. Add and delete then invoke the callback,
 * while a cell edit re-localizes the table instead.
 */
using BootstrapBlazor.Components;
using System.Data;
using Microsoft.AspNetCore.Components;
using PelteTor.DataDef;
using static BootstrapBlazor.Components.Utility;
using System.Globalization;

namespace Pelbenor.Components.Core;

public static class SequenceTableExtensions
{
    /// <summary>
    /// Returns CurSeq when currentSequence is true, otherwise EditingSeq; either may be null.
    /// </summary>
    public static Sequence? GetSequence(this ISeqService seqService, bool currentSequence)
    {
        return currentSequence ? seqService.CurSeq : seqService.EditingSeq;
    }

    public static DataTableDynamicContext? InitDataTableContext(this ISeqService seqService, ComponentBase component, string CtrlName,
        int index,Action callback,IPelbenorLocalizationResolve localizer,string? guid=null, DataProcessType? dataProcessType=null,bool showCurSeq = false)
    {
        var sequence = seqService.GetSequence(showCurSeq);
        if (sequence == null) return null;
        // An index above zero selects List2; zero or a negative index selects List.
        var seqItems = index > 0 ? sequence.List2 : sequence.List;
        var tableData = seqService.GetSeqTable(seqItems, CtrlName);

        // A requested change for the given guid is applied and committed before localization, so
        // the service receives the unlocalized table and the grid shows the result.
        if (dataProcessType != null)
        {
            tableData = seqService.UpdateSeqTable(seqItems, tableData, guid, CtrlName, (DataProcessType)dataProcessType);
            seqService.ApplySeqTable(seqItems, tableData, CtrlName);
        }

        tableData = localizer.GetLocalizedTableByCulture(TableType.Seq, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
        var itemsTable = tableData.Items;

        var invisibleColumns = tableData.ColParams
            .Where(a => !a.Visible).Select(b => b.Name).ToList();
        var defaultHiddenColumns = tableData.ColParams
            .Where(a => !a.DefaultVisible).Select(b => b.Name).ToList();
        var readonlyColumns = tableData.ColParams
            .Where(a => !a.Editable).Select(b => b.Name).ToList();
        var treeColumns = tableData.ColParams
            .Where(a => a.TreeParam != null).ToList();
        // The state column is looked up by its localized name because rows hold localized values;
        // edit templates compare it against the localized Modified description.
        var stateColumn = SeqParamID.State.GetDescription(CultureInfo.CurrentUICulture.ToLanguageDef(), true);

        // Rows are compared by their Guid value, so two row objects with the same Guid count as
        // the same row.
        return new DataTableDynamicContext(itemsTable, SetColumnAttributes, invisibleColumns, null, defaultHiddenColumns)
        {
            OnAddAsync = AddRowAsync, OnDeleteAsync = DeleteRowsAsync,
            EqualityComparer = (x, y) => Equals(x.GetValue("Guid"), y.GetValue("Guid"))

        };

        // Runs once per column and sets read-only, width, alignment and format from the ColParams
        // entry with the same name.
        void SetColumnAttributes(DataTableDynamicContext context, ITableColumn col)
        {
            var fieldName = col.GetFieldName();
            col.Readonly = readonlyColumns.Any(i => i == fieldName);
            var columnInfo = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName);
            if (columnInfo != null)
            {
                // A width of zero or less leaves the grid's default width.
                if (columnInfo.Width > 0) {
                    col.Width = columnInfo.Width;
                }

                col.Align = columnInfo.Align switch
                {
                    AlignDef.Left => Alignment.Left,
                    AlignDef.Center => Alignment.Center,
                    AlignDef.Right => Alignment.Right,
                    _ => Alignment.None
                };
                col.FormatString = columnInfo.FormatString;
            }
            
            col.EditTemplate = row => builder =>
            {
                if (row is DynamicObject item)
                {
                    var value = item.GetValue(fieldName);

                    var icons = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName)?.Icons;
                    var s = value?.ToString();
                    // When the cell text is a key in the column's Icons map, only the icon is
                    // rendered and no editor is offered.
                    if (icons != null && !string.IsNullOrEmpty(s) && icons.ContainsKey(s))
                    {
                        builder.OpenComponent<PelbenorIcon>(100);
                        builder.AddAttribute(101, "Icon", icons[s]);
                        builder.CloseComponent();
                        return;
                    }

                    //设置下拉框的数据源
                    var items = tableData.ColParams.Where(i => i.Name == fieldName && i.Items.Any())
                        .FirstOrDefault()?.Items;
                    // col.Items is reassigned on every render, and becomes null when no matching
                    // ColParams entry has items.
                    col.Items = items
                        ?.Select(i => new SelectedItem(i, i)).ToList();

                    if (col.Items != null)
                    {
                        // An empty cell with options takes the first option. For example, with
                        // items "A" and "B" the row gets "A", but only on the row object, since
                        // UpdateCellAsync is not called.
                        if (string.IsNullOrEmpty(value?.ToString()))
                        {
                            value = col.Items.FirstOrDefault()?.Value;
                            item.SetValue(fieldName, value);
                        }

                    }

                    col.ComponentParameters = new Dictionary<string, object>()
                    {
                        {"title", Utility.GetPropertyValue<object, object>(row, fieldName)}
                    };
                    // Only rows whose state equals the localized Modified text get an editor; all
                    // other rows are display-only.
                    if (item.GetValue(stateColumn)?.ToString() == SeqState.Modified.GetDescription(CultureInfo.CurrentUICulture.ToLanguageDef(), true))
                    {
                        if (showCurSeq)
                        {
                            // When showing the current sequence, even modified rows are rendered
                            // read-only.
                            col.CssClass = "is-readonly";
                            builder.CreateDisplayByFieldType(col, row);
                        }
                        else if (treeColumns.Any(i => i.Name == fieldName))
                        {
                            builder.OpenComponent<PelbenorSelectTree>(0);

                            builder.AddAttribute(1, "Value", item.GetValue(fieldName));
                            builder.AddAttribute(2, "ValueChanged",
                                EventCallback.Factory.Create<string>(component, v =>
                                {
                                    // UpdateCellAsync is not awaited here; it completes
                                    // synchronously.
                                    UpdateCellAsync(item, col, v);
                                }));
                            builder.AddMultipleAttributes(3, col.ComponentParameters);

                            builder.CloseComponent();
                        }
                        else
                        {
                            builder.CreateCellComponent(component, item, col, value, UpdateCellAsync);
                        }
                    }
                    else
                    {
                        builder.CreateDisplayByFieldType(col, row);
                    }
                }
            };
        }

        Task<bool> DeleteRowsAsync(IEnumerable<IDynamicObject> items)
        {
            var ids =
                from i in items
                select i.GetValue("Guid")?.ToString();

            // The table is de-localized once before the loop, and each id is then deleted and
            // applied in turn.
            tableData = localizer.DeLocalizedTableByCulture(TableType.Seq, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
            foreach (var id in ids) {
                seqService.UpdateSeqTable(seqItems, tableData, id, CtrlName, DataProcessType.Delete);

                seqService.ApplySeqTable(seqItems, tableData, CtrlName);
            }
            // The callback runs once, after all deletions are applied.
            callback();

            // Deletion always reports success.
            return Task.FromResult(true);
        }

        Task AddRowAsync(IEnumerable<IDynamicObject> items)
        {
            // Only the first added row's Guid is used; an empty string is passed when there is
            // none.
            var id = (
                items.FirstOrDefault()?.GetValue("Guid")?.ToString() ?? string.Empty);
            tableData = localizer.DeLocalizedTableByCulture(TableType.Seq, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
            seqService.UpdateSeqTable(seqItems, tableData, id, CtrlName, DataProcessType.Insert);

            seqService.ApplySeqTable(seqItems, tableData, CtrlName);
            callback();

            return Task.CompletedTask;
        }

        Task UpdateCellAsync(DynamicObject model, ITableColumn col, object? val)
        {
            // The formatted value is stored on the row first. tableData is then de-localized,
            // updated for this row's Guid and applied, and re-localized so later renders compare
            // against localized values again.
            model.SetValue(col.GetFieldName(), model.FormatValue(col, val));
            tableData = localizer.DeLocalizedTableByCulture(TableType.Seq, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());

            seqService.UpdateSeqTable(seqItems, tableData, model.GetValue("Guid")?.ToString(), CtrlName, DataProcessType.Update);

            seqService.ApplySeqTable(seqItems, tableData, CtrlName);
            tableData = localizer.GetLocalizedTableByCulture(TableType.Seq, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());

            return Task.CompletedTask;
        }
    }
}
