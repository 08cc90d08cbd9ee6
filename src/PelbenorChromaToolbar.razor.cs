/*
 * Code-behind for the chromatogram toolbar of one data package. Each action either opens a dialog
 * through DialogService or acts on DataSource directly. Integrate, save, sign and export
 * dereference DataSource without a check, so it must be set. Results go back to the host through
 * the OnOpen, OnIntegrated and OnSaveConfig callbacks, and save outcomes are shown as toasts.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Extensions.Localization;
using Pelbenor.Components.Core.Components.Data;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Chromatogram toolbar of one data package: open (select-data dialog), re-integrate, save, sign,
    /// print preview, plot export and the chroma settings.
    /// </summary>
    public partial class PelbenorChromaToolbar
    {
        [Parameter]
        public ChromDataPackage? DataSource { get; set; }

        [Parameter, NotNull]
        public IChromaService? ChromaService { get; set; }

        [Parameter]
        public int ChannelIndex { get; set; }

        /// <summary>
        /// Called when the select-data dialog closes: the chosen path (null if none) and channel.
        /// </summary>
        [Parameter]
        public Func<string?, int, Task>? OnOpen { get; set; }

        [Parameter]
        public Func<Task>? OnIntegrated { get; set; }

        [Parameter]
        public Func<Task>? OnSaveConfig { get; set; }

        [Inject, NotNull]
        private IStringLocalizer<PelbenorChromaToolbar>? Localizer { get; set; }

        [Inject, NotNull]
        private IStringLocalizer<ProCalib>? CalibLocalizer { get; set; }

        [Inject, NotNull]
        private DialogService? DialogService { get; set; }

        [Inject, NotNull]
        private ToastService? ToastService { get; set; }

        private Task ShowSelectDialog()
        {
            // The dialog's callback only stores the choice in these locals; OnOpen runs once on
            // close, with null and 0 when the dialog was closed without a choice.
            string? path = null;
            var channel = 0;
            return DialogService.Show(new DialogOption
            {
                Title = Localizer["OpenText"],
                Size = Size.ExtraLarge,
                ShowFooter = false,
                Component = BootstrapDynamicComponent.CreateComponent<PelbenorChromaSelectDataDialog>(new Dictionary<string, object?>
                {
                    [nameof(PelbenorChromaSelectDataDialog.Callback)] = new Func<string, int, Task>((p, c) => { (path, channel) = (p, c); return Task.CompletedTask; })
                }),
                OnCloseAsync = () => OnOpen?.Invoke(path, channel) ?? Task.CompletedTask
            });
        }

        private async Task Integrate()
        {
            DataSource!.Integrate();
            // Runs after Integrate returns; with no handler the integration still happens.
            if (OnIntegrated != null) await OnIntegrated();
        }

        /// <summary>
        /// Saves the package as its own calibration source, re-calibrated, with its results in the history.
        /// </summary>
        private async Task Save()
        {
            // On failure the message is localized with the calibration texts, not the toolbar's
            // own.
            var resp = PelbenorChromaExtensions.ReApply(DataSource!, -1);
            if (resp.Result) await ToastService.Success(Localizer["SaveText"], Localizer["SaveSucceed"]);
            else await ToastService.Error(Localizer["SaveText"], resp.Msg.ToString(CalibLocalizer));
        }

        /// <summary>
        /// The package is saved when the signature dialog closes, so a new signature is kept.
        /// </summary>
        private Task ShowSignDialog() => DialogService.Show(new DialogOption
        {
            Title = Localizer["SignText"],
            ShowFooter = false,
            Component = BootstrapDynamicComponent.CreateComponent<PelbenorSignuature>(new Dictionary<string, object?> { [nameof(PelbenorSignuature.DataSource)] = DataSource }),
            OnCloseAsync = () => { DataSource!.Save(); return Task.CompletedTask; }
        });

        /// <summary>
        /// The report view receives the same service, package and channel as the toolbar, so it
        /// previews the channel shown.
        /// </summary>
        private Task ShowPreviewDialog() => DialogService.Show(new DialogOption
        {
            Title = Localizer["PreviewText"],
            Size = Size.ExtraExtraLarge,
            Class = "pelbenor-print-dialog",
            ShowFooter = false,
            Component = BootstrapDynamicComponent.CreateComponent<ChromaReportView>(new Dictionary<string, object?>
            {
                [nameof(ChromaReportView.ChromaService)] = ChromaService,
                [nameof(ChromaReportView.DataSource)] = DataSource,
                [nameof(ChromaReportView.ChannelIndex)] = ChannelIndex
            })
        });

        /// <summary>
        /// The plot of the channel shown; csv and txt hold its signal (minutes, value).
        /// </summary>
        private Task ShowExportDialog()
        {
            // The channel is taken once when the dialog opens, and Channels[ChannelIndex] throws
            // if the index is past the package's channels; the plot model is null when none was
            // built for that index.
            var chan = DataSource!.Channels[ChannelIndex];
            return DialogService.Show(new DialogOption
            {
                Title = Localizer["ExportText"],
                ShowFooter = false,
                Component = BootstrapDynamicComponent.CreateComponent<PlotExportView>(new Dictionary<string, object?>
                {
                    [nameof(PlotExportView.PlotModel)] = ChromaService.PlotModels.ElementAtOrDefault(ChannelIndex),
                    [nameof(PlotExportView.CSVWriter)] = new Action<StreamWriter>(writer =>
                    {
                        // Time is the sample index times Interval divided by 60, so Interval 0.5
                        // and i = 120 give 1.00000. Invariant culture keeps '.' as the decimal
                        // mark, so the comma stays a field separator.
                        for (int i = 0; i < chan.Signal.Length; i++)
                            writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{i * chan.Info.Interval / 60:0.00000},{chan.Signal[i]:0.00000}"));
                    })
                })
            });
        }

        /// <summary>
        /// OnSaveConfig is handed on unchanged to the settings component.
        /// </summary>
        private Task ShowConfigDialog() => DialogService.Show(new DialogOption
        {
            Title = Localizer["ConfigText"],
            ShowFooter = false,
            Component = BootstrapDynamicComponent.CreateComponent<PelbenorChromaConfig>(new Dictionary<string, object?> { [nameof(PelbenorChromaConfig.OnSaveConfig)] = OnSaveConfig })
        });
    }
}
