/*
 * Builds the panel's CSS class: the base class always, d-flex only when the panel is not vertical,
 * plus any class passed as an attribute.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
namespace Pelbenor.Components.Core;

public partial class PelbenorPanel
{
  [Parameter]
  public bool IsVertical { get; set; }
  [Parameter]
  public RenderFragment? ChildContent { get; set; }
  private string? ClassString => CssBuilder.Default("pelbenor-pannel")
      .AddClass("d-flex", !IsVertical)
      .AddClassFromAttributes(AdditionalAttributes)
      .Build();
}
