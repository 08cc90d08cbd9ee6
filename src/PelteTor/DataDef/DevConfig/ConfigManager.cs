using Newtonsoft.Json;
using PelteTor.Common;

namespace PelteTor.DataDef.DevConfig
{
    /// <summary>
    /// The device configuration: the instrument's name and its inlets, columns and detectors, read
    /// once from {root}/UsrCfg/DevCfg.json, or the shipped Config/DevCfg.json when that is missing.
    /// </summary>
    public class ConfigManager
    {
        private static DevCfg? _devCfg;

        public static DevCfg GetDevCfgUsrCfg()
        {
            if (_devCfg == null)
            {
                var path = mConfig.GetRootPath() + "/UsrCfg/DevCfg.json";
                if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "Config", "DevCfg.json");
                try
                {
                    _devCfg = JsonConvert.DeserializeObject<DevCfg>(File.ReadAllText(path));
                }
                catch (Exception e)
                {
                    Logger.Log.Error(e);
                }
                _devCfg ??= new DevCfg();
            }
            return _devCfg;
        }
    }

    /// <summary>
    /// A device configuration.
    /// </summary>
    public class DevCfg
    {
        public DevStatus Status { get; set; } = new();
    }

    /// <summary>
    /// The instrument's name and parts; a part's name is, or prefixes, the names of its values
    /// (e.g. inlet "Inlet1": Inlet1Temp, Inlet1Septum).
    /// </summary>
    public class DevStatus
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// Heated zones: the oven and the auxiliary heaters.
        /// </summary>
        public List<DevPart> Heaters { get; set; } = new();

        public List<DevPart> Inlets { get; set; } = new();

        public List<DevPart> Columns { get; set; } = new();

        public List<DevPart> Detectors { get; set; } = new();

        public List<DevPart> Valves { get; set; } = new();
    }

    /// <summary>
    /// One inlet, column or detector.
    /// </summary>
    public class DevPart
    {
        public string Name { get; set; } = "";
    }
}
