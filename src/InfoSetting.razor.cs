/*
 * Code-behind for InfoSetting, giving the component a string localizer for its text.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PelteTor.Common;

namespace Pelbenor.Components.Core
{
    public partial class InfoSetting
    {
        /// <summary>
        /// Blazor fills this property from dependency injection before rendering.
        /// </summary>
        [Inject]
        IStringLocalizer<InfoSetting> Localizer { get; set; }
    }
}
