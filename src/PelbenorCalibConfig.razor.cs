/*
 * Code-behind for a Blazor component that auto-loads its JavaScript module and takes a
 * ChromDataPackage source plus a display flag from its parent.
 */
using BootstrapBlazor.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    [JSModuleAutoLoader("./_content/Pelbenor.Components.Core/Components/Data/PelbenorCalibConfig.razor.js")]
    public partial class PelbenorCalibConfig : PelbenorComponentBase
    {

        /// <summary>
        /// Filled by dependency injection; NotNull lets nullable analysis treat it as set before
        /// use.
        /// </summary>
        [Inject, NotNull]
        private IStringLocalizer<PelbenorCalibConfig>? Localizer { get; set; }


        /// <summary>
        /// Starts as null!, so the parent must bind it.
        /// </summary>
        [Parameter, NotNull]
        public ChromDataPackage DataSource { get; set; } = null!;


        /// <summary>
        /// Defaults to false when the parent omits it.
        /// </summary>
        [Parameter, NotNull]
        public bool IsShowSampleCoefCfg { get; set; } = false;

      
    }
}
