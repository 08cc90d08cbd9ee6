/*
 * Chooses, applies, saves and saves-as report configurations for the shared
 * ReportConfigBindingService. The selector lists "Default" and then every .rs file in the Report
 * folder under the configured root path. Choosing an entry loads that file into
 * ReportService.ViewState and refreshes the service's data. Apply writes the current ViewState to
 * UsrCfg/ViewReportSet.xml. Save and Save As write it either to that file or to Report/<name>.rs.
 * Each action reports its outcome with a localized toast.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.Common;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public class ReportSettingHeader : ComponentBase
    {
        [CascadingParameter]
        protected ReportConfigBindingService ReportService { get; set; }

        [Inject]
        [NotNull]
        private ToastService? ToastService { get; set; }

        [Inject]
        [NotNull]
        private IStringLocalizer<ReportSettingHeader>? Localizer { get; set; }

        private string cfgName = "";
        [NotNull]
        private IEnumerable<SelectedItem>? cfgItems;

        [NotNull]
        private string? SaveAsName { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // GetReportCfgNameList always puts "Default" first, so names[0] is always "Default"
            // and the initial Save As name is "Default2".
            var names = RefreshCfgItems();
            cfgName = names[0];
            SaveAsName = names[0] + "2";
        }
        private List<string> RefreshCfgItems()
        {
            var list = GetReportCfgNameList();
            if (list != null)
            {
                // cfgItems holds a deferred LINQ projection over the list. Each item uses the file
                // name as both value and text.
                cfgItems = list.Select(a => new SelectedItem(a, a));
            }
            return list ?? [];
        }

        private List<string> GetReportCfgNameList()
        {
            List<string> list = ["Default"];
            // Path.GetFileNameWithoutExtension strips the folder and the extension. For example,
            // Report/Weekly.rs is listed as "Weekly", after "Default".
            list.AddRange([.. System.IO.Directory.GetFiles(mConfig.GetRootPath() + "/Report/", "*.rs").Select(System.IO.Path.GetFileNameWithoutExtension)]);
            return list;
        }

        private static ViewState? GetReportCfg(string name)
        {
            string path = mConfig.GetRootPath() + "/Report/" + name + ".rs";
            if (!System.IO.File.Exists(path))
            {
                path = mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml";
            }
            return mConfig.XmlRead<ViewState>(path);
        }

        private void CfgNameChanged(string val)
        {
            // A null selection is ignored, and the current name and ViewState stay unchanged.
            if (val == null)
            {
                return;
            }
            cfgName = val;
            // The Save As box is pre-filled with the chosen name plus "2". For example, choosing
            // "Weekly" suggests "Weekly2".
            SaveAsName = val + "2";
            if (ReportService != null)
            {
                ReportService.ViewState = GetReportCfg(val);
                // UpdateData runs after ViewState is replaced, so that components bound to the
                // service pick up the newly loaded configuration.
                ReportService.UpdateData();
            }
        }


        private async Task OnApply()
        {
            // Apply always writes to the fixed user file, whichever template is selected. Saving
            // "Default" writes to that same file.
            var result = ApplyReportCfg(ReportService.ViewState);
            if (result.Result)
            {
                await ToastService.Information(Localizer["ToastInfoTitle"], $"{cfgName} {Localizer["ApplySucceed"]}");
            }
            else
            {
                await ToastService.Error(Localizer["ToastErrorTitle"], result.Info);
            }
        }


        private async Task OnSave()
        {
            var result = SaveReportCfg(cfgName, ReportService.ViewState);
            if (result.Result)
            {
                await ToastService.Information(Localizer["ToastInfoTitle"], $"{cfgName}{Localizer["SaveSucceed"]}");
            }
            else
            {
                await ToastService.Error(Localizer["ToastErrorTitle"], result.Info);
            }
        }


        private async Task OnSaveAsReportNameConfirm()
        {
            // The save goes to the typed name. Only on success does the selector switch to it.
            var result = SaveReportCfg(SaveAsName, ReportService.ViewState);
            if (result.Result)
            {
                // The list is re-read from disk so that the newly written .rs file appears as a
                // selectable item before cfgName points to it.
                RefreshCfgItems();
                cfgName = SaveAsName;
                await ToastService.Information(Localizer["ToastInfoTitle"], $"{SaveAsName}{Localizer["SaveSucceed"]}");
                // An explicit render is needed so that the selector shows the new item list and
                // value.
                this.StateHasChanged();
            }
            else
            {
                await ToastService.Error(Localizer["ToastErrorTitle"], result.Info);
            }
        }

        private RespMsg ApplyReportCfg(ViewState v)
        {
            RespMsg result = new();
            try
            {
                if (ReportService != null)
                {
                    // If ReportService is null nothing is written, and Result keeps whatever
                    // RespMsg starts with. Exceptions are caught and turned into Info plus a log
                    // entry, so callers only check Result.
                    result.Result = mConfig.XmlWrite(mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml", v);
                }
            }
            catch (Exception err)
            {
                result.Info = err.Message;
                PelteTor.Logger.Log.Error(err);
            }

            return result;
        }

        private RespMsg SaveReportCfg(string name, ViewState v)
        {
            RespMsg result = new();
            try
            {
                if (ReportService != null)
                {
                    // Entries bound to the template selector's own control name are removed from
                    // the ViewState's BindList before writing.
                    v.BindList.RemoveAll(a => a.ctrlname == "comboTemplate");
                    string path = mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml";
                    // Only the exact name "Default" maps to the user file. Any other name, such as
                    // "Weekly2", becomes Report/Weekly2.rs.
                    if (name != "Default")
                    {
                        path = mConfig.GetRootPath() + "/Report/" + name + ".rs";
                    }
                    result.Result = mConfig.XmlWrite(path, v);
                }
            }
            catch (Exception err)
            {
                result.Info = err.Message;
               PelteTor.Logger.Log.Error(err);
            }
            return result;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row reportheader");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-6 form-inline d-flex");
            builder.OpenComponent<PelbenorLabel>(6);
            builder.AddAttribute(7, "CtrlName", "comboTemplate");
            builder.AddAttribute(8, "Text", (string)Localizer["PrintTemplate"]);
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\r\n        ");
            builder.OpenComponent<PelbenorSelect>(10);
            builder.AddAttribute(11, "CtrlName", "comboTemplate");
            // The selector's value and items come from cfgName and cfgItems. Its change callback
            // goes through CfgNameChanged, which loads the chosen file.
            builder.AddAttribute(12, "Value", cfgName);
            builder.AddAttribute(13, "Items", cfgItems);
            builder.AddAttribute(14, "OnValueChanged", EventCallback.Factory.Create<string>(this, CfgNameChanged));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n    ");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-6 text-end");
            builder.OpenComponent<PelbenorButton>(19);
            builder.AddAttribute(20, "Text", (string)Localizer["ApplyButton"]);
            // The buttons use OnClickWithoutRender, so Apply and Save do not re-render this
            // header. Only the toasts give feedback.
            builder.AddAttribute(21, "OnClickWithoutRender", (Func<Task>)OnApply);
            builder.AddAttribute(22, "AuditModule", AuditModule.Report);
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\r\n        ");
            builder.OpenComponent<PelbenorButton>(24);
            builder.AddAttribute(25, "Text", (string)Localizer["SaveButton"]);
            builder.AddAttribute(26, "OnClickWithoutRender", (Func<Task>)OnSave);
            builder.AddAttribute(27, "AuditModule", AuditModule.Report);
            builder.CloseComponent();
            builder.AddMarkupContent(28, "\r\n\r\n        ");
            builder.OpenComponent<PopConfirmButton>(29);
            builder.AddAttribute(30, "Text", (string)Localizer["SaveAsButton"]);
            builder.AddAttribute(31, "Color", Color.Primary);
            // The save is performed only when the pop-confirm is confirmed. At that moment
            // SaveAsName holds whatever was typed into the body's input.
            builder.AddAttribute(32, "OnConfirm", (Func<Task>)OnSaveAsReportNameConfirm);
            builder.AddAttribute(33, "BodyTemplate", (RenderFragment)(builder2 =>
            {
                builder2.OpenElement(34, "div");
                builder2.AddAttribute(35, "class", "text-center");
                builder2.OpenComponent<BootstrapInput<string>>(37);
                builder2.AddAttribute(38, "Value", SaveAsName);
                // Typing updates SaveAsName directly, and ValueExpression points the input's
                // validation at the same field.
                builder2.AddAttribute(39, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { SaveAsName = value; }));
                builder2.AddAttribute(40, "ValueExpression", (Expression<Func<string>>)(() => SaveAsName));
                builder2.CloseComponent();
                builder2.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
