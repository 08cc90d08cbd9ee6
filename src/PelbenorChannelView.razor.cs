/*
 * Declares the injected localizer and the tab, integral-event and correction references; [NotNull]
 * only quiets nullable warnings, so they stay null until assigned, which is why correction calls
 * check for null.
 */
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json.Linq;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    public partial class PelbenorChannelView
    {
        [Inject]
        private IStringLocalizer<PelbenorChannelView> Localizer { get; set; }

        [NotNull]
        public Tab? PelbenorTab { get; set; }
        [NotNull]
        public PelbenorIntegralEvent? PelbenorIntegralEvent { get; set; }
        [NotNull]
        public PelbenorCorrection? PelbenorCorrection { get; set; }
    }
}
