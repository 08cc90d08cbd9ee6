/*
 * Blazor component that shows a module's release notes as markdown, with a progress bar and a
 * Start/Stop button for an upgrade run through IUpgradeService. OnInitializedAsync loads the note;
 * a Start click calls BeginUpgrade, then ShowProcess polls GetProcess once a second and copies the
 * percent and the localized status into fields the render tree reads. Stop, ResetStart and
 * disposal share StopTokenSource: cancelling it ends the polling. While Item.IsUpdating is set,
 * closing goes through a confirm popup that also stops the upgrade.
 */
using BootstrapBlazor.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using System.Diagnostics.CodeAnalysis;

using PelteTor.DataDef;
using PelteTor.Common;
using Microsoft.Extensions.Localization;

namespace Pelbenor.Components.Core
{
    public class PelbenorViewUpgradeContent: PelbenorComponentBase
    {
        /// <summary>
        /// Read during initialization and rendering with no null check, so the parent must always
        /// supply it.
        /// </summary>
        [Parameter]
        [NotNull]
        public UpgradeInfo Item { get; set; }

        [Parameter]
        [NotNull]
        public IUpgradeService UpgradeService { get; set; }

        /// <summary>
        /// Awaited by the close button and after the confirm popup.
        /// </summary>
        [Parameter]
        [NotNull]
        public Func<Task> OnClose { get; set; }

        [Inject]
        private IStringLocalizer<PelbenorViewUpgradeContent> Localizer { get; set; }

        /// <summary>
        /// Starts as Primary, turns Danger while running, and ResetStart sets Success.
        /// </summary>
        private Color ButtonColor { get; set; } = Color.Primary;

        /// <summary>
        /// Also serves as the state flag: ClickUpgradeButton compares it with the localized "Start"
        /// to choose between starting and stopping.
        /// </summary>
        private string ButtonText { get; set; } = "";

        private string ButtonIcon { get; set; } = "";

        private string ButtonStartIcon { get; set; } = "fa-solid fa-play-circle";

        private string ButtonStopIcon { get; set; } = "fa-solid fa-stop-circle";

        /// <summary>
        /// Stays null when the release note is missing or reports Info, so the markdown viewer gets
        /// no text.
        /// </summary>
        [NotNull]
        private string UpgradeText { get; set; }

        [Inject]
        [NotNull]
        private ToastService ToastService { get; set; }
        
        /// <summary>
        /// Copied from the process percent and cast to double for the progress bar.
        /// </summary>
        private int Value { get; set; }

        private string StatusText { get; set; }

        /// <summary>
        /// Created on demand in ShowProcess, and cancelled then cleared in ResetStart.
        /// </summary>
        private CancellationTokenSource StopTokenSource { get; set; }

        /// <summary>
        /// Set when polling starts; DisposeAsync checks it to decide whether to call Stop.
        /// </summary>
        private bool IsUpdating { get; set; }

        private PelteTorLocalizer UpgradeLocalizer { get; set; } = new PelteTorLocalizer("PelteTor.Service.Models.UpgradeManager");

        /// <summary>
        /// The component's own class plus any class passed through AdditionalAttributes.
        /// </summary>
        private string ClassString => CssBuilder.Default("pelbenor-upg-content")
            .AddClassFromAttributes(AdditionalAttributes)
            .Build();


        /// <summary>
        /// A null note shows a generic error toast, non-empty Info shows that text as the error,
        /// and otherwise the note's content becomes the markdown.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            ButtonIcon = ButtonStartIcon;
            ButtonText = Localizer["Start"];
            var releaseNote = UpgradeService.GetReleaseNote(Item.ServerVersion);
            if (releaseNote is null)
            {
                await ToastService.Error(Localizer["ToastVersionErrorTitle"], Localizer["ToastErrorContent"], true);
            }
            else if(!string.IsNullOrEmpty(releaseNote.Info))
            {
                await ToastService.Error(Localizer["ToastVersionErrorTitle"], releaseNote.Info, true);
            }
            else
            {
                UpgradeText = releaseNote.Content;
            }
        }

        private async Task ClickUpgradeButton()
        {
            // The button switches to its Stop look before BeginUpgrade returns; a refused start
            // shows a toast and ResetStart undoes the switch.
            if (ButtonText == Localizer["Start"])
            {
                ButtonText = Localizer["Stop"];
                ButtonColor = Color.Danger;
                ButtonIcon = ButtonStopIcon;
                if (UpgradeService.BeginUpgrade(Item))
                {
                    // The click handler stays pending until polling ends, while a second click
                    // sees "Stop" and goes to Stop.
                    await ShowProcess();
                }
                else
                {
                    await ToastService.Error(Localizer["ToastUpgradeErrorTitle"], Localizer["ToastUpgradeErrorContent"], true);
                    ResetStart();
                }
            }
            else
            {
                Stop();
            }
        }

