/*
 * Shows a report for a chromatogram data package inside the page. On initialisation a background
 * task exports the package and the selected data as an HTML5 file under the web root's report
 * folder; until it is done the component renders a spinner and a loading text, then an iframe
 * pointing at that file. Loading starts true and only the task clears it, so without both a
 * service and a data source no task runs and the spinner stays. Disposal deletes the exported
 * file.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Hosting;
using BootstrapBlazor.Components;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using PelteTor.Chroma;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    public class ChromaReportView : PelbenorComponentBase
    {
        /// <summary>
        /// Chooses between the spinner and the iframe; set by the background task and read during
        /// rendering.
        /// </summary>
        bool Loading { get; set; }

        [Parameter]
        public IChromaService? ChromaService { get; set; }

        [Parameter]
        public ChromDataPackage? DataSource { get; set; }

        [Parameter]
        public int ChannelIndex { get; set; }


        [Inject]
        [NotNull]
        IWebHostEnvironment EnvironmentService { get; set; } = null!;

        [Inject]
        [NotNull]
        ToastService ToastService { get; set; } = null!;

        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorChromaToolbar>? Localizer { get; set; }

        /// <summary>
        /// First the unique target path, then replaced by the path that Export returns.
        /// </summary>
        string? ReportFileName { get; set; }

        #region Method

        protected override void OnInitialized()
        {
            Loading = true;
            if (ChromaService is not null && DataSource is not null)
            {
                Task.Run(async () =>
                {
                    string rootFolderPath = EnvironmentService.WebRootPath + "/report/";
                    if (!Directory.Exists(rootFolderPath))
                    {
                        Directory.CreateDirectory(rootFolderPath);
                    }

                    // Every view writes to its own file, so views open at the same time never
                    // show or delete each other's report.
                    ReportFileName = Path.Combine(rootFolderPath, $"report{Guid.NewGuid():N}.html");
                    if (File.Exists(ReportFileName))
                    {
                        File.Delete(ReportFileName);
                    }

                    // The shared report instance is loaded with the data before it exports, so
                    // Init must come before Export.
                    PelbenorReport.GetInstance().InitReport(DataSource, ChromaService.SelectedDatas, ChannelIndex);
                    ReportFileName = PelbenorReport.GetInstance().Export(ReportFileName, "HTML5");

                    // On an empty export path Loading stays true, so the spinner remains after the
                    // warning.
                    if (string.IsNullOrEmpty(ReportFileName))
                    {
                        await ToastService.Warning(Localizer["ToastDownloadTitle"], Localizer["ToastDownloadWaringContent1"], true);
                        return;
                    }

                    Loading = false;
                    // The task runs off the render context, so the re-render is requested through
                    // InvokeAsync.
                    await InvokeAsync(StateHasChanged);
                }).ContinueWith(t =>
                {
                    // A failure that throws is told like an export failure.
                    Log.Error(t.Exception!.GetBaseException());
                    return ToastService.Warning(Localizer["ToastDownloadTitle"], Localizer["ToastDownloadWaringContent1"], true);
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Loading)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "text-center mt-5");

                builder.OpenComponent<BootstrapBlazor.Components.Spinner>(2);
                builder.AddAttribute(3, "Color", BootstrapBlazor.Components.Color.Primary);
                builder.CloseComponent();

                builder.AddMarkupContent(4, "\r\n        ");


                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "mt-5");
                builder.AddContent(7, Localizer["PrintViewLoadingText"]);
                builder.CloseElement();

                builder.CloseElement();
            }
            else
            {
                // Only the file name goes into the link, served from the /report/ folder that the
                // task writes to in the web root.
                builder.AddMarkupContent(8, $"<iframe style=\"width:100%;height:100%\" src=\"/report/{Path.GetFileName(ReportFileName)}\" id=\"reportframe\"></iframe>");
            }
        }

        /// <summary>
        /// The view's report file goes with the view.
        /// </summary>
        protected override ValueTask DisposeAsync(bool disposing)
        {
            // File.Exists is false for a null path, so a view disposed before its export finished
            // deletes nothing.
            if (disposing && File.Exists(ReportFileName))
            {
                File.Delete(ReportFileName);
            }
            return base.DisposeAsync(disposing);
        }
        #endregion

    }
}
