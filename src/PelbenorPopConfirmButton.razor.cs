/*
 * Extends PopConfirmButton so that confirming writes an audit record before running the caller's
 * handler. The button renders nothing unless the current user is authorized for AuthorizationKey.
 * OnInitialized builds the Audited delegate once. OnParametersSet then swaps any incoming
 * OnConfirm for Audited and keeps the caller's delegate in Original. The authorization check runs
 * only in OnInitializedAsync, so IsAuthorized stays false, and the button stays hidden, until that
 * await completes.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using PelteTor.DataDef;
using PelteTor.Service;

namespace Pelbenor.Components.Core
{
    public class PelbenorPopConfirmButton:PopConfirmButton
    {
        [Inject]
        IAuditService? AuditService { [return: NotNull] get; set; }

        [Inject]
        IAppContext? Context { [return: NotNull] get; set; }

        [Inject]
        IBlockAuthorize? AuthorizeService { [return: NotNull] get; set; }

        [Inject]
        private IStringLocalizer<PelbenorButton>? Localizer { [return: NotNull] get; set; }

        /// <summary>
        /// auditing module
        /// </summary>
        [Parameter]
        public AuditModule AuditModule { get; set; }

        /// <summary>
        /// auditing operation
        /// </summary>
        [Parameter]
        public AuditOperation Operation { get; set; }

        /// <summary>
        /// auditing messageid,from messagedata
        /// </summary>
        [Parameter]
        public int MessageId { get; set; }

        /// <summary>
        /// auditing message
        /// </summary>
        [Parameter]
        public string Message { get; set; }

        [Parameter]
        public string AuthorizationKey { get; set; }

        private bool IsAuthorized { get; set; } = false;

        private Func<Task>? Original { get; set; }

        private Func<Task>? Audited { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            Audited = async () =>
            {
                // The audit entry takes the user, device serial and IP from the app context. Its
                // description is the localized Description text, formatted with the display name,
                // the module and the button Text.
                AuditService!.Log(new AuditMesg { Module = AuditModule, Operation = Operation, User = Context!.DisplayName, SN= Context!.DeviceSN, IP = Context!.IP, Description = Localizer!["Description", Context!.DisplayName, AuditModule, Text] });
                // Original is null when the caller gave no OnConfirm, and then only the audit
                // entry is written.
                if (Original != null)
                {
                    await Original.Invoke();
                }
            };
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // A parent's re-render sets OnConfirm again, so the caller's new handler is wrapped
            // in turn.
            if (OnConfirm != Audited)
            {
                Original = OnConfirm;
                OnConfirm = Audited;
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // Checked once at initialization, so a later change to AuthorizationKey or the user
            // does not re-run it.
            IsAuthorized = await Authorize();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (IsAuthorized)
            {
                base.BuildRenderTree(builder);
            }
        }

        private Task<bool> Authorize()
        {
            return AuthorizeService!.AuthorizingBlock(Context!.UserName, AuthorizationKey);
        }



    }
}
