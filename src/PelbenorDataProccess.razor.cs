using BootstrapBlazor.Components;
using PelteTor.DataDef;
using System;
using Microsoft.AspNetCore.Components;
using Pelbenor.Components.Core.Extensions;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;
using PelteTor.Chroma;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using AConvert = PelteTor.Common.AConvert;
using mConfig = PelteTor.Common.mConfig;
using System.IO;
using PelteTor.Logger;
namespace Pelbenor.Components.Core;

public partial class PelbenorDataProccess : PelbenorComponentBase
{
    [Parameter]
    public Func<string, Task> OnDeleteAsync { get; set; }

    [Parameter]
    public Func<Task> OnSaveAsAsync { get; set; }

    [Inject]
    [NotNull]
    private SwalService? SwalService { get; set; }

    [Inject]
    [NotNull]
    private ToastService? ToastService { get; set; }

    [NotNull]
    private List<TreeViewItem<string>>? MultiItems { get; set; }

    [NotNull]
    private string? OriginClickItem { get; set; }

    List<TreeViewItem<string>> SelectedMultiItems { get; set; } = new();

    List<SelectedItem> SelectedChanIndexs { get; set; } = new();
    string SelectedChanIndex = "1";

    bool TargetIsShowCheckBox { get; set; } = true;

    private bool keepOldRT { get; set; }
    private bool keepOldInteg { get; set; }

    private AlignAlgorithm alignAlgorithm { get; set; }

    string NewDataName { get; set; } = "";

    string OriginDataName { get; set; } = "";

    //用于判断是否选择数据
    private bool IsSelected { get; set; }

    //用于判断重命名的是否为数据 如果为多选则无法执行该操作
    private bool IsRenameData { get; set; }

    //是否复制数据
    private bool IsCopyData { get; set; } = true;

    private PelbenorTree PelbenorMultiTree { get; set; }

    private string Message { get; set; }

    protected override void OnInitialized()
    {
        SelectedMultiItems.Clear();
        IsSelected = SelectedMultiItems.Any();
        MultiItems = string.Empty.GetDataTreeViewItems(true, true, "Data").ToList();
        for (var i = 1; i < 5; i++)
        {
            SelectedChanIndexs.Add(new(i.ToString(), i.ToString()));
        }
        Message = Localizer["SelectDataMessage"];
    }

    /// <summary>
    /// 重置Items
    /// </summary>
    public void ResetMultiTreeItems()
    {
        MultiItems = string.Empty.GetDataTreeViewItems(true, true, "Data").ToList();
        PelbenorMultiTree.ClearCheckedItems();
        StateHasChanged();
    }

    int _deleteSuccessCount;
    int _deleteFailureCount;
    async Task DeleteFile(List<TreeViewItem<string>> items)
    {
        foreach (var item in items)
        {
            if (item.Items.Any())
            {
                await DeleteFile(item.Items);
                // 删除子项后删除父项
                DeleteDataDirectory(item.Value);
            }
            else
            {
                DeleteDataDirectory(item.Value);
            }
        }
    }

