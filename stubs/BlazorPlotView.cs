// Stand-in for the OxyPlot.Blazor package's BlazorPlotView: draws the PlotModel as SVG through
// OxyPlot.Core's SvgExporter and hands the browser's mouse events to the plot controller. Its JS
// module is stubs/BlazorPlotView.js.
using Microsoft.AspNetCore.Components.Rendering;

namespace OxyPlot.Blazor;

/// <summary>
/// Plot view component: the model's IPlotView, redrawn when the model is invalidated (at most every
/// RefreshTime ms) or resized. MouseOptimized sends mouse moves only while a button is down;
/// ReverseMouseWheel makes wheel up zoom in (by default the browser's wheel sign is kept).
/// </summary>
public class BlazorPlotView : ComponentBase, IPlotView, IHandleEvent, IAsyncDisposable
{
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    [Parameter]
    public string Width { get; set; } = "100%";

    [Parameter]
    public string Height { get; set; } = "100%";

    [Parameter]
    public PlotModel? Model { get; set; }

    [Parameter]
    public IPlotController? Controller { get; set; }

    [Parameter]
    public bool MouseOptimized { get; set; }

    [Parameter]
    public int RefreshTime { get; set; }

    [Parameter]
    public bool ReverseMouseWheel { get; set; }

    private readonly string _clipPrefix = "oxy" + Guid.NewGuid().ToString("N");
    private readonly PlotController _defaultController = new();
    private ElementReference _element;
    private IJSObjectReference? _module;
    private DotNetObjectReference<BlazorPlotView>? _reference;
    private PlotModel? _attachedModel;
    private double _width;
    private double _height;
    private string _svg = "";
    private bool _dirty = true;
    private int _renderPending;
    private DateTime _lastRender;
    private TrackerHitResult? _tracker;
    private OxyRect? _zoomRectangle;
    private string _cursor = "default";
    private bool _mouseDown;
    private bool _disposed;

    public PlotModel ActualModel => Model!;

    Model IView.ActualModel => Model!;

    public IController ActualController => Controller ?? _defaultController;

