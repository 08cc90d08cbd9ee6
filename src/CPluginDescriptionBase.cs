/*
 * Provides a do-nothing base for plugin descriptions. Every member is virtual and returns an empty
 * collection or null, or does nothing, so a plugin subclass overrides only the parts it supplies.
 * The small classes below carry what those overrides hand back. Panels and events build Blazor
 * RenderFragments from a CPluginPanelParameter, and PlotSvgResult holds the SVG text and options
 * of a rendered plot.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;
namespace Pelbenor.Components.Core
{
    /// <summary>
    /// 插件基类
    /// </summary>
    public class CPluginDescriptionBase : ICPluginDescription, IPluginDescription
    {
        /// <summary>
        /// Array.Empty returns one shared empty array. The List-returning members below create a
        /// new list on each call, so a caller may add to those lists without changing later
        /// results.
        /// </summary>
        public virtual IEnumerable<PluginComponent> GetPlugins() => Array.Empty<PluginComponent>();

        /// <summary>
        /// Returns null, meaning no panel for any title, until a subclass overrides it.
        /// </summary>
        public virtual CPluginPanel? GetPanelByTitle(string title, CPluginPanelParameter parameter) => null;

        public virtual List<string> GetStylesheetsByTitle(string title) => new();

        public virtual List<CPluginPanel> GetDataPanels() => new();

        public virtual List<CPluginEvent> GetEvents() => new();

        public virtual List<CPluginPanel> GetChanelPanels() => new();

        /// <summary>
        /// 获取报表统计类型
        /// </summary>
        /// <returns></returns>
        public virtual List<Type> GetReportTypes() => new();

        /// <summary>
        /// 获取报表统计图类型模板
        /// </summary>
        /// <returns></returns>
        public virtual List<PlotTemplate> GetReportPlotTemplates() => new();

        /// <summary>
        /// 更新报表统计图
        /// </summary>
        /// <param name="plot">plot配置</param>
        /// <param name="data">数据</param>
        /// <param name="index">通道Index参数</param>
        /// <param name="items">通道名称</param>
        /// <returns></returns>
        public virtual PlotResult? UpdatePlot(PlotObject plot, ChromDataPackage data, int index, List<string> items) => null;

        /// <summary>
        /// 获取svg
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="chanIndex">通道IndexId</param>
        /// <param name="options">自定义参数</param>
        /// <param name="width">svg宽度说明</param>
        /// <param name="height">svg高度</param>
        /// <param name="selectedComponent">选中组分</param>
        /// <returns></returns>
        public virtual PlotSvgResult? GenSvgFromData(ChromDataPackage data, int chanIndex, object? options, int width, int height, string selectedComponent) => null;

        /// <summary>
        /// 获取报表变量
        /// </summary>
        /// <param name="variables"></param>
        /// <param name="data">数据</param>
        /// <param name="index">通道IndexId</param>
        /// <param name="filter"></param>
        /// <param name="selectedComponent"></param>
        /// <param name="componentName"></param>
        /// <returns></returns>
        public virtual List<VariableResult> GetReportVariableResults(List<VariableList> variables, ChromDataPackage data, int index, PeakFilter filter, string selectedComponent, string componentName) => new();

        /// <summary>
        /// 获取报表横坐标变量
        /// </summary>
        /// <param name="data"></param>
        /// <param name="additionalData"></param>
        /// <param name="channelName"></param>
        /// <param name="componentName"></param>
        /// <returns></returns>
        public virtual List<VariableObject> GetReportCategoryVariables(ChromDataPackage data, List<ChromDataPackage> additionalData, string channelName, string componentName) => new();

        /// <summary>
        /// 扩展菜单项
        /// </summary>
        /// <param name="items"></param>
        public virtual void ProcessMenu(List<RibbonTabItem> items)
        {
            // The one-argument overload forwards with a null localizer. Through virtual dispatch,
            // a subclass that overrides only the two-argument overload handles both calls. The
            // base two-argument version leaves the menu list unchanged.
            ProcessMenu(items, null);
        }

        /// <summary>
        /// 扩展菜单项
        /// </summary>
        /// <param name="items"></param>
        /// <param name="localizer"></param>
        public virtual void ProcessMenu(List<RibbonTabItem> items, IStringLocalizer? localizer)
        {

        }
    }

    public class CPluginEvent
    {
        /// <summary>
        /// Declared non-null with null!, so whoever builds an event must set both Key and the
        /// handler; nothing here checks that they are set.
        /// </summary>
        public string Key { get; set; } = null!;

        public Func<CPluginPanelParameter, RenderFragment> GetEventHanlder { get; set; } = null!;
    }

    public class CPluginPanel
    {
        public string? Title { get; set; }

        public Func<Task>? OnVisibleChanged { get; set; }

        /// <summary>
        /// Defaults to true, so a panel is shown unless its creator sets it to false.
        /// </summary>
        public bool Visible { get; set; } = true;

        public string Key { get; set; } = null!;

        /// <summary>
        /// Optional factory that turns the parameter (channel index, data and owning panel) into
        /// the panel's rendered content.
        /// </summary>
        public Func<CPluginPanelParameter, RenderFragment>? GetPanel { get; set; }


        public Func<CPluginPanelParameter, Task>? OnClickTitleBarCallback { get; set; }
    }

    /// <summary>
    /// Passed to GetPanel, GetEventHanlder and OnClickTitleBarCallback. DataSource and Panel may be
    /// null, so handlers must check them before use.
    /// </summary>
    public class CPluginPanelParameter
    {
        public int ChannelIndex { get; set; }

        public ChromDataPackage? DataSource { get; set; }

        public CPluginPanel? Panel { get; set; }
    }

    /// <summary>
    /// Result of GenSvgFromData: the SVG markup as a string plus an untyped options object.
    /// </summary>
    public class PlotSvgResult
    {
        public string? SvgStr { get; set; }

        public object? SvgOpt { get; set; }
    }
}
