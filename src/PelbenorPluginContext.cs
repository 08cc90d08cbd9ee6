/*
 * Loads a plugin assembly into its own AssemblyLoadContext and keeps the latest context for
 * RemovePlugin.
 */
using System.Reflection;
using System.Runtime.Loader;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    internal class PelbenorPluginContext
    {
        private AssemblyLoadContext PluginsAssemblyContext { get; set; }

        /// <summary>
        /// 加载插件
        /// </summary>
        /// <param name="assemblyPath"></param>
        /// <returns></returns>
        public Assembly? LoadPlugin(string assemblyPath)
        {
            Assembly? ret = null;
            try
            {
                // Each call replaces the stored context, which is named after the path and created
                // non-collectible. Load errors are logged, and null is returned.
                PluginsAssemblyContext = new AssemblyLoadContext(assemblyPath, false);
                ret = PluginsAssemblyContext.LoadFromAssemblyPath(assemblyPath);
            }
            catch (Exception exp)
            {
                Log.Error(exp);
            }
            return ret;
        }

        /// <summary>
        /// 卸载插件
        /// </summary>
        public void RemovePlugin()
        {
            // Unload runs only for a collectible context. When no context has been loaded, the
            // null checks skip it.
            if (PluginsAssemblyContext?.IsCollectible ?? false)
            {
                PluginsAssemblyContext?.Unload();
            }
        }
    }
}
