namespace PelteTor.DataDef
{
    /// <summary>
    /// The instrument: its live values, the run of the applied sequence (Status for the first
    /// sequence, Status2 for the second) and the user's device-status settings.
    /// </summary>
    public interface ISysCtrl
    {
        SysCtrlStatus? Status { get; }

        SysCtrlStatus Status2 { get; }

        SysCtrlUsrCfg UsrCfg { get; }

        void SaveUsrCfg();

        IEnumerable<ISysModule> Modules { get; }

        /// <summary>
        /// The groups of the live values, in display order.
        /// </summary>
        List<string> GetDataGroups();

        IEnumerable<DataStruct> GetDatas(bool visibleOnly);

        DataStruct? GetData(string name);

        /// <summary>
        /// Applies a setting (a step of the applied method) to the instrument.
        /// </summary>
        RespMsg SetData(MtdValue mtd);

        /// <summary>
        /// The values the instrument would show timeMin minutes into a run of the method.
        /// </summary>
        List<DataStruct> GetPrevDatas(MtdValues mtd, double timeMin);

        /// <summary>
        /// Starts the applied sequence number times (-1: without end).
        /// </summary>
        RunRespMsg Start(int number);

        /// <summary>
        /// Ends the sequence after the current run; called again, ends it at once.
        /// </summary>
        RunRespMsg Stop();

        /// <summary>
        /// Ends the current run now, keeping its data; the sequence goes on.
        /// </summary>
        RunStateMsg StopCurrentMtd();

        RUNState GetState();

        /// <summary>
        /// The live values of a group ("" for all) as a device-status table: Guid, 名称, 设定值
        /// (Setting), 当前值 (CurValue), 单位, 忽略, 显示, 忽略2; the last three only with showSetting.
        /// </summary>
        TableData GetDataTable(string ctrlName, string groupName, bool showSetting);

        /// <summary>
        /// Sets which values (by name) the readiness check of sequence index (0 or 1) ignores.
        /// </summary>
        void SetDatasIgnore(Dictionary<string, bool> datas, int index = 0);

        /// <summary>
        /// The detector's signal (minutes, signal unit) in its current run after fromMinute up to
        /// now; from the run's start when fromMinute lies beyond it; empty outside a run.
        /// </summary>
        List<OxyPlot.DataPoint> GetRunSignal(string detector, double fromMinute);
    }

    /// <summary>
    /// A module of the instrument.
    /// </summary>
    public interface ISysModule
    {
        /// <summary>
        /// The module's part of the device-status view: value bindings and views.
        /// </summary>
        ViewState? GetDeviceView();
    }

    /// <summary>
    /// The user's device-status settings, stored in {root}/UsrCfg/SysCtrl.xml.
    /// </summary>
    public class SysCtrlUsrCfg
    {
        public DataDisplayType DataDisplayType { get; set; }

        public List<string> Ignore { get; set; } = new();

        public List<string> Ignore2 { get; set; } = new();
    }

    /// <summary>
    /// The run state of one sequence; times in minutes.
    /// </summary>
    public class SysCtrlStatus
    {
        public string SeqName { get; set; } = "";

        /// <summary>
        /// Passes of the sequence left, the current one included; -1 without end, 0 when idle.
        /// </summary>
        public int SeqNum { get; set; }

        public string MtdName { get; set; } = "";

        public int RunIndex { get; set; }

        public int RunNum { get; set; }

        public double NowTime { get; set; }

        public double TotalTime { get; set; }

        public DisplayMsg RunMsg { get; set; } = new("Idle");

        public RUNState RunState { get; set; }
    }

    /// <summary>
    /// Outcome of a run request with the run state that follows it.
    /// </summary>
    public class RunStateMsg : RunRespMsg
    {
        public RunStateMsg(bool result, RUNState state, string id = "", params object[] args) : base(result, id, args)
        {
            State = state;
        }

        public RUNState State { get; }
    }

    public enum RUNState
    {
        Idle,
        Standby,
        Ready,
        Running,
        Pausing,
        Pause,
        Update,
        Warning,
        Error,
    }

    /// <summary>
    /// One live value of the instrument. Name is a localizer key (and the name of the method item
    /// that sets it, if any); Set is NaN when the value has no single set point.
    /// </summary>
    public class DataStruct
    {
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();

        public string Name { get; set; } = "";

        public string Group { get; set; } = "";

        /// <summary>
        /// The method item that sets this value, when it is set through its item as a whole.
        /// </summary>
        public string SettingMtdName { get; set; } = "";

        public double Set { get; set; } = double.NaN;

        public double Value { get; set; }

        public string Unit { get; set; } = "";

        public DataState State { get; set; }
    }

    public enum DataState
    {
        Idle,
        Reaching,
        Stable,
        Error,
        Inital,
    }

    public enum DataDisplayType
    {
        CardStyle,
        TableStyle,
    }
}
