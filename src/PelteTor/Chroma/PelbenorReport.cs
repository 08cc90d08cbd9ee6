using System.Globalization;
using System.Net;
using System.Text;
using OxyPlot;
using OxyPlot.Axes;
using Pelbenor.Components.Core;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Chroma
{
    /// <summary>
    /// Writes the print report of a data package (and of the packages compared with it) as one
    /// self-contained HTML file, with the sections and columns chosen on the report-settings screen
    /// ({root}/UsrCfg/ViewReportSet.xml; without that file every section is printed). Texts come
    /// from the locale section "PelteTor.Chroma.PelbenorReport".
    /// </summary>
    public class PelbenorReport
    {
        private static readonly PelbenorReport _instance = new();

        /// <summary>
        /// The report prepared by InitReport on this thread (callers prepare and export on one thread).
        /// </summary>
        [ThreadStatic]
        private static (ChromDataPackage Data, List<ChromDataPackage> Selected, int Channel)? _job;

        public static PelbenorReport GetInstance() => _instance;

        public void InitReport(ChromDataPackage data, List<ChromDataPackage> selected, int channelIndex) =>
            _job = (data, selected?.ToList() ?? new(), channelIndex);

        /// <summary>
        /// Writes the report prepared on this thread to fileName; format "HTML5" only. Returns the
        /// path, or "" on failure.
        /// </summary>
        public string Export(string fileName, string format)
        {
            if (_job is not { } job || !format.Equals("HTML5", StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"PelbenorReport: nothing to export as {format}");
                return "";
            }
            try
            {
                var view = mConfig.XmlRead<ViewState>(mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml");
                File.WriteAllText(fileName, new Writer(job.Data, job.Selected, job.Channel, view).Build());
                return fileName;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return "";
            }
        }

        private sealed class Writer(ChromDataPackage data, List<ChromDataPackage> selected, int channel, ViewState? view)
        {
            private readonly StringBuilder _html = new();
            private int _svgs;
            private readonly PelteTorLocalizer _texts = new(typeof(PelbenorReport));
            private readonly PelteTorLocalizer _items = new(typeof(DataStruct));
            private readonly LanguageDef _lang = CultureInfo.CurrentUICulture.ToLanguageDef();
            private readonly int _decimals = view?.BindList.Find(i => i.ctrlname == "comboDecimal")?.mString is { Length: > 0 } d ? AConvert.ToInt32(d) : 4;

            private ViewItem? Item(string name) => view?.BindList.Find(i => i.ctrlname == name);

            /// <summary>
            /// A switch: on when no settings were saved; off when saved settings lack it.
            /// </summary>
            private bool On(string name) => view == null || Item(name) is { } item && (item.type == "mBool" ? item.mBool : AConvert.ToBoolean(item.mString ?? ""));

            private double Number(string name, double missing) => Item(name) is { } item
                ? (item.type == "mDouble" ? item.mDouble : AConvert.ToDouble(item.mString ?? "")) is var v && v > 0 ? v : missing : missing;

            private string T(string key) => WebUtility.HtmlEncode(_texts[key]);

            private string Format(double value) => Math.Round(value, _decimals).ToString("F" + _decimals, CultureInfo.InvariantCulture);

            public string Build()
            {
                var landscape = Item("radioDirection")?.mString == "1";
                var margins = new[] { "numPageTop", "numPageRight", "numPageBottom", "numPageLeft" }.Select(n => Number(n, 15).ToString(CultureInfo.InvariantCulture) + "mm");
                _html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(WebUtility.HtmlEncode(DataName(data))).Append("</title><style>")
                    .Append($"@page{{size:A4 {(landscape ? "landscape" : "portrait")};margin:{string.Join(' ', margins)}}}")
                    .Append("body{font-family:sans-serif;font-size:12px;margin:8px}h1{font-size:18px;text-align:center}h2{font-size:14px;border-bottom:1px solid #333}")
                    .Append($"section{{margin-bottom:{Number("numBlockMargin", 5).ToString(CultureInfo.InvariantCulture)}mm}}")
                    .Append("table{border-collapse:collapse;width:100%;margin:4px 0}th,td{border:1px solid #999;padding:2px 4px;text-align:left}th{background:#eee}caption{text-align:left;font-weight:bold}")
                    .Append($".header{{height:{Number("numHeaderHeight", 10).ToString(CultureInfo.InvariantCulture)}mm}}.footer{{height:{Number("numFooterHeight", 10).ToString(CultureInfo.InvariantCulture)}mm}}")
                    .Append(".header,.footer{display:flex;justify-content:space-between;color:#555}.end{text-align:center}</style></head><body>");
                if (On("checkHeader")) _html.Append($"<div class=\"header\"><span>{Text("textCorpName")}</span><span>{(On("checkDateTime") ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : "")}</span></div>");
                if (On("checkTitle")) _html.Append($"<h1>{(Text("textTitle") is { Length: > 0 } title ? title : T("Report"))}</h1>");
                var channels = Item("radioSignal")?.mString == "1" ? [Math.Clamp(channel, 0, Math.Max(data.Channels.Count - 1, 0))] : Enumerable.Range(0, data.Channels.Count).ToArray();
                channels = channels.Where(i => i < data.Channels.Count).ToArray();
                Info();
                if (On("checkMethod")) Method(channels);
                if (On("checkPlot")) Section("Chromatogram", () =>
                {
                    var size = On("radioPlotSetSize") && view != null ? (Number("textPlotWidth", 180), Number("textPlotHeight", 80)) : (landscape ? 260.0 : 180.0, 80.0);
                    foreach (var i in channels) Svg(PelbenorChroma.CreatePlotModel(data, i), size);
                });
                if (On("checkResult")) Section("Result", () => channels.ToList().ForEach(Results));
                if (On("checkCalib") || On("checkCurve")) Section("Calibration", () => channels.ToList().ForEach(Calibration));
                if (selected.Count > 1) Multi(landscape);
                if (On("checkEnd")) _html.Append($"<p class=\"end\">{T("End of report")}</p>");
                if (On("checkFooter")) _html.Append($"<div class=\"footer\"><span>{(On("checkPageNum") ? Text("textCorpName") : "")}</span><span>{WebUtility.HtmlEncode(DataName(data))}</span></div>");
                return _html.Append("</body></html>").ToString();
            }

            private string Text(string name) => WebUtility.HtmlEncode(Item(name)?.mString ?? "");

            private void Section(string title, Action body)
            {
                _html.Append("<section>");
                if (On("checkBlockTitle")) _html.Append($"<h2>{T(title)}</h2>");
                body();
                _html.Append("</section>");
            }

            /// <summary>
            /// A table; nothing when it has no rows.
            /// </summary>
            private void Table(IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows, string caption = "")
            {
                var list = rows.ToList();
                if (list.Count == 0) return;
                _html.Append("<table>").Append(caption == "" ? "" : $"<caption>{WebUtility.HtmlEncode(caption)}</caption>").Append("<tr>")
                    .AppendJoin("", header.Select(h => $"<th>{WebUtility.HtmlEncode(h)}</th>")).Append("</tr>");
                foreach (var row in list) _html.Append("<tr>").AppendJoin("", row.Select(c => $"<td>{WebUtility.HtmlEncode(c)}</td>")).Append("</tr>");
                _html.Append("</table>");
            }

            /// <summary>
            /// The columns whose switch is on, with their cells.
            /// </summary>
            private void Table<TRow>(string caption, IEnumerable<TRow> rows, params (string Switch, string Header, Func<TRow, string> Cell)[] columns)
            {
                var shown = columns.Where(c => On(c.Switch)).ToList();
                if (shown.Count > 0) Table(shown.Select(c => c.Header), rows.Select(r => shown.Select(c => c.Cell(r))), caption);
            }

            private void Svg(PlotModel model, (double Width, double Height) mm)
            {
                var svg = SvgExporter.ExportToString(model, mm.Width * 96 / 25.4, mm.Height * 96 / 25.4, false);
                // Clip-path ids must be unique within the page.
                svg = svg[svg.IndexOf("<svg", StringComparison.Ordinal)..].Replace("\"clipPath", $"\"svg{++_svgs}clip").Replace("#clipPath", $"#svg{_svgs}clip");
                _html.Append("<div>").Append(svg).Append("</div>");
            }

            private void Info()
            {
                var info = data.ChromInfo;
                var rows = new List<(string Switch, string Key, string Value)>
                {
                    ("checkDataPath", "Data path", info.RawPath.Replace(mConfig.GetRootPath(), "").TrimStart('/', '\\')),
                    ("checkSampleName", "Sample", info.Sample ?? ""),
                    ("checkInjectTime", "Injection time", info.Time.ToString("yyyy-MM-dd HH:mm:ss")),
                    ("checkOperator", "Operator", info.Operator),
                    ("checkMtdName", "Method", info.Method),
                };
                var shown = rows.Where(r => On(r.Switch)).ToList();
                var signatures = On("checkSign") ? info.ESignatures ?? new() : new();
                if (shown.Count == 0 && signatures.Count == 0) return;
                Section("Information", () =>
                {
                    if (shown.Count > 0) Table([_texts["Item"], _texts["Value"]], shown.Select(r => new[] { _texts[r.Key], r.Value }));
                    if (signatures.Count > 0)
                        Table(new[] { "Signed by", "Level", "Meaning", "Date", "Comment" }.Select(k => _texts[k]),
                            signatures.Select(s => new[] { s.SignedBy, s.LevelName, s.Meaning, s.Date, s.Comment }));
                });
            }

            private void Method(int[] channels)
            {
                Section("Method", () =>
                {
                    _html.Append($"<p>{T("Method")}: {WebUtility.HtmlEncode(data.RunMtd.Name is { Length: > 0 } name ? name : data.ChromInfo.Method)}</p>");
                    if (On("checkInstrParam"))
                        Table([_texts["Item"], _texts["Time"], _texts["Parameters"]], data.RunMtd.List.Select(v => new[]
                            { _items[v.Name], v.Time == 0 ? "" : Format(v.Time), string.Join("; ", v.Params.Select(p => $"{_items[p.Name]}={Convert.ToString(p.Value, CultureInfo.InvariantCulture)}")) }));
                    if (On("checkIntegEvent"))
                        foreach (var i in channels)
                            Table([_texts["Time"], _texts["Event"], _texts["Value"]],
                                data.Channels[i].Events.List.OrderBy(e => e.Time).Select(e => new[] { Format(e.Time), Enum.TryParse<IntegEventID>(e.Name, out var id) ? id.GetDescription(_lang) : e.Name, e.Value }), data.ChromInfo.List[i].Name);
                });
            }

            private string Col(ResultColID id, string suffix = "") => id.GetDescription(_lang) + suffix;

            private void Results(int index)
            {
                var chan = data.Channels[index];
                var peaks = chan.Results.List.Where(p => p.level <= 1
                    && (p.name != "" || On("checkShowUnknown")) && (p.area > 0 || On("checkShowUnCalib")) && !(On("checkHideZeroCpd") && p.rawCon == 0)).ToList();
                var plates = ProChromCfg.GetInstance().UsrCfg.ResultCfg.NeffPerMeter;
                Table(chan.Info.Name, peaks,
                    ("checkResultChannel", _texts["Channel"], _ => chan.Info.Name),
                    ("checkResultCompound", Col(ResultColID.PeakName), p => p.name),
                    ("checkResultRT", Col(ResultColID.RT, "(min)"), p => Format(p.apexTime)),
                    ("checkResultArea", Col(ResultColID.Area, $"({chan.Info.YUnit}*s)"), p => Format(p.area)),
                    ("checkResultHeight", Col(ResultColID.Height, $"({chan.Info.YUnit})"), p => Format(p.height)),
                    ("checkResultRawCon", Col(ResultColID.Concentration), p => $"{Format(p.rawCon)} {p.unit}"),
                    ("checkResultNormalCon", Col(ResultColID.NormalCon, "(%)"), p => Format(p.normalCon)),
                    ("checkResolution", Col(ResultColID.Resolution), p => Format(p.resolution)),
                    ("checkNeff", Col(ResultColID.Plates), p => Format(plates ? p.NeffMeter : p.Neff)),
                    ("checkSNR", Col(ResultColID.SNR), p => Format(p.SNR)));
                if (On("checkShowGroup"))
                    Table([Col(ResultColID.Group), Col(ResultColID.Concentration)],
                        peaks.Where(p => p.group != "").GroupBy(p => p.group).Select(g => new[] { g.Key, Format(g.Sum(p => p.rawCon)) }), chan.Info.Name);
            }

            private void Calibration(int index)
            {
                var chan = data.Channels[index];
                var calibs = chan.Calibs;
                if (On("checkCalib"))
                    Table(chan.Info.Name, calibs.List.OrderBy(p => p.name).ThenBy(p => p.level),
                        ("checkCalibCompound", CalibColumnID.PeakName.GetDescription(_lang), p => p.name),
                        ("checkCalibRT", CalibColumnID.RT.GetDescription(_lang), p => Format(p.apexTime)),
                        ("checkCalibArea", CalibColumnID.Area.GetDescription(_lang), p => Format(p.area)),
                        ("checkCalibHeight", CalibColumnID.Height.GetDescription(_lang), p => Format(p.height)),
                        ("checkCalibRawCon", CalibColumnID.Concentration.GetDescription(_lang), p => $"{Format(p.rawCon)} {p.unit}"),
                        ("checkCalibLevel", CalibColumnID.Level.GetDescription(_lang), p => p.level.ToString()));
                if (!On("checkCurve")) return;
                Table(chan.Info.Name, calibs.Curve,
                    ("checkCurveName", CalibColumnID.PeakName.GetDescription(_lang), c => c.Name),
                    ("checkCurveType", _texts["Curve type"], c => c.Type.GetDescription(_lang)),
                    ("checkCurveZero", _texts["Origin"], c => c.Zero.GetDescription(_lang)),
                    ("check", CalibColumnID.R2.GetDescription(_lang), c => Format(c.R2)),
                    ("checkCurveFormula", CalibColumnID.Formula.GetDescription(_lang), c => calibs.List.Find(p => p.name == c.Name)?.formula ?? ""));
                if (!On("checkCurvePlot")) return;
                foreach (var curve in calibs.Curve.ToList())
                {
                    var model = new PlotModel { Title = curve.Name };
                    chan.Algorithm.RefreshCalibCurvePlot(model, curve.Name, ProChromCfg.GetInstance().UsrCfg.XAxisArea, On("checkCurveFormula"));
                    Svg(model, (Number("textCurveWidth", 80), Number("textCurveHeight", 60)));
                }
            }

            /// <summary>
            /// The compared packages: their chromatograms overlaid and the statistics of each compound.
            /// </summary>
            private void Multi(bool landscape)
            {
                var indexes = On("checkMultChannel") ? Enumerable.Range(0, data.Channels.Count) : [channel];
                if (On("checkMultPlot")) Section("Overlay", () =>
                {
                    var size = On("radioMultPlotSetSize") && view != null ? (Number("textMultPlotWidth", 180), Number("textMultPlotHeight", 80)) : (landscape ? 260.0 : 180.0, 80.0);
                    foreach (var i in indexes)
                    {
                        var model = new PlotModel { Title = data.ChromInfo.List.ElementAtOrDefault(i)?.Name, IsLegendVisible = true };
                        model.Legends.Add(new OxyPlot.Legends.Legend { LegendPosition = OxyPlot.Legends.LegendPosition.RightTop });
                        model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "min" });
                        model.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
                        foreach (var other in selected.Where(d => i < d.Channels.Count))
                        {
                            var series = PelbenorChroma.SignalSeries(other.Channels[i]);
                            series.Title = DataName(other);
                            model.Series.Add(series);
                        }
                        Svg(model, size);
                    }
                });
                if (On("checkMultChrom")) Section("Statistics", () =>
                {
                    foreach (var i in indexes)
                    {
                        var peaks = selected.Select(d => PelbenorChroma.NamedPeaks(d, i)).ToList();
                        var groups = peaks.SelectMany(p => p).GroupBy(p => p.name).OrderBy(g => g.Average(p => p.apexTime)).ToList();
                        string Stat(IGrouping<string, PeakStruct> g, Func<PeakStruct, double> value) =>
                            $"{Format(g.Average(value))} ({(PelbenorChroma.Rsd(g.Select(value)) is double rsd ? Format(rsd) : "-")}%)";
                        var curves = i < data.Channels.Count ? data.Channels[i].Calibs.Curve : new();
                        Table(data.ChromInfo.List.ElementAtOrDefault(i)?.Name ?? "", groups,
                            ("checkMultChrom", Col(ResultColID.PeakName), g => g.Key),
                            ("checkMultNum", "n", g => $"{g.Count()}/{selected.Count}"),
                            ("checkMultRT", Col(ResultColID.RT, "(min) RSD"), g => Stat(g, p => p.apexTime)),
                            ("checkMultArea", Col(ResultColID.Area, " RSD"), g => Stat(g, p => p.area)),
                            ("checkMultHeight", Col(ResultColID.Height, " RSD"), g => Stat(g, p => p.height)),
                            ("checkMultRawCon", Col(ResultColID.Concentration, " RSD"), g => Stat(g, p => p.rawCon)),
                            ("checkMultR2", CalibColumnID.R2.GetDescription(_lang), g => curves.Find(c => c.Name == g.Key) is { } c ? Format(c.R2) : ""));
                    }
                });
            }

            private static string DataName(ChromDataPackage package) => Path.GetFileNameWithoutExtension(package.ChromInfo.RawPath.TrimEnd('/', '\\'));
        }
    }
}
