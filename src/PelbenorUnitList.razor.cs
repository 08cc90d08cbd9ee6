/*
 * Dialog content for removing units: a checkbox list of every non-empty unit from ChromaService,
 * with the units in Value ticked, and a delete button. On delete, the units held in Value are
 * subtracted from the full list, the remainder is passed to
 * PelbenorChromaExtensions.UpDateUnitList, and then the caller's OnDeleteAsync runs.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public class PelbenorUnitList : PelbenorComponentBase
    {

        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorUnitList>? Localizer { get; set; }

        [Inject]
        [NotNull]
        private IChromaService? ChromaService { get; set; }

        [Parameter]
        public int ChanelIndex { get; set; }


        [Parameter]
        public string Value { get; set; } = default!;

        [Parameter]
        public Func<Task>? OnDeleteAsync { get; set; } = default!;

        private List<SelectedItem> Items { get; set; } = default!;


        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Empty unit names are dropped. An item starts checked only when it equals the whole
            // Value string, so a comma list naming several units checks none at the start.
            Items = ChromaService.GetAllUnits().Where(i => !string.IsNullOrEmpty(i)).Select(s => new SelectedItem(s, s) { Active = s == Value }).ToList();

        }
        /// <summary>
        /// For example, with units mV, pA and nA and a Value of "pA,nA", the split yields pA and nA
        /// and newValues is just mV. An empty Value, meaning nothing is checked, does nothing and
        /// skips the callback.
        /// </summary>
        private async Task OnClick()
        {
            if (!string.IsNullOrEmpty(Value))
            {
                var selectedItems = Value.Split(',').ToList();

                var newValues = Items.Where(i => !string.IsNullOrEmpty(i.Value) && selectedItems.Find(item => i.Value == item) == null).Select(i => i.Value).ToList();


                PelbenorChromaExtensions.UpDateUnitList(newValues);
                if (OnDeleteAsync != null)
                    await OnDeleteAsync();
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-12");
            builder.OpenComponent<CheckboxList<string>>(4);
            builder.AddAttribute(5, "Items", Items);
            builder.AddAttribute(6, "Value", Value);
            // CheckboxList writes the checked items back into Value as a comma-separated string,
            // which is the format OnClick splits.
            builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Value = value));
            builder.AddAttribute(8, "ValueExpression", (Expression<Func<string>>)(() => Value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "form-footer");
            builder.OpenComponent<DialogCloseButton>(11);
            builder.CloseComponent();
            // This DialogCloseButton also has an OnClick handler, so the same click that runs
            // OnClick also closes the dialog. The plain button before it only closes.
            builder.OpenComponent<DialogCloseButton>(12);
            builder.AddAttribute(13, "Icon", "fas fa-trash-can");
            builder.AddAttribute(14, "Text", (string)Localizer["DeleteButtonText"]);
            builder.AddAttribute(15, "Color", Color.Danger);
            builder.AddAttribute(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
