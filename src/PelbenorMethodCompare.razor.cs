/*
 * Lets the user pick two stored methods by name and shows how their values differ. Both pickers
 * start on the method being edited. Each selection reloads that side's values, including current
 * values, and recomputes the comparison against whatever the other side holds. The comparison then
 * re-renders. Results are grouped by audit operation, with the operation label shown only on each
 * group's first row.
 */
namespace Pelbenor.Components.Core;

using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;
using PelteTor.Common;

public partial class PelbenorMethodCompare
{
  #region Parameters
  [Inject]
  [NotNull]
  private IMethodService? MethodService { get; set; }

  /// <summary>
  /// 获得 SysCtrl 本地化
  /// </summary>
  [Inject]
  [NotNull]
  private IStringLocalizer<PelteTor.Modules.SysCtrl>? CtrlLocalizer { get; set; }
  #endregion

  #region Override
  protected override void OnInitialized()
  {
    base.OnInitialized();
    var names = MethodService.GetMtdNameList("").ToList();
    // Only the item whose name equals the edited method's name is marked active, so the list opens
    // on it.
    _methodsNames = names.Select(s => new SelectedItem(s, s) { Active = (s == MethodService.EditingMtd.Name) }).ToList();
    _methodNameLeft = MethodService.EditingMtd.Name;
    _methodNameRight = MethodService.EditingMtd.Name;
  }
  #endregion

  #region Functions
  private string? _methodNameLeft;
  private string? _methodNameRight;
  private MtdValues _mtdValuesLeft;
  private MtdValues _mtdValuesRight;
  private Task OnSelectedItemChangedLeft(SelectedItem item)
  {
    _mtdValuesLeft = MethodService.LoadFromName(item.Text, hasCurrentValue: true);
    Compare();
    return Task.CompletedTask;
  }
  private Task OnSelectedItemChangedRight(SelectedItem item)
  {
    _mtdValuesRight = MethodService.LoadFromName(item.Text, hasCurrentValue: true);
    Compare();
    return Task.CompletedTask;
  }
  private List<SelectedItem> _methodsNames = [];
  private List<MtdCompareInfo> _infos = [];
  private void Compare()
  {
    _infos = MtdInterface.Compare(_mtdValuesLeft, _mtdValuesRight);
    StateHasChanged();
  }
  private string? GetOperationName(IGrouping<AuditOperation, MtdCompareInfo> group, MtdCompareInfo info)
  {
    // Returns the localized operation name for the first entry of its group and null for the
    // others, so the label appears once per group.
    return group.ToList().IndexOf(info) == 0 ? Localizer[info.Operation.ToString()].Value : null;
  }
  #endregion
}
