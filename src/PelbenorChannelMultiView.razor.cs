/*
 * Holds the parameters and the two entry points a parent uses. Invalidate switches the rendered
 * channel and re-renders, and ShowDetail forwards a row name to the captured drawer.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public partial class PelbenorChannelMultiView : PelbenorComponentBase
    {

        /// <summary>
        /// 获得/设置 Tab 组件实例
        /// </summary>
        public Tab PelbenorTab { [return: NotNull] get; set; }
        [Parameter]
        public ChromDataPackage DataSource { get; set; }

        [Parameter]
        public int ChannelIndex { get; set; }
        [Parameter]
        [EditorRequired]
        public IChromaService ChromaService { [return: NotNull] get; set; }
        PelbenorChannelMultiReportDrawer _detail;
        public Task Invalidate(int channelIndex)
        {
            // Sets the parameter directly and re-renders; the value lasts only until the parent
            // next supplies ChannelIndex, which replaces it.
            ChannelIndex = channelIndex;
            StateHasChanged();
            return Task.CompletedTask;
        }
        public Task ShowDetail(string name, bool force = false)
        {
            // The drawer exists only after a render with a non-null DataSource, so calls made
            // before that complete at once.
            if (_detail == null) 
                return Task.CompletedTask;
            return _detail.Update(ChannelIndex,  name, force);
        }
    }
}
