/*
 * Manages sequences, the rows of sample injections to run, each naming a stored method, an
 * injection count and a data folder. A sequence exists in three forms: stored files, the one being
 * edited (EditingSeq), and the applied one (CurSeq). The constructor reads the applied file first,
 * so that editing can resume on that sequence's stored copy. Table methods turn a row list into a
 * grid and back. GetSeqTable, UpdateSeqTable and ApplySeqTable all rely on the same column order:
 * Run, State, Sample, Method, Count, DataPath, Guid. Apply stamps run states and persists the
 * result through the CurSeq setter.
 */
using System.Data;
using Newtonsoft.Json;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// The sequences: stored ones in {root}/Sequences/{name}.sq (JSON of Sequence), the edited one,
    /// and the applied one, kept in {root}/Sequences/Applied.cur so that it survives a restart.
    /// </summary>
    public class SeqService : ISeqService
    {
        private static string Folder => mConfig.GetRootPath() + "/Sequences";
        private static string AppliedPath => Folder + "/Applied.cur";
        private readonly IMethodService _methods;
        private Sequence? _curSeq;

        public SeqService(IMethodService methods)
        {
            _methods = methods;
            _curSeq = Read(AppliedPath);
            // The editing sequence is the stored copy of the applied one. Failing that, it is the
            // first stored name, and failing that, a fresh sequence. GetSeqNameList writes a
            // Default file when none exists, which gives index 0 something to list.
            EditingSeq = LoadFromName(_curSeq?.Name ?? "") ?? LoadFromName(GetSeqNameList()[0]) ?? CreateSeq();
        }

        /// <summary>
        /// Writes the default sequence when no sequence is stored.
        /// </summary>
        public List<string> GetSeqNameList(string filter = "")
        {
            // A Default sequence is written only when the folder is missing or holds no .sq file,
            // so existing files are never overwritten here.
            if (!Directory.Exists(Folder) || !Directory.EnumerateFiles(Folder, "*.sq").Any())
            {
                var seq = CreateSeq();
                seq.Name = "Default";
                MethodService.Write(FilePath(seq.Name), seq);
            }
            return MethodService.Names(Folder, "*.sq", filter);
        }

        public Sequence? CurSeq
        {
            get => _curSeq;
            // Setting null changes only memory and leaves Applied.cur as it was, so a restart
            // brings back the last non-null applied sequence.
            set
            {
                _curSeq = value;
                if (value != null) MethodService.Write(AppliedPath, value);
            }
        }

        public Sequence EditingSeq { get; set; }

        public RespMsg IsValid(Sequence seq)
        {
            if (!MethodService.ValidName(seq.Name)) return new RespMsg(false, "SeqNameInvalid", seq.Name ?? "");
            var methods = _methods.GetMtdNameList("");
            // Only rows marked to run are checked, and List2 only when OpenSeq2 is set. The first
            // failing row returns a message key along with the offending value.
            foreach (var item in (seq.OpenSeq2 ? seq.List.Concat(seq.List2) : seq.List).Where(i => i.RunFlag))
            {
                if (!MethodService.ValidName(item.Sample)) return new RespMsg(false, "SeqSampleInvalid", item.Sample ?? "");
                if (!methods.Contains(item.Method)) return new RespMsg(false, "SeqMethodNotExist", item.Method ?? "");
                // A count of 0 injections is rejected, as is any negative count.
                if (item.Count < 1) return new RespMsg(false, "SeqCountInvalid", item.Sample);
                if (string.IsNullOrWhiteSpace(item.DataPath)) return new RespMsg(false, "SeqDataPathInvalid", item.Sample);
            }
            return new RespMsg(true);
        }

        /// <summary>
        /// The applied sequence is a copy whose rows to run are Pending.
        /// </summary>
        public RespMsg Apply(Sequence seq)
        {
            var applied = mConfig.Clone(seq);
            // Both lists are stamped even when OpenSeq2 is off. A row with RunFlag true becomes
            // Pending, any other becomes Modified.
            foreach (var item in applied.List.Concat(applied.List2))
            {
                item.State = item.RunFlag ? SeqState.Pending : SeqState.Modified;
            }
            // Assigning through the property, not the field, also writes Applied.cur.
            CurSeq = applied;
            return new RespMsg(true, "SeqApplied", seq.Name);
        }

        public RespMsg SaveAs(Sequence seq, string name)
        {
            // The name is checked before it is assigned, so an invalid name leaves seq.Name
            // unchanged.
            if (!MethodService.ValidName(name)) return new RespMsg(false, "SeqNameInvalid", name ?? "");
            seq.Name = name;
            return MethodService.Write(FilePath(name), seq) ? new RespMsg(true, "SeqSaved", name) : new RespMsg(false, "SeqSaveFailed", name);
        }

        /// <summary>
        /// Each list starts with one row from NewItem.
        /// </summary>
        public Sequence CreateSeq() => new() { List = [NewItem()], List2 = [NewItem()] };

        public RespMsg Delete(Sequence seq)
        {
            // Only the stored file is removed; CurSeq and EditingSeq keep whatever they hold.
            if (!File.Exists(FilePath(seq.Name))) return new RespMsg(false, "SeqNotExist", seq.Name);
            File.Delete(FilePath(seq.Name));
            return new RespMsg(true, "SeqDeleted", seq.Name);
        }

        public Sequence? LoadFromName(string name)
        {
            var seq = Read(FilePath(name));
            if (seq == null) return null;
            // The name comes from the file name, overriding whatever the JSON holds.
            seq.Name = name;
            // Every row is reset to Modified, so run states saved with the file are not shown.
            foreach (var item in seq.List.Concat(seq.List2)) item.State = SeqState.Modified;
            return seq;
        }

        /// <summary>
        /// Columns Run, State, Sample, Method (a stored method), Injections, Data Path (a data
        /// folder), Guid.
        /// </summary>
        public TableData GetSeqTable(List<SeqItem> list, string ctrlName)
        {
            var table = new TableData();
            // Adds each DataTable column together with its TableColParam, keeping the two
            // collections in the same order.
            void Add(SeqParamID id, Type type, Action<TableColParam>? set = null)
            {
                // Column positions matter: UpdateSeqTable and ApplySeqTable read cells by index, 0
                // to 5 in the order added here.
                table.Items.Columns.Add(id.GetDescription(), type);
                var col = new TableColParam(id.GetDescription(), type) { Sortable = false };
                set?.Invoke(col);
                table.ColParams.Add(col);
            }
            Add(SeqParamID.RunFlag, typeof(bool));
            Add(SeqParamID.State, typeof(string), c => c.Editable = false);
            Add(SeqParamID.Sample, typeof(string));
            Add(SeqParamID.Method, typeof(string), c => c.Items = _methods.GetMtdNameList(""));
            Add(SeqParamID.Count, typeof(int));
            Add(SeqParamID.DataPath, typeof(string), c => c.TreeParam = "Data");
            MethodService.AddGuidColumn(table);
            // State is shown as its description text, which ApplySeqTable parses back with
            // ParseFromDesc.
            list.ForEach(i => table.Items.Rows.Add(i.RunFlag, i.State.GetDescription(), i.Sample, i.Method, i.Count, i.DataPath, i.Guid));
            ViewConfigs.GetInstance().UpdateTableColumnConfig(ctrlName, table.ColParams);
            return table;
        }

        public TableData UpdateSeqTable(List<SeqItem> list, TableData table, string? guid, string ctrlName, DataProcessType type)
        {
            var rows = table.Items;
            var modified = SeqState.Modified.GetDescription();
            // For Update or Modify, the matching rows, or every row when guid is empty, get the
            // Modified text in the State column (index 1).
            if (type is DataProcessType.Update or DataProcessType.Modify)
            {
                // An empty key means the whole table was entered again.
                foreach (var row in rows.Rows.Cast<DataRow>().Where(r => string.IsNullOrEmpty(guid) || r["Guid"]?.ToString() == guid))
                {
                    row[1] = modified;
                    // A row without a Guid gets a new one, so later per-row updates can find it by
                    // key.
                    if (string.IsNullOrEmpty(row["Guid"]?.ToString())) row["Guid"] = Guid.NewGuid().ToString();
                }
            }
            else
            {
                // Any other operation goes through TableRows.Process. Its new-row factory uses
                // NewItem's defaults, the Modified state and an empty Guid.
                var item = NewItem();
                var index = TableRows.Process(rows, guid, type, () => [item.RunFlag, modified, item.Sample, item.Method, item.Count, item.DataPath, ""]);
                // After an insert, the State cell of the row at the returned index is set to
                // Modified.
                if (type == DataProcessType.Insert && index >= 0) rows.Rows[index][1] = modified;
            }
            return table;
        }

        public void ApplySeqTable(List<SeqItem> list, TableData table, string ctrlName)
        {
            // Snapshot of the old items. Rows matched by Guid reuse their existing SeqItem object,
            // keeping any fields the table does not show. The list then takes the table's row
            // order.
            var old = list.ToList();
            list.Clear();
            foreach (DataRow row in table.Items.Rows)
            {
                var guid = row["Guid"]?.ToString();
                var item = old.Find(i => i.Guid == guid) ?? new SeqItem();
                if (!string.IsNullOrEmpty(guid)) item.Guid = guid;
                // The Run cell may hold a bool or text, so both are accepted.
                item.RunFlag = row[0] is bool run ? run : AConvert.ToBoolean(row[0]?.ToString() ?? "");
                item.State = (row[1]?.ToString() ?? "").ParseFromDesc<SeqState>();
                item.Sample = row[2]?.ToString() ?? "";
                item.Method = row[3]?.ToString() ?? "";
                // The Count cell goes through MethodService.Number and is cast to int.
                item.Count = (int)MethodService.Number(row[4]);
                item.DataPath = row[5]?.ToString() ?? "";
                list.Add(item);
            }
        }

        private static string FilePath(string name) => $"{Folder}/{name}.sq";

        /// <summary>
        /// A new row runs the applied method while it is stored, else the first stored one.
        /// </summary>
        private SeqItem NewItem()
        {
            var names = _methods.GetMtdNameList("");
            // The applied method is used when it is among the stored names; otherwise the first
            // stored name is used.
            return new() { Sample = "Sample", Method = names.Contains(_methods.CurMtd?.Name ?? "") ? _methods.CurMtd!.Name : names[0] };
        }

        private static Sequence? Read(string path)
        {
            try
            {
                // A missing file gives null, and a read or JSON error is logged and also gives
                // null, so callers only test for null.
                return File.Exists(path) ? JsonConvert.DeserializeObject<Sequence>(File.ReadAllText(path)) : null;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return null;
            }
        }
    }
}
