/*
 * Code-behind for ArgsSetting, giving the component a string localizer for its text.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PelteTor.Common;

namespace Pelbenor.Components.Core
{
    public partial class ArgsSetting
    {
        /// <summary>
        /// Blazor fills this property from dependency injection before rendering.
        /// </summary>
        [Inject]
        IStringLocalizer<ArgsSetting> Localizer { get; set; }
    }
}
