/*
 * Data holders for report plots. PlotObject carries a plot's channel, data, size and options into
 * UpdatePlot. PlotResult returns a component type together with its parameters, and PlotTemplate
 * groups template items by category.
 */
using BootstrapBlazor.Components;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public class PlotObject
    {
        /// <summary>
        /// Echart channel data
        /// </summary>
        public string? Channel { get; set; }

        /// <summary>
        /// 当前选中的channel
        /// </summary>
        public string? CurrentChannel { get; set; }

        /// <summary>
        /// NotNull tells nullable analysis that reading CellConfig gives a non-null value, even
        /// though the property type allows null.
        /// </summary>
        [NotNull]
        public string? CellConfig { get; set; }

        public PlotViewReportCfg? Option { get; set; }

        /// <summary>
        /// 插件自定义配置
        /// </summary>
        public object? PluginPlotOption { get; set; }

        /// <summary>
        /// Echart data
        /// </summary>
        public string? Data { get; set; }

        public int Height { get; set; }

        public int Width { get; set; }
        
        public string? Type { get; set; }

        public string Key { get; set; } = null!;
    }

    public class PlotResult
    {
        /// <summary>
        /// Both properties are declared with null!, so they must be assigned by whoever builds the
        /// result.
        /// </summary>
        [NotNull]
        public Type Type { get; set; } = null!;

        [NotNull]
        public IDictionary<string, object> Parameters { get; set; } = null!;
    }

    public class PlotTemplate
    {
        public string? Category { get; set; }

        public IEnumerable<PlotTemplateItem>? Items { get; set; }
    }

    public class PlotTemplateItem
    {
        public string? Key { get; set; }

        public string? Name { get; set; }

        public string? Icon { get; set; }

        public string? Thumbnail { get; set; }

        public string? Type { get; set; }

        public object? Option { get; set; }
    }
}
