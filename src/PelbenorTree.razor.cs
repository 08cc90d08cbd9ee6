/*
 * Renders a tree of string-valued nodes with an optional header, a right-click menu and a hidden
 * file input, and passes user actions to callbacks and services supplied by the parent. Each menu
 * action treats the clicked node's value as a path and acts only when that path is an existing
 * directory whose extension is ".data". Set-default, save-as and delete then hand the package from
 * ChromaService to the hidden PelbenorDataFuncs component. Rename keeps the folder and its edited
 * name in two fields that a dialog and its save callback share. The TreeView and DataFuncs
 * references are captured while rendering, so they are empty until the first render.
 */
using BootstrapBlazor.AzureTranslator;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    [JSModuleAutoLoader("./_content/Pelbenor.Components.Core/Components/PelbenorTree.razor.js", JSObjectReference = true)]
    public class PelbenorTree : PelbenorComponentBase
    {
        /// <summary>
        /// Name being edited in the rename dialog. OnRename seeds it, the dialog input writes it,
        /// and the save callback reads it.
        /// </summary>
        private string _text = default!;
        /// <summary>
        /// Full path of the node being renamed. The dialog's save callback reads it as the old name
        /// when save runs.
        /// </summary>
        private string _folder = default!;
        /// <summary>
        /// 获得 本地化资源实例
        /// </summary>
        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorTree>? Localizer { get; set; }

        /// <summary>
        /// 获得/设置 ChromaService 实例
        /// </summary>
        [Inject, Parameter]
        public IChromaService? ChromaService { get; set; }

        #region Toast服务
        /// <summary>
        /// 获得/设置 Toast 服务实例
        /// </summary>
        [Inject]
        [NotNull]
        private ToastService? Toast { get; set; }
        #endregion

        /// <summary>
        /// 获得/设置 TreeView 实例
        /// </summary>
        [NotNull]
        private TreeView<string>? TreeView { get; set; }

        /// <summary>
        /// Flipped on every dragenter and dragleave. An enter followed by a leave returns it to
        /// false, which removes the border again.
        /// </summary>
        private bool IsDragleave { get; set; }

        /// <summary>
        /// For example, with ShowHeader, IsFixedHeader and IsDragleave all true, this builds
        /// "pelbenor-tree is-fixed-header border border-primary", followed by any class passed
        /// through AdditionalAttributes.
        /// </summary>
        private string ClassString => CssBuilder.Default("pelbenor-tree")
            .AddClass("is-fixed-header", IsFixedHeader && ShowHeader)
            .AddClass("border border-primary", IsDragleave)
            .AddClassFromAttributes(AdditionalAttributes)
            .Build();

        /// <summary>
        /// 获得/设置 是否显示头部 默认为 true
        /// </summary>
        [Parameter]
        public bool ShowHeader { get; set; } = true;

        /// <summary>
        /// 获得/设置 是否开启头部固定 默认为 true
        /// </summary>
        [Parameter]
        public bool IsFixedHeader { get; set; } = true;

        /// <summary>
        /// 获得/设置 标题
        /// </summary>
        [Parameter]
        public string Title { get; set; } = "";

        /// <summary>
        /// 获得/设置 是否显示复选框
        /// </summary>
        [Parameter]
        public bool ShowCheckbox { get; set; }

        /// <summary>
        /// 获得/设置 是否显示搜索框 默认为 false
        /// </summary>
        [Parameter]
        public bool ShowSearch { get; set; }

        /// <summary>
        /// 获得/设置 搜索框是否固定 默认为 false
        /// </summary>
        [Parameter]
        public bool IsFixedSearch { get; set; }

        /// <summary>
        /// 获得/设置 是否显示工具条 默认为 false
        /// </summary>
        [Parameter]
        public bool ShowToolbar { get; set; }

        /// <summary>
        /// 获得/设置 Toolbar 中 Input 更新回调方法 默认 null
        /// </summary>
        [Parameter]
        public Func<string, string, Task<bool>>? OnUpdateCallbackAsync { get; set; }

        /// <summary>
        /// 获得/设置 手动选中数量限制 默认为 0
        /// </summary>
        [Parameter]
        public int MaxSelectedCount { get; set; }

        /// <summary>
        /// 获得/设置 选中数量超出限制时回调方法 默认为 null
        /// </summary>
        [Parameter]
        public Func<Task>? OnMaxSelectedCountExceed { get; set; }

        /// <summary>
        /// Called through OnClick after a node is clicked. When null, the click only toggles the
        /// node, since ClickToggleNode is on.
        /// </summary>
        [Parameter]
        public Func<TreeViewItem<string>, Task>? OnTreeItemClick { get; set; }
        /// <summary>
        /// 获得/设置 文件上传回调事件
        /// </summary>
        [Parameter]
        public Func<InputFileChangeEventArgs, Task>? OnFileUpload { get; set; }

        /// <summary>
        /// Receives this component and replaces the default title span inside the header div. It is
        /// used only when ShowHeader is true.
        /// </summary>
        [Parameter]
        public RenderFragment<PelbenorTree>? HeaderTemplate { get; set; }

        /// <summary>
        /// Get or sets a callback method which will be invoked when node checkbox is clicked. Default is null.
        /// </summary>
        [Parameter]
        [NotNull]
        public Func<List<TreeViewItem<string>>, Task>? OnTreeItemChecked { get; set; }

        /// <summary>
        /// 删除数据成功后回调方法 默认为 null
        /// </summary>
        [Parameter]
        public Func<string, Task>? OnDeleteAsync { get; set; }
        /// <summary>
        /// 另存方法成功后回调方法 默认为 null
        /// </summary>
        [Parameter]
        public Func<Task>? OnSaveAsAsync { get; set; }
        /// <summary>
        /// 重命名回调方法 默认为 null
        /// </summary>
        [Parameter]
        [NotNull]
        public Func<string, string, Task<bool>>? OnRenameAsync { get; set; }

        /// <summary>
        /// 获得/设置 绑定节点信息集合
        /// </summary>
        [Parameter]
        [NotNull]
        public List<TreeViewItem<string>>? Items { get; set; }

        /// <summary>
        /// Passed unchanged to the TreeView's own search. It has an effect only when ShowSearch is
        /// true.
        /// </summary>
        [Parameter]
        public Func<string, Task<List<TreeViewItem<string>>>>? OnSearchAsync { get; set; }

        /// <summary>
        /// 获得/设置 滚动选项
        /// </summary>
        [Parameter]
        [NotNull]
        public ScrollIntoViewOptions? TreeViewOptions { get; set; }

        /// <summary>
        /// Receives the clicked node's value as a string from the "CurrentMethodApply" menu item.
        /// It does no path or extension checks, unlike the other menu actions.
        /// </summary>
        [Parameter]
        [NotNull]
        public Func<string, Task>? OnApplyMethodCallback { get; set; }

        /// <summary>
        /// 获得/设置 DialogService 实例
        /// </summary>
        [Inject, NotNull]
        private DialogService? DialogService { get; set; }

        /// <summary>
        /// Set by the reference capture in BuildRenderTree. It stays empty until the first render,
        /// which is why the menu handlers test it for null.
        /// </summary>
        private PelbenorDataFuncs DataFuncs { get; set; } = default!;

        /// <summary>
        /// Fills in defaults for parameters the parent left empty. For example, a blank Title
        /// becomes the localized "Title" text.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (string.IsNullOrEmpty(Title))
                Title = Localizer["Title"];

            base.OnParametersSet();

            // Applied only when the parent passed no options. The default scrolls the selected
            // node smoothly to the vertical centre of the view.
            TreeViewOptions ??= new ScrollIntoViewOptions()
            {
                Behavior = ScrollIntoViewBehavior.Smooth,
                Block = ScrollIntoViewBlock.Center,
                Inline = ScrollIntoViewInline.Start
            };
        }

        /// <summary>
        /// Passes the root element id and the Interop object to the script module's init function.
        /// TriggerRename is marked JSInvokable so script code can call it.
        /// </summary>
        protected override Task InvokeInitAsync() => InvokeVoidAsync("init", Id, Interop);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", ClassString);
            // Both drag handlers only toggle IsDragleave and re-render. The root div's class then
            // gains or loses the primary border.
            builder.AddAttribute(3, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, OnDragenter));
            builder.AddAttribute(4, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, OnDragleave));
            // The same Id is handed to the script's init, so the script can locate this root
            // element.
            builder.AddAttribute(5, "id", Id);
            if (ShowHeader)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "pelbenor-tree-header");
                if (HeaderTemplate != null)
                {
                    builder.AddContent(8, HeaderTemplate(this));
                }
                else
                {
                    builder.OpenElement(9, "span");
                    builder.AddAttribute(10, "class", "mx-3");
                    builder.AddContent(11, Title);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // The tree and its context menu are rendered inside the zone, so a right-click on a
            // node opens the menu with that node's value.
            builder.OpenComponent<ContextMenuZone>(12);
            builder.AddAttribute(13, "ChildContent", RenderContextMenuZone);
            builder.CloseComponent();
            builder.OpenComponent<InputFile>(14);
            builder.AddAttribute(15, "hidden", "hidden");
            // The input is hidden, and every change event it raises is forwarded through OnChange
            // to OnFileUpload.
            builder.AddAttribute(16, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, e => OnChange(e)));
            builder.CloseComponent();
            builder.CloseElement();

            // Rendered as a sibling after the root div rather than inside it. It is used only
            // through the captured DataFuncs reference.
            builder.OpenComponent<PelbenorDataFuncs>(17);
            builder.AddComponentReferenceCapture(18, v => DataFuncs = (PelbenorDataFuncs)v);
            builder.CloseComponent();
        }

        /// <summary>
        /// Configures the TreeView with checkbox cascading both down to children and up to parents.
        /// Virtualization is off, and keyboard support is on.
        /// </summary>
        private RenderFragment RenderContextMenuZone => builder =>
        {
            builder.OpenComponent<TreeView<string>>(0);
            builder.AddAttribute(1, "ShowCheckbox", ShowCheckbox);
            builder.AddAttribute(2, "Items", Items);
            builder.AddAttribute(3, "ShowIcon", true);
            builder.AddAttribute(4, "ShowSearch", ShowSearch);
            builder.AddAttribute(5, "OnSearchAsync", OnSearchAsync);
            builder.AddAttribute(6, "IsVirtualize", false);
            builder.AddAttribute(7, "ClickToggleNode", true);
            builder.AddAttribute(8, "AutoCheckChildren", true);
            builder.AddAttribute(9, "AutoCheckParent", true);
            builder.AddAttribute(10, "EnableKeyboard", true);
            builder.AddAttribute(11, "ScrollIntoViewOptions", TreeViewOptions);
            builder.AddAttribute(12, "MaxSelectedCount", MaxSelectedCount);
            builder.AddAttribute(13, "OnMaxSelectedCountExceed", OnMaxSelectedCountExceed);
            // Children are produced on demand from the expanded node's value rather than from the
            // Items list.
            builder.AddAttribute(14, "OnExpandNodeAsync", new Func<TreeViewItem<string>, Task<IEnumerable<TreeViewItem<string>>>>(OnExpandNodeAsync));
            builder.AddAttribute(15, "OnTreeItemClick", new Func<TreeViewItem<string>, Task>(OnClick));
            builder.AddAttribute(16, "OnTreeItemChecked", OnTreeItemChecked);
            // ClearCheckedItems depends on this capture, so it must not be called before the first
            // render.
            builder.AddComponentReferenceCapture(17, v => TreeView = (TreeView<string>)v);
            builder.CloseComponent();

            builder.OpenComponent<ContextMenu>(18);
            builder.AddAttribute(19, "ChildContent", RenderContextMenu);
            builder.CloseComponent();
        };

        /// <summary>
        /// The five menu items share one pattern: each handler gets the menu item and the node's
        /// value. Most of them check that value as a path before acting.
        /// </summary>
        private RenderFragment RenderContextMenu => builder =>
        {
            builder.OpenComponent<ContextMenuItem>(0);
            builder.AddAttribute(1, "Text", (string)Localizer["SetDefault"]);
            builder.AddAttribute(2, "OnClick", new Func<ContextMenuItem, object, Task>(OnSetDefault));
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuItem>(3);
            builder.AddAttribute(4, "Text", (string)Localizer["CurrentMethodApply"]);
            builder.AddAttribute(5, "OnClick", new Func<ContextMenuItem, object, Task>(OnApplyMethod));
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuItem>(6);
            builder.AddAttribute(7, "Text", (string)Localizer["CurrentMethodSaveAs"]);
            builder.AddAttribute(8, "OnClick", new Func<ContextMenuItem, object, Task>(OnSaveMethod));
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuItem>(9);
            builder.AddAttribute(10, "Text", (string)Localizer["DataDelete"]);
            builder.AddAttribute(11, "OnClick", new Func<ContextMenuItem, object, Task>(OnDataDelete));
            builder.CloseComponent();

            builder.OpenComponent<ContextMenuItem>(12);
            builder.AddAttribute(13, "Text", (string)Localizer["Rename"]);
            builder.AddAttribute(14, "OnClick", new Func<ContextMenuItem, object, Task>(OnRename));
            builder.CloseComponent();
        };

        private async Task OnClick(TreeViewItem<string> item)
        {
            if (OnTreeItemClick != null)
            {
                await OnTreeItemClick(item);
            }
        }

        /// <summary>
        /// Builds the child items from the node's string value with GetDataTreeViewItems and wraps
        /// the synchronous result in a completed task.
        /// </summary>
        private static Task<IEnumerable<TreeViewItem<string>>> OnExpandNodeAsync(TreeViewItem<string> item)
        {
            return Task.FromResult(item.Value.GetDataTreeViewItems(true, true));
        }

        private void OnDragenter(DragEventArgs args)
        {
            IsDragleave = !IsDragleave;
            StateHasChanged();
        }

        private void OnDragleave(DragEventArgs args)
        {
            IsDragleave = !IsDragleave;
            StateHasChanged();
        }

        private async Task OnChange(InputFileChangeEventArgs args)
        {
            if (OnFileUpload != null)
            {
                await OnFileUpload(args);
            }
        }

        /// <summary>
        /// Delegates to the captured TreeView, which exists only after this component has rendered.
        /// </summary>
        public void ClearCheckedItems() => TreeView.ClearCheckedItems();

        private async Task OnApplyMethod(ContextMenuItem item, object val)
        {
            if (OnApplyMethodCallback != null)
            {
                await OnApplyMethodCallback(val.ToString()!);
            }
        }

        private async Task OnSetDefault(ContextMenuItem item, object val)
        {
            // Accepted only if it names an existing directory. For example, "D:\runs\a.data"
            // passes both checks, while "D:\runs\a" gets the NodeNotData warning.
            var path = val.ToString()!;
            if (!Directory.Exists(path))
            {
                await Toast.Warning(Localizer["Warning"], Localizer["PathNotExist", path ?? ""]);
            }
            else
            {
                var ext = Path.GetExtension(path);
                if (ext != ".data")
                {
                    await Toast.Warning(Localizer["Warning"], Localizer["NodeNotData", path ?? ""]);
                }
                else
                {
                    // If ChromaService or DataFuncs is missing, the action ends silently with no
                    // warning shown.
                    if (ChromaService != null && DataFuncs != null)
                    {
                        await DataFuncs.ApplyDefault(ChromaService, ChromaService.GetDataPackageFromPath(path));
                    }
                }
            }
        }

        private async Task OnSaveMethod(ContextMenuItem item, object val)
        {
            var path = val.ToString()!;
            if (!Directory.Exists(path))
            {
                await Toast.Warning(Localizer["Warning"], Localizer["PathNotExist", path ?? ""]);
            }
            else
            {
                var ext = Path.GetExtension(path);
                if (ext != ".data")
                {
                    await Toast.Warning(Localizer["Warning"], Localizer["NodeNotData", path ?? ""]);
                }
                else
                {
                    if (ChromaService != null && DataFuncs != null)
                    {
                        // OnSaveAsAsync runs only after ApplyProcMtd completes, so an exception
                        // there skips the callback.
                        await DataFuncs.ApplyProcMtd(ChromaService.GetDataPackageFromPath(path));
                        if (OnSaveAsAsync != null)
                        {
                            await OnSaveAsAsync();
                        }
                    }
                }
            }
        }

        private async Task OnDataDelete(ContextMenuItem item, object val)
        {
            var path = val.ToString()!;
            if (!Directory.Exists(path))
            {
                await Toast.Warning(Localizer["Warning"], Localizer["PathNotExist", path ?? ""]);
            }
            else
            {
                var ext = Path.GetExtension(path);
                if (ext != ".data")
                {
                    await Toast.Warning(Localizer["Warning"], Localizer["NodeNotData", path ?? ""]);
                }
                else
                {
                    if (ChromaService != null && DataFuncs != null)
                    {
                        // OnDeleteAsync receives the same path string that was checked above, and
                        // it runs only after DeleteData completes.
                        await DataFuncs.DeleteData(ChromaService, ChromaService.GetDataPackageFromPath(path));
                        if (OnDeleteAsync != null)
                        {
                            await OnDeleteAsync(path);
                        }
                    }
                }
            }
        }

        private async Task OnRename(ContextMenuItem item, object val)
        {
            // Unlike the other actions, rename checks only that the directory exists, not the
            // ".data" extension. It returns without a warning.
            if (OnRenameAsync == null) return;


            _folder = val.ToString()!;
            if (!Directory.Exists(_folder)) return;
            // Takes the last path segment without its extension. For example,
            // "D:\runs\sample.data" gives "sample" as the text to edit.
            _text = Path.GetFileNameWithoutExtension(_folder);

            // The save callback reads _folder and _text when save is pressed, so it passes the
            // full old path and whatever the user typed.
            await DialogService.Show(new DialogOption()
            {
                Title = Localizer["Rename"],
                BodyTemplate = RenderDialog,
                ShowSaveButton = true,
                OnSaveAsync = () => OnRenameAsync(_folder, _text),
            });
        }

        [JSInvokable]
        public async Task TriggerRename(int index)
        {
            // The index counts positions in the flattened Items list. An index past the end yields
            // null, and then nothing happens.
            var item = Items.ToFlat().ElementAtOrDefault(index);
            if (item != null)
            {
                // A new ContextMenuItem is created only to satisfy the handler's signature,
                // because OnRename ignores that argument.
                await OnRename(new ContextMenuItem(), item.Value);
            }
        }
        /// <summary>
        /// Rendered inside the rename dialog and bound to the _text field.
        /// </summary>
        private RenderFragment RenderDialog => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row form-inline g-3");
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "col-12");
                {
                    builder.OpenElement(0, "label");
                    builder.AddAttribute(1, "class", "form-label");
                    builder.AddContent(2, Localizer["Rename"]);
                    builder.CloseElement();
                    // Value, ValueChanged and ValueExpression together give the input two-way
                    // binding on _text. Each keystroke that is committed updates the field that
                    // the save callback reads.
                    builder.OpenComponent<BootstrapInput<string>>(3);
                    builder.AddAttribute(4, "Value", _text);
                    builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _text = v));
                    builder.AddAttribute(6, "ValueExpression", (Expression<Func<string>>)(() => _text));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        };
    }
}
