/*
 * Wraps a plugin, looked up by key through PelbenorPluginManager, in a div with class
 * pelbenor-plugin. When PluginKey is non-empty, OnParametersSet replaces ChildContent with a
 * fragment that renders the plugin's component type and passes it the injected PluginService. If
 * no component type is found, the fragment is a text message naming the key instead.
 * BuildRenderTree then emits whichever fragment ChildContent holds.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public class PelbenorPluginComponent : PelbenorComponentBase
    {
        [Parameter]
        public RenderFragment ChildContent { [return: NotNull]get; set; }

        [Parameter]
        public string PluginKey { [return: NotNull]get; set; }

        [Inject]
        IPluginService PluginService {[return: NotNull]get; set; }
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // With a null or empty key, ChildContent is left as the parent supplied it, so the div
            // shows the caller's own content.
            if(!string.IsNullOrEmpty(PluginKey))
            {
                var type = PelbenorPluginManager.GetPluginByKey(PluginKey)?.ComponentType;
                if(type != null)
                {
                    ChildContent = builder =>
                    {
                        builder.OpenComponent(0, type);
                        // The plugin component gets the service through an attribute named
                        // PluginService, so its type must declare a parameter with that name.
                        builder.AddAttribute(1, "PluginService", PluginService);
                        builder.CloseComponent();
                    };
                }
                else
                {
                    ChildContent = builder =>
                    {
                        builder.AddContent(0, $"未找到插件 {PluginKey}");
                    };
                }
            }
        }
        /// <summary>
        /// The plugin content always renders inside a div with class "pelbenor-plugin".
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "pelbenor-plugin");
            __builder.AddContent(2, ChildContent);
            __builder.CloseElement();
        }
    }
}
