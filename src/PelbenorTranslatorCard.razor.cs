/*
 * Lets the user edit one language's texts against a chosen locale file. On start it lists the
 * resource files found through the configuration, picks the first file and the first supported
 * language, and loads both JSON files into a three-column DataTable. Every load or translation
 * wraps that table in a new dynamic context and passes it to the parent through
 * UpdateContextCallback, which shows and filters it. Saving writes the non-empty texts to the
 * language's file beside the chosen one. Translating runs the translator service, reads the .fix
 * file it leaves and fills only empty cells, so nothing is written until the user saves.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Localization;
using PelteTor.Common;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Language-file card of the translator screen: picks an en-US locale file and a language, shows
    /// that language's texts beside it as a table, saves them, fills missing ones through the
    /// translator and backs the locale files up.
    /// </summary>
    public partial class PelbenorTranslatorCard
    {
        /// <summary>
        /// The parent must set this. Its first Value is the starting language, and the whole list
        /// is what BackupAsync archives.
        /// </summary>
        [Parameter, NotNull]
        public List<SelectedItem>? SupportedLanguageItems { get; set; }

        /// <summary>
        /// Receives each rebuilt context with an empty second argument; when unset, the rebuilt
        /// context is dropped.
        /// </summary>
        [Parameter]
        public Func<IDynamicObjectContext, string, Task>? UpdateContextCallback { get; set; }

        [Inject, NotNull]
        private IConfiguration? Configuration { get; set; }

        [Inject, NotNull]
        private IAzureTranslatorService? TranslatorService { get; set; }

        [Inject, NotNull]
        private IZipArchiveService? ZipArchiveService { get; set; }

        [Inject, NotNull]
        private ToastService? ToastService { get; set; }

        [Inject, NotNull]
        private IStringLocalizer<PelbenorTranslatorCard>? Localizer { get; set; }

        private List<SelectedItem> FileItems { get; } = [];

        private string? FileName { get; set; }

        private string? Language { get; set; }

        private DataTable Table { get; set; } = new();

        /// <summary>
        /// The language's file lives in the chosen file's folder: FileName res/en-US.json with
        /// Language zh-CN gives res/zh-CN.json. It is only read after FileName and Language have
        /// been checked for null.
        /// </summary>
        private string TargetFile => Path.Combine(Path.GetDirectoryName(FileName)!, Language + ".json");

        protected override async Task OnInitializedAsync()
        {
            foreach (var folder in Configuration.SearchResource())
            {
                // Value keeps the file path itself, which LoadAsync and TargetFile use; only the
                // display text is formatted.
                FileItems.AddRange(folder.Files.Select(f => new SelectedItem(f, LanguageSearchHelper.FormatFileName(folder.Category, folder.Path, f))));
            }
            FileName = FileItems.FirstOrDefault()?.Value;
            Language = SupportedLanguageItems.FirstOrDefault()?.Value;
            // When no file or no language is found the fields stay null, and LoadAsync returns
            // without building a table.
            await LoadAsync();
        }

        /// <summary>
        /// One row per key of the en-US file or the language's file, in file order, grouped by section.
        /// </summary>
        private async Task LoadAsync()
        {
            if (FileName == null || Language == null) return;
            var source = ReadFile(FileName);
            var target = ReadFile(TargetFile);
            Table = new DataTable();
            Table.Columns.Add("SectionName");
            Table.Columns.Add("KeyName");
            Table.Columns.Add("Content");
            // Union keeps the en-US order and appends what only the language file has, so stale
            // keys stay visible: source {A:{x,y}} and target {A:{y,z},B:{w}} give rows A.x, A.y,
            // A.z and B.w.
            foreach (var section in source.Keys.Union(target.Keys))
            {
                var texts = target.GetValueOrDefault(section) ?? [];
                foreach (var key in (source.GetValueOrDefault(section) ?? []).Keys.Union(texts.Keys))
                {
                    // Text always comes from the language file; a missing key gets "", which
                    // SaveAsync skips and TranslateAsync counts as missing.
                    Table.Rows.Add(section, key, texts.GetValueOrDefault(key) ?? "");
                }
            }
            await UpdateAsync();
        }

        private async Task UpdateAsync()
        {
            var context = new DataTableDynamicContext(Table, (context, col) =>
            {
                col.Text = Localizer[col.GetFieldName()];
                col.Readonly = col.GetFieldName() != "Content";
                col.Searchable = true;
            })
            {
                // The search panel's fields must all match, the search box any column.
                OnFilterCallback = (option, items) => items.Where(i =>
                    option.CustomerSearches.Select(f => f.GetFilterConditions()).All(f => Contains(i, f.FieldKey, $"{f.FieldValue}"))
                    && (string.IsNullOrEmpty(option.SearchText) || Table.Columns.Cast<DataColumn>().Any(c => Contains(i, c.ColumnName, option.SearchText))))
            };
            if (UpdateContextCallback != null) await UpdateContextCallback(context, "");
        }

        /// <summary>
        /// The value is formatted first, so a null value reads as "" and never matches non-empty
        /// text.
        /// </summary>
        private static bool Contains(IDynamicObject item, string field, string text) => $"{item.GetValue(field)}".Contains(text, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only top-level objects count as sections, and only string values as texts; anything else
        /// is dropped. A missing file gives an empty dictionary, so a new language starts with
        /// every row empty; unparsable JSON throws.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadFile(string file) => File.Exists(file)
            ? JsonNode.Parse(File.ReadAllText(file))!.AsObject().Where(s => s.Value is JsonObject).ToDictionary(s => s.Key,
                s => s.Value!.AsObject().Where(k => k.Value?.GetValueKind() == JsonValueKind.String).ToDictionary(k => k.Key, k => k.Value!.GetValue<string>()))
            : [];

        /// <summary>
        /// Writes the language's file; an empty text leaves its key out, so the key falls back.
        /// </summary>
        private async Task SaveAsync()
        {
            if (FileName == null || Language == null) return;
            using var writer = new LanguageWriter();
            foreach (DataRow row in Table.Rows)
            {
                // The pattern fails for DBNull and "", so a cleared cell removes its key from the
                // file.
                if (row["Content"] is string { Length: > 0 } content) writer.WriteSectionItem((string)row["SectionName"], (string)row["KeyName"], content);
            }
            await writer.SaveAsync(TargetFile);
            await ToastService.Success(Localizer["Save"], Localizer["SaveDone", TargetFile]);
        }

        /// <summary>
        /// Sends the keys without text to the translator and fills in what comes back (it writes
        /// them to {language}.fix); the user checks and saves.
        /// </summary>
        private async Task TranslateAsync()
        {
            if (FileName == null || Language == null) return;
            var folder = Path.GetDirectoryName(FileName)!;
            // The translator gets the sections of the chosen file itself, not the table's rows.
            var sections = new ConfigurationBuilder().AddJsonFile(FileName).Build().GetChildren();
            await TranslatorService.TranslateLanguageAsync(sections, folder, Language);
            var fix = ReadFile(Path.Combine(folder, Language + ".fix"));
            // Formatting turns a DBNull cell into "" as well, so it counts as missing too.
            var missing = Table.Rows.Cast<DataRow>().Where(r => $"{r["Content"]}" == "").ToList();
            var filled = 0;
            foreach (var row in missing)
            {
                // Only non-empty texts from the .fix file are used, and only for rows already
                // taken as missing, so existing texts are never overwritten.
                if (fix.GetValueOrDefault((string)row["SectionName"])?.GetValueOrDefault((string)row["KeyName"]) is { Length: > 0 } text)
                {
                    row["Content"] = text;
                    filled++;
                }
            }
            await UpdateAsync();
            // Reports filled against missing, e.g. 3 of 5 when two keys came back empty.
            await ToastService.Information(Localizer["Translate"], Localizer["TranslateDone", filled, missing.Count]);
        }

        private async Task BackupAsync()
        {
            await LanguageSearchHelper.BackupAsync(ZipArchiveService, SupportedLanguageItems);
            await ToastService.Success(Localizer["Backup"], Localizer["BackupDone", Path.Combine(mConfig.GetRootPath(), "Locales_backup")]);
        }
    }
}
