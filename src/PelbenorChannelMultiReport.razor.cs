/*
 * Shows one table of per-compound statistics for the channel at ChannelIndex, using a table
 * context built by IChromaService. The context is rebuilt on every parameter set. It is also
 * rebuilt, and the component re-rendered, whenever the service calls back the refresh action
 * handed to it. Clicking a row sends that row's compound name, read from its Guid column, to
 * OnClickRowCallback.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Statistics of one channel across the selected packages, a row per compound; a row click
    /// hands on the compound's name.
    /// </summary>
    public class PelbenorChannelMultiReport : PelbenorComponentBase
    {
        [Inject, NotNull]
        private IStringLocalizer<PelbenorChannelMultiReport>? Localizer { get; set; }

        [Inject, NotNull]
        private IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }

        [Parameter, NotNull]
        public IChromaService? ChromaService { get; set; }

        [Parameter]
        public int ChannelIndex { get; set; }

        [Parameter]
        public Func<string, Task>? OnClickRowCallback { get; set; }

        private DataTableDynamicContext? DataTableDynamicContext { get; set; }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            InitDataTableContext();
        }

        private void InitDataTableContext()
        {
            // The refresh action calls this method again, so each rebuild hands the service a
            // fresh action along with the new context.
            DataTableDynamicContext = ChromaService.InitMultiReportTableContext(this, nameof(PelbenorChannelMultiReport), () =>
            {
                InitDataTableContext();
                StateHasChanged();
            }, Localizer, PelbenorLocalizer, ChannelIndex);
        }

        /// <summary>
        /// The hidden "Guid" column holds the compound name.
        /// </summary>
        private Task OnClickRow(DynamicObject row)
        {
            var name = row.GetValue("Guid")?.ToString();
            // A row without a name, or no callback set, is ignored.
            return OnClickRowCallback != null && !string.IsNullOrEmpty(name) ? OnClickRowCallback(name) : Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Table<DynamicObject>>(0);
            builder.AddAttribute(1, "DynamicContext", DataTableDynamicContext);
            builder.AddAttribute(2, "class", "pelbenor-multi-report");
            builder.AddAttribute(3, "IsBordered", true);
            builder.AddAttribute(4, "IsStriped", true);
            builder.AddAttribute(5, "IsFixedHeader", true);
            builder.AddAttribute(6, "AllowResizing", true);
            // Clicking a row also selects it.
            builder.AddAttribute(7, "ClickToSelect", true);
            builder.AddAttribute(8, "OnClickRowCallback", new Func<DynamicObject, Task>(OnClickRow));
            builder.CloseComponent();
        }
    }
}
