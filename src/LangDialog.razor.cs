/*
 * Presents a language choice as a radio list bound to Lang, with a close button and a confirm
 * button. On initialization the current UI culture is mapped to a LanguageDef and the other
 * language is preselected. Confirming sets IsDisabled, shows a success toast, and forces a full
 * navigation to the culture endpoint with the chosen value, so the app reloads. Closing awaits the
 * cascaded OnClose callback.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Globalization;
using System.Linq.Expressions;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

/// <summary>
/// Dialog that offers switching between zh_CN and en_US and reloads the app under the chosen culture.
/// </summary>
public class LangDialog : ComponentBase
{
    [Inject]
    private IStringLocalizer<LangDialog> Localizer { get; set; } = default!;

    [Inject]
    private ToastService ToastService { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [CascadingParameter]
    private Func<Task>? OnClose { get; set; } = default!;

    /// <summary>
    /// Holds the selection; the radio list reads it through Value and writes it back through
    /// ValueChanged.
    /// </summary>
    private LanguageDef Lang { get; set; }
    /// <summary>
    /// Set by OnSwitchLang and passed to the close button, so that button becomes disabled once the
    /// dialog re-renders.
    /// </summary>
    private bool IsDisabled { get; set; }
    private CancellationTokenSource TokenSource { get; set; } = default!;

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Culture names use hyphens and enum names use underscores, e.g. "en-US" is tried as
        // "en_US". A name matching no member counts as zh_CN.
        if (!Enum.TryParse(CultureInfo.CurrentUICulture.Name.Replace("-", "_"), out LanguageDef language))
        {
            language = LanguageDef.zh_CN;
        }

        // Preselects the other language, so a zh_CN UI proposes en_US and any other UI proposes zh_CN.
        Lang = language == LanguageDef.zh_CN ? LanguageDef.en_US : LanguageDef.zh_CN;
    }

    /// <summary>
    /// Awaits the cascaded close callback; a null callback makes this a no-op.
    /// </summary>
    private async Task OnCloseAsync()
    {
        if (OnClose != null)
        {
            await OnClose();
        }
    }
    private async Task OnSwitchLang()
    {
        IsDisabled = true;
        await ToastService.Success(Localizer["InformationTitle"], Localizer["InformationContent"]);
        // The enum name is turned back into culture form, e.g. en_US becomes "en-US", giving
        // "/Culture/SetCulture?culture=en-US".
        string lang = Lang.ToString().Replace("_", "-");
        // forceLoad is true, so the browser requests the URL from the server instead of using
        // client-side routing, and the page reloads.
        NavigationManager.NavigateTo("/Culture/SetCulture?culture=" + lang, true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "b-xm3p5sq885");
        __builder.OpenElement(2, "h5");
        __builder.AddAttribute(3, "b-xm3p5sq885");
        __builder.AddContent(4, Localizer["Title"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\r\n\r\n    ");
        __builder.OpenComponent<RadioList<LanguageDef>>(6);
        __builder.AddAttribute(7, "Value", Lang);
        // ValueChanged assigns the picked value to Lang, and ValueExpression names Lang as the
        // bound field, completing the two-way binding.
        __builder.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<LanguageDef>(this, value => Lang = value));
        __builder.AddAttribute(9, "ValueExpression", (Expression<Func<LanguageDef>>)(() => Lang));
        __builder.CloseComponent();
        __builder.AddMarkupContent(10, "\r\n\r\n    ");
        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "text-center mt-3");
        __builder.AddAttribute(13, "b-xm3p5sq885");
        __builder.OpenComponent<Button>(14);
        __builder.AddAttribute(15, "Text", (string)Localizer["Close"]);
        __builder.AddAttribute(16, "Icon", "fa-solid fa-xmark fa-fw");
        __builder.AddAttribute(17, "Color", Color.Secondary);
        __builder.AddAttribute(18, "IsDisabled", IsDisabled);
        // The close button calls OnCloseAsync, which delegates to the cascaded OnClose.
        __builder.AddAttribute(19, "OnClickWithoutRender", (Func<Task>)OnCloseAsync);
        __builder.CloseComponent();
        __builder.AddMarkupContent(20, "\r\n        ");
        __builder.OpenComponent<PelbenorButton>(21);
        __builder.AddAttribute(22, "Text", (string)Localizer["Ok"]);
        __builder.AddAttribute(23, "Icon", "fa-solid fa-repeat fa-fw");
        __builder.AddAttribute(24, "IsAsync", true);
        __builder.AddAttribute(25, "OnClickWithoutRender", (Func<Task>)OnSwitchLang);
        __builder.AddAttribute(26, "class", "ms-3");
        __builder.AddAttribute(27, "AuditModule", AuditModule.Language);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
