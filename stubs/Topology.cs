// Stand-in for the BootstrapBlazor.Topology package (a le5le/meta2d diagram drawn by its JS): draws
// the diagram JSON's pens as plain SVG, with pushed values shown on the pens whose tag or id matches.
using System.Globalization;
using Microsoft.AspNetCore.Components.Rendering;
using Newtonsoft.Json.Linq;

namespace BootstrapBlazor.Components;

/// <summary>
/// A value pushed to the diagram: shown on the pens whose "tags" hold Tag or whose "id" is ID.
/// </summary>
public class TopologyItem
{
    public string? ID { get; set; }

    public string? Tag { get; set; }

    public string? Title { get; set; }

    public string? Text { get; set; }

    public string? TextColor { get; set; }

    /// <summary>
    /// Index, among the pen's "children", of the one child shown.
    /// </summary>
    public double ShowChild { get; set; }
}

/// <summary>
/// Diagram view. Content is {"pens":[...]}: each pen has "id", "name" ("line" draws its "anchors",
/// "text" and "combine" draw no shape, any other a rectangle or its "image"), "x", "y", "width",
/// "height" (a child's, with "parentId", relative to its parent), "text", "color", "background",
/// "textColor", "fontSize", "lineWidth", "tags", "children", "showChild", "visible".
/// </summary>
public class Topology : ComponentBase
{
    [Parameter]
    public string? Content { get; set; }

    [Parameter]
    public Func<Task>? OnBeforePushData { get; set; }

    [Parameter]
    public bool IsCenterView { get; set; }

    [Parameter]
    public bool IsFitView { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IDictionary<string, object>? AdditionalAttributes { get; set; }

    private string? _parsedContent;
    private List<JObject> _pens = [];
    private Dictionary<string, JObject> _penById = [];
    private readonly Dictionary<string, TopologyItem> _valueById = [];
    private readonly Dictionary<string, TopologyItem> _valueByTag = [];
    private (double Scale, bool Center, bool Fit)? _view;

    protected override void OnParametersSet()
    {
        if (Content == _parsedContent)
        {
            return;
        }
        _parsedContent = Content;
        try
        {
            _pens = string.IsNullOrEmpty(Content) ? [] : (JObject.Parse(Content)["pens"] as JArray)?.OfType<JObject>().ToList() ?? [];
        }
        catch (Newtonsoft.Json.JsonException e)
        {
            Log.Error(e);
            _pens = [];
        }
        _penById = _pens.Where(p => Str(p["id"]) != null).GroupBy(p => Str(p["id"])!).ToDictionary(g => g.Key, g => g.First());
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && OnBeforePushData != null)
        {
            await OnBeforePushData();
        }
    }

