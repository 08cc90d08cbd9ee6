using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace PelteTor.DataDef
{
    /// <summary>
    /// Columns of the calibration table, in column order; the descriptions are the column names.
    /// </summary>
    public enum CalibColumnID
    {
        [LangDesc("Name", "名称")] PeakName,
        [LangDesc("RT", "保留时间")] RT,
        [LangDesc("Area", "峰面积")] Area,
        [LangDesc("Factor", "校正因子")] ConFactor,
        [LangDesc("Tailing", "拖尾因子")] Tailing,
        [LangDesc("Height", "峰高")] Height,
        [LangDesc("Width", "峰宽")] Width,
        [LangDesc("Window", "时间窗")] RTWindow,
        [LangDesc("Level", "级别")] Level,
        [LangDesc("Formula", "公式")] Formula,
        [LangDesc("Concentration", "浓度")] Concentration,
        [LangDesc("Unit", "单位")] UnitIndex,
        [LangDesc("UnitFactor", "单位系数")] UnitFactor,
        [LangDesc("R2", "相关系数")] R2,
        [LangDesc("Group", "组")] Group,
        [LangDesc("Weight", "权重")] CalibWeight,
        [LangDesc("Method", "校正方法")] MtdType,
        [LangDesc("ISTD", "内标物")] IsStd,
        [LangDesc("ISTDName", "参比内标")] StdCpd,
        [Description("Guid")] Guid,
    }

    /// <summary>
    /// Columns of the result table, in column order; the descriptions begin the column names.
    /// </summary>
    public enum ResultColID
    {
        [LangDesc("Name", "名称")] PeakName,
        [LangDesc("RT", "保留时间")] RT,
        [LangDesc("Area", "峰面积")] Area,
        [LangDesc("Factor", "校正因子")] ConFactor,
        [LangDesc("Tailing", "拖尾因子")] Tailing,
        [LangDesc("Height", "峰高")] Height,
        [LangDesc("Width", "峰宽")] Width,
        [LangDesc("Concentration", "浓度")] Concentration,
        [LangDesc("Unit", "单位")] Unit,
        [LangDesc("Normalized", "归一化浓度")] NormalCon,
        [LangDesc("Resolution", "分离度")] Resolution,
        [LangDesc("Plates", "理论塔板数")] Plates,
        [LangDesc("SNR", "信噪比")] SNR,
        [LangDesc("Group", "组")] Group,
        [LangDesc("K", "容量因子")] K,
    }

    /// <summary>
    /// Curve fitted over a compound's levels, concentration as a function of area; None uses the
    /// level-1 response factor. The value is the polynomial degree.
    /// </summary>
    public enum CalibCurveType
    {
        [LangDesc("Response factor", "响应因子")] None,
        [LangDesc("Linear", "线性")] Linear,
        [LangDesc("Quadratic", "二次")] Quadratic,
        [LangDesc("Cubic", "三次")] Cubic,
    }

    /// <summary>
    /// How a curve treats the origin.
    /// </summary>
    public enum CalibCurveZero
    {
        [LangDesc("Ignore origin", "忽略原点")] None,
        [LangDesc("Include origin", "包含原点")] Include,
        [LangDesc("Force through origin", "强制过原点")] Force,
    }

    public enum CalibMtdType
    {
        [LangDesc("External standard", "外标法")] ExtStd,
        [LangDesc("Internal standard", "内标法")] IntStd,
    }

    /// <summary>
    /// The quantity that normalisation divides by its total.
    /// </summary>
    public enum CalibNormalType
    {
        [LangDesc("Concentration", "浓度")] Concentration,
        [LangDesc("Area", "面积")] Area,
        [LangDesc("Height", "峰高")] Height,
    }

    /// <summary>
    /// How unidentified peaks are quantified: not at all, with the response of the reference
    /// compound (CpdName), with that of the closest identified peak, or with a fixed factor.
    /// </summary>
    public enum UnknownCpdCalibType
    {
        Disabled,
        AreaNormal,
        Closet,
        Factor,
    }

    /// <summary>
    /// Axes of the calibration plot: Retention puts the area on the X axis, Index the concentration.
    /// </summary>
    public enum XAxisType
    {
        [LangDesc("X: area", "X轴：峰面积")] Retention,
        [LangDesc("X: concentration", "X轴：浓度")] Index,
    }

    /// <summary>
    /// A detected peak (result) or a calibration level. Times in minutes, area in YUnit·s, height
    /// in YUnit, rawCon in the peak's unit (unitFactor: size of that unit in the base unit).
    /// </summary>
    public class PeakStruct
    {
        public string name { get; set; } = "";
        public double apexTime { get; set; }
        public double area { get; set; }
        public double height { get; set; }
        /// <summary>Width at half height (min).</summary>
        public double width { get; set; }
        public double tailingFactor { get; set; }
        /// <summary>Response factor, concentration per area.</summary>
        public double conFactor { get; set; }
        [JsonIgnore]
        public string ConFactorE => conFactor.ToString("E", CultureInfo.InvariantCulture);
        /// <summary>Identification window (± min) of a calibration entry; 0 takes the default.</summary>
        public double RToffset { get; set; }
        public int level { get; set; } = 1;
        public string formula { get; set; } = "";
        public double rawCon { get; set; }
        public string unit { get; set; } = "";
        public double unitFactor { get; set; } = 1;
        public string group { get; set; } = "";
        public int calibWeight { get; set; } = 1;
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();
        public double normalCon { get; set; }
        public double resolution { get; set; }
        public double Neff { get; set; }
        public double NeffMeter { get; set; }
        public double SNR { get; set; }
        public double K { get; set; }
        /// <summary>Peak start and end (min) and the baseline there, for drawing.</summary>
        public double startTime { get; set; }
        public double endTime { get; set; }
        public double baseStart { get; set; }
        public double baseEnd { get; set; }

        /// <summary>
        /// A copy with its own Guid.
        /// </summary>
        public PeakStruct Clone()
        {
            var copy = (PeakStruct)MemberwiseClone();
            copy.Guid = System.Guid.NewGuid().ToString();
            return copy;
        }
    }

    /// <summary>
    /// Key of a result row.
    /// </summary>
    public class ResultLite
    {
        public string Guid { get; set; } = "";
    }

    /// <summary>
    /// One integration event: Name is an IntegEventID name, Value its text (invariant), Type the
    /// value's System.Type name; Time 0 sets the initial value, a later time changes it from then on.
    /// </summary>
    public class IntegEvent
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
        public string Type { get; set; } = "";
        public double Time { get; set; }
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    }

    /// <summary>
    /// An electronic signature of a data package.
    /// </summary>
    public class ESignature
    {
        public string Level { get; set; } = "";
        public string LevelName { get; set; } = "";
        public string Date { get; set; } = "";
        public string Meaning { get; set; } = "";
        public string SignedBy { get; set; } = "";
        public string Comment { get; set; } = "";
    }

    /// <summary>
    /// The calibration of one channel: the compound levels, one curve per compound and the
    /// quantitation settings.
    /// </summary>
    public class IntegCalibs
    {
        public List<PeakStruct> List { get; set; } = new();
        public List<CalibCurve> Curve { get; set; } = new();
        public CalibNormalCfg CalibNormalCfg { get; set; } = new();
        public SampleCoefCfg SampleCoefCfg { get; set; } = new();
        public UnknownCpdCfg UnkownCpdCfg { get; set; } = new();
    }

    /// <summary>
    /// The calibration curve of one compound: Coefs a0..a3 of concentration = Σ ak·x^k, x the area
    /// (or, with an internal standard, both relative to the standard).
    /// </summary>
    public class CalibCurve
    {
        public string Name { get; set; } = "";
        public CalibCurveType Type { get; set; } = CalibCurveType.Linear;
        public CalibCurveZero Zero { get; set; } = CalibCurveZero.Include;
        public double R2 { get; set; } = 1;
        public CalibMtdType MtdType { get; set; }
        /// <summary>The compound is an internal standard.</summary>
        public bool IsStd { get; set; }
        /// <summary>The internal standard the compound is quantified against.</summary>
        public string StdCpd { get; set; } = "";
        public double[] Coefs { get; set; } = new double[4];
    }

    /// <summary>
    /// Normalisation: normalCon = value / total × PercentFormula (an arithmetic expression), per
    /// channel or over all channels.
    /// </summary>
    public class CalibNormalCfg
    {
        public bool Enable { get; set; }
        public bool SingleChannel { get; set; } = true;
        public string PercentFormula { get; set; } = "100";
        public CalibNormalType NormalType { get; set; }
    }

    /// <summary>
    /// Sample coefficients (concentrations × Weight × DilutionRatio / Volume) and the amounts
    /// (rawCon) of the internal standards added to the sample.
    /// </summary>
    public class SampleCoefCfg
    {
        public List<PeakStruct> IntStds { get; set; } = new();
        public double Volume { get; set; } = 1;
        public double Weight { get; set; } = 1;
        public double DilutionRatio { get; set; } = 1;
    }

    public class UnknownCpdCfg
    {
        public UnknownCpdCalibType CalibType { get; set; }
        public string CpdName { get; set; } = "";
        public double Factor { get; set; }
    }

    /// <summary>
    /// Calibration curves of a calibration table.
    /// </summary>
    public interface IChromaAlgorithm
    {
        void CalcCalibCurve(string compoundName);

        void RefreshCalibCurvePlot(OxyPlot.PlotModel model, string cpdName, bool xAxisArea, bool showFormula);

        void SetIntegCalibTable(ref IntegCalibs calibs);
    }

    /// <summary>
    /// The header of a data package (info.json); RawPath is the package folder.
    /// </summary>
    public class DataInfo
    {
        public List<ChannelInfo> List { get; set; } = new();
        public string CalibSource { get; set; } = "";
        public string RawPath { get; set; } = "";
        public string? Sample { get; set; }
        public DateTime Time { get; set; }
        public string Operator { get; set; } = "";
        public string Method { get; set; } = "";
        public List<ESignature>? ESignatures { get; set; } = new();
    }

    /// <summary>
    /// One channel of a data package: detector name, signal unit, sampling interval (s) and the
    /// length (m) of its column.
    /// </summary>
    public class ChannelInfo
    {
        public string Name { get; set; } = "";
        public string YUnit { get; set; } = "";
        public double Interval { get; set; }
        public double ColumnLength { get; set; }
    }
}
