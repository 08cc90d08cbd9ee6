/*
 * Wraps a BootstrapBlazor Select<string> and keeps its value in step with a binding-service entry
 * keyed by CtrlName. During parameter checks, the bound text is read and pushed into Value. When
 * the user picks an item, the item is written back to the binding service first and then reported.
 * Both paths go through TriggerValueChanged, which raises OnValueChanged only for a non-null value
 * that differs from the current one.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BootstrapBlazor.Components;

namespace Pelbenor.Components.Core
{
    public class PelbenorSelect : PelbenorBindingComponentBase
    {
        [Parameter] public IEnumerable<SelectedItem> Items { get; set; }
        [Parameter] public string Value { get; set; }
        [Parameter] public EventCallback<string> OnValueChanged { get; set; }
        [Parameter] public bool IsPopover { get; set; } = false;
        protected override async Task<bool> OnCheckParameters()
        {
            // A null Items is replaced by an empty list, so the Select always receives a
            // collection.
            Items ??= new List<SelectedItem>();
            var val = BindingService.GetValue<string>(CtrlName, BindingType.Text, true);
            await TriggerValueChanged(val);
            return true;
        }

        private async Task OnSelectedItemChanged(SelectedItem item)
        {
            BindingService.SetValue<string>(CtrlName, item.Value, BindingType.Text);
            await TriggerValueChanged(item.Value);
        }

        private async Task TriggerValueChanged(string val)
        {
            // Example: with Value "A", an incoming "A" or null changes nothing and raises no
            // event, while "B" sets Value to "B" and notifies any handler.
            if (val != Value && val != null)
            {
                Value = val;
                if (OnValueChanged.HasDelegate)
                {
                    await OnValueChanged.InvokeAsync(val);
                }
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When hidden, the component emits no markup at all.
            if (!Visible)
                return;

            builder.OpenComponent<Select<string>>(0);
            builder.AddAttribute(1, "Items", Items);
            builder.AddAttribute(2, "Value", Value);
            builder.AddAttribute(3, "DisplayText", Text);
            builder.AddAttribute(4, "OnSelectedItemChanged", new Func<SelectedItem, Task>(OnSelectedItemChanged));
            builder.AddAttribute(5, "IsPopover", IsPopover);
            builder.CloseComponent();
        }
    }
}
