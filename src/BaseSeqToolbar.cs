/*
 * Drives a toolbar for choosing and managing stored sequences through SeqService. Each dropdown
 * value is a two-character marker plus a name: "1-" marks the sequence currently applied and "0-"
 * a stored one, so "1-Alpha" means Alpha is running. RefreshItemList rebuilds ItemNames from the
 * service, sets ItemName and reports the stripped name and the running flag through OnSeqChanged;
 * apply, save-as, add, upload and delete call it after a change. Save, apply and delete work on
 * SeqService.EditingSeq, while download and the delete guard read the selected ItemName. Outcomes
 * show as toasts, and upload and download also write audit entries.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace Pelbenor.Components.Core
{
    public abstract class BaseSeqToolbar : EventComponentBase
    {
        [Inject]
        [NotNull]
        private IAuditService? AuditService { get; set; }

        [Inject]
        [NotNull]
        private IAppContext? Context { get; set; }

        [Inject]
        [NotNull]
        private IStringLocalizer<SysCtrl>? CtrlLocalizer { get; set; }

        [Inject]
        [NotNull]
        protected NavigationManager? NavigationManager { get; set; }

        [Inject]
        [NotNull]
        protected ISeqService? SeqService { get; set; }

        [Inject]
        [NotNull]
        protected DialogService? DialogService { get; set; }

        [Inject]
        [NotNull]
        protected ToastService? ToastService { get; set; }

        [Inject]
        [NotNull]
        protected SwalService? SwalService { get; set; }

        [Inject]
        [NotNull]
        protected DownloadService? DownloadService { get; set; }

        /// <summary>
        /// True when the page's own URI points at the loopback host, for example a page opened at
        /// localhost or 127.0.0.1.
        /// </summary>
        protected bool IsLocalUrl
        {
            get
            {
                return new Uri(NavigationManager.Uri).IsLoopback;
            }
        }

#pragma warning disable CA1502 // 避免复杂度

        /// <summary>
        /// Dropdown entries rebuilt by RefreshItemList; values carry the "0-" or "1-" marker and
        /// texts carry the bare name.
        /// </summary>
        [NotNull]
        protected List<SelectedItem>? ItemNames { get; set; }

        /// <summary>
        /// Selected dropdown value, including its two-character marker; GetSeqName and IsRunningSeq
        /// split it back into name and running flag.
        /// </summary>
        [NotNull]
        protected string? ItemName { get; set; }

#pragma warning restore CA1502 // 避免复杂度

        [Inject]
        [NotNull]
        protected IStringLocalizer<BaseSeqToolbar>? Localizer { get; set; }

        /// <summary>
        /// Receives the bare sequence name and whether that entry is the applied one, each time the
        /// selection is set or changed.
        /// </summary>
        [Parameter]
        public Func<string, bool, Task>? OnSeqChanged { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            // The applied sequence's name is preferred; otherwise the first stored name is picked,
            // but only when any name is stored.
            List<string> lstSeqName = SeqService.GetSeqNameList();
            string firstValue = "";
            if (lstSeqName.Count > 0)
            {
                if (SeqService.CurSeq is not null)
                {
                    firstValue = SeqService.CurSeq.Name;
                }
                else
                {
                    firstValue = lstSeqName[0];
                }
            }

            // While no sequence is applied, the first stored name is selected as its "0-" entry.
            // With no stored names firstValue stays empty, so the name part is an empty string.
            await RefreshItemList((SeqService.CurSeq is not null ? "1-" : "0-") + firstValue);
        }

        protected override void OnRegisterEvent()
        {
        }

        /// <summary>
        /// The stored names become inactive "0-" entries, and the applied sequence, if any, is put
        /// first as an active "1-" entry, so the same name can show twice. Example: stored Alpha
        /// and Beta with Alpha applied gives "1-Alpha", "0-Alpha", "0-Beta". The selection and the
        /// callback are set after the list is rebuilt.
        /// </summary>
        private async Task RefreshItemList(string selectedValue)
        {
            List<string> lstSeqName = SeqService.GetSeqNameList();
            ItemNames = lstSeqName.Select(s => new SelectedItem("0-" + s, s) { Active = false }).ToList();
            if (SeqService.CurSeq is not null)
            {
                ItemNames.Insert(0, new SelectedItem("1-" + SeqService.CurSeq.Name, SeqService.CurSeq.Name) { Active = true });
            }

            ItemName = selectedValue;
            if (OnSeqChanged is not null)
            {
                await OnSeqChanged(GetSeqName(selectedValue), IsRunningSeq(selectedValue));
            }
        }

        protected async Task OnSelectedItemChanged(SelectedItem item)
        {
            // Picking the entry that is already selected raises no callback.
            if (ItemName != item.Value)
            {
                ItemName = item.Value;
                if (OnSeqChanged is not null)
                {
                    await OnSeqChanged(GetSeqName(item.Value), IsRunningSeq(item.Value));
                }
            }
            return;
        }

        /// <summary>
        /// The editing sequence is applied only if it passes validation; on success the list is
        /// rebuilt and the applied "1-" entry at the top is selected.
        /// </summary>
        protected virtual async Task ApplyAsync()
        {
            RespMsg res = SeqService.IsValid(SeqService.EditingSeq);
            if (res.Result)
            {
                res = SeqService.Apply(SeqService.EditingSeq);
                if (res.Result)
                {
                    await RefreshItemList("1-" + SeqService.EditingSeq.Name);
                    await ToastService.Success(Localizer["ToastSuccessText"], res.Msg.ToString(CtrlLocalizer), true);
                }
                else
                {
                    await ToastService.Error(Localizer["ToastErrorText"], res.Msg.ToString(CtrlLocalizer), true);
                }
            }
            else
            {
                await ToastService.Error(Localizer["ToastErrorText"], res.Msg.ToString(CtrlLocalizer), true);
            }
        }

        /// <summary>
        /// The name comes in with its marker and loses it here, so "0-Run2" is saved as "Run2". The
        /// returned RespMsg is the validation result when validation fails, otherwise the save
        /// result.
        /// </summary>
        protected virtual async Task<RespMsg> SaveAsync(string name)
        {
            name = GetSeqName(name);
            RespMsg res = SeqService.IsValid(SeqService.EditingSeq);
            if (res.Result)
            {
                res = SeqService.SaveAs(SeqService.EditingSeq, name);
                if (res.Result)
                {
                    await ToastService.Success(Localizer["ToastSuccessText"], res.Msg.ToString(CtrlLocalizer), true);
                }
                else
                {
                    await ToastService.Error(Localizer["ToastErrorText"], res.Msg.ToString(CtrlLocalizer), true);
                }
            }
            else
            {
                await ToastService.Error(Localizer["ToastErrorText"], res.Msg.ToString(CtrlLocalizer), true);
            }

            return res;
        }

        protected virtual async Task ShowSaveAsModal()
        {
            List<string> names = SeqService.GetSeqNameList();

            string prefix = GetSeqName(ItemName);
            // The proposed name is the current bare name with "2" appended, for example "Alpha"
            // becomes "Alpha2"; the stored names go to the dialog as well.
            string? newName = await Extensions.ToolbarDialog.ShowDialog(DialogService, this, Localizer["SaveAsText"], prefix + "2", "pelbenor-seq-dialog", default(AuditModule), names, $"{Localizer["SequenceName"]}：", Localizer["DialogSaveButtonText"]);

            // An empty result from the dialog means nothing is saved.
            if (newName != "")
            {
                bool flag = true;
                // When the name is already stored, the confirmation modal's answer decides whether
                // the save goes ahead under that name.
                if (names.Exists(s => s.Equals(newName)))
                {
                    SwalOption option = new()
                    {
                        Category = SwalCategory.Information,
                        Title = Localizer["SwalExistsTitle"],
                        Content = Localizer["SwalExistsContent"],
                        ShowClose = true
                    };
                    flag = await SwalService.ShowModal(option);
                }

                if (flag)
                {
                    string name = "0-" + newName;
                    await SaveAsync(name);
                    // The list is rebuilt and the new "0-" entry selected after the save attempt,
                    // whatever its result.
                    await RefreshItemList(name);
                }
            }
        }

        protected virtual async Task ShowAddModal()
        {
            // A null item means the dialog produced nothing and no sequence is created.
            Components.Data.SequenceItem? item = await Extensions.ToolbarDialog.ShowSequenceEditorDialog(DialogService, this, Localizer["AddText"]);
            if (item is not null)
            {
                Sequence seq = SeqService.CreateSeq();
                seq.Name = item.Name;
                seq.IsSync = item.IsSyncRun;
                seq.OpenSeq2 = item.IsDouble;

                // The new sequence replaces the editing sequence before SaveAsync, because
                // SaveAsync validates and saves EditingSeq.
                SeqService.EditingSeq = seq;
                string newName = "0-" + seq.Name;
                await SaveAsync(newName);
                await RefreshItemList(newName);
            }
        }

        protected virtual async Task OnUpload(UploadFile file)
        {
            try
            {
                if (file is null || file.OriginFileName is null)
                {
                    return;
                }
                string name = System.IO.Path.GetFileNameWithoutExtension(file.OriginFileName);
                // The extension check is an exact, case-sensitive string comparison, so only ".sq"
                // passes and ".SQ" is refused.
                if (System.IO.Path.GetExtension(file.OriginFileName) != ".sq")
                {
                    await ToastService.Warning(Localizer["ToastUploadTitle"], $"{file.OriginFileName} {Localizer["ToastUploadNotSeqFile"]}", true);
                    return;
                }

                // The upload goes under the Sequences folder of the configured root, named after
                // the original file name without its extension.
                if (!await file.SaveToFileAsync(PelteTor.Common.mConfig.GetRootPath() + "/Sequences/" + name + ".sq"))
                {
                    await ToastService.Warning(Localizer["ToastUploadTitle"], $"{file.OriginFileName} {Localizer["ToastUploadError"]}", true);
                    return;
                }
                await ToastService.Success(Localizer["ToastUploadTitle"], $"{file.OriginFileName} {Localizer["ToastUploadSuccess"]}", true);
                // After a successful save the uploaded name is selected as a stored "0-" entry,
                // and only then is the upload audited.
                await RefreshItemList("0-" + name);

                AuditService.Log(new AuditMesg()
                {
                    SN = Context.DeviceSN,
                    Module = AuditModule.SequnceSet,
                    Operation = AuditOperation.Upload,
                    User = Context.DisplayName,
                    Description = "",
                    MsgID = "",
                    IP = Context.IP,
                    LogTime = DateTime.Now
                });
                return;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                await ToastService.Warning(Localizer["ToastUploadTitle"], $"{Localizer["ToastUploadErrorReason"]}{ex.Message}", true);
            }
        }

        protected virtual async Task OnDownload()
        {
            try
            {
                // The marker is stripped, so both an applied "1-" entry and a stored "0-" entry
                // map to the same file in the Sequences folder.
                string seqName = GetSeqName(ItemName);
                string fname = seqName + ".sq";
                using System.IO.FileStream fs = System.IO.File.OpenRead(PelteTor.Common.mConfig.GetRootPath() + "/Sequences/" + fname);
                await DownloadService.DownloadFromStreamAsync(fname, fs);
                await ToastService.Success(Localizer["ToastDownloadTitle"], $"{seqName} {Localizer["ToastDownloadSuccess"]}", true);
                AuditService.Log(new AuditMesg()
                {
                    SN = Context.DeviceSN,
                    Module = AuditModule.SequnceSet,
                    Operation = AuditOperation.load,
                    User = Context.DisplayName,
                    Description = "",
                    MsgID = "",
                    IP = Context.IP,
                    LogTime = DateTime.Now
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                await ToastService.Warning(Localizer["ToastDownloadTitle"], $"{Localizer["ToastDownloadErrorReason"]}{ex.Message}", true);
            }
        }

        protected virtual async Task ShowDeleteModal()
        {
            // The applied sequence cannot be deleted; only stored "0-" entries reach the
            // confirmation.
            if (IsRunningSeq(ItemName))
            {
                await ToastService.Error(Localizer["ToastErrorText"], Localizer["ToastError"], true);
                return;
            }
            string seqName = GetSeqName(ItemName);
            if (string.IsNullOrEmpty(seqName))
            {
                return;
            }

            SwalOption option = new SwalOption()
            {
                Title = Localizer["ToastDeleteTitle"],
                Category = SwalCategory.Warning,
                Content = Localizer["ToastDeleteContent", seqName],
            };
            if (await SwalService.ShowModal(option))
            {
                RespMsg res = SeqService.Delete(SeqService.EditingSeq);
                if (res.Result)
                {
                    await ToastService.Success(Localizer["ToastSuccessText"], res.Msg.ToString(CtrlLocalizer), true);
                    // The next selection is worked out on the list before it is rebuilt: the entry
                    // after the deleted one, or the one before it when the deleted entry is last.
                    // Example: with three entries, deleting index 0 selects index 1 and deleting
                    // index 2 selects index 1; with one entry idx becomes -1 and an empty value is
                    // selected.
                    int idx = ItemNames.FindIndex(a => a.Value == ItemName);
                    if (idx < ItemNames.Count - 1)
                    {
                        idx++;
                    }
                    else
                    {
                        idx--;
                    }
                    string selectedValue = idx < 0 ? string.Empty : ItemNames[idx].Value;
                    await RefreshItemList(selectedValue);
                }
                else
                {
                    await ToastService.Error(Localizer["ToastErrorText"], res.Msg.ToString(CtrlLocalizer), true);
                }
            }
        }

        /// <summary>
        /// A null name falls back to the current selection; the entry counts as running when its
        /// first character is "1". With no entries the answer is false.
        /// </summary>
        protected virtual bool IsRunningSeq(string name)
        {
            if (ItemNames.Count > 0)
            {
                return (name is null ? ItemName : name).Substring(0, 1) == "1";
            }
            return false;
        }

        /// <summary>
        /// Drops the two-character marker through the range [2..], so "1-Alpha" gives "Alpha"; null
        /// or empty input gives null.
        /// </summary>
        protected virtual string? GetSeqName(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                return name[2..];
            }
            return null;
        }
    }
}
