using BootstrapBlazor.Components;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Contract every add-on fulfils; only GetPlugins has no default body.
    /// </summary>
    public interface IPluginDescription
    {
        IEnumerable<PluginComponent> GetPlugins();


        /// <summary>
        /// 新增菜单项
        /// </summary>
        /// <returns></returns>
        public List<MenuItem>? GetMenus() => null;

        /// <summary>
        /// 扩展菜单项
        /// </summary>
        /// <param name="items"></param>
        public void ProcessMenu(List<RibbonTabItem> items)
        {
            // Default interface members are reached only through an IPluginDescription reference;
            // the class versions in CPluginDescriptionBase are separate members.
            ProcessMenu(items, null);
        }

        /// <summary>
        /// 扩展菜单项
        /// </summary>
        /// <param name="items"></param>
        /// <param name="localizer"></param>
        public void ProcessMenu(List<RibbonTabItem> items, IStringLocalizer? localizer)
        {

        }
    }
}
