/*
 * Renders three stacked buttons, each calling a different stop operation on the injected ISysCtrl:
 * StopCurrentMtd, Stop only when the controller is not idle, or Stop sent twice. Every handler
 * runs synchronously and returns an already completed task. The first and third handlers log
 * exceptions, and the first also shows a localized warning.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.Common;

namespace Pelbenor.Components.Core
{
    public class PelbenorRunControlFooter : ComponentBase
    {
        [Inject]
        private ISysCtrl SysCtrl { get; set; } = default!;

        [Inject]
        private IStringLocalizer<PelbenorRunControlFooter> Localizer { get; set; } = default!;

        private async Task OnStopMtd()
        {
            try
            {
                // The returned object's State is read and then discarded. An exception from the
                // call or from reading State is caught, shown as a warning and logged.
                _ = SysCtrl.StopCurrentMtd().State;
            }
            catch (Exception ex)
            {
                mMessageBox.ShowWarning(Localizer["NoStopCurMtd"]);
                Log.Error(ex);
            }
            await Task.CompletedTask;
        }

        private async Task OnStopSeqAfterMtd()
        {
            // Stop is sent only when a controller is present and it does not report RUNState.Idle.
            // Otherwise the click does nothing. This handler catches no exceptions.
            if (SysCtrl != null && SysCtrl.GetState() != RUNState.Idle)
            {
                SysCtrl.Stop();
            }
            await Task.CompletedTask;
        }

        private async Task OnStopSeq()
        {
            try
            {
                SysCtrl.Stop();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            // The calling thread is blocked for 200 ms between the two Stop calls. Each call has
            // its own catch, so the second call still runs when the first one throws.
            Thread.Sleep(200);

            try
            {
                SysCtrl.Stop();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            await Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            AddStopButton(builder, "text-center", Localizer["StopCurMtd"], OnStopMtd);
            AddStopButton(builder, "mt-2 text-center", Localizer["StopCurSeqAfterRun"], OnStopSeqAfterMtd);
            AddStopButton(builder, "mt-2 text-center", Localizer["StopCurSeq"], OnStopSeq);
        }

        /// <summary>
        /// Emits a div with the caller's CSS class, wrapping a primary-colored DialogCloseButton.
        /// The button's text and click handler are passed in by the caller.
        /// </summary>
        private static void AddStopButton(RenderTreeBuilder builder, string cssClass, string text, Func<Task> onClick)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.OpenComponent<DialogCloseButton>(2);
            builder.AddAttribute(3, "Text", text);
            builder.AddAttribute(4, "Color", Color.Primary);
            builder.AddAttribute(5, "OnClickWithoutRender", onClick);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
