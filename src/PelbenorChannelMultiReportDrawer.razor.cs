/*
 * A right-side drawer without a backdrop that lists one compound across the selected packages,
 * driven from outside through Update. Update keeps the channel and compound between calls and
 * decides whether the drawer is open. It rebuilds the table context only while the drawer is open,
 * and the table itself is rendered only then. The close button just marks the drawer closed, and
 * it stays closed until an Update call forces it open or names a peak.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.Chroma;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Drawer with one compound of a channel across the selected packages: a row per file, then
    /// the mean and the RSD.
    /// </summary>
    public class PelbenorChannelMultiReportDrawer : PelbenorComponentBase
    {
        [Inject, NotNull]
        private IStringLocalizer<PelbenorChannelMultiReportDrawer>? Localizer { get; set; }

        [Inject, NotNull]
        private IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }

        [Inject, NotNull]
        private IChromaService? ChromaService { get; set; }

        public bool IsOpen { get; private set; }

        private int ChannelIndex { get; set; }

        private string? PeakName { get; set; }

        private DataTableDynamicContext? DataTableDynamicContext { get; set; }

        /// <summary>
        /// A peak name opens the drawer on that compound; force opens it on the last compound (the
        /// first of the channel when none or the channel changed); otherwise an open drawer is refreshed.
        /// </summary>
        public Task Update(int channelIndex, string? peakName, bool force)
        {
            // Compared before ChannelIndex is overwritten: switching channel drops the old
            // compound so a new default is picked below.
            if (channelIndex != ChannelIndex) PeakName = null;
            ChannelIndex = channelIndex;
            PeakName = peakName ?? PeakName;
            // Once open, the drawer stays open on later calls. On a closed drawer, Update(2, null,
            // false) only re-renders, while Update(2, null, true) opens it.
            IsOpen = IsOpen || force || peakName != null;
            if (IsOpen)
            {
                // With no compound yet, this takes the peak with the earliest apex time among
                // those PelbenorChroma.NamedPeaks gives for this channel across all selected
                // packages, or an empty name when there is none.
                PeakName ??= ChromaService.SelectedDatas.SelectMany(d => PelbenorChroma.NamedPeaks(d, channelIndex)).MinBy(p => p.apexTime)?.name ?? "";
                InitDataTableContext();
            }
            StateHasChanged();
            return Task.CompletedTask;
        }

        private void InitDataTableContext()
        {
            DataTableDynamicContext = ChromaService.InitSinglePeakReportTableContext(this, nameof(PelbenorChannelMultiReportDrawer), PeakName ?? "", () =>
            {
                InitDataTableContext();
                StateHasChanged();
            }, Localizer, PelbenorLocalizer, ChannelIndex);
        }

        private Task OnClickClose()
        {
            IsOpen = false;
            StateHasChanged();
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Drawer>(0);
            builder.AddAttribute(1, "Placement", Placement.Right);
            builder.AddAttribute(2, "ShowBackdrop", false);
            builder.AddAttribute(3, "IsOpen", IsOpen);
            builder.AddAttribute(4, "AllowResize", true);
            builder.AddAttribute(5, "class", "drawer-multi-report");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<DrawerHeader>(0);
                // The title is null until the drawer has been opened once.
                content.AddAttribute(1, "Title", PeakName);
                content.AddAttribute(2, "OnClose", new Func<Task>(OnClickClose));
                content.CloseComponent();
                if (IsOpen)
                {
                    content.OpenComponent<Table<DynamicObject>>(3);
                    content.AddAttribute(4, "DynamicContext", DataTableDynamicContext);
                    content.AddAttribute(5, "IsBordered", true);
                    content.AddAttribute(6, "IsStriped", true);
                    content.AddAttribute(7, "IsFixedHeader", true);
                    content.AddAttribute(8, "AllowResizing", true);
                    content.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
    }
}
