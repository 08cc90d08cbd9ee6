/*
 * Builds the dynamic table context for one control's parameter table. It fetches the table data
 * for a control and group and localizes it for the current UI culture. It returns a context whose
 * per-column callback sets the read-only flag, width and alignment and installs a cell template.
 * The template renders setting and current-value columns as a disabled switch or text, double and
 * bool cells as editable cells, and all other cells as icon text. Edits go through the shared
 * cellValueChanged closure, which writes the value into the row, forwards it to sysCtrl or the
 * view configuration, and then invokes the caller's callback.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;
using Pelbenor.Components.Core;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using PelteTor.Service;

namespace Pelbenor.Components
{
    public static class SysCtrlTableExtensions
    {
        public static DataTableDynamicContext 
            InitDataTableContext(this ISysCtrl sysCtrl, 
            Microsoft.AspNetCore.Components.ComponentBase component,
            string CtrlName, string groupName,
            bool showSetting,  Action callback,
            Func<DynamicObject,Task> doubleClickCallback,IPelbenorLocalizationResolve localizer)
        {
            TableData tableData = sysCtrl.GetDataTable(CtrlName, groupName, showSetting);

            // The index is looked up by the untranslated column title before localization. It is
            // then reused after localization to read that same column's translated name, so the
            // lookup does not depend on the UI language.
            var nameCol = tableData.Items.Columns.IndexOf("名称");
            tableData = localizer.GetLocalizedTableByCulture(TableType.Active,tableData, CultureInfo.CurrentUICulture.ToLanguageDef());

            string nameFieldName = tableData.Items.Columns[nameCol].ColumnName;// "列名";
            var dataSource = tableData.Items;// 数据源
            // These lists are built once with ToList when the context is created. The column
            // callback and the cell templates capture them together with tableData.
            var NoVisibleColumns = tableData.ColParams.Where(a => !a.Visible).Select(b => b.Name).ToList(); // 不显示的列
            var NoDefaultVisibleColumns = tableData.ColParams.Where(a => !a.DefaultVisible).Select(b => b.Name).ToList(); // 默认不显示的列
            var readonlyColumns = tableData.ColParams.Where(a => !a.Editable).Select(b => b.Name).ToList(); // 不可编辑的列
            
            var settingColumns = tableData.ColParams.Where(a => a.ColType == TableColType.Setting).ToList();
            var CurValueColumns = tableData.ColParams.Where(a => a.ColType == TableColType.CurValue).ToList();

            // 单元格值变更后写回设置
            Func<DynamicObject, ITableColumn, object?, Task> cellValueChanged = (model, col, val) =>
            {
                var colParams = tableData.ColParams;
                var paramLocalizer = new PelteTorLocalizer();
                var language = CultureInfo.CurrentUICulture.ToLanguageDef();
                var fieldName = col.GetFieldName();
                // Chooses where an edit is written, based on the fixed ColParams positions 5 and
                // 6. For example, if colParams[5].Name is "X", field "X" gives 0, field "X2" gives
                // 1, field colParams[6].Name gives 2, and any other field gives -1 and is ignored.
                int target = fieldName == colParams[5].Name ? 0
                    : fieldName == colParams[5].Name + "2" ? 1
                    : fieldName == colParams[6].Name ? 2
                    : -1;
                // An edit is acted on only when three things hold: the column is one of the three
                // targets, the row has a key in column colParams[1], and the new value parses as a
                // bool. Anything else returns without changing the row.
                if (target >= 0
                    && model.GetValue(colParams[1].Name)?.ToString() is string paramKey
                    && bool.TryParse(val?.ToString(), out bool value))
                {
                    // The dictionary is keyed by the localized parameter name for the current
                    // language, not by the raw key read from the row.
                    var datas = new Dictionary<string, bool>
                    {
                        [paramLocalizer.GetParamName(paramKey, language)] = value
                    };
                    // The row is updated before the value is forwarded, so the cell reflects the
                    // new state on the next render.
                    model.SetValue(fieldName, value);
                    // Target 0 calls SetDatasIgnore with no extra argument, target 1 passes 1, and
                    // target 2 sends the value to the ViewConfigs visibility settings.
                    switch (target)
                    {
                        case 0:
                            sysCtrl.SetDatasIgnore(datas);
                            break;
                        case 1:
                            sysCtrl.SetDatasIgnore(datas, 1);
                            break;
                        default:
                            ViewConfigs.GetInstance().SetDatasVisible(datas);
                            break;
                    }
                    // The caller's callback runs only after a bool edit that was recognized and
                    // forwarded.
                    callback();
                }
                return Task.CompletedTask;
            };

            return new DataTableDynamicContext(dataSource, (context, col) =>
            {
                // 设置只读列
                var fieldName = col.GetFieldName();
                col.Readonly = readonlyColumns.Any(i => i == fieldName);
                // 设置列属性
                var columnInfo = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName);
                if (columnInfo != null)
                {
                    // A width of zero or less keeps the table's own width for that column.
                    if (columnInfo.Width> 0)
                    {
                        col.Width = columnInfo.Width;
                    }
                    col.Align = columnInfo.Align switch
                    {
                        AlignDef.Left => Alignment.Left,
                        AlignDef.Center => Alignment.Center,
                        AlignDef.Right => Alignment.Right,
                        _ => Alignment.None,
                    };
                }
                // 设置单元格渲染方式
                col.Template = row =>
                {
                    return builder =>
                    {
                        // 获取当前单元格的值
                        var model = row as DynamicObject;
                        if (model != null)
                        {
                            // 获取列名对应的值
                            var v = model.GetValue(fieldName);
                            // Setting columns are checked before current-value columns, so a
                            // column in both lists renders as a setting.
                            if (settingColumns.FirstOrDefault(a => a.Name == col.GetFieldName()) != null)
                            {
                                // 判断当前单元格属性
                                CreateSettingValueComponent(builder, component, model, v, doubleClickCallback);
                            }
                            else if (CurValueColumns.FirstOrDefault(a => a.Name == col.GetFieldName()) != null)
                            {
                                CreateCurrentValueComponent(builder, v);
                            }
                            else
                            {
                                // Only double and bool values get editable cells wired to
                                // cellValueChanged. Strings, nulls and all other types fall
                                // through to read-only icon text.
                                switch (v)
                                {
                                    case double d:
                                        builder.CreateCellComponent(component, model, col, d, cellValueChanged, null, 0);
                                        break;
                                    case bool b:
                                        builder.CreateCellComponent(component, model, col, b, cellValueChanged, null, 0);
                                        break;
                                    default:
                                        string? bv = v?.ToString();
                                        // The group prefix is cut only when a group name is given
                                        // and the cell is in the name column.
                                        if (!string.IsNullOrEmpty(bv) && !string.IsNullOrEmpty(groupName))
                                        {
                                            if (col.GetFieldName() == nameFieldName)
                                            {
                                                // Only a name that starts with the group is cut. For
                                                // example, with group "AB" the name "ABSpeed" becomes
                                                // "Speed".
                                                if (bv.StartsWith(groupName))
                                                {
                                                    bv = bv.Substring(groupName.Length, bv.Length - groupName.Length);
                                                }
                                            }
                                        }
                                        // The icons come from the column's ColParams entry. They
                                        // are null when the column has none.
                                        var icons = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName)?.Icons;
                                        builder.CreateIconCellComponent(icons,bv);
                                        break;
                                }
                            }
                        }
                    };
                };
            }, NoVisibleColumns, null, NoDefaultVisibleColumns);
        }

        /// <summary>
        /// A value equal to the literal "无" is shown as plain text with no double-click handler and
        /// no clickable class. Any other value opens the caller's double-click callback for this
        /// row.
        /// </summary>
        static void CreateSettingValueComponent(this RenderTreeBuilder builder, Microsoft.AspNetCore.Components.ComponentBase component, DynamicObject model, object? v, Func<DynamicObject, Task> doubleClickCallback)
        {
            // 在0区间打开一个新元素
            builder.OpenElement(0, "div");
            if (v?.ToString()=="无")
            {
                builder.AddContent(1, v);
            }
            else
            {
                // 设置鼠标双击事件
                builder.AddAttribute(1, "ondblclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(component, e=> doubleClickCallback(model)));
                // 设置可点击样式
                builder.AddAttribute(2, "class", "clickable");
                RenderSwitch(builder, v);
            }
            // 关闭div
            builder.CloseElement();
        }

        /// <summary>
        /// Shows the value the same way as a setting, but with no click handling.
        /// </summary>
        static void CreateCurrentValueComponent(this RenderTreeBuilder builder,  object? v)
        {
            // 在0区间打开一个新元素
            builder.OpenElement(0, "div");
            RenderSwitch(builder, v);
            // 关闭div
            builder.CloseElement();
        }

        /// <summary>
        /// The value is shown as a disabled Switch if its text parses as a bool, and as plain text
        /// otherwise. For example, true becomes "True" and shows a switch that is on, while 3.5
        /// becomes "3.5" and is shown as text.
        /// </summary>
        static void RenderSwitch(this RenderTreeBuilder builder, object? v)
        {
            // 打开并设置开关状态
            if (bool.TryParse(v?.ToString(),out bool value))
            {
                builder.OpenComponent<Switch>(10);
                builder.AddAttribute(11, "Value", value); // 设置开关状态
                builder.AddAttribute(12, "IsDisabled", true); // 设置开关禁用
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(22, v);
            }
        }

        /// <summary>
        /// Returns the shared PelbenorService instance from its GetInstance accessor.
        /// </summary>
        public static PelbenorService GetPelbenorService()
        {
            return PelbenorService.GetInstance();
        }
    }
}
