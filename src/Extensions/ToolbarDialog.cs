/*
 * Helpers that open BootstrapBlazor dialogs and let the caller await the user's answer. Each one
 * makes a TaskCompletionSource, shows the dialog and returns that source's task, which is
 * completed by the save button or by the dialog's close handler. ShowDialog returns the text typed
 * or picked in an autocomplete box, or an empty string when the dialog closes without saving.
 * ShowSequenceEditorDialog returns the last SequenceItem the editor reported, set when the dialog
 * closes.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;
using Pelbenor.Components.Core.Components;
using Pelbenor.Components.Core.Components.Data;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core.Extensions
{
    public static class ToolbarDialog
    {
        public static async Task<string> ShowDialog(this DialogService service, ComponentBase component, string title, string name, string className, AuditModule audit, List<string> items, string labelText = "方法名称：", string footerSaveButtonText = "保存")
        {
            TaskCompletionSource<string> runTask = new TaskCompletionSource<string>();
            var op = CreateDialogOption(component, title, name, className, runTask, labelText, footerSaveButtonText, audit, items);
            await service.Show(op);
            // The result comes from the task completed by the save button or the close handler.
            return await runTask.Task;
        }

        private static DialogOption CreateDialogOption(ComponentBase component, string title, string name, string className, TaskCompletionSource<string> runTask, string labelText, string footerSaveButtonText, AuditModule audit, List<string> items)
        {
            // Records whether the dialog was closed through the save button, so the close handler
            // can tell saving from cancelling.
            var isConfirm = false;
            var op = new DialogOption
            {
                Class = className,
                Title = title,
                BodyTemplate = BootstrapDynamicComponent.CreateComponent<AutoComplete>(new Dictionary<string, object?>
                {
                    [nameof(AutoComplete.Value)] = name,
                    [nameof(AutoComplete.ValueChanged)] = EventCallback.Factory.Create<string>(component, v =>
                    {
                        // The captured name is updated on every change, so saving returns the
                        // latest text.
                        name = v;
                    }),
                    [nameof(AutoComplete.ShowLabel)] = true,
                    [nameof(AutoComplete.DisplayText)] = labelText,
                    [nameof(AutoComplete.Items)] = items.Distinct(),
                }).Render()
            };
            op.FooterTemplate = builder =>
            {
                builder.OpenComponent<PelbenorButton>(0);
                builder.AddAttribute(1, nameof(PelbenorButton.Icon), "fa-solid fa-save");
                builder.AddAttribute(2, nameof(PelbenorButton.Color), Color.Primary);
                builder.AddAttribute(3, nameof(PelbenorButton.Text), footerSaveButtonText);
                builder.AddAttribute(4, nameof(PelbenorButton.AuditModule), audit);
                builder.AddAttribute(5, nameof(PelbenorButton.OnClickWithoutRender), async () =>
                {
                    // The flag is set before closing so that OnCloseAsync does not complete the
                    // task with an empty string first.
                    isConfirm = true;
                    await op.CloseDialogAsync();
                    runTask.TrySetResult(name);
                });
                builder.CloseComponent();
            };

            op.OnCloseAsync = () =>
            {
                if (!isConfirm)
                {
                    // Closing any way other than saving returns an empty string; TrySetResult
                    // ignores a second completion.
                    runTask.TrySetResult("");
                }
                return Task.CompletedTask;
            };
            return op;
        }



        public static async Task<SequenceItem> ShowSequenceEditorDialog(this DialogService service, ComponentBase component, string title)
        {
            TaskCompletionSource<SequenceItem> runTask = new TaskCompletionSource<SequenceItem>();
            // Stays null if the editor never reports a value, so the caller may receive null.
            SequenceItem? value = null;
            var op = new DialogOption()
            {
                Title = title,
                ShowFooter = false,
                Component = BootstrapDynamicComponent.CreateComponent<SequenceEditor>(new Dictionary<string, object?>()
                {
                    [nameof(SequenceEditor.Value)] = value,
                    [nameof(SequenceEditor.ValueChanged)] = EventCallback.Factory.Create<SequenceItem>(component, v =>
                    {
                        value = v;
                    })
                }),
                OnCloseAsync = () =>
                {
                    // The result is fixed only when the dialog closes, whatever the editor last
                    // reported.
                    runTask.TrySetResult(value);
                    return Task.CompletedTask;
                }
            };
            await service.Show(op);
            return await runTask.Task;
        }
    }
}
