/*
 * Shows a translation workspace built from configured languages and Azure Translator settings.
 * OnInitialized turns the SupportedLanguages configuration list into select items. Rendering shows
 * a configuration hint when that list is empty or when the Key or Region option is missing, and
 * otherwise a PelbenorTranslatorCard. The card hands back a dynamic data context and search text
 * through OnUpdateAsync, and only after that call does the editable table appear beneath it,
 * driven by the stored context.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Azure Translator 组件
    /// </summary>
    public class PelbenorTranslator : ComponentBase
    {
        /// <summary>
        /// 获得/设置 IConfiguration 服务实例
        /// </summary>
        [Inject]
        private IConfiguration? Configuration { get; set; }

        [Inject]
        [NotNull]
        private IOptions<AzureTranslatorOption>? AzureTranslatorOptions { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // 从配置文件中获取支持语种列表 (参见以下代码数据形式)
            // "SupportedLanguages": [
            //    "zh-hans",
            //    "en"
            // ]
            var lans = Configuration!.GetSection("SupportedLanguages").Get<IEnumerable<string>>();
            // A missing section leaves the list empty, which later makes rendering show the
            // SupportedLanguages hint instead of the translator.
            if (lans != null)
            {
                _supportedLanguageItems.AddRange(lans.Select(i =>
                {
                    // Each code becomes a value/text pair of the culture name and its native name,
                    // for example "en" gives Name "en" and NativeName "English". A name that
                    // CultureInfo does not recognize throws here.
                    var cultureInfo = new CultureInfo(i);
                    return new SelectedItem(cultureInfo.Name, cultureInfo.NativeName);
                }));
            }
        }

        private readonly List<SelectedItem> _supportedLanguageItems = new();

        /// <summary>
        /// Stays null until the card calls OnUpdateAsync, and the table is not rendered while it is
        /// null.
        /// </summary>
        private IDynamicObjectContext? _dataTableDynamicContext;

        /// <summary>
        /// One search model instance is reused across renders, so search inputs held in it persist
        /// for the life of the component.
        /// </summary>
        private readonly PelbenorTranslatorSearchModel _customerSearchModel = new PelbenorTranslatorSearchModel();

        private string? _searchText;

        /// <summary>
        /// Callback given to the card: it stores the context and search text and requests a
        /// rerender so the table picks them up.
        /// </summary>
        private Task OnUpdateAsync(IDynamicObjectContext dynamicContext, string searchText)
        {
            _searchText = searchText;
            _dataTableDynamicContext = dynamicContext;
            StateHasChanged();
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pelbenor-translator");
            if (_supportedLanguageItems.Count == 0)
            {
                builder.AddMarkupContent(2, "<div>请在 <code>appsettings.json</code> 文件中配置 <code>SupportedLanguages</code> 项</div>");
            }
            else if (string.IsNullOrEmpty(AzureTranslatorOptions.Value.Key) || string.IsNullOrEmpty(AzureTranslatorOptions.Value.Region))
            {
                builder.AddMarkupContent(3, "<div>请在 <code>appsettings.json</code> 文件中配置 <code>AzureTranslatorOption</code> 项</div>");
            }
            else
            {
                builder.OpenComponent<PelbenorTranslatorCard>(4);
                builder.AddAttribute(5, "SupportedLanguageItems", _supportedLanguageItems);
                builder.AddAttribute(6, "UpdateContextCallback", new Func<IDynamicObjectContext, string, Task>(OnUpdateAsync));
                builder.CloseComponent();
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "table-language");
                // The table-language div is always emitted in this branch, but stays empty until a
                // context has been supplied.
                if (_dataTableDynamicContext != null)
                {
                    builder.OpenComponent<Table<DynamicObject>>(9);
                    builder.AddAttribute(10, "ShowSearch", true);
                    builder.AddAttribute(11, "SearchMode", SearchMode.Top);
                    builder.AddAttribute(12, "CustomerSearchModel", _customerSearchModel);
                    builder.AddAttribute(13, "IsBordered", true);
                    builder.AddAttribute(14, "FixedMultipleColumn", true);
                    builder.AddAttribute(15, "DynamicContext", _dataTableDynamicContext);
                    builder.AddAttribute(16, "IsExcel", true);
                    builder.AddAttribute(17, "IsFixedHeader", true);
                    builder.AddAttribute(18, "AllowResizing", true);
                    builder.AddAttribute(19, "IsPagination", true);
                    // Page sizes offered by the pager.
                    builder.AddAttribute(20, "PageItemsSource", new int[] { 20, 40, 100 });
                    builder.AddAttribute(21, "SearchText", _searchText);
                    builder.AddAttribute(22, "CollapsedTopSearch", true);
                    builder.AddAttribute(23, "CustomerSearchTemplate", (RenderFragment<ITableSearchModel>)(context => searchBuilder =>
                    {
                        // The template renders the search editor only when the table hands back a
                        // PelbenorTranslatorSearchModel; any other search model yields no content.
                        if (context is PelbenorTranslatorSearchModel model)
                        {
                            searchBuilder.OpenComponent<PelbenorTranslatorSearch>(24);
                            searchBuilder.AddAttribute(25, "Value", model);
                            searchBuilder.AddAttribute(26, "ValueChanged", EventCallback.Factory.Create<PelbenorTranslatorSearchModel>(this, value => model = value));
                            searchBuilder.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
