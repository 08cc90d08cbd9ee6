/*
 * Sets up a column settings panel in Blazor. On initialization it reads the user's display
 * pressure unit and builds a factor for converting from kPa. It also builds localized option lists
 * from three enums: inlet connections, outlet modes and control modes. The change handlers then
 * either reload one of two method tables or show or hide the back-pressure input for an outlet.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using PelteTor.Common;
using PelteTor.DataDef;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Pelbenor.Components.Core;

/// <summary>
/// Column操作面板类
/// </summary>
public partial class PelbenorColumn
{
    #region 页面数据

    /// <summary>
    /// [NotNull] lets the handlers call UpdateData without null checks, so a value must be assigned
    /// before OnValue1Changed runs or the call throws.
    /// </summary>
    [NotNull]
    PelbenorMethodTable? PelbenorMethodTable { get; set; }
    [NotNull]
    PelbenorMethodTable? PelbenorMethodTable2 { get; set; }
    List<SelectedItem>? RadioValue1List { get; set; }
    List<SelectedItem>? RadioValue2List { get; set; }

    /// <summary>
    /// These are deferred LINQ queries, so each enumeration creates fresh SelectedItem objects
    /// using the culture captured at initialization.
    /// </summary>
    IEnumerable<SelectedItem> Inlet1Values { get; set; } = default!;
    IEnumerable<SelectedItem> Inlet2Values { get; set; } = default!;
    IEnumerable<SelectedItem> Outlet1Values { get; set; } = default!;
    IEnumerable<SelectedItem> Outlet2Values { get; set; } = default!;

    bool Outlet1PresVisible { get; set; } = false;
    bool Outlet2PresVisible { get; set; } = false;

    #endregion

    #region 页面初始化

    protected override void OnInitialized()
    {
        base.OnInitialized();

        PresUnit = mConfig.UsrCfg.DisplayPresUnit.GetDescription();
        // Converting 1 kPa into the display unit gives the multiplier later applied to kPa values.
        PresRate = UnitConverter.ChangekPa2Display(1, mConfig.UsrCfg.DisplayPresUnit);

        var lan = CultureInfo.CurrentUICulture.ToLanguageDef();
        Inlet1Values = Enum.GetValues<SOURCE_CONNECTION>()
            .Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan)));
        Inlet2Values = Enum.GetValues<SOURCE_CONNECTION>()
            .Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan)));
        Outlet1Values = Enum.GetValues<OUTLET_MODE>()
            .Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan)));
        Outlet2Values = Enum.GetValues<OUTLET_MODE>()
            .Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan)));

        // Unlike the inlet and outlet sequences, the radio lists are materialized once with
        // ToList.
        RadioValue1List = Enum.GetValues<CONTROL_MODE>().Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan))).ToList();
        RadioValue2List = Enum.GetValues<CONTROL_MODE>().Select(a => new SelectedItem(a.ToString(), a.GetDescription(lan))).ToList();
    }
    #endregion

    /// <summary>
    /// The selected value is ignored; the table reloads its data itself.
    /// </summary>
    void OnValue1Changed(string val)
    {
        PelbenorMethodTable.UpdateData();
    }

    void OnValue2Changed(string val)
    {
        PelbenorMethodTable2.UpdateData();
    }

    void Outlet1Changed(string val)
    {
        // The enum name is compared without regard to case, and any mode other than BACK_PRES
        // hides the pressure input.
        Outlet1PresVisible = val.Equals(OUTLET_MODE.BACK_PRES.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    void Outlet2Changed(string val)
    {
        Outlet2PresVisible = val.Equals(OUTLET_MODE.BACK_PRES.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 本地化
    /// </summary>
    [Inject]
    IStringLocalizer<PelbenorColumn> Localizer { get; set; } = default!;
    /// <summary>
    /// 压强单位
    /// </summary>
    string PresUnit { get; set; } = "kPa";
    /// <summary>
    /// 压强转换系数
    /// </summary>
    double PresRate { get; set; } = 1;
}
