/*
 * Blazor dialog for choosing a chromatography data file and one of its channels. A tree lists the
 * data. Clicking a node whose value contains ".data" loads that package through ChromaService,
 * builds the channel list and previews channel 0. The channel selector switches the previewed
 * channel. The apply button passes the chosen path and channel index to Callback. The plot area is
 * only built after a package has been loaded.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;
using PelteTor.Chroma.Views;

namespace Pelbenor.Components.Core.Components.Data;
public class PelbenorChromaSelectDataDialog : ComponentBase
{

    [Inject]
    IChromaService ChromaService { [return: NotNullAttribute()] get; set; }

    [NotNull]
    List<TreeViewItem<string>>? _items;
    /// <summary>
    /// Stays null until the first ".data" click, and BuildRenderTree uses that null check to hide
    /// the channel selector and plot.
    /// </summary>
    [NotNull]
    ChromDataPackage? _dataSource;
    readonly PelbenorPlotViewManager _plotManager = new PelbenorPlotViewManager();
    /// <summary>
    /// One entry per ChromInfo.List item, valued by its position as text, so the third channel gets
    /// "2" and the Select&lt;int&gt; works in indexes.
    /// </summary>
    [NotNull]
    List<SelectedItem>? _channels;
    /// <summary>
    /// One index serves ChromaService.PlotModels, _dataSource.Channels and the value handed to
    /// Callback, so all three must stay in the same order.
    /// </summary>
    int _channelIndex;
    /// <summary>
    /// Holds the clicked node value plus a trailing "/", for example "Data/run1.data" becomes
    /// "Data/run1.data/".
    /// </summary>
    string _dataPath;
    /// <summary>
    /// The tree is loaded once here; later searches replace what PelbenorTree shows through
    /// OnSearchAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        _items = DataTreeExtensions.GetDataTreeViewItems(string.Empty, true, true, "Data").ToList();

    }
    /// <summary>
    /// 树型控件点击事件
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    private Task OnClick(TreeViewItem<string> item)
    {
        // Nodes without ".data" anywhere in their value, such as folders, change nothing and cause
        // no re-render.
        if (item.Value.Contains(".data"))
        {
            _dataPath = item.Value.ToString() + "/";
            _dataSource = ChromaService.GetDataPackageFromPath(_dataPath);
            // The plot models must be rebuilt for the new package before PlotModels[0] is read
            // below, or the preview would show the previous file.
            ChromaService.UpdatePlotModels(_dataSource);

            _channels = _dataSource.ChromInfo.List.Select((c, index) => new SelectedItem(index.ToString(), c.Name)).ToList();
            // A new file starts at its first channel, so the preview and the returned index agree.
            _channelIndex = 0;
            _plotManager.Init(ChromaService.PlotModels[0]);

            // Handlers passed as plain Func delegates are not EventCallbacks, so this component
            // re-renders only when asked.
            StateHasChanged();
        }

        return Task.CompletedTask;
    }

    private Task OnValueChanged(int v)
    {
        _channelIndex = v;
        // The plot manager is re-initialized from the model at the newly chosen index so the
        // preview follows the selector.
        _plotManager.Init(ChromaService.PlotModels[_channelIndex]);
        StateHasChanged();
        return Task.CompletedTask;
    }

    [Inject]
    IStringLocalizer<PelbenorChromaSelectDataDialog> Localizer { get; set; }


    /// <summary>
    /// 获得搜索树型数据方法
    /// </summary>
    /// <param name="searchText"></param>
    private static Task<List<TreeViewItem<string>>> OnSearchAsync(string searchText)
    {
        // An empty search brings back the full tree, using the same call as OnInitialized. Any
        // other text returns the filtered list.
        return Task.FromResult(string.IsNullOrEmpty(searchText) ? DataTreeExtensions.GetDataTreeViewItems(string.Empty, true, true, "Data").ToList() :
            DataTreeExtensions.GetSearchedTreeViewItems(string.Empty, searchText, true, "Data"));
    }

    [Parameter] [EditorRequired] public Func<string, int, Task>? Callback { [return: NotNullAttribute()] get; set; }

    private async Task OnClose()
    {
        // Receives the path and index current at close. Before any file click, the path field
        // still holds its default value and the index is 0.
        await Callback(_dataPath, _channelIndex);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed per call site. Numbers 11 to 21 appear only when a
        // package is loaded. The two CloseElement calls after the block close the plot div and
        // then the outer div, so the footer renders as a sibling.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pelbenor-chroma-select-dialog");
        builder.OpenComponent<PelbenorTree>(2);
        builder.AddAttribute(3, "Items", _items);
        builder.AddAttribute(4, "OnTreeItemClick", new Func<TreeViewItem<string>, Task>(OnClick));
        builder.AddAttribute(5, "OnSearchAsync", new Func<string, Task<List<TreeViewItem<string>>>>(OnSearchAsync));
        builder.AddAttribute(6, "ShowSearch", true);
        builder.AddAttribute(7, "ShowCheckbox", false);
        builder.AddAttribute(8, "ShowHeader", false);
        builder.CloseComponent();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "pelbenor-chroma-select-dialog-plot");
        if (_dataSource != null)
        {
            builder.OpenComponent<Select<int>>(11);
            builder.AddAttribute(12, "Items", _channels);
            builder.AddAttribute(13, "Value", _channelIndex);
            builder.AddAttribute(14, "OnValueChanged", new Func<int, Task>(OnValueChanged));
            builder.CloseComponent();
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "plot-view");
            builder.OpenComponent<PelbenorPlotChannel>(17);
            // Channels is indexed by a position taken from ChromInfo.List, so the two collections
            // must line up.
            builder.AddAttribute(18, "DataSource", _dataSource.Channels[_channelIndex]);
            builder.AddAttribute(19, "ChromaInfo", _dataSource.ChromInfo);
            builder.AddAttribute(20, "ShowTopToolbar", false);
            builder.AddAttribute(21, "ShowRightToolbar", false);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "form-footer");
        builder.OpenComponent<DialogCloseButton>(24);
        // OnClose runs when the dialog's close button is pressed, and it does so without
        // re-rendering this component.
        builder.AddAttribute(25, "OnClickWithoutRender", new Func<Task>(OnClose));
        builder.AddAttribute(26, "Color", Color.Primary);
        builder.AddAttribute(27, "Icon", "fa-solid fa-save");
        builder.AddAttribute(28, "Text", Localizer["ApplyText"].Value);
        builder.CloseComponent();
        builder.CloseElement();
    }

}
