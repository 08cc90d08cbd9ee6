/*
 * Displays ErrorHandler status entries in a bar. After the first render, RefreshInfo polls the
 * handler once a second: it stores the current list, and while the bar is collapsed it picks one
 * entry to feature, maps its type to a background colour, and calls OnToggleInfoBar(false) when
 * the list is empty. Collapsed, the bar shows the featured entry between an expand icon and a
 * close icon; expanded, a fixed panel lists every entry, with those controls on the first row.
 * Closing hides the bar and notifies the parent through OnToggleInfoBar.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace Pelbenor.Components.Core;

public class InfoBar : PelbenorComponentBase
{
    [Parameter]
    public Func<bool, Task> OnToggleInfoBar { get; set; } = default!;

    /// <summary>
    /// Flipped by OnClickOpen; while true, the polling loop leaves the featured entry and colour as
    /// they were.
    /// </summary>
    public bool Open { get; set; }

    /// <summary>
    /// Only OnClickClose changes this in the shown code, and it sets it to false, so once closed
    /// the bar stays hidden within this class.
    /// </summary>
    public bool IsDisplayed { get; set; } = true;

    /// <summary>
    /// The starting colour equals the one assigned to Fatal entries below.
    /// </summary>
    public string ErrorStatusColor { get; set; } = "rgb(230,230,230)";

    PelteTorLocalizer ErrorLocalizer { get; set; } = new(typeof(ErrorHandler));
    public void OnClickOpen()
    {
        Open = !Open;
    }

    public async Task OnClickClose()
    {
        IsDisplayed = false;
        // The parameter is checked for null before calling, since a parent may render the bar
        // without supplying it.
        if (OnToggleInfoBar != null)
        {
            await OnToggleInfoBar(false);
        }
    }

    /// <summary>
    /// Assigned straight from ErrorHandler's Status on each poll, with no copy made here; rendering
    /// iterates it directly.
    /// </summary>
    public List<ErrorStatus>? errorStatusesList { get; set; }

    public ErrorStatus? ErrorStatus { get; set; }

    // 刷新信息的异步方法
    public async Task RefreshInfo()
    {
        try
        {
            // The pattern is false when the token source is null or cancelled, so either case ends
            // polling.
            while (CancellationTokenSource is { IsCancellationRequested: false })
            {
                errorStatusesList = ErrorHandler.GetInstance().Status;

                // 如果打开信息栏，则信息栏优先处理信息显示，不需要切换窗口化
                if (!Open)
                {
                    // 每次重置当前错误类型显示
                    ErrorStatus = null;
                    if (errorStatusesList != null)
                    {
                        // 遍历错误列表，找到需要优先显示的错误类型
                        foreach (ErrorStatus errorStatus in errorStatusesList)
                        {
                            // Only a strictly greater type replaces the current pick, so among
                            // entries of equal type the earliest one in the list stays featured.
                            if (ErrorStatus == null || errorStatus.Cfg.Type > ErrorStatus.Cfg.Type)
                            {
                                ErrorStatus = errorStatus;

                                // 错误级别翻译成颜色
                                switch (ErrorStatus.Cfg.Type)
                                {
                                    case ErrorType.Trivial:
                                        ErrorStatusColor = "rgb(192,192,192)";
                                        break;
                                    case ErrorType.Warning:
                                        ErrorStatusColor = "rgb(244,237,96)";
                                        break;
                                    case ErrorType.Error:
                                        ErrorStatusColor = "rgb(237,210,214)";
                                        break;
                                    case ErrorType.Fatal:
                                        ErrorStatusColor = "rgb(230,230,230)";
                                        break;
                                }
                            }
                        }
                    }

                    // 没有报错，就切换窗口化
                    if (errorStatusesList is { Count: 0 } && OnToggleInfoBar != null)
                    {
                        await OnToggleInfoBar(false);
                    }
                }

                StateHasChanged();
                // 等待轮询延时
                await Task.Delay(1000, CancellationTokenSource.Token);
            }
        }
        catch (TaskCanceledException)
        {
            // 忽略异常，当异步关闭会出现这异常
        }
        catch (Exception e)
        {
            // Because the try block wraps the whole loop, any other exception is logged and stops
            // polling for the rest of the component's life.
            PelteTor.Logger.Log.Error(e);
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // The returned task is not awaited, so polling runs in the background and
            // OnAfterRender returns at once.
            RefreshInfo();
        }
    }

    /// <summary>
    /// Formats an entry's message with the error localizer in the current UI culture, as
    /// ErrorHandlerWidget does.
    /// </summary>
    private string GetErrorString(ErrorStatus status)
    {
        return ErrorHandler.GetErrorString(status, ErrorLocalizer, CultureInfo.CurrentUICulture.ToLanguageDef());
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pelbenor-infobar");
        __builder.AddAttribute(2, "b-vrcyse6vkp");
        // With a null or empty list only the empty wrapper div is rendered, regardless of Open and
        // IsDisplayed.
        if (errorStatusesList != null && errorStatusesList.Count > 0)
        {
            if (Open && IsDisplayed)
            {
                // The first row carries the collapse and close controls; later rows show only
                // their message in a full-width span.
                bool isFirst = true;
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", "d-flex flex-column text-center px-3 py-2");
                __builder.AddAttribute(5, "style", "position: fixed; bottom: 2.5rem;width:100%;background-color:" + ErrorStatusColor);
                __builder.AddAttribute(6, "b-vrcyse6vkp");
                foreach (ErrorStatus status in errorStatusesList)
                {
                    string itemColor = "";
                    __builder.OpenElement(7, "div");
                    __builder.AddAttribute(8, "class", "d-flex justify-content-between");
                    __builder.AddAttribute(9, "style", "background-color:" + itemColor + " ;");
                    __builder.AddAttribute(10, "b-vrcyse6vkp");
                    if (isFirst)
                    {
                        isFirst = false;
                        __builder.OpenElement(11, "div");
                        __builder.AddAttribute(12, "class", "pl-3");
                        // Callbacks created with this component as receiver trigger a re-render
                        // after the handler runs, so toggling Open redraws the bar.
                        __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickOpen));
                        __builder.AddAttribute(14, "b-vrcyse6vkp");
                        __builder.AddMarkupContent(15, "<span class=\"iconfont icon-mianbanshousuotubiao3\" b-vrcyse6vkp></span>");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(16, "\r\n                            ");
                        __builder.OpenElement(17, "div");
                        __builder.AddAttribute(18, "b-vrcyse6vkp");
                        __builder.AddContent(19, GetErrorString(status));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(20, "\r\n                            ");
                        __builder.OpenElement(21, "div");
                        __builder.AddAttribute(22, "class", "pr-3");
                        __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await OnClickClose()));
                        __builder.AddAttribute(24, "b-vrcyse6vkp");
                        __builder.AddMarkupContent(25, "<span class=\"iconfont icon-guanbi11\" b-vrcyse6vkp></span>");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(26, "span");
                        __builder.AddAttribute(27, "style", "width:100%;");
                        __builder.AddAttribute(28, "b-vrcyse6vkp");
                        __builder.AddContent(29, GetErrorString(status));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (IsDisplayed)
            {
                __builder.OpenElement(30, "div");
                __builder.AddAttribute(31, "class", "d-flex justify-content-between px-3 py-2");
                __builder.AddAttribute(32, "style", "background-color:" + ErrorStatusColor);
                __builder.AddAttribute(33, "b-vrcyse6vkp");
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "");
                __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickOpen));
                __builder.AddAttribute(37, "b-vrcyse6vkp");
                __builder.AddMarkupContent(38, "<span class=\"iconfont icon-mianbanshousuotubiao2\" b-vrcyse6vkp></span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(39, "\r\n                ");
                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, "b-vrcyse6vkp");
                __builder.OpenElement(42, "span");
                __builder.AddAttribute(43, "b-vrcyse6vkp");
                __builder.AddContent(44, GetErrorString(ErrorStatus!));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(45, "\r\n                ");
                __builder.OpenElement(46, "div");
                // Closing from the collapsed view uses the same handler as the expanded view: hide
                // the bar and pass false to the parent.
                __builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickClose));
                __builder.AddAttribute(48, "b-vrcyse6vkp");
                __builder.AddMarkupContent(49, "<span class=\"iconfont icon-guanbi11\" b-vrcyse6vkp></span>");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
    }

}
