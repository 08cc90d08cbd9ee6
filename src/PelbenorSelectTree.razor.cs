/*
 * Renders a BootstrapBlazor SelectTree<string> inside a div, built from
 * DataTreeExtensions.GetDataTreeViewItems with the "Data" argument. Root items come from that call
 * with an empty starting value unless the caller supplies Items. The children of each expanded
 * node are fetched the same way from the node's Value. IsAbsolutePath and ShowDataFolder are
 * passed through on both calls. A selection updates Value, then awaits OnValueChanged, then
 * ValueChanged, and falls back to a local re-render when ValueChanged has no handler.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelbenor.Components.Core
{
    public class PelbenorSelectTree : BootstrapComponentBase
    {
        private bool IsShown { get; set; }
        /// <summary>
        /// Always contains "dropdown-menu shadow", and appends "dropdown-menu-end" when AlignRight
        /// is true.
        /// </summary>
        private string? DropdownMenuClassString => CssBuilder.Default("dropdown-menu shadow")
            .AddClass("dropdown-menu-end", AlignRight)
            .Build();

        /// <summary>
        /// 是否右对齐 默认为 False
        /// </summary>
        [Parameter] public bool AlignRight { get; set; }
        [Parameter, NotNull] public string? Value { get; set; }
        [Parameter] public EventCallback<string> ValueChanged { get; set; }

        [Parameter] public List<TreeViewItem<string>> Items { get; set; }
        [Parameter] public bool IsAbsolutePath { get; set; } = false;
        [Parameter] public bool ShowDataFolder { get; set; } = false;
        [Parameter] public Func<string, Task>? OnValueChanged { get; set; }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // A null Value becomes an empty string, so SelectTree always receives a non-null
            // value.
            Value ??= string.Empty;

            // The root list is built only while Items is null. A caller-supplied list, or one
            // built on an earlier parameter pass, is kept as is.
            Items ??= DataTreeExtensions.GetDataTreeViewItems(string.Empty, IsAbsolutePath, ShowDataFolder, "Data").ToList();
        }

        private async Task OnSelectValueChanged(string value)
        {
            // Value is stored before the callbacks run, so both of them see the new selection.
            Value= value;
            // 回调委托
            if (OnValueChanged != null && Value != null) await OnValueChanged(Value);

            // With a bound ValueChanged, the parent is notified and re-renders. Without one,
            // StateHasChanged refreshes only this component.
            if (ValueChanged.HasDelegate)
                await ValueChanged.InvokeAsync(Value);
            else StateHasChanged();
        }

        private Task<IEnumerable<TreeViewItem<string>>> OnExpandNodeAsync(TreeViewItem<string> item)
        {

            // Children are computed synchronously from the expanded node's Value and returned as
            // an already completed task.
            return Task.FromResult(DataTreeExtensions.GetDataTreeViewItems(item.Value, IsAbsolutePath, ShowDataFolder, "Data"));
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // AdditionalAttributes come before class, so the fixed pelbenor-select-tree class takes
            // precedence.
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", "pelbenor-select-tree");
            builder.OpenComponent<SelectTree<string>>(3);
            builder.AddAttribute(4, "Items", Items);
            builder.AddAttribute(5, "Value", Value);
            builder.AddAttribute(6, "ShowIcon", true);
            builder.AddAttribute(7, "IsEdit", true);
            builder.AddAttribute(8, "OnExpandNodeAsync", new Func<TreeViewItem<string>, Task<IEnumerable<TreeViewItem<string>>>>(OnExpandNodeAsync));
            builder.AddAttribute(9, "OnSelectedItemChanged", new Func<string, Task>(OnSelectValueChanged));
            builder.AddAttribute(10, "IsPopover", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
