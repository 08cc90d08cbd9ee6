/*
 * Shows a bell with a localized "Message" label; when the ErrorHandler singleton reports entries,
 * the bell becomes a dropdown toggle with a warning badge holding the count and a menu that lists
 * each entry with a type-coloured bell and its localized text. OnInitialized fills a local
 * snapshot of the status list so the first render already reflects it. After the first render, a
 * loop refreshes that snapshot once a second and re-renders until the inherited
 * CancellationTokenSource is null or cancelled. Rendering only reads the snapshot, never the
 * handler's list directly.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace Pelbenor.Components.Core;

public class ErrorHandlerWidget : PelbenorComponentBase
{
    [Inject]
    private IStringLocalizer<ErrorHandlerWidget> Localizer { get; set; } = default!;

    /// <summary>
    /// Message texts come from this localizer, which is keyed to the ErrorHandler type and kept
    /// apart from the injected Localizer used for the widget's own labels.
    /// </summary>
    private PelteTorLocalizer ErrorLocalizer { get; set; } = new(typeof(ErrorHandler));

    /// <summary>
    /// Local snapshot of the handler's Status entries, refilled by the polling loop and read by
    /// BuildRenderTree and ErrorInfo.
    /// </summary>
    private readonly List<ErrorStatus> _errorItems = new();

    /// <summary>
    /// The "MessageCount" resource is formatted with the snapshot size, so with 3 entries the
    /// header text receives the argument 3.
    /// </summary>
    private string ErrorInfo => Localizer["MessageCount", _errorItems.Count];

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Filling the snapshot here, before the first render, avoids showing the empty-state bell
        // for one second when entries already exist.
        _errorItems.AddRange(ErrorHandler.GetInstance().Status);
    }

    // 异步刷新错误项
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        if (firstRender)
        {
            // The loop is started only on the first render and runs for the component's lifetime;
            // it ends once the token source is null or cancellation has been requested.
            while (CancellationTokenSource != null && !CancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Clearing before refilling replaces the whole snapshot, so entries removed
                    // from the handler also disappear from the widget.
                    _errorItems.Clear();
                    _errorItems.AddRange(ErrorHandler.GetInstance().Status);
                    StateHasChanged();
                    // Cancelling the token makes this delay throw; that exception lands in the
                    // catch below and is logged, after which the loop condition ends the loop.
                    await Task.Delay(1000, CancellationTokenSource.Token);
                }
                catch (Exception e)
                {
                    PelteTor.Logger.Log.Error( e );
                }
            }
        }
    }

    private string GetErrorString(ErrorStatus status)
    {
        // The message text is built by ErrorHandler from the entry, the error localizer, and the
        // current UI culture converted to the project's language definition.
        return ErrorHandler.GetErrorString(status, ErrorLocalizer, CultureInfo.CurrentUICulture.ToLanguageDef());
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ribbon-button error-widget");
        __builder.AddAttribute(2, "b-jbuxpgqsal");
        // A non-empty snapshot renders the dropdown with badge and list; an empty one renders only
        // the bell icon and the label.
        if (_errorItems.Count > 0)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "dropdown-center");
            __builder.AddAttribute(5, "b-jbuxpgqsal");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "dropdown-toggle");
            __builder.AddAttribute(8, "data-bs-toggle", "dropdown");
            __builder.AddAttribute(9, "b-jbuxpgqsal");
            __builder.AddMarkupContent(10, "<i class=\"fa-solid fa-fw fa-bell\" b-jbuxpgqsal></i>\r\n                ");
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "b-jbuxpgqsal");
            __builder.AddContent(13, Localizer["Message"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\r\n                ");
            __builder.OpenComponent<BootstrapBlazor.Components.Badge>(15);
            __builder.AddAttribute(16, "Color", BootstrapBlazor.Components.Color.Warning);
            __builder.AddAttribute(
                17,
                "ChildContent",
                (RenderFragment)(
                    (__builder2) =>
                    {
                        __builder2.AddContent(18, _errorItems.Count);
                    }
                )
            );
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\r\n                ");
            __builder.OpenElement(20, "div");
            __builder.AddAttribute(21, "class", "dropdown-menu shadow");
            __builder.AddAttribute(22, "b-jbuxpgqsal");
            __builder.AddMarkupContent(23, "<div class=\"dropdown-arrow arrow-primary\" b-jbuxpgqsal></div>\r\n                    ");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "dropdown-header bg-primary text-white");
            __builder.AddAttribute(26, "b-jbuxpgqsal");
            __builder.AddContent(27, ErrorInfo);
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\r\n                ");
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "dropdown-body");
            __builder.AddAttribute(31, "b-jbuxpgqsal");
            // One dropdown item is emitted per snapshot entry, in snapshot order, each reusing the
            // same sequence numbers as Blazor requires inside loops.
            for (int i = 0; i < _errorItems.Count; i++)
            {
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "class", "dropdown-item");
                __builder.AddAttribute(34, "b-jbuxpgqsal");
                // Error entries get a text-error bell, Warning entries a text-warning bell, and
                // every other type falls through to a text-primary bell.
                if (_errorItems[i].Cfg.Type == ErrorType.Error)
                {
                    __builder.AddMarkupContent(35, "<i class=\"fa-solid fa-bell text-error\" b-jbuxpgqsal></i>");
                }
                else if (_errorItems[i].Cfg.Type == ErrorType.Warning)
                {
                    __builder.AddMarkupContent(36, "<i class=\"fa-solid fa-bell text-warning\" b-jbuxpgqsal></i>");
                }
                else
                {
                    __builder.AddMarkupContent(37, "<i class=\"fa-solid fa-bell text-primary\" b-jbuxpgqsal></i>");
                }
                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "class", "ms-2");
                __builder.AddAttribute(40, "b-jbuxpgqsal");
                __builder.AddContent(41, GetErrorString(_errorItems[i]));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(42, "<i class=\"fa-solid fa-fw fa-bell\" b-jbuxpgqsal></i>\r\n        ");
            __builder.OpenElement(43, "span");
            __builder.AddAttribute(44, "b-jbuxpgqsal");
            __builder.AddContent(45, Localizer["Message"]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

}
