/*
 * Fills in missing translations in a language's JSON resource file, section by section. For each
 * configuration section, the child keys start with empty values, and any values already in
 * {language}.json in the target folder are laid over them. The source text of each key still empty
 * goes to the translator service, which is passed the language and "en-US". The translated entries
 * are written as one JSON object per section into an in-memory buffer. If anything was translated
 * and the language file already exists, the buffer is saved beside it as {language}.fix.
 */
namespace Pelbenor.Components.Core;
using BootstrapBlazor.Components;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
internal static class AzureTranslatorServiceExtensions
{
    public static async Task TranslateLanguageAsync(this IAzureTranslatorService service, IEnumerable<IConfigurationSection> sections, string targetLanguageFolder, string language)
    {
        bool hasItem = false;

        var targetLanguageManager = new ConfigurationManager();
        var jsonFile = Path.Combine(targetLanguageFolder, $"{language}.json");
        // With no existing file the manager stays empty, so every source key counts as missing.
        if (File.Exists(jsonFile)) targetLanguageManager.AddJsonFile(jsonFile);

        using var stream = new MemoryStream();
        await using var writer = new Utf8JsonWriter(stream, UtfJsonWriterExtensions.CreateDefaultJsonWriterOptions());
        writer.WriteStartObject();

        foreach (var item in sections)
        {
            var sectionName = item.Key;
            var childs = item.GetChildren().ToList();
            var newList = childs.ToDictionary(i => i.Key, i => string.Empty);

            var targetSection = targetLanguageManager.GetSection(sectionName);
            if (targetSection.Exists())
            {
                foreach (var targetItem in targetSection.GetChildren())
                {
                    newList[targetItem.Key] = targetItem.Value;
                }
            }

            // For example, source keys A, B and C with only A="x" in the target file give {A:"x",
            // B:"", C:""}, so the empty set is {B, C}. A target value that is literally empty is
            // also translated again.
            var emptyItems = newList.Where(i => i.Value == string.Empty).ToDictionary(i => i.Key, i => i.Value);

            if (emptyItems.Count > 0)
            {
                hasItem = true;
                // Filtering the source children keeps their order, so result[i] matches
                // content[i].
                var content = childs.Where(key => emptyItems.Any(i => i.Key == key.Key)).ToList();
                var result = await service.TranslateAsync(language, content.Select(i => i.Value), "en-US");
                for (int i = 0; i < result.Count; i++)
                {
                    var translation = result[i].Translations[0];
                    // A skipped key keeps its empty string and is still written out.
                    if (translation is null) continue;
                    var key = content.ElementAt(i).Key;
                    emptyItems[key] = translation.Text;
                }
                // Only sections with gaps are written, and each holds only the keys that were
                // empty.
                writer.WriteStartObject(sectionName);
                foreach (var childItem in emptyItems)
                {
                    writer.WriteString(childItem.Key, childItem.Value);
                }
                writer.WriteEndObject();
            }
        }

        writer.WriteEndObject();
        // The flush must come before rewinding, so that the buffer holds the whole object before
        // it is copied from position zero.
        await writer.FlushAsync();
        stream.Position = 0;

        if (hasItem)
        {
            var outputFile = string.Empty;
            if (File.Exists(jsonFile))
            {
                outputFile = Path.Combine(targetLanguageFolder, $"{language}.fix");
                await using var fileWriter = File.CreateText(outputFile);
                await stream.CopyToAsync(fileWriter.BaseStream);
                await fileWriter.WriteLineAsync();
                fileWriter.Close();
            }
        }
    }
}
