/*
 * Renders a plot export form with a file name input, a button-style radio list of export formats
 * and footer buttons. Initialization fills the format choices from the names of PlotExportFormat
 * and seeds the name from FileName or a timestamp. The input callbacks keep _prefix and _suffix
 * current, and the export buttons pass the plot model, name, parsed format, DownloadService and
 * optional CSV callback to ExportPlot.
 */
using System.Diagnostics.CodeAnalysis;

using BootstrapBlazor.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using OxyPlot;

using PelteTor.Common;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    public class PlotExportView : ComponentBase
    {
        [Parameter]
        public string Title { get; set; } = "Plot Export View";

        [Parameter]
        public PlotModel? PlotModel { get; set; }

        [Parameter]
        public string FileName { get; set; } = "";

        [Parameter]
        public Action<StreamWriter>? CSVWriter { get; set; }

        [Inject, NotNull]
        private IStringLocalizer<PlotExportView>? Localizer { get; set; }

        [Inject, NotNull]
        private DownloadService? DownloadService { get; set; }

        /// <summary>
        /// Any exception is logged and swallowed, so the form still renders with whatever state was
        /// set before the failure.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Text and Value are both the enum name, so the value the radio list reports can
                // be parsed back with Enum.Parse in ExportAsync.
                _suffixItems =
                 System.Enum.GetNames<PlotExportFormat>().Select(r =>
                 {
                     return new SelectedItem { Text = r, Value = r };
                 }).ToList()
                ;

                // An empty or whitespace-only name is replaced by the local time formatted as
                // yyyyMMdd_HHmmss.
                if (string.IsNullOrWhiteSpace(FileName))
                {
                    FileName = $"{System.DateTime.Now:yyyyMMdd_HHmmss}";
                }
                // _prefix is the editable copy; later edits in the input change _prefix but never
                // write back to FileName.
                _prefix = FileName;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Does nothing when there is no model or the name is empty; a name of only spaces still
        /// passes because IsNullOrEmpty is used. The format is parsed on every call from _suffix,
        /// which only ever holds enum names from the default or the radio items.
        /// </summary>
        private async Task ExportAsync()
        {
            if(PlotModel != null && !string.IsNullOrEmpty(_prefix))
            {
                await PlotModel.ExportPlot(_prefix, System.Enum.Parse<PlotExportFormat>(_suffix), DownloadService, CSVWriter);
            }
        }

        private async Task CloseAsync()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs only the export; it is wired to the DialogCloseButton in the footer.
        /// </summary>
        private async Task ExportAndCloseAsync()
        {
            await ExportAsync();
        }

        private string _prefix;
        /// <summary>
        /// The default must equal one of the item Values built from the enum names so the radio
        /// list shows it as selected.
        /// </summary>
        private string _suffix = PlotExportFormat.svg.ToString();

        private async Task PrefixChanged(string value)
        {
            _prefix = value;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Only the selected Value is kept; the items collection is ignored.
        /// </summary>
        private async Task OnSuffixChanged(IEnumerable<SelectedItem> items, string value)
        {
            _suffix = value;
            await Task.CompletedTask;
        }

        private List<SelectedItem> _suffixItems = new List<SelectedItem>();

        /// <summary>
        /// Frames are built by hand with constant sequence numbers, which Blazor's diffing uses to
        /// match frames between renders, so they must stay literal and unique within each builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pelbenor-plot-export-view");

            // file name row
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "mb-3");
            builder.OpenComponent<BootstrapInputGroup>(6);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<BootstrapInputGroupLabel>(8);
                group.AddAttribute(9, "DisplayText", Localizer["ExportFileName"].Value);
                group.CloseComponent();
                group.AddMarkupContent(10, " ");
                group.OpenComponent<BootstrapInput<string>>(11);
                // Value is fed from _prefix and edits come back through PrefixChanged, so the
                // field and _prefix stay in step without two-way binding.
                group.AddAttribute(12, "Value", _prefix);
                group.AddAttribute(13, "OnValueChanged", new Func<string, Task>(PrefixChanged));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(14, " ");

            // file type row
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "mb-3");
            builder.OpenComponent<BootstrapInputGroup>(18);
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<BootstrapInputGroupLabel>(20);
                group.AddAttribute(21, "DisplayText", Localizer["FileType"].Value);
                group.CloseComponent();
                group.AddMarkupContent(22, " ");
                group.OpenComponent<RadioList<string>>(23);
                // The cast makes the attribute value match the Items parameter type of RadioList.
                group.AddAttribute(24, "Items", (IEnumerable<SelectedItem>)_suffixItems);
                group.AddAttribute(25, "IsButton", true);
                group.AddAttribute(26, "OnSelectedChanged", new Func<IEnumerable<SelectedItem>, string, Task>(OnSuffixChanged));
                group.AddAttribute(27, "Value", _suffix);
                group.AddAttribute(28, "Color", Color.Primary);
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(29, " ");

            // buttons
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "form-footer");
            builder.OpenComponent<DialogCloseButton>(33);
            builder.CloseComponent();
            builder.AddMarkupContent(34, " ");
            builder.OpenComponent<Button>(35);
            builder.AddAttribute(36, "Color", Color.Primary);
            // Passing this as the receiver makes the component re-render after the handler
            // completes.
            builder.AddAttribute(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
            builder.AddAttribute(38, "Icon", "fa-solid fa-file-export");
            builder.AddAttribute(39, "Text", Localizer["Export"].Value);
            builder.CloseComponent();
            builder.AddMarkupContent(40, " ");
            builder.OpenComponent<DialogCloseButton>(41);
            builder.AddAttribute(42, "Color", Color.Success);
            builder.AddAttribute(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAndCloseAsync));
            builder.AddAttribute(44, "Icon", "fa-solid fa-file-export");
            builder.AddAttribute(45, "Text", Localizer["ExportAndClose"].Value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