    private Task OnTreeItemMultiChecked(List<TreeViewItem<string>> items)
    {
        SelectedMultiItems = items;
        IsSelected = SelectedMultiItems.Any();
        ToggleMessage(IsSelected);
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void ToggleMessage(bool isSelected)
    {
        Message = isSelected ? Localizer["DataWaitProccess"] : Localizer["SelectData"];
    }

    async Task StartProcess()
    {
        if (SelectedItem == null)
        {
            await ToastService.Warning(Localizer["ToastTitle"], Localizer["NoSelectDataSource"]);
            return;
        }

        if (SelectedMultiItems == null || SelectedMultiItems.Count == 0)
        {
            await ToastService.Warning(Localizer["ToastTitle"], Localizer["NoSelectTargetData"]);
            return;
        }

        var files = SelectedMultiItems.Select(a => a.Value).ToList();
        ProChromUsrCfg info = ProChromCfg.GetInstance().UsrCfg;
        var ret = ProCalib.GetInstance().StartCalibDatas(SelectedItem.Value, files, info, alignAlgorithm,keepOldRT, keepOldInteg);
        var originName = Path.GetFileNameWithoutExtension(SelectedItem.Value);
        await ShowProcessBar(ret, Localizer["DialogProcessOptionTitle", originName]);
    }


    private Task OnTreeItemClick(TreeViewItem<string> item)
    {
        OriginClickItem = item.Value.ToRelativePath("Data");
        OriginDataName = item.Value.Split('/').Last();
        if (OriginDataName.EndsWith(".data"))
        {
            OriginDataName = OriginDataName.Replace(".data", "");
        }
        StateHasChanged();
        return Task.CompletedTask;
    }

    private async Task OnMoveData()
    {

        if (SelectedItems == null || SelectedItems.Count == 0)
        {
            await ToastService.Warning(Localizer["ToastTitle"], Localizer["ToastSelectMoveData"]);
            return;
        }
        if (string.IsNullOrEmpty(OriginClickItem))
        {
            await ToastService.Warning(Localizer["ToastTitle"], Localizer["OriginItmeMessage"]);
            return;
        }
        if (OriginClickItem.Contains(".data"))
        {
            await ToastService.Warning(Localizer["ToastTitle"], Localizer["NotDirectory"]);
            return;
        }

        if (SelectedItems.Count > 1 && IsRenameData)
        {
            await SwalService.Show(new SwalOption()
            {
                Category = SwalCategory.Error,
                Title = Localizer["SwalMultipleNodeErrorTitle"],
                Content = Localizer["SwalMultipleNodeErrorContent"],
            });
            return;
        }
        await Task.Run(async () =>
        {
            var data = SelectedItems.Select(a => a.Value).ToList();
            var ret = MoveDatasToPath(data, OriginClickItem, IsCopyData);
            if (ret.Result)
            {
                await ToastService.Information(Localizer["ToastTitle"], Localizer["ToastMoveDataSuccess"]);
                await InvokeAsync(() =>
                {
                    ResetMultiTreeItems();
                });
            }
            else
            {
                await ToastService.Warning(Localizer["ToastTitle"], ret.Info);
            }
            if (OnDataUpdate != null)
            {
                await InvokeAsync(OnDataUpdate);
            }
        });


    }

    public static RespMsg MoveDatasToPath(List<string> dataPaths, string path, bool isCopy = true)
    {
        RespMsg msg = new();
        try
        {
            var rootPath = mConfig.GetRootPath().Replace('\\', '/');
            path = path.Replace('\\', '/').Replace(rootPath, "");
            var CopyPath = $"{rootPath}/{path}/";
            if (!Directory.Exists(CopyPath))
                Directory.CreateDirectory(CopyPath);

            //Extract the root directory and merge the included directory into one
            List<string> temp = new();
            foreach (var item in dataPaths)
            {
                if (temp.Find(i => item == i || item.StartsWith(i.TrimEnd('/') + "/")) == null)
                {
                    temp.Add(item);
                }
            }
            //Look for the common directory for all directories
            var commonPath = temp.First();
            while (!string.IsNullOrEmpty(commonPath))
            {
                if (temp.Find(a => !a.StartsWith(commonPath.TrimEnd('/') + "/")) == null)
                {
                    break;
                }
                commonPath = Path.GetDirectoryName(commonPath.TrimEnd('/'))?.Replace("\\", "/") ?? "";
            }

            if (Path.GetExtension(commonPath) == ".data")
                commonPath = Path.GetDirectoryName(commonPath.TrimEnd('/'))?.Replace("\\", "/") ?? "";

            foreach (var item in temp)
            {
                string nPath = $"{CopyPath}/{item.Replace(commonPath, "")}";
                mConfig.CopyDirectory($"{item}/", nPath);
                if (!isCopy)
                    Directory.Delete(item, true);
            }
            msg.Result = true;
        }
        catch (System.Exception ex)
        {
            msg.Info = ex.Message;
            Log.Error(ex);
        }
        return msg;
    }

    private async Task OnClickRename()
    {
        if (!string.IsNullOrEmpty(OriginClickItem) && !string.IsNullOrEmpty(NewDataName))
        {
            var originPath = Path.Combine(mConfig.GetRootPath(), OriginClickItem).Replace("\\", "/");
            DirectoryInfo? directoryInfo = new(originPath);
            var newPath = directoryInfo.Parent?.FullName;
            if (!string.IsNullOrEmpty(newPath))
            {
                newPath = Path.Combine(newPath, NewDataName);
                if (OriginClickItem.EndsWith(".data", StringComparison.OrdinalIgnoreCase))
                {
                    newPath = $"{newPath}.data";
                }
                try
                {
                    mConfig.CopyDirectory($"{originPath}/", newPath);
                    Directory.Delete(originPath, true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    await ToastService.Error(Localizer["ToastRenameTitle"], ex.Message);
                }
                if (OnDataUpdate != null)
                {
                    await OnDataUpdate();
                }
                ResetMultiTreeItems();
            }
        }
        else
        {
            await ToastService.Warning(Localizer["ToastRenameTitle"], Localizer["ToastRenameInvalidContent"]);
        }
    }

    [Inject]
    [NotNull]
    DialogService? DialogService { get; set; }

    private async Task OnClickStartCalib()
    {
        try
        {
            if (SelectedItem == null)
            {
                await ToastService.Warning(Localizer["ToastTitle"], Localizer["NoSelectDataSource"]);
                return;
            }
            var path = SelectedItem.Value;
            if (!path.Contains(".data"))
            {
                await ToastService.Warning(Localizer["ToastTitle"], Localizer["NoSelectDataSource"]);
                return;
            }
            var chanIndex = AConvert.ToInt32(SelectedChanIndex);
            chanIndex--;

            var items = SelectedMultiItems.Where(a => a.Value.Contains(".data")).Select(a => a.Value).ToList();
            var ret = ProCalib.GetInstance().CalcMultiLevelCalib(items, path, chanIndex, keepOldRT, keepOldInteg);
            await ShowProcessBar(ret, Localizer["TitleStartCalib"]);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex);
        }
    }

    private async Task ShowProcessBar(RespMsg msg, string title)
    {
        if (msg.Result)
        {
            var op = new DialogOption()
            {
                Title = title,
                IsKeyboard = false,
                ShowFooter = false,
                ShowHeaderCloseButton = true,
                OnCloseAsync = OnCloseProcessDialog
            };
            op.Component = BootstrapDynamicComponent.CreateComponent<PelbenorProcess>(new Dictionary<string, object?>
            {
                [nameof(PelbenorProcess.FuncGetInfo)] = new Func<ProcessInfo>(ProCalib.GetInstance().GetCalibDatasInfo),
                [nameof(PelbenorProcess.ProcessOption)] = op
            });
            await DialogService.Show(op);
        }
        else
        {
            await ToastService.Warning(Localizer["ToastTitle"], msg.Msg.ToString(CalibLocalizer));
        }
    }

    [Inject]
    [NotNull]
    IStringLocalizer<ProCalib>? CalibLocalizer { get; set; }

    async Task OnCloseProcessDialog()
    {
        ProCalib.GetInstance().StopCalibDatas();
        PelbenorMultiTree.ClearCheckedItems();
        SelectedMultiItems.Clear();
        if (OnImportedAsync != null)
        {
            await OnImportedAsync.Invoke();
        }
    }

    [Parameter]
    public bool IsOpen { get; set; }
    [Parameter]
    public EventCallback<bool> IsOpenChanged { get; set; }

    [Parameter]
    public Func<bool, Task> OnCollapseChanged { get; set; }

    private async Task CollapseChanged(CollapseItem item)
    {

        if (item.Text == PelbenorDataProccessLocalizer["IntegrationCorrectionProcessing"].Value)
        {
            _collapsed1 = item.IsCollapsed;
            _collapsed2 = true;
            _collapsed3 = true;
            _collapsed4 = true;
        }
        else if (item.Text == PelbenorDataProccessLocalizer["BatchCalib"].Value)
        {
            _collapsed3 = item.IsCollapsed;
            _collapsed1 = true;
            _collapsed2 = true;
            _collapsed4 = true;
        }
        else if (item.Text == PelbenorDataProccessLocalizer["DataMigrate"].Value)
        {
            _collapsed2 = item.IsCollapsed;
            _collapsed1 = true;
            _collapsed3 = true;
            _collapsed4 = true;
        }
        else
        {
            _collapsed4 = item.IsCollapsed;
            _collapsed1 = true;
            _collapsed3 = true;
            _collapsed2 = true;
        }
        //当折叠块都折叠后隐藏复选框 
        if (_collapsed1 == true && _collapsed3 == true && _collapsed4 == true)
        {
            TargetIsShowCheckBox = false;
        }
        else
        {
            TargetIsShowCheckBox = true;
        }
        if (OnCollapseChanged != null && !item.IsCollapsed)
        {
            await OnCollapseChanged.Invoke(!TargetIsShowCheckBox);
        }
        StateHasChanged();
    }

    private bool _collapsed1;
    private bool _collapsed2 = true;
    private bool _collapsed3 = true;
    private bool _collapsed4 = true;

    private async Task OnClickClose()
    {

        if (IsOpenChanged.HasDelegate)
        {
            await IsOpenChanged.InvokeAsync(false);
        }
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        if (disposing)
        {
            await JSRuntime.InvokeVoidAsync("$.pelbenor_tree_toggle", "reset");
        }
        await base.DisposeAsync(disposing);
    }

    [Parameter]
    public Func<Task> OnDataUpdate { get; set; }

    [Parameter]
    [NotNull]
    public TreeViewItem<string>? SelectedItem { get; set; }

    [Parameter]
    public List<TreeViewItem<string>>? SelectedItems { get; set; }

    [Parameter]
    public Func<Task> OnImportedAsync { get; set; }

    [Inject]
    [NotNull]
    private IStringLocalizer<PelbenorDataProccess>? PelbenorDataProccessLocalizer { get; set; }

    void DeleteDataDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Backups.Copy(path);
                Directory.Delete(path, true);
                _deleteSuccessCount++;
            }
        }
        catch (Exception ex)
        {
            _deleteFailureCount++;
            Log.Error(ex.Message);
        }
    }
}
