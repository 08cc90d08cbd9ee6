/*
 * Renders a drawer header that shows either the caller's ChildContent or, when none is given, the
 * Title inside a title div, followed by a close button with a cross icon and a localized "Close"
 * label. A click on that button awaits the OnClose callback when one is set. With no callback,
 * this component adds nothing to the click.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Pelbenor.Components.Core;

public class DrawerHeader : ComponentBase
{
    [Inject]
    private IStringLocalizer<DrawerHeader> Localizer { get; set; } = default!;

    #region 参数

    [Parameter]
    public string? Title { get; set; }

    [Parameter]
    public Func<Task>? OnClose { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    #endregion

    /// <summary>
    /// Awaits the parent's OnClose callback; when OnClose is null the method completes at once
    /// without doing anything.
    /// </summary>
    private async Task OnClickClose()
    {
        if (OnClose != null)
        {
            await OnClose();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "drawer-header");
        __builder.AddAttribute(2, "b-53gmagk2n7");
        // ChildContent takes the place of the title div completely, so Title is not rendered at
        // all whenever ChildContent is supplied.
        if (ChildContent != null)
        {
            __builder.AddContent(3, ChildContent);
        }
        else
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "drawer-header-title");
            __builder.AddAttribute(6, "b-53gmagk2n7");
            __builder.AddContent(7, Title);
            __builder.CloseElement();
        }
        __builder.OpenComponent<BootstrapBlazor.Components.DialogCloseButton>(8);
        __builder.AddAttribute(9, "Color", BootstrapBlazor.Components.Color.None);
        // Icon and Text are left empty because the button's ChildContent below supplies both the
        // icon markup and the label.
        __builder.AddAttribute(10, "Icon", "");
        __builder.AddAttribute(11, "Text", "");
        __builder.AddAttribute(
            12,
            "OnClickWithoutRender",
            (Func<System.Threading.Tasks.Task>)OnClickClose
        );
        __builder.AddAttribute(13, "class", "btn-drawer-close");
        __builder.AddAttribute(
            14,
            "ChildContent",
            (RenderFragment)(
                (__builder2) =>
                {
                    __builder2.AddMarkupContent(
                        15,
                        "<i class=\"fa-solid fa-times\" b-53gmagk2n7></i>\r\n        "
                    );
                    __builder2.OpenElement(16, "div");
                    __builder2.AddAttribute(17, "b-53gmagk2n7");
                    // The label is looked up through the localizer on every render, so it follows
                    // the current UI culture.
                    __builder2.AddContent(
                        18,
                        Localizer["Close"]
                    );
                    __builder2.CloseElement();
                }
            )
        );
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
