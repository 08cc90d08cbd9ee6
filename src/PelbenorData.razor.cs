/*
 * Shows paged history data in a dynamic table and offers confirmed actions on chromatogram data
 * packages. PelbenorData rebuilds its table context whenever parameters are set, and merges each
 * fetched page into one cached DataTable. The JS module gets the component's interop reference and
 * the name of the invokable ReloadData, which raises Value.PageIndex and rebuilds the table. The
 * Reloading flag stays set until the next render finishes. Row clicks find a data package by the
 * row's injection time, then navigate in script or show a warning. PelbenorDataFuncs wraps the
 * set-as-default, save-as-processing-method and delete actions, each behind a modal confirmation.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Pelbenor.Components.Core.Extensions;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

[JSModuleAutoLoader("./_content/Pelbenor.Components.Core/Components/Data/PelbenorData.razor.js", JSObjectReference = true)]
public partial class PelbenorData : BootstrapModuleComponentBase
{

    /// <summary>
    /// May be left unset; Navigate checks for null before forwarding a clicked column name.
    /// </summary>
    [Parameter]
    [NotNull]
    public Func<string,Task> OnClickColumnCallbackAsync { get; set; }
    
    [Parameter]
    [EditorRequired]
    [NotNull]
    public HistoryDataParam Value { get; set; }
    
    [Inject]
    [NotNull]
    private IChromaService? Chroma { get; set; }
    
    [Inject]
    [NotNull]
    private ToastService? ToastService { get; set; }
    
    [Inject]
    [NotNull]
    private IStringLocalizer<PelbenorData>? Localizer { get; set; }
    
    [NotNull]
    private DataTableDynamicContext? DataTableDynamicContext { get; set; }
    
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Runs on every parameter set, so the table context is rebuilt each time; a PageIndex of 0
        // also drops the cached rows.
        InitTable();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        // Clearing the flag only after a render means a second ReloadData before that render is
        // ignored, so PageIndex rises by at most one per render.
        Reloading = false;
    }

    protected override Task InvokeInitAsync()
    {
        // The script receives the element id, the interop reference and the invokable method's
        // name.
        return InvokeVoidAsync("init", Id, Interop, nameof(ReloadData));
    }

    private async Task OnClickDataRow(IDynamicObject row)
    {
        // The row value is read under the InjectTime description for the current UI culture, so
        // the key text follows the UI language.
        var key = HistoryDataColumn.InjectTime.GetDescription(System.Globalization.CultureInfo.CurrentUICulture.ToLanguageDef(), true);
        // A known date sends the script to that package; otherwise a warning toast shows the date,
        // or an empty string when the cell is null.
        if (Chroma.GetDataPackageFromDate(row.GetValue(key)?.ToString()) != null)
        {
            await InvokeVoidAsync("nav", row.GetValue(key)?.ToString());
        }
        else
        {
            await ToastService.Warning(Localizer["ToastTitle"], Localizer["ToastContent", row.GetValue(key)?.ToString() ?? ""]);
        }
    }

    private bool Reloading { get; set; } = false;
    
    [JSInvokable]
    public void ReloadData()
    {
        if (!Reloading)
        {
            // 修改状态防止重载
            Reloading = true;
            // Mutates the shared parameter object, so the page number persists, e.g. 0 becomes 1
            // and the next InitTable appends page 1 to the cache.
            Value.PageIndex++;
            
            // 刷新页面历史数据
            InitTable();
            
            StateHasChanged();
        }
    }

    /// <summary>
    /// DataRow 的完整记录
    /// </summary>
    private DataTable HistoryDataTable { get; set; }
    
    /// <summary>
    /// The last delegate merges each DataTable returned by the query into HistoryDataTable and
    /// hands the merged table back for display.
    /// </summary>
    private void InitTable()
    {
        // 如果 pageIndex 为零，那么重新查询，清空缓存
        if (Value.PageIndex == 0)
        {
            // Clearing the cache makes the next returned page become the whole table.
            HistoryDataTable = null;
        }
        
        DataTableDynamicContext = HisDataTableExtensions.InitDataTableContext(PelteTor.Modules.HistoryData.GetInstance(), this, "HistoryData", Value, StateHasChanged, async model =>
                {
                    await OnClickDataRow(model);
                },
                Navigate, dt =>
                {
                    if (HistoryDataTable == null)
                    {
                        // The first page is kept as is and becomes the cache.
                        HistoryDataTable = dt;
                    }
                    else
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            // Rows are copied by value through ItemArray, because a DataRow
                            // belongs to its own table; later pages need the same column layout.
                            // Two pages of 20 rows give 40.
                            HistoryDataTable.Rows.Add(row.ItemArray);
                        }
                    }

                    return HistoryDataTable;
                });
    }

    private async Task Navigate(string colName)
    {
        if (OnClickColumnCallbackAsync != null)
        {
            await OnClickColumnCallbackAsync(colName);
        }
    }
}

/// <summary>
/// Stateless helpers that use injected dialog, toast and localization services for actions on one
/// ChromDataPackage.
/// </summary>
public class PelbenorDataFuncs : ComponentBase
{
    [Inject]
    [NotNull]
    private IStringLocalizer<PelbenorDataFuncs>? Localizer { get; set; }
    
    [Inject]
    [NotNull]
    private IStringLocalizer<PelteTor.Chroma.PelbenorChroma>? ChromaLocalizer { get; set; }
    
    [Inject]
    [NotNull]
    private DialogService? DialogService { get; set; }
    
    [Inject]
    [NotNull]
    private ToastService? ToastService { get; set; }
    
    [Inject]
    [NotNull]
    private IMethodService? MethodService { get; set; }
    
    [Inject]
    [NotNull]
    private SwalService? SwalService { get; set; }

    /// <summary>
    /// 确认后将数据设为默认
    /// </summary>
    public async Task ApplyDefault(IChromaService? chromaService, ChromDataPackage data)
    {
        var sOption = new SwalOption
        {
            Category = SwalCategory.Warning,
            Title = Localizer["SwalTitle"],
            Content = Localizer["SwalContent"]
        };

        // 确认操作
        var result = await SwalService.ShowModal(sOption);

        // A cancelled confirmation does nothing.
        if (!result)
        {
            return;
        }

        // A null service or package skips the action without any message, even after confirming.
        if (chromaService != null && data != null)
        {
            var msg = chromaService.SetChromDataAsDefault(data);
            
            // The result message is localized through the chroma localizer on both success and
            // failure.
            if (msg.Result)
            {
                // 成功信息提示
                await ToastService.Information(Localizer["ApplyDefaultInfoTitle"], msg.Msg.ToString(ChromaLocalizer));
            }
            else
            {
                // 失败信息提示
                await ToastService.Error(Localizer["ApplyDefaultErrorTitle"], msg.Msg.ToString(ChromaLocalizer));
            }
        }
    }
    
    public async Task ApplyProcMtd(ChromDataPackage data)
    {
        if (data == null)
        {
            return;
        }

        var names = MethodService.GetProcessMtdNameList();
        // The name dialog opens with the sample name, or empty when there is none, and receives
        // the existing method names.
        var newName = await ToolbarDialog.ShowDialog(DialogService, this, Localizer["SaveAsText"], data.ChromInfo.Sample ?? "",
            "pelbenor-seq-dialog", AuditModule.AM_PRO, names, Localizer["ProcMtdName"] + "：", Localizer["DialogSaveButtonText"]);

        // An empty returned name skips saving.
        if (newName != "")
        {
            var flag = true;
            // 校验用户输入方法名是否已存在
            if(names.Exists(s => s.Equals(newName)))
            {
                var sOption = new SwalOption
                {
                    Category = SwalCategory.Information,
                    Title = Localizer["SwalExistsTitle"],
                    Content = Localizer["SwalExistsContent"],
                    ShowClose = true,
                };
                // When the name already exists, saving goes ahead only if the user confirms the
                // overwrite prompt.
                flag = await SwalService.ShowModal(sOption);
            }

            if (flag)
            {
                // 保存通用处理参数
                PelteTor.Chroma.PelbenorChroma.SaveData2ProcessMtd(PelteTor.Chroma.PelbenorChroma.FormatDataPath(data.ChromInfo.RawPath), newName);
                
                // 弹出成功信息
                await ToastService.Information(Localizer["ApplyDefaultInfoTitle"], Localizer["ApplyProcMtdSuccess"]);
            }
        }
    }

    /// <summary>
    /// 弹出删除确认对话框，确认后执行删除操作
    /// </summary>
    /// <param name="chromaService"></param>
    /// <param name="data"></param>
    /// <param name="OnDataDeleted">删除成功时执行的回调</param>
    /// <param name="Option">弹出改组件是自动生成的窗口，所以需要传入此参数</param>
    public async Task DeleteData(IChromaService? chromaService, ChromDataPackage data, Func<DataInfo, Task> OnDataDeleted = null,
        DialogOption? Option = null)
    {
        var sOption = new SwalOption
        {
            Category = SwalCategory.Information,
            Title = Localizer["SwalDeleteTitle"],
            Content = Localizer["SwalDeleteContent"]
        };

        // 确认操作
        var result = await SwalService.ShowModal(sOption);

        if (!result)
        {
            return;
        }
        
        if (chromaService != null && data != null)
        {
            // The delete callback and the dialog close below run whether or not the delete
            // succeeded.
            var msg = chromaService.DeleteChromData(data.ChromInfo);
            if (msg.Result)
            {
                // 成功信息提示
                await ToastService.Information(Localizer["ToastDeleteInfo"], msg.Msg.ToString(ChromaLocalizer));
            }
            else
            {
                // 失败信息提示
                await ToastService.Error(Localizer["ToastDeleteError"], msg.Msg.ToString(ChromaLocalizer));
            }

            if (OnDataDeleted != null)
            {
                // Gets the deleted package's info so the caller can refresh its own view.
                await OnDataDeleted(data.ChromInfo);
            }

            // 如果有对话框，关闭它
            if (Option != null)
            {
                await Option.CloseDialogAsync();
            }
        }
    }
}
