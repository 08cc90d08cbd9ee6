/*
 * Sets the inherited button Color from two parameter-supplied colours on each parameter update:
 * CheckedColor when IsChecked is true, DefaultColor otherwise.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;

namespace Pelbenor.Components.Core;

public class PelbenorCheckedButton : PelbenorButton
{
    [Parameter]
    public bool IsChecked { get; set; }

    [Parameter]
    public Color DefaultColor { get; set; } = Color.Primary;

    [Parameter]
    public Color CheckedColor { get; set; } = Color.Warning;

    protected override void OnParametersSet()
    {
        // The base runs before Color is chosen, so the choice below is the last write in this
        // pass.
        base.OnParametersSet();
        if (IsChecked)
        {
            Color = CheckedColor;
        }
        else
        {
            Color = DefaultColor;
        }
    }
}
