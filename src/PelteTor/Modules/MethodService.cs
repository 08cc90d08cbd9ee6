/*
 * Stores named methods as indented JSON files and keeps an applied method, read back from
 * Applied.cur at construction, alongside an editing copy whose changes are found by comparing
 * normalized JSON snapshots. MtdInterface's catalogue supplies the defaults, parameter definitions
 * and ramp layouts used to fill gaps on load, validate values and turn edited text into numbers or
 * booleans. Editing runs through DataTable grids: GetMtdTable builds them, UpdateMtdTable edits
 * rows via TableRows, and ApplyMtdTable writes them back before SaveAs or Apply persists the
 * method.
 */
using System.Data;
using System.Globalization;
using Newtonsoft.Json;
using OxyPlot;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// The methods: stored ones in {root}/Methods/{name}.pm (JSON of MtdValues), the edited one,
    /// and the applied one, kept in {root}/Methods/Applied.cur so that it survives a restart.
    /// Processing methods are the files of {root}/ProcessMethods.
    /// </summary>
    public class MethodService : IMethodService
    {
        /// <summary>
        /// Control name of the event grid; any other control name is resolved to a ramp item
        /// through the method view configuration.
        /// </summary>
        private const string EventGrid = "GridEvent";
        private static string Folder => mConfig.GetRootPath() + "/Methods";
        private static string AppliedPath => Folder + "/Applied.cur";
        private static MtdInterface Catalogue => MtdInterface.GetInstance();
        private MtdValues? _editing;
        private string _editingSaved = "";

        public MethodService()
        {
            // CurMtd must be read first: LoadDefaultEditingMtd clones it when present and
            // otherwise loads a stored method.
            CurMtd = Read(AppliedPath);
            LoadDefaultEditingMtd();
        }

        public MtdValues? EditingMtd
        {
            get => _editing;
            set
            {
                // Setting a method also resets the baseline, so a freshly loaded method reports no
                // changes.
                _editing = value;
                _editingSaved = Snapshot(value);
            }
        }

        public MtdValues? CurMtd { get; private set; }

        /// <summary>
        /// Writes the default method when no method is stored, so there is always one to load.
        /// </summary>
        public List<string> GetMtdNameList(string filter)
        {
            // A missing folder, or one without .pm files, gets a Default.pm built from the
            // catalogue, giving LoadDefaultEditingMtd a first name.
            if (!Directory.Exists(Folder) || !Directory.EnumerateFiles(Folder, "*.pm").Any()) Write(FilePath("Default"), CreateMtdValues());
            return Names(Folder, "*.pm", filter);
        }

        public List<string> GetProcessMtdNameList() => Names(mConfig.GetRootPath() + "/ProcessMethods", "*", "");

        /// <summary>
        /// File names without extension, sorted, keeping those that contain the filter
        /// case-insensitively; a null or empty filter keeps all, and a missing folder gives none.
        /// Example: filter "gc" keeps "GC_Test" and "mygc".
        /// </summary>
        internal static List<string> Names(string folder, string pattern, string? filter) => !Directory.Exists(folder) ? new() :
            Directory.EnumerateFiles(folder, pattern).Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => n.Contains(filter ?? "", StringComparison.OrdinalIgnoreCase)).Order().ToList();

        public void LoadDefaultEditingMtd() => EditingMtd = CurMtd != null ? mConfig.Clone(CurMtd) : LoadFromName(GetMtdNameList("")[0], true);

        public MtdValues? LoadFromName(string name, bool hasCurrentValue)
        {
            var mtd = Read(FilePath(name));
            if (mtd == null) return null;
            mtd.Name = name;
            if (!hasCurrentValue) return mtd;
            foreach (var item in Catalogue.Items.Where(i => !i.IsEvent && !mtd.List.Exists(v => v.Name == i.Name)))
            {
                mtd.List.Add(CreateMtdValue(item.Name));
            }
            foreach (var value in mtd.List)
            {
                // Fills in parameters that the catalogue defines but the stored step lacks; steps
                // unknown to the catalogue get nothing.
                var missing = Catalogue.GetItem(value.Name)?.Params.Where(p => !value.Params.Exists(a => a.Name == p.Name)) ?? [];
                value.Params.AddRange(missing.Select(p => new MtdValue.ParamValue(p.Name, p.Defvalue)));
            }
            return mtd;
        }

        /// <summary>
        /// Both sides are normalized JSON, so text "5" typed under a numeric default equals a
        /// stored 5 and is not a change.
        /// </summary>
        public bool IsEditingMtdChanged() => Snapshot(_editing) != _editingSaved;

        public RespMsg IsValid(MtdValues mtd)
        {
            if (!ValidName(mtd.Name)) return new RespMsg(false, "MtdNameInvalid", mtd.Name ?? "");
            foreach (var value in mtd.List)
            {
                if (GetMtdItem(value.Name) is not { } item) return new RespMsg(false, "MtdItemUnknown", value.Name);
                if (value.Time < 0) return new RespMsg(false, "MtdTimeInvalid", value.Name, value.Time);
                foreach (var param in value.Params)
                {
                    if (MtdInterface.GetDef(item, param.Name) is not { } def) continue;
                    // Numbers must parse and lie within MinValue..MaxValue inclusive. Example:
                    // limits 0..400 reject 450 and "abc" but accept "400".
                    if (def.Defvalue is double && (!TryNumber(param.Value, out var number) || number < def.MinValue || number > def.MaxValue))
                        return new RespMsg(false, "MtdParamOutOfRange", value.Name, param.Name, def.MinValue, def.MaxValue);
                    if (def.Selections.Count > 0 && !def.Selections.Contains(param.Value?.ToString() ?? ""))
                        return new RespMsg(false, "MtdParamInvalid", value.Name, param.Name);
                }
            }
            return new RespMsg(true);
        }

        public RespMsg Apply(MtdValues mtd)
        {
            // The clone is normalized and written; CurMtd is replaced only after the write
            // succeeds, keeping it in step with Applied.cur.
            var applied = Normalize(mConfig.Clone(mtd));
            if (!Write(AppliedPath, applied)) return new RespMsg(false, "MtdApplyFailed", mtd.Name);
            CurMtd = applied;
            return new RespMsg(true, "MtdApplied", mtd.Name);
        }

        public RespMsg SaveAs(MtdValues mtd, string name)
        {
            if (!ValidName(name)) return new RespMsg(false, "MtdNameInvalid", name ?? "");
            // Unlike Apply, the object passed in is normalized and renamed directly, then written,
            // overwriting any file of the same name.
            Normalize(mtd).Name = name;
            if (!Write(FilePath(name), mtd)) return new RespMsg(false, "MtdSaveFailed", name);
            // Saving the editing method moves its baseline, so it reads as unchanged.
            if (mtd == _editing) _editingSaved = Snapshot(mtd);
            return new RespMsg(true, "MtdSaved", name);
        }

        public MtdValues CreateMtdValues() => new()
        {
            Name = "Default",
            List = Catalogue.Items.Where(i => !i.IsEvent).Select(i => CreateMtdValue(i.Name)).ToList(),
        };

        public RespMsg Delete(MtdValues mtd)
        {
            if (!File.Exists(FilePath(mtd.Name))) return new RespMsg(false, "MtdNotExist", mtd.Name);
            File.Delete(FilePath(mtd.Name));
            return new RespMsg(true, "MtdDeleted", mtd.Name);
        }

        public TableData GetMtdTable(MtdValues? mtd, string ctrlName)
        {
            var table = ctrlName == EventGrid ? EventTable(mtd) : RampTable(mtd, RampItem(ctrlName));
            ViewConfigs.GetInstance().UpdateTableColumnConfig(ctrlName, table.ColParams);
            return table;
        }

        public TableData UpdateMtdTable(MtdValues? mtd, TableData table, string? key, string ctrlName, DataProcessType type)
        {
            var rows = table.Items;
            var index = TableRows.Find(rows, key);
            // Only when an existing event row is updated: its Step cell is compared with the
            // method's step under the same Guid.
            if (type is DataProcessType.Update or DataProcessType.Modify && ctrlName == EventGrid && index >= 0)
            {
                // A step switched to another item takes that item's default parameters.
                var row = rows.Rows[index];
                var step = row[1]?.ToString() ?? "";
                if (mtd?.List.Find(v => v.Guid == key)?.Name != step)
                {
                    var value = CreateMtdValue(step);
                    // The Time and Event Name cells are kept; the parameter cells come from the
                    // new item's defaults.
                    value.Time = Number(row[0]);
                    value.Context = row[2] as string;
                    row.ItemArray = EventRow(rows, value, key!);
                }
            }
            // The factory serves only an insert without a key row: for the event grid it gives a
            // step of the first event item, and for a ramp grid the ramp defaults plus an empty
            // Guid cell, one cell per column as Insert requires.
            TableRows.Process(rows, key, type, () => ctrlName == EventGrid
                ? EventRow(rows, CreateMtdValue(Catalogue.Items.Find(i => i.IsEvent)?.Name ?? ""), "")
                : RampItem(ctrlName)?.Ramp?.Select(r => r.Defvalue).Append("").ToArray() ?? []);
            return table;
        }

        public void ApplyMtdTable(MtdValues? mtd, TableData table, string ctrlName)
        {
            if (mtd == null) return;
            if (ctrlName == EventGrid)
            {
                ApplyEvents(mtd, table.Items);
            }
            else if (RampItem(ctrlName) is { Ramp: not null } item)
            {
                ApplyRamp(mtd, item, table.Items);
            }
        }

        public MtdItem? GetMtdItem(string name) => Catalogue.GetItem(name);

        public int GetMainParamIndex(MtdItem item) => Math.Max(0, item.Params.FindIndex(p => p.Defvalue is double));

        public MtdValue? ConvertMtd(DataStruct data)
        {
            if (GetMtdItem(data.Name) is not { } item) return null;
            // Starts from a copy of the applied step of that item, or from defaults, so the other
            // parameters keep their applied values.
            var value = CurMtd?.List.Find(v => v.Name == item.Name) is { } applied ? mConfig.Clone(applied) : CreateMtdValue(item.Name);
            value.Time = 0;
            if (!double.IsNaN(data.Set) && item.Params.Count > 0) SetParam(value, item.Params[GetMainParamIndex(item)].Name, data.Set);
            return value;
        }

        public MtdValue CreateMtdValue(string name) => Catalogue.Create(name);

        /// <summary>
        /// Takes the later of the oven trend's last time and the latest step time, or 0 when both
        /// are absent. Example: a trend ending at 17 and a step at 20 give 20.
        /// </summary>
        public double CalcRunTime(MtdValues mtd) =>
            Math.Max(GetParamTrend(mtd, "Oven")?.LastOrDefault().X ?? 0, mtd.List.Select(v => v.Time).DefaultIfEmpty(0).Max());

        public IEnumerable<double> CalcTimePoint(MtdValues mtd) =>
            (GetParamTrend(mtd, "Oven")?.Select(p => p.X) ?? []).Concat(mtd.List.Select(v => v.Time)).Distinct().Order().ToList();

        /// <summary>
        /// Largest time point below timeMin; the 1e-9 margin stops a point equal to timeMin from
        /// counting. Example: points 0, 5, 10 give 0 for 5 and 5 for 7.
        /// </summary>
        public double GetMtdBackwordTime(MtdValues mtd, double timeMin) =>
            CalcTimePoint(mtd).Where(t => t < timeMin - 1e-9).DefaultIfEmpty(0).Max();

        /// <summary>
        /// Smallest time point above timeMin, else the run time; with points 0, 5, 10, timeMin 5
        /// gives 10.
        /// </summary>
        public double GetMtdForewordTime(MtdValues mtd, double timeMin) =>
            CalcTimePoint(mtd).Where(t => t > timeMin + 1e-9).DefaultIfEmpty(CalcRunTime(mtd)).Min();

        /// <summary>
        /// From the program rows (rate, value, hold): the value holds, then moves at the rate to
        /// the next row's value.
        /// </summary>
        public IEnumerable<DataPoint>? GetParamTrend(MtdValues? mtd, string paramName)
        {
            // Null when the method lacks the step or the item has no ramp. Trace with rows [0, 50,
            // 2] and [10, 150, 5]: (0,50) and (2,50), then the move takes |150-50|/10 = 10, giving
            // (12,150) and (17,150). A later row with rate 0 jumps to its value with no added
            // time.
            if (mtd?.List.Find(v => v.Name == paramName) is not { } value || GetMtdItem(paramName) is not { Ramp: not null } item) return null;
            var points = new List<DataPoint>();
            var time = 0.0;
            foreach (var row in RampRows(value, item))
            {
                if (points.Count > 0 && row[0] > 0) time += Math.Abs(row[1] - points[^1].Y) / row[0];
                points.Add(new DataPoint(time, row[1]));
                time += row[2];
                points.Add(new DataPoint(time, row[1]));
            }
            return points;
        }

        private static string FilePath(string name) => $"{Folder}/{name}.pm";

        /// <summary>
        /// Rejects null, blank, and names containing separators, a colon, wildcards, quotes, angle
        /// brackets or a pipe, so a name stays one file in the methods folder.
        /// </summary>
        internal static bool ValidName(string? name) => !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) < 0;

        private static MtdValues? Read(string path)
        {
            try
            {
                // A missing, unreadable or unparsable file gives null, with the exception logged;
                // values pass through MtdInterface.ToNumber.
                if (!File.Exists(path)) return null;
                var mtd = JsonConvert.DeserializeObject<MtdValues>(File.ReadAllText(path));
                foreach (var param in mtd?.List.SelectMany(v => v.Params) ?? []) param.Value = MtdInterface.ToNumber(param.Value);
                return mtd;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return null;
            }
        }

        internal static bool Write(string path, object value)
        {
            try
            {
                // Creates the folder if needed and overwrites the file; it returns false on any
                // failure, after logging it.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return false;
            }
        }

        private static string Snapshot(MtdValues? mtd) => mtd == null ? "" : JsonConvert.SerializeObject(Normalize(mConfig.Clone(mtd)));

        /// <summary>
        /// Gives each parameter the type of its default value (the editor writes text).
        /// </summary>
        private static MtdValues Normalize(MtdValues mtd)
        {
            // Works in place and returns the same instance. Text converts only when the default is
            // a number or boolean and the text parses: "12.5" under a numeric default becomes
            // 12.5, "true" under a boolean one becomes true, and "abc" stays text.
            foreach (var value in mtd.List)
            {
                var item = Catalogue.GetItem(value.Name);
                foreach (var param in value.Params)
                {
                    var def = MtdInterface.GetDef(item, param.Name)?.Defvalue;
                    param.Value = MtdInterface.ToNumber(param.Value);
                    if (def is double && param.Value is string && TryNumber(param.Value, out var number)) param.Value = number;
                    if (def is bool && param.Value is string text && bool.TryParse(text, out var on)) param.Value = on;
                }
            }
            return mtd;
        }

        internal static bool TryNumber(object? value, out double number)
        {
            number = 0;
            // Tries the invariant culture first, then the current culture: "1.5" parses
            // invariantly, while "1,5" parses only under a culture with a comma decimal separator.
            if (value is string text) return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.TryParse(text, out number);
            if (value is null or bool or DBNull or not IConvertible) return false;
            number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return true;
        }

        internal static double Number(object? value) => TryNumber(value, out var number) ? number : 0;

        private static void SetParam(MtdValue value, string name, object? data)
        {
            if (value.Params.Find(p => p.Name == name) is { } param) param.Value = data;
            else value.Params.Add(new MtdValue.ParamValue(name, data));
        }

        private static MtdItem? RampItem(string ctrlName) =>
            Catalogue.GetItem(ViewConfigs.GetInstance().GetMtdViewConfig().BindList.FirstOrDefault(b => b.ctrlname == ctrlName)?.name);

        /// <summary>
        /// The program rows of a step; row 0 has no rate.
        /// </summary>
        private static List<double[]> RampRows(MtdValue value, MtdItem item)
        {
            // Row 0 reads the plain ramp names with its rate forced to 0; row i reads the names
            // suffixed with i, for as long as the first ramp name plus i exists. Example with
            // names A, B, C: row 0 is [0, B, C] and row 1 is [A1, B1, C1]; a missing A3 ends the
            // rows at row 2 even if A4 exists.
            double Get(string name) => Number(value.Params.Find(p => p.Name == name)?.Value);
            var rows = new List<double[]> { item.Ramp!.Select((r, c) => c == 0 ? 0 : Get(r.Name)).ToArray() };
            for (var i = 1; value.Params.Exists(p => p.Name == item.Ramp![0].Name + i); i++)
            {
                rows.Add(item.Ramp!.Select(r => Get(r.Name + i)).ToArray());
            }
            return rows;
        }

        private static void AddColumn(TableData table, string name, Type type, bool sortable = false, List<string>? items = null)
        {
            table.Items.Columns.Add(name, type);
            table.ColParams.Add(new TableColParam(name, type) { Sortable = sortable, Items = items ?? new() });
        }

        internal static void AddGuidColumn(TableData table)
        {
            // Hidden, read-only and added last; ApplyEvents relies on Guid being the final column.
            table.Items.Columns.Add("Guid", typeof(string));
            table.ColParams.Add(new TableColParam("Guid") { Visible = false, Editable = false, Sortable = false });
            table.Result = true;
        }

        /// <summary>
        /// Columns Rate, value, Hold, Guid.
        /// </summary>
        private static TableData RampTable(MtdValues? mtd, MtdItem? item)
        {
            var table = new TableData();
            if (item?.Ramp == null) return table;
            item.Ramp.ForEach(r => AddColumn(table, r.Name, typeof(double)));
            AddGuidColumn(table);
            if (mtd?.List.Find(v => v.Name == item.Name) is not { } value) return table;
            var rows = RampRows(value, item);
            for (var i = 0; i < rows.Count; i++)
            {
                // The Guid cell holds the row index as text, "0", "1", not a generated Guid.
                table.Items.Rows.Add(rows[i].Cast<object>().Append(i.ToString()).ToArray());
            }
            return table;
        }

        private static void ApplyRamp(MtdValues mtd, MtdItem item, DataTable rows)
        {
            var value = mtd.List.Find(v => v.Name == item.Name);
            if (value == null) mtd.List.Add(value = Catalogue.Create(item.Name));
            // Every ramp parameter is removed first, so rows deleted in the grid leave no stale
            // suffixed parameters.
            value.Params.RemoveAll(p => item.Ramp!.Exists(r => MtdInterface.IsRampParam(r, p.Name)));
            for (var i = 0; i < rows.Rows.Count; i++)
            {
                for (var c = 0; c < item.Ramp!.Count; c++)
                {
                    var number = Number(rows.Rows[i][c]);
                    // Row i > 0 writes suffixed names, with row 2 giving A2, B2, C2; row 0 sets
                    // the plain names and skips its rate cell, as RampRows reads them.
                    if (i > 0) value.Params.Add(new MtdValue.ParamValue(item.Ramp[c].Name + i, number));
                    else if (c > 0) SetParam(value, item.Ramp[c].Name, number);
                }
            }
        }

        /// <summary>
        /// Columns Time, Step (the item), Event Name (the step's description), Param(1..n), Guid;
        /// the events, or every step when the method is an event list.
        /// </summary>
        private static TableData EventTable(MtdValues? mtd)
        {
            var table = new TableData();
            // An event-list method shows every step and offers every catalogue item; otherwise
            // only event steps and event items appear.
            var all = mtd?.IsEventList == true;
            var steps = mtd?.List.Where(v => all || Catalogue.GetItem(v.Name)?.IsEvent == true).ToList() ?? new();
            AddColumn(table, EventTableColID.Time.GetDescription(), typeof(double), true);
            AddColumn(table, EventTableColID.Step.GetDescription(), typeof(string), true, Catalogue.Items.Where(i => all || i.IsEvent).Select(i => i.Name).ToList());
            AddColumn(table, EventTableColID.EventName.GetDescription(), typeof(string));
            // One Param column per parameter of the longest step, with at least one, so an empty
            // method still gets Param(1).
            for (var n = 1; n <= Math.Max(1, steps.Select(v => v.Params.Count).DefaultIfEmpty().Max()); n++)
            {
                AddColumn(table, $"{EventTableColID.Params.GetDescription()}({n})", typeof(object));
            }
            AddGuidColumn(table);
            steps.ForEach(v => table.Items.Rows.Add(EventRow(table.Items, v, v.Guid)));
            return table;
        }

        /// <summary>
        /// Cells are filled by position: 0 is the time, 1 the step name, 2 the context, the Guid
        /// column is matched by name, and column k ≥ 3 holds parameter k-3, or DBNull past the
        /// step's parameters.
        /// </summary>
        private static object[] EventRow(DataTable rows, MtdValue value, string guid) => rows.Columns.Cast<DataColumn>().Select(c => c.Ordinal switch
        {
            0 => value.Time,
            1 => value.Name,
            2 => value.Context ?? "",
            _ when c.ColumnName == "Guid" => guid,
            _ => value.Params.ElementAtOrDefault(c.Ordinal - 3)?.Value ?? DBNull.Value,
        }).ToArray();

        /// <summary>
        /// The event rows replace the steps the table showed; steps keep their identity by Guid.
        /// </summary>
        private static void ApplyEvents(MtdValues mtd, DataTable rows)
        {
            var steps = new List<MtdValue>();
            foreach (DataRow row in rows.Rows)
            {
                var name = row[1]?.ToString() ?? "";
                if (Catalogue.GetItem(name) == null) continue;
                // A stored step is reused only when Guid and item name both match, so a row
                // switched to another item becomes a fresh step that keeps the row's Guid.
                var value = mtd.List.Find(v => v.Guid == row["Guid"]?.ToString() && v.Name == name) ?? Catalogue.Create(name);
                value.Guid = row["Guid"]?.ToString() ?? value.Guid;
                value.Time = Number(row[0]);
                value.Context = row[2] as string;
                // Parameters are copied by position into the columns before the final Guid column;
                // DBNull cells keep the current value.
                for (var i = 0; i < value.Params.Count && i + 3 < rows.Columns.Count - 1; i++)
                {
                    if (row[i + 3] is not DBNull) value.Params[i].Value = row[i + 3];
                }
                steps.Add(value);
            }
            // Non-event steps keep their order, followed by the grid's steps in grid order; an
            // event-list method keeps only the grid's steps.
            mtd.List = mtd.List.Where(v => !mtd.IsEventList && Catalogue.GetItem(v.Name)?.IsEvent != true).Concat(steps).ToList();
        }
    }

    /// <summary>
    /// Row operations shared by the method and sequence tables; rows are found by their Guid.
    /// </summary>
    internal static class TableRows
    {
        public static int Find(DataTable rows, string? guid)
        {
            for (var i = 0; i < rows.Rows.Count; i++)
            {
                if (rows.Rows[i]["Guid"]?.ToString() == guid) return i;
            }
            return -1;
        }

        /// <summary>
        /// Sorts by the key column, moves or deletes the key row, or inserts a copy of it after it
        /// (a new row at the end without one). Returns the index of the moved or inserted row.
        /// </summary>
        public static int Process(DataTable rows, string? key, DataProcessType type, Func<object[]> newRow)
        {
            // For sorting, key names a column; for the other operations it is the Guid of the row
            // to act on.
            var index = Find(rows, key);
            var last = rows.Rows.Count - 1;
            switch (type)
            {
                case DataProcessType.Ascending or DataProcessType.Descending when key != null && rows.Columns.Contains(key):
                    var column = rows.Columns.IndexOf(key);
                    var comparer = Comparer<object>.Create((a, b) => a is double x && b is double y ? x.CompareTo(y) : string.Compare(a?.ToString(), b?.ToString()));
                    var data = rows.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToList();
                    // OrderBy is stable, so equal cells keep their order; rows are rebuilt from
                    // their values and -1 is returned, since no single row moved.
                    data = (type == DataProcessType.Ascending ? data.OrderBy(d => d[column]!, comparer) : data.OrderByDescending(d => d[column]!, comparer)).ToList();
                    rows.Rows.Clear();
                    data.ForEach(d => rows.Rows.Add(d));
                    return -1;
                // A target outside the table returns the unchanged index: MoveUp on row 0 returns
                // 0.
                case DataProcessType.MoveTop: return Move(rows, index, 0);
                case DataProcessType.MoveUp: return Move(rows, index, index - 1);
                case DataProcessType.MoveDown: return Move(rows, index, index + 1);
                case DataProcessType.MoveBottom: return Move(rows, index, last);
                case DataProcessType.Delete:
                    if (index >= 0) rows.Rows.RemoveAt(index);
                    return -1;
                case DataProcessType.Insert:
                    // Copies the key row or, without one, asks the factory; a row of the wrong
                    // width is refused with -1.
                    var copy = index >= 0 ? rows.Rows[index].ItemArray : newRow();
                    if (copy.Length != rows.Columns.Count) return -1;
                    copy[rows.Columns.IndexOf("Guid")] = Guid.NewGuid().ToString();
                    return InsertAt(rows, copy, index >= 0 ? index + 1 : last + 1);
                default:
                    return -1;
            }
        }

        private static int Move(DataTable rows, int from, int to)
        {
            if (from < 0 || to < 0 || to >= rows.Rows.Count || from == to) return from;
            var data = rows.Rows[from].ItemArray;
            // Removal shifts later rows up, so inserting at to gives the row the final index to:
            // in 5 rows, moving from 1 to 3 ends at index 3.
            rows.Rows.RemoveAt(from);
            return InsertAt(rows, data, to);
        }

        private static int InsertAt(DataTable rows, object?[] data, int at)
        {
            var row = rows.NewRow();
            row.ItemArray = data;
            rows.Rows.InsertAt(row, at);
            return at;
        }
    }
}
