/*
 * Shows the controller's current method, run message and elapsed/total time as a colored status
 * bar with a progress strip. It also switches the page logo through a JS module. After every
 * render it waits at least two seconds, reads SysCtrl.Status again and renders, which starts the
 * next wait, so refreshing continues until the token is cancelled. When the current sequence has
 * OpenSeq2 set, each text shows the second status after a "|". A ribbon tab event named
 * "ShowStatusBar" toggles visibility.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Pelbenor.Components.Core.Extensions;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Init and dispose of the JS module are not invoked automatically, and the component calls
    /// only its "setLogo" function.
    /// </summary>
    [JSModuleAutoLoader("./_content/Pelbenor.Components.Core/Components/RunStatusBar.razor.js", AutoInvokeInit = false, AutoInvokeDispose = false)]
    public class RunStatusBar : PelbenorComponentBase
    {
        [Inject]
        [NotNull]
        private ISysCtrl? SysCtrl { get; set; }

        [Inject]
        [NotNull]
        private PelteTor.DataDef.ISeqService? SeqService { get; set; }

        [Inject]
        [NotNull]
        private IRibbonTabEventBus? EventBus { get; set; }


        [Inject]
        [NotNull]
        private IStringLocalizer<SysCtrl>? CtrlLocalizer { get; set; }
        [Inject]
        [NotNull]
        private IStringLocalizer<DataStruct>? DataLocalizer { get; set; }

        /// <summary>
        /// Values below 2000 have no effect, because the wait uses the larger of this and 2000 ms.
        /// </summary>
        private int UpdateTime { get; set; } = 2000;

        private bool IsShow { get; set; } = true;

        [NotNull]
        private SysCtrlStatus? _status = new();

        private String RunMsg = "";

        private String CurrentMtd
        {
            get
            {
                // With a second sequence open, two names are joined with "|". For example, "M1"
                // and "M2" give "M1|M2".
                var currentMtd = _status.MtdName;
                if (SeqService != null && SeqService.CurSeq != null && SeqService.CurSeq.OpenSeq2)
                {
                    currentMtd = currentMtd + "|" + SysCtrl.Status2.MtdName;
                }
                return currentMtd;
            }
        }

        private string CurrentTime
        {
            get
            {
                // Both times are formatted with two decimals. A NowTime of 1.5 and a TotalTime of
                // 10 show as 1.50 and 10.00.
                var time = $"{_status.NowTime:f2} min / {_status.TotalTime:f2} " + " min";
                if (SeqService != null && SeqService.CurSeq != null && SeqService.CurSeq.OpenSeq2)
                {
                    time = time + $"|{SysCtrl.Status2.NowTime:f2} min / {SysCtrl.Status2.TotalTime:f2} " + " min";
                }
                return time;
            }
        }

        /// <summary>
        /// "d-none" is added while IsShow is false, so the bar stays in the tree but is hidden.
        /// </summary>
        private string ClassString => CssBuilder.Default("pelbenor-statusbar")
            .AddClass("d-none", !IsShow)
            .AddClassFromAttributes(AdditionalAttributes)
            .Build();

        [NotNull]
        private RibbonTabEvent? ShowEvent { get; set; }

        private string RunStatusColor { get; set; } = "#45aae4";

        private string ProgressColor { get; set; } = "rgb(37,128,180)";

        private string ProgressWidth { get; set; } = "0%";

        private string _logo = "favicon.ico";

        [NotNull]
        private PelbenorLocalizer? Localizer { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // A single localizer is built from the control and data localizers with Combine.
            // RefreshRunStatus uses it to translate message IDs.
            Localizer = CtrlLocalizer.Combine(DataLocalizer);

            // The handler must be kept in a property, because DisposeAsync unregisters this same
            // instance.
            ShowEvent = new RibbonTabEvent("ShowStatusBar", ToggleStatusBar);
            EventBus.RegisterHandler(ShowEvent);
            // The task is not awaited. The status-reading part runs synchronously, so the first
            // render already has a status, color and progress.
            RefreshRunStatus();
        }

        /// <summary>
        ///  切换显示状态
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private Task ToggleStatusBar(RibbonTabEventMessage message)
        {
            // The tab's active flag is flipped, and IsShow mirrors it, so the tab state and the
            // bar's visibility stay in step.
            message.TabItem.IsActive = !message.TabItem.IsActive;
            IsShow = message.TabItem.IsActive;
            StateHasChanged();
            return Task.CompletedTask;
        }


        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            if (firstRender)
            {
                // On the first render the current logo is pushed once. Later changes are pushed
                // from RefreshRunStatus only when the logo differs.
                await InvokeVoidAsync("setLogo", _logo);
            }
            try
            {
                // The wait is cancelled through the component's token. The resulting
                // TaskCanceledException is swallowed, which ends the refresh cycle.
                await Task.Delay(Math.Max(UpdateTime, 2000), CancellationTokenSource.Token);
                await RefreshRunStatus();
                // Rendering here triggers OnAfterRenderAsync again, which schedules the next
                // refresh.
                StateHasChanged();
            }
            catch (TaskCanceledException)
            {
                // do nothing while component disposed
            }
        }

        private async Task RefreshRunStatus()
        {
            // The new logo starts as the current one, so states that do not set a logo, such as
            // Warning, keep the previous icon.
            var logo = _logo;
            try
            {
                _status = SysCtrl.Status;
                var msg = _status.RunMsg;
                // The message ID is the localization key, and Params are passed as format
                // arguments.
                RunMsg = Localizer[msg.ID, msg.Params.ToArray()];
                if (SeqService != null && SeqService.CurSeq != null && SeqService.CurSeq.OpenSeq2)
                {
                    var msg2 = SysCtrl.Status2.RunMsg;
                    RunMsg = RunMsg + "|" + Localizer[msg2.ID, msg2.Params.ToArray()];
                }


                double progress = 0;
                switch (_status.RunState)
                {
                    case RUNState.Ready:
                    case RUNState.Standby:
                        RunStatusColor = "rgb(150,150,150)";
                        logo = "standbyiicon.ico";
                        progress = 0;
                        break;
                    case RUNState.Update:
                    case RUNState.Pausing:
                    case RUNState.Pause:
                    case RUNState.Running:
                        RunStatusColor = "#45aae4";
                        ProgressColor = "rgb(37,128,180)";
                        // Progress is the elapsed share of the total, capped at 1. For example, 3
                        // of 12 minutes gives 0.25.
                        progress = _status.NowTime / _status.TotalTime;
                        if (progress >= 1)
                        {
                            progress = 1;
                        }
                        logo = "runicon.ico";
                        break;
                    case RUNState.Error:
                        RunStatusColor = "rgb(255,80,80)";
                        progress = 0;
                        logo = "erroricon.ico";
                        break;
                    // Warning changes only the bar color and resets progress. ProgressColor and
                    // the logo stay as they were.
                    case RUNState.Warning:
                        RunStatusColor = "rgb(181,204,24)";
                        progress = 0;
                        break;
                }
                // The invariant "P" format gives "25.00 %". Removing the space yields "25.00%",
                // which is valid as a CSS width.
                ProgressWidth = progress.ToString("P", System.Globalization.NumberFormatInfo.InvariantInfo).Replace(" ", "");
            }
            catch (Exception err)
            {
                // Errors are only logged. The fields keep whatever was assigned before the
                // failure, and the logo comparison below still runs.
                Log.Error(err);
            }

            if (_logo != logo)
            {
                _logo = logo;
                await InvokeVoidAsync("setLogo", _logo);
            }
        }

        protected override ValueTask DisposeAsync(bool disposing)
        {
            if (disposing)
            {
                // The ribbon handler is removed so that the event bus no longer calls
                // ToggleStatusBar on a disposed component.
                EventBus.UnRegister(ShowEvent);
            }
            return base.DisposeAsync(disposing);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", ClassString);
            builder.AddAttribute(3, "style", "background-color: " + RunStatusColor);
            // The loading placeholder is shown only when no status is available. The progress
            // strip below is drawn in both cases.
            if (_status != null)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "pelbenor-statusbar-body");
                builder.OpenElement(8, "div");
                builder.AddContent(10, CurrentMtd);
                builder.CloseElement();
                builder.AddMarkupContent(11, "\r\n            ");
                builder.OpenElement(12, "div");
                builder.AddContent(14, RunMsg);
                builder.CloseElement();
                builder.AddMarkupContent(15, "\r\n            ");
                builder.OpenElement(16, "div");
                builder.AddContent(18, CurrentTime);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(19, "<div class=\"pelbenor-statusbar-body loading\"><i class=\"fa-solid fa-spinner fa-spin\"></i>\r\n            <div>正在加载运行状态...</div></div>");
            }
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "progressbar");
            builder.AddAttribute(22, "style", "background-color:" + ProgressColor + "; width:" + ProgressWidth);
            builder.CloseElement();
            builder.CloseElement();
        }

    }
}
