using Newtonsoft.Json;

namespace PelteTor.DataDef
{
    /// <summary>
    /// The catalogue of method items of this instrument (Config/MtdItems.json), and method compare.
    /// </summary>
    public class MtdInterface
    {
        private static readonly Lazy<MtdInterface> _instance = new(() => new MtdInterface());

        internal List<MtdItem> Items { get; } = new();

        private MtdInterface()
        {
            try
            {
                Items = JsonConvert.DeserializeObject<List<MtdItem>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "MtdItems.json"))) ?? new();
            }
            catch (Exception e)
            {
                Logger.Log.Error(e);
            }
            foreach (var def in Items.SelectMany(i => i.Params.Concat(i.Ramp ?? new())))
            {
                def.Defvalue = ToNumber(def.Defvalue)!;
            }
        }

        public static MtdInterface GetInstance() => _instance.Value;

        internal MtdItem? GetItem(string? name) => Items.Find(i => i.Name == name);

        /// <summary>
        /// The definition of a parameter, program parameters ("Temp2") included.
        /// </summary>
        internal static MtdItem.ParamDef? GetDef(MtdItem? item, string name) => item?.Params.Find(p => p.Name == name)
            ?? item?.Ramp?.Find(r => IsRampParam(r, name));

        internal static bool IsRampParam(MtdItem.ParamDef def, string name) =>
            name.Length > def.Name.Length && name.StartsWith(def.Name) && name[def.Name.Length..].All(char.IsDigit);

        /// <summary>
        /// A step of the item with its default values.
        /// </summary>
        internal MtdValue Create(string name)
        {
            var value = new MtdValue { Name = name };
            if (GetItem(name) is not { } item) return value;
            value.Params = item.Params.Select(p => new MtdValue.ParamValue(p.Name, p.Defvalue)).ToList();
            for (var i = 1; i <= item.Rows && item.Ramp != null; i++)
            {
                value.Params.AddRange(item.Ramp.Select(r => new MtdValue.ParamValue(r.Name + i, r.Defvalue)));
            }
            return value;
        }

        /// <summary>
        /// A step switching the item on or off (its first bool parameter) at the value (its first
        /// number parameter). The spoken names of AnalyzeSentence name the items: "炉膛温度" Oven,
        /// "Inlet1温度" Inlet1Temp, "Column1流量" and "Column1压力" Column1 (at constant flow or pressure).
        /// </summary>
        public MtdValue CreateMtdValue(string name, double time, bool on, double value)
        {
            var mtd = Create(name == "炉膛温度" ? "Oven" : name.EndsWith("温度") ? name[..^2] + "Temp" : name.EndsWith("流量") || name.EndsWith("压力") ? name[..^2] : name);
            if (name.EndsWith("流量") && mtd.Params.Find(p => p.Name == "Mode") is { } mode) mode.Value = (double)CONTROL_MODE.ConstFlow;
            mtd.Time = time;
            if (mtd.Params.Count == 0) mtd.Params = [new("On", on), new("Value", value)];
            if (mtd.Params.Find(p => p.Value is bool) is { } onParam) onParam.Value = on;
            if (mtd.Params.Find(p => p.Value is double) is { } valueParam) valueParam.Value = value;
            return mtd;
        }

        /// <summary>
        /// Whole JSON numbers read as long; the model holds doubles.
        /// </summary>
        internal static object? ToNumber(object? value) => value is long or int or float or decimal ? Convert.ToDouble(value) : value;

        /// <summary>
        /// The differences from left to right. Steps are paired by item name and order.
        /// </summary>
        public static List<MtdCompareInfo> Compare(MtdValues? left, MtdValues? right)
        {
            var infos = new List<MtdCompareInfo>();
            var leftSteps = left?.List ?? new();
            var rightSteps = right?.List ?? new();
            foreach (var name in leftSteps.Concat(rightSteps).Select(v => v.Name).Distinct())
            {
                var from = leftSteps.Where(v => v.Name == name).ToList();
                var to = rightSteps.Where(v => v.Name == name).ToList();
                for (var i = 0; i < Math.Max(from.Count, to.Count); i++)
                {
                    if (i >= from.Count)
                    {
                        infos.Add(new(AuditOperation.Upload, new DisplayMsg("MtdCompareAdded", name, to[i].Time)));
                    }
                    else if (i >= to.Count)
                    {
                        infos.Add(new(AuditOperation.Export, new DisplayMsg("MtdCompareRemoved", name, from[i].Time)));
                    }
                    else
                    {
                        var pairs = new List<(string Param, object? From, object? To)> { ("Time", from[i].Time, to[i].Time) };
                        pairs.AddRange(from[i].Params.Select(p => p.Name).Union(to[i].Params.Select(p => p.Name))
                            .Select(p => (p, from[i].Params.Find(a => a.Name == p)?.Value, to[i].Params.Find(a => a.Name == p)?.Value)));
                        infos.AddRange(pairs.Where(p => !Same(p.From, p.To)).Select(p =>
                            new MtdCompareInfo(AuditOperation.load, new DisplayMsg("MtdCompareChanged", name, p.Param, p.From ?? "-", p.To ?? "-"))));
                    }
                }
            }
            return infos;
        }

        private static bool Same(object? a, object? b) =>
            ToNumber(a) is double x && ToNumber(b) is double y ? x == y : a?.ToString() == b?.ToString();
    }
}
