/*
 * Rendering helpers for Blazor table cells and form fields built from BootstrapBlazor components.
 * CreateCellComponent picks an editor for each cell: a Select when the column has Items, otherwise
 * a Switch, numeric, date or text input chosen by the value's runtime type, with the library's
 * field-type component as the fallback. Every cell editor passes its new value, together with the
 * row and column, to the supplied OnCellValueChanged. FormatValue is used on commit to turn text
 * back into the cell's existing type, and the remaining helpers each render one labelled icon,
 * switch, number input or select.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PelteTor.DataDef;
using PelteTor.Service;
using LanguageDef = PelteTor.DataDef.LanguageDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// RenderTreeBuilderExtensions 类
    /// </summary>
    public static class RenderTreeBuilderExtensions
    {
        /// <summary>
        /// callback and index are used only by the item template of the unit-index column.
        /// </summary>
        public static void CreateCellComponent(this RenderTreeBuilder builder, ComponentBase component, DynamicObject d, ITableColumn col, object v, Func<DynamicObject, ITableColumn, object, Task> OnCellValueChanged, Action callback = null, int index = 0)
        {
            // 修改单元格时创建动态类
            if (col.Items != null) //绑定了集合的
            {
                #region 动态下拉列表
                builder.OpenComponent(0, typeof(Select<string>));
                // A null value becomes an empty string, so the Select always receives a string
                // value.
                builder.AddAttribute(1, "Value", v?.ToString() ?? string.Empty);
                builder.AddAttribute(2, "Items", col.Items);
                builder.AddAttribute(3, "OnValueChanged", new Func<string, Task>((v) => OnCellValueChanged(d, col, v)));
                builder.AddAttribute(4, "IsPopover", true);
                builder.AddAttribute(5, "IsEditable", true);
                // col.Text holds the localized field name, so this matches only a column whose
                // header equals the UnitIndex description in the current UI culture.
                if (col.Text == CalibColumnID.UnitIndex.GetDescription(CultureInfo.CurrentUICulture.ToLanguageDef(), true)) //设置删除按钮
                {
                    // Each option is rendered by PelbenorUnitItemTemplate with the channel index
                    // and the option value; its delete callback invokes callback when one is given
                    // and then completes.
                    builder.AddAttribute(6, "ItemTemplate", new RenderFragment<SelectedItem>((v) => builder =>
                    {
                        builder.OpenComponent<PelbenorUnitItemTemplate>(0);
                        builder.AddAttribute(1, "ChanelIndex", index);
                        builder.AddAttribute(2, "Value", v.Value);
                        builder.AddAttribute(3, "OnDeleteUnitCallback", new Func<Task>(() => { callback?.Invoke(); return Task.CompletedTask; }));
                        builder.CloseComponent();
                    }));
                }
                // The column's own ComponentParameters are added after the fixed attributes of the
                // Select.
                builder.AddMultipleAttributes(6, col.ComponentParameters); // 增加组件已有参数
                builder.CloseComponent();
                #endregion
            }
            else
            {
                // 当数据类型为bool时，为切换
                if (v is bool)
                {
                    #region 动态切换
                    // The type checks test the exact runtime type of the boxed value, so a float
                    // or decimal value matches none of them and falls through to the default
                    // branch.
                    var val = (bool)v;
                    builder.OpenComponent<Switch>(0);
                    builder.AddAttribute(1, "Value", val);
                    builder.AddAttribute(2, "OnValueChanged", new Func<bool, Task>((v) => OnCellValueChanged(d, col, v)));
                    builder.AddAttribute(3, "IsDisabled", false);
                    builder.AddMultipleAttributes(4, col.ComponentParameters); // 增加组件已有参数
                    builder.CloseComponent();
                    #endregion
                }
                else if (v is double)
                {
                    #region 动态Double
                    var val = (double)v;
                    builder.OpenComponent<BootstrapInput<double>>(0);
                    builder.AddAttribute(1, "Value", val);
                    builder.AddAttribute(2, "OnValueChanged", new Func<double, Task>((v) => OnCellValueChanged(d, col, v)));
                    builder.AddMultipleAttributes(3, col.ComponentParameters); // 增加组件已有参数
                    builder.CloseComponent();
                    #endregion
                }
                else if (v is int)
                {
                    #region 动态Int
                    var val = (int)v;
                    builder.OpenComponent<BootstrapInput<int>>(0);
                    builder.AddAttribute(1, "Value", val);
                    builder.AddAttribute(2, "OnValueChanged", new Func<int, Task>((v) => OnCellValueChanged(d, col, v)));
                    builder.AddMultipleAttributes(3, col.ComponentParameters); // 增加组件已有参数
                    builder.CloseComponent();
                    #endregion
                }
                else if (v is long)
                {
                    #region 动态Long
                    var val = (long)v;
                    builder.OpenComponent<BootstrapInput<long>>(0);
                    builder.AddAttribute(1, "Value", val);
                    builder.AddAttribute(2, "OnValueChanged", new Func<long, Task>((v) => OnCellValueChanged(d, col, v)));
                    builder.AddMultipleAttributes(3, col.ComponentParameters); // 增加组件已有参数
                    builder.CloseComponent();
                    #endregion
                }
                else if (v is DateTime)
                {
                    #region 动态DateTime
                    var val = (DateTime)v;
                    builder.OpenComponent<DateTimePicker<DateTime>>(0);
                    builder.AddAttribute(1, "Value", val);
                    builder.AddAttribute(2, "OnValueChanged", new Func<DateTime, Task>((v) => OnCellValueChanged(d, col, v)));
                    builder.AddAttribute(3, "DateTimeFormat", "yyyy-MM-dd HH:mm:ss");
                    builder.AddAttribute(4, "class", "pelbenor-seq-col-dt");
                    builder.AddMultipleAttributes(5, col.ComponentParameters); // 增加组件已有参数
                    builder.CloseComponent();
                    #endregion
                }
                else if (v is string)
                {
                    #region 动态String
                    var val = (string)v;
                    builder.OpenComponent<BootstrapInput<string>>(0);
                    builder.AddAttribute(1, "Value", val);
                    builder.AddAttribute(2, "OnValueChanged", new Func<string, Task>((v) => OnCellValueChanged(d, col, v)));
                    // Only the string editor is disabled for read-only columns; the Switch is
                    // explicitly enabled and the numeric and date inputs set no disabled state.
                    builder.AddAttribute(3, "IsDisabled", col.Readonly);  // col.Readonly
                    builder.AddMultipleAttributes(4, col.ComponentParameters); // 增加组件已有参数
                    builder.CloseComponent();
                    #endregion
                }
                else
                {
                    // This branch also handles a null value, because none of the type checks above
                    // match null; the library component is created in Update mode.
                    builder.CreateComponentByFieldType(component, col, d, ItemChangedType.Update, false, null, null); //默认动态界面
                }
            }
        }

        public static void CreateIconCellComponent(this RenderTreeBuilder builder, Dictionary<string, string> icons, string key)
        {
            // A plain div showing the key is rendered when the dictionary is null, the key is
            // empty or the key is not present; for an empty key the div is empty.
            if (icons != null && !string.IsNullOrEmpty(key) && icons.ContainsKey(key))
            {
                builder.OpenComponent<PelbenorIcon>(0);
                builder.AddAttribute(1, "Icon", icons[key]);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(21, "div");
                builder.AddContent(22, key);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// 格式化 Values
        /// </summary>
        /// <param name="model"></param>
        /// <param name="col"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static object FormatValue(this DynamicObject model, ITableColumn col, object val)
        {
            // Conversion happens only for object-typed columns that receive a string. The target
            // type is the runtime type of the value currently stored; for example, if a cell holds
            // the int 5 and the user types "12", TryConvertTo yields the int 12. If the current
            // value is null or conversion fails, the string is returned unchanged.
            object ret = val;
            // 动态表格复杂类型为 object, 根据传入数据类型转换
            if (col.PropertyType == typeof(object) && val != null && val.GetType() == typeof(string))
            {
                var type = model.GetValue(col.GetFieldName())?.GetType();
                if (type != null && val != null && val.ToString().TryConvertTo(type, out object newValue))
                {
                    ret = newValue;
                }
            }
            return ret;
        }

        public static void CreateSwitchComponent(this RenderTreeBuilder builder, string displayName, bool val, Func<bool, Task> valueChangedCallback)
        {
            builder.OpenComponent<Switch>(0);
            builder.AddAttribute(1, "Value", val);
            builder.AddAttribute(2, "OnValueChanged", valueChangedCallback);
            builder.AddAttribute(3, "ShowLabel", true);
            builder.AddAttribute(4, "DisplayText", displayName);
            builder.CloseComponent();
        }

        public static void CreateInputComponent<T>(this RenderTreeBuilder builder, string displayName, MtdItem.ParamDef item, T val, Func<T, Task> valueChangedCallback)
        {
            // Nothing is rendered unless the parameter's default value has exactly the type T and
            // val is not null; for example, a double default with T of int renders nothing.
            if (item.Defvalue.GetType() == typeof(T) && val != null)
            {
                builder.OpenComponent<BootstrapInputNumber<T>>(0);
                builder.AddAttribute(1, "Value", val);
                builder.AddAttribute(2, "OnValueChanged", valueChangedCallback);
                builder.AddAttribute(3, "ShowLabel", true);
                builder.AddAttribute(4, "DisplayText", displayName);
                builder.CloseComponent();
            }
        }

        public static void CreateSelectComponent(this RenderTreeBuilder builder, string displayName, List<string> items, string? val, Func<string, Task> valueChangedCallback)
        {
            builder.OpenComponent<Select<string>>(0);
            builder.AddAttribute(1, "Value", val);
            builder.AddAttribute(2, "OnValueChanged", valueChangedCallback);
            builder.AddAttribute(3, "ShowLabel", true);
            builder.AddAttribute(4, "DisplayText", displayName);
            // Each string becomes a SelectedItem whose value and text are the same.
            builder.AddAttribute(5, "Items", items.Select(i => new SelectedItem(i, i)));
            builder.CloseComponent();
        }
    }

}
