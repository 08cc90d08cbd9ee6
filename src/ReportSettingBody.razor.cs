/*
 * Renders the report settings page as a Tab with five items: page, info, method, chroma and
 * multi-plot settings. BuildTabItem opens each item inside a region at its own sequence and titles
 * it by looking up the given key in the injected localizer. It then renders an instance of the
 * generic settings component as the item's content.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Timer = System.Timers.Timer;

namespace Pelbenor.Components.Core;

public class ReportSettingBody : ComponentBase
{
    [Inject]
    private IStringLocalizer<ReportSettingBody>? Localizer { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "reportbody");
        builder.OpenComponent<Tab>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(tab =>
        {
            BuildTabItem<PageSetting>(tab, 0, "PageSetting");
            BuildTabItem<InfoSetting>(tab, 1, "InfoSetting");
            BuildTabItem<MethodSetting>(tab, 2, "MethodSetting");
            BuildTabItem<ChromaSetting>(tab, 3, "ChromaSetting");
            BuildTabItem<MultiPlotSetting>(tab, 4, "MultiPlotSetting");
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildTabItem<TSetting>(RenderTreeBuilder builder, int sequence, string textKey)
        where TSetting : IComponent
    {
        // Region scoping lets every item reuse sequences 0 to 2 internally, while the outer
        // sequence keeps the five items distinct.
        builder.OpenRegion(sequence);
        builder.OpenComponent<TabItem>(0);
        builder.AddAttribute(1, "Text", Localizer![textKey].Value);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<TSetting>(0);
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
