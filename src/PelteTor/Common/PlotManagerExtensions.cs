/*
 * Writes a plot to a temporary file in the Report folder under the root path, in the chosen
 * format. It then streams that file to the browser through the download service and deletes it.
 * SVG and PNG output comes from OxyPlot exporters. CSV and TXT output comes from the caller's
 * writer or, by default, a column dump of the line series. CreateFileStream opens the written file
 * and rejects an empty one.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.ImageSharp;
using OxyPlot.Series;
using System.Text;

namespace PelteTor.Common
{
    public static class PlotManagerExtensions
    {
        /// <summary>
        /// 导出图表并下载（支持.svg、.png、.csv和.txt格式）
        /// </summary>
        public static async Task ExportPlot(this PlotModel? m, string prefix, PlotExportFormat format, BootstrapBlazor.Components.DownloadService d, Action<StreamWriter>? CSVWriter = null)
        {
            string rootPath = mConfig.GetRootPath();
            // The file name is the prefix plus the enum name of the format; for example, prefix
            // "curve" with png gives Report/curve.png.
            string plotPath = rootPath + $"/Report/{prefix}.{format.ToString()}";
            Directory.CreateDirectory(rootPath + "/Report");
            // A null model returns after the folder has been created, so nothing is written or
            // downloaded.
            if (m == null)
            {
                return;
            }
            // A model that reports no positive size is exported at 800 by 400.
            double PlotWidth = m.Width > 0 ? m.Width : 800;
            double PlotHeight = m.Height > 0 ? m.Height : 400;
            // The white background is set on the model itself, so it remains after the export.
            m.Background = OxyColors.White;
            switch (format)
            {
                case PlotExportFormat.svg:
                    using (var stream = File.Create(plotPath))
                    {
                        var exporter = new OxyPlot.SvgExporter
                        {
                            Width = PlotWidth,
                            Height = PlotHeight
                        };
                        exporter.Export(m, stream);
                    }
                    break;
                case PlotExportFormat.png:
                    PngExporter.Export(m, plotPath,
                          Convert.ToInt32(PlotWidth), Convert.ToInt32(PlotHeight), 96);
                    break;
                case PlotExportFormat.csv:
                case PlotExportFormat.txt:
                    using (var writer = new StreamWriter(plotPath, false, Encoding.UTF8))
                    {
                        if (CSVWriter != null)
                        {
                            CSVWriter(writer);
                        }
                        else
                        {
                            // Rows follow the points of the first series. Each row holds X and Y,
                            // followed by the Y at the same index of every later LineSeries that
                            // has that many points. For example, with (1,2),(2,4) and a second
                            // series holding only y=5, the rows are "1.00000,2.00000,5.00000" and
                            // "2.00000,4.00000".
                            if (m.Series.Count > 0 && m.Series[0] is LineSeries ls)
                            {
                                for (int i = 0; i < ls.Points.Count; i++)
                                {
                                    string oneLine = $"{ls.Points[i].X.ToString("0.00000")},{ls.Points[i].Y.ToString("0.00000")}";
                                    for (int j = 1; j < m.Series.Count; j++)
                                    {
                                        LineSeries? ls2 = m.Series[j] as LineSeries;
                                        if (ls2 != null && ls2.Points.Count > i)
                                        {
                                            oneLine += $",{ls2.Points[i].Y.ToString("0.00000")}";
                                        }
                                    }
                                    writer.WriteLine(oneLine);
                                }
                            }
                            else
                            {
                                writer.WriteLine("[PlotManager]: 当前图表类型未实现自定义导出逻辑");
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
            // The using block closes the read stream before the file is deleted below.
            using (Stream fileStream = await CreateFileStream(plotPath))
            {
                await d.DownloadFromStreamAsync($"{prefix}.{format.ToString()}", fileStream);
            }
            // Deleted once the stream has closed the file, as Windows allows no other way.
            File.Delete(plotPath);

        }

        /// <summary>
        /// Opens the file synchronously and wraps the stream in a completed task. An empty file is
        /// disposed and raises InvalidOperationException, so the caller never downloads a
        /// zero-length export.
        /// </summary>
        internal static Task<Stream> CreateFileStream(string path)
        {
            var stream = File.OpenRead(path);
            // 添加流验证逻辑
            if (stream.Length == 0)
            {
                stream.Dispose();
                throw new InvalidOperationException("文件内容为空");
            }
            return Task.FromResult<Stream>(stream);
        }
    }
}
