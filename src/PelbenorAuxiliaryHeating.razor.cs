/*
 * Renders the heating group of a binding component: nothing when the inherited MtdValues is null
 * or an event list, otherwise a group holding one row of eight panels. The first four are heating
 * zones with localized switch captions, and the last four are auxiliary heaters without captions.
 * BuildHeatingPanel gives each panel a switch, two parameter controls on the same name and a °C
 * label.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

public class PelbenorAuxiliaryHeating : PelbenorBindingComponentBase
{
    [Inject]
    private IStringLocalizer<PelbenorAuxiliaryHeating>? Localizer { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (MtdValues is null || MtdValues.IsEventList)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pelbenor-heating");
        builder.OpenComponent<PelbenorGroup>(2);
        builder.AddAttribute(3, "CtrlName", "groupVBox");
        builder.AddAttribute(4, "Text", Localizer!["GroupName"].Value);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenElement(0, "div");
            group.AddAttribute(1, "class", "row g-2");

            // 加热区 1-4
            for (var index = 1; index <= 4; index++)
            {
                // For index 2 this yields panelVBox2, checkVBox2, textVBoxTemp2 and
                // labelVBoxTemp2, captioned by the localizer key HeatingVBox2Text.
                BuildHeatingPanel(group, 2, $"panelVBox{index}", $"checkVBox{index}",
                    Localizer![$"HeatingVBox{index}Text"].Value, $"textVBoxTemp{index}", $"labelVBoxTemp{index}");
            }

            // 辅助加热 1-4
            for (var index = 1; index <= 4; index++)
            {
                // Auxiliary panels pass null as the caption, so their switches receive no Text
                // attribute at all.
                BuildHeatingPanel(group, 3, $"panelAuxT{index}", $"checkAuxT{index}",
                    null, $"textAuxT{index}", $"labelAuxT{index}");
            }

            group.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private static void BuildHeatingPanel(RenderTreeBuilder builder, int sequence, string panelName,
        string switchName, string? switchText, string parameterName, string labelName)
    {
        // The region gives each panel its own sequence scope, so all four calls in a loop can
        // share one outer sequence number while the inner numbers restart at 0.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-12");
        builder.OpenComponent<PelbenorPanel>(2);
        builder.AddAttribute(3, "CtrlName", panelName);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<PelbenorSwitch>(0);
            panel.AddAttribute(1, "CtrlName", switchName);
            if (switchText != null)
            {
                panel.AddAttribute(2, "Text", switchText);
            }
            panel.CloseComponent();

            panel.OpenComponent<PelbenorParameters>(3);
            panel.AddAttribute(4, "CtrlName", parameterName);
            panel.CloseComponent();

            // This second parameter control binds the same name as the first; only IsCurrentValue
            // set to true distinguishes the two.
            panel.OpenComponent<PelbenorParameters>(5);
            panel.AddAttribute(6, "CtrlName", parameterName);
            panel.AddAttribute(7, "IsCurrentValue", true);
            panel.CloseComponent();

            panel.OpenComponent<PelbenorLabel>(8);
            panel.AddAttribute(9, "CtrlName", labelName);
            panel.AddAttribute(10, "Text", "°C");
            panel.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
