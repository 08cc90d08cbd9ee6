using Microsoft.AspNetCore.Components.Rendering;

namespace Pelbenor.Components.Core;

/// <summary>
/// A titled group box whose title and visibility follow the binding of CtrlName.
/// </summary>
public class PelbenorGroup : PelbenorBindingComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible) return;
        builder.OpenComponent<GroupBox>(0);
        builder.AddAttribute(1, "Title", Text);
        builder.AddMultipleAttributes(2, AdditionalAttributes);
        builder.AddAttribute(3, "ChildContent", ChildContent);
        builder.CloseComponent();
    }
}

/// <summary>
/// A text label whose text, state and visibility follow the binding of CtrlName.
/// </summary>
public class PelbenorLabel : PelbenorBindingComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible) return;
        builder.OpenElement(0, "span");
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "class", CssBuilder.Default("pelbenor-label").AddClass("text-muted", !Enable).AddClassFromAttributes(AdditionalAttributes).Build());
        builder.AddContent(3, Text);
        builder.CloseElement();
    }
}

/// <summary>
/// An icon given by its CSS classes.
/// </summary>
public class PelbenorIcon : ComponentBase
{
    [Parameter]
    public string? Icon { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "i");
        builder.AddAttribute(1, "class", Icon);
        builder.CloseElement();
    }
}
