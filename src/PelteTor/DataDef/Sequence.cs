namespace PelteTor.DataDef
{
    /// <summary>
    /// The sequences: the stored ones, the one being edited and the applied (running) one.
    /// </summary>
    public interface ISeqService
    {
        List<string> GetSeqNameList(string filter = "");

        /// <summary>
        /// The applied sequence, which the instrument runs.
        /// </summary>
        Sequence? CurSeq { get; set; }

        Sequence EditingSeq { get; set; }

        RespMsg IsValid(Sequence seq);

        RespMsg Apply(Sequence seq);

        RespMsg SaveAs(Sequence seq, string name);

        Sequence CreateSeq();

        RespMsg Delete(Sequence seq);

        /// <summary>
        /// A stored sequence with every row editable (Modified), null when it cannot be read.
        /// </summary>
        Sequence? LoadFromName(string name);

        TableData GetSeqTable(List<SeqItem> list, string ctrlName);

        /// <summary>
        /// Applies a row operation to the table; edited and inserted rows become Modified.
        /// </summary>
        TableData UpdateSeqTable(List<SeqItem> list, TableData table, string? guid, string ctrlName, DataProcessType type);

        /// <summary>
        /// Writes the table back into the list.
        /// </summary>
        void ApplySeqTable(List<SeqItem> list, TableData table, string ctrlName);
    }

    /// <summary>
    /// A sequence: the runs of List, and with OpenSeq2 those of List2 on the second channel,
    /// run at the same time when IsSync.
    /// </summary>
    public class Sequence
    {
        public string Name { get; set; } = "";

        public bool IsSync { get; set; }

        public bool OpenSeq2 { get; set; }

        public List<SeqItem> List { get; set; } = new();

        public List<SeqItem> List2 { get; set; } = new();
    }

    /// <summary>
    /// One row of a sequence: Count runs of Method on Sample, whose data packages go to DataPath
    /// (a folder relative to the root, e.g. "Data").
    /// </summary>
    public class SeqItem
    {
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();

        public bool RunFlag { get; set; } = true;

        public SeqState State { get; set; }

        public string Sample { get; set; } = "";

        public string Method { get; set; } = "";

        public int Count { get; set; } = 1;

        public string DataPath { get; set; } = "Data";
    }

    /// <summary>
    /// Columns of the sequence table (then "Guid").
    /// </summary>
    public enum SeqParamID
    {
        [LangDesc("Run", "运行")]
        RunFlag,
        [LangDesc("State", "状态")]
        State,
        [LangDesc("Sample", "样品名")]
        Sample,
        [LangDesc("Method", "方法")]
        Method,
        [LangDesc("Injections", "进样次数")]
        Count,
        [LangDesc("Data Path", "数据路径")]
        DataPath,
    }

    /// <summary>
    /// State of a sequence row: Modified rows are editable; applying queues the rows to run
    /// (Pending), and a run takes them through Running to Finished or Stopped.
    /// </summary>
    public enum SeqState
    {
        [LangDesc("Modified", "已修改")]
        Modified,
        [LangDesc("Pending", "等待")]
        Pending,
        [LangDesc("Running", "运行中")]
        Running,
        [LangDesc("Finished", "已完成")]
        Finished,
        [LangDesc("Stopped", "已停止")]
        Stopped,
    }
}
