/*
 * Renders a detector settings form of four FID groups, numbered 1 to 4, but only when bound values
 * are present and are not an event list. BuildRenderTree calls BuildGroup once per group. Each
 * group holds an on/off switch and four setting panels built by BuildSettingPanel. Every switch
 * goes through AddSwitch, which takes its label from the injected localizer. Control names are
 * built from the group index, so the groups' controls differ only by that number.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Pelbenor.Components.Core
{
    public class PelbenorDetector : PelbenorBindingComponentBase
    {
        [Inject]
        private IStringLocalizer<PelbenorDetector> Localizer { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Nothing at all is rendered when MtdValues is null or IsEventList is true. The outer
            // div exists only in the other case.
            if (MtdValues != null && MtdValues.IsEventList == false)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "pelbenor-detector");

                // Groups sit at even sequence numbers so the line breaks can take 3, 5 and 7
                // between them. Group 1 is the only one that wraps its switch in a panel.
                BuildGroup(__builder, 2, 1, null, true);
                __builder.AddMarkupContent(3, "\r\n");
                BuildGroup(__builder, 4, 2, null, false);
                __builder.AddMarkupContent(5, "\r\n");
                BuildGroup(__builder, 6, 3, false, false);
                __builder.AddMarkupContent(7, "\r\n");
                BuildGroup(__builder, 8, 4, false, false);

                __builder.CloseElement();
            }
        }

        private void BuildGroup(RenderTreeBuilder builder, int sequence, int index, bool? visible, bool onSwitchInPanel)
        {
            // The region gives each group its own sequence numbering, so all four calls can reuse
            // the same inner numbers without clashing when renders are compared.
            builder.OpenRegion(sequence);
            builder.OpenComponent<PelbenorGroup>(0);
            builder.AddAttribute(1, "CtrlName", $"groupFID{index}");
            builder.AddAttribute(2, "Text", $"FID({index})");
            // Visible is left unset for a null value, so groups 1 and 2 keep PelbenorGroup's own
            // default and only groups 3 and 4 pass false.
            if (visible.HasValue)
            {
                builder.AddAttribute(3, "Visible", visible.Value);
            }
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(groupBuilder =>
            {
                groupBuilder.OpenElement(0, "div");
                groupBuilder.AddAttribute(1, "class", "row g-2");

                groupBuilder.OpenElement(2, "div");
                groupBuilder.AddAttribute(3, "class", "col-12");
                if (onSwitchInPanel)
                {
                    groupBuilder.OpenComponent<PelbenorPanel>(4);
                    groupBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(panelBuilder =>
                        AddSwitch(panelBuilder, 0, $"checkFID{index}On", "FIDOnText")));
                    groupBuilder.CloseComponent();
                }
                else
                {
                    // AddSwitch uses sequence, sequence+1 and sequence+2. Starting at 6, it takes
                    // 6 to 8, clear of the panel branch's 4 and 5 and of the setting panels at 10
                    // to 13.
                    AddSwitch(groupBuilder, 6, $"checkFID{index}On", "FIDOnText");
                }
                groupBuilder.CloseElement();

                // For index 2, the panels are named FID2H2, FID2Air, FID2N2 and FID2Temp. The
                // first three show sccm and the last shows °C.
                BuildSettingPanel(groupBuilder, 10, $"FID{index}H2", "FIDH2Text", "sccm");
                BuildSettingPanel(groupBuilder, 11, $"FID{index}Air", "FIDAirText", "sccm");
                BuildSettingPanel(groupBuilder, 12, $"FID{index}N2", "FIDN2Text", "sccm");
                BuildSettingPanel(groupBuilder, 13, $"FID{index}Temp", "FIDTempText", "°C");

                groupBuilder.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void BuildSettingPanel(RenderTreeBuilder builder, int sequence, string name, string textKey, string unit)
        {
            builder.OpenRegion(sequence);
            builder.AddMarkupContent(0, "\r\n");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "col-12");
            builder.OpenComponent<PelbenorPanel>(3);
            builder.AddAttribute(4, "CtrlName", $"panel{name}");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(panelBuilder =>
            {
                // The switch takes sequences 0 to 2, so the next item starts at 3. With name
                // FID2H2, the controls are checkFID2H2, textFID2H2 twice and labelFID2H2, all
                // inside panelFID2H2.
                AddSwitch(panelBuilder, 0, $"check{name}", textKey);
                panelBuilder.AddMarkupContent(3, "\r\n");
                panelBuilder.OpenComponent<PelbenorParameters>(4);
                panelBuilder.AddAttribute(5, "CtrlName", $"text{name}");
                panelBuilder.CloseComponent();
                panelBuilder.AddMarkupContent(6, "\r\n");
                // This has the same CtrlName as the previous parameter, and IsCurrentValue set to
                // true is the only difference between the two.
                panelBuilder.OpenComponent<PelbenorParameters>(7);
                panelBuilder.AddAttribute(8, "CtrlName", $"text{name}");
                panelBuilder.AddAttribute(9, "IsCurrentValue", true);
                panelBuilder.CloseComponent();
                panelBuilder.AddMarkupContent(10, "\r\n");
                panelBuilder.OpenComponent<PelbenorLabel>(11);
                panelBuilder.AddAttribute(12, "CtrlName", $"label{name}");
                panelBuilder.AddAttribute(13, "Text", unit);
                panelBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void AddSwitch(RenderTreeBuilder builder, int sequence, string ctrlName, string textKey)
        {
            builder.OpenComponent<PelbenorSwitch>(sequence);
            builder.AddAttribute(sequence + 1, "CtrlName", ctrlName);
            // The cast takes the localized value for the key. The keys do not include the index,
            // so all four groups show the same label text.
            builder.AddAttribute(sequence + 2, "Text", (string)Localizer[textKey]);
            builder.CloseComponent();
        }
    }
}
