/*
 * Shows the electronic signatures stored on DataSource.ChromInfo and lets the current user add
 * one. OnParametersSet uses the signature list and the injected user name to decide whether the
 * sign button appears. The button opens PelbenorSignuatureDialog through DialogService and hands
 * it AddESignature as its callback. When the dialog submits, AddESignature appends the new entry
 * to the list the render loop reads, clears the flag and re-renders, so the signature appears and
 * the button disappears.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public class PelbenorSignuature : PelbenorComponentBase
    {
        /// <summary>
        /// True while the current user has no entry in the signature list. It gates the sign button
        /// and is recomputed on every parameter set.
        /// </summary>
        private bool _canSignuture;

        [Inject]
        [NotNull]
        private DialogService? DialogService { get; set; }

        [Inject]
        [NotNull]
        private IAppContext? AppContext { get; set; }
        [Parameter][EditorRequired]
        public ChromDataPackage DataSource { get; set; } = default!;

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // A null list makes the ?. chain yield null, so signing is allowed. Any entry whose
            // SignedBy equals the current user name hides the button, using an exact,
            // case-sensitive string comparison.
            _canSignuture = DataSource.ChromInfo.ESignatures?.Find(i => i.SignedBy == AppContext.UserName) == null;
        }
        /// <summary>
        /// The dialog receives AddESignature as SignCallback, so the signing flow comes back into
        /// this component through that callback rather than through this method's result.
        /// </summary>
        private Task OnShowESignDialog()
        {
            return DialogService.Show(new DialogOption
            {
                Title = Localizer["SignTitle"],
                Component = BootstrapDynamicComponent.CreateComponent<PelbenorSignuatureDialog>(new Dictionary<string, object?>
                {
                    { nameof(PelbenorSignuatureDialog.SignCallback), new Func<ESignature, Task>(AddESignature) }
                }),
                ShowFooter = false,
            });
        }
        /// <summary>
        /// This runs from the dialog's submit, outside this component's own event handling, so the
        /// StateHasChanged call is what makes the new row and the hidden button appear. The list is
        /// created on first use because a null list is valid input.
        /// </summary>
        private Task AddESignature(ESignature signuature)
        {
            if (DataSource.ChromInfo.ESignatures == null)
                DataSource.ChromInfo.ESignatures = new();
            DataSource.ChromInfo.ESignatures.Add(signuature);
            _canSignuture = false;
            StateHasChanged();
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Scroll>(0);
            builder.AddAttribute(1, "class", "pelbenor-sign");
            // Each signature becomes one row of six read-only fields, and a null list renders no
            // rows.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
            {
                foreach (var signature in DataSource.ChromInfo.ESignatures ?? new List<ESignature>())
                {
                    content.OpenElement(3, "div");
                    content.AddAttribute(4, "class", "row form-inline g-2");
                    AddDisplayField(content, 5, Localizer["Level"], signature.Level);
                    AddDisplayField(content, 6, Localizer["LevelName"], signature.LevelName);
                    AddDisplayField(content, 7, Localizer["SignedBy"], signature.SignedBy);
                    AddDisplayField(content, 8, Localizer["Date"], signature.Date);
                    AddDisplayField(content, 9, Localizer["Meaning"], signature.Meaning);
                    AddDisplayField(content, 10, Localizer["Comment"], signature.Comment);
                    content.CloseElement();
                }
                if (_canSignuture)
                {
                    content.OpenElement(11, "div");
                    content.AddAttribute(12, "class", "row form-inline g-2");
                    content.OpenElement(13, "div");
                    content.AddAttribute(14, "class", "col-12 justify-content-end");
                    content.OpenComponent<Button>(15);
                    content.AddAttribute(16, "Text", (string)Localizer["ESign"]);
                    content.AddAttribute(17, "Icon", "fa-regular fa-pen-to-square");
                    // OnClickWithoutRender skips re-rendering this component on the click, since
                    // opening the dialog changes nothing here.
                    content.AddAttribute(18, "OnClickWithoutRender", new Func<Task>(OnShowESignDialog));
                    content.CloseComponent();
                    content.CloseElement();
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        private static void AddDisplayField(RenderTreeBuilder builder, int sequence, string label, object? value)
        {
            // The region scopes the helper's own sequence numbers 0 to 7, so they don't clash with
            // the caller's numbers and each call needs only one sequence number from the caller.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-12");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "form-label");
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "form-control is-display");
            builder.AddContent(7, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        [Inject]
        private IStringLocalizer<PelbenorSignuature> Localizer { get; set; } = default!;

    }
}
