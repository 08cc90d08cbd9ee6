/*
 * Shows a Bootstrap progress bar driven by the integer set through SetValue, and hides it with
 * d-none once that integer reaches 100.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelbenor.Components.Core;

public class ReadFileProgress : ComponentBase
{
    [Parameter] public double Value { get; set; }

    int ProgressValue { get; set; }

    public void SetValue(double val)
    {
        // Only text that parses as an integer is applied; FilterLog passes floored percentages, so
        // 37 is shown, while a value such as 37.5 leaves the bar unchanged.
        if(int.TryParse(val.ToString(), out var result))
        {
            ProgressValue = result;
            StateHasChanged();
        }
    }
    string? ClassName => CssBuilder.Default().AddClass("d-none", ProgressValue == 100).Build();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ClassName);
        builder.OpenComponent<Progress>(2);
        builder.AddAttribute(3, "Value", (double)ProgressValue);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
