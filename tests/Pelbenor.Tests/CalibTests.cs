/*
 * Covers calibration from end to end. Package builds a one-channel chromatogram with known peaks.
 * The tests then either drive the correction, calibration-config and result components through
 * bUnit or call the chroma service, ChromAlgorithm and Calibrate directly. Each checks the stored
 * calibration rows, curve coefficients or result amounts against hand-worked numbers. Every test
 * gives its package its own file name under TestRoot.Path/Data/CalibTests. The culture and
 * ChromPluginManager are shared by the whole process, so tests that change them restore them in
 * finally.
 */
using System.Globalization;
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Pelbenor.Components.Core;
using PelteTor.Chroma;
using PelteTor.Chroma.Algorithm;
using PelteTor.DataDef;

namespace Pelbenor.Tests;

public class CalibTests
{
    /// <summary>
    /// A one-channel package with Gaussian peaks at 2, 4 and 6 min whose heights grow with scale,
    /// and a fixed peak at 7.5 min.
    /// </summary>
    private static ChromDataPackage Package(string name, int scale)
    {
        // At 0.1 s per sample (t = i × 0.1 / 60 in minutes), the 6000 samples span 10 minutes, so
        // the last peak at 7.5 min lies well inside the trace.
        var signal = new double[6000];
        for (int i = 0; i < signal.Length; i++)
        {
            double t = i * 0.1 / 60;
            // Gaussian of height h centred at c minutes with a standard deviation of 0.03 min,
            // about 18 samples, so the four peaks stay far apart.
            double Peak(double c, double h) => h * Math.Exp(-Math.Pow(t - c, 2) / (2 * 0.03 * 0.03));
            // Only the first three heights grow with scale, so scale 2 or 3 doubles or triples the
            // peaks at 2, 4 and 6 min; the (i % 7) × 0.01 ripple adds 0 to 0.06 to the baseline.
            signal[i] = Peak(2, 100 * scale) + Peak(4, 50 * scale) + Peak(6, 80 * scale) + Peak(7.5, 30) + (i % 7) * 0.01;
        }
        // Results already exist after Create: the tests read Results.List straight away and expect
        // four integrated peaks.
        return ChromDataPackage.Create($"{TestRoot.Path}/Data/CalibTests/{name}.data", name, "M1", "op", DateTime.Now, new(), [("FID1", "mV", 0.1, signal)]);
    }

    private static PelbenorTestContext Context(out IChromaService chroma)
    {
        var ctx = new PelbenorTestContext();
        // The grids render as tables (not cards) only on a wide screen.
        ctx.JSInterop.SetupModule(_ => true).Setup<BreakPoint>("getResponsive", _ => true).SetResult(BreakPoint.ExtraExtraLarge);
        chroma = ctx.Services.GetRequiredService<IChromaService>();
        return ctx;
    }

    /// <summary>
    /// Takes the first toolbar button whose markup contains the icon class; First throws and fails
    /// the test if none matches.
    /// </summary>
    private static AngleSharp.Dom.IElement Button<T>(IRenderedComponent<T> cut, string icon) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll(".table-toolbar button").First(b => b.InnerHtml.Contains(icon));

    /// <summary>
    /// Writes by position, casting the CalibColumnID value to int, so the enum value must equal the
    /// column's index in the table.
    /// </summary>
    private static void SetCell(TableData table, int row, CalibColumnID column, object value) => table.Items.Rows[row][(int)column] = value;

    /// <summary>
    /// Ticks the row of the grid and confirms the grid's Delete.
    /// </summary>
    private static void DeleteRow<T>(IRenderedComponent<T> cut, string grid, int row) where T : Microsoft.AspNetCore.Components.IComponent
    {
        // The row index counts rendered tbody rows, not stored calibration entries; the two differ
        // when a compound has several levels.
        cut.FindAll($"{grid} tbody tr")[row].QuerySelector(".form-check-input")!.Click();
        // WaitForAssertion retries the lookup and click until the confirm button has rendered
        // after the tick, or until it times out.
        cut.WaitForAssertion(() => cut.Find($"{grid} .table-toolbar .popover-confirm-buttons .btn-danger").Click());
    }

