/*
 * Previews how an edited method's device topology changes over its run time. A slider, the step
 * buttons and a timed auto-play all go through GetTopologyItems. That method asks SysCtrl for the
 * state at a time in minutes, pushes it to the Topology child and then moves the shown position.
 * Positions are kept in hundredths of a minute in _timePoint and _maxTimePoint, so the slider runs
 * from 0 to the run time times 100. Play runs a background loop that stop and disposal end by
 * cancelling its token.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Pelbenor.Components.Core.Extensions;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;
/// <summary>
/// Init and dispose of the JS module are not invoked automatically; the only module call made here
/// is pelbenor_setOptions in OnBeforePushData.
/// </summary>
[JSModuleAutoLoader("./_content/Pelbenor.Components.Core/Components/Method/PelbenorMethodPreview.razor.js", AutoInvokeInit = false, AutoInvokeDispose = false)]
public class PelbenorMethodPreview : BootstrapModuleComponentBase, IDisposable
{
    /// <summary>
    /// Current position in hundredths of a minute, the slider's unit; divide by 100 to get the
    /// minutes that MethodService and SysCtrl take.
    /// </summary>
    double _timePoint = 0;
    /// <summary>
    /// Total run time in hundredths of a minute, set in OnInitialized; 100 is only a start value. A
    /// 10-minute method gives 1000.
    /// </summary>
    double _maxTimePoint = 100;
    /// <summary>
    /// Step button states kept by CheckTimePoint; the start values match position 0.
    /// </summary>
    bool _disablePre = true;
    bool _disableNext = false;
    List<SelectedItem> _views = [];
    /// <summary>
    /// Template markup of the current view; the Topology and the whole footer control row render
    /// only when it is non-empty.
    /// </summary>
    string? _content;
    string? _indicatorString;
    string? _currentViewName;

    [Inject]
    [NotNull]
    IDeviceStatusTemplateProvider? TemplateProvider { get; set; }

    [Inject]
    [NotNull]
    IMethodService? MethodService { get; set; }

    [Inject]
    [NotNull]
    ISysCtrl? SysCtrl { get; set; }


    /// <summary>
    /// Filled by the reference capture in BuildRenderTree and replaced when the keyed Topology is
    /// rebuilt for another view.
    /// </summary>
    [NotNull]
    Topology? Topology { get; set; }

    /// <summary>
    /// Reads and writes the edited method through MethodService, so this component holds no copy of
    /// its own.
    /// </summary>
    MtdValues MtdValues
    {
        get => MethodService.EditingMtd;
        set => MethodService.EditingMtd = value;
    }

    /// <summary>
    /// Marker times in minutes, strictly between 0 and the run time.
    /// </summary>
    [NotNull]
    List<double>? Points { get; set; }

    /// <summary>
    /// Marker labels, one per entry of Points and in the same order.
    /// </summary>
    List<string> PointInfos { get; set; } = [];

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Run time in minutes scaled to hundredths; for example 12.5 min gives 1250.
        _maxTimePoint = MethodService.CalcRunTime(MtdValues) * 100;  // 分钟单位
        // Times at 0 and at or past the end are dropped, since those fall on the slider's ends.
        Points = MethodService.CalcTimePoint(MtdValues).Where(i => i > 0 && i < _maxTimePoint / 100).ToList();  // 分钟单位
        foreach (double item in Points)
        {
            string context = item.ToString("0.00");
            // Exact double equality: a label gets a step's context only if that step's Time equals
            // the point exactly.
            var hit = MtdValues.List.Find(a => a.Time == item && !string.IsNullOrWhiteSpace(a.Context));
            if (hit != null)
            {
                context += "(" + hit.Context + ")";
            }
            PointInfos.Add(context);
        }
        RefreshIndicatorString(0);
        // Speed choices; the first shows the localized Speed label but stands for 1x, matching
        // _rate's start value of 1.
        Items = [new SelectedItem("1", Localizer["Speed"]), new SelectedItem("2", "2.0x"), new SelectedItem("5", "5.0x"), new SelectedItem("10", "10.0x")];
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        List<string> viewnames = await TemplateProvider.GetViews();
        _views = [.. viewnames.Select(i => new SelectedItem(i, i))];
        // The first view is shown; with no views the name stays null and the RadioList is not
        // rendered.
        _currentViewName = _views.FirstOrDefault()?.Value;
        _content = await TemplateProvider.GetTemplate(_currentViewName);
    }

    /// <summary>
    /// 每次拓扑推数据前调用
    /// </summary>
    /// <returns></returns>
    async Task OnBeforePushData()
    {
        // Sets the JS options, then pushes the state at time 0, which also moves the position back
        // to the start whenever the Topology invokes this.
        await InvokeVoidAsync("pelbenor_setOptions");
        await GetTopologyItems(0);
    }

    /// <summary>
    /// Turns a time in minutes into a percentage of the track, built as a style string. For example
    /// p = 2 with _maxTimePoint = 1000 gives 2 * 10000 / 1000, that is left: 20.00%.
    /// </summary>
    string? GetPointStyleClass(double p) => CssBuilder.Default().AddClass($"left: {p * 100 * 100 / _maxTimePoint:0.00}%").Build();

    void CheckTimePoint()
    {
        // Clamps the position into 0.._maxTimePoint. While playing both step buttons are disabled;
        // otherwise each disables at its own end.
        _timePoint = Math.Min(_maxTimePoint, Math.Max(_timePoint, 0));
        if (_play)
        {
            _disablePre = true;
            _disableNext = true;
        }
        else
        {
            _disablePre = _timePoint == 0;
            _disableNext = _timePoint == _maxTimePoint;
        }
    }
    async Task OnValueChanged(double value)
    {
        // Converts slider units to minutes before loading the state for that time.
        double targetPoint = value / 100;
        await GetTopologyItems(targetPoint);
    }

    #region 暂停播放

    [NotNull]
    List<SelectedItem>? Items { get; set; }

    async Task OnClickBackword()
    {
        // Asks the service for the key time before the current one, in minutes; that time becomes
        // the new position.
        double targetPoint = MethodService.GetMtdBackwordTime(MethodService.EditingMtd, _timePoint / 100d);
        await GetTopologyItems(targetPoint);
    }

    async Task OnClickForward()
    {
        double targetPoint = MethodService.GetMtdForewordTime(MethodService.EditingMtd, _timePoint / 100d);
        await GetTopologyItems(targetPoint);
    }

    CancellationTokenSource? _playTokenSource = null;
    bool _play = false;

    void OnClickPlay()
    {
        if (!_play)
        {
            _play = true;
            // Playing from the end restarts at 0; otherwise the loop condition would end it at
            // once.
            if (_timePoint == _maxTimePoint)
            {
                _timePoint = 0;
            }

            // After a stop the source is null, so each new play gets a fresh one.
            _playTokenSource ??= new();
            // Each loop keeps the token of its own play, so a stop ends it even after the next play.
            var token = _playTokenSource.Token;

            _ = Task.Run(async () =>
            {
                while (_timePoint < _maxTimePoint && !token.IsCancellationRequested)
                {
                    // Each tick advances _rate percent of the whole run. With _maxTimePoint = 1000
                    // and _rate = 2 a tick adds 20 (0.2 min), so the end comes after 50 ticks of
                    // 500 ms.
                    _timePoint += _maxTimePoint * _rate / 100.0;  // mtd的时间点是分钟，100是换算系数
                    // Clamping before the fetch makes an overshooting last step land exactly on
                    // the end, which ends the loop.
                    CheckTimePoint();
                    await GetTopologyItems(_timePoint / 100);
                    // The loop runs on a thread-pool task, so the re-render is dispatched through
                    // InvokeAsync.
                    await InvokeAsync(StateHasChanged);
                    try
                    {
                        // A stop cancels the delay; the swallowed exception lets the loop
                        // condition see the cancellation and exit.
                        await Task.Delay(500, token);
                    }
                    catch { }
                }
                // Played to the end: the play button and the step controls come back.
                await InvokeAsync(() =>
                {
                    // If a stop already cancelled this play, that stop has reset the state and
                    // nothing more is done here.
                    if (!token.IsCancellationRequested)
                    {
                        OnClickStop();
                        StateHasChanged();
                    }
                });
            });
        }
    }

    void OnClickStop()
    {
        if (_play)
        {
            // Cancels first so the running loop exits, then clears _play so CheckTimePoint
            // re-enables the step buttons by position.
            DisposeToken();
            _play = false;
            CheckTimePoint();
        }
    }

    /// <summary>
    /// 获取对应方法状态下的结构图数据
    /// </summary>
    /// <param name="nextTimePoint"></param>
    /// <returns></returns>
    async Task GetTopologyItems(double nextTimePoint)
    {
        // The state is computed and pushed for the target time before _timePoint moves, so the
        // position changes only together with the topology.
        var dataStructs = SysCtrl.GetPrevDatas(MtdValues, nextTimePoint);
        List<TopologyItem> topostate = SysCtrl.GetDevViewData(dataStructs, false);
        await Topology.PushData(topostate);
        // Stores the time back in slider units, for example 1.5 min becomes 150.
        _timePoint = nextTimePoint * 100;

        RefreshIndicatorString(nextTimePoint);
        CheckTimePoint();
    }
    void RefreshIndicatorString(double time)
    {
        // Gives text such as "1.50min/ 12.50min", with the step's context appended when a step
        // sits exactly at that time.
        _indicatorString = $"{time:0.00}min/ {_maxTimePoint / 100:0.00}min";
        var hit = MtdValues.List.Find(a => a.Time == time && !string.IsNullOrWhiteSpace(a.Context));
        if (hit != null)
        {
            _indicatorString += "(" + hit.Context + ")";
        }
    }
    #endregion
    /// <summary>
    /// 缩放
    /// </summary>
    void OnClickScale() => Topology.Scale(1, false, false);

    void OnClickReset() => Topology.Reset(true, true);
    void DisposeToken()
    {
        if (_playTokenSource != null)
        {
            // Setting the field to null lets OnClickPlay's ??= create a new source, because a
            // cancelled source cannot be reused.
            _playTokenSource.Cancel();
            _playTokenSource.Dispose();
            _playTokenSource = null;
        }
    }

    private DevViewStatus DeviceViewStatus { get; set; }

    /// <summary>
    /// The Topology is fitted to the view only when the status is Full.
    /// </summary>
    bool GetFit() => DeviceViewStatus == DevViewStatus.Full;

    async Task OnViewChanged(string viewName)
    {
        // Choosing the current view again does nothing; otherwise the new template is loaded and
        // the keyed Topology is rebuilt.
        if (_currentViewName != viewName)
        {
            _currentViewName = viewName;
            _content = await TemplateProvider.GetTemplate(_currentViewName);
            StateHasChanged();
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancels a running play loop so it stops pushing data once the component is gone.
            DisposeToken();
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Blazor disposes the component through IAsyncDisposable only.
    /// </summary>
    protected override ValueTask DisposeAsync(bool disposing)
    {
        // Sends async disposal through the same token cleanup before the base class disposes.
        Dispose(disposing);
        return base.DisposeAsync(disposing);
    }

    /// <summary>
    /// Scoped-CSS attribute added to each element; the inline icon markup repeats it literally, so
    /// the two must change together.
    /// </summary>
    const string CssScope = "b-qsqb332kxy";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "preview-topo");
        builder.AddAttribute(2, CssScope);
        if (!string.IsNullOrEmpty(_currentViewName) && !string.IsNullOrEmpty(_content))
        {
            builder.OpenComponent<Topology>(3);
            builder.AddAttribute(4, "Content", _content);
            builder.AddAttribute(5, "OnBeforePushData", new Func<Task>(OnBeforePushData));
            builder.AddAttribute(6, "IsCenterView", true);
            builder.AddAttribute(7, "IsFitView", GetFit());
            builder.AddAttribute(8, "IsDisableHover", true);
            // Keying by view name makes a view switch replace the Topology instance rather than
            // reuse it with new content.
            builder.SetKey(_currentViewName);
            builder.AddComponentReferenceCapture(9, value => Topology = (Topology)value);
            builder.CloseComponent();
        }
        if (_views.Count != 0)
        {
            builder.OpenComponent<RadioList<string>>(10);
            builder.AddAttribute(11, "IsButton", true);
            builder.AddAttribute(12, "Items", _views);
            builder.AddAttribute(13, "Value", _currentViewName);
            builder.AddAttribute(14, "OnValueChanged", new Func<string, Task>(OnViewChanged));
            builder.CloseComponent();
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "pelbenor-device-toolbar");
        builder.AddAttribute(17, CssScope);
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "btn-group");
        builder.AddAttribute(20, "role", "group");
        builder.AddAttribute(21, CssScope);

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "btn");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickScale));
        builder.AddAttribute(26, CssScope);
        builder.AddMarkupContent(27, "<i class=\"fa-solid fa-compress\" b-qsqb332kxy></i>");
        builder.CloseElement();

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "btn");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickReset));
        builder.AddAttribute(33, CssScope);
        builder.AddMarkupContent(34, "<i class=\"fa-solid fa-expand\" b-qsqb332kxy></i>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "form-footer d-flex");
        builder.AddAttribute(38, CssScope);
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "d-flex flex-fill");
        builder.AddAttribute(41, CssScope);
        // The step, slider, play and speed controls appear only once a template is loaded.
        if (!string.IsNullOrEmpty(_content))
        {
            builder.OpenComponent<Button>(42);
            builder.AddAttribute(43, "Icon", "fa-solid fa-angles-left");
            builder.AddAttribute(44, "IsOutline", true);
            builder.AddAttribute(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickBackword));
            builder.AddAttribute(46, "IsDisabled", _disablePre);
            builder.AddAttribute(47, "TooltipText", Localizer["BackPrePoint"].Value);
            builder.AddAttribute(48, "TooltipTrigger", "hover");
            builder.CloseComponent();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "flex-fill position-relative mx-3");
            builder.AddAttribute(52, CssScope);

            builder.OpenComponent<Slider<double>>(53);
            // The slider is locked while playing, so the user and the loop do not both move the
            // position.
            builder.AddAttribute(54, "IsDisabled", _play);
            builder.AddAttribute(55, "OnValueChanged", new Func<double, Task>(OnValueChanged));
            builder.AddAttribute(56, "Min", 0d);
            builder.AddAttribute(57, "Max", _maxTimePoint);
            builder.AddAttribute(58, "Value", _timePoint);
            // The binding writes slider units straight into _timePoint, while OnValueChanged loads
            // the data for that position.
            builder.AddAttribute(59, "ValueChanged", EventCallback.Factory.Create<double>(this, value => _timePoint = value));
            builder.AddAttribute(60, "ValueExpression", (Expression<Func<double>>)(() => _timePoint));
            builder.CloseComponent();

            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "indicator");
            builder.AddAttribute(64, CssScope);
            builder.AddContent(65, _indicatorString);
            builder.CloseElement();

            // One tooltip marker per point, placed by GetPointStyleClass; the loop stops at the
            // shorter of the two lists.
            for (int i = 0; i < Points.Count && i < PointInfos.Count; i++)
            {
                builder.OpenComponent<Tooltip>(66);
                builder.AddAttribute(67, "class", "tp");
                builder.AddAttribute(68, "style", GetPointStyleClass(Points[i]));
                builder.AddAttribute(69, "Title", PointInfos[i]);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenComponent<Button>(71);
            builder.AddAttribute(72, "Icon", "fa-solid fa-angles-right");
            builder.AddAttribute(73, "IsOutline", true);
            builder.AddAttribute(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickForward));
            builder.AddAttribute(75, "IsDisabled", _disableNext);
            builder.AddAttribute(76, "TooltipText", Localizer["GoNextPoint"].Value);
            builder.AddAttribute(77, "TooltipTrigger", "hover");
            builder.CloseComponent();

            // Play and stop share one slot, chosen by _play.
            if (!_play)
            {
                builder.OpenComponent<Button>(78);
                builder.AddAttribute(79, "Icon", "fa-solid fa-play");
                builder.AddAttribute(80, "IsOutline", true);
                builder.AddAttribute(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickPlay));
                builder.AddAttribute(82, "TooltipText", Localizer["AutoMock"].Value);
                builder.AddAttribute(83, "TooltipTrigger", "hover");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<Button>(84);
                builder.AddAttribute(85, "Icon", "fa-solid fa-stop");
                builder.AddAttribute(86, "IsOutline", true);
                builder.AddAttribute(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickStop));
                builder.AddAttribute(88, "TooltipText", Localizer["StopMock"].Value);
                builder.AddAttribute(89, "TooltipTrigger", "hover");
                builder.CloseComponent();
            }

            // Binds the chosen speed to _rate, which the play loop reads on each tick.
            builder.OpenComponent<Dropdown<double>>(90);
            builder.AddAttribute(91, "Items", Items);
            builder.AddAttribute(92, "Color", Color.Primary);
            builder.AddAttribute(93, "MenuAlignment", Alignment.Center);
            builder.AddAttribute(94, "Value", _rate);
            builder.AddAttribute(95, "ValueChanged", EventCallback.Factory.Create<double>(this, value => _rate = value));
            builder.AddAttribute(96, "ValueExpression", (Expression<Func<double>>)(() => _rate));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The close button renders even when no template is loaded.
        builder.OpenComponent<DialogCloseButton>(98);
        builder.AddAttribute(99, "TooltipText", Localizer["CloseTooltip"].Value);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    [Inject]
    [NotNull]
    IStringLocalizer<PelbenorMethodPreview>? Localizer { get; set; }

    /// <summary>
    /// Percent of the total run advanced per 500 ms play tick.
    /// </summary>
    double _rate = 1;
}
