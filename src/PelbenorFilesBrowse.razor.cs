/*
 * Shows the entries directly inside a server directory as a clickable list, opens a dialog to view
 * one, downloads a file to the browser, and deletes one entry or the whole directory. InitLog
 * fills _items from LogPath, taking subdirectories when LogFolder is set and files otherwise.
 * BuildRenderTree passes _items to a ListView whose item template sends clicks to
 * OnListViewItemClick and delete confirmations to OnDeleteLogs. FileName is state shared between a
 * LogsTab in the dialog and the dialog's download button: the tab reports a name through
 * GetDownloadNameAsync, and the button downloads that name or falls back to the clicked entry.
 */
using System.Diagnostics.CodeAnalysis;

using BootstrapBlazor.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Renders its markup by hand in BuildRenderTree and has no Razor template of its own.
    /// </summary>
    public class PelbenorFilesBrowse : PelbenorComponentBase
    {
        [Inject, NotNull]
        DialogService? DialogService { get; set; }

        [Inject, NotNull]
        SwalService? SwalService { get; set; }

        [Inject, NotNull]
        DownloadService? DownloadService { get; set; }

        /// <summary>
        /// Read when the component initializes and again on each Update. A path that does not exist
        /// leaves the list as it was.
        /// </summary>
        [Parameter, NotNull, EditorRequired]
        public string? LogPath { get; set; }

        /// <summary>
        /// 是否显示目录 默认为 False 显示日志
        /// </summary>
        [Parameter]
        public bool LogFolder { get; set; }

        /// <summary>
        /// 显示名格式化函数
        /// </summary>
        [Parameter]
        public Func<string, string>? DisplayNameFormatter { get; set; }

        /// <summary>
        /// Passed unchanged to FilterLog, so it only has an effect in file mode without a
        /// FileTemplate.
        /// </summary>
        [Parameter]
        public Func<string, string>? LineFormatter { get; set; }

        /// <summary>
        /// 文件内容控件 模板
        /// </summary>
        [Parameter]
        public RenderFragment<string>? FileTemplate { get; set; }

        /// <summary>
        /// Receives the live _items list, so a header can show counts or actions that follow each
        /// refresh.
        /// </summary>
        [Parameter]
        public RenderFragment<List<Logs>>? HeaderTemplate { get; set; }

        [Inject]
        private IStringLocalizer<PelbenorFilesBrowse>? Localizer { get; set; }

        /// <summary>
        /// Given to every FileIcon in the list. The value does not filter which files are listed.
        /// </summary>
        [Parameter]
        public string IconExtension { get; set; } = ".log";

        [Parameter]
        public RenderFragment? IconTemplate { get; set; }

        /// <summary>
        /// 文件显示名
        /// </summary>
        string? FileName { get; set; }

        /// <summary>
        /// Rebuilt on each render, so class attributes passed by the caller are merged with the
        /// base class every time.
        /// </summary>
        string ClassString => CssBuilder.Default("pelbenor-logs")
            .AddClassFromAttributes(AdditionalAttributes)
            .Build();

        /// <summary>
        /// OnInitialized 方法
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The list is filled before the first render, so an existing directory shows its
            // entries immediately.
            InitLog();
        }

        private void InitLog()
        {
            // If the directory is missing, _items is not reset. A list built earlier is kept, and
            // on first load the list stays empty.
            if (Directory.Exists(LogPath))
            {
                if (LogFolder)
                {
                    // The enumeration returns full paths that start with LogPath. Sorting
                    // descending by the whole path puts "b" ahead of "a" when they share a prefix.
                    var ff = Directory.EnumerateDirectories(LogPath).OrderByDescending(s => s);
                    _items = ff.Select(s => new Logs() { Name = s }).ToList();
                }
                else
                {
                    var files = Directory.EnumerateFiles(LogPath).OrderByDescending(s => s);
                    _items = files.Select(s => new Logs() { Name = s }).ToList();
                }
            }
        }

        /// <summary>
        /// 更新方法
        /// </summary>
        public void Update()
        {
            // Re-reads the directory and asks for a render. Outside callers can use it after files
            // change on disk.
            InitLog();
            StateHasChanged();
        }

        /// <summary>
        /// Replaced with a new list on every InitLog. DeleteAll instead clears this same instance.
        /// </summary>
        private List<Logs> _items = new List<Logs>();

        private RenderFragment? GetHeaderTemplate()
        {
            return HeaderTemplate?.Invoke(_items);
        }

        private async Task OnListViewItemClick(Logs item)
        {
            // A name reported in an earlier dialog belongs to another folder, so each dialog starts
            // without one.
            FileName = null;
            // The footer lambda captures item and reads FileName only when clicked, so a name the
            // LogsTab reports after the dialog opens is still used.
            DialogOption option = new DialogOption()
            {
                // 标题使用文件名
                Title = Path.GetFileName(item.Name),
                Size = Size.ExtraLarge,
                Class = "pelbenor-meta-modal",
                // 拖拽窗体
                IsDraggable = true,
                BodyTemplate = GetBody(item),
                FooterTemplate = new RenderFragment(builder =>
                {
                    builder.OpenComponent<Button>(0);
                    builder.AddAttribute(1, nameof(Button.Text), Localizer!["DownloadButtonText"].Value);
                    builder.AddAttribute(2, nameof(Button.Icon), "fa-solid fa-cloud-download");
                    builder.AddAttribute(3, nameof(Button.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, async _ =>
                    {
                        try
                        {
                            // 从服务器下载文件到客户机
                            var name = FileName ?? item.Name;

                            // FileShare.ReadWrite lets the file open even while another handle has
                            // it open for writing, such as a log that is still being written.
                            using var stream = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            // Only the file name part is sent as the browser's download name, so
                            // the server path is not exposed.
                            await DownloadService.DownloadFromStreamAsync(Path.GetFileName(name), stream);
                        }
                        catch (Exception) { throw; }
                    }));
                    builder.CloseComponent();
                })
            };

            await DialogService!.Show(option);
        }

        private RenderFragment GetBody(Logs item)
        {
            return new RenderFragment(builder =>
            {
                // FileTemplate takes priority over both built-in bodies and receives the full path
                // of the entry.
                if (FileTemplate != null)
                {
                    builder.AddContent(0, FileTemplate(item.Name));
                }
                else if (LogFolder)
                {
                    builder.OpenComponent<LogsTab>(0);
                    builder.AddAttribute(1, "LogsPath", item.Name);
                    // This callback is the only place FileName is set to a non-null value, and
                    // only the folder body wires it.
                    builder.AddAttribute(2, "OnDownloadNameChanged", EventCallback.Factory.Create<string>(
                        this, e => GetDownloadNameAsync(e)));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<FilterLog>(0);
                    builder.AddAttribute(1, "FileName", item.Name);
                    builder.AddAttribute(2, "LineFormatter", LineFormatter);
                    builder.CloseComponent();
                }
            });
        }

        private Task GetDownloadNameAsync(string e)
        {
            FileName = e;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The path may be a file or a folder, depending on LogFolder.
        /// </summary>
        private Task OnDeleteLogs(Logs item)
        {
            try
            {
                // Names come from enumerating LogPath and already carry its prefix.
                var path = item.Name;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                else
                {
                    // Anything that is not an existing file is treated as a directory and removed
                    // recursively. If the path is neither, the exception is caught and logged and
                    // the list is not refreshed.
                    Directory.Delete(path, true);
                }
                // Re-enumerates the directory instead of removing the single item, so other
                // changes on disk also show up.
                Update();
            }
            catch (Exception ex) { Log.Error(ex); }

            return Task.CompletedTask;
        }

        public async Task DeleteAll()
        {
            try
            {
                // Deletion happens only when the user confirms the warning dialog.
                if (await SwalService!.ShowModal(new SwalOption()
                {
                    Category = SwalCategory.Warning,
                    Title = Localizer!["DeleteAllModalTitle"],
                    Content = Localizer!["DeleteAllModalContent"]
                }))
                {
                    // Recreating the directory right after the recursive delete keeps LogPath
                    // existing, so later InitLog calls still enumerate it. If the delete fails,
                    // the exception is logged and _items stays as it was.
                    Directory.Delete(LogPath!, true);
                    Directory.CreateDirectory(LogPath!);
                    _items.Clear();
                    base.StateHasChanged();
                }
            }
            catch (Exception ex) { Log.Error(ex); }
        }

        private string GetDisplayName(string name)
        {
            // Without a formatter, "/data/app.log" is shown as "app". A formatter that returns
            // null also falls back to this.
            return DisplayNameFormatter?.Invoke(name) ?? Path.GetFileNameWithoutExtension(name);
        }

        /// <summary>
        /// 渲染日志列表
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Attributes passed by the caller go first. The explicit class that follows is
            // ClassString, which already includes any class from them.
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", ClassString);
            builder.AddAttribute(3, "b-57f7j0bzm9");
            builder.OpenComponent<ListView<Logs>>(4);
            builder.AddAttribute(5, "Items", _items);
            builder.AddAttribute(6, "HeaderTemplate", GetHeaderTemplate());
            // Called once per Logs item. Each closure captures its own context for the click and
            // delete handlers.
            builder.AddAttribute(7, "BodyTemplate", (RenderFragment<Logs>)(context => body =>
            {
                body.OpenElement(8, "div");
                body.AddAttribute(9, "class", "log-body");
                body.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnListViewItemClick(context)));
                body.AddAttribute(11, "b-57f7j0bzm9");

                // 删除按钮
                body.OpenElement(12, "div");
                body.AddAttribute(13, "class", "log-del");
                // Clicks on the delete area do not reach the outer log-body handler, so pressing
                // delete does not also open the viewer dialog.
                body.AddEventStopPropagationAttribute(14, "onclick", true);
                body.AddAttribute(15, "b-57f7j0bzm9");
                body.OpenComponent<PopConfirmButton>(16);
                body.AddAttribute(17, "Color", Color.None);
                body.AddAttribute(18, "ConfirmButtonColor", Color.Danger);
                body.AddAttribute(19, "Icon", "fa-solid fa-plus");
                body.AddAttribute(20, "Content", Localizer!["DeleteContent"].Value);
                // The handler runs only after the popover is confirmed. OnDeleteLogs catches its
                // own errors and then refreshes the list.
                body.AddAttribute(21, "OnConfirm", new Func<Task>(() => OnDeleteLogs(context)));
                body.CloseComponent();
                body.CloseElement();
                body.AddMarkupContent(22, "\r\n                ");

                // 图标
                body.OpenElement(23, "div");
                body.AddAttribute(24, "class", "log-logo");
                body.AddAttribute(25, "b-57f7j0bzm9");
                body.OpenComponent<FileIcon>(26);
                body.AddAttribute(27, "Extension", IconExtension);
                body.AddAttribute(28, "IconColor", Color.Success);
                body.AddAttribute(29, "BackgroundTemplate", new RenderFragment(icon =>
                {
                    // A supplied IconTemplate replaces the default clipboard icon for every item.
                    if (IconTemplate != null)
                    {
                        icon.AddContent(30, IconTemplate);
                    }
                    else
                    {
                        icon.AddMarkupContent(31, "<i class=\"fa-regular fa-clipboard fa-3x\" b-57f7j0bzm9></i>");
                    }
                }));
                body.CloseComponent();
                body.CloseElement();
                body.AddMarkupContent(32, "\r\n                ");

                // 显示名
                body.OpenElement(33, "div");
                body.AddAttribute(34, "class", "log-text");
                body.AddAttribute(35, "b-57f7j0bzm9");
                // The full path stays in context.Name for clicks and deletion. Only the shown text
                // is shortened.
                body.AddContent(36, GetDisplayName(context.Name));
                body.CloseElement();

                body.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
