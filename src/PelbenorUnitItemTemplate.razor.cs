/*
 * Renders a unit value as an inline tag with a delete icon. Clicking the icon opens a dialog
 * hosting PelbenorUnitList and passes it the channel index, the current value and the caller's
 * delete callback. The list dialog, not this component, performs the removal and notifies the
 * caller.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public class PelbenorUnitItemTemplate : PelbenorComponentBase
    {

        [Inject]
        [NotNull]
        private DialogService? DialogService { get; set; }
        [Parameter]
        public int ChanelIndex { get; set; }

        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorUnitItemTemplate> Localizer { get; set; } = default!;


        [Parameter]
        public string Value { get; set; } = default!;

        [Parameter]
        public Func<Task>? OnDeleteUnitCallback { get; set; }


        /// <summary>
        /// The callback is forwarded untouched as OnDeleteAsync, so it runs only if the user
        /// confirms deletion in the list dialog.
        /// </summary>
        private Task OnDeleteUnit()
        {
            return DialogService.Show(new DialogOption
            {
                Title = Localizer["UnitDeleteTitle"],
                ShowFooter = false,
                Size = Size.Medium,
                Component = BootstrapDynamicComponent.CreateComponent<PelbenorUnitList>(new Dictionary<string, object?>
                {
                    ["ChanelIndex"] = ChanelIndex,
                    ["Value"] = Value,
                    ["OnDeleteAsync"] = OnDeleteUnitCallback,
                })
            });
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pelbenor-cell-select");
            builder.AddAttribute(2, "id", Id);
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "me-2");
            // Value is shown as given, so a comma-separated string appears as a single piece of
            // text.
            builder.AddContent(5, Value);
            builder.CloseElement();
            builder.OpenElement(6, "i");
            builder.AddAttribute(7, "class", "fas fa-x");
            // Stopping propagation keeps the icon click from also reaching click handlers on
            // enclosing elements.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDeleteUnit));
            builder.AddEventStopPropagationAttribute(9, "onclick", true);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

}
