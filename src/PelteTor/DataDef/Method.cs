using System.ComponentModel;
using OxyPlot;

namespace PelteTor.DataDef
{
    /// <summary>
    /// The methods of the instrument: the stored ones, the one being edited and the applied one.
    /// </summary>
    public interface IMethodService
    {
        MtdValues? EditingMtd { get; set; }

        /// <summary>
        /// The applied method, which the instrument runs.
        /// </summary>
        MtdValues? CurMtd { get; }

        List<string> GetMtdNameList(string filter);

        /// <summary>
        /// The names of the stored processing methods.
        /// </summary>
        List<string> GetProcessMtdNameList();

        void LoadDefaultEditingMtd();

        /// <summary>
        /// A stored method, null when it cannot be read. With hasCurrentValue the items and
        /// parameters the file lacks are added with their default values.
        /// </summary>
        MtdValues? LoadFromName(string name, bool hasCurrentValue);

        bool IsEditingMtdChanged();

        RespMsg IsValid(MtdValues mtd);

        RespMsg Apply(MtdValues mtd);

        RespMsg SaveAs(MtdValues mtd, string name);

        MtdValues CreateMtdValues();

        RespMsg Delete(MtdValues mtd);

        /// <summary>
        /// The table shown by a grid: "GridEvent" is the event table, any other grid the program
        /// table of the method item bound to it.
        /// </summary>
        TableData GetMtdTable(MtdValues? mtd, string ctrlName);

        /// <summary>
        /// Applies a row operation to the table: key is the sort column for Ascending and
        /// Descending and the row's Guid otherwise.
        /// </summary>
        TableData UpdateMtdTable(MtdValues? mtd, TableData table, string? key, string ctrlName, DataProcessType type);

        /// <summary>
        /// Writes the table back into the method.
        /// </summary>
        void ApplyMtdTable(MtdValues? mtd, TableData table, string ctrlName);

        MtdItem? GetMtdItem(string name);

        int GetMainParamIndex(MtdItem item);

        /// <summary>
        /// The setting of an instrument value as a method step: the applied method's step with the
        /// value's set point.
        /// </summary>
        MtdValue? ConvertMtd(DataStruct data);

        MtdValue CreateMtdValue(string name);

        /// <summary>
        /// The run time in minutes: the end of the oven program or of the last event.
        /// </summary>
        double CalcRunTime(MtdValues mtd);

        /// <summary>
        /// The times (minutes) at which the method changes something.
        /// </summary>
        IEnumerable<double> CalcTimePoint(MtdValues mtd);

        double GetMtdBackwordTime(MtdValues mtd, double timeMin);

        double GetMtdForewordTime(MtdValues mtd, double timeMin);

        /// <summary>
        /// The program of a method item (time in minutes, value), null when it has none.
        /// </summary>
        IEnumerable<DataPoint>? GetParamTrend(MtdValues? mtd, string paramName);
    }

    /// <summary>
    /// One method: its steps, the time-0 settings of every item and the timed events.
    /// </summary>
    public class MtdValues
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// The method is edited as one list of steps (the event table shows every step).
        /// </summary>
        public bool IsEventList { get; set; }

        public List<MtdValue> List { get; set; } = new();
    }

    /// <summary>
    /// One step of a method: a method item (Name) set at Time (minutes) to its parameters.
    /// </summary>
    public class MtdValue
    {
        public string Name { get; set; } = "";

        public double Time { get; set; }

        /// <summary>
        /// The step's description, shown as the event name.
        /// </summary>
        public string? Context { get; set; }

        public List<ParamValue> Params { get; set; } = new();

        /// <summary>
        /// Identifies the step in the tables while the method is in memory.
        /// </summary>
        internal string Guid { get; set; } = System.Guid.NewGuid().ToString();

        /// <summary>
        /// One parameter: a bool, a double or the name of a selection.
        /// </summary>
        public class ParamValue(string name, object? value)
        {
            public string Name { get; set; } = name;

            public object? Value { get; set; } = value;
        }
    }

    /// <summary>
    /// The definition of a method item (Config/MtdItems.json).
    /// </summary>
    public class MtdItem
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// A timed event, listed in the event table.
        /// </summary>
        public bool IsEvent { get; set; }

        public List<ParamDef> Params { get; set; } = new();

        /// <summary>
        /// The columns of the item's program table (rate, value, hold), or null. Row 0 is held in
        /// the parameters of the same names, row i in "{name}{i}".
        /// </summary>
        public List<ParamDef>? Ramp { get; set; }

        /// <summary>
        /// The program rows of a new step.
        /// </summary>
        public int Rows { get; set; }

        /// <summary>
        /// A parameter: its default value (bool, double or a selection name) and its range.
        /// </summary>
        public class ParamDef
        {
            public string Name { get; set; } = "";

            public List<string> Selections { get; set; } = new();

            public object Defvalue { get; set; } = 0.0;

            public double MaxValue { get; set; }

            public double MinValue { get; set; }
        }
    }

    /// <summary>
    /// One difference between two methods: added (Upload), removed (Export) or changed (load).
    /// </summary>
    public record MtdCompareInfo(AuditOperation Operation, DisplayMsg Msg);

    /// <summary>
    /// Columns of the method tables; the parameter columns are "Param(n)".
    /// </summary>
    public enum EventTableColID
    {
        [LangDesc("Time", "时间")]
        Time,
        [LangDesc("Step", "步骤")]
        Step,
        [LangDesc("Event Name", "事件名称")]
        EventName,
        [LangDesc("Param", "参数")]
        Params,
        [LangDesc("Rate", "速率")]
        Rate,
        [LangDesc("Temp", "温度")]
        Temp,
        [LangDesc("Hold", "保持时间")]
        Hold,
        [LangDesc("Value", "设定值")]
        Value,
        [Description("Guid")]
        Guid,
    }

    public enum INJECT_MODE
    {
        [LangDesc("Splitless", "不分流")]
        Splitless,
        [LangDesc("Split", "分流")]
        Auto,
        [LangDesc("Pulsed splitless", "脉冲不分流")]
        Pulse1,
        [LangDesc("Pulsed split", "脉冲分流")]
        Pulse2,
        [LangDesc("Solvent vent", "溶剂放空")]
        Vent,
    }

    public enum INLET_TEMP_TYPE
    {
        [LangDesc("Constant", "恒温")]
        Constant,
        [LangDesc("Program", "程序升温")]
        TableRamp,
    }

    public enum COOLDOWN_SPEED
    {
        [LangDesc("Normal", "正常")]
        Normal,
        [LangDesc("Fast", "快速")]
        Fast,
        [LangDesc("Slow", "慢速")]
        Slow,
    }

    public enum GAS_TYPE
    {
        N2,
        He,
        H2,
        Ar,
        Air,
    }

    public enum SOURCE_CONNECTION
    {
        [LangDesc("Inlet 1", "进样口1")]
        Inlet1,
        [LangDesc("Inlet 2", "进样口2")]
        Inlet2,
    }

    public enum OUTLET_MODE
    {
        [LangDesc("Atmosphere", "常压")]
        ATMOS,
        [LangDesc("Vacuum", "真空")]
        VACUUM,
        [LangDesc("Back pressure", "背压")]
        BACK_PRES,
    }

    public enum CONTROL_MODE
    {
        [LangDesc("Constant pressure", "恒压")]
        ConstPres,
        [LangDesc("Constant flow", "恒流")]
        ConstFlow,
    }
}
