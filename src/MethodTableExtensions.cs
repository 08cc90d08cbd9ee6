/*
 * Builds the dynamic-table context for one editable method table, reading the editing values held
 * by the method service and optionally sorting or processing the table before writing it back. The
 * table is then translated into the current UI culture, and its column settings drive a header
 * callback that sets sorting, read-only state and a popover edit template for each column. Cell
 * edits, deletes and inserts all take the same path: the table is de-localized, changed through
 * UpdateMtdTable, saved with ApplyMtdTable, and then the caller's callback refreshes the view. All
 * handlers share the captured tableData variable, which each of them reassigns.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Service;
using LanguageDef = PelteTor.DataDef.LanguageDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// MethodTableExtensions 类
    /// </summary>
    public static class MethodTableExtensions
    {
        /// <summary>
        /// The editing values are read once from EditingMtd, and every handler below captures and
        /// keeps using that same reference when it updates and saves the table.
        /// </summary>
        public static DataTableDynamicContext InitDataTableContext(this IMethodService methodService, ComponentBase component, TableType tableType, string ctrlName, IPelbenorLocalizationResolve localizer, Action callback, string sortName = null, BootstrapBlazor.Components.SortOrder sortOrder = BootstrapBlazor.Components.SortOrder.Unset, string guid = null, DataProcessType? dataProcessType = null, Action<TableData> updateData = null)
        {
            // 读取 table 编辑值
            var values = methodService.EditingMtd;
            var tableData = methodService.GetMtdTable(values, ctrlName);
            // table 排序
            if (!string.IsNullOrEmpty(sortName) && sortOrder != BootstrapBlazor.Components.SortOrder.Unset)
            {
                // Sorting runs only when a column name is given and the order is not Unset; Asc
                // maps to Ascending and any other order maps to Descending.
                tableData = methodService.UpdateMtdTable(values, tableData, sortName, ctrlName, sortOrder == BootstrapBlazor.Components.SortOrder.Asc ? DataProcessType.Ascending : DataProcessType.Descending); //根据指定列排序
                // The sorted table is saved back before any further processing, so the stored data
                // matches what is shown.
                methodService.ApplyMtdTable(values, tableData, ctrlName);
            }
            if (dataProcessType != null)
            {
                // This runs independently of the sort branch and after it, with guid as the key
                // for the requested operation.
                tableData = methodService.UpdateMtdTable(values, tableData, guid, ctrlName, dataProcessType.Value);
                methodService.ApplyMtdTable(values, tableData, ctrlName);
            }

            // Translation happens after all processing, so the lists and data source below use
            // localized names and values; this is why every edit handler de-localizes the table
            // before saving.
            tableData = localizer.GetLocalizedTableByCulture(tableType, tableData, CultureInfo.CurrentUICulture.ToLanguageDef()); //根据当地语言翻译

            // The four name lists are built once from the localized column settings and captured
            // by the header callback, so they are compared against the localized field names.
            var sortColumns = tableData.ColParams.Where(i => i.Sortable).Select(i => i.Name).ToList(); //可排序列
            var invisibleColumns = tableData.ColParams.Where(i => !i.Visible).Select(i => i.Name).ToList(); //不可显示列
            var readonlyColumns = tableData.ColParams.Where(i => !i.Editable).Select(i => i.Name).ToList(); //不可编辑列
            var defaultHiddenColumns = tableData.ColParams.Where(i => !i.DefaultVisible).Select(i => i.Name).ToList(); //默认隐藏列

            #region 代理
            // Runs for each generated column; the field name is already localized, so it serves
            // directly as the header text.
            Action<DataTableDynamicContext, ITableColumn> OnCreateTableHeaderColumn = (context, col) =>
            {
                // 设置排序
                col.Sortable = sortColumns.Any(i => i == col.GetFieldName());
                // 设置可写
                col.Readonly = readonlyColumns.Any(i => i == col.GetFieldName());
                // 文本显示
                col.Text = col.GetFieldName(); //显示名称
                // 弹出编辑框
                col.IsPopover = true;
                // 传入弹出编辑模板
                col.EditTemplate = row =>
                {
                    return builder =>
                    {
                        if (row is DynamicObject obj)
                        {
                            var fieldName = col.GetFieldName();
                            // Only a column setting with a non-empty Items list counts; if there
                            // is none, items is null and col.Items is left unchanged.
                            var tableColCfg = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName && i.Items.Any());
                            var items = tableColCfg?.Items;
                            if (items != null)
                            {
                                // 配置单元选项值
                                col.Items = items.Select(i => new SelectedItem(i, i)).ToList();
                            }
                            var value = obj.GetValue(fieldName);
                            var lang = CultureInfo.CurrentUICulture.ToLanguageDef();

                            //【Methods.Step.n.Params.n.Name】 动态单位
                            if (fieldName.Contains(EventTableColID.Params.GetDescription(lang, true) + "("))
                            {
                                // Parameter columns are headed by the localized Params text
                                // followed by "(n)"; the row's step value names the method whose
                                // parameter definitions can supply the choices.
                                var methodStepName = obj.GetValue(EventTableColID.Step.GetDescription(lang, true));
                                if(methodStepName != null)
                                {
                                    var l = localizer as PelteTorLocalizer;
                                    var methodItem = methodService.GetMtdItem(localizer.GetParamName(methodStepName.ToString(), lang));
                                    // With prefix P, a header "P(3)" becomes "(3)", then "3", then
                                    // 3 - 1 = 2, the zero-based parameter position checked against
                                    // Params.Count below.
                                    var index = fieldName.Replace(EventTableColID.Params.GetDescription(lang, true), "").TrimStart('(').TrimEnd(')').ToInt32() - 1;
                                    //排除 系统变量
                                    if(methodItem != null && methodItem.Params.Count > index)
                                    {
                                        if (methodItem.Params[index].Selections.Count > 0)
                                        {
                                            // col.Items is replaced only when the localizer is a
                                            // PelteTorLocalizer, whose indexer translates each
                                            // selection; otherwise the list set from the column
                                            // settings stays.
                                            if (l != null)
                                            {
                                                col.Items = methodItem.Params[index].Selections.Select(a => new SelectedItem(l[a], l[a]));
                                            }
                                        }
                                    }
                                }
                            }

                            // 修改单元格产生动态类
                            builder.CreateCellComponent(component, obj, col, value, async (d, col, v) =>
                            {
                                // On commit, the editor's raw value is converted to the cell's
                                // current type and written into the row under the column's field
                                // name.
                                d.SetValue(col.GetFieldName(), d.FormatValue(col, v)); // 数据类型转换

                                // This reassigns the captured tableData, so the header callback
                                // and the other handlers then work on the de-localized table.
                                tableData = localizer.DeLocalizedTableByCulture(tableType, tableData, CultureInfo.CurrentUICulture.ToLanguageDef()); //先根据当地语言反翻译

                                // 修改表格数据
                                methodService.UpdateMtdTable(values, tableData, d.GetValue("Guid")?.ToString(), ctrlName, DataProcessType.Modify);
                                //保存
                                methodService.ApplyMtdTable(values, tableData, ctrlName);
                                //界面刷新
                                callback();
                                await Task.CompletedTask;
                            });
                        }
                    };
                };
            };

            // The localized DataTable becomes the data source, so the rows the handlers receive
            // come from the translated table.
            DataTable dataSource = tableData.Items;
            //动态table规则
            var context = new DataTableDynamicContext(dataSource, OnCreateTableHeaderColumn, invisibleColumns, null, defaultHiddenColumns)
            {
                // 响应 Table 删除菜单按钮
                OnDeleteAsync = async items =>
                {
                    // Each deleted row is identified by its Guid; a row without one yields a null
                    // id. Each delete is saved on its own before the next one.
                    var ids = items.Select(i => i.GetValue("Guid")?.ToString());
                    // 先根据当地语言反翻译
                    tableData = localizer.DeLocalizedTableByCulture(tableType, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                    foreach (var id in ids)
                    {
                        methodService.UpdateMtdTable(values, tableData, id, ctrlName, DataProcessType.Delete);
                        methodService.ApplyMtdTable(values, tableData, ctrlName);
                    }
                    callback();

                    return await Task.FromResult(true);
                },
                // 响应 Table 添加菜单按钮
                OnAddAsync = async items =>
                {
                    // If no item is passed or the first one has no Guid, an empty string id goes
                    // to the Insert processing.
                    var id = items.FirstOrDefault()?.GetValue("Guid")?.ToString() ?? string.Empty; //添加操作，取数据源第一个值
                    tableData = localizer.DeLocalizedTableByCulture(tableType, tableData, CultureInfo.CurrentUICulture.ToLanguageDef()); //先根据当地语言反翻译
                    methodService.UpdateMtdTable(values, tableData, id, ctrlName, DataProcessType.Insert);
                    methodService.ApplyMtdTable(values, tableData, ctrlName);
                    callback();

                    await Task.CompletedTask;
                }
            };
            #endregion
            // Two rows are equal when their "Guid" values are equal.
            context.EqualityComparer = (x, y) => Equals(x.GetValue("Guid"), y.GetValue("Guid")); // 动态数据判断是否相等
            // updateData receives the table as it stands after localization, because the handlers
            // only reassign tableData later, when they are invoked.
            if (updateData != null)
            {
                updateData(tableData);
            }
            return context;
        }
    }

}
