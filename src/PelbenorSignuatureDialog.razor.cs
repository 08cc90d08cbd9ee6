/*
 * Dialog body that builds one electronic signature for the signed-in user and hands it back to the
 * opener. OnInitialized fills the fixed fields and the user name once, and the form lets the user
 * add a comment and type a password. ValidateForm calls OnSign only once the Required password is
 * non-empty. OnSign then runs the auth check, passes the prepared ESignature to SignCallback and
 * finally closes the dialog through the cascaded close delegate.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public class PelbenorSignuatureDialog : ComponentBase
    {
        [Inject]
        [NotNull]
        private IAppContext? AppContext { get; set; }

        [Inject]
        [NotNull]
        private ToastService? ToastService { get; set; }
        /// <summary>
        /// The single signature object that is displayed, edited through the comment box and passed
        /// to SignCallback, so a caller that stores it holds this same instance.
        /// </summary>
        private readonly ESignature sign = new();

        /// <summary>
        /// Form model for ValidateForm. Because it holds only the password, the password stays out
        /// of the ESignature that is passed on.
        /// </summary>
        private readonly SignModel _model = new SignModel();
        private class SignModel
        {
            [Required]
            public string Password { get; set; } = string.Empty;
        }

        [Parameter]
        public Func<ESignature, Task>? SignCallback { get; set; }

        /// <summary>
        /// Supplied by the enclosing dialog when present. When it is null, OnSign still runs the
        /// callback but leaves the dialog open.
        /// </summary>
        [CascadingParameter]
        private Func<Task>? OnCloseAsync { get; set; }
        /// <summary>
        /// This runs once per dialog instance, so Date is the local time when the dialog opened,
        /// formatted as yyyy-MM-dd HH:mm:ss, not the time of submission.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            sign.Level = "3";
            sign.LevelName = "Admin";
            sign.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            sign.Meaning = "Signuature";
            sign.SignedBy = AppContext.UserName;
        }
        /// <summary>
        /// The order matters: the callback adds the signature before the dialog closes. A false
        /// auth check returns early, so neither step happens and the user sees a toast instead.
        /// </summary>
        private async Task OnSign(EditContext context)
        {
            if (!await IsAuthAsync())
            {
                await ToastService.Information(Localizer["SignuatureToastTitle"], Localizer["SignuatureToastContent"]);
                return;
            }
            if (SignCallback != null)
                await SignCallback(sign);

            if (OnCloseAsync != null)
                await OnCloseAsync();
        }
        private async Task<bool> IsAuthAsync()
        {
            await Task.Delay(100);
            return true;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ValidateForm>(0);
            builder.AddAttribute(1, "Model", _model);
            builder.AddAttribute(2, "OnValidSubmit", new Func<EditContext, Task>(OnSign));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(4, "div");
                content.AddAttribute(5, "class", "row form-inline g-2");
                // These fields are display-only; only the comment and password below take input.
                AddDisplayField(content, 6, "col-12 col-sm-6", Localizer["Level"], sign.Level);
                AddDisplayField(content, 7, "col-12 col-sm-6", Localizer["LevelName"], sign.LevelName);
                AddDisplayField(content, 8, "col-12 col-sm-6", Localizer["Date"], sign.Date);
                AddDisplayField(content, 9, "col-12 col-sm-6", Localizer["Meaning"], sign.Meaning);

                content.OpenElement(10, "div");
                content.AddAttribute(11, "class", "col-12");
                content.OpenElement(12, "label");
                content.AddAttribute(13, "class", "form-label");
                content.AddContent(14, (string)Localizer["Comment"]);
                content.CloseElement();
                content.OpenComponent<Textarea>(15);
                content.AddAttribute(16, "rows", "3");
                content.AddAttribute(17, "ShowLabel", (bool?)false);
                content.AddAttribute(18, "Value", sign.Comment);
                // This writes straight into sign.Comment, so the text typed here is what the
                // callback receives.
                content.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<string>(this, value => sign.Comment = value));
                content.AddAttribute(20, "ValueExpression", (Expression<Func<string>>)(() => sign.Comment));
                content.CloseComponent();
                content.CloseElement();

                AddDisplayField(content, 21, "col-12 col-sm-6", Localizer["SignedBy"], sign.SignedBy);

                content.OpenElement(22, "div");
                content.AddAttribute(23, "class", "col-12 col-sm-6");
                content.OpenElement(24, "label");
                content.AddAttribute(25, "class", "form-label");
                // Adds a valueless required attribute to the label to mark the password field as
                // mandatory. The actual check comes from the Required attribute on SignModel.
                content.AddAttribute(26, "required");
                content.AddContent(27, (string)Localizer["Password"]);
                content.CloseElement();
                content.OpenComponent<BootstrapPassword>(28);
                content.AddAttribute(29, "ShowLabel", (bool?)false);
                content.AddAttribute(30, "IsAutoFocus", true);
                content.AddAttribute(31, "Value", _model.Password);
                content.AddAttribute(32, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Password = value));
                content.AddAttribute(33, "ValueExpression", (Expression<Func<string>>)(() => _model.Password));
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(34, "div");
                content.AddAttribute(35, "class", "form-footer");
                content.OpenComponent<DialogCloseButton>(36);
                content.CloseComponent();
                content.OpenComponent<Button>(37);
                // Because this is a submit button, clicking it runs ValidateForm validation and,
                // on success, OnSign. The DialogCloseButton before it closes the dialog without
                // signing.
                content.AddAttribute(38, "ButtonType", ButtonType.Submit);
                content.AddAttribute(39, "Color", Color.Primary);
                content.AddAttribute(40, "Text", (string)Localizer["ESign"]);
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        private static void AddDisplayField(RenderTreeBuilder builder, int sequence, string cssClass, string label, object? value)
        {
            // The region keeps the helper's fixed sequence numbers 0 to 7 apart from the caller's.
            // cssClass lets the caller lay out fields two per row from the small breakpoint up.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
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

        /// <summary>
        /// Uses the PelbenorSignuature resources, so both components share one set of keys such as
        /// Level and ESign.
        /// </summary>
        [Inject]
        private IStringLocalizer<PelbenorSignuature> Localizer { get; set; } = default!;
    }
}
