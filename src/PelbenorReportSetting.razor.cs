/*
 * Puts the report settings header and body under one shared ReportConfigBindingService. Each
 * PelbenorReportSetting instance creates its own service and hands it down as a cascading value,
 * so ReportSettingHeader receives it through its cascading parameter. IsFixed is true because the
 * reference never changes, which spares descendants from change tracking.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelbenor.Components.Core
{
    public class PelbenorReportSetting : ComponentBase
    {
        private ReportConfigBindingService ReportService { get; set; } = new ReportConfigBindingService();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<ReportConfigBindingService>>(0);
            builder.AddAttribute(1, "Value", ReportService);
            builder.AddAttribute(2, "IsFixed", true);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenElement(4, "div");
                builder2.AddAttribute(5, "class", "pelbenor-report");
                builder2.OpenComponent<ReportSettingHeader>(7);
                builder2.CloseComponent();
                builder2.AddMarkupContent(8, "\r\n        ");
                builder2.OpenComponent<ReportSettingBody>(9);
                builder2.CloseComponent();
                builder2.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
