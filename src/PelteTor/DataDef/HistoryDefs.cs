using System.ComponentModel;

namespace PelteTor.DataDef
{
    /// <summary>
    /// A history query: sample ("" = all), time range, page, the shown value and its unit and decimals.
    /// </summary>
    public class HistoryDataParam
    {
        public string Sample { get; set; } = "";

        public DateTime BeginTime { get; set; } = DateTime.Today.AddDays(-30);

        public DateTime EndTime { get; set; } = DateTime.Today.AddDays(1);

        /// <summary>
        /// Page number; 0 starts a new query.
        /// </summary>
        public int PageIndex { get; set; }

        public int DataCount { get; set; } = 100;

        /// <summary>
        /// The neutral description of a HistoryDataType.
        /// </summary>
        public string ParamName { get; set; } = HistoryDataType.Concentration.GetDescription();

        public string Unit { get; set; } = "";

        public HistoryDataDecimal Decimal { get; set; } = HistoryDataDecimal.D3;
    }

    /// <summary>
    /// Fixed columns of the history table.
    /// </summary>
    public enum HistoryDataColumn
    {
        [LangDesc("Operation", "操作")]
        Operation,
        [LangDesc("Inject Time", "进样时间")]
        InjectTime,
        [LangDesc("Sample Name", "样品名称")]
        SampleName,
        [LangDesc("Area", "峰面积")]
        Area,
    }

    /// <summary>
    /// Decimal places of shown values; the value is the number of places.
    /// </summary>
    public enum HistoryDataDecimal
    {
        [Description("0")] D0,
        [Description("1")] D1,
        [Description("2")] D2,
        [Description("3")] D3,
        [Description("4")] D4,
        [Description("5")] D5,
        [Description("6")] D6,
    }

    /// <summary>
    /// The values of a compound result that history shows and plots.
    /// </summary>
    public enum HistoryDataType
    {
        [LangDesc("Concentration", "浓度")]
        Concentration,
        [LangDesc("Normalized Concentration", "归一化浓度")]
        NormalConcentration,
        [LangDesc("Area", "峰面积")]
        Area,
        [LangDesc("Height", "峰高")]
        Height,
        [LangDesc("RT", "保留时间")]
        RT,
    }

    /// <summary>
    /// One injection of the history table; Cells hold one entry per compound of the query.
    /// </summary>
    public class HistoryRecord
    {
        public string Guid { get; set; } = "";

        /// <summary>
        /// "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public string InjectTime { get; set; } = "";

        public string SampleName { get; set; } = "";

        public List<HistoryCell> Cells { get; set; } = new();
    }

    /// <summary>
    /// One compound result; Comment is its shown text, empty where the injection lacks the compound.
    /// </summary>
    public class HistoryCell
    {
        public string Name { get; set; } = "";

        public string Comment { get; set; } = "";

        internal bool HasResult { get; set; }

        internal double RT { get; set; }

        internal double Area { get; set; }

        internal double Height { get; set; }

        internal double RawCon { get; set; }

        internal double NormalCon { get; set; }

        internal string Unit { get; set; } = "";

        internal double UnitFactor { get; set; }

        internal double GetValue(HistoryDataType type) => type switch
        {
            HistoryDataType.NormalConcentration => NormalCon,
            HistoryDataType.Area => Area,
            HistoryDataType.Height => Height,
            HistoryDataType.RT => RT,
            _ => RawCon,
        };
    }

    /// <summary>
    /// One point of a compound's trend.
    /// </summary>
    public class HistoryPoint
    {
        public DateTime InjectTime { get; set; }

        public HistoryCell Result { get; set; } = new();
    }
}