    [Fact]
    public void CorrectionTable_FromResults_EditUnitAndApply_RecalculatesResults()
    {
        // English captions are needed because the literal column name "Unit" is passed to
        // UpdateCalibTable below.
        CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
        var data = Package("table", 1);
        var chan = data.Channels[0];
        using var ctx = Context(out var chroma);
        var cut = ctx.Render<PelbenorCorrection>(p => p.Add(x => x.DataSource, chan).Add(x => x.ChromaService, chroma));

        // Import takes the package's four integrated peaks (2, 4, 6 and 7.5 min) into the
        // calibration, named "1" to "4" in order.
        Button(cut, "fa-file-import").Click();
        Assert.Equal(["1", "2", "3", "4"], chan.Calibs.List.Select(p => p.name));
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll(".correction tbody tr").Count));

        var table = chroma.GetCalibTable(chan, "PelbenorCorrection");
        SetCell(table, 0, CalibColumnID.PeakName, "A");
        SetCell(table, 0, CalibColumnID.Concentration, 10d);
        // Applying here stores amount 10 for A in the default unit, so the unit edit below has an
        // amount to convert.
        chroma.ApplyCalibTable(chan, table, "PelbenorCorrection");
        SetCell(table, 0, CalibColumnID.UnitIndex, "ppbV");
        // The cell edit is processed for the row with this Guid; a unit change rescales that row's
        // amount by the factors of the old and new units.
        chroma.UpdateCalibTable(chan, table, chan.Calibs.List[0].Guid, "PelbenorCorrection", DataProcessType.CellUpdate, "Unit");
        chroma.ApplyCalibTable(chan, table, "PelbenorCorrection");
        // ReApply recalculates the results from the applied calibration; .Result blocks until the
        // task ends, and it must return true.
        Assert.True(PelbenorChromaExtensions.ReApply(data, -1).Result);

        // 10 ppmV is 10000 ppbV; the package is saved with its results.
        var result = ChromDataPackage.Load(data.ChromInfo.RawPath)!.Channels[0].Results.List.Single(p => p.name == "A");
        // Peak A's area is the calibrated area from the same package, so its amount equals the
        // calibrated amount.
        Assert.Equal(10000, result.rawCon, 2);
        Assert.Equal("ppbV", result.unit);
    }

    [Fact]
    public void CalibAndLevelGrids_DeleteInChinese_KeepTheOtherRowsAsStored()
    {
        var data = Package("delete", 1);
        var chan = data.Channels[0];
        // ISTD's two entries are levels 1 and 2 of one compound, so the grid shows three rows (A,
        // ISTD, C) for four entries.
        chan.Calibs.List.AddRange([new() { name = "A", apexTime = 2, area = 100 }, new() { name = "ISTD", apexTime = 4, area = 50 },
            new() { name = "ISTD", apexTime = 4, area = 60, level = 2 }, new() { name = "C", apexTime = 6, area = 80 }]);
        chan.Calibs.Curve.AddRange([new() { Name = "A", MtdType = CalibMtdType.IntStd, StdCpd = "ISTD" }, new() { Name = "ISTD", IsStd = true }]);
        using var ctx = Context(out var chroma);
        // The culture is switched only after the context exists and is set back to en-US in
        // finally, so tests run afterwards keep English.
        CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
        try
        {
            var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorCorrection>(q => q.Add(x => x.DataSource, chan).Add(x => x.ChromaService, chroma)));
            // Row 2 is C, which no curve refers to; both ISTD levels and A's curve must survive
            // its deletion.
            DeleteRow(cut, ".table-correct", 2);
            cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".table-correct tbody tr").Count));
            // The grid shows "ISTD" and the method in Chinese; what is stored stays as it was.
            Assert.Equal(["A", "ISTD", "ISTD"], chan.Calibs.List.Select(p => p.name));
            Assert.Equal(CalibMtdType.IntStd, chan.Calibs.Curve.Single(c => c.Name == "A").MtdType);

            // Ticking ISTD's row selects the compound whose levels the crop button opens in the
            // drawer, here its two levels.
            cut.FindAll(".table-correct tbody tr")[1].QuerySelector(".form-check-input")!.Click();
            Button(cut, "fa-crop").Click();
            cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".drawer-correction tbody tr").Count));
            // Drawer row 1 is ISTD's level 2; deleting it leaves A and ISTD's level 1.
            DeleteRow(cut, ".drawer-correction", 1);
            cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".drawer-correction tbody tr")));
            Assert.Equal(["A", "ISTD"], chan.Calibs.List.Select(p => p.name));
        }
        finally
        {
            CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
        }
    }

    [Fact]
    public async Task Levels_FromSeveralPackages_DrawerCurveTypeAndAllCurvesDialog()
    {
        var data = Package("levels", 1);
        var chan = data.Channels[0];
        // Naming the first result, the 2 min peak of height 100, lets Result2CalibTable add it as
        // A's level 1.
        chan.Results.List[0].name = "A";
        PelbenorChromaExtensions.Result2CalibTable(chan.Results.List.Take(1).ToList(), chan.Calibs);
        // Scales 2 and 3 give the same peak with twice and three times the height; adding it under
        // the same name appends levels 2 and 3.
        foreach (var scale in new[] { 2, 3 })
        {
            var peak = Package($"levels{scale}", scale).Channels[0].Results.List[0];
            peak.name = "A";
            PelbenorChromaExtensions.Result2CalibTable([peak], chan.Calibs);
        }
        Assert.Equal([1, 2, 3], chan.Calibs.List.Select(p => p.level));
        // Amounts 10, 20 and 30 follow the areas' near 1:2:3 ratio, so the linear fit is nearly
        // exact and R2 rounds to 1 at three decimals.
        chan.Calibs.List.ForEach(p => p.rawCon = 10 * p.level);
        data.Calibrate();
        Assert.Equal(1, chan.Calibs.Curve.Single().R2, 3);

        using var ctx = Context(out var chroma);
        var cut = ctx.Render<PelbenorCorrection>(p => p.Add(x => x.DataSource, chan).Add(x => x.ChromaService, chroma));
        // With a single compound in the grid, the crop button opens its drawer with no row ticked,
        // and the drawer lists three levels.
        Button(cut, "fa-crop").Click();
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll(".drawer-correction tbody tr").Count));
        // The curve type is the second string Select in the detail; calling OnValueChanged through
        // the renderer's dispatcher picks a value without opening the dropdown.
        var curveType = cut.FindComponent<PelbenorCorrectionDetail>().FindComponents<Select<string>>()[1].Instance;
        await cut.InvokeAsync(() => curveType.OnValueChanged!("Quadratic"));
        Assert.Equal(CalibCurveType.Quadratic, chan.Calibs.Curve.Single().Type);

        // The config dialog is rendered on its own over the same channel, so its change acts on
        // the curve the drawer just made quadratic.
        var dialog = ctx.Render<PelbenorCorrectionConfig>(p => p.Add(x => x.DataSource, chan));
        var zero = dialog.FindComponents<Select<string>>()[0].Instance;
        await dialog.InvokeAsync(() => zero.OnValueChanged!("Force"));
        Assert.Equal(CalibCurveZero.Force, chan.Calibs.Curve.Single().Zero);
        Assert.Equal(0, chan.Calibs.Curve.Single().Coefs[0]);
    }

    [Fact]
    public void CurveTypes_AndZeroHandling_OnKnownPoints()
    {
        var algorithm = new ChromAlgorithm();
        var calibs = new IntegCalibs();
        // SetCalibCurve fits the entries of the calibration object given here by compound name, so
        // the points added afterwards are used.
        algorithm.SetIntegCalibTable(ref calibs);
        // Areas 100, 200 and 300 against amounts 15, 25 and 45 are not collinear. Least squares
        // gives Sxy = 3000 and Sxx = 20000, so the slope is 0.15 and the intercept is 28.333 −
        // 0.15 × 200 = −5/3.
        calibs.List.AddRange([new() { name = "A", area = 100, rawCon = 15, level = 1 }, new() { name = "A", area = 200, rawCon = 25, level = 2 }, new() { name = "A", area = 300, rawCon = 45, level = 3 }]);
        calibs.List.Add(new() { name = "S", area = 40, rawCon = 2 });

        algorithm.SetCalibCurve("A", CalibCurveZero.None);
        var curve = calibs.Curve.Single(c => c.Name == "A");
        Assert.Equal(-5 / 3d, curve.Coefs[0], 9);
        Assert.Equal(0.15, curve.Coefs[1], 9);
        // The formula text is read from the third entry, A's level 3.
        Assert.Equal("y = 0.15x - 1.6667", calibs.List[2].formula);
        Assert.True(curve.R2 < 1);
        // Through the origin the slope is Σxy / Σx² = (1500 + 5000 + 13500) / (10000 + 40000 +
        // 90000).
        algorithm.SetCalibCurve("A", CalibCurveZero.Force);
        Assert.Equal(0, curve.Coefs[0]);
        Assert.Equal(20000 / 140000d, curve.Coefs[1], 9);
        // Zero handling returns to None first: a free quadratic has three coefficients for three
        // points, so it fits them exactly and R2 is 1.
        algorithm.SetCalibCurve("A", CalibCurveZero.None);
        algorithm.SetCalibCurve("A", CalibCurveType.Quadratic);
        Assert.Equal(1, curve.R2, 9);

        // A compound with one level goes through its point whatever the curve and origin handling.
        algorithm.SetCalibCurve("S", CalibCurveType.None);
        // 2 / 40 = 0.05, the single point's amount per unit of area.
        Assert.Equal(0.05, calibs.Curve.Single(c => c.Name == "S").Coefs[1], 9);
        algorithm.SetCalibCurve("S", CalibCurveType.Linear);
        // Each zero option is tried on the linear curve, and every one must still give 0.05.
        foreach (var zero in Enum.GetValues<CalibCurveZero>())
        {
            algorithm.SetCalibCurve("S", zero);
            Assert.Equal(0.05, calibs.Curve.Single(c => c.Name == "S").Coefs[1], 9);
        }
    }

    [Fact]
    public void UnitFactor_ComesFromTheHistoryBeforeTheChannelDefault()
    {
        var data = Package("units", 1);
        var chan = data.Channels[0];
        chan.Calibs.List.Add(new() { name = "U", apexTime = 2, area = 100, rawCon = 10, unit = "ppmV" });
        var chroma = new PelbenorChroma();
        var table = chroma.GetCalibTable(chan, "Units");
        var lang = CultureInfo.CurrentUICulture.ToLanguageDef();
        // UpdateCalibTable is given the edited column by its caption in the current UI language.
        var unitColumn = CalibColumnID.UnitIndex.GetDescription(lang, true);
        SetCell(table, 0, CalibColumnID.UnitIndex, "%");
        chroma.UpdateCalibTable(chan, table, chan.Calibs.List[0].Guid, "Units", DataProcessType.CellUpdate, unitColumn);
        // ppmV to %: 10 ppmV × 1 / 1e4 = 0.001 %.
        Assert.Equal(10 * 1 / 1e4, chan.Calibs.List[0].rawCon, 9);

        // A factor the history remembers for this compound wins over the channel's default.
        chan.Calibs.List[0].rawCon = 10;
        // A saved result for U in mg with factor 4 is the history the next unit change reads.
        chan.Results.List[0] = new() { name = "U", area = 1, unit = "mg", unitFactor = 4 };
        PelteTor.Modules.Sqliter.GetInstance().SaveResult(data);
        table = chroma.GetCalibTable(chan, "Units");
        SetCell(table, 0, CalibColumnID.UnitIndex, "mg");
        chroma.UpdateCalibTable(chan, table, chan.Calibs.List[0].Guid, "Units", DataProcessType.CellUpdate, unitColumn);
        // 10 × 1 / 4 = 2.5, so the factor 4 from the saved result is the one used.
        Assert.Equal(10 * 1 / 4d, chan.Calibs.List[0].rawCon, 9);
        // After the change, mg is among the units in the channel's user configuration.
        Assert.Contains(PelteTor.Chroma.Models.ProChromCfg.GetInstance().UsrCfg.Channels[0].Units, u => u.Name == "mg");
    }

    /// <summary>
    /// An add-on's calibration column whose value is kept with the peak it was applied to.
    /// </summary>
    private class NoteColumn(ChannelDataPackage chan) : IChromPluginModel
    {
        /// <summary>
        /// Notes are keyed by the PeakStruct instance, not its values, and do not keep a peak
        /// alive; a note is found only while the same object is in the list.
        /// </summary>
        public readonly System.Runtime.CompilerServices.ConditionalWeakTable<PeakStruct, object> Notes = new();

        public void UpdateCalibTableColumns(ChannelDataPackage c, List<TableColParam> cols)
        {
            // Only this test's channel gets the column, and only once, however often the columns
            // are requested.
            if (c == chan && !cols.Exists(x => x.Name == "Note")) cols.Add(new TableColParam("Note", typeof(string)));
        }

        /// <summary>
        /// Gives null for other channels, other columns and peaks with no note.
        /// </summary>
        public object? GetCalibCell(ChannelDataPackage c, PeakStruct peak, string column) => c == chan && column == "Note" && Notes.TryGetValue(peak, out var note) ? note : null;

        public void ApplyCalibCell(ChannelDataPackage c, PeakStruct peak, string column, object value)
        {
            if (c == chan && column == "Note") Notes.AddOrUpdate(peak, value);
        }

        public void UpdateResultTableColumns(ChannelDataPackage c, List<TableColParam> cols) { }

        public object? GetResultCell(ChannelDataPackage c, PeakStruct peak, string column) => null;
    }

    [Fact]
    public void NewUnitTypedInTheTable_KeepsTheAddOnCells()
    {
        // The third channel, whose column cache no other test uses.
        var signal = Package("addon", 1).Channels[0].Signal;
        var chan = ChromDataPackage.Create($"{TestRoot.Path}/Data/CalibTests/addon3.data", "addon3", "M1", "op", DateTime.Now, new(),
            [("FID1", "mV", 0.1, signal), ("FID2", "mV", 0.1, signal), ("FID3", "mV", 0.1, signal)]).Channels[2];
        chan.Calibs.List.Add(new() { name = "A", apexTime = 2, area = 100, rawCon = 10, unit = "ppmV" });
        var addon = new NoteColumn(chan);
        // The plugin manager is one shared instance, so the add-on is removed in finally even when
        // an assertion fails.
        ChromPluginManager.GetInstance().Models.Add(addon);
        try
        {
            var chroma = new PelbenorChroma();
            var table = chroma.GetCalibTable(chan, "Notes");
            // The Note cell is set by column name because it has no CalibColumnID.
            table.Items.Rows[0]["Note"] = "checked";
            SetCell(table, 0, CalibColumnID.UnitIndex, "ng");
            chroma.UpdateCalibTable(chan, table, chan.Calibs.List[0].Guid, "Notes", DataProcessType.CellUpdate, CalibColumnID.UnitIndex.GetDescription(CultureInfo.CurrentUICulture.ToLanguageDef(), true));
            chroma.ApplyCalibTable(chan, table, "Notes");
            Assert.Equal("ng", chan.Calibs.List[0].unit);
            // The note must still be found for the entry now in the list, so the unit edit and
            // apply kept the same PeakStruct object and passed the add-on's cell through.
            Assert.True(addon.Notes.TryGetValue(chan.Calibs.List[0], out var note));
            Assert.Equal("checked", note);
        }
        finally
        {
            ChromPluginManager.GetInstance().Models.Remove(addon);
        }
    }

    [Fact]
    public void Normalization_AndInternalStandards_OnKnownAreas()
    {
        var chan = new ChannelDataPackage();
        chan.Calibs.List.AddRange([new() { name = "A", apexTime = 1, area = 100, rawCon = 10 }, new() { name = "B", apexTime = 2, area = 200, rawCon = 5 }]);
        chan.Calibs.Curve.AddRange([new() { Name = "A", MtdType = CalibMtdType.IntStd, StdCpd = "B" }, new() { Name = "B", IsStd = true }]);
        chan.Results.List.AddRange([new() { apexTime = 1, area = 150, height = 1 }, new() { apexTime = 2, area = 100, height = 3 }]);
        // After this first Calibrate there must be exactly one internal-standard entry (Single
        // throws otherwise); its new amount of 8 takes effect in the second Calibrate.
        chan.Calibrate();
        chan.Calibs.SampleCoefCfg.IntStds.Single().rawCon = 8;
        chan.Calibrate();
        // A against B: (10/5) / (100/200) = 4 per area ratio; 4 × 150/100 × 8.
        Assert.Equal([48, 8], chan.Results.List.Select(p => Math.Round(p.rawCon, 9)));

        // Normalizing by height with a total of 50*2 = 100: heights 1 and 3 give 1/4 × 100 = 25
        // and 3/4 × 100 = 75.
        chan.Calibs.CalibNormalCfg = new() { Enable = true, NormalType = CalibNormalType.Height, PercentFormula = "50*2" };
        chan.Calibrate();
        Assert.Equal([25, 75], chan.Results.List.Select(p => Math.Round(p.normalCon, 9)));
    }

    [Fact]
    public void CalibConfig_IntStdAmountEdit_IsKept()
    {
        var data = Package("intstd", 1);
        var chan = data.Channels[0];
        chan.Calibs.List.Add(new() { name = "B", apexTime = 4, area = 200, rawCon = 5 });
        chan.Calibs.Curve.Add(new() { Name = "B", IsStd = true });
        data.Calibrate();
        using var ctx = Context(out _);
        var cut = ctx.Render<PelbenorCalibConfig>(p => p.Add(x => x.DataSource, data).Add(x => x.IsShowSampleCoefCfg, true));

        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".table-std tbody tr")));
        // The third cell of the standard's row holds its amount; Change raises the input's change
        // event with 12.
        cut.Find(".table-std tbody tr td:nth-child(3) input").Change("12");
        Assert.Equal(12, chan.Calibs.SampleCoefCfg.IntStds.Single().rawCon);
        // The input must render the stored 12 again, so the next render does not undo the edit.
        cut.WaitForAssertion(() => Assert.Equal("12", cut.Find(".table-std tbody tr td:nth-child(3) input").GetAttribute("value")));
        data.Calibrate();
        // After recalculating, the internal standard's result amount is the entered 12.
        Assert.Equal(12, chan.Results.List.Single(p => p.name == "B").rawCon);
    }

    [Fact]
    public void Results_UnknownPeaksShownHidden_AndAddedToCalibration()
    {
        var data = Package("results", 1);
        var chan = data.Channels[0];
        chan.Calibs.List.Add(new() { name = "A", apexTime = 2, area = 1, rawCon = 1 });
        // Only the 2 min peak matches calibrated A, so three of the four integrated peaks stay
        // unnamed.
        data.Calibrate();
        using var ctx = Context(out _);
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorResult>(q => q.Add(x => x.DataSource, chan)));

        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody tr")));
        // The gear button adds the unknown peaks to the grid, giving all four rows.
        Button(cut, "fa-gear").Click();
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("tbody tr").Count));
        // The last toolbar button with the import icon fills the calibration from the shown rows,
        // leaving four entries, three of them unnamed.
        cut.FindAll(".table-toolbar button").Last(b => b.InnerHtml.Contains("fa-file-import")).Click();
        Assert.Equal(4, chan.Calibs.List.Count);
        Assert.Equal(3, chan.Calibs.List.Count(p => p.name == ""));
    }
}
