/*
 * Shows the editing method's table for a control as a dynamic data table and lets the user hide or
 * show its columns. The table context is rebuilt when parameters are checked, when the service
 * calls back through UpdateData, and after a column toggle. Each rebuild notifies OnViewChanged. A
 * toggle changes the column setting in the stored table, writes it back to the method and
 * refreshes the shared view configuration before rebuilding.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using PelteTor.Chroma;
using PelteTor.Common;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

public partial class PelbenorMethodTable
{
  [Parameter]
  public Action? OnViewChanged { get; set; }
  [Inject]
  [NotNull]
  private IMethodService? MethodService { get; set; }
  [Inject]
  [NotNull]
  private IPelbenorLocalizationResolve PelbenorLocalizer { get; set; }
  [Parameter]
  public TableType TableType { get; set; } = TableType.MethodView;
  [Inject]
  [NotNull]
  private IStringLocalizer<PelbenorMethodTable>? Localizer { get; set; }

  protected override async Task<bool> OnCheckParameters()
  {
    // The context is built on a thread-pool thread, and the check reports true every time.
    await Task.Run(InitDataTableContext);
    return true;
  }
  private void InitDataTableContext()
  {
    DataTableDynamicContext = MethodService.InitDataTableContext(this, TableType, CtrlName, PelbenorLocalizer, UpdateData, null,
      BootstrapBlazor.Components.SortOrder.Unset, null, null, null);
    OnViewChanged?.Invoke();
  }
  public void UpdateData()
  {
    InitDataTableContext();
    StateHasChanged();
  }
  private DataTableDynamicContext DataTableDynamicContext { get; set; }
  private Task OnToggleColumnVisible(string columnName, bool visible)
  {
    var mtd = MethodService.EditingMtd;
    var table = MethodService.GetMtdTable(mtd, CtrlName);
    // The lookup below matches localized column names, so the table is localized to the current UI
    // culture first and de-localized again before it is stored.
    table = PelbenorLocalizer.GetLocalizedTableByCulture(TableType, table, LanguageDefExtensions.ToLanguageDef(CultureInfo.CurrentUICulture));

    var col = table.ColParams.FirstOrDefault(col => col.Name == columnName);
    // An unknown column leaves the table unchanged, but the table is still stored and the view
    // still rebuilt.
    if (col != null)
    {
      col.DefaultVisible = visible;
    }

    table = PelbenorLocalizer.DeLocalizedTableByCulture(TableType, table, LanguageDefExtensions.ToLanguageDef(CultureInfo.CurrentUICulture));

    MethodService.ApplyMtdTable(mtd, table, CtrlName);

    ViewConfigs.GetInstance().RefreshTableColumnConfig(CtrlName, table.ColParams);
    InitDataTableContext();
    StateHasChanged();
    return Task.CompletedTask;
  }
}
