/*
 * Shows each file of LogsPath, sorted, in its own tab with the file's log view inside, and tells
 * the parent which file is current. That is the first file whenever parameters are set, and the
 * clicked file on a tab click.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelbenor.Components.Core;

/// <summary>
/// The log files of one folder, one tab per file; reports the file shown so the dialog downloads it.
/// </summary>
public class LogsTab : ComponentBase
{
    [Parameter, EditorRequired]
    public string LogsPath { get; set; } = "";

    [Parameter]
    public EventCallback<string> OnDownloadNameChanged { get; set; }

    private List<string> Files { get; set; } = [];

    protected override async Task OnParametersSetAsync()
    {
        // A missing folder gives no tabs, and then the callback is not raised.
        Files = Directory.Exists(LogsPath) ? Directory.GetFiles(LogsPath).Order().ToList() : [];
        if (Files.Count > 0) await OnDownloadNameChanged.InvokeAsync(Files[0]);
    }

    /// <summary>
    /// Tabs show bare file names, so the full path is found by name; if none matches, null is
    /// reported.
    /// </summary>
    private Task OnClickTabItem(TabItem item) => OnDownloadNameChanged.InvokeAsync(Files.Find(f => Path.GetFileName(f) == item.Text));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tab>(0);
        // Only the active tab's log view is built.
        builder.AddAttribute(1, "IsOnlyRenderActiveTab", true);
        builder.AddAttribute(2, "OnClickTabItemAsync", (Func<TabItem, Task>)OnClickTabItem);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(tabs =>
        {
            foreach (var file in Files)
            {
                tabs.OpenComponent<TabItem>(4);
                // Keys tie each tab and its log view to a file path, so a changed file list does
                // not reuse another file's view.
                tabs.SetKey(file);
                tabs.AddAttribute(5, "Text", Path.GetFileName(file));
                tabs.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<FilterLog>(7);
                    content.SetKey(file);
                    content.AddAttribute(8, "FileName", file);
                    content.CloseComponent();
                }));
                tabs.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
