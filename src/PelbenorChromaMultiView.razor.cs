/*
 * Keeps the selected channel and routes selection and crop actions to the child channel view.
 * OnParametersSet rebuilds the Select items from the package's chromatogram list, and a selection
 * change parses the item's value back into ChannelIndex.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public partial class PelbenorChromaMultiView : PelbenorComponentBase
    {

        [Parameter]
        public Func<DataInfo, Task>? OnChromaDeleted { get; set; }
        [Parameter]
        public ChromDataPackage DataSource { get; set; }

        [Parameter]
        [EditorRequired]
        public IChromaService ChromaService { [return: NotNull] get; set; }

        private int _chanIndex;
        public int ChannelIndex
        {
            // Clamps on every read and stores the result. No package or no channels gives 0, and
            // an index past the end drops to the last channel: 5 with 3 channels becomes 2.
            get
            {
                if (DataSource == null || DataSource.Channels.Count == 0)
                {
                    _chanIndex = 0;
                }
                else if (_chanIndex >= DataSource.Channels.Count)
                {
                    _chanIndex = DataSource.Channels.Count - 1;
                }
                return _chanIndex;
            }
            set
            {
                _chanIndex = value;
            }
        }
        private string? Value { get; set; }
        private IEnumerable<SelectedItem>? Items { get; set; }
        PelbenorChannelMultiView? PelbenorChannelTab { [return: NotNull] get; set; }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if (DataSource != null)
            {
                // Each item's value is its list position as text, so item "0" maps to channel 0;
                // OnSelectedItemChanged parses this back.
                Items = DataSource.ChromInfo.List.Select((c, index) => new SelectedItem(index.ToString(), c.Name));
                // Filled only while empty, so later parameter sets keep the user's selection.
                if (Value == null)
                {
                    Value = Items.FirstOrDefault()?.Value;
                }
            }
            // The child is null on the first parameter set; after that, every parameter set
            // refreshes the drawer with no row name and without forcing.
            PelbenorChannelTab?.ShowDetail(null);
        }

        private async Task OnChannelChanged(int channel)
        {
            if (PelbenorChannelTab != null)
            {
                await PelbenorChannelTab.Invalidate(channel);
            }
        }

        private async Task OnSelectedItemChanged(SelectedItem item)
        {
            ChannelIndex = int.Parse(item.Value);
            if (OnChannelChanged != null)
            {
                await OnChannelChanged(ChannelIndex);
                await PelbenorChannelTab.ShowDetail(null);
            }
        }

        private Task ShowDetail(string name)
        {
            return PelbenorChannelTab.ShowDetail(name, true);
        }
    }
}
