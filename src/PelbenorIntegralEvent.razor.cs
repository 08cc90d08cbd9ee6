/*
 * Edits the integration events of a channel data package in two tables: one for events whose Time
 * is zero and one for all others. OnParametersSet sorts the package's event list by Time, splits
 * it into two separate lists for the tables, and builds the dropdown choices from
 * ChromAlgorithm.EventDefines, with the second table limited to changeable definitions. The add
 * and delete callbacks update both the table list and DataSource.Events.List, because the table
 * lists are copies and the package list is what holds the result. The selection callbacks replace
 * an event's name, type and value with the chosen definition's defaults.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PelteTor.Chroma.Algorithm;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// 积分事件组件
    /// </summary>
    public partial class PelbenorIntegralEvent : PelbenorComponentBase
    {
        /// <summary>
        /// 基础积分事件表格数据源
        /// </summary>
        [NotNull]
        private List<IntegEvent> InitItems { get; set; }


        /// <summary>
        /// 自定义积分事件表格数据源
        /// </summary>
        [NotNull]
        private List<IntegEvent> CustomEvents { get; set; }


        /// <summary>
        /// 积分事件数据源
        /// </summary>
        [NotNull]
        private IEnumerable<IntegEvent> IntegEvents { get; set; }


        /// <summary>
        /// 积分事件数据来源
        /// </summary>
        [Parameter, NotNull]
        public ChannelDataPackage? DataSource { get; set; }

        /// <summary>
        /// 积分事件名称列表
        /// </summary>
        private IEnumerable<SelectedItem> SelectedItems { get; set; }


        /// <summary>
        /// 积分事件名称列表
        /// </summary>
        private IEnumerable<SelectedItem> CustomSelectedItems { get; set; }


        /// <summary>
        /// 当前页面的标签页组件
        /// </summary>
        [Parameter]
        public Tab? Tab { get; set; }

        /// <summary>
        /// 是否显示
        /// </summary>
        [Parameter, NotNull]
        public bool IsShow { get; set; } = true;

        /// <summary>
        /// 重写当参数初始化时调用
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // 提取表格数据源、并排序
            var lan = System.Globalization.CultureInfo.CurrentUICulture.ToLanguageDef();
            // Sorts the package's own list in place by ascending Time, so the new order stays in
            // DataSource; each new parameter set re-sorts and rebuilds everything below.
            DataSource.Events.List.Sort((a, b) => a.Time.CompareTo(b.Time));
            // IntegEvents refers to the same list object as the package, not to a copy.
            IntegEvents = DataSource.Events.List;
            // 区分基础积分和普通积分事件
            InitItems = IntegEvents.Where(s => s.Time == 0).ToList();
            // ToList makes InitItems and CustomEvents independent lists; an event with Time 0 goes
            // only to the first and any other Time only to the second, so every event lands in
            // exactly one table.
            CustomEvents = IntegEvents.Where(s => s.Time != 0).ToList();

            // Each option's value is the definition ID as a string and its text is that ID's
            // description in the current UI language; the selection callbacks compare these values
            // with IntegEvent.Name.
            SelectedItems = ChromAlgorithm.EventDefines.Select(i => new SelectedItem(i.ID.ToString(), i.ID.GetDescription(lan)));
            // Built the same way as SelectedItems, but only from definitions with Changeable set,
            // for the custom table.
            CustomSelectedItems = ChromAlgorithm.EventDefines.Where(s => s.Changeable).Select(i => new SelectedItem(i.ID.ToString(), i.ID.GetDescription(lan)));
        }


        /// <summary>
        /// 添加基础积分事件回调方法
        /// </summary>
        /// <returns></returns>
        private Task<IntegEvent> OnAddAsync()
        {
            // The definition at index 1 supplies the defaults for a new row, so EventDefines must
            // hold at least two entries or this indexer throws.
            var eventdefine = ChromAlgorithm.EventDefines[1];
            var integEvent = new IntegEvent()
            {
                // 需要提供默认积分事件参数
                Name = eventdefine.ID.ToString(),
                Value = eventdefine.DefaultValue,
                Type = eventdefine.ValueType.ToString(),
            };
            // Inserting at 0 shows the new row at the top of the table, while the Add below
            // appends it to the end of the package list, so the two orders differ until
            // OnParametersSet sorts again.
            InitItems.Insert(0, integEvent);
            DataSource.Events.List.Add(integEvent);
            return Task.FromResult(integEvent);
        }


        /// <summary>
        /// 删除基础积分事件回调方法
        /// </summary>
        /// <param name="events"></param>
        /// <returns></returns>
        private Task<bool> OnDeleteAsync(IEnumerable<IntegEvent> events)
        {
            // The table copy is matched with Contains on the row objects and the package list by
            // Guid; both removals are needed because they are separate lists.
            InitItems.RemoveAll(i => events.Contains(i));
            DataSource.Events.List.RemoveAll(i => events.Select(e => e.Guid).Contains(i.Guid));
            // Re-renders so the table reflects the removal; returning true reports the delete as
            // done.
            StateHasChanged();
            return Task.FromResult(true);
        }


        /// <summary>
        /// 选择积分事件回调方法
        /// </summary>
        /// <param name="item"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private Task OnSelectedItemChanged(SelectedItem item, object val)
        {
            if (val is IntegEvent integEvent)
            {
                // Acts only when the chosen ID differs from the current Name, so reselecting the
                // same entry keeps an edited value.
                if (item.Value != integEvent.Name)
                {
                    // 更新为新的积分事件
                    var first = ChromAlgorithm.EventDefines.FirstOrDefault(i => i.ID.ToString() == item.Value);
                    // An option value that matches no definition leaves the event unchanged and
                    // skips the re-render.
                    if (first != null)
                    {
                        integEvent.Name = first.ID.ToString();
                        integEvent.Type = first.ValueType.ToString();
                        integEvent.Value = first.DefaultValue;
                        StateHasChanged();
                    }
                }
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// 基线修改事件开关回调方法
        /// </summary>
        /// <param name="newValue"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private Task OnValueChanged(bool newValue, IntegEvent val)
        {
            // The switch state is kept as bool.ToString text, "True" or "False", in the string
            // Value field.
            val.Value = newValue.ToString();
            return Task.CompletedTask;
        }


        /// <summary>
        /// 选择自定义积分事件回调方法
        /// </summary>
        /// <param name="item"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private Task OnCustomSelectedItemChanged(SelectedItem item, object val)
        {
            // Same steps as OnSelectedItemChanged, applied to a row of the custom table.
            if (val is IntegEvent integEvent)
            {
                if (integEvent.Name != item.Value)
                {
                    // 更新为新的积分事件
                    var first = ChromAlgorithm.EventDefines.FirstOrDefault(i => i.ID.ToString() == item.Value);
                    if (first != null)
                    {
                        integEvent.Name = first.ID.ToString();
                        integEvent.Type = first.ValueType.ToString();
                        integEvent.Value = first.DefaultValue;
                        StateHasChanged();
                    }
                }
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// 添加自定义积分事件回调方法
        /// </summary>
        /// <returns></returns>
        private Task<IntegEvent> OnCustomAddAsync()
        {
            // Uses the same index-1 defaults as OnAddAsync, but the new row goes into CustomEvents
            // instead of InitItems.
            var eventdefine = ChromAlgorithm.EventDefines[1];
            var integEvent = new IntegEvent()
            {
                // 需要提供默认积分事件参数
                Name = eventdefine.ID.ToString(),
                Value = eventdefine.DefaultValue,
                Type = eventdefine.ValueType.ToString(),
            };
            CustomEvents.Insert(0, integEvent);
            DataSource.Events.List.Add(integEvent);
            return Task.FromResult(integEvent);
        }


        /// <summary>
        /// 删除自定义积分事件回调方法
        /// </summary>
        /// <param name="events"></param>
        /// <returns></returns>
        private Task<bool> OnCustomDeleteAsync(IEnumerable<IntegEvent> events)
        {
            // Mirrors OnDeleteAsync for the custom table: it matches the copy by object and the
            // package list by Guid.
            CustomEvents.RemoveAll(i => events.Contains(i));
            DataSource.Events.List.RemoveAll(i => events.Select(e => e.Guid).Contains(i.Guid));
            StateHasChanged();
            return Task.FromResult(true);
        }


        /// <summary>
        /// 重设积分事件方法
        /// </summary>
        public Task OnConfigure()
        {
            // Switches the attached tab component to its first tab when one is set; with no Tab
            // the call only completes.
            Tab?.ActiveTab(0);
            return Task.CompletedTask;
        }


        /// <summary>
        /// 根据语言重设积分事件格式
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private string StringValueFormatter(string val)
        {
            // Null or empty text is shown as an empty string.
            if (string.IsNullOrEmpty(val))
            {
                return "";
            }
            // Stored values are parsed with the invariant culture; text that is not a number is
            // shown unchanged.
            if (!double.TryParse(val, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                return val;
            }
            // The parsed number is written out in the current UI culture, e.g. "1.5" parses to 1.5
            // and shows as "1,5" under a culture with a comma decimal separator.
            CultureInfo culture = CultureInfo.CurrentUICulture;
            return v.ToString(culture);
        }
    }
}
