/*
 * Draws a bound div around its child content, and draws nothing at all, children included, while
 * the bound Visible value is false. Children removed this way leave the render tree and are
 * disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelbenor.Components.Core
{
    public class PelbenorBlock : PelbenorBindingComponentBase
    {
        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "pelbenor-method-block mt-2 row g-2");
                builder.AddContent(2, ChildContent);
                builder.CloseElement();
            }
        }
    }
}
