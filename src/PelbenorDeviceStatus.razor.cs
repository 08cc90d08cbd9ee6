/*
 * Shows the controller's run status and a data grid, with buttons that switch the display style
 * and the settings view, and lets a user edit a double-clicked cell in a dialog. On init it reads
 * the saved display style, takes a first status snapshot, sets the button texts and loads the data
 * groups. After the first render, a background loop copies the status every two seconds and
 * re-renders. A double click finds the matching data item, builds a method value for it and opens
 * an editor dialog whose save button writes the value back to the controller. A shared pause flag
 * stops the loop from re-rendering while that dialog is open and after disposal.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization; // 支持多语言类
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Pelbenor.Components.Core.Extensions;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace Pelbenor.Components.Core
{
    public partial class PelbenorDeviceStatus : PelbenorComponentBase
    {
        [Inject]
        [NotNull]
        private ISysCtrl? SysCtrl { get; set; }
        [Inject]
        [NotNull]
        private IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }
        [Inject]
        [NotNull]
        private IMethodService? MtdService { get; set; }
        [Inject]
        [NotNull]
        private ISeqService? SeqService { get; set; }

        [Inject]
        [NotNull]
        public DialogService? DialogService { get; set; }

        private DataTableDynamicContext? DataTableDynamicContext { get; set; }
        private string? ButtonText { get; set; }
        private string? ButtonShowText { get; set; }
        private string? ButtonHideText { get; set; }
        /// <summary>
        /// Gives the main method name, or an empty string if there is no status. When the current
        /// sequence has OpenSeq2, it appends the second status's name after "|", so "A" and "B"
        /// become "A|B".
        /// </summary>
        private string CurrentMtd
        {
            get
            {
                string name = SysCtrl.Status != null ? SysCtrl.Status.MtdName : "";
                if (SeqService?.CurSeq != null)
                {
                    if (SeqService.CurSeq.OpenSeq2)
                    {
                        name = $"{name}|{SysCtrl.Status2.MtdName}";
                    }
                }
                return name;
            }
        }
        /// <summary>
        /// Shows progress as RunIndex/RunNum, for example "3/10". When OpenSeq2 is set it appends
        /// the second status after "|", giving "3/10|1/5". It returns "0" when there is no status.
        /// </summary>
        private string CurrentIndex
        {
            get
            {
                if (SysCtrl.Status == null) return "0";
                string index = $"{SysCtrl.Status.RunIndex}/{SysCtrl.Status.RunNum}";
                if (SeqService?.CurSeq != null)
                {
                    if (SeqService.CurSeq.OpenSeq2)
                    {
                        index = $"{index}|{SysCtrl.Status2.RunIndex}/{SysCtrl.Status2.RunNum}";
                    }
                }
                return index;
            }
        }
        [Inject]
        [NotNull]
        private ToastService? ToastService { get; set; }
        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorDeviceStatus>? Localizer { get; set; }
        [Inject]
        [NotNull]
        private IStringLocalizer<DataStruct>? LocalizerData { get; set; }
        [Inject]
        [NotNull]
        private IStringLocalizer<PelteTor.Modules.SysCtrl>? LocalizerCtrl { get; set; }
        /// <summary>
        /// The status snapshot the markup reads. It starts as a new empty instance so it is not
        /// null before the first refresh.
        /// </summary>
        private SysCtrlStatus RunStatus { get; set; } = new SysCtrlStatus();
        /// <summary>
        /// The control name passed to every table context built in InitDataTableContext and
        /// CreateContext.
        /// </summary>
        private string CtrlName { get; set; } = "GridData";
        protected override void OnInitialized()
        {
            // This is set before the first render so the page opens in the style stored in the
            // user config.
            _isCard = SysCtrl.UsrCfg.DataDisplayType == DataDisplayType.CardStyle;
            base.OnInitialized();
            RefreshStatus();
            // The ??= keeps any text already assigned. OnToggleVisible compares ButtonText with
            // these two values to decide which way to switch.
            ButtonShowText ??= Localizer["ButtonShowText"];
            ButtonHideText ??= Localizer["ButtonHideText"];
            ButtonText = ButtonShowText;
            _groups = SysCtrl.GetDataGroups();
        }
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                // The refresh loop runs on a background task and is started only on the first
                // render, so there is one loop per component instance. Rendering goes through
                // InvokeAsync because this code is off the renderer's context. The source is made
                // here, so a disposal before the task runs leaves it null and the loop never starts.
                AutoRefreshCancellationTokenSource ??= new();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The null check is needed because DisposeAsync sets the source to null
                        // instead of only cancelling it.
                        while (AutoRefreshCancellationTokenSource != null && !AutoRefreshCancellationTokenSource.IsCancellationRequested)
                        {
                            // The delay takes the token, so a cancel during the wait throws
                            // TaskCanceledException, which is caught outside the loop and ends it.
                            await Task.Delay(2000, AutoRefreshCancellationTokenSource.Token);
                            // While paused, an iteration neither copies the status nor renders,
                            // but the loop keeps running.
                            if (PauseAutoRefresh || AutoRefreshCancellationTokenSource.IsCancellationRequested) continue;
                            if (SysCtrl != null && SysCtrl.Status != null)
                            {
                                RunStatus = SysCtrl.Status;
                            }
                            await InvokeAsync(StateHasChanged);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are logged unless their message contains the cancel
                        // text. Either way the loop ends, because the catch is outside the while.
                        if (!ex.Message.Contains("A task was canceled"))
                        {
                            Log.Error(ex);
                        }
                    }
                });
            }
        }
        [Parameter]
        public bool ShowToolbarButton { get; set; } = true;
        /// <summary>
        /// Keeps the previous snapshot when the controller has no status. Unlike the loop, it calls
        /// StateHasChanged directly rather than through InvokeAsync.
        /// </summary>
        public void RefreshStatus()
        {
            if (SysCtrl != null && SysCtrl.Status != null)
            {
                RunStatus = SysCtrl.Status;
            }
            StateHasChanged();
        }
        /// <summary>
        /// Filled in OnInitialized from GetDataGroups, so it is set before the first render.
        /// </summary>
        [NotNull]
        private List<string>? _groups;
        private bool _isCard;
        /// <summary>
        /// The settings mode. It adds the "is-setting" class, swaps the eye icon and is passed to
        /// every table context that is built.
        /// </summary>
        private bool _isVisible;
        private string VisibleIcon => _isVisible ? "fa-solid fa-fw fa-eye-slash" : "fa-solid fa-fw fa-eye";
        private Color ButtonColor { get; set; } = Color.Primary;
        /// <summary>
        /// With _isVisible true and _isCard false, this builds "pelbenor-table is-setting".
        /// </summary>
        private string TableClassName => CssBuilder.Default("pelbenor-table")
            .AddClass("is-setting", _isVisible)
            .AddClass("scroll", _isCard)
            .Build();
        /// <summary>
        /// 样式切换按钮回调方法
        /// </summary>
        private void OnToggleStyle()
        {
            // The new style is saved at once, so the next OnInitialized opens in it.
            _isCard = !_isCard;
            SysCtrl.UsrCfg.DataDisplayType = _isCard ? DataDisplayType.CardStyle : DataDisplayType.TableStyle;
            SysCtrl.SaveUsrCfg();
        }
        /// <summary>
        /// 调试按钮回调方法
        /// </summary>
        private async Task OnToggleVisible()
        {
            // The direction of the toggle follows the current text: the show text switches to the
            // hide text with Secondary color, and anything else switches back to the show text
            // with Primary.
            if (ButtonText == ButtonShowText)
            {
                ButtonText = ButtonHideText;
                ButtonColor = Color.Secondary;
            }
            else
            {
                ButtonText = ButtonShowText;
                ButtonColor = Color.Primary;
            }
            _isVisible = !_isVisible;

            // OnValueChanged only re-renders and returns a completed task.
            await OnValueChanged();
        }
        private void InitDataTableContext()
        {
            // Rebuilds the main context with an empty group name. Its refresh callback rebuilds
            // this context again before re-rendering, while CreateContext passes only
            // StateHasChanged.
            DataTableDynamicContext = SysCtrl.InitDataTableContext(this, CtrlName, string.Empty, _isVisible, () => { InitDataTableContext(); StateHasChanged(); }, model => OnDoubleClickCellCallback(model), PelbenorLocalizer);
        }
        private IDynamicObjectContext CreateContext(string groupName)
        {
            return SysCtrl.InitDataTableContext(this, CtrlName, groupName, _isVisible, StateHasChanged, model => OnDoubleClickCellCallback(model), PelbenorLocalizer);
        }

        private async Task OnDoubleClickCellCallback(DynamicObject data)
        {
            // Matches the row by its Guid column, turned into a string. When no item matches, the
            // method does nothing.
            var sds = SysCtrl.GetDatas(false);
            var dataStruct = sds.FirstOrDefault(a => a.Guid == data.GetValue("Guid")?.ToString());
            if (dataStruct != null)
            {
                LocalizedString name = LocalizerData[dataStruct.Name];
                MtdItem? item = null;
                MtdValue? mtd = null;
                // An item that names a setting method is edited through that method: its data is
                // converted when found, otherwise a new value is created from the name. Without
                // one, the item's own Set value is used, and NaN means the item cannot be set.
                if (!string.IsNullOrEmpty(dataStruct.SettingMtdName))
                {
                    var sd = SysCtrl.GetData(dataStruct.SettingMtdName);
                    if (sd != null)
                        mtd = MtdService.ConvertMtd(sd);
                    mtd ??= MtdService.CreateMtdValue(dataStruct.SettingMtdName);
                }
                else
                {
                    if (double.IsNaN(dataStruct.Set))
                    {
                        await ToastService.Error(Localizer["WarningTitle"], Localizer["SetDisable", name]);
                        return;
                    }
                    mtd = MtdService.ConvertMtd(dataStruct);
                }
                // A null value from either path gives the SetAloneDisable error, and no dialog
                // opens.
                if (mtd == null)
                {
                    await ToastService.Error(Localizer["WarningTitle"], Localizer["SetAloneDisable", name]);
                    return;
                }
                item = MtdService.GetMtdItem(mtd.Name);
                string title = LocalizerData[item.Name];
                var mainParamIndex = MtdService.GetMainParamIndex(item);
                // A bool main parameter (a switch) gets only the name as title. Other types also
                // get the data range description appended.
                if (item.Params[mainParamIndex].Defvalue is not bool)
                {
                    title = title + " " + MtdService.GetDataRangeDesc(item, dataStruct, Localizer);
                }
                var option = new DialogOption()
                {
                    Title = title,
                    ShowFooter = true,
                    Class = "pelbenor-config",
                    IsCentered = false,
                    // 动态组件调用 PelbenorEditor 组件，传入 MtdValue 对象
                    BodyTemplate = BootstrapDynamicComponent.CreateComponent<PelbenorEditor>(new Dictionary<string, object?>
                    {
                        [nameof(PelbenorEditor.MtdValue)] = mtd
                    }).Render(),
                    OnCloseAsync = () =>
                    {
                        // Closing the dialog any way resumes the background refresh.
                        PauseAutoRefresh = false;
                        return Task.CompletedTask;
                    }
                };
                option.FooterTemplate = BootstrapDynamicComponent.CreateComponent<Button>(new Dictionary<string, object?>
                {
                    [nameof(Button.Text)] = Localizer["ButtonText"].Value,
                    [nameof(Button.Icon)] = "fa-solid fa-floppy-disk",
                    [nameof(Button.OnClickWithoutRender)] = async () =>
                    {
                        PauseAutoRefresh = false;
                        // The save order is: write the value, re-render, close the dialog, then
                        // report any failure. The failure message is built after the dialog has
                        // closed.
                        var msg = SysCtrl.SetData(mtd);
                        await OnValueChanged();
                        await option.CloseDialogAsync();
                        if (!msg.Result)
                        {
                            // Each string parameter is replaced by its localized text, and
                            // parameters of other types are left as they are.
                            for (int i = 0; i < msg.Msg.Params.Count; i++)
                            {
                                if (msg.Msg.Params[i] is not string key)
                                    continue;
                                msg.Msg.Params[i] = LocalizerData[key];
                            }
                            await ToastService.Warning(Localizer["WarningTitle"], msg.Msg.ToString(LocalizerCtrl));
                        }
                    }
                }).Render();
                // The pause is set before Show, so the loop does not re-render while the dialog
                // opens.
                PauseAutoRefresh = true;
                await DialogService.Show(option);
            }
        }
        private Task OnValueChanged()
        {
            StateHasChanged();
            return Task.CompletedTask;
        }

        private CancellationTokenSource? AutoRefreshCancellationTokenSource { get; set; }
        private bool PauseAutoRefresh { get; set; }

        protected override ValueTask DisposeAsync(bool disposing)
        {
            if (disposing)
            {
                // Setting the pause first stops any iteration already past its delay from
                // rendering. The cancel and the null then end the loop.
                PauseAutoRefresh = true;
                AutoRefreshCancellationTokenSource?.Cancel();
                AutoRefreshCancellationTokenSource = null;
            }
            return base.DisposeAsync(disposing);
        }
    }
}
