// Stand-in for the BootstrapBlazor.AzureTranslator package (and Azure.AI.Translation.Text's result
// types): the Azure Translator is a cloud service, so this stand-in makes no network call and
// translates nothing: each text comes back as given.

namespace BootstrapBlazor.Components
{
    /// <summary>
    /// Translates texts into a target language.
    /// </summary>
    public interface IAzureTranslatorService
    {
        Task<IReadOnlyList<TranslatedTextItem>> TranslateAsync(string targetLanguage, IEnumerable<string> content, string? sourceLanguage = null, CancellationToken token = default);
    }

    /// <summary>
    /// The translations of one source text.
    /// </summary>
    public class TranslatedTextItem
    {
        public IReadOnlyList<TranslationText> Translations { get; set; } = [];
    }

    /// <summary>
    /// One translated text.
    /// </summary>
    public class TranslationText
    {
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// Azure Translator account settings (configuration section "AzureTranslatorOption").
    /// </summary>
    public class AzureTranslatorOption
    {
        public string? Key { get; set; }

        public string? Region { get; set; }
    }
}

namespace BootstrapBlazor.AzureTranslator
{
    /// <summary>
    /// IAzureTranslatorService without the cloud service: gives each text back untranslated and logs a warning.
    /// </summary>
    public class AzureTranslatorService : IAzureTranslatorService
    {
        public Task<IReadOnlyList<TranslatedTextItem>> TranslateAsync(string targetLanguage, IEnumerable<string> content, string? sourceLanguage = null, CancellationToken token = default)
        {
            Log.Warn($"Azure Translator is not available here: no text translated to {targetLanguage}.");
            return Task.FromResult<IReadOnlyList<TranslatedTextItem>>(content.Select(text => new TranslatedTextItem { Translations = [new() { Text = text }] }).ToList());
        }
    }
}
