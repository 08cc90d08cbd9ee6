/*
 * Runs an optional start function, then polls a progress function about once a second, showing its
 * percent in a progress bar and its localized message in a span. Polling stops when a poll reports
 * the work finished and successful, or when either this component's own token or the base
 * component's token is cancelled. A failed start or a missing progress function shows a message
 * and ends at once.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.Chroma;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

public class PelbenorProcess : PelbenorComponentBase
{

    [Parameter, NotNull]
    public Func<RespMsg>? FuncStart { get; set; }

    [Parameter, NotNull]
    public Func<ProcessInfo>? FuncGetInfo { get; set; }

    [Parameter, NotNull]
    public Func<RespMsg>? FuncStop { get; set; }

    [Parameter, NotNull]
    public DialogOption? ProcessOption { get; set; }

    /// <summary>
    /// Created on the first start and linked with the base token, so cancelling either one ends the
    /// polling loop.
    /// </summary>
    CancellationTokenSource? PollingTokenSource { get; set; }

    string StatusText { get; set; } = "";

    [Inject, NotNull]
    IStringLocalizer<PelbenorProcess>? Localizer { get; set; }

    [Inject, NotNull]
    private IStringLocalizer<ProCalib>? CalibLocalizer { get; set; }

    /// <summary>
    /// Percent from the last poll, cast to double when it is handed to the progress bar.
    /// </summary>
    int Value { get; set; } = 0;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        await OnStart();
    }

    private async Task OnStart()
    {
        if (PollingTokenSource == null)
        {
            PollingTokenSource = new CancellationTokenSource();
        }
        // The linked source is disposed when OnStart returns, whichever way the loop ends.
        using var link = CancellationTokenSource.CreateLinkedTokenSource(PollingTokenSource.Token, CancellationTokenSource.Token);

        if (FuncStart != null)
        {
            RespMsg msgstart = FuncStart();
            if (msgstart.Result == false)
            {
                StatusText = msgstart.Msg.ToString(CalibLocalizer);
                return;
            }
        }
        if (FuncGetInfo == null)
        {
            StatusText = this.Localizer["StatusText"]!;
            return;
        }
        do
        {
            try
            {
                if (link.IsCancellationRequested)
                    break;
                var msg = FuncGetInfo();
                Value = msg.Percent;
                StatusText = msg.Msg.ToString(CalibLocalizer);
                await InvokeAsync(StateHasChanged);
                // A poll that is finished but failed keeps polling, since only IsProcessing false
                // together with Result true leaves the loop.
                if (msg.IsProcessing == false && msg.Result)
                {
                    await Task.Delay(100);
                    break;
                }
                else
                {
                    // Cancelling during this wait throws TaskCanceledException, which is caught
                    // below; the loop then sees the cancelled token on its next pass and breaks.
                    await Task.Delay(1000, link.Token);
                }
            }
            catch (TaskCanceledException)
            {
                //任务被取消
            }
        } while (true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Progress>(0);
        builder.AddAttribute(1, "Value", (double)Value);
        builder.AddAttribute(2, "Color", Color.Success);
        builder.CloseComponent();
        builder.OpenElement(3, "span");
        builder.AddContent(4, StatusText);
        builder.CloseElement();
    }
}
