using Microsoft.Extensions.Localization;

namespace Pelbenor.Components.Core.Extensions
{
    /// <summary>
    /// 本地化扩展
    /// </summary>
    public static class IStringLocalizerExtensions
    {
        /// <summary>
        /// Wraps the first localizer together with the extra ones into a single PelbenorLocalizer.
        /// </summary>
        public static PelbenorLocalizer Combine(this IStringLocalizer localizer, params IStringLocalizer[] arguments)
        {
            return new PelbenorLocalizer(localizer, arguments);
        }
    }
}
