using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using Newtonsoft.Json.Linq;
using PelteTor.Chroma.Models;
using PelteTor.DataDef;

namespace PelteTor.Common
{
    /// <summary>
    /// The texts of one section of the JSON locale files (BootstrapBlazor's format, files
    /// Locales/**/&lt;culture&gt;.json under the program folder); a missing text is its key. Also
    /// translates tables: names and text cells through the descriptions of the table's enums, then
    /// through this section's texts.
    /// </summary>
    public class PelteTorLocalizer : IPelbenorLocalizationResolve
    {
        private static readonly ConcurrentDictionary<string, Dictionary<string, Dictionary<string, string>>> _cultures = new();
        private readonly ConcurrentDictionary<(TableType, LanguageDef), (Dictionary<string, string> Forward, Dictionary<string, string> Back)> _maps = new();
        private readonly string _section;

        public PelteTorLocalizer() : this(typeof(PelteTorLocalizer)) { }

        public PelteTorLocalizer(Type resourceSource) : this(resourceSource.FullName!) { }

        public PelteTorLocalizer(string resourceBaseName)
        {
            _section = resourceBaseName;
        }

        public string this[string key] => Texts(CultureInfo.CurrentUICulture.Name).TryGetValue(key, out var text) ? text : key;

        /// <summary>
        /// The message text with its parameters formatted in; text parameters are looked up too.
        /// </summary>
        public string this[DisplayMsg msg]
        {
            get
            {
                var text = this[msg.ID];
                if (msg.Params.Count == 0) return text;
                try
                {
                    return string.Format(text, msg.Params.Select(p => p is string s ? this[s] : p).ToArray());
                }
                catch (FormatException)
                {
                    return text;
                }
            }
        }

        public string GetParamName(string name, LanguageDef lang)
        {
            var texts = Texts(CultureName(lang));
            return texts.ContainsKey(name) ? name : texts.FirstOrDefault(p => p.Value == name).Key ?? name;
        }

        public TableData GetLocalizedTableByCulture(TableType type, TableData table, LanguageDef lang) => Translate(table, Maps(type, lang).Forward);

        public TableData DeLocalizedTableByCulture(TableType type, TableData table, LanguageDef lang) => Translate(table, Maps(type, lang).Back);

        private static string CultureName(LanguageDef lang) => lang.ToString().Replace('_', '-');

        private Dictionary<string, string> Texts(string culture) =>
            Sections(culture).TryGetValue(_section, out var texts) ? texts : new();

        private static Dictionary<string, Dictionary<string, string>> Sections(string culture) => _cultures.GetOrAdd(culture, c =>
        {
            var sections = new Dictionary<string, Dictionary<string, string>>();
            var folder = Path.Combine(AppContext.BaseDirectory, "Locales");
            if (string.IsNullOrEmpty(c) || !Directory.Exists(folder)) return sections;
            var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
            foreach (var file in Directory.EnumerateFiles(folder, c + ".json", options))
            {
                try
                {
                    foreach (var section in JObject.Parse(File.ReadAllText(file)).Properties())
                    {
                        if (section.Value is not JObject keys) continue;
                        if (!sections.TryGetValue(section.Name, out var texts)) sections[section.Name] = texts = new();
                        foreach (var key in keys.Properties().Where(k => k.Value.Type == JTokenType.String))
                            texts[key.Name] = (string)key.Value!;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log.Error(e);
                }
            }
            return sections;
        });

        /// <summary>
        /// The enums whose descriptions name a table's columns or fill its text cells; tables used
        /// together share them.
        /// </summary>
        private static Type[] TableEnums(TableType type) => type switch
        {
            TableType.CalibTable or TableType.PelbenorCalibDetail or TableType.Correction_TableView => [typeof(CalibColumnID), typeof(CalibMtdType)],
            TableType.ResultTable or TableType.PeakResult or TableType.PeakCalibration => [typeof(ResultColID)],
            TableType.EventTable or TableType.MethodView or TableType.Column or TableType.Temperature or TableType.InjectTemp => [typeof(EventTableColID)],
            TableType.Seq => [typeof(SeqParamID), typeof(SeqState)],
            _ => [],
        };

        /// <summary>
        /// Neutral text to shown text and back. The enums' texts come first. A shown text that is
        /// itself neutral (a description of the enums; for the locale texts also a key in any
        /// language) is not turned back, so untranslated text stays as it was.
        /// </summary>
        private (Dictionary<string, string> Forward, Dictionary<string, string> Back) Maps(TableType type, LanguageDef lang) => _maps.GetOrAdd((type, lang), _ =>
        {
            var descriptions = TableEnums(type).SelectMany(t => Enum.GetValues(t).Cast<Enum>())
                .Select(v => (Key: v.GetDescription(null, true), Text: v.GetDescription(lang, true))).ToList();
            var keys = descriptions.Select(p => p.Key).ToHashSet();
            var neutral = keys.Concat(Enum.GetValues<LanguageDef>().SelectMany(l => Texts(CultureName(l)).Keys)).ToHashSet();
            var forward = new Dictionary<string, string>();
            var back = new Dictionary<string, string>();
            foreach (var (key, text, notBack) in descriptions.Select(p => (p.Key, p.Text, keys))
                .Concat(Texts(CultureName(lang)).Select(p => (p.Key, Text: p.Value, neutral))))
            {
                if (key == "Guid" || key == text) continue;
                if (forward.TryAdd(key, text) && !notBack.Contains(text)) back.TryAdd(text, key);
            }
            return (forward, back);
        });

        /// <summary>
        /// Translates the table in place, so the rows a grid shows stay the rows its callers edit;
        /// the table is returned for the callers that reassign it.
        /// </summary>
        private static TableData Translate(TableData table, Dictionary<string, string> map)
        {
            foreach (DataColumn column in table.Items.Columns)
            {
                if (column.ColumnName == "Guid") continue;
                foreach (DataRow row in table.Items.Rows)
                {
                    if (row.RowState != DataRowState.Deleted && row[column] is string s) row[column] = Translate(map, s);
                }
                var name = Translate(map, column.ColumnName);
                var other = table.Items.Columns[name];
                if (other == null || other == column) column.ColumnName = name;
            }
            foreach (var col in table.ColParams)
            {
                col.Name = Translate(map, col.Name);
                col.Items = col.Items.Select(i => Translate(map, i)).ToList();
                col.Icons = col.Icons?.ToDictionary(p => Translate(map, p.Key), p => p.Value);
            }
            return table;
        }

        /// <summary>
        /// Translates a text, or the part before "(" of a text such as "Area(mV*s)" or "Param(2)".
        /// </summary>
        private static string Translate(Dictionary<string, string> map, string text)
        {
            if (text == "Guid") return text;
            if (map.TryGetValue(text, out var mapped)) return mapped;
            var i = text.IndexOf('(');
            return i > 0 && map.TryGetValue(text[..i], out mapped) ? mapped + text[i..] : text;
        }
    }
}
