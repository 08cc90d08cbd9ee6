/*
 * Builds by hand the Blazor render tree for a settings panel with two titled groups: one for
 * overlapping spectra and one for the information printed with them. OnInitialized fills the
 * option list that the radio control in the first group reads, so it has to run before the first
 * render. BuildRenderTree nests RenderFragment lambdas inside PelbenorGroup and PelbenorPanel
 * components. Those lambdas run when the child component renders its content, not in place. Each
 * control is identified only by its CtrlName string, and this class keeps no value state of its
 * own.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Pelbenor.Components.Core;

/// <summary>
/// A markup-free component; all output comes from BuildRenderTree, so layout changes are made by
/// editing builder calls rather than a .razor template.
/// </summary>
public class MultiPlotSetting: ComponentBase
{
    /// <summary>
    /// Supplied by dependency injection before OnInitialized runs; the null-forgiving uses below
    /// depend on that having happened.
    /// </summary>
    [Inject]
    private IStringLocalizer<MultiPlotSetting>? Localizer { get; set; }

    /// <summary>
    /// Declared non-null for callers through NotNull, but it only holds a list once OnInitialized
    /// has assigned it.
    /// </summary>
    private List<SelectedItem> SetValueItems { [return: NotNull] get; set; } = default!;
    /// <summary>
    /// Base initialization runs first, then the localized option list is created once per component
    /// instance, so a culture change after this point does not relabel these two options.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Two entries, in order: automatic size, then a set value. Text is the localized caption
        // and Value is the string the radio control works with.
        SetValueItems = new List<SelectedItem>()
        {
            new SelectedItem(){Text = Localizer!["Auto"],Value = "radioMultPlotAutoSize"},
            new SelectedItem(){Text = Localizer!["SetValue"],Value = "radioMultPlotSetSize"}
        };
    }

    /// <summary>
    /// Sequence numbers are hard-coded and strictly increasing across the whole method, including
    /// inside the lambdas, because Blazor's diff matches frames by these constants. When inserting
    /// a control, add new unique numbers rather than renumbering or computing them at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This outer div is closed by the final CloseElement; every Open call below must have a
        // matching Close in the same builder, or the tree is malformed.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "multiplot-setting");

        // First group: one switch on a full row, then two half-width panels holding the size mode
        // and the width and height inputs.
        builder.OpenComponent<PelbenorGroup>(2);
        builder.AddAttribute(3, "Text", Localizer!["OverlappingSpectra"].Value);
        // The group receives this lambda as its ChildContent and invokes it with its own builder,
        // which is why the inner calls use groupBuilder instead of builder.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(groupBuilder =>
        {
            groupBuilder.OpenElement(5, "div");
            groupBuilder.AddAttribute(6, "class", "row g-2");

            groupBuilder.OpenElement(7, "div");
            groupBuilder.AddAttribute(8, "class", "col-12");
            // The CtrlName identifies the switch; this component passes no value or change
            // callback to it.
            groupBuilder.OpenComponent<PelbenorSwitch>(9);
            groupBuilder.AddAttribute(10, "CtrlName", "checkMultPlot");
            groupBuilder.AddAttribute(11, "Text", Localizer["PrintText"].Value);
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            // Whitespace text between sibling cells, matching what indented markup would produce,
            // so inline spacing stays the same.
            groupBuilder.AddMarkupContent(12, "\r\n            ");

            groupBuilder.OpenElement(13, "div");
            groupBuilder.AddAttribute(14, "class", "col-6");
            // The panel's ChildContent gets a separate builder, so frames opened here must also be
            // closed inside this lambda.
            groupBuilder.OpenComponent<PelbenorPanel>(15);
            groupBuilder.AddAttribute(16, "ChildContent", (RenderFragment)(panelBuilder =>
            {
                panelBuilder.OpenComponent<PelbenorLabel>(17);
                // A non-breaking space gives the label non-empty content; a plain space would be
                // collapsed by HTML whitespace rules.
                panelBuilder.AddAttribute(18, "Text", "\u00A0");
                panelBuilder.CloseComponent();
                panelBuilder.AddMarkupContent(19, "\r\n                    ");
                panelBuilder.OpenComponent<PelbenorRadio>(20);
                panelBuilder.AddAttribute(21, "CtrlName", "radioMultPlotSetSize");
                // Hands over the list built in OnInitialized; if this ran before initialization,
                // the radio would receive null.
                panelBuilder.AddAttribute(22, "RadioValueList", SetValueItems);
                // The radio's CtrlName equals the Value of the second option in SetValueItems.
                panelBuilder.AddAttribute(23, "WinformMode", true);
                panelBuilder.AddAttribute(24, "class", "ms-5");
                panelBuilder.CloseComponent();
            }));
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            groupBuilder.AddMarkupContent(25, "\r\n            ");

            groupBuilder.OpenElement(26, "div");
            groupBuilder.AddAttribute(27, "class", "col-6");
            groupBuilder.OpenComponent<PelbenorPanel>(28);
            groupBuilder.AddAttribute(29, "ChildContent", (RenderFragment)(panelBuilder =>
            {
                panelBuilder.OpenComponent<PelbenorLabel>(30);
                // This label and the input after it use the same CtrlName, textMultPlotWidth; the
                // height pair below does the same with textMultPlotHeight.
                panelBuilder.AddAttribute(31, "CtrlName", "textMultPlotWidth");
                panelBuilder.AddAttribute(32, "Text", Localizer["Width"].Value);
                panelBuilder.AddAttribute(33, "class", "w-auto mx-2");
                panelBuilder.CloseComponent();
                panelBuilder.AddMarkupContent(34, "\r\n                    ");
                // BindingType.Double marks the input as a double-valued number, and the following
                // label shows its unit as a fixed, unlocalized "mm".
                panelBuilder.OpenComponent<PelbenorParameters>(35);
                panelBuilder.AddAttribute(36, "CtrlName", "textMultPlotWidth");
                panelBuilder.AddAttribute(37, "BindingType", BindingType.Double);
                panelBuilder.CloseComponent();
                panelBuilder.AddMarkupContent(38, "\r\n                    ");
                panelBuilder.OpenComponent<PelbenorLabel>(39);
                panelBuilder.AddAttribute(40, "CtrlName", "textUnit");
                // Both unit labels share the CtrlName textUnit.
                panelBuilder.AddAttribute(41, "Text", "mm");
                panelBuilder.AddAttribute(42, "class", "w-auto");
                panelBuilder.CloseComponent();
                panelBuilder.AddMarkupContent(43, "\r\n                    ");
                panelBuilder.OpenComponent<PelbenorLabel>(44);
                panelBuilder.AddAttribute(45, "CtrlName", "textMultPlotHeight");
                panelBuilder.AddAttribute(46, "Text", Localizer["Height"].Value);
                panelBuilder.AddAttribute(47, "class", "w-auto mx-2");
                panelBuilder.CloseComponent();
                panelBuilder.AddMarkupContent(48, "\r\n                    ");
                panelBuilder.OpenComponent<PelbenorParameters>(49);
                panelBuilder.AddAttribute(50, "CtrlName", "textMultPlotHeight");
                panelBuilder.AddAttribute(51, "BindingType", BindingType.Double);
                panelBuilder.CloseComponent();
                panelBuilder.AddMarkupContent(52, "\r\n                    ");
                panelBuilder.OpenComponent<PelbenorLabel>(53);
                panelBuilder.AddAttribute(54, "CtrlName", "textUnit");
                panelBuilder.AddAttribute(55, "Text", "mm");
                panelBuilder.AddAttribute(56, "class", "w-auto");
                panelBuilder.CloseComponent();
            }));
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();

            // Closes the "row g-2" div opened at the top of this fragment, after both half-width
            // cells.
            groupBuilder.CloseElement();
        }));
        // Ends the first PelbenorGroup; the whitespace markup that follows separates it from the
        // second group.
        builder.CloseComponent();
        builder.AddMarkupContent(57, "\r\n    ");

        // Second group: a full-width switch followed by eight half-width switches, which the
        // Bootstrap 12-column grid lays out two per row across four rows.
        builder.OpenComponent<PelbenorGroup>(58);
        builder.AddAttribute(59, "Text", Localizer["MultiPlotInfo"].Value);
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(groupBuilder =>
        {
            groupBuilder.OpenElement(61, "div");
            groupBuilder.AddAttribute(62, "class", "row g-2");

            groupBuilder.OpenElement(63, "div");
            groupBuilder.AddAttribute(64, "class", "col-12");
            // Uses the same localized "PrintText" caption as the switch in the first group, but a
            // different CtrlName, checkMultChrom.
            groupBuilder.OpenComponent<PelbenorSwitch>(65);
            groupBuilder.AddAttribute(66, "CtrlName", "checkMultChrom");
            groupBuilder.AddAttribute(67, "Text", Localizer["PrintText"].Value);
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            groupBuilder.AddMarkupContent(68, "\r\n            ");

            groupBuilder.OpenElement(69, "div");
            groupBuilder.AddAttribute(70, "class", "col-6");
            // "ms-5" adds a Bootstrap start margin. It is set on the first, third, fifth and
            // seventh half-width cells, which are the left column, so that column is indented.
            groupBuilder.OpenComponent<PelbenorSwitch>(71);
            groupBuilder.AddAttribute(72, "CtrlName", "checkMultNum");
            groupBuilder.AddAttribute(73, "Text", Localizer["MultNum"].Value);
            groupBuilder.AddAttribute(74, "class", "ms-5");
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            groupBuilder.AddMarkupContent(75, "\r\n            ");

            groupBuilder.OpenElement(76, "div");
            groupBuilder.AddAttribute(77, "class", "col-6");
            groupBuilder.OpenComponent<PelbenorSwitch>(78);
            groupBuilder.AddAttribute(79, "CtrlName", "checkMultR2");
            groupBuilder.AddAttribute(80, "Text", Localizer["MultR2"].Value);
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            groupBuilder.AddMarkupContent(81, "\r\n            ");

            groupBuilder.OpenElement(82, "div");
            groupBuilder.AddAttribute(83, "class", "col-6");
            groupBuilder.OpenComponent<PelbenorSwitch>(84);
            groupBuilder.AddAttribute(85, "CtrlName", "checkMultRT");
            groupBuilder.AddAttribute(86, "Text", Localizer["MultRT"].Value);
            groupBuilder.AddAttribute(87, "class", "ms-5");
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            groupBuilder.AddMarkupContent(88, "\r\n            ");

            groupBuilder.OpenElement(89, "div");
            groupBuilder.AddAttribute(90, "class", "col-6");
            groupBuilder.OpenComponent<PelbenorSwitch>(91);
            groupBuilder.AddAttribute(92, "CtrlName", "checkMultArea");
            groupBuilder.AddAttribute(93, "Text", Localizer["MultArea"].Value);
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            groupBuilder.AddMarkupContent(94, "\r\n            ");

            groupBuilder.OpenElement(95, "div");
            groupBuilder.AddAttribute(96, "class", "col-6");
            groupBuilder.OpenComponent<PelbenorSwitch>(97);
            groupBuilder.AddAttribute(98, "CtrlName", "checkMultHeight");
            groupBuilder.AddAttribute(99, "Text", Localizer["MultHeight"].Value);
            groupBuilder.AddAttribute(100, "class", "ms-5");
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            groupBuilder.AddMarkupContent(101, "\r\n            ");

            groupBuilder.OpenElement(102, "div");
            groupBuilder.AddAttribute(103, "class", "col-6");
            groupBuilder.OpenComponent<PelbenorSwitch>(104);
            groupBuilder.AddAttribute(105, "CtrlName", "checkMultRawCon");
            groupBuilder.AddAttribute(106, "Text", Localizer["MultRawCon"].Value);
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            groupBuilder.AddMarkupContent(107, "\r\n            ");

            groupBuilder.OpenElement(108, "div");
            groupBuilder.AddAttribute(109, "class", "col-6");
            groupBuilder.OpenComponent<PelbenorSwitch>(110);
            groupBuilder.AddAttribute(111, "CtrlName", "checkMultChannel");
            groupBuilder.AddAttribute(112, "Text", Localizer["MultChannel"].Value);
            groupBuilder.AddAttribute(113, "class", "ms-5");
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();
            groupBuilder.AddMarkupContent(114, "\r\n            ");

            groupBuilder.OpenElement(115, "div");
            groupBuilder.AddAttribute(116, "class", "col-6");
            groupBuilder.OpenComponent<PelbenorSwitch>(117);
            // The last cell falls in the right column of the fourth row and, like the other
            // right-column cells, has no extra margin.
            groupBuilder.AddAttribute(118, "CtrlName", "checkMUnCalib");
            groupBuilder.AddAttribute(119, "Text", Localizer["MUnCalib"].Value);
            groupBuilder.CloseComponent();
            groupBuilder.CloseElement();

            groupBuilder.CloseElement();
        }));
        // Ends the second group; the CloseElement after it closes the outer multiplot-setting div.
        builder.CloseComponent();

        // Closes the div opened with sequence 0, which balances the whole tree.
        builder.CloseElement();
    }
}
