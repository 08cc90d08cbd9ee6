/*
 * Renders a gas configuration form, but only when MtdValues is set and its IsEventList is false.
 * The form has two inlet groups with one gas panel each and three FID groups with three gas panels
 * each. Every panel pairs a label with a select. All the selects share one option list, which
 * OnInitialized builds from the GAS_TYPE enum names. The render tree is built by hand, and each
 * helper opens a region so its sequence numbers can start again at 0.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

public class PelbenorMtdConfig : PelbenorBindingComponentBase
{
    [CascadingParameter]
    public ViewState ViewState { [return: NotNull] get; set; }

    [Inject]
    IStringLocalizer<PelbenorMtdConfig> Localizer { get; set; }

    /// <summary>
    /// Holds the options for every select; it stays empty until OnInitialized replaces it.
    /// </summary>
    private IEnumerable<SelectedItem> GasValues = new List<SelectedItem>();

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Each enum name is used as both the value and the text of its item. ToList builds the
        // list once, so every render reuses the same items.
        GasValues = Enum.GetNames (typeof (GAS_TYPE))
            .Select (a => new SelectedItem(a,a)).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // If MtdValues is null or IsEventList is true, the component renders no output at all.
        if (MtdValues != null && MtdValues.IsEventList==false)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "pelbenor-mtdconfig");

            AddGroup(__builder, 2, "groupInlet1", Localizer["SSL1Title"],
                b => AddGasPanel(b, 0, "Inlet1Gas", Localizer["MtdConfigGasText"]));
            __builder.AddMarkupContent(3, "\r\n");

            AddGroup(__builder, 4, "groupInlet2", Localizer["SSL2Title"],
                b => AddGasPanel(b, 0, "Inlet2Gas", Localizer["MtdConfigGasText"]));
            __builder.AddMarkupContent(5, "\r\n");

            // FID(1) and FID(2) wrap their columns in a "row g-2" div, while FID(3) adds its
            // columns straight into the group content.
            AddGroup(__builder, 6, "groupFID1", "FID(1)", b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "row g-2");
                AddDetectorColumns(b, 2, 1);
                b.CloseElement();
            });
            __builder.AddMarkupContent(7, "\r\n");

            AddGroup(__builder, 8, "groupFID2", "FID(2)", b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "row g-2");
                AddDetectorColumns(b, 2, 2);
                b.CloseElement();
            });
            __builder.AddMarkupContent(9, "\r\n");

            AddGroup(__builder, 10, "groupFID3", "FID(3)",
                b => AddDetectorColumns(b, 0, 3));

            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Wraps the PelbenorGroup in a region at the caller's sequence, so the caller's numbering
    /// stays separate from the fixed numbering used here.
    /// </summary>
    private static void AddGroup(RenderTreeBuilder builder, int sequence, string ctrlName, string text, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<PelbenorGroup>(0);
        builder.AddAttribute(1, "CtrlName", ctrlName);
        builder.AddAttribute(2, "Text", text);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds three gas columns whose names come from the detector number; for example, detector 2
    /// gives Det2Gas1, Det2Gas2 and Det2Gas3.
    /// </summary>
    private void AddDetectorColumns(RenderTreeBuilder builder, int sequence, int detector)
    {
        builder.OpenRegion(sequence);
        AddGasColumn(builder, 0, $"Det{detector}Gas1", Localizer["MtdConfigFIDGas1Text"]);
        builder.AddMarkupContent(1, "\r\n");
        AddGasColumn(builder, 2, $"Det{detector}Gas2", Localizer["MtdConfigFIDGas2Text"]);
        builder.AddMarkupContent(3, "\r\n");
        AddGasColumn(builder, 4, $"Det{detector}Gas3", Localizer["MtdConfigFIDGas3Text"]);
        builder.CloseRegion();
    }

    /// <summary>
    /// In the 12-column Bootstrap grid a col-6 column takes half the width, so the third of the
    /// three columns wraps onto a new line.
    /// </summary>
    private void AddGasColumn(RenderTreeBuilder builder, int sequence, string name, string labelText)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-6");
        AddGasPanel(builder, 2, name, labelText);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds prefixes to the name to form the control names; for example, "Inlet1Gas" becomes
    /// panelInlet1Gas, labelInlet1Gas and comboInlet1Gas.
    /// </summary>
    private void AddGasPanel(RenderTreeBuilder builder, int sequence, string name, string labelText)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<PelbenorPanel>(0);
        builder.AddAttribute(1, "CtrlName", "panel" + name);
        // The lambda captures name and labelText and runs when the panel renders its child
        // content, using that panel's own builder.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<PelbenorLabel>(0);
            b.AddAttribute(1, "CtrlName", "label" + name);
            b.AddAttribute(2, "Text", labelText);
            b.CloseComponent();
            b.AddMarkupContent(3, "\r\n");
            b.OpenComponent<PelbenorSelect>(4);
            b.AddAttribute(5, "CtrlName", "combo" + name);
            b.AddAttribute(6, "Items", GasValues);
            b.AddAttribute(7, "Text", "");
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
