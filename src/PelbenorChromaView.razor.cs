using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Localization;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// One data package: channel select and chromatogram toolbar above PelbenorChannelView. The
    /// package shown is the session's selection (IChromaService.SelectedDatas) and the source of its plots.
    /// </summary>
    public partial class PelbenorChromaView
    {
        [Parameter]
        public ChromDataPackage? DataSource { get; set; }

        [Parameter]
        public EventCallback<ChromDataPackage?> DataSourceChanged { get; set; }

        [Parameter, EditorRequired, NotNull]
        public IChromaService? ChromaService { get; set; }

        /// <summary>
        /// Called after the chroma settings were saved.
        /// </summary>
        [Parameter]
        public Func<Task>? OnSaveConfig { get; set; }

        [Inject, NotNull]
        private IStringLocalizer<PelbenorChromaView>? Localizer { get; set; }

        private int ChannelIndex { get; set; }

        private List<SelectedItem> Items { get; set; } = [];

        private PelbenorChannelView? ChannelView { get; set; }

        private ChromDataPackage? _shown;

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if (!ReferenceEquals(DataSource, _shown)) Show(0);
        }

        private void Show(int channel)
        {
            _shown = DataSource;
            ChannelIndex = channel;
            ChromaService.UpdatePlotModels(DataSource!);
            ChromaService.SelectedDatas.Clear();
            if (DataSource != null) ChromaService.SelectedDatas.Add(DataSource);
            Items = DataSource?.ChromInfo.List.Select((c, i) => new SelectedItem(i.ToString(), c.Name)).ToList() ?? [];
        }

        private Task OnSelectedItemChanged(SelectedItem item)
        {
            ChannelIndex = int.Parse(item.Value);
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the package chosen in the select-data dialog at its channel; without one, restores
        /// the plots of the package shown (the dialog's preview replaced them).
        /// </summary>
        private async Task Open(string? path, int channel)
        {
            if (!string.IsNullOrEmpty(path) && ChromaService.GetDataPackageFromPath(path) is { } data)
            {
                DataSource = data;
                await DataSourceChanged.InvokeAsync(data);
            }
            else channel = ChannelIndex;
            Show(channel);
            StateHasChanged();
        }

        /// <summary>
        /// After re-integration the plots are rebuilt and the plot tab is shown.
        /// </summary>
        private async Task OnIntegrated()
        {
            ChromaService.UpdatePlotModels(DataSource!);
            if (ChannelView?.PelbenorIntegralEvent != null) await ChannelView.PelbenorIntegralEvent.OnConfigure();
            StateHasChanged();
        }
    }
}
