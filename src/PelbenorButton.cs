using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using BootstrapBlazor.Components;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

    /// <summary>
    /// Button that renders only for authorized users and writes an audit entry after each click it
    /// handles.
    /// </summary>
    public class PelbenorButton : Button
    {
        /// <summary>
        /// Injection fills these before initialization, so [NotNull] lets them be used without null
        /// checks.
        /// </summary>
        [Inject]
        [NotNull]
        private IAuditService? AuditService { get; set; }

        [Inject]
        [NotNull]
        private IAppContext? Context { get; set; }

        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorButton>? Localizer { get; set; }

        [Inject]
        [NotNull]
        private IBlockAuthorize? AuthorizeService { get; set; }

        [Inject]
        [NotNull]
        private WebClientService? WebClientService { get; set; }

        /// <summary>
        /// Get/Set the audit module to record hander button click event.
        /// </summary>
        [Parameter]
        public AuditModule AuditModule { get; set; }

        /// <summary>
        /// Get/Set the operation of button click event.
        /// </summary>
        [Parameter]
        public AuditOperation Operation { get; set; }

        /// <summary>
        /// Get/Set the message id in language.
        /// </summary>
        [Parameter]
        public int MessageId { get; set; }

        /// <summary>
        /// Get/Set the message string.
        /// </summary>
        [Parameter]
        public string Message { get; set; }

        /// <summary>
        /// Get/Set the key string for blocking function in server.
        /// </summary>
        [Parameter]
        public string AuthorizationKey { get; set; }

        /// <summary>
        /// Get/Set whether the function to current user is authorized.
        /// </summary>
        private bool IsAuthorized { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // This is set after parameters are applied, so it replaces any TooltipTrigger a caller
            // passes.
            TooltipTrigger = "hover";
            // The check runs once, at initialization, so later changes to AuthorizationKey or the
            // user do not show or hide the button again.
            IsAuthorized = await Authorize();
        }

        /// <summary>
        /// Handler Click event.
        /// </summary>
        protected override async Task HandlerClick()
        {
            // 调用基类完成基础参数，数据校验和事件调用
            await base.HandlerClick();

            // 获得客户端参数
            var clientInfo = await WebClientService.GetClientInfo();

            // 记录审计数据
            AuditService!.Log(new AuditMesg
            {
                Module = AuditModule,
                Operation = Operation,
                User = Context!.DisplayName,
                SN = Context.DeviceSN,
                IP = clientInfo.Ip,
                Description = Localizer["Description", Context.DisplayName, AuditModule, Text]
            });
        }

        /// <summary>
        /// 创建 UI 树方法
        /// </summary>
        /// <param name="builder"></param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Until the authorization check finishes, IsAuthorized is false, so nothing renders
            // during the first pass or for unauthorized users.
            if (IsAuthorized)
            {
                base.BuildRenderTree(builder);
            }
        }

        /// <summary>
        /// Check if the user has right to view or operate.
        /// </summary>
        /// <returns></returns>
        private Task<bool> Authorize()
        {
            // The check uses the login UserName, while the audit entry records DisplayName.
            return AuthorizeService.AuthorizingBlock(Context!.UserName, AuthorizationKey);
        }
    }
