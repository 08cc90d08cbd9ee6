/*
 * Describes a component that a plugin contributes, as returned by GetPlugins. ReportPlotType is a
 * separate record of name, icon and thumbnail.
 */
namespace Pelbenor.Components.Core
{
    /// <summary>
    /// 插件组件类
    /// </summary>
    public class PluginComponent
    {
        /// <summary>
        /// 获取或设置 唯一标识
        /// </summary>
        public string? Key { get; set; }

        public string? Name { get; set; }

        /// <summary>
        /// Get-only, so the component type is fixed by the constructor.
        /// </summary>
        public Type ComponentType { get; }

        public Dictionary<string, object>? ComponentParameters { get; set; }

        /// <summary>
        /// 菜单项名称
        /// </summary>
        public string? ParentMenuName { get; set; }

        public bool HasCss { get; set; }

        public bool IsPage { get; set; }

        /// <summary>
        /// 获取或设置 插件图片地址
        /// </summary>
        public string? ImageUrl { get; set; }

        /// <summary>
        /// Key, name and type are required. Parent menu name and parameters default to null, and
        /// HasCss, IsPage and ImageUrl keep their default values until set.
        /// </summary>
        public PluginComponent(string key, string name, Type componentType, string? parentMenuName = null, Dictionary<string, object>? componentParameters = null)
        {
            Key = key;
            Name = name;
            ComponentType = componentType;
            ParentMenuName = parentMenuName;
            ComponentParameters = componentParameters;
        }
    }

    public class ReportPlotType
    {
        public string? Name { get; set; }

        public string? Icon { get; set; }

        public string? Thumbnail { get; set; }
    }
}
