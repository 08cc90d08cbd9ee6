using Newtonsoft.Json;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models;
using PelteTor.Common;

namespace PelteTor.DataDef
{
    /// <summary>
    /// One chromatogram data package, a folder "&lt;name&gt;.data" of JSON files: info.json (DataInfo),
    /// method.json (the run method), channel{i}.signal.json (the raw signal, written once) and
    /// channel{i}.json (integration events, calibration and results of channel i).
    /// </summary>
    public class ChromDataPackage
    {
        public DataInfo ChromInfo { get; set; } = new();
        public MtdValues RunMtd { get; set; } = new();
        public List<ChannelDataPackage> Channels { get; } = new();

        /// <summary>
        /// Events and calibration that new packages start from (see SaveProcess).
        /// </summary>
        public static string DefaultProcessPath => mConfig.GetRootPath() + "/UsrCfg/DefaultProcess.json";

        private static readonly JsonSerializerSettings _settings = new() { ObjectCreationHandling = ObjectCreationHandling.Replace };

        /// <summary>
        /// Writes a new package from raw signals (interval in seconds), with the default events (or
        /// the default process), integrates and calibrates every channel and saves it.
        /// </summary>
        public static ChromDataPackage Create(string path, string sample, string method, string operatorName, DateTime injectTime,
            MtdValues runMtd, List<(string Name, string YUnit, double Interval, double[] Signal)> channels)
        {
            path = Path.GetFullPath(path).TrimEnd('/', '\\');
            Directory.CreateDirectory(path);
            var data = new ChromDataPackage { RunMtd = runMtd ?? new() };
            data.ChromInfo = new DataInfo { RawPath = path, Sample = sample, Method = method, Operator = operatorName, Time = injectTime };
            for (int i = 0; i < channels.Count; i++)
            {
                var (name, yUnit, interval, signal) = channels[i];
                data.ChromInfo.List.Add(new ChannelInfo { Name = name, YUnit = yUnit, Interval = interval, ColumnLength = ColumnLength(data.RunMtd, i) });
                var chan = new ChannelDataPackage { Index = i, Signal = signal };
                chan.Events.List.AddRange(ChromAlgorithm.DefaultEvents());
                data.Attach(chan);
                Write(Path.Combine(path, $"channel{i}.signal.json"), signal);
            }
            if (File.Exists(DefaultProcessPath)) data.LoadProcess(DefaultProcessPath);
            data.Integrate();
            data.Save();
            return data;
        }

