using System.Globalization;
using PelteTor.Chroma.Models;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// The result history: loads injection tables and compound trends from the history database in
    /// the background (IsLoading is set meanwhile) and turns them into shown values.
    /// </summary>
    public class HistoryData
    {
        private static readonly Lazy<HistoryData> _instance = new(() => new HistoryData());
        private int _loading;
        private List<HistoryRecord> _datas = new();
        private List<HistoryPoint> _plot = new();

        public static HistoryData GetInstance() => _instance.Value;

        public bool IsLoading => Volatile.Read(ref _loading) > 0;

        /// <summary>
        /// Loads one page of injections; sample "" means all samples.
        /// </summary>
        public void BeginLoadData(string sample, DateTime begin, DateTime end, int pageIndex, int dataCount)
        {
            Load(() =>
            {
                var compounds = Sqliter.GetInstance().QueryCompounds(sample, begin, end);
                _datas = Sqliter.GetInstance().QueryRecords(sample, begin, end, pageIndex, dataCount, compounds);
            });
        }

        public List<HistoryRecord> GetDatas() => _datas;

        /// <summary>
        /// Writes the value named by paramName (a HistoryDataType description) into each result cell,
        /// with the given decimals and its unit in parentheses.
        /// </summary>
        public void Convert2ShowData(ref List<HistoryRecord> datas, string paramName, HistoryDataDecimal decimals)
        {
            var type = (paramName ?? "").ParseFromDesc<HistoryDataType>();
            var format = "F" + (int)decimals;
            foreach (var cell in datas.SelectMany(d => d.Cells).Where(c => c.HasResult))
            {
                var unit = type switch
                {
                    HistoryDataType.Concentration => cell.Unit,
                    HistoryDataType.NormalConcentration => "%",
                    HistoryDataType.RT => "min",
                    _ => "",
                };
                cell.Comment = cell.GetValue(type).ToString(format, CultureInfo.InvariantCulture) + (unit == "" ? "" : $"({unit})");
            }
        }

        /// <summary>
        /// Names of the compounds with results in the range.
        /// </summary>
        public IEnumerable<string> GetCompoundName(DateTime begin, DateTime end) => Sqliter.GetInstance().QueryCompounds("", begin, end);

        /// <summary>
        /// Loads a compound's results over the range; sample "" means all samples.
        /// </summary>
        public void BeginLoadPlot(string sample, string compoundName, DateTime begin, DateTime end)
        {
            Load(() => _plot = Sqliter.GetInstance().QueryPoints(sample, compoundName, begin, end));
        }

        public List<HistoryPoint> GetPlot() => _plot;

        /// <summary>
        /// Writes the value named by paramName into each point's Result.Comment as invariant text; a
        /// concentration is converted to unit when both units' factors are known (the compound's stored
        /// factor of unit, else the chroma settings' factor of unit).
        /// </summary>
        public void Convert2ShowPlot(ref List<HistoryPoint> list, string paramName, string unit)
        {
            var type = (paramName ?? "").ParseFromDesc<HistoryDataType>();
            foreach (var point in list)
            {
                var cell = point.Result;
                var value = cell.GetValue(type);
                if (type == HistoryDataType.Concentration && !string.IsNullOrEmpty(unit) && unit != cell.Unit && cell.UnitFactor > 0)
                {
                    var factor = Sqliter.GetInstance().GetUnitFactor(cell.Name, unit);
                    if (factor <= 0) factor = ProChromCfg.GetInstance().UsrCfg.Channels.SelectMany(c => c.Units).FirstOrDefault(u => u.Name == unit)?.defFactor ?? 0;
                    if (factor > 0) value = value * cell.UnitFactor / factor;
                }
                cell.Comment = value.ToString("R", CultureInfo.InvariantCulture);
            }
        }

        private void Load(Action query)
        {
            Interlocked.Increment(ref _loading);
            Task.Run(() =>
            {
                try
                {
                    query();
                }
                catch (Exception e)
                {
                    Logger.Log.Error(e);
                }
                finally
                {
                    Interlocked.Decrement(ref _loading);
                }
            });
        }
    }
}