    /// <summary>
    /// Shows the items' values on their pens; values pushed earlier for other pens stay.
    /// </summary>
    public Task PushData(IEnumerable<TopologyItem> items)
    {
        foreach (var item in items)
        {
            if (item.ID != null) _valueById[item.ID] = item;
            if (item.Tag != null) _valueByTag[item.Tag] = item;
        }
        // Pushed values only update these dictionaries and re-render the SVG here, unlike the
        // BootstrapBlazor component, whose PushData hands the items to its diagram script.
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Draws at rate times the diagram's size, or fitted to the view.
    /// </summary>
    public Task Scale(int rate, bool isCenterView, bool isFitView)
    {
        _view = (rate, isCenterView, isFitView);
        return InvokeAsync(StateHasChanged);
    }

    public Task Reset(bool isCenterView, bool isFitView) => Scale(1, isCenterView, isFitView);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var view = _view ?? (1, IsCenterView, IsFitView);
        var shown = _pens.Where(IsVisible).Select(p => (Pen: p, Rect: GetRect(p))).ToList();
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "style", "width:100%;height:100%;overflow:auto");
        if (shown.Count > 0)
        {
            var left = shown.Min(i => i.Rect.X) - 10;
            var top = shown.Min(i => i.Rect.Y) - 10;
            var width = shown.Max(i => i.Rect.X + i.Rect.W) - left + 10;
            var height = shown.Max(i => i.Rect.Y + i.Rect.H) - top + 10;
            builder.OpenElement(3, "svg");
            builder.AddAttribute(4, "viewBox", $"{F(left)} {F(top)} {F(width)} {F(height)}");
            builder.AddAttribute(5, "width", view.Fit ? "100%" : F(width * view.Scale));
            builder.AddAttribute(6, "height", view.Fit ? "100%" : F(height * view.Scale));
            builder.AddAttribute(7, "preserveAspectRatio", view.Center ? "xMidYMid meet" : "xMinYMin meet");
            builder.AddAttribute(8, "style", view.Center ? "display:block;margin:auto" : "display:block");
            foreach (var (pen, rect) in shown)
            {
                BuildPen(builder, pen, rect);
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildPen(RenderTreeBuilder builder, JObject pen, (double X, double Y, double W, double H) rect)
    {
        var value = GetValue(pen);
        var name = Str(pen["name"]);
        var color = Str(pen["color"]) ?? "#222222";
        builder.OpenElement(10, "g");
        if (!string.IsNullOrEmpty(value?.Title))
        {
            builder.OpenElement(11, "title");
            builder.AddContent(12, value.Title);
            builder.CloseElement();
        }
        if (name == "line")
        {
            var points = (pen["anchors"] as JArray)?.Select(a => $"{F(rect.X + Num(a["x"]) * rect.W)},{F(rect.Y + Num(a["y"]) * rect.H)}");
            builder.OpenElement(13, "polyline");
            builder.AddAttribute(14, "points", string.Join(" ", points ?? []));
            builder.AddAttribute(15, "fill", "none");
            builder.AddAttribute(16, "stroke", color);
            builder.AddAttribute(17, "stroke-width", F(Num(pen["lineWidth"], 1)));
            builder.CloseElement();
        }
        else if (Str(pen["image"]) is string image)
        {
            builder.OpenElement(18, "image");
            builder.AddAttribute(19, "href", image);
            builder.AddAttribute(20, "x", F(rect.X));
            builder.AddAttribute(21, "y", F(rect.Y));
            builder.AddAttribute(22, "width", F(rect.W));
            builder.AddAttribute(23, "height", F(rect.H));
            builder.CloseElement();
        }
        else if (name != "text" && name != "combine")
        {
            builder.OpenElement(24, "rect");
            builder.AddAttribute(25, "x", F(rect.X));
            builder.AddAttribute(26, "y", F(rect.Y));
            builder.AddAttribute(27, "width", F(rect.W));
            builder.AddAttribute(28, "height", F(rect.H));
            builder.AddAttribute(29, "fill", Str(pen["background"]) ?? "none");
            builder.AddAttribute(30, "stroke", color);
            builder.AddAttribute(31, "stroke-width", F(Num(pen["lineWidth"], 1)));
            builder.CloseElement();
        }
        var text = value?.Text ?? Str(pen["text"]);
        if (!string.IsNullOrEmpty(text))
        {
            builder.OpenElement(32, "text");
            builder.AddAttribute(33, "x", F(rect.X + rect.W / 2));
            builder.AddAttribute(34, "y", F(rect.Y + rect.H / 2));
            builder.AddAttribute(35, "fill", value?.TextColor ?? Str(pen["textColor"]) ?? color);
            builder.AddAttribute(36, "font-size", F(Num(pen["fontSize"], 12)));
            builder.AddAttribute(37, "text-anchor", "middle");
            builder.AddAttribute(38, "dominant-baseline", "middle");
            builder.AddContent(39, text);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private TopologyItem? GetValue(JObject pen)
    {
        if (Str(pen["id"]) is string id && _valueById.TryGetValue(id, out var byId))
        {
            return byId;
        }
        return (pen["tags"] as JArray)?.Select(Str).Select(tag => tag != null && _valueByTag.TryGetValue(tag, out var item) ? item : null).FirstOrDefault(item => item != null);
    }

    /// <summary>
    /// A pen is drawn unless it or an ancestor is invisible, or a parent shows another child.
    /// </summary>
    private bool IsVisible(JObject pen)
    {
        if (pen["visible"]?.Type == JTokenType.Boolean && !(bool)pen["visible"]!)
        {
            return false;
        }
        if (Str(pen["parentId"]) is not string parentId || !_penById.TryGetValue(parentId, out var parent))
        {
            return true;
        }
        var showChild = GetValue(parent) is TopologyItem value ? value.ShowChild : Num(parent["showChild"], -1);
        var index = (parent["children"] as JArray)?.Select(Str).ToList().IndexOf(Str(pen["id"])) ?? -1;
        return (showChild < 0 || index == (int)showChild) && IsVisible(parent);
    }

    private (double X, double Y, double W, double H) GetRect(JObject pen)
    {
        var (x, y, w, h) = (Num(pen["x"]), Num(pen["y"]), Num(pen["width"]), Num(pen["height"]));
        if (Str(pen["parentId"]) is string parentId && _penById.TryGetValue(parentId, out var parent))
        {
            var p = GetRect(parent);
            return (p.X + x * p.W, p.Y + y * p.H, w * p.W, h * p.H);
        }
        return (x, y, w, h);
    }

    private static string? Str(JToken? token) => token is JValue { Value: not null } value && Convert.ToString(value.Value, CultureInfo.InvariantCulture) is { Length: > 0 } text ? text : null;

    private static double Num(JToken? token, double fallback = 0) => double.TryParse(Str(token), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : fallback;

    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