        /// <summary>
        /// Reads the package in that folder; null if it is none or unreadable.
        /// </summary>
        public static ChromDataPackage? Load(string path)
        {
            try
            {
                path = Path.GetFullPath(path).TrimEnd('/', '\\');
                if (Read<DataInfo>(Path.Combine(path, "info.json")) is not { } info) return null;
                info.RawPath = path;
                var data = new ChromDataPackage { ChromInfo = info, RunMtd = Read<MtdValues>(Path.Combine(path, "method.json")) ?? new() };
                for (int i = 0; i < info.List.Count; i++)
                {
                    var chan = Read<ChannelDataPackage>(Path.Combine(path, $"channel{i}.json")) ?? new ChannelDataPackage();
                    chan.Index = i;
                    chan.Signal = Read<double[]>(Path.Combine(path, $"channel{i}.signal.json")) ?? [];
                    data.Attach(chan);
                }
                return data;
            }
            catch (Exception e)
            {
                Logger.Log.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Writes the header, the run method and the processing of every channel to ChromInfo.RawPath.
        /// </summary>
        public void Save()
        {
            var path = ChromInfo.RawPath;
            Directory.CreateDirectory(path);
            Write(Path.Combine(path, "info.json"), ChromInfo);
            Write(Path.Combine(path, "method.json"), RunMtd);
            foreach (var chan in Channels) Write(Path.Combine(path, $"channel{chan.Index}.json"), chan);
        }

        /// <summary>
        /// Re-integrates every channel with its events, then calibrates.
        /// </summary>
        public void Integrate() => Channels.ForEach(c => c.Integrate());

        /// <summary>
        /// Recalculates curves and results of every channel from the current peaks.
        /// </summary>
        public void Calibrate() => Channels.ForEach(c => c.Calibrate());

        /// <summary>
        /// Writes the integration events and calibration of every channel to a file.
        /// </summary>
        public void SaveProcess(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            Write(file, Channels);
        }

        /// <summary>
        /// Takes the integration events and calibration of each channel from a file written by
        /// SaveProcess (by channel position); nothing is recalculated.
        /// </summary>
        public void LoadProcess(string file)
        {
            var process = Read<List<ChannelDataPackage>>(file) ?? new();
            for (int i = 0; i < process.Count && i < Channels.Count; i++)
            {
                Channels[i].Events = process[i].Events;
                Channels[i].Calibs = process[i].Calibs;
            }
        }

        /// <summary>
        /// Normalisation over the package, with the settings of the first channel.
        /// </summary>
        internal void Normalize() => ChromAlgorithm.Normalize(Channels, Channels[0].Calibs.CalibNormalCfg);

        private void Attach(ChannelDataPackage chan)
        {
            chan.Package = this;
            chan.Info = ChromInfo.List[chan.Index];
            Channels.Add(chan);
            ProChromCfg.GetInstance().EnsureChannels(Channels.Count);
        }

        /// <summary>
        /// Length of the column of channel i: Column{i+1} of the run method, else Column1.
        /// </summary>
        private static double ColumnLength(MtdValues mtd, int index) => new[] { $"Column{index + 1}", "Column1" }
            .Select(item => mtd.List.Find(v => v.Name == item)?.Params.Find(p => p.Name == "Length")?.Value)
            .Select(v => v == null ? 0 : AConvert.ToDouble(v)).FirstOrDefault(length => length > 0);

        private static T? Read<T>(string file) => File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file), _settings) : default;

        private static void Write(string file, object value) => File.WriteAllText(file, JsonConvert.SerializeObject(value, _settings));
    }

    /// <summary>
    /// One channel of a data package: raw signal, integration events, calibration and results.
    /// </summary>
    public class ChannelDataPackage
    {
        private readonly ChromAlgorithm _algorithm = new();
        private IntegCalibs _calibs = new();

        public ChannelDataPackage() => Calibs = new();

        public int Index { get; set; }

        [JsonIgnore]
        public ChannelInfo Info { get; set; } = new();

        /// <summary>
        /// Detector signal in Info.YUnit, one value every Info.Interval seconds from injection.
        /// </summary>
        [JsonIgnore]
        public double[] Signal { get; set; } = [];

        public IntegEventList Events { get; set; } = new();

        public IntegCalibs Calibs
        {
            get => _calibs;
            set
            {
                _calibs = value;
                _algorithm.SetIntegCalibTable(ref value);
            }
        }

        public PeakList Results { get; set; } = new();

        /// <summary>
        /// The curve algorithm working on Calibs.
        /// </summary>
        [JsonIgnore]
        public IChromaAlgorithm Algorithm => _algorithm;

        [JsonIgnore]
        internal ChromDataPackage? Package { get; set; }

        /// <summary>
        /// Detects the peaks of the signal with the events, then calibrates.
        /// </summary>
        public void Integrate()
        {
            Results.List = ChromAlgorithm.Integrate(Signal, Info.Interval, Events.List, Info.ColumnLength);
            Calibrate();
        }

        /// <summary>
        /// Refits every curve, identifies and quantifies the results and normalises.
        /// </summary>
        public void Calibrate()
        {
            _algorithm.Calibrate(Results.List);
            if (Package != null) Package.Normalize();
            else ChromAlgorithm.Normalize([this], Calibs.CalibNormalCfg);
        }
    }

    /// <summary>
    /// Integration events of a channel.
    /// </summary>
    public class IntegEventList
    {
        public List<IntegEvent> List { get; set; } = new();
    }

    /// <summary>
    /// Peak results of a channel, in retention order.
    /// </summary>
    public class PeakList
    {
        public List<PeakStruct> List { get; set; } = new();
    }
}
