/*
 * Turns a control name into live Text, Visible and Enable values that a shared binding service
 * supplies, for components that bind to it. At initialization the component registers
 * ReloadParameters with the binding service. Whenever parameters are set, and whenever that
 * callback runs, OnInternalCheckParameters reads the current bound values for CtrlName and
 * compares them with the last values seen. A re-render is requested only when something differs.
 * Derived components add their own checks by overriding OnCheckParameters. Disposal removes the
 * registration again.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using PelteTor.DataDef;
using Pelbenor.Components.Core.Services;

namespace Pelbenor.Components.Core
{
    public class PelbenorBindingComponentBase : BootstrapComponentBase, IDisposable
    {

        [Parameter]
        [NotNull]
        public string? CtrlName { get; set; }

        [Inject]
        [NotNull]
        protected IMethodService? MtdService { get; set; }
        /// <summary>
        /// Reads and writes go straight through to MtdService.EditingMtd, so every component that
        /// uses the same service instance sees and changes one shared value.
        /// </summary>
        protected MtdValues? MtdValues
        {
            get
            {
                return MtdService.EditingMtd;
            }
            set
            {
                MtdService.EditingMtd = value;
            }
        }

        [Parameter]
        public string? Text { get; set; }

        [Inject]
        [NotNull]
        protected IBindingService? InjectService { get; set; }

        /// <summary>
        /// 通过绑定传入的BindingService
        /// </summary>
        [CascadingParameter]
        protected IBindingService? CascadingService { get; set; }

        /// <summary>
        /// 优先使用串联传入的BindingService
        /// 兼容不在报告编辑界面的情况下需要从使用ReportService的问题
        /// </summary>
        protected IBindingService BindingService
        {
            get
            {
                return CascadingService ?? InjectService;
            }
        }

        [Parameter]
        public bool Visible { get; set; } = true;

        [Parameter]
        public bool Enable { get; set; } = true;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The registration uses BindingService, which resolves to the cascading service if one
            // exists and otherwise to the injected one. Dispose resolves it the same way, so it
            // unregisters from the same service.
            BindingService.Register(this, ReloadParameters);
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
            // The changed flag is ignored here, because a parameter update already leads to a
            // render.
            await OnInternalCheckParameters();
        }

        /// <summary>
        /// These start as true to match the default values of Visible and Enable, so a bound value
        /// equal to the default is not reported as a change.
        /// </summary>
        private bool _lastVisible = true;
        private bool _lastEnable = true;
        protected virtual async Task<bool> OnInternalCheckParameters()
        {
            bool isChanged = false;

            // A null or empty bound text leaves the Text parameter as it was. A non-empty bound
            // text overrides whatever the parent passed in.
            var text = BindingService.GetValue<string>(CtrlName, BindingType.Text, false);
            if (!string.IsNullOrEmpty(text))
            {
                Text = text;
                if (_lastText != Text)
                {
                    _lastText = Text;
                    isChanged = true;
                }
            }
            // A null result means nothing is bound, and Visible keeps its parameter value. A value
            // that is present overwrites the parameter every time this runs.
            var visible = BindingService.GetValue<bool?>(CtrlName, BindingType.Visible, false);
            if (visible.HasValue)
            {
                Visible = visible.Value;
                if (_lastVisible != Visible)
                {
                    _lastVisible = Visible;
                    isChanged = true;
                }
            }
            var enable = BindingService.GetValue<bool?>(CtrlName, BindingType.Enable, false);
            if (enable.HasValue)
            {
                Enable = enable.Value;
                if (_lastEnable != Enable)
                {
                    _lastEnable = Enable;
                    isChanged = true;
                }
            }
            // This re-renders the component when the IsEventList flag of the shared method values
            // flips, even though no bound value of this control changed.
            if (MtdValues != null && _eventList != MtdValues.IsEventList)
            {
                _eventList = MtdValues.IsEventList;
                isChanged = true;
            }

            // The derived check always runs, even when a change has already been found, and its
            // result is OR-ed in. A true from either side triggers a re-render.
            isChanged |= await OnCheckParameters();

            return isChanged;
        }

        protected virtual Task<bool>  OnCheckParameters()
        {
            return Task.FromResult(false);
        }


        protected virtual async Task ReloadParameters()
        {
            // When nothing changed, no render is requested. InvokeAsync runs StateHasChanged on
            // the component's dispatcher, whichever thread the service calls back on.
            if (await OnInternalCheckParameters())
            {
                await InvokeAsync(StateHasChanged);
            }
        }

        protected virtual void Dispose( bool disposing )
        {
            if (disposing)
            {
                // Only the managed disposal path unregisters. Without it, the service would keep a
                // reference to this component and go on calling ReloadParameters.
                BindingService.Unregister(this);
            }
        }

        /// <summary>
        /// This starts as null, so the first non-empty bound text always counts as a change.
        /// </summary>
        string? _lastText;
        bool _eventList;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
