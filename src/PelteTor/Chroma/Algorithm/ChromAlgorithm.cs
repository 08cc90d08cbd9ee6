/*
 * Turns a sampled signal into peaks, and peaks into named, quantified results. Integrate is static
 * and keeps no state: it expands the timed integration events into per-point settings, smooths the
 * signal, finds peaks from its slope and measures each one. The instance methods work on one
 * shared calibration table, set through SetIntegCalibTable before any other call. Curves are
 * fitted from the compounds' calibration levels and stored back on that table, and Calibrate uses
 * them to name and quantify a result list in place. Normalize then works across channels on the
 * finished results.
 */
using System.Data;
using System.Globalization;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using PelteTor.Common;

namespace PelteTor.Chroma.Algorithm
{
    /// <summary>
    /// Integration events: expected peak width at half height (min), slope sensitivity (multiple
    /// of the slope noise), minimum area and height, integration off, dead time (min).
    /// </summary>
    public enum IntegEventID
    {
        [LangDesc("Peak width", "峰宽")] PeakWidth,
        [LangDesc("Slope sensitivity", "斜率灵敏度")] Threshold,
        [LangDesc("Minimum area", "最小峰面积")] MinArea,
        [LangDesc("Minimum height", "最小峰高")] MinHeight,
        [LangDesc("Integration off", "关闭积分")] IntegrationOff,
        [LangDesc("Dead time", "死时间")] DeadTime,
    }

    /// <summary>
    /// An integration event kind; Changeable ones may also be set at a later time.
    /// </summary>
    public record IntegEventDefine(IntegEventID ID, bool Changeable, string DefaultValue, Type ValueType);

    /// <summary>
    /// Peak detection and integration of a signal, and the calibration of a channel: curves
    /// fitted by weighted least squares, identification by retention window, quantitation
    /// (external or internal standard, unknown peaks, sample coefficients) and normalisation.
    /// </summary>
    public class ChromAlgorithm : IChromaAlgorithm
    {
        /// <summary>
        /// Half-width (min) of the identification window of a compound without its own.
        /// </summary>
        private const double DefaultWindow = 0.1;

        private IntegCalibs _calibs = new();

        /// <summary>
        /// Integrate parses these defaults as text, so each must read as a number or as True/False.
        /// </summary>
        public static IList<IntegEventDefine> EventDefines { get; } = new List<IntegEventDefine>
        {
            new(IntegEventID.PeakWidth, true, "0.02", typeof(double)),
            new(IntegEventID.Threshold, true, "5", typeof(double)),
            new(IntegEventID.MinArea, false, "0", typeof(double)),
            new(IntegEventID.MinHeight, false, "0", typeof(double)),
            new(IntegEventID.IntegrationOff, true, "False", typeof(bool)),
            new(IntegEventID.DeadTime, false, "0", typeof(double)),
        }.AsReadOnly();

        /// <summary>
        /// One time-0 event per kind, with its default value.
        /// </summary>
        public static IEnumerable<IntegEvent> DefaultEvents() =>
            EventDefines.Select(d => new IntegEvent { Name = d.ID.ToString(), Value = d.DefaultValue, Type = d.ValueType.ToString() });

