using Newtonsoft.Json;
using PelteTor.Common;

namespace PelteTor.Chroma.Models
{
    /// <summary>
    /// The chroma user configuration, kept in {root}/UsrCfg/ProChromUsrCfg.json.
    /// </summary>
    public class ProChromCfg
    {
        private static readonly JsonSerializerSettings _settings = new() { ObjectCreationHandling = ObjectCreationHandling.Replace, Formatting = Formatting.Indented };
        private static readonly ProChromCfg _instance = new();
        private readonly object _lock = new();

        public static ProChromCfg GetInstance() => _instance;

        private static string FilePath => mConfig.GetRootPath() + "/UsrCfg/ProChromUsrCfg.json";

        public ProChromUsrCfg UsrCfg { get; }

        private ProChromCfg()
        {
            try
            {
                if (File.Exists(FilePath)) UsrCfg = JsonConvert.DeserializeObject<ProChromUsrCfg>(File.ReadAllText(FilePath), _settings)!;
            }
            catch (Exception e)
            {
                Logger.Log.Error(e);
            }
            UsrCfg ??= new();
        }

        public bool SaveUsrCfg()
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(UsrCfg, _settings));
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Log.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Adds default channel settings until there are at least count.
        /// </summary>
        internal void EnsureChannels(int count)
        {
            lock (_lock)
            {
                if (UsrCfg.Channels.Count >= count) return;
                while (UsrCfg.Channels.Count < count) UsrCfg.Channels.Add(new PlotChannelUsrCfg());
            }
            SaveUsrCfg();
        }
    }
}

namespace PelteTor.Chroma
{
    /// <summary>
    /// The user's chroma settings.
    /// </summary>
    public class ProChromUsrCfg
    {
        public bool NotifyChange { get; set; } = true;
        public bool ApplyAfterChanged { get; set; }
        public AlignAlgorithm AlignAlgm { get; set; }
        /// <summary>Calibration plots put the area on the X axis.</summary>
        public bool XAxisArea { get; set; } = true;
        public bool SortDesc { get; set; } = true;
        public DataSortType SortType { get; set; } = DataSortType.CreationTime;
        public int MultiMaxCount { get; set; } = 5;
        /// <summary>Open newly acquired data automatically.</summary>
        public bool Auto2New { get; set; }
        public ResultUsrCfg ResultCfg { get; set; } = new();
        public List<PlotChannelUsrCfg> Channels { get; set; } = new();

        public ProChromUsrCfg Clone() => mConfig.Clone(this);
    }

    public class ResultUsrCfg
    {
        /// <summary>The plates column shows plates per metre.</summary>
        public bool NeffPerMeter { get; set; }
    }

    /// <summary>
    /// Settings of one channel (by index).
    /// </summary>
    public class PlotChannelUsrCfg
    {
        public bool ShowCalibFormula { get; set; }

        public List<UnitCfg> Units { get; set; } = new() { new() { Name = "ppmV", defFactor = 1 }, new() { Name = "ppbV", defFactor = 1e-3 }, new() { Name = "%", defFactor = 1e4 } };
    }

    /// <summary>
    /// A concentration unit and its default factor (its size in the base unit; 0 = unknown).
    /// </summary>
    public class UnitCfg
    {
        public string Name { get; set; } = "";
        public double defFactor { get; set; }
    }

    /// <summary>
    /// Retention-time alignment: none, one shift, or a linear map fitted on the identified peaks.
    /// </summary>
    public enum AlignAlgorithm
    {
        [LangDesc("None", "不校正")] None,
        [LangDesc("Shift", "平移")] Shift,
        [LangDesc("Linear", "线性")] Linear,
    }

    /// <summary>
    /// Order of the data tree: none keeps the file-system order.
    /// </summary>
    public enum DataSortType
    {
        [LangDesc("None", "无")] None,
        [LangDesc("Name", "名称")] FileExtension,
        [LangDesc("Creation time", "创建时间")] CreationTime,
    }
}
