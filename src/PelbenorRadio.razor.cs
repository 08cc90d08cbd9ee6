/*
 * Shows a radio list whose choice is kept in the binding service in one of two ways. In Winform
 * mode each item's Value names a control with a Checked binding, and the checked one becomes the
 * selection; otherwise the control's Text binding holds the index of the selected item.
 * OnCheckParameters reads the binding into Value, and OnChanged writes a user's choice back and
 * raises OnValueChanged.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelbenor.Components.Core;

public class PelbenorRadio : PelbenorBindingComponentBase
{
    private string? ClassString => CssBuilder.Default().AddClassFromAttributes(AdditionalAttributes).Build();
    [Parameter]
    public Action<string>? OnValueChanged { get; set; }

    [Parameter, NotNull]
    public List<SelectedItem>? RadioValueList { get; set; }

    private SelectedItem? Value { get; set; }

    [Parameter] public bool WinformMode { get; set; } = false;

    protected override Task<bool> OnCheckParameters()
    {
        bool changed = false;
        if (this.Visible)
        {
            if (RadioValueList == null)
            {
                RadioValueList = new List<SelectedItem>();
            }

            if (WinformMode)
            {
                foreach (SelectedItem radio in RadioValueList)
                {
                    // If more than one control reads true, the last one in the list wins, and
                    // changed is set even when that item was already selected.
                    bool bvalue = BindingService.GetValue<bool>(radio.Value, BindingType.Checked);
                    if (bvalue == true)
                    {
                        Value = radio;
                        changed = true;
                    }
                }
            }
            else
            {
                var intValue = BindingService.GetValue<int>(CtrlName!, BindingType.Text);
                // An index outside the list, such as -1 or 5 for three items, gives null and so
                // clears the selection.
                var value = RadioValueList.ElementAtOrDefault(intValue);
                if (value?.Value != Value?.Value)
                {
                    Value = value;
                    changed = true;
                }
            }
        }

        return Task.FromResult(changed);
    }
    private Task OnChanged(SelectedItem item)
    {
        if (item != null)
        {
            Value = item;
            if (WinformMode)
            {
                foreach (SelectedItem radio in RadioValueList!)
                {
                    // Every control is written, true only for the chosen item, so any earlier
                    // check is cleared.
                    BindingService.SetValue(radio.Value, radio.Value == Value.Value, BindingType.Checked);
                }
            }
            else
            {
                // Stores the position as text, for example "2" for the third item.
                int index = RadioValueList!.IndexOf(item);
                BindingService.SetValue(CtrlName!, index.ToString(), BindingType.Text);
            }
            OnValueChanged?.Invoke(Value.Value);
        }
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Visible)
        {
            builder.OpenComponent<RadioList<SelectedItem>>(0);
            builder.AddAttribute(1, "Items", RadioValueList);
            builder.AddAttribute(2, "Value", Value);
            builder.AddAttribute(3, "OnValueChanged", new Func<SelectedItem, Task>(OnChanged));
            builder.AddAttribute(4, "class", ClassString);
            builder.CloseComponent();
        }
    }
}
