/*
 * A Blazor base component for a method toolbar. It keeps a list of stored method names and the
 * name of the selected one, and drives loading, applying, saving, save-as, adding, deleting,
 * uploading, downloading, comparing and previewing methods through the injected method service.
 * The method being edited lives in MethodService.EditingMtd, which is exposed here as MtdValues,
 * so the actions share that service state rather than a local copy. Loading goes through
 * UpdateMethod, which replaces the editing method, writes an audit record and refreshes bound
 * data; several actions end by calling it. Service results come back as RespMsg, whose message key
 * is localized and shown in a toast.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;

using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;
using PelteTor.Common;
using Pelbenor.Components.Core.Extensions;
using Pelbenor.Components.Core.Services;

namespace Pelbenor.Components.Core;

/// <summary>
/// Derived components supply the markup and may override the virtual actions; OnRegisterEvent is
/// left empty here.
/// </summary>
public abstract class BaseMethodToolbar : EventComponentBase
{
    [Inject]
    private IAuditService AuditService { get; set; } = default!;

    [Inject]
    [NotNull]
    private IAppContext? Context { get; set; }

    [Inject, NotNull]
    private NavigationManager? NavigationManager { get; set; }

    [Inject]
    [NotNull]
    private IStringLocalizer<SysCtrl>? CtrlLocalizer { get; set; }

    [Inject]
    [NotNull]
    private IStringLocalizer<DataStruct>? DataLocalizer { get; set; }

    /// <summary>
    /// Not injected: OnInitialized builds it from the control and data localizers, so it is null
    /// until then.
    /// </summary>
    private PelbenorLocalizer? PelbenorLocalizer { get; set; }

    [Inject]
    [NotNull]
    protected IMethodService? MethodService { get; set; }

    [Inject]
    [NotNull]
    protected IBindingService? BindingService { get; set; }

    [Inject]
    [NotNull]
    protected SwalService? SwalService { get; set; }

    [Inject]
    [NotNull]
    private IDeviceStatusTemplateProvider? TemplateProvider { get; set; }

    [Inject]
    [NotNull]
    public IStringLocalizer<BaseMethodToolbar>? Localizer { get; set; }

    /// <summary>
    /// Both accessors go straight to the service, so assigning replaces the editing method for
    /// every other reader of MethodService.
    /// </summary>
    protected MtdValues MtdValues {
        get { return MethodService.EditingMtd; }
        set { MethodService.EditingMtd = value; }
    }

    [Inject]
    [NotNull]
    protected DialogService? DialogService { get; set; }

    [Inject]
    [NotNull]
    protected ToastService? ToastService { get; set; }

    /// <summary>
    /// Built by RefreshMtdList, with each name used as both value and text.
    /// </summary>
    protected List<SelectedItem> MethodsNames { get; set; } = default!;
    /// <summary>
    /// Selected method name; it seeds the suggested name in the add and save-as dialogs and names
    /// the file on download.
    /// </summary>
    protected string MethodName { get; set; } = default!;

    [Inject]
    [NotNull]
    protected DownloadService? DownloadService { get; set; }

    protected Modal Modal { get; set; } = default!;

    protected string Content { get; set; } = default!;

    [Parameter]
    public Func<string, Task>? OnMethodChanged { get; set; }

    /// <summary>
    /// True when the host of the current page URI is a loopback address, for example localhost or
    /// 127.0.0.1.
    /// </summary>
    protected bool IsLocalUrl {
        get {
            Uri uri = new Uri(NavigationManager.Uri);
            return uri.IsLoopback;
        }
    }

    protected override void OnInitialized() {
        base.OnInitialized();

        // The combined localizer must exist before any toast uses PelbenorLocalizer.
        PelbenorLocalizer = CtrlLocalizer.Combine(DataLocalizer);
        RefreshMtdList();
        List<string> mtdNames = MethodService.GetMtdNameList("");
        if (MethodService.CurMtd != null) {
            MethodName = MethodService.CurMtd.Name;
        }
        else {
            // With no current method, this fallback needs the service to report at least one
            // stored name.
            MethodName = mtdNames[0];
        }
    }

    protected override void OnRegisterEvent() {
    }

    private void RefreshMtdList() {
        List<string> mtdNames = MethodService.GetMtdNameList("");
        // Active is set by comparing against the editing method's Name, not MethodName, so the
        // highlighted item follows MtdValues.
        MethodsNames = mtdNames.Select(s =>
            new SelectedItem(s, s) { Active = s == MtdValues.Name }).ToList();
    }

    /// <summary>
    /// A null or empty name loads the service's default editing method; any other name is loaded
    /// from storage by that name.
    /// </summary>
    protected virtual async Task UpdateMethod(string name) {
        if (string.IsNullOrEmpty(name)) {
            MethodService.LoadDefaultEditingMtd();
        }
        else {
            MethodService.EditingMtd = MethodService.LoadFromName(name, true);
        }

        this.AuditService.Log(new AuditMesg() {
            SN = Context.DeviceSN,
            Module = AuditModule.Method,
            Operation = AuditOperation.load,
            User = Context.DisplayName,
            Description = "",
            MsgID = "",
            IP = Context.IP,
            LogTime = DateTime.Now,
        });
        // The binding refresh runs last, after the editing method was replaced and the load was
        // audited, so bound views read the new method.
        await BindingService.UpdateData();

    }


    protected virtual async Task OnSelectedItemChanged(SelectedItem item) {
        // The item's Text is taken as the method name; OnMethodChanged is only raised after the
        // load has finished.
        string name = item.Text;

        await UpdateMethod(name);

        if (OnMethodChanged != null) {
            await OnMethodChanged(name);
        }
    }

    protected virtual Task<bool> OnBeforeSelectedItemChange(SelectedItem item) {
        // Passes on the service's changed flag unaltered.
        return Task.FromResult(MethodService.IsEditingMtdChanged());
    }

    protected virtual async Task ApplyAsync() {
        // Apply runs only when validation succeeds; either failure shows the localized message key
        // from the failing step.
        var res = MethodService.IsValid(MtdValues);
        if (res.Result) {
            res = MethodService.Apply(MtdValues);
            if (res.Result) {
                await ToastService.Success(Localizer["ToastSuccessText"], PelbenorLocalizer[res.Msg]);
                if (OnMethodChanged != null) {
                    // The host is told about MethodName, the selected name, not the editing
                    // method's own Name.
                    await OnMethodChanged(MethodName);
                }
            }
            else {
                await ToastService.Error(Localizer["ToastErrorText"], PelbenorLocalizer[res.Msg]);
            }
        }
        else {
            await ToastService.Error(Localizer["ToastErrorText"], PelbenorLocalizer[res.Msg]);
        }
    }

    /// <summary>
    /// Returns the last RespMsg so callers can tell whether the save happened before doing more
    /// work.
    /// </summary>
    protected virtual async Task<RespMsg> SaveAsync(string Name) {
        RespMsg res = MethodService.IsValid(MtdValues);
        if (res.Result) {
            res = MethodService.SaveAs(MtdValues, Name);
            if (res.Result) {
                // The list is rebuilt before any name change, so a new name already appears among
                // the items.
                RefreshMtdList();
                await ToastService.Success(Localizer["ToastSuccessText"], PelbenorLocalizer[res.Msg]);
                // Saving over the selected name reloads it from storage; a different name only
                // becomes MethodName, and loading it is left to the caller.
                if(MethodName == Name) {
                    await UpdateMethod(Name);
                }
                else {
                    MethodName = Name;
                }

                if (OnMethodChanged != null) {
                    await OnMethodChanged(Name);
                }
            }
            else {
                await ToastService.Error(Localizer["ToastErrorText"], PelbenorLocalizer[res.Msg]);
            }
        }
        else {
            var content = PelbenorLocalizer[res.Msg];
            // When the message key has no localized text, the toast falls back to the raw Info
            // text.
            if (string.IsNullOrEmpty(content)) {
                content = new LocalizedString(res.Info, res.Info);
            }
            await ToastService.Error(Localizer["ToastErrorText"], content);
        }

        return res;
    }

    protected virtual async Task SaveAsAsync() {
        List<string> names = MethodService.GetMtdNameList("");
        // The suggested name appends "2" to the selected name, e.g. "Alpha" becomes "Alpha2"; an
        // empty result means the dialog produced no name.
        string methodName = await ToolbarDialog.ShowDialog(DialogService, this, Localizer["SaveAsText"], MethodName + "2", "pelbenor-method-dialog", AuditModule.Method, names,
            Localizer["MethodName"], Localizer["DialogSaveButtonText"]);
        if (methodName != "") {
            // An existing name needs confirmation in a modal before it is overwritten; declining
            // saves nothing.
            if (names.Exists(s => s.Equals(methodName))) {
                SwalOption option = new SwalOption() {
                    Category = SwalCategory.Information,
                    Title = Localizer["SaveAsDialogTitle"],
                    Content = Localizer["SaveAsDialogContent"],
                    ShowClose = true,
                };
                if (await SwalService!.ShowModal(option)) {
                    var res = await SaveAsync(methodName);
                    if (res.Result) {
                        // Loads the saved method even when SaveAsync already reloaded it because
                        // the name matched the selection.
                        await UpdateMethod(methodName);

                    }
                }
            }
            else {
                var res = await SaveAsync(methodName);
                if (res.Result) {
                    await UpdateMethod(methodName);
                }
            }
        }
    }

    protected Task CompareAsync() {
        // Opens the compare component in a dialog without a footer.
        return DialogService.Show(new DialogOption() {
            Title = Localizer["MethodCompareText"],
            ShowFooter = false,
            Component = BootstrapDynamicComponent.CreateComponent<PelbenorMethodCompare>()
        });
    }

    protected virtual async Task AddAsync() {
        List<string> names = MethodService.GetMtdNameList("");
        string methodName = await ToolbarDialog.ShowDialog(DialogService, this, Localizer["AddText"], MethodName + "2", "pelbenor-method-dialog", AuditModule.Method, names, 
            Localizer["MethodName"], Localizer["DialogSaveButtonText"]);
        if (methodName != "") {
            // A fresh method from the service gets the chosen name and becomes the editing method,
            // so SaveAsync validates and saves it.
            MtdValues v = MethodService.CreateMtdValues();
            v.Name = methodName;
            MethodService.EditingMtd = v;

            // A successful save makes the new name MethodName; a failed one leaves the selected
            // method's name, and that stored method is loaded again.
            await SaveAsync(methodName);
            await UpdateMethod(MethodName);
        }
    }

    protected virtual async Task ShowModal() {
        SwalOption option = new SwalOption() {
            Title = Localizer["ShowModalTitle"],
            Category = SwalCategory.Warning,
            Content = Localizer["ShowModalContent", MethodName],
        };
        if (await SwalService!.ShowModal(option)) {

            // The position is taken before deletion so the method that moves into that slot is
            // selected: deleting C from A, B, C, D leaves index 2, which is D; deleting D leaves
            // index 3, past the end, so A is chosen.
            int index = MethodsNames.FindIndex(a => a.Text == MethodName);
            // Deletes the editing method, MtdValues, not the entry looked up by MethodName.
            RespMsg res = MethodService.Delete(MtdValues);
            if (res.Result) {
                await ToastService.Success(Localizer["ToastSuccessText"], PelbenorLocalizer[res.Msg]);
                RefreshMtdList();
                // If no methods remain, MethodName keeps the deleted name and nothing is loaded.
                if (MethodsNames.Any()) {
                    if (index < 0 || index >= MethodsNames.Count) {
                        index = 0;
                    }

                    MethodName = MethodsNames[index].Text;
                    await UpdateMethod(MethodName);
                }
            }
            else {
                await ToastService.Error(Localizer["ToastErrorText"], PelbenorLocalizer[res.Msg]);
            }
        }
    }

    protected virtual async Task OnUpload(UploadFile file) {
        try {
            if (file == null || file.OriginFileName == null) {
                return;
            }

            string name = Path.GetFileNameWithoutExtension(file.OriginFileName);

            // The extension check is an exact, case-sensitive comparison, so only names ending in
            // ".pm" are accepted.
            if (Path.GetExtension(file.OriginFileName) != ".pm") {
                await ToastService.Warning(Localizer["UploadToastTitle"], Localizer["UploadNotMethodFile", file.OriginFileName]);
                return;
            }

            // The upload is stored in the Methods folder under the configured root path, keeping
            // the original base name.
            var fileName = Path.Combine(PelteTor.Common.mConfig.GetRootPath() + "/Methods/", $"{name}.pm");
            if (!await file.SaveToFileAsync(fileName)) {
                await ToastService.Warning(Localizer["UploadToastTitle"], Localizer["UploadErrorText", file.OriginFileName]);
                return;
            }

            RefreshMtdList();
            // After the list is rebuilt, the uploaded file's name is selected and loaded like any
            // other method.
            MethodName = name;
            await UpdateMethod(MethodName);

            await ToastService.Success(Localizer["UploadToastTitle"], Localizer["UploadSuccessText", file.OriginFileName]);
            this.AuditService.Log(new AuditMesg() {
                SN = Context.DeviceSN,
                Module = AuditModule.File,
                Operation = AuditOperation.load,
                User = Context.DisplayName,
                Description = "",
                MsgID = "",
                IP = Context.IP,
                LogTime = DateTime.Now,
            });
        }
        catch (Exception ex) {
            // Any failure in the upload steps is logged and shown as a warning instead of
            // propagating.
            PelteTor.Logger.Log.Error(ex);
            await ToastService.Warning(Localizer["UploadToastTitle"], Localizer["UploadErrorReason", ex.Message]);
        }

    }

    protected virtual async Task OnDownload() {
        try {
            var fileName = MethodName + ".pm";
            // The path is built from MethodName in the same Methods folder that uploads use; the
            // using declaration closes the stream once the method returns.
            using var bytes = System.IO.File.OpenRead(PelteTor.Common.mConfig.GetRootPath() + "/Methods/" + fileName);

            await DownloadService.DownloadFromStreamAsync(fileName, bytes);
            await ToastService.Success(Localizer["DownloadToastTitle"], Localizer["DownloadSuccessText", MethodName]);
            this.AuditService.Log(new AuditMesg() {
                SN = Context.DeviceSN,
                Module = AuditModule.File,
                Operation = AuditOperation.load,
                User = Context.DisplayName,
                Description = "",
                MsgID = "",
                IP = Context.IP,
                LogTime = DateTime.Now,
            });
        }
        catch (Exception ex) {
            // A missing file or a failed download is logged here and reported with the exception
            // message.
            PelteTor.Logger.Log.Error(ex);
            await ToastService.Warning(Localizer["DownloadToastTitle"], Localizer["DownloadErrorReason", ex.Message]);
        }

    }

    protected async Task OnPreviewMethod() {
        // Opens the preview component in a dialog with its own CSS class and no footer.
        DialogOption option = new DialogOption() {
            Title = Localizer["PreviewDialogTitle"],
            Class = "dialog-methodpreview",
            ShowFooter = false,
            Component = BootstrapDynamicComponent.CreateComponent<PelbenorMethodPreview>()
        };

        await DialogService.Show(option);
    }

}
