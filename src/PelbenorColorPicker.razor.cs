/*
 * Wraps the BootstrapBlazor ColorPicker so that callers can hold colours as "#AARRGGBB" while the
 * inner picker works in "#RRGGBBAA". OnParametersSet converts the incoming Value into the picker's
 * order. BuildRenderTree passes that value to the picker along with the swatches and two
 * callbacks. OnValueChanged converts picked colours back before raising ValueChanged, and
 * Formatter reorders only the displayed text.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pelbenor.Components.Core;

/// <summary>
/// ColorPicker 组件支持ARGB颜色
/// </summary>
public class PelbenorColorPicker : ComponentBase
{
    [Parameter]
    public string? DisplayText { get; set; }

    /// <summary>
    /// Gets or sets the ARGB string colour.
    /// </summary>
    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Filled on the first parameter set and reused on later renders, because the count check below
    /// skips refilling.
    /// </summary>
    private readonly List<string> _swatches = new();

    /// <summary>
    /// Value in the picker's "#RRGGBBAA" order, recomputed from Value on every parameter set.
    /// </summary>
    private string? _argbValueString = null;
    
    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // Reorders "#AARRGGBB" into the picker's "#RRGGBBAA", e.g. "#80FF0000" becomes
        // "#FF000080"; a null Value or a "#RRGGBB" without alpha is handed on as it is.
        _argbValueString = Value?.Length == 9 ? "#" + Value.Substring(3, 6) + Value.Substring(1, 2) : Value;

        if (_swatches.Count == 0)
        {
            _swatches.AddRange(new[]
            {
                "rgba(244, 67, 54, 1)",
                "rgba(233, 30, 99, 1)",
                "rgba(156, 39, 176, 1)",
                "rgba(103, 58, 183, 1)",
                "rgba(63, 81, 181, 1)",
                "rgba(33, 150, 243, 1)",
                "rgba(3, 169, 244, 1)",
                "rgba(0, 188, 212, 1)",
                "rgba(0, 150, 136, 1)",
                "rgba(76, 175, 80, 1)",
                "rgba(139, 195, 74, 1)",
                "rgba(205, 220, 57, 1)",
                "rgba(255, 235, 59, 1)",
                "rgba(255, 193, 7, 1)"
            });
        }
    }
    
    /// <summary>
    /// Puts the picker's value back into ARGB form and reports it through ValueChanged when a
    /// handler is bound.
    /// </summary>
    public async Task OnValueChanged(string v)
    {
        // A "#RRGGBB" value gets a full-opacity alpha, so "#FF0000" becomes "#FFFF0000", and a
        // nine-character "#FF000080" becomes "#80FF0000". Any other length leaves Value as it was,
        // yet the callback still fires with it.
        if (v.Length == 7)
        {
            Value = "#FF" + v[1..];
        }
        else if (v.Length == 9)
        {
            Value = "#" + v.Substring(7, 2) + v.Substring(1, 6);
        }

        if (ValueChanged.HasDelegate)
        {
            await ValueChanged.InvokeAsync(Value);
        }
    }

    /// <summary>
    /// Produces the picker's label. A nine-character value is shown in ARGB order, and any other
    /// value is returned as given; both are uppercased, so "#ff000080" shows as "#80FF0000".
    /// </summary>
    private static Task<string> Formatter(string v)
    {
        var ret = v;
        if(v.Length == 9)
        {
            ret = "#" + v.Substring(7, 2) + v.Substring(1, 6);
        }
        else
        {
            v = "#FF" + v;
        }
        return Task.FromResult(ret.ToUpperInvariant());
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants so that Blazor's diffing can match attributes
        // across renders.
        builder.OpenComponent<ColorPicker>(0);
        builder.AddAttribute(1, "ShowLabel", true);
        builder.AddAttribute(2, "IsSupportOpacity", true);
        builder.AddAttribute(3, "DisplayText", DisplayText);
        builder.AddAttribute(4, "Value", _argbValueString);
        builder.AddAttribute(5, "OnValueChanged", new Func<string, Task>(OnValueChanged));
        builder.AddAttribute(6, "Formatter", new Func<string, Task<string>>(Formatter));
        builder.AddAttribute(7, "Swatches", _swatches);
        builder.CloseComponent();
    }
}