        /// <summary>
        /// Relative standard deviation in percent; NaN for fewer than two values or a zero mean.
        /// </summary>
        public static double GetRSD(List<double> values)
        {
            // Uses the sample standard deviation (n − 1): values 9, 10 and 11 give mean 10, sd 1
            // and 10 %.
            if (values.Count < 2) return double.NaN;
            var mean = values.Average();
            var sd = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));
            return mean == 0 ? double.NaN : sd / Math.Abs(mean) * 100;
        }

        #region Integration

        /// <summary>
        /// Finds the peaks of a signal (one value every interval seconds): moving-average smoothing
        /// over a third of the peak width, start where the slope exceeds the sensitivity times the
        /// slope noise, end where it falls back, fused peaks split at the valley (drop line) under a
        /// common baseline.
        /// </summary>
        public static List<PeakStruct> Integrate(double[] y, double interval, List<IntegEvent> events, double columnLength)
        {
            var peaks = new List<PeakStruct>();
            int n = y.Length;
            if (n < 5 || interval <= 0) return peaks;
            // Converts a point index to minutes, since interval is in seconds: index 600 at 0.5 s
            // is 5 min.
            double Minutes(double index) => index * interval / 60;

            // Expands one event kind into a value per point: each point takes the latest event at
            // or before its time, else the default. For example, with PeakWidth events 0.02 at 0
            // min and 0.05 at 5 min and an interval of 0.5 s, points 0–599 get 0.02 and point 600
            // onward gets 0.05.
            double[] Param(IntegEventID id)
            {
                var steps = events.Where(e => e.Name == id.ToString()).OrderBy(e => e.Time).ToList();
                var defaultValue = EventDefines.First(d => d.ID == id).DefaultValue;
                var values = new double[n];
                for (int i = 0, k = -1; i < n; i++)
                {
                    while (k + 1 < steps.Count && steps[k + 1].Time <= Minutes(i)) k++;
                    var text = k >= 0 ? steps[k].Value : defaultValue;
                    // Booleans become 1 or 0, so IntegrationOff fits the same array as the
                    // numbers.
                    values[i] = bool.TryParse(text, out var flag) ? (flag ? 1 : 0) : text.ToDouble();
                }
                return values;
            }
            var width = Param(IntegEventID.PeakWidth);
            var sensitivity = Param(IntegEventID.Threshold);
            var minArea = Param(IntegEventID.MinArea);
            var minHeight = Param(IntegEventID.MinHeight);
            var off = Param(IntegEventID.IntegrationOff);
            // Dead time is read only once, at the first point.
            var deadTime = Param(IntegEventID.DeadTime)[0];
            // Peak width in points, at least 2: 0.5 min at 1 s is 30 points.
            int WidthPoints(int i) => Math.Max(2, (int)(width[i] * 60 / interval));

            // Prefix sums let each smoothing window be averaged in constant time.
            var sum = new double[n + 1];
            for (int i = 0; i < n; i++) sum[i + 1] = sum[i] + y[i];
            var s = new double[n];
            var d = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The half-window is a sixth of the peak width, so the centred window spans about
                // a third of it (30 points give h = 5, an 11-point window). Windows are cut short
                // at both ends.
                int h = Math.Max(1, WidthPoints(i) / 6), a = Math.Max(0, i - h), b = Math.Min(n - 1, i + h);
                s[i] = (sum[b + 1] - sum[a]) / (b - a + 1);
            }
            for (int i = 0; i < n; i++)
            {
                int h = Math.Max(1, WidthPoints(i) / 6), a = Math.Max(0, i - h), b = Math.Min(n - 1, i + h);
                // Slope per second of the smoothed signal over the same window, taken as a centred
                // difference.
                d[i] = (s[b] - s[a]) / ((b - a) * interval);
            }
            // Takes the upper middle element for an even count; callers always pass at least four
            // values.
            static double Median(IEnumerable<double> values)
            {
                var sorted = values.OrderBy(v => v).ToArray();
                return sorted[sorted.Length / 2];
            }
            // Robust slope noise: 1.4826 times the median absolute slope, the usual scale from a
            // median absolute value to the standard deviation of normal noise.
            var slopeNoise = 1.4826 * Median(d.Select(Math.Abs));
            // A flat signal gives zero noise and so a zero threshold that any rise would cross; a
            // tiny positive value based on the signal's range takes its place.
            if (slopeNoise <= 0) slopeNoise = (s.Max() - s.Min()) / (n * interval) * 1e-3 + 1e-12;
            // Baseline noise for SNR is taken from point-to-point differences; dividing by √2
            // undoes the doubled variance of subtracting two independent noisy points.
            var noise = 1.4826 * Median(Enumerable.Range(1, n - 1).Select(i => Math.Abs(y[i] - y[i - 1]))) / Math.Sqrt(2);
            double Threshold(int i) => sensitivity[i] * slopeNoise;

            // last is the end of the previous peak group, which a new start never crosses.
            int last = 0;
            for (int i = 1; i < n - 1; i++)
            {
                // A peak begins where the slope first rises above its threshold outside
                // integration-off stretches.
                if (off[i] > 0 || d[i] <= Threshold(i)) continue;
                // From there it walks back while the slope is still positive, to find where the
                // rise began. It goes at most one peak width, and never past last or into an off
                // stretch.
                int start = i;
                while (start > last && i - start < WidthPoints(i) && d[start - 1] > 0 && off[start - 1] == 0) start--;
                // bounds holds the start, any valleys between fused peaks, and the end.
                var bounds = new List<int> { start };
                bool falling = false;
                // The peak is rising until the slope drops below minus the threshold, and falling
                // after that. Leaving this loop ends the peak group, as does an off stretch or the
                // last point.
                for (i++; i < n - 1 && off[i] == 0; i++)
                {
                    if (!falling)
                    {
                        falling = d[i] < -Threshold(i);
                        continue;
                    }
                    if (d[i] < -Threshold(i)) continue;
                    // The steep fall has flattened, so the flat run is skipped through j to see
                    // what follows.
                    int j = i;
                    while (j < n - 1 && off[j] == 0 && Math.Abs(d[j]) <= Threshold(j)) j++;
                    // A steep fall again after the flat run is a shoulder, still part of the same
                    // peak.
                    if (off[j] == 0 && d[j] < -Threshold(j))
                    {
                        i = j;
                        continue;
                    }
                    // A steep rise within one peak width is a fused peak: it is split at the
                    // lowest smoothed point of the run, and its rise is then tracked.
                    if (off[j] == 0 && d[j] > Threshold(j) && j - i < WidthPoints(i))
                    {
                        int valley = i;
                        for (int k = i; k <= j; k++) if (s[k] < s[valley]) valley = k;
                        bounds.Add(valley);
                        falling = false;
                        i = j;
                        continue;
                    }
                    // Anything else ends the group: a long flat run, a late rise or an off
                    // stretch.
                    break;
                }
                // The tail is extended by up to one more peak width while the slope stays
                // negative.
                int end = Math.Min(i, n - 1);
                while (end < n - 1 && end - i < WidthPoints(i) && d[end] < 0 && off[end + 1] == 0) end++;
                bounds.Add(end);

                int first = bounds[0], final = bounds[^1];
                // One straight baseline on the smoothed signal runs from the group's start to its
                // end and is shared by all its peaks, giving drop lines at the valleys; Max keeps
                // the divisor non-zero.
                double Base(int k) => s[first] + (s[final] - s[first]) * (k - first) / Math.Max(1, final - first);
                double Above(int k) => s[k] - Base(k);
                for (int p = 0; p + 1 < bounds.Count; p++)
                {
                    int a = bounds[p], b = bounds[p + 1];
                    // Segments less than two points wide have no apex to measure.
                    if (b - a < 2) continue;
                    int apex = a;
                    for (int k = a; k <= b; k++) if (Above(k) > Above(apex)) apex = k;
                    double delta = 0, height = Above(apex);
                    if (apex > 0 && apex < n - 1)
                    {
                        // A parabola through the apex and its neighbours refines time and height:
                        // above-baseline values 8, 10 and 6 give curvature −6, a delta of −1/6
                        // point and a height of 10.083.
                        double ym = Above(apex - 1), yp = Above(apex + 1), curvature = ym - 2 * height + yp;
                        // A flat or upward top keeps delta at 0, and the shift is clamped to half
                        // a point.
                        if (curvature < 0) delta = Math.Clamp(0.5 * (ym - yp) / curvature, -0.5, 0.5);
                        height -= 0.25 * (ym - yp) * delta;
                    }
                    double area = 0;
                    // Trapezoids of the raw signal above the baseline, in signal × seconds.
                    for (int k = a; k < b; k++) area += (y[k] - Base(k) + y[k + 1] - Base(k + 1)) / 2 * interval;
                    // The area and height limits used are those in force at the apex.
                    if (height <= 0 || area <= 0 || area < minArea[apex] || height < minHeight[apex]) continue;

                    (double Left, double Right) Cross(double fraction)
                    {
                        // Finds the time on each side where the above-baseline curve falls to the
                        // given fraction of the height, interpolating linearly between points;
                        // where it never gets that low, the segment edge is used.
                        double level = fraction * height, left = Minutes(a), right = Minutes(b);
                        for (int k = apex; k > a; k--)
                            if (Above(k - 1) <= level) { left = Minutes(k - 1 + (level - Above(k - 1)) / (Above(k) - Above(k - 1))); break; }
                        for (int k = apex; k < b; k++)
                            if (Above(k + 1) <= level) { right = Minutes(k + (Above(k) - level) / (Above(k) - Above(k + 1))); break; }
                        return (left, right);
                    }
                    // Retention minus dead time, but only when the dead time is set and earlier
                    // than the apex.
                    double apexTime = Minutes(apex + delta), adjusted = deadTime > 0 && deadTime < apexTime ? apexTime - deadTime : apexTime;
                    var (half, foot) = (Cross(0.5), Cross(0.05));
                    // Plates come from the half-height width on the adjusted time: 5 min and 0.1
                    // min give 5.54 × 50² = 13850.
                    double peakWidth = half.Right - half.Left, plates = peakWidth > 0 ? 5.54 * Math.Pow(adjusted / peakWidth, 2) : 0;
                    // Tailing is the width at 5 % height over twice its front part. K is the
                    // retention factor, and NeffMeter is plates per unit of columnLength.
                    peaks.Add(new PeakStruct
                    {
                        apexTime = apexTime,
                        area = area,
                        height = height,
                        width = peakWidth,
                        tailingFactor = apexTime > foot.Left ? (foot.Right - foot.Left) / (2 * (apexTime - foot.Left)) : 0,
                        Neff = plates,
                        NeffMeter = columnLength > 0 ? plates / columnLength : 0,
                        K = deadTime > 0 ? (apexTime - deadTime) / deadTime : 0,
                        SNR = noise > 0 ? height / noise : 0,
                        startTime = Minutes(a),
                        endTime = Minutes(b),
                        baseStart = Base(a),
                        baseEnd = Base(b),
                    });
                }
                // Scanning resumes after the group's end, and no later start reaches back before
                // it.
                last = i = end;
            }
            for (int p = 1; p < peaks.Count; p++)
            {
                var widths = peaks[p].width + peaks[p - 1].width;
                // Resolution uses half-height widths: apexes at 5.0 and 5.3 min with widths of 0.1
                // each give 1.18 × 0.3 / 0.2 = 1.77. The first peak is not set here.
                peaks[p].resolution = widths > 0 ? 1.18 * (peaks[p].apexTime - peaks[p - 1].apexTime) / widths : 0;
            }
            return peaks;
        }

        #endregion

        #region Calibration curves

        /// <summary>
        /// Stores the table that every later curve and quantitation call reads and changes.
        /// </summary>
        public void SetIntegCalibTable(ref IntegCalibs calibs) => _calibs = calibs;

        public void SetCalibCurve(string compoundName, CalibCurveZero zero)
        {
            // A compound without levels has no curve, so nothing changes; otherwise the curve is
            // refitted at once.
            if (Curve(compoundName) is not { } curve) return;
            curve.Zero = zero;
            CalcCalibCurve(compoundName);
        }

        public void SetCalibCurve(string compoundName, CalibCurveType type)
        {
            if (Curve(compoundName) is not { } curve) return;
            curve.Type = type;
            CalcCalibCurve(compoundName);
        }

        /// <summary>
        /// Iterates a copy because each refit may add or remove curves.
        /// </summary>
        public void SetCalibCurveAll(CalibCurveZero zero) => _calibs.Curve.ToList().ForEach(c => SetCalibCurve(c.Name, zero));

        public void SetCalibCurveAll(CalibCurveType type) => _calibs.Curve.ToList().ForEach(c => SetCalibCurve(c.Name, type));

        /// <summary>
        /// Fits the compound's curve over its levels (creating the curve if needed, removing it if
        /// the compound has no level left), sets R², the formula and the factor of every level.
        /// </summary>
        public void CalcCalibCurve(string compoundName)
        {
            var levels = Levels(compoundName);
            // With no level left the curve is dropped, so none lingers for a compound that has
            // gone.
            if (levels.Count == 0)
            {
                _calibs.Curve.RemoveAll(c => c.Name == compoundName);
                return;
            }
            var curve = Curve(compoundName)!;
            var points = Points(curve);
            var coefs = new double[4];
            // None keeps a single factor through the origin: the lowest level's stored factor, or
            // its concentration over area when that factor is zero.
            if (curve.Type == CalibCurveType.None)
            {
                coefs[1] = levels[0].conFactor;
                if (coefs[1] == 0 && points.Count > 0 && points[0].X != 0) coefs[1] = points[0].Y / points[0].X;
            }
            else
            {
                var fit = points.ToList();
                // Include adds the origin as one more weighted point; Force drops the constant
                // term instead.
                if (curve.Zero == CalibCurveZero.Include) fit.Add((0, 0, 1));
                bool intercept = curve.Zero != CalibCurveZero.Force;
                // The type's numeric value is the degree, capped so there are never more unknowns
                // than points: two points with a constant allow only a line.
                int degree = Math.Min((int)curve.Type, fit.Count - (intercept ? 1 : 0));
                // One point with a constant gives degree 0, which then becomes a line through the
                // origin.
                if (degree < 1) (degree, intercept) = (1, false);
                // Without points (every level lacking its standard), all coefficients stay zero.
                if (fit.Count > 0) coefs = Fit(fit, degree, intercept);
            }
            curve.Coefs = coefs;
            // R² is weighted and measured on the real levels only, never on the added origin; with
            // no spread in Y it is 1.
            double weights = points.Sum(p => p.W), mean = weights > 0 ? points.Sum(p => p.W * p.Y) / weights : 0;
            double total = points.Sum(p => p.W * Math.Pow(p.Y - mean, 2)), residual = points.Sum(p => p.W * Math.Pow(p.Y - Eval(coefs, p.X), 2));
            curve.R2 = total > 0 ? 1 - residual / total : 1;
            var formula = Formula(coefs);
            foreach (var level in levels)
            {
                level.formula = formula;
                // Every level stores the linear coefficient as its factor.
                level.conFactor = coefs[1];
            }
        }

        /// <summary>
        /// Draws the compound's levels and fitted curve (area on X when xAxisArea), with the formula
        /// and R² as an annotation when asked.
        /// </summary>
        public void RefreshCalibCurvePlot(PlotModel model, string cpdName, bool xAxisArea, bool showFormula)
        {
            model.Series.Clear();
            model.Annotations.Clear();
            // Fitting first creates the curve if the compound has levels; a compound without
            // levels draws nothing.
            if (_calibs.Curve.Find(c => c.Name == cpdName) == null) CalcCalibCurve(cpdName);
            if (_calibs.Curve.Find(c => c.Name == cpdName) is not { } curve) return;
            // Swaps the axes unless xAxisArea is set, so the same (area, concentration) points
            // serve both layouts.
            DataPoint At(double x, double y) => xAxisArea ? new DataPoint(x, y) : new DataPoint(y, x);
            var points = Points(curve);
            var max = points.Count > 0 ? points.Max(p => p.X) * 1.1 : 0;
            if (max <= 0) max = 1;
            var line = new LineSeries { Title = cpdName };
            // Takes 51 samples of the curve, from 0 to 10 % past the largest area (or to 1 when
            // there is none).
            for (int i = 0; i <= 50; i++) line.Points.Add(At(max * i / 50, Eval(curve.Coefs, max * i / 50)));
            var levels = new ScatterSeries { MarkerType = MarkerType.Circle, MarkerSize = 4 };
            levels.Points.AddRange(points.Select(p => At(p.X, p.Y)).Select(p => new ScatterPoint(p.X, p.Y)));
            model.Series.Add(line);
            model.Series.Add(levels);
            if (showFormula)
            {
                // Placed top-left, at the lowest X and highest Y among the curve and level points.
                model.Annotations.Add(new TextAnnotation
                {
                    Text = $"{Formula(curve.Coefs)}\nR² = {curve.R2.ToString("F4", CultureInfo.InvariantCulture)}",
                    TextPosition = new DataPoint(line.Points.Min(p => p.X), line.Points.Concat(levels.Points.Select(p => new DataPoint(p.X, p.Y))).Max(p => p.Y)),
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                });
            }
        }

        private List<PeakStruct> Levels(string name) => _calibs.List.Where(p => p.name == name).OrderBy(p => p.level).ToList();

        /// <summary>
        /// The compound's curve, created with the defaults if the compound has levels but no curve.
        /// </summary>
        private CalibCurve? Curve(string name)
        {
            var curve = _calibs.Curve.Find(c => c.Name == name);
            // An empty name never gets a curve, and neither does a compound with no levels.
            if (curve == null && !string.IsNullOrEmpty(name) && _calibs.List.Any(p => p.name == name)) _calibs.Curve.Add(curve = new CalibCurve { Name = name });
            return curve;
        }

        /// <summary>
        /// Counts as an internal standard only when the standard is another compound that has
        /// levels; otherwise the curve is used as an external one.
        /// </summary>
        private bool UsesStd(CalibCurve curve) => curve.MtdType == CalibMtdType.IntStd && curve.StdCpd != curve.Name && _calibs.List.Any(p => p.name == curve.StdCpd);

        /// <summary>
        /// (area, concentration, weight) of each level; against an internal standard both are taken
        /// relative to the standard's level of the same number.
        /// </summary>
        private List<(double X, double Y, double W)> Points(CalibCurve curve)
        {
            var std = UsesStd(curve) ? Levels(curve.StdCpd) : new();
            var points = new List<(double X, double Y, double W)>();
            foreach (var level in Levels(curve.Name))
            {
                double x = level.area, y = level.rawCon;
                if (std.Count > 0)
                {
                    // Levels whose standard level is missing or not positive are left out. Area
                    // 200 and concentration 4 against a standard level of 100 and 2 give the point
                    // (2, 2).
                    if (std.Find(l => l.level == level.level) is not { area: > 0, rawCon: > 0 } reference) continue;
                    (x, y) = (x / reference.area, y / reference.rawCon);
                }
                // A weight of zero or less counts as 1.
                points.Add((x, y, level.calibWeight > 0 ? level.calibWeight : 1));
            }
            return points;
        }

        /// <summary>
        /// Weighted least-squares polynomial (normal equations on x scaled to [-1, 1]).
        /// </summary>
        private static double[] Fit(List<(double X, double Y, double W)> points, int degree, bool intercept)
        {
            // Without a constant, the unknowns are the coefficients of x¹ to x^degree; m is their
            // count.
            int low = intercept ? 0 : 1, m = degree - low + 1;
            // Scaling by the largest |x| keeps the powers of x near 1, so sums of high powers do
            // not dwarf the others.
            double scale = points.Max(p => Math.Abs(p.X));
            if (scale == 0) scale = 1;
            var a = new double[m, m + 1];
            foreach (var (x, y, w) in points)
            {
                for (int r = 0; r < m; r++)
                {
                    // Normal equations: row r, column c sums w·x^(r+c) over the used powers, and
                    // the last column sums w·x^r·y.
                    for (int c = 0; c < m; c++) a[r, c] += w * Math.Pow(x / scale, r + c + 2 * low);
                    a[r, m] += w * Math.Pow(x / scale, r + low) * y;
                }
            }
            // Gauss–Jordan elimination with partial pivoting; a near-zero pivot column is skipped,
            // and its coefficient ends up as 0.
            for (int col = 0; col < m; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < m; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                for (int c = 0; c <= m; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
                if (Math.Abs(a[col, col]) < 1e-12) continue;
                for (int r = 0; r < m; r++)
                {
                    if (r == col) continue;
                    var factor = a[r, col] / a[col, col];
                    for (int c = col; c <= m; c++) a[r, c] -= factor * a[col, c];
                }
            }
            var coefs = new double[4];
            // Undoes the scaling: a coefficient on (x/scale)^k becomes one on x^k after dividing
            // by scale^k.
            for (int r = 0; r < m; r++) coefs[r + low] = Math.Abs(a[r, r]) < 1e-12 ? 0 : a[r, m] / a[r, r] / Math.Pow(scale, r + low);
            return coefs;
        }

        /// <summary>
        /// Horner form of c0 + c1·x + c2·x² + c3·x³.
        /// </summary>
        private static double Eval(double[] coefs, double x) => ((coefs[3] * x + coefs[2]) * x + coefs[1]) * x + coefs[0];

        private static string Formula(double[] coefs)
        {
            // Starts at the highest non-zero power but never below x, and leaves out a zero
            // constant: [0.5, 2, 0, 0] gives "y = 2x + 0.5" and [-1, 3, 0, 0] gives "y = 3x - 1".
            int top = Math.Max(1, Array.FindLastIndex(coefs, c => c != 0));
            var text = "y =";
            for (int k = top; k >= 0; k--)
            {
                if (k == 0 && coefs[0] == 0) break;
                text += (coefs[k] < 0 ? " - " : k == top ? " " : " + ") + Math.Abs(coefs[k]).ToString("G5", CultureInfo.InvariantCulture)
                    + (k switch { 0 => "", 1 => "x", 2 => "x²", _ => "x³" });
            }
            return text;
        }

        #endregion

        #region Quantitation

        /// <summary>
        /// Refits every curve, keeps the internal-standard list in step with the curves, names the
        /// results by retention window (the largest peak in the window; compounds not found are
        /// added with area 0) and computes their concentrations.
        /// </summary>
        public void Calibrate(List<PeakStruct> results)
        {
            // Curves without any level go first, then every named compound is refitted.
            _calibs.Curve.RemoveAll(c => !_calibs.List.Any(p => p.name == c.Name));
            foreach (var name in _calibs.List.Select(p => p.name).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList()) CalcCalibCurve(name);
            var stds = _calibs.SampleCoefCfg.IntStds;
            // The internal-standard list keeps only compounds whose curve is a standard, and gains
            // the lowest level of each standard not yet listed.
            stds.RemoveAll(s => _calibs.Curve.Find(c => c.Name == s.name)?.IsStd != true);
            foreach (var curve in _calibs.Curve.Where(c => c.IsStd && !stds.Any(s => s.name == c.Name)).ToList()) stds.Add(Levels(curve.Name)[0].Clone());

            // Zero-area peaks are dropped and the rest are reset, so a repeated call starts over.
            results.RemoveAll(r => r.area <= 0);
            foreach (var r in results)
            {
                (r.name, r.unit, r.formula, r.group) = ("", "", "", "");
                (r.rawCon, r.normalCon, r.conFactor, r.unitFactor, r.RToffset) = (0, 0, 0, 1, 0);
            }
            // Each compound is represented by its lowest level, whose time and window are the ones
            // used.
            var compounds = _calibs.List.Where(p => !string.IsNullOrEmpty(p.name)).GroupBy(p => p.name).Select(g => g.OrderBy(p => p.level).First());
            foreach (var compound in compounds.OrderBy(p => p.apexTime))
            {
                var window = compound.RToffset > 0 ? compound.RToffset : DefaultWindow;
                // Takes the largest still unnamed peak within ±window (0.1 min by default), so a
                // peak assigned to an earlier compound is not taken again.
                var found = results.Where(r => r.name == "" && r.area > 0 && Math.Abs(r.apexTime - compound.apexTime) <= window).MaxBy(r => r.area);
                // A compound that is not found is added with area 0 at its expected time, so it
                // still appears in the results.
                if (found == null) results.Add(found = new PeakStruct { apexTime = compound.apexTime });
                (found.name, found.unit, found.unitFactor, found.group, found.formula, found.RToffset) =
                    (compound.name, compound.unit, compound.unitFactor, compound.group, compound.formula, compound.RToffset);
            }
            results.Sort((a, b) => a.apexTime.CompareTo(b.apexTime));

            // Known amount of a standard: its internal-standard entry, else its lowest level, else
            // 0.
            double StdAmount(string name) => stds.Find(s => s.name == name)?.rawCon ?? Levels(name).FirstOrDefault()?.rawCon ?? 0;
            foreach (var r in results.Where(r => r.name != "" && r.area > 0))
            {
                var curve = Curve(r.name)!;
                // Standards take their known amount, external curves use the area, and internal
                // ones use the area ratio to the found standard times its amount. Without a found
                // standard the concentration stays 0.
                if (curve.IsStd) r.rawCon = StdAmount(r.name);
                else if (!UsesStd(curve)) r.rawCon = Eval(curve.Coefs, r.area);
                else if (results.Find(s => s.name == curve.StdCpd && s.area > 0) is { } std) r.rawCon = Eval(curve.Coefs, r.area / std.area) * StdAmount(std.name);
                r.conFactor = r.rawCon / r.area;
            }

            var cfg = _calibs.UnkownCpdCfg;
            var named = results.Where(r => r.name != "" && r.area > 0 && r.rawCon > 0).ToList();
            // Reference peak for unknowns: the quantified result of cfg.CpdName, else its first
            // calibration level that has an area.
            var reference = named.Find(r => r.name == cfg.CpdName) ?? Levels(cfg.CpdName).FirstOrDefault(p => p.area > 0);
            foreach (var r in results.Where(r => r.name == ""))
            {
                // Closet borrows the factor of the nearest quantified peak by time (or the
                // reference), AreaNormal uses the reference's, and Factor uses cfg.Factor; any
                // other type leaves 0.
                var like = cfg.CalibType switch
                {
                    UnknownCpdCalibType.Closet => named.MinBy(p => Math.Abs(p.apexTime - r.apexTime)) ?? reference,
                    UnknownCpdCalibType.AreaNormal => reference,
                    _ => null,
                };
                r.conFactor = cfg.CalibType == UnknownCpdCalibType.Factor ? cfg.Factor : like != null ? like.rawCon / like.area : 0;
                (r.unit, r.unitFactor) = like != null ? (like.unit, like.unitFactor) : ("", 1);
                r.rawCon = r.area * r.conFactor;
            }

            var coef = _calibs.SampleCoefCfg;
            static double Positive(double v) => v > 0 ? v : 1;
            // Weight × dilution ÷ volume, with non-positive entries taken as 1: weight 2, dilution
            // 10 and volume 0 give 20.
            var sampleFactor = Positive(coef.Weight) * Positive(coef.DilutionRatio) / Positive(coef.Volume);
            // Applied to every result, unknowns included, except the standards, whose known
            // amounts are left as they are.
            foreach (var r in results.Where(r => _calibs.Curve.Find(c => c.Name == r.name)?.IsStd != true)) r.rawCon *= sampleFactor;
        }

        /// <summary>
        /// normalCon of every result: its concentration (in the base unit), area or height over the
        /// total of its channel (SingleChannel) or of all channels, times the percent formula; 0
        /// when disabled.
        /// </summary>
        public static void Normalize(IEnumerable<ChannelDataPackage> channels, CalibNormalCfg cfg)
        {
            // SingleChannel makes one group per channel; otherwise all results form one group.
            var groups = cfg.SingleChannel ? channels.Select(c => c.Results.List).ToList() : [channels.SelectMany(c => c.Results.List).ToList()];
            double percent = 100;
            try
            {
                // The percent formula is evaluated as a DataTable expression, e.g. "100-5" gives
                // 95.
                percent = AConvert.ToDouble(new DataTable().Compute(cfg.PercentFormula, null));
            }
            catch (Exception)
            {
                // Empty or invalid formula: 100 %.
            }
            // Concentration is brought to the base unit by unitFactor, taken as 1 when not
            // positive.
            double Value(PeakStruct p) => cfg.NormalType switch
            {
                CalibNormalType.Area => p.area,
                CalibNormalType.Height => p.height,
                _ => p.rawCon * (p.unitFactor > 0 ? p.unitFactor : 1),
            };
            foreach (var peaks in groups)
            {
                var total = peaks.Sum(Value);
                // Concentrations of 2 and 6 in one group give 25 and 75 at 100 %.
                foreach (var p in peaks) p.normalCon = cfg.Enable && total > 0 ? Value(p) / total * percent : 0;
            }
        }

        #endregion
    }
}
