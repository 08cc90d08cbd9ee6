// Stand-in for the BootstrapBlazor.Markdown package's Markdown component: shows Value as HTML made
// by Markdig (viewer only, no editor and no package JS/CSS).
using Markdig;
using Microsoft.AspNetCore.Components.Rendering;

namespace BootstrapBlazor.Components;

/// <summary>
/// Renders Markdown text as HTML in a div that carries the unmatched attributes.
/// </summary>
public class Markdown : ComponentBase
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();

    [Parameter]
    public bool? IsViewer { get; set; }

    [Parameter]
    public string? Value { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddMarkupContent(2, Markdig.Markdown.ToHtml(Value ?? "", Pipeline));
        builder.CloseElement();
    }
}
