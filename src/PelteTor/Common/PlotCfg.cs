namespace PelteTor.Common
{
    /// <summary>
    /// Settings of the real-time chromatogram plot: axis spans (minutes, signal units), the Y offset
    /// as a fraction of the range, and the peak, noise and drift overlays.
    /// </summary>
    public class PlotCfg
    {
        public double XRange { get; set; } = 30;

        public double YRange { get; set; } = 500;

        public string YUnit { get; set; } = "";

        public double YOffset { get; set; } = 0.1;

        public bool ShowPeak { get; set; } = true;

        public string? PeakAreaColor { get; set; } = "#404E9A06";

        public bool ShowNoise { get; set; }

        public double NoiseRange { get; set; } = 1;

        public bool ShowDrift { get; set; }

        public double DriftRange { get; set; } = 30;
    }
}
