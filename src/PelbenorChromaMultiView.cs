/*
 * Renders a toolbar for choosing a chromatogram channel, with the channel view beneath it. The
 * toolbar shows a collapse icon, a localized label, a channel Select bound two-way to Value and
 * fed from Items, and a crop button that calls ShowDetail with no name. Picking an item runs
 * OnSelectedItemChanged, which updates ChannelIndex and tells the captured
 * PelbenorChannelMultiView to switch channel and refresh its drawer. The child view receives
 * DataSource, the clamped ChannelIndex and ChromaService as parameters.
 */
#pragma warning disable 1591

namespace Pelbenor.Components.Core {
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.Extensions.Localization;
#nullable restore
#line 1 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
using BootstrapBlazor.Components;

#line default
#line hidden
#nullable disable
    public partial class PelbenorChromaMultiView : PelbenorComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sequence numbers must stay unique and stable across renders, because Blazor diffs by
            // them; the Select uses six of them, 9 to 14, inside its helper.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "d-flex mb-2");
            __builder.AddMarkupContent(2, "<div class=\"pelbenor-btn-collapse pelbenor-data-button-collapse\"><i class=\"fa-solid fa-circle-chevron-left\"></i></div>\r\n    ");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "tool-bar");
            __builder.OpenElement(5, "span");
            __builder.AddAttribute(6, "class", "me-3");
            __builder.AddContent(7, 
#nullable restore
#line 8 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                          Localizer["ChannelNum"]

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(8, "\r\n        ");
            // The Select is built through a generic helper, so its value type is inferred from
            // Value as string. ValueChanged writes the chosen value back into Value, and
            // ValueExpression points at the same property.
            __Blazor.Pelbenor.Components.Core.PelbenorChromaMultiView.TypeInference.CreateSelect_0(__builder, 9, 10, 
#nullable restore
#line 10 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                 Items

#line default
#line hidden
#nullable disable
            , 11, 
#nullable restore
#line 10 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                              new Func<SelectedItem, Task>(OnSelectedItemChanged)

#line default
#line hidden
#nullable disable
            , 12, 
#nullable restore
#line 10 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                                                                                   Value

#line default
#line hidden
#nullable disable
            , 13, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, 
#nullable restore
#line 10 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                                                                                                                 __value => Value = __value, Value)), 14, 
#nullable restore
#line 10 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                                                                                                                                                                          () => Value

#line default
#line hidden
#nullable disable
            );
            __builder.AddMarkupContent(15, "\r\n        ");
            __builder.OpenComponent<BootstrapBlazor.Components.Button>(16);
            __builder.AddAttribute(17, "Color", 
#nullable restore
#line 11 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                  Color.Primary

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(18, "Icon", "fa-solid fa-crop");
            // OnClickWithoutRender runs ShowDetail(null) without re-rendering this view
            // afterwards. The code-behind passes force true, so the drawer is refreshed for the
            // current channel with no row name.
            __builder.AddAttribute(19, "OnClickWithoutRender", 
#nullable restore
#line 13 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                                   new Func<Task>(() => ShowDetail(null))

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(20, "class", "ms-3");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\r\n\r\n");
            __builder.OpenComponent<Pelbenor.Components.Core.PelbenorChannelMultiView>(22);
            __builder.AddAttribute(23, "DataSource", 
#nullable restore
#line 16 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                       DataSource

#line default
#line hidden
#nullable disable
            );
            // Read through the clamping getter, so the child gets 0 for a missing or empty package
            // and never an index at or past the channel count.
            __builder.AddAttribute(24, "ChannelIndex", 
#nullable restore
#line 16 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                                                   ChannelIndex

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(25, "ChromaService", 
#nullable restore
#line 16 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
                                                                                 ChromaService

#line default
#line hidden
#nullable disable
            );
            __builder.AddComponentReferenceCapture(26, (__value) => {
#nullable restore
#line 1 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
   // Invalidate and ShowDetail in the code-behind go through this reference, which is null until
   // the child first renders.
   PelbenorChannelTab = (PelbenorChannelMultiView)__value;

#line default
#line hidden
#nullable disable
            }
            );
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
#nullable restore
#line 23 "G:\Core.Blazor\Layouts\PelbenorChromaMultiView.razor"
       
  /// <summary>
  /// Supplies the localized ChannelNum label for the toolbar.
  /// </summary>
  [Inject]
  private IStringLocalizer<PelbenorChromaMultiView> Localizer { get; set; }


#line default
#line hidden
#nullable disable
    }
}
namespace __Blazor.Pelbenor.Components.Core.PelbenorChromaMultiView
{
    #line hidden
    /// <summary>
    /// Lets the Select's TValue be inferred from the arguments instead of being written at the call
    /// site.
    /// </summary>
    internal static class TypeInference
    {
        public static void CreateSelect_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<global::BootstrapBlazor.Components.SelectedItem> __arg0, int __seq1, global::System.Func<global::BootstrapBlazor.Components.SelectedItem, global::System.Threading.Tasks.Task> __arg1, int __seq2, TValue __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg3, int __seq4, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg4)
        {
        __builder.OpenComponent<global::BootstrapBlazor.Components.Select<TValue>>(seq);
        __builder.AddAttribute(__seq0, "Items", __arg0);
        __builder.AddAttribute(__seq1, "OnSelectedItemChanged", __arg1);
        // Value, ValueChanged and ValueExpression together make up the two-way binding the Select
        // needs.
        __builder.AddAttribute(__seq2, "Value", __arg2);
        __builder.AddAttribute(__seq3, "ValueChanged", __arg3);
        __builder.AddAttribute(__seq4, "ValueExpression", __arg4);
        __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
