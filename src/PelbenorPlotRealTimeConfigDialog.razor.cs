/*
 * Blazor component logic that edits the bound plot configuration: it offers fixed preset X and Y
 * ranges, writes a parsed choice back into Config, and exposes the Y offset as a percentage.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PelteTor.DataDef;
using PelteTor.Common;

namespace Pelbenor.Components.Core
{
    public partial class PelbenorPlotRealTimeConfigDialog
    {
        [Parameter]
        [EditorRequired]
        public PlotCfg Config { get; set; } = new PlotCfg();

        List<string> _xRanges = new List<string>();
        List<string> _yRanges = new List<string>();
        [Inject]
        [NotNull]
        IStringLocalizer<PelbenorPlotRealTime>? Localizer { get; set; }

        /// <summary>
        /// Maps the stored fraction to a percent: 0.25 reads as 25, and entering 25 stores 0.25.
        /// </summary>
        private double YoffsetPercent
        {
            get { return Config.YOffset * 100; }
            set { Config.YOffset = value / 100; }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Presets are kept as strings; the change handlers parse the chosen one back into a
            // number.
            _xRanges.AddRange(new[] { "5", "10", "30", "60", "90" });
            _yRanges.AddRange(new[] { "20", "100", "500", "2000", "10000" });
        }

        private Task OnXRangeChanged(string v)
        {
            // Text that does not parse as a double leaves the current range unchanged.
            if (double.TryParse(v, out var range))
            {
                Config.XRange = range;
            }

            return Task.CompletedTask;
        }

        private Task OnYRangeChanged(string v)
        {
            // Same rule as the X handler.
            if (double.TryParse(v, out var range))
            {
                Config.YRange = range;
            }

            return Task.CompletedTask;
        }
    }
}
