using Microsoft.Extensions.Localization;
using PelteTor.Logger;

namespace Pelbenor.Components.Core;

/// <summary>
/// The add-ons loaded from the plug-ins folder: their components by key, their menus for the ribbon,
/// and their chroma hooks.
/// </summary>
public static class PelbenorPluginManager
{
    private static readonly Dictionary<string, PluginComponent> _plugins = new();

    public static List<IPluginDescription> Descriptions { get; } = new();

    public static List<MenuItem> Menus { get; } = new();

    /// <summary>
    /// Loads each assembly in the folder; one that can't be loaded is logged and skipped, and of two
    /// components with one key the first loaded is kept.
    /// </summary>
    public static void LoadPlugins(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.GetFiles(folder, "*.dll").Order())
        {
            try
            {
                var types = new PelbenorPluginContext().LoadPlugin(file)?.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }) ?? [];
                foreach (var description in types.Where(typeof(IPluginDescription).IsAssignableFrom).Select(t => (IPluginDescription)Activator.CreateInstance(t)!))
                {
                    Descriptions.Add(description);
                    Menus.AddRange(description.GetMenus() ?? []);
                    foreach (var plugin in description.GetPlugins().Where(p => !_plugins.TryAdd(p.Key!, p)))
                    {
                        Log.Warn($"Add-on {file}: the key {plugin.Key} is taken");
                    }
                }
                ChromPluginManager.GetInstance().Models.AddRange(types.Where(typeof(IChromPluginModel).IsAssignableFrom).Select(t => (IChromPluginModel)Activator.CreateInstance(t)!));
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
    }

    public static PluginComponent? GetPluginByKey(string key) => _plugins.GetValueOrDefault(key);

    /// <summary>
    /// Adds the add-ons' menus as ribbon tabs, then lets each add-on change the ribbon.
    /// </summary>
    public static void ProcessMenu(List<RibbonTabItem> items, IStringLocalizer? localizer)
    {
        items.AddRange(Menus.Select(m => new RibbonTabItem { Text = m.Text, Url = m.Url, Icon = m.Icon }));
        Descriptions.ForEach(d => d.ProcessMenu(items, localizer));
    }
}
