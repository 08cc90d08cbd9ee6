using System.Data;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Pelbenor.Components.Core.Extensions;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Chroma
{
    /// <summary>
    /// The chromatogram data of one user session: the packages selected for comparison, the plots of
    /// the package last shown, and the file operations on data packages.
    /// </summary>
    public interface IChromaService
    {
        /// <summary>
        /// The packages compared in the multi-file views and reports; the screens fill it.
        /// </summary>
        List<ChromDataPackage> SelectedDatas { get; }

        /// <summary>
        /// One plot per channel of the package given to UpdatePlotModels.
        /// </summary>
        List<PlotModel> PlotModels { get; }

        TableData GetMultiChromaReport(string ctrlName, int channelIndex);

        TableData GetSinglePeakReport(string ctrlName, int channelIndex, string peakName);

        ChromDataPackage? GetDataPackageFromPath(string path);

        ChromDataPackage? GetDataPackageFromDate(string? injectTime);

        void UpdatePlotModels(ChromDataPackage data);

        RespMsg SetChromDataAsDefault(ChromDataPackage data);

        RespMsg DeleteChromData(DataInfo info);

        IEnumerable<string> GetAllUnits();
    }

    /// <summary>
    /// IChromaService on the data packages under {root}/Data. Processing methods are stored as
    /// {root}/ProcessMethods/{name}.json (ChromDataPackage.SaveProcess format).
    /// </summary>
    public class PelbenorChroma : IChromaService
    {
        private static readonly PelbenorChroma _instance = new();

        public static PelbenorChroma GetInstance() => _instance;

        public List<ChromDataPackage> SelectedDatas { get; } = new();

        public List<PlotModel> PlotModels { get; } = new();

        /// <summary>
        /// The package folder of a raw path: slashes unified, no trailing slash, a path relative to
        /// the root (as in DataInfo.CalibSource) made absolute.
        /// </summary>
        public static string FormatDataPath(string rawPath)
        {
            var path = (rawPath ?? "").Replace('\\', '/').TrimEnd('/');
            var root = mConfig.GetRootPath().Replace('\\', '/');
            if (path != "" && !Directory.Exists(path) && !path.StartsWith(root) && Directory.Exists(root + "/" + path.TrimStart('/')))
                path = root + "/" + path.TrimStart('/');
            return path;
        }

        /// <summary>
        /// Saves the integration events and calibration of the package as the processing method procMtdName.
        /// </summary>
        public static void SaveData2ProcessMtd(string dataPath, string procMtdName)
        {
            var data = ChromDataPackage.Load(FormatDataPath(dataPath));
            if (data == null)
            {
                Log.Warn($"SaveData2ProcessMtd: no data package at {dataPath}");
                return;
            }
            data.SaveProcess(mConfig.GetRootPath() + "/ProcessMethods/" + procMtdName + ".json");
        }

        public ChromDataPackage? GetDataPackageFromPath(string path) => ChromDataPackage.Load(FormatDataPath(path));

        /// <summary>
        /// The package of the injection at that time ("yyyy-MM-dd HH:mm:ss"): the raw path stored in
        /// the history database, else the default data path of that time.
        /// </summary>
        public ChromDataPackage? GetDataPackageFromDate(string? injectTime)
        {
            if (string.IsNullOrEmpty(injectTime)) return null;
            var path = Sqliter.GetInstance().GetRawPathFromResultDate(injectTime);
            if (string.IsNullOrEmpty(path) && DateTime.TryParse(injectTime, out var time))
                path = DataDefiner.GetDataPath(time, "", "", "");
            path = FormatDataPath(path);
            return Directory.Exists(path) ? ChromDataPackage.Load(path) : null;
        }

        /// <summary>
        /// Makes the package's integration events and calibration the processing that new runs start with.
        /// </summary>
        public RespMsg SetChromDataAsDefault(ChromDataPackage data)
        {
            try
            {
                data.SaveProcess(ChromDataPackage.DefaultProcessPath);
                return new RespMsg(true, "SetDefaultSucceed", Path.GetFileNameWithoutExtension(data.ChromInfo.RawPath));
            }
            catch (Exception e)
            {
                Log.Error(e);
                return new RespMsg(false, "SetDefaultFailed", e.Message);
            }
        }

        /// <summary>
        /// Deletes the package folder after a backup copy, and drops it from the selection.
        /// </summary>
        public RespMsg DeleteChromData(DataInfo info)
        {
            var path = FormatDataPath(info.RawPath);
            var name = Path.GetFileNameWithoutExtension(path);
            if (!Directory.Exists(path)) return new RespMsg(false, "DataNotExist", name);
            try
            {
                Backups.Copy(path);
                Directory.Delete(path, true);
                SelectedDatas.RemoveAll(d => FormatDataPath(d.ChromInfo.RawPath) == path);
                return new RespMsg(true, "DeleteSucceed", name);
            }
            catch (Exception e)
            {
                Log.Error(e);
                return new RespMsg(false, "DeleteFailed", name);
            }
        }

        /// <summary>
        /// The concentration units configured on any channel.
        /// </summary>
        public IEnumerable<string> GetAllUnits() =>
            ProChromCfg.GetInstance().UsrCfg.Channels.SelectMany(c => c.Units.Select(u => u.Name)).Distinct().ToList();

        public void UpdatePlotModels(ChromDataPackage data)
        {
            PlotModels.Clear();
            if (data == null) return;
            for (int i = 0; i < data.Channels.Count; i++) PlotModels.Add(CreatePlotModel(data, i));
        }

        /// <summary>
        /// The chromatogram of one channel: the signal against minutes, each peak's baseline, and a
        /// label (name, else retention time) at its apex.
        /// </summary>
        internal static PlotModel CreatePlotModel(ChromDataPackage data, int channelIndex)
        {
            var chan = data.Channels[channelIndex];
            var model = new PlotModel { Title = chan.Info.Name };
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "min" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = chan.Info.YUnit, MaximumPadding = 0.15 });
            model.Series.Add(SignalSeries(chan));
            var baselines = new LineSeries { Color = OxyColors.Red, StrokeThickness = 1 };
            foreach (var peak in chan.Results.List)
            {
                baselines.Points.Add(new DataPoint(peak.startTime, peak.baseStart));
                baselines.Points.Add(new DataPoint(peak.endTime, peak.baseEnd));
                baselines.Points.Add(DataPoint.Undefined);
                model.Annotations.Add(new TextAnnotation
                {
                    Text = string.IsNullOrEmpty(peak.name) ? peak.apexTime.ToString("0.000") : peak.name,
                    TextPosition = new DataPoint(peak.apexTime, SignalAt(chan, peak.apexTime)),
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                    TextRotation = -90,
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    Stroke = OxyColors.Undefined,
                    FontSize = 10,
                });
            }
            model.Series.Add(baselines);
            return model;
        }

        internal static LineSeries SignalSeries(ChannelDataPackage chan)
        {
            var series = new LineSeries { StrokeThickness = 1 };
            var step = chan.Info.Interval / 60;
            for (int i = 0; i < chan.Signal.Length; i++) series.Points.Add(new DataPoint(i * step, chan.Signal[i]));
            return series;
        }

        private static double SignalAt(ChannelDataPackage chan, double minutes)
        {
            if (chan.Signal.Length == 0 || chan.Info.Interval <= 0) return 0;
            var index = (int)Math.Round(minutes * 60 / chan.Info.Interval);
            return chan.Signal[Math.Clamp(index, 0, chan.Signal.Length - 1)];
        }

        /// <summary>
        /// One row per compound found in the channel of the selected packages: mean RT and its RSD,
        /// the area in each package (empty where not found), area mean and RSD, concentration mean and RSD.
        /// </summary>
        public TableData GetMultiChromaReport(string ctrlName, int channelIndex)
        {
            var datas = SelectedDatas.ToList();
            return ReportTable(ctrlName, () =>
            {
                var rt = ((ResultColID)1).GetDescription(null, true);
                var area = ((ResultColID)2).GetDescription(null, true);
                var con = ((ResultColID)7).GetDescription(null, true);
                var cols = new List<TableColParam> { new(((ResultColID)0).GetDescription(null, true), typeof(string)), new(rt + "(min)", typeof(double)), new(rt + " RSD(%)", typeof(double)) };
                cols.AddRange(datas.Select((d, i) => new TableColParam($"{i + 1}:{DataName(d)}", typeof(double))));
                cols.AddRange(new TableColParam[] { new(area + " Mean", typeof(double)), new(area + " RSD(%)", typeof(double)),
                    new(con + " Mean", typeof(double)), new(con + " RSD(%)", typeof(double)), new("Guid", typeof(string)) { Visible = false } });
                return cols;
            }, items =>
            {
                var peaks = datas.Select(d => NamedPeaks(d, channelIndex)).ToList();
                var names = peaks.SelectMany(p => p).GroupBy(p => p.name).OrderBy(g => g.Average(p => p.apexTime)).Select(g => g.Key);
                foreach (var name in names)
                {
                    var found = peaks.Select(list => list.Find(p => p.name == name)).ToList();
                    var present = found.Where(p => p != null).Cast<PeakStruct>().ToList();
                    var row = items.NewRow();
                    row[0] = name;
                    row[1] = Math.Round(present.Average(p => p.apexTime), 4);
                    row[2] = Rsd(present.Select(p => p.apexTime));
                    for (int i = 0; i < found.Count; i++) row[3 + i] = found[i] == null ? DBNull.Value : Math.Round(found[i]!.area, 4);
                    var c = 3 + found.Count;
                    row[c] = Math.Round(present.Average(p => p.area), 4);
                    row[c + 1] = Rsd(present.Select(p => p.area));
                    row[c + 2] = Math.Round(present.Average(p => p.rawCon), 4);
                    row[c + 3] = Rsd(present.Select(p => p.rawCon));
                    row[c + 4] = name;
                    items.Rows.Add(row);
                }
            });
        }

        /// <summary>
        /// One compound across the selected packages: a row per package (empty where not found), then
        /// the rows "Mean" and "RSD(%)".
        /// </summary>
        public TableData GetSinglePeakReport(string ctrlName, int channelIndex, string peakName)
        {
            Func<PeakStruct, double>[] values = [p => p.apexTime, p => p.area, p => p.height, p => p.width, p => p.rawCon, p => p.normalCon];
            return ReportTable(ctrlName, () =>
            {
                var cols = new List<TableColParam> { new("Data", typeof(string)) };
                var ids = new[] { 1, 2, 5, 6, 7, 9 };
                var suffixes = new[] { "(min)", "", "", "", "", "(%)" };
                cols.AddRange(ids.Select((id, i) => new TableColParam(((ResultColID)id).GetDescription(null, true) + suffixes[i], typeof(double))));
                cols.Add(new TableColParam("Guid", typeof(string)) { Visible = false });
                return cols;
            }, items =>
            {
                var found = new List<PeakStruct>();
                foreach (var data in SelectedDatas.ToList())
                {
                    var peak = NamedPeaks(data, channelIndex).Find(p => p.name == peakName);
                    var row = items.NewRow();
                    row[0] = DataName(data);
                    for (int i = 0; i < values.Length; i++) row[1 + i] = peak == null ? DBNull.Value : Math.Round(values[i](peak), 4);
                    row["Guid"] = data.ChromInfo.RawPath;
                    items.Rows.Add(row);
                    if (peak != null) found.Add(peak);
                }
                if (found.Count > 0)
                {
                    var mean = items.NewRow();
                    var rsd = items.NewRow();
                    mean[0] = mean["Guid"] = "Mean";
                    rsd[0] = rsd["Guid"] = "RSD(%)";
                    for (int i = 0; i < values.Length; i++)
                    {
                        mean[1 + i] = Math.Round(found.Average(values[i]), 4);
                        rsd[1 + i] = Rsd(found.Select(values[i]));
                    }
                    items.Rows.Add(mean);
                    items.Rows.Add(rsd);
                }
            });
        }

        /// <summary>
        /// A read-only report table: the columns, laid out by the view configuration of ctrlName, and
        /// the rows fill adds; an error leaves Result false and its message in Info.
        /// </summary>
        private static TableData ReportTable(string ctrlName, Func<List<TableColParam>> columns, Action<DataTable> fill)
        {
            var table = new TableData();
            try
            {
                var cols = columns();
                cols.ForEach(c => c.Editable = false);
                ViewConfigs.GetInstance().UpdateTableColumnConfig(ctrlName, cols);
                table.ColParams = cols;
                cols.ForEach(c => table.Items.Columns.Add(c.Name, c.Type));
                fill(table.Items);
                table.Result = true;
            }
            catch (Exception e)
            {
                table.Info = e.Message;
                Log.Error(e);
            }
            return table;
        }

        /// <summary>
        /// The package's name: its folder name without ".data".
        /// </summary>
        internal static string DataName(ChromDataPackage data) => Path.GetFileNameWithoutExtension(data.ChromInfo.RawPath.TrimEnd('/', '\\')).Replace('.', '_');

        /// <summary>
        /// The identified, detected results of a channel (empty when the package has no such channel).
        /// </summary>
        internal static List<PeakStruct> NamedPeaks(ChromDataPackage data, int channelIndex) =>
            channelIndex >= 0 && channelIndex < data.Channels.Count
                ? data.Channels[channelIndex].Results.List.FindAll(p => !string.IsNullOrEmpty(p.name) && p.area > 0) : new();

        /// <summary>
        /// Relative standard deviation in percent, rounded; empty when it is undefined.
        /// </summary>
        internal static object Rsd(IEnumerable<double> values)
        {
            var rsd = ChromAlgorithm.GetRSD(values.ToList());
            return double.IsNaN(rsd) || double.IsInfinity(rsd) ? DBNull.Value : Math.Round(rsd, 4);
        }
    }
}
