/*
 * Renders the channel view only when a data package is present: a bordered tab strip with its tabs
 * at the bottom, holding a plot tab and a statistics tab, followed by a detail drawer. Both tab
 * bodies get the same ChromaService and ChannelIndex, so switching the channel on this component
 * moves the plot and the report together. Clicking a report row calls ShowDetail, which hands the
 * row name to the drawer captured here. The tab and drawer references are captured during
 * rendering, so they stay null until the first render with a non-null DataSource.
 */
#pragma warning disable 1591

namespace Pelbenor.Components.Core {
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.Extensions.Localization;
#nullable restore
#line 1 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
using BootstrapBlazor.Components;

#line default
#line hidden
#nullable disable
    public partial class PelbenorChannelMultiView : PelbenorComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// The integer passed with each builder call is a fixed sequence number that Blazor uses to
        /// match frames between renders. Each one must stay unique and unchanged within this
        /// method, or diffing can mismatch components and lose their state.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
#nullable restore
#line 10 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
 // With no DataSource nothing is rendered, not even the drawer, so _detail is never captured and
 // ShowDetail does nothing.
 if (DataSource != null)
{

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
       // Reads the channel entry at ChannelIndex and discards it; the children below receive only
       // the index, not the entry.
       _ = DataSource.Channels[ChannelIndex];

#line default
#line hidden
#nullable disable
            __builder.OpenComponent<BootstrapBlazor.Components.Tab>(0);
            __builder.AddAttribute(1, "IsBorderCard", 
#nullable restore
#line 12 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                    true

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(2, "Placement", 
#nullable restore
#line 13 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
              Placement.Bottom

#line default
#line hidden
#nullable disable
            );
            // Only the active tab's content is built, so the plot and the report are created when
            // their tab is shown rather than both at once.
            __builder.AddAttribute(3, "IsOnlyRenderActiveTab", 
#nullable restore
#line 14 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                            true

#line default
#line hidden
#nullable disable
            );
            // The tab items are declared inside this nested fragment with their own builder, and
            // their order here is the tab order.
            __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<BootstrapBlazor.Components.TabItem>(5);
                __builder2.AddAttribute(6, "Text", 
#nullable restore
#line 16 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                  Localizer["PlotViewText"]

#line default
#line hidden
#nullable disable
                );
                __builder2.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<Pelbenor.Components.Core.PelbenorChannelMulitPlot>(8);
                    __builder3.AddAttribute(9, "ChromaService", 
#nullable restore
#line 18 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                                     ChromaService

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddAttribute(10, "ChannelIndex", 
#nullable restore
#line 18 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                                                                   ChannelIndex

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddAttribute(11, "ShowRightToolBar", 
#nullable restore
#line 18 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                                                                                             true

#line default
#line hidden
#nullable disable
                    );
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(12, "\r\n        ");
                __builder2.OpenComponent<BootstrapBlazor.Components.TabItem>(13);
                __builder2.AddAttribute(14, "Text", 
#nullable restore
#line 19 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                    Localizer["StatisticsText"]

#line default
#line hidden
#nullable disable
                );
                __builder2.AddAttribute(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<Pelbenor.Components.Core.PelbenorChannelMultiReport>(16);
                    __builder3.AddAttribute(17, "ChromaService", 
#nullable restore
#line 21 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                                     ChromaService

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddAttribute(18, "ChannelIndex", 
#nullable restore
#line 21 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                                                                   ChannelIndex

#line default
#line hidden
#nullable disable
                    );
                    // Report row clicks pass the row name with force false, unlike the parent's
                    // crop button, which goes through ShowDetail with force true.
                    __builder3.AddAttribute(19, "OnClickRowCallback", 
#nullable restore
#line 22 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                                                   new Func<string, Task>((name) => 
            {
                return ShowDetail(name, false);
            })

#line default
#line hidden
#nullable disable
                    );
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Assigns the rendered Tab instance to PelbenorTab; until that first render with data
            // the property is still null.
            __builder.AddComponentReferenceCapture(20, (__value) => {
#nullable restore
#line 15 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
                  PelbenorTab = (Tab)__value;

#line default
#line hidden
#nullable disable
            }
            );
            __builder.CloseComponent();
            // The drawer gets no parameters; its channel, row name and force flag arrive only
            // through the Update call made by ShowDetail.
            __builder.OpenComponent<Pelbenor.Components.Core.PelbenorChannelMultiReportDrawer>(21);
            __builder.AddComponentReferenceCapture(22, (__value) => {
#nullable restore
#line 29 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
     // ShowDetail checks _detail for null before calling Update, since this assignment happens
     // only after rendering.
     _detail = (PelbenorChannelMultiReportDrawer)__value;

#line default
#line hidden
#nullable disable
            }
            );
            __builder.CloseComponent();
#nullable restore
#line 30 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
#nullable restore
#line 1 "G:\Core.Blazor\Layouts\PelbenorChannelMultiView.razor"
       
  /// <summary>
  /// Resolves the two tab captions by key for this component's type.
  /// </summary>
  [Inject]
  private IStringLocalizer<PelbenorChannelMultiView> Localizer { get; set; }

#line default
#line hidden
#nullable disable
    }
}
#pragma warning restore 1591
