/*
 * Lets the user pick a sequence, choose how many times to run it, and start or stop it through the
 * system controller. Refresh fills the selector from the sequence service and preselects the
 * sequence the controller reports, or else the first item of the list built before. Run turns the
 * chosen mode into a run count and hands it to SetRun, which loads the sequence if it is not the
 * current one and starts it on a worker thread. Stop asks for confirmation before stopping.
 * Failures show as error toasts or go to the log, and a successful start calls the cascaded close
 * callback if there is one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core;

public class PelbenorRunControl : PelbenorComponentBase
{
    [Inject, NotNull]
    ISeqService? SeqService { get; set; }

    [Inject, NotNull]
    ISysCtrl? SysCtrl { get; set; }

    [Inject, NotNull]
    SwalService? SwalService { get; set; }

    [Inject, NotNull]
    ToastService? ToastService { get; set; }

    [Inject, NotNull]
    IStringLocalizer<PelbenorRunControl>? Localizer { get; set; }

    [Inject]
    NavigationManager? NavigationManager { get; set; }

    /// <summary>
    /// Cascaded close callback, invoked only after a start succeeds; when it is absent the
    /// component stays open.
    /// </summary>
    [CascadingParameter]
    Func<Task>? OnCloseAsync { get; set; }

    /// <summary>
    /// Used only in mode 2; the input bound to it is limited to 1 through 999 and disabled in other
    /// modes.
    /// </summary>
    private int RepeatCount { get; set; } = 5;

    /// <summary>
    /// Starts at 1, the single-run option.
    /// </summary>
    private int RunMode { get; set; } = 1;

    IEnumerable<SelectedItem>? Items { get; set; }
    IEnumerable<SelectedItem>? RadioItems { get; set; }

    List<string> names { get; set; } = new List<string>();

    string? Name { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        RadioItems = new SelectedItem[]
        {
            new SelectedItem("0",this.Localizer["UnLimitedText"]!),
            new SelectedItem("1",this.Localizer["SingleText"]!),
            new SelectedItem("2",this.Localizer["MultiText"]!),
        };
        Refresh();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        // If the base token is already cancelled on first render, waits two seconds, reloads the
        // list and the selected name, then re-renders.
        if (firstRender && CancellationTokenSource != null)
        {
            if (CancellationTokenSource.IsCancellationRequested)
            {
                await Task.Delay(2000);
                Refresh();
                StateHasChanged();
            }
        }
    }

    private void Refresh()
    {
        try
        {
            SysCtrlStatus status = SysCtrl.Status;
            if (!string.IsNullOrEmpty(status.SeqName))
            {
                Name = status.SeqName;
            }
            else
            {
                // Falls back to the first item of the previously built list, so on the first call,
                // while Items is still null, Name stays null unless the controller reports a
                // sequence.
                if (Items != null && Items.Any())
                {
                    Name = Items.First().Value;
                }
            }
            // The Select is deferred, so the name list is fetched and each Active flag compared
            // with Name every time Items is enumerated, not once here.
            this.Items = SeqService.GetSeqNameList().Select(s => new SelectedItem(s, s) { Active = s == Name });
        }
        catch (Exception ex)
        {
            // Any exception thrown here is only logged, and Items keeps its previous value.
            Log.Error(ex);
        }
    }

    private async Task Run()
    {
        try
        {
            // A null name means nothing is selected, which is reported as an error toast instead
            // of starting.
            if (Name != null)
            {
                int runCount = 0;
                // Maps the radio mode to a run count: 0 gives -1 (unlimited), 1 gives 1, and 2
                // gives RepeatCount, for example 5. Any other mode leaves 0, which SetRun turns
                // into -1.
                if (RunMode == 0)
                {//不限
                    runCount = -1;
                }
                else if (RunMode == 1)
                { //单运
                    runCount = 1;
                }
                else if (RunMode == 2)
                {//做多次
                    runCount = RepeatCount;
                }
                // For example mode 2 with RepeatCount 5 calls SetRun(Name, 5); a false Result
                // shows run.Info in a warning toast and keeps the dialog open.
                RunRespMsg run = await this.SetRun(Name!, runCount);
                if (!run.Result)
                {
                    await ToastService.Error(this.Localizer["WarningText"]!, run.Info);
                }
                else
                {
                    if (this.OnCloseAsync != null)
                    {
                        await this.OnCloseAsync();
                    }
                }
            }
            else
            {
                await ToastService.Error(this.Localizer["ErrorText"]!, this.Localizer["SelectText"]!);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }
    }

    public async Task<RunRespMsg> SetRun(string Name, int Number)
    {
        RunRespMsg msg = new RunRespMsg();
        try
        {
            // Runs on the thread pool so loading the sequence and starting the controller do not
            // block the render thread.
            msg = await Task.Run(() =>
            {
                // Zero and negative counts both mean unlimited, so 0 and -7 each become -1.
                if (Number <= 0)
                {
                    Number = -1;
                }
                Sequence? seq = SeqService.CurSeq;
                // The sequence is loaded by name only when none is current or the current one has
                // another name, so a repeated start reuses the loaded sequence.
                if (seq == null || seq.Name != Name)
                {
                    SeqService.CurSeq = SeqService.LoadFromName(Name);
                }
                return SysCtrl.Start(Number);
            });
        }
        catch (Exception ex)
        {
            // Message, inner exception and stack trace are joined into Info so the caller's toast
            // shows them; the rest of msg stays as newly constructed.
            msg.Info = ex.Message + ex.InnerException + ex.StackTrace;
        }

        return msg;
    }

    private async Task Stop()
    {
        try
        {
            // The confirmation modal must return true before the controller is asked to stop;
            // declining does nothing.
            var result = await SwalService.ShowModal(new SwalOption() { Category = SwalCategory.Question, Content = "是否要停止当前序列?" });
            if (result)
            {
                RunRespMsg status = SysCtrl.Stop();
                if (!status.Result)
                {
                    await ToastService.Error(this.Localizer["WarningText"]!, status.Info);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pelbenor-runcontrol d-flex");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row g-3 form-inline");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col-12");
        // The selector binds Name through Value, ValueChanged and ValueExpression, so a user's
        // pick replaces the name Refresh chose.
        builder.OpenComponent<Select<string>>(6);
        builder.AddAttribute(7, "Items", Items);
        builder.AddAttribute(8, "DisplayText", (string)this.Localizer["CurSeq"]);
        builder.AddAttribute(9, "ShowLabel", (bool?)true);
        builder.AddAttribute(10, "Value", Name);
        builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Name = value));
        builder.AddAttribute(12, "ValueExpression", (Expression<Func<string?>>)(() => Name));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "col-12");
        builder.OpenComponent<RadioList<int>>(15);
        builder.AddAttribute(16, "Items", RadioItems);
        builder.AddAttribute(17, "IsVertical", true);
        builder.AddAttribute(18, "Value", RunMode);
        builder.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<int>(this, value => RunMode = value));
        builder.AddAttribute(20, "ValueExpression", (Expression<Func<int>>)(() => RunMode));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "col-12");
        builder.OpenComponent<BootstrapInputNumber<int>>(23);
        builder.AddAttribute(24, "Max", "999");
        builder.AddAttribute(25, "Min", "1");
        // Recomputed on each render, so switching RunMode re-renders and enables the count only
        // for mode 2.
        builder.AddAttribute(26, "IsDisabled", RunMode != 2);
        builder.AddAttribute(27, "Value", RepeatCount);
        builder.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<int>(this, value => RepeatCount = value));
        builder.AddAttribute(29, "ValueExpression", (Expression<Func<int>>)(() => RepeatCount));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "row g-3 align-content-around");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "col-12");
        builder.OpenComponent<PelbenorButton>(34);
        builder.AddAttribute(35, "ButtonStyle", ButtonStyle.Round);
        builder.AddAttribute(36, "Color", Color.Primary);
        builder.AddAttribute(37, "Text", (string)this.Localizer["StartText"]);
        // Both buttons pass AuditModule.ProductionEngineer to PelbenorButton; Start calls Run and
        // Stop calls Stop.
        builder.AddAttribute(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Run)));
        builder.AddAttribute(39, "AuditModule", AuditModule.ProductionEngineer);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "col-12");
        builder.OpenComponent<PelbenorButton>(42);
        builder.AddAttribute(43, "ButtonStyle", ButtonStyle.Round);
        builder.AddAttribute(44, "Color", Color.Secondary);
        builder.AddAttribute(45, "Text", (string)this.Localizer["StopText"]);
        builder.AddAttribute(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Stop)));
        builder.AddAttribute(47, "AuditModule", AuditModule.ProductionEngineer);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();
    }
}
