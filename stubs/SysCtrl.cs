// Stand-in for the gas chromatograph that the maker's SysCtrl drives (a device, reached through
// its own link): a simulated GC with no port, socket or device. Its parts come from the device
// configuration (ConfigManager); its live values move toward the set points of the applied method
// (IMethodService.CurMtd) at the time of the current run; a sequence (ISeqService.CurSeq) is run
// row by row, each injection waiting until the values are stable; when a run ends a data package
// with peaks computed from the run's method and sample is written under {root}/Data/ and its
// results are stored. Simulated time runs Speed (20) times faster than real time: a 27-minute run
// takes about 80 seconds.
using PelteTor.Chroma;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.DataDef.DevConfig;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// The instrument (simulated). The host calls Init with the method and sequence services and
    /// registers the same instance as ISysCtrl.
    /// </summary>
    public class SysCtrl : ISysCtrl
    {
        /// <summary>
        /// Simulated minutes per real minute.
        /// </summary>
        public const double Speed = 20;
        private const double Ambient = 25, SampleSeconds = 0.1;
        private static readonly ErrorCfg FlameOut = new("FlameOut", ErrorType.Error), OvenOverMaxTemp = new("OvenOverMaxTemp", ErrorType.Warning),
            MtdLoadFailed = new("MtdLoadFailed", ErrorType.Error), DataSaveFailed = new("DataSaveFailed", ErrorType.Error), SeqFinished = new("SeqFinished", ErrorType.Trivial);

        /// <summary>
        /// The simulated sample: elution temperature (°C) and relative amount of each compound.
        /// </summary>
        private static readonly (double Te, double Amount)[] Mixture = [(69, 1.0), (98, 1.2), (126, 0.8), (151, 1.5), (174, 1.0), (196, 0.9), (216, 1.1), (254, 0.7), (287, 0.6)];
        private static readonly SysCtrl _instance = new();
        private readonly object _lock = new();
        private readonly DevStatus _dev = ConfigManager.GetDevCfgUsrCfg().Status;
        private readonly List<Channel> _channels = new();
        private readonly Runner[] _runners = [new(0), new(1)];
        private readonly ISysModule[] _modules;
        private IMethodService? _mtdService;
        private ISeqService? _seqService;
        private System.Threading.Timer? _timer;
        private DateTime _last;
        private double _simTime, _ovenStableSince;
        private bool _sync, _openSeq2;

        private static string UsrCfgPath => mConfig.GetRootPath() + "/UsrCfg/SysCtrl.xml";

        private SysCtrl()
        {
            void Add(string name, string group, Kind kind, string unit, string item = "", string setting = "") =>
                _channels.Add(new Channel(new DataStruct { Name = name, Group = group, Unit = unit, SettingMtdName = setting }, kind, item == "" ? name : item));
            _dev.Heaters.ForEach(h => Add(h.Name, "Heaters", Kind.Temp, "°C"));
            foreach (var inlet in _dev.Inlets)
            {
                Add(inlet.Name + "Temp", inlet.Name, Kind.Temp, "°C");
                Add(inlet.Name + "Septum", inlet.Name, Kind.Flow, "mL/min");
            }
            _dev.Columns.ForEach(c => Add(c.Name, "Columns", Kind.Column, "kPa"));
            foreach (var det in _dev.Detectors.Select(d => d.Name))
            {
                Add(det + "Temp", "Detectors", Kind.Temp, "°C");
                Add(det + "H2", "Detectors", Kind.Flow, "mL/min");
                Add(det + "Air", "Detectors", Kind.Flow, "mL/min");
                Add(det + "N2", "Detectors", Kind.Flow, "mL/min");
                Add(det, "Detectors", Kind.Flame, "", det, det);
                Add(det + "Signal", "Detectors", Kind.Signal, "pA", det, det);
            }
            _dev.Valves.ForEach(v => Add(v.Name, "Valves", Kind.Valve, ""));
            _channels.ForEach(c => c.Actual = c.Data.Value = c.Kind == Kind.Temp ? Ambient : 0);
            _modules = [new ChromaModule(this)];
        }

        public static SysCtrl GetInstance() => _instance;

        /// <summary>
        /// Connects the services and starts the simulation (a 500 ms timer).
        /// </summary>
        public SysCtrl Init(IMethodService methodService, ISeqService seqService)
        {
            lock (_lock)
            {
                _mtdService = methodService;
                _seqService = seqService;
                _runners[0].Status.MtdName = methodService.CurMtd?.Name ?? "";
                _last = DateTime.Now;
                _timer ??= new System.Threading.Timer(_ => Tick(), null, 500, 500);
            }
            return this;
        }

        public SysCtrlStatus? Status => _runners[0].Status;

        public SysCtrlStatus Status2 => _runners[1].Status;

        public SysCtrlUsrCfg UsrCfg { get; } = mConfig.XmlRead<SysCtrlUsrCfg>(UsrCfgPath, false);

        public void SaveUsrCfg() => mConfig.XmlWrite(UsrCfgPath, UsrCfg);

        public IEnumerable<ISysModule> Modules => _modules;

        public T? GetFirstModule<T>() => _modules.OfType<T>().FirstOrDefault();

        public List<string> GetDataGroups() => _channels.Select(c => c.Data.Group).Distinct().ToList();

        public IEnumerable<DataStruct> GetDatas(bool visibleOnly) =>
            _channels.Select(c => c.Data).Where(d => !visibleOnly || ViewConfigs.GetInstance().GetDataVisible(d.Name)).ToList();

        public DataStruct? GetData(string name) => _channels.Find(c => c.Data.Name == name)?.Data;

        /// <summary>
        /// Replaces the step of the applied method that has the setting's item (the earliest one)
        /// and applies the method.
        /// </summary>
        public RespMsg SetData(MtdValue mtd)
        {
            if (_mtdService == null) return new RespMsg(false, "NotConnected");
            lock (_lock)
            {
                var cur = _mtdService.CurMtd is { } applied ? mConfig.Clone(applied) : _mtdService.CreateMtdValues();
                var index = cur.List.FindIndex(v => v.Name == mtd.Name && v.Time == cur.List.Where(s => s.Name == mtd.Name).Min(s => s.Time));
                if (index < 0) cur.List.Add(mtd);
                else cur.List[index] = mtd;
                var valid = _mtdService.IsValid(cur);
                return valid.Result ? _mtdService.Apply(cur) : valid;
            }
        }

        public List<DataStruct> GetPrevDatas(MtdValues mtd, double timeMin)
        {
            var settings = _channels.ToDictionary(c => c.Data.Name, c => Setting(mtd, c.Item, timeMin));
            var ovenTemp = Trend(mtd, "Oven", timeMin);
            bool LitAt(string det) => settings[det].On && Lit(settings[det + "Temp"], settings[det + "H2"], settings[det + "Air"]);
            return _channels.Select(c =>
            {
                var (on, set) = settings[c.Data.Name];
                var value = c.Kind switch
                {
                    Kind.Temp => on ? set : Ambient,
                    Kind.Flow or Kind.Column => on ? set : 0,
                    Kind.Valve => on ? 1 : 0,
                    Kind.Flame => LitAt(c.Item) ? 1 : 0,
                    _ => LitAt(c.Item) ? Signal(Peaks(mtd, c.Item, "", 0), timeMin, ovenTemp) : 0,
                };
                return new DataStruct
                {
                    Guid = c.Data.Guid, Name = c.Data.Name, Group = c.Data.Group, SettingMtdName = c.Data.SettingMtdName, Unit = c.Data.Unit,
                    Set = c.Kind is Kind.Temp or Kind.Flow or Kind.Column ? set : double.NaN, Value = value, State = on ? DataState.Stable : DataState.Idle,
                };
            }).ToList();
        }

        public RunRespMsg Start(int number)
        {
            lock (_lock)
            {
                if (_runners.Any(r => r.Active)) return new RunRespMsg(false, "SeqRunning");
                if (_seqService?.CurSeq is not { } seq) return new RunRespMsg(false, "NoSeq");
                _openSeq2 = seq.OpenSeq2;
                _sync = seq.IsSync;
                var lists = new[] { seq.List, _openSeq2 ? seq.List2 : new() };
                if (!lists.Any(l => l.Any(r => r.RunFlag))) return new RunRespMsg(false, "SeqEmpty", seq.Name);
                foreach (var cfg in new[] { MtdLoadFailed, DataSaveFailed, SeqFinished }) ErrorHandler.GetInstance().Clear(cfg);
                foreach (var runner in _runners.Where(r => lists[r.Index].Any(row => row.RunFlag)))
                {
                    runner.Rows = lists[runner.Index];
                    runner.RowIndex = 0;
                    runner.Row = null;
                    runner.StopPending = runner.Injected = false;
                    runner.Rows.Where(r => r.RunFlag).ToList().ForEach(r => r.State = SeqState.Pending);
                    runner.Status.SeqName = seq.Name;
                    runner.Status.SeqNum = number == 0 ? -1 : number;
                    runner.Status.RunState = RUNState.Standby;
                    runner.Status.RunMsg = new DisplayMsg("WaitReady", "");
                }
                Log.Info($"Sequence {seq.Name} started ({number})");
                return new RunRespMsg(true, "SeqStarted", seq.Name);
            }
        }

        public RunRespMsg Stop()
        {
            lock (_lock)
            {
                if (!_runners.Any(r => r.Active)) return new RunRespMsg(false, "NotRunning");
                foreach (var runner in _runners.Where(r => r.Active))
                {
                    if (runner.StopPending || runner.Status.RunState != RUNState.Running) Finish(runner, false);
                    else runner.StopPending = true;
                }
                return new RunRespMsg(true, "StopRequested");
            }
        }

        public RunStateMsg StopCurrentMtd()
        {
            lock (_lock)
            {
                var running = _runners.Where(r => r.Status.RunState == RUNState.Running).ToList();
                running.ForEach(r => EndRun(r));
                return new RunStateMsg(running.Count > 0, GetState(), running.Count > 0 ? "RunStopped" : "NotRunning");
            }
        }

        public RUNState GetState() => _runners.Select(r => r.Status.RunState).FirstOrDefault(s => s != RUNState.Idle);

        public TableData GetDataTable(string ctrlName, string groupName, bool showSetting)
        {
            var table = new TableData { Result = true };
            void Add(string name, Type type, TableColType colType = TableColType.Normal, bool visible = true, bool editable = false)
            {
                table.Items.Columns.Add(name, type);
                table.ColParams.Add(new TableColParam(name, type) { ColType = colType, Visible = visible, Editable = editable, Sortable = false });
            }
            Add("Guid", typeof(string), visible: false);
            Add("名称", typeof(string));
            Add("设定值", typeof(object), TableColType.Setting);
            Add("当前值", typeof(object), TableColType.CurValue);
            Add("单位", typeof(string));
            Add("忽略", typeof(bool), visible: showSetting, editable: true);
            Add("显示", typeof(bool), visible: showSetting, editable: true);
            Add("忽略2", typeof(bool), visible: showSetting, editable: true);
            var views = ViewConfigs.GetInstance();
            lock (_lock)
            {
                foreach (var c in _channels.Where(c => (string.IsNullOrEmpty(groupName) || c.Data.Group == groupName) && (showSetting || views.GetDataVisible(c.Data.Name))))
                {
                    var d = c.Data;
                    object set = !double.IsNaN(d.Set) ? Math.Round(d.Set, 2) : d.SettingMtdName != "" ? c.On : "无";
                    object value = c.Kind is Kind.Valve or Kind.Flame ? d.Value > 0.5 : Math.Round(d.Value, 2);
                    table.Items.Rows.Add(d.Guid, d.Name, set, value, d.Unit, UsrCfg.Ignore.Contains(d.Name), views.GetDataVisible(d.Name), UsrCfg.Ignore2.Contains(d.Name));
                }
            }
            return table;
        }

        public void SetDatasIgnore(Dictionary<string, bool> datas, int index = 0)
        {
            lock (_lock)
            {
                var list = index == 1 ? UsrCfg.Ignore2 : UsrCfg.Ignore;
                foreach (var (name, ignore) in datas)
                {
                    list.Remove(name);
                    if (ignore) list.Add(name);
                }
                SaveUsrCfg();
            }
        }

        public List<OxyPlot.DataPoint> GetRunSignal(string detector, double fromMinute)
        {
            lock (_lock)
            {
                var r = _runners.FirstOrDefault(r => r.Status.RunState == RUNState.Running && r.Peaks.ContainsKey(detector));
                if (r == null) return [];
                var oven = Program(r.Mtd!, "Oven");
                var first = fromMinute > r.Status.NowTime ? 0 : Math.Max(0, (int)Math.Floor(fromMinute * 60 / SampleSeconds + 1e-6) + 1);
                var count = (int)(r.Status.NowTime * 60 / SampleSeconds + 1e-6) + 1 - first;
                return Enumerable.Range(first, Math.Max(0, count)).Select(i => i * SampleSeconds / 60)
                    .Select(t => new OxyPlot.DataPoint(t, Signal(r.Peaks[detector], t, oven(t)) + (Random.Shared.NextDouble() - 0.5) * 0.1)).ToList();
            }
        }

        private void Tick()
        {
            lock (_lock)
            {
                try
                {
                    var now = DateTime.Now;
                    var dt = (now - _last).TotalMinutes * Speed;
                    _last = now;
                    _simTime += dt;
                    foreach (var r in _runners.Where(r => r.Status.RunState == RUNState.Running)) r.Status.NowTime = Math.Min(r.Status.NowTime + dt, r.Status.TotalTime);
                    UpdateChannels(dt);
                    // Idle, the first sequence's status names the applied method.
                    if (!_runners[0].Active) _runners[0].Status.MtdName = _mtdService?.CurMtd?.Name ?? "";
                    foreach (var r in _runners) Step(r);
                    // Synchronized sequences inject together, once every active one is ready.
                    var ready = _runners.Where(r => r.Status.RunState == RUNState.Ready).ToList();
                    if (!_sync || _runners.All(r => !r.Active || r.Status.RunState == RUNState.Ready)) ready.ForEach(Inject);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
        }

        private void UpdateChannels(double dt)
        {
            var cur = _mtdService?.CurMtd;
            var t = _runners[0].Status.RunState == RUNState.Running ? _runners[0].Status.NowTime : 0;
            var colMax = _dev.Columns.Select(c => Param(cur, c.Name, "MaxTemp", t)).Where(v => !double.IsNaN(v)).DefaultIfEmpty(450).Min();
            var byName = _channels.ToDictionary(c => c.Data.Name);
            foreach (var c in _channels)
            {
                var d = c.Data;
                (c.On, var set) = Setting(cur, c.Item, t);
                switch (c.Kind)
                {
                    case Kind.Temp or Kind.Flow or Kind.Column:
                        var temp = c.Kind == Kind.Temp;
                        var target = c.On && !double.IsNaN(set) ? set : temp ? Ambient : 0;
                        var clamped = d.Name == "Oven" && c.On && target > colMax;
                        if (clamped) target = colMax;
                        if (d.Name == "Oven" && clamped) ErrorHandler.GetInstance().Raise(OvenOverMaxTemp, colMax);
                        else if (d.Name == "Oven") ErrorHandler.GetInstance().Clear(OvenOverMaxTemp);
                        // First-order approach (time constant 0.3 min for heaters), at most 100 °C/min.
                        var maxStep = (temp ? 100 : 10000) * dt;
                        c.Actual += Math.Clamp((target - c.Actual) * (1 - Math.Exp(-dt / (temp ? 0.3 : 0.02))), -maxStep, maxStep);
                        d.Value = c.Actual + (Random.Shared.NextDouble() - 0.5) * 0.04;
                        d.Set = set;
                        if (c.Kind == Kind.Column) d.Unit = Param(cur, c.Item, "Mode", t) == 1 ? "mL/min" : "kPa";
                        d.State = cur == null ? DataState.Inital : !c.On ? DataState.Idle : clamped ? DataState.Error
                            : Math.Abs(c.Actual - target) <= (temp ? 0.5 : 0.2) ? DataState.Stable : DataState.Reaching;
                        break;
                    case Kind.Valve:
                        d.Value = c.On ? 1 : 0;
                        d.State = cur == null ? DataState.Inital : c.On ? DataState.Stable : DataState.Idle;
                        break;
                    case Kind.Flame:
                        Channel Part(string suffix) => byName[c.Item + suffix];
                        var lit = c.On && Lit((true, Part("Temp").Actual), (true, Part("H2").Actual), (true, Part("Air").Actual));
                        // Hot, with its gases settled, and still no flame: it cannot ignite.
                        var failed = c.On && !lit && Part("Temp").Actual >= 150 && Part("H2").Data.State != DataState.Reaching && Part("Air").Data.State != DataState.Reaching;
                        if (failed) ErrorHandler.GetInstance().Raise(FlameOut, c.Item);
                        else ErrorHandler.GetInstance().Clear(FlameOut, c.Item);
                        d.Value = lit ? 1 : 0;
                        d.State = cur == null ? DataState.Inital : !c.On ? DataState.Idle : lit ? DataState.Stable : failed ? DataState.Error : DataState.Reaching;
                        break;
                    default:
                        var runner = RunnerOf(c.Item);
                        var peaks = runner.Status.RunState == RUNState.Running ? runner.Peaks.GetValueOrDefault(c.Item) : null;
                        d.Value = byName[c.Item].Data.Value > 0 ? Signal(peaks, runner.Status.NowTime, byName.TryGetValue("Oven", out var oven) ? oven.Actual : Ambient) + (Random.Shared.NextDouble() - 0.5) * 0.1 : 0;
                        d.State = byName[c.Item].Data.Value > 0 ? DataState.Stable : DataState.Idle;
                        break;
                }
            }
            if (byName.TryGetValue("Oven", out var ovenChannel) && ovenChannel.Data.State != DataState.Stable) _ovenStableSince = _simTime;
        }

        private void Step(Runner r)
        {
            var status = r.Status;
            if (status.RunState == RUNState.Idle) return;
            if (status.RunState == RUNState.Running)
            {
                if (status.NowTime >= status.TotalTime) EndRun(r);
                return;
            }
            if (r.StopPending)
            {
                Finish(r, false);
                return;
            }
            if (r.Row == null)
            {
                NextRow(r);
                return;
            }
            // Waiting for the instrument: every watched value stable, the oven settled for its ready time.
            var ignore = r.Index == 0 ? UsrCfg.Ignore : UsrCfg.Ignore2;
            var blocking = _channels.Select(c => c.Data).FirstOrDefault(d => d.State is DataState.Reaching or DataState.Error or DataState.Inital && !ignore.Contains(d.Name));
            var settling = !ignore.Contains("Oven") && _simTime - _ovenStableSince < Param(_mtdService?.CurMtd, "OvenReadyTime", "Time", 0);
            status.RunState = blocking?.State == DataState.Error ? RUNState.Error : blocking != null || settling ? RUNState.Standby : RUNState.Ready;
            status.RunMsg = status.RunState == RUNState.Ready ? new DisplayMsg("Ready") : new DisplayMsg(blocking?.State == DataState.Error ? "WaitError" : "WaitReady", blocking?.Name ?? "OvenReadyTime");
        }

        /// <summary>
        /// Takes the next row to run: loads its method (the first sequence applies it); at the end
        /// of the rows starts the next pass, or finishes.
        /// </summary>
        private void NextRow(Runner r)
        {
            while (r.RowIndex < r.Rows.Count && !r.Rows[r.RowIndex].RunFlag) r.RowIndex++;
            if (r.RowIndex >= r.Rows.Count)
            {
                if (r.Status.SeqNum > 0) r.Status.SeqNum--;
                if (r.Status.SeqNum == 0 || !r.Injected)
                {
                    Finish(r, true);
                    return;
                }
                r.RowIndex = 0;
                r.Injected = false;
                r.Rows.Where(row => row.RunFlag).ToList().ForEach(row => row.State = SeqState.Pending);
                return;
            }
            var item = r.Rows[r.RowIndex];
            var mtd = _mtdService?.LoadFromName(item.Method, true);
            if (mtd == null || r.Index == 0 && !_mtdService!.Apply(mtd).Result)
            {
                ErrorHandler.GetInstance().Raise(MtdLoadFailed, item.Method);
                item.State = SeqState.Stopped;
                r.RowIndex++;
                return;
            }
            r.Row = item;
            r.Mtd = mtd;
            item.State = SeqState.Running;
            r.Status.MtdName = item.Method;
            r.Status.RunNum = item.Count;
            r.Status.RunIndex = 0;
            r.Status.NowTime = 0;
            r.Status.TotalTime = _mtdService!.CalcRunTime(mtd);
        }

        private void Inject(Runner r)
        {
            r.Status.RunIndex++;
            r.Status.NowTime = 0;
            r.Status.RunState = RUNState.Running;
            r.Status.RunMsg = new DisplayMsg("Running", r.Row!.Sample, r.Status.RunIndex, r.Status.RunNum);
            r.InjectTime = DateTime.Now;
            r.Injected = true;
            r.Peaks = _dev.Detectors.Where(d => RunnerOf(d.Name) == r).ToDictionary(d => d.Name, d => Peaks(r.Mtd!, d.Name, r.Row.Sample, 0.02));
        }

        /// <summary>
        /// Ends the current run, keeping the data acquired so far, and goes on with the sequence.
        /// </summary>
        private void EndRun(Runner r)
        {
            SaveData(r);
            var row = r.Row!;
            r.Status.RunState = RUNState.Standby;
            r.Status.RunMsg = new DisplayMsg("WaitReady", "");
            if (r.Status.RunIndex >= r.Status.RunNum)
            {
                row.State = SeqState.Finished;
                r.Row = null;
                r.RowIndex++;
            }
            if (r.StopPending) Finish(r, false);
        }

        private void Finish(Runner r, bool completed)
        {
            r.Rows.Where(row => row.State is SeqState.Pending or SeqState.Running).ToList().ForEach(row => row.State = SeqState.Stopped);
            r.Row = null;
            r.StopPending = false;
            r.Status.SeqNum = r.Status.RunIndex = r.Status.RunNum = 0;
            r.Status.NowTime = 0;
            r.Status.RunState = RUNState.Idle;
            r.Status.RunMsg = new DisplayMsg("Idle");
            if (completed) ErrorHandler.GetInstance().Raise(SeqFinished, r.Status.SeqName);
            Log.Info($"Sequence {r.Status.SeqName} {(completed ? "finished" : "stopped")}");
        }

        /// <summary>
        /// Writes the run's data package (signals of its detectors up to the current time) and
        /// stores its results, in the background.
        /// </summary>
        private void SaveData(Runner r)
        {
            var (row, mtd, injectTime, duration, peaks) = (r.Row!, r.Mtd!, r.InjectTime, r.Status.NowTime, r.Peaks);
            var folder = row.DataPath.Trim('/', '\\');
            folder = folder == "Data" ? "" : folder.StartsWith("Data/") ? folder[5..] : folder;
            var path = DataDefiner.GetDataPath(injectTime, folder, row.Sample, row.Method);
            var oven = Program(mtd, "Oven");
            _ = Task.Run(() =>
            {
                try
                {
                    var count = (int)(duration * 60 / SampleSeconds) + 1;
                    var channels = peaks.Select(p => (p.Key, "pA", SampleSeconds, Enumerable.Range(0, count)
                        .Select(i => Signal(p.Value, i * SampleSeconds / 60, oven(i * SampleSeconds / 60)) + (Random.Shared.NextDouble() - 0.5) * 0.1).ToArray())).ToList();
                    var data = ChromDataPackage.Create(path, row.Sample, row.Method, Environment.UserName, injectTime, mtd, channels);
                    Sqliter.GetInstance().SaveResult(data);
                    Log.Info($"Run data written: {path}");
                }
                catch (Exception e)
                {
                    ErrorHandler.GetInstance().Raise(DataSaveFailed, path);
                    Log.Error(e);
                }
            });
        }

        /// <summary>
        /// The runner whose injections a detector records: with a second sequence, every second
        /// detector belongs to it.
        /// </summary>
        private Runner RunnerOf(string detector) => _runners[_openSeq2 ? _dev.Detectors.FindIndex(d => d.Name == detector) % 2 : 0];

        /// <summary>
        /// Whether an item is on at time t, and its set value: its program (oven, columns,
        /// programmed inlets) or the main value of its latest step.
        /// </summary>
        private (bool On, double Value) Setting(MtdValues? mtd, string item, double t)
        {
            var step = mtd?.List.Where(v => v.Name == item && v.Time <= t + 1e-9).MaxBy(v => v.Time);
            if (step == null || _mtdService?.GetMtdItem(item) is not { } def) return (false, double.NaN);
            var on = step.Params.Find(p => p.Value is bool)?.Value as bool? ?? true;
            var main = def.Params.Find(p => p.Defvalue is double)?.Name;
            var value = main == null ? double.NaN : Param(mtd, item, main, t);
            if (def.Ramp != null && step.Params.Find(p => p.Name == "Mode")?.Value as string != "Constant") value = Trend(mtd!, item, t);
            return (on, value);
        }

        private static double Param(MtdValues? mtd, string item, string param, double t) =>
            mtd?.List.Where(v => v.Name == item && v.Time <= t + 1e-9).MaxBy(v => v.Time)?.Params.Find(p => p.Name == param)?.Value switch
            {
                null or bool => double.NaN,
                string s => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.NaN,
                var value => AConvert.ToDouble(value),
            };

        private double Trend(MtdValues mtd, string item, double t) => Program(mtd, item)(t);

        /// <summary>
        /// An item's program as a function of time (minutes), interpolated; without a program its
        /// Temp, or the ambient temperature.
        /// </summary>
        private Func<double, double> Program(MtdValues mtd, string item)
        {
            var points = _mtdService?.GetParamTrend(mtd, item)?.ToList() ?? [];
            var fixedValue = Param(mtd, item, "Temp", 0);
            return t =>
            {
                if (points.Count == 0) return double.IsNaN(fixedValue) ? Ambient : fixedValue;
                var after = points.FindIndex(p => p.X >= t);
                if (after <= 0) return after == 0 ? points[0].Y : points[^1].Y;
                var (a, b) = (points[after - 1], points[after]);
                return b.X == a.X ? b.Y : a.Y + (b.Y - a.Y) * (t - a.X) / (b.X - a.X);
            };
        }

        private static bool Lit((bool On, double Value) temp, (bool On, double Value) h2, (bool On, double Value) air) =>
            temp.On && temp.Value >= 150 && h2.On && h2.Value >= 10 && air.On && air.Value >= 100;

        /// <summary>
        /// The peaks a detector sees in a run of the method: each compound of the mixture elutes
        /// when its retention integral over the oven program reaches 1 (hold-up time from the
        /// column's length and pressure or flow, retention factor exp((Te - T)/25)); split
        /// injection divides the amounts, the sample name scales them, spread varies each run.
        /// </summary>
        private (double Rt, double Sigma, double Height)[] Peaks(MtdValues mtd, string detector, string sample, double spread)
        {
            var index = _dev.Detectors.FindIndex(d => d.Name == detector);
            if (index < 0 || _dev.Columns.Count == 0) return [];
            var column = _dev.Columns[index % _dev.Columns.Count].Name;
            double Get(string item, string param, double fallback) => Param(mtd, item, param, 0) is var v && !double.IsNaN(v) ? v : fallback;
            var inlet = mtd.List.Find(v => v.Name == column)?.Params.Find(p => p.Name == "Inlet")?.Value as string ?? _dev.Inlets.FirstOrDefault()?.Name ?? "";
            var mode = mtd.List.Find(v => v.Name == inlet)?.Params.Find(p => p.Name == "Mode")?.Value as string;
            var factor = mode is "Auto" or "Pulse2" ? 1 / (1 + Get(inlet, "Split", 0)) : 1;
            var holdUp = 0.04 * Get(column, "Length", 30) * 100 / Math.Max(Get(column, "Value", 100), 1);
            var maxTemp = Get(column, "MaxTemp", 450);
            var scale = 0.5 + (sample.Aggregate(0, (h, ch) => (h * 31 + ch) & 0xFFFF) % 100) / 100.0;
            var end = _mtdService!.CalcRunTime(mtd) * 1.5 + holdUp;
            var oven = Program(mtd, "Oven");
            var peaks = new List<(double, double, double)>();
            foreach (var (te, amount) in Mixture)
            {
                double t = 0, x = 0;
                for (; x < 1 && t < end; t += 0.005)
                {
                    x += 0.005 / (holdUp * (1 + Math.Exp((te - Math.Min(oven(t), maxTemp)) / 25)));
                }
                if (x < 1) continue;
                var sigma = Math.Max(0.005, t / 300);
                var area = 20 * amount * scale * factor * (1 + (Random.Shared.NextDouble() - 0.5) * 2 * spread);
                peaks.Add((t, sigma, area / (sigma * Math.Sqrt(2 * Math.PI))));
            }
            return peaks.ToArray();
        }

        /// <summary>
        /// FID signal (pA): a baseline that rises with column bleed above 200 °C, plus the peaks.
        /// </summary>
        private static double Signal((double Rt, double Sigma, double Height)[]? peaks, double t, double ovenTemp) =>
            2 + 0.02 * Math.Max(0, ovenTemp - 200) + (peaks ?? []).Sum(p => p.Height * Math.Exp(-(t - p.Rt) * (t - p.Rt) / (2 * p.Sigma * p.Sigma)));

        private enum Kind { Temp, Flow, Column, Flame, Signal, Valve }

        /// <summary>
        /// One simulated value: its data, the method item that sets it and its true (noise-free) value.
        /// </summary>
        private class Channel(DataStruct data, Kind kind, string item)
        {
            public DataStruct Data { get; } = data;
            public Kind Kind { get; } = kind;
            public string Item { get; } = item;
            public bool On { get; set; }
            public double Actual { get; set; }
        }

        /// <summary>
        /// The run of one sequence list.
        /// </summary>
        private class Runner(int index)
        {
            public int Index { get; } = index;
            public SysCtrlStatus Status { get; } = new();
            public List<SeqItem> Rows { get; set; } = new();
            public int RowIndex { get; set; }
            public SeqItem? Row { get; set; }
            public MtdValues? Mtd { get; set; }
            public DateTime InjectTime { get; set; }
            public bool StopPending { get; set; }
            public bool Injected { get; set; }
            public Dictionary<string, (double Rt, double Sigma, double Height)[]> Peaks { get; set; } = new();
            public bool Active => Status.RunState != RUNState.Idle;
        }

        /// <summary>
        /// The chroma module: its device view marks switches and state-coloured values; it shows
        /// data packages that exist.
        /// </summary>
        private class ChromaModule(SysCtrl ctrl) : ISysModule, IChromaInterface
        {
            public ViewState? GetDeviceView() => new()
            {
                BindList = ctrl._channels.Where(c => c.Kind != Kind.Signal)
                    .Select(c => new ViewItem { name = c.Data.Name, element = c.Kind is Kind.Valve or Kind.Flame ? "IsOpen" : "ForeColor" }).ToList(),
            };

            public RespMsg DisplayData(string path) => Directory.Exists(path) ? new RespMsg(true) : new RespMsg(false, "DataNotFound");
        }
    }
}