        /// <summary>
        /// Runs on the thread pool so a click or dispose returns without waiting for StopUpgrade;
        /// ResetStart then cancels the polling token on the dispatcher, which ends ShowProcess, and
        /// the view shows the Start button again.
        /// </summary>
        private void Stop()
        {
            _ = Task.Run(async () =>
            {
                UpgradeService.StopUpgrade(Item.ModuleName);
                await InvokeAsync(() =>
                {
                    ResetStart();
                    StateHasChanged();
                });
            });
        }

        private void ResetStart()
        {
            // Cancelling before clearing the field lets a running ShowProcess see the request
            // through its linked token.
            ButtonText = Localizer["Start"];
            ButtonColor = Color.Success;
            ButtonIcon = ButtonStartIcon;
            StopTokenSource?.Cancel();
            StopTokenSource = null;
            Value = 0;
            StatusText = "";
        }

        private async Task ClickCloseButton()
        {
            await OnClose();
        }

        private async Task OnConfirm()
        {
            // Stop returns at once, so OnClose runs without waiting for StopUpgrade.
            Stop();
            await OnClose();
        }

        private async Task ShowProcess()
        {
            IsUpdating = true;
            StopTokenSource ??= new CancellationTokenSource();
            // Polling ends when either StopTokenSource or the component's CancellationTokenSource
            // token is cancelled.
            using var polling = CancellationTokenSource.CreateLinkedTokenSource(StopTokenSource.Token, CancellationTokenSource.Token);
            while (!polling.IsCancellationRequested)
            {
                var process = UpgradeService.GetProcess(Item.ModuleName);
                // Checked again after GetProcess because Stop may cancel during that call; a
                // running but cancelled state falls to the final break.
                if (process.IsUpdating && !polling.IsCancellationRequested)
                {
                    Value = process.Percent;
                    StatusText = UpgradeLocalizer[process];
                    await InvokeAsync(StateHasChanged);
                    // A cancel during this wait ends polling by throwing
                    // OperationCanceledException rather than through the loop condition.
                    await Task.Delay(1000, polling.Token);
                }
                else if(process.IsUpdating == false)
                {
                    // ResetStart zeroes the value and status, so the final percent and status are
                    // set after it and stay on screen.
                    await ToastService.Success(Localizer["ToastRebootTitle"], Localizer["ToastRebootContent"], true);
                    ResetStart();
                    Value = process.Percent;
                    StatusText = UpgradeLocalizer[process];
                    await InvokeAsync(StateHasChanged);
                    break;
                }
                else
                    break;
            }
        }

        protected override ValueTask DisposeAsync(bool disposing)
        {
            // An upgrade still marked as running is stopped when the component is torn down.
            if (disposing && IsUpdating)
            {
                Stop();
            }
            return base.DisposeAsync(disposing);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per call site; the two close controls use separate
            // ranges, 27–35 and 36–40, so the diff tells them apart.
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", ClassString);

            builder.OpenComponent<Markdown>(3);
            builder.AddAttribute(4, "IsViewer", true);
            builder.AddAttribute(5, "Value", UpgradeText);
            builder.AddAttribute(6, "class", "pelbenor-upg-md");
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\r\n    ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "d-flex mt-3");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "pelbenor-process-wrapper");
            builder.OpenComponent<Progress>(12);
            builder.AddAttribute(13, "Height", 35);
            builder.AddAttribute(14, "Value", (double)Value);
            builder.AddAttribute(15, "Color", Color.Success);
            builder.CloseComponent();
            builder.AddMarkupContent(16, "\r\n            ");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "pelbenor-process-status");
            builder.AddContent(19, StatusText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n        ");

            builder.OpenComponent<Button>(21);
            builder.AddAttribute(22, "Color", ButtonColor);
            builder.AddAttribute(23, "Text", ButtonText);
            // Built with this component as receiver, so it re-renders after ClickUpgradeButton
            // finishes.
            builder.AddAttribute(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickUpgradeButton));
            builder.AddAttribute(25, "Icon", ButtonIcon);
            builder.AddAttribute(26, "class", "mx-3");
            builder.CloseComponent();

            // Uses Item.IsUpdating from the parameter, not the component's own IsUpdating flag.
            if (Item.IsUpdating)
            {
                builder.OpenComponent<PopConfirmButton>(27);
                builder.AddAttribute(28, "Placement", Placement.Left);
                builder.AddAttribute(29, "Color", Color.Secondary);
                builder.AddAttribute(30, "Icon", "fa-solid fa-xmark");
                builder.AddAttribute(31, "Text", (string)Localizer["Close"]);
                builder.AddAttribute(32, "Content", (string)Localizer["ConfirmContent"]);
                builder.AddAttribute(33, "ConfirmButtonText", (string)Localizer["Confirm"]);
                builder.AddAttribute(34, "CloseButtonText", (string)Localizer["Cancel"]);
                builder.AddAttribute(35, "OnConfirm", (Func<Task>)OnConfirm);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<Button>(36);
                builder.AddAttribute(37, "Color", Color.Secondary);
                builder.AddAttribute(38, "Text", (string)Localizer["Close"]);
                builder.AddAttribute(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickCloseButton));
                builder.AddAttribute(40, "Icon", "fa-solid fa-xmark");
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
