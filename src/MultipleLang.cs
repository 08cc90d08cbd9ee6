/*
 * Renders a language picker: a label with the current UI language, then one link per entry in
 * Languages that sends the browser to the SetCulture endpoint with that culture and the page to
 * return to. Clicking any link also awaits the optional OnCultureChanged callback. For entries
 * flagged PreventDefault the browser does not follow the link, so only the callback runs.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Pelbenor.Components.Core
{
    public class MultipleLang : ComponentBase
    {
        /// <summary>
        /// Each tuple gives the culture sent in the query string, the value of the link's lang
        /// attribute, the visible text, whether the item gets the selected class, and whether
        /// clicks suppress navigation. Selected is fixed here and does not follow the current
        /// culture.
        /// </summary>
        private static readonly (string Culture, string Lang, string Text, bool Selected, bool PreventDefault)[] Languages =
        {
            ("zh-CN", "zh-CN", "中文 (简体)", false, false),
            ("zh-TW", "zh-tw", "中文 (繁體)", false, false),
            ("en-us", "en-us", "English (United States)", true, false),
            ("ru-ru", "ru-ru", "Русский (Россия)", false, false),
            ("id-ID", "id-ID", "Indonesian (Indonesia)", false, false),
            ("ms-MY", "ms-MY", "Melayu (Malaysia)", false, false),
            ("vi-VN", "vi-VN", "Tiếng Việt (Việt Nam)", false, false),
            ("th-TH", "th-TH", "ไทย (ไทย)", false, false),
            ("es-es", "es-es", "Español", false, true),
            ("fr-fr", "fr-fr", "Français", false, true),
            ("hi-in", "hi-in", "हिंदी", false, true),
            ("id-id", "id-id", "Bahasa Indonesia", false, true),
            ("it-it", "it-it", "Italiano", false, true),
            ("pl-pl", "pl-pl", "Polski", false, true),
            ("pt-pt", "pt-pt", "Português (Portugal)", false, true),
        };

        private string CurrentLang { get; set; } = null!;

        [Inject]
        private IStringLocalizer<MultipleLang> Localizer { get; set; } = null!;

        [Parameter]
        public Func<Task>? OnCultureChanged { get; set; }

        [Parameter]
        public string redirectUri { get; set; } = "~/";

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Set once, before the first render. zh-CN is shown with the same fixed text used in
            // Languages, and any other culture with its DisplayName, so a culture change shows
            // here only after the component is created again.
            CurrentLang = System.Globalization.CultureInfo.CurrentUICulture.Name == "zh-CN" ? "中文 (简体)" : System.Globalization.CultureInfo.CurrentUICulture.DisplayName;
        }

        private async Task OnClick()
        {
            if (OnCultureChanged != null) await OnCultureChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "info");
            builder.AddContent(3, Localizer["CurrentLang"].Value);
            builder.AddContent(4, CurrentLang);
            builder.CloseElement();

            builder.OpenElement(5, "ul");
            builder.AddAttribute(6, "class", "mt-2");
            // Sequence numbers stay the same on every pass of the loop because they mark positions
            // in this code rather than items; the renderer diffs the repeated li elements by those
            // positions.
            foreach (var language in Languages)
            {
                builder.OpenElement(7, "li");
                if (language.Selected)
                    builder.AddAttribute(8, "class", "selected");

                builder.OpenElement(9, "a");
                // redirectUri is URL-encoded, so a page address with its own query string reaches
                // the endpoint whole.
                builder.AddAttribute(10, "href", "./Culture/SetCulture?culture=" + language.Culture + "&redirectUri=" + Uri.EscapeDataString(redirectUri));
                if (language.PreventDefault)
                    builder.AddEventPreventDefaultAttribute(11, "onclick", true);
                builder.AddAttribute(12, "lang", language.Lang);
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
                builder.AddContent(14, language.Text);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
