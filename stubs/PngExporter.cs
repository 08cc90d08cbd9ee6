// Stand-in for the OxyPlot.ImageSharp package's PngExporter: hands on to OxyPlot.SkiaSharp's
// exporter (text shaping off, so HarfBuzz's native library is not needed).
namespace OxyPlot.ImageSharp;

/// <summary>
/// Writes a plot model to a PNG file.
/// </summary>
public static class PngExporter
{
    /// <summary>
    /// Exports the model at width x height device-independent pixels; resolution is the DPI (96 = 1:1).
    /// </summary>
    public static void Export(IPlotModel model, string fileName, int width, int height, double resolution)
    {
        using var stream = File.Create(fileName);
        new OxyPlot.SkiaSharp.PngExporter { Width = width, Height = height, Dpi = (float)resolution, UseTextShaping = false }.Export(model, stream);
    }
}
