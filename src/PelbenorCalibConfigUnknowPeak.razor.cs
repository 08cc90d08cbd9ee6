/*
 * Sets which unknown-peak inputs are disabled, based on the calculation mode picked for a bound
 * chromatogram data package. The calibration settings shown are always those of the package's
 * first channel, or null when there is no package or it has no channels. A mode selection is
 * parsed to the enum, and one switch sets both disabled flags together so the rendered inputs
 * match the mode.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

/// <summary>
/// 未知峰计算配置
/// </summary>
public partial class PelbenorCalibConfigUnknowPeak :ComponentBase
{
    /// <summary>
    /// 多语言识别
    /// </summary>
    [Inject, NotNull]
    private IStringLocalizer<PelbenorCalibConfig>? Localizer { get; set; }
    /// <summary>
    /// 数据源
    /// </summary>
    [Parameter, NotNull] public ChromDataPackage? DataSource { get; set; } = null;
    /// <summary>
    /// 化合物名称失效性
    /// </summary>
    private bool CpdNameDisabled { get; set; }
    /// <summary>
    /// 未知峰化合物因子失效性
    /// </summary>
    private bool FactorDisabled { get; set; }
    /// <summary>
    /// 获取当前选中的第一个色谱通道的校准配置对象。
    /// </summary>
    /// <remarks>通过访问 DataSource 属性返回第一个色谱通道（Channels）的 Calibs 属性。如果 DataSource
    /// 为空或不包含任何色谱通道，则返回 null。</remarks>
    private IntegCalibs? SelectedCalibCfg => (DataSource != null && DataSource.Channels.Count > 0) ? DataSource.Channels[0].Calibs : null;
    /// <summary>
    /// 尝试解析文本为未知峰计算模式
    /// </summary>
    /// <param name="newVal"></param>
    /// <returns></returns>
    private Task UnknownPeakMtdChanged(SelectedItem newVal)
    {
        // Case-sensitive parse; text that is neither a member name nor a number throws, and a
        // numeric string parses even when it matches no member.
        var mtd=Enum.Parse<UnknownCpdCalibType>(newVal.Value);
        // Modes with no case leave both flags as they were.
        switch(mtd)
        {
            case UnknownCpdCalibType.Disabled:
                CpdNameDisabled = FactorDisabled = true;
                break;
            // Falls through, so these two modes share one setting: compound name on, factor off.
            case UnknownCpdCalibType.AreaNormal:
            case UnknownCpdCalibType.Closet:
                CpdNameDisabled = false;FactorDisabled=true;
                break;
            case UnknownCpdCalibType.Factor:
                CpdNameDisabled=true;FactorDisabled=false;
                break;
        }
        // The work is synchronous; the completed task only satisfies the callback signature.
        return Task.CompletedTask;
    }
}