    public OxyRect ClientArea => new(0, 0, _width, _height);

    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(Model, _attachedModel))
        {
            if (_attachedModel?.PlotView == this)
            {
                ((IPlotModel)_attachedModel).AttachPlotView(null);
            }
            // A model still held by an older view (not yet disposed) moves to this one.
            ((IPlotModel?)Model)?.AttachPlotView(null);
            ((IPlotModel?)Model)?.AttachPlotView(this);
            _attachedModel = Model;
            _dirty = true;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _reference = DotNetObjectReference.Create(this);
            _module = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Pelbenor.Components.Core/stubs/BlazorPlotView.js");
            await _module.InvokeVoidAsync("init", _element, _reference);
        }
    }

    /// <summary>
    /// Called by the JS module with the element's size in pixels.
    /// </summary>
    [JSInvokable]
    public Task Resize(double width, double height)
    {
        (_width, _height, _dirty) = (width, height, true);
        return InvokeAsync(StateHasChanged);
    }

    public void InvalidatePlot(bool updateData = true)
    {
        _dirty = true;
        ScheduleRender();
    }

    public void ShowTracker(TrackerHitResult trackerHitResult)
    {
        _tracker = trackerHitResult;
        ScheduleRender();
    }

    public void HideTracker()
    {
        _tracker = null;
        ScheduleRender();
    }

    public void ShowZoomRectangle(OxyRect rectangle)
    {
        _zoomRectangle = rectangle;
        ScheduleRender();
    }

    public void HideZoomRectangle()
    {
        _zoomRectangle = null;
        ScheduleRender();
    }

    public void SetCursorType(CursorType cursorType)
    {
        _cursor = cursorType switch
        {
            CursorType.Pan => "move",
            CursorType.ZoomRectangle => "crosshair",
            CursorType.ZoomHorizontal => "ew-resize",
            CursorType.ZoomVertical => "ns-resize",
            _ => "default"
        };
        ScheduleRender();
    }

    public void SetClipboardText(string text) => _module?.InvokeVoidAsync("copy", text);

    /// <summary>
    /// Renders after RefreshTime ms have passed since the last render; requests in between merge.
    /// </summary>
    private void ScheduleRender()
    {
        if (_disposed || Interlocked.Exchange(ref _renderPending, 1) == 1)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            var wait = RefreshTime - (DateTime.Now - _lastRender).TotalMilliseconds;
            if (wait > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(wait));
            }
            Volatile.Write(ref _renderPending, 0);
            if (!_disposed)
            {
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    /// <summary>
    /// Mouse handlers render only through the view calls above, not after every event.
    /// </summary>
    Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem callback, object? arg) => callback.InvokeAsync(arg);

    private static ScreenPoint Position(MouseEventArgs e) => new(e.OffsetX, e.OffsetY);

    private static OxyModifierKeys Keys(MouseEventArgs e) =>
        (e.ShiftKey ? OxyModifierKeys.Shift : 0) | (e.CtrlKey ? OxyModifierKeys.Control : 0) | (e.AltKey ? OxyModifierKeys.Alt : 0);

    private void OnMouseDown(MouseEventArgs e)
    {
        _mouseDown = true;
        ActualController.HandleMouseDown(this, new OxyMouseDownEventArgs
        {
            ChangedButton = e.Button switch { 0 => OxyMouseButton.Left, 1 => OxyMouseButton.Middle, 2 => OxyMouseButton.Right, 3 => OxyMouseButton.XButton1, 4 => OxyMouseButton.XButton2, _ => OxyMouseButton.None },
            ClickCount = (int)Math.Max(1, e.Detail),
            Position = Position(e),
            ModifierKeys = Keys(e)
        });
        if (MouseOptimized)
        {
            ScheduleRender();
        }
    }

    private void OnMouseMove(MouseEventArgs e) =>
        ActualController.HandleMouseMove(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Keys(e) });

    private void OnMouseUp(MouseEventArgs e)
    {
        _mouseDown = false;
        ActualController.HandleMouseUp(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Keys(e) });
        if (MouseOptimized)
        {
            ScheduleRender();
        }
    }

    private void OnMouseWheel(WheelEventArgs e)
    {
        var delta = Math.Sign(e.DeltaY) * 120;
        ActualController.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = ReverseMouseWheel ? -delta : delta, Position = Position(e), ModifierKeys = Keys(e) });
    }

    private string ExportSvg()
    {
        var svg = SvgExporter.ExportToString(Model, _width, _height, false);
        // Each view gets its own clip path ids, since several plots share one page.
        return "<svg style=\"position:absolute;left:0;top:0\"" + svg[(svg.IndexOf("<svg") + 4)..]
            .Replace("id=\"clipPath", $"id=\"{_clipPrefix}clipPath").Replace("url(#clipPath", $"url(#{_clipPrefix}clipPath");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_dirty && _width > 0 && _height > 0)
        {
            _svg = Model == null ? "" : ExportSvg();
            _dirty = false;
        }
        _lastRender = DateTime.Now;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", $"position:relative;overflow:hidden;width:{Width};height:{Height}");
        builder.AddElementReferenceCapture(2, element => _element = element);
        builder.AddMarkupContent(3, _svg);
        if (_zoomRectangle is OxyRect rect)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", FormattableString.Invariant($"position:absolute;left:{rect.Left}px;top:{rect.Top}px;width:{rect.Width}px;height:{rect.Height}px;border:1px dashed #666;background:rgba(200,200,200,.3)"));
            builder.CloseElement();
        }
        if (_tracker != null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "style", FormattableString.Invariant($"position:absolute;left:{_tracker.Position.X + 8}px;top:{_tracker.Position.Y + 8}px;padding:2px 6px;white-space:pre;font-size:12px;background:rgba(255,255,255,.9);border:1px solid #888;pointer-events:none"));
            builder.AddContent(8, _tracker.Text);
            builder.CloseElement();
        }
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", $"position:absolute;inset:0;cursor:{_cursor}");
        builder.AddAttribute(11, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseDown));
        if (!MouseOptimized || _mouseDown)
        {
            builder.AddAttribute(12, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseMove));
        }
        builder.AddAttribute(13, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseUp));
        builder.AddAttribute(14, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, OnMouseWheel));
        builder.AddEventPreventDefaultAttribute(15, "oncontextmenu", true);
        builder.CloseElement();
        builder.CloseElement();
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        if (_attachedModel?.PlotView == this)
        {
            ((IPlotModel)_attachedModel).AttachPlotView(null);
        }
        if (_module != null)
        {
            try
            {
                await _module.InvokeVoidAsync("dispose", _element);
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
        _reference?.Dispose();
    }
}
