/*
 * Code-behind for MethodSetting, giving the component a string localizer for its text.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PelteTor.Common;

namespace Pelbenor.Components.Core
{
    public partial class MethodSetting
    {
        /// <summary>
        /// Blazor fills this property from dependency injection before rendering.
        /// </summary>
        [Inject]
        IStringLocalizer<MethodSetting> Localizer { get; set; }
    }
}
