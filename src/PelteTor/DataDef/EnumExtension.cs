using System.ComponentModel;
using System.Reflection;

namespace PelteTor.DataDef
{
    /// <summary>
    /// Language-aware enum texts. Without a language the plain Description is returned, the same
    /// text as BootstrapBlazor's ToDescriptionString; a member without one is described by its name.
    /// </summary>
    public static class EnumExtension
    {
        public static string GetDescription(this Enum value, LanguageDef? lan = null, bool showIcon = false)
        {
            var field = value.GetType().GetField(value.ToString());
            if (field == null) return value.ToString();
            if (lan == LanguageDef.zh_CN && field.GetCustomAttribute<LangDescAttribute>() is { } desc) return desc.Chinese;
            return field.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        public static List<string> GetDescs<T>(LanguageDef? lan = null) where T : struct, Enum
            => Enum.GetValues<T>().Select(v => v.GetDescription(lan)).ToList();

        /// <summary>
        /// The descriptions in the neutral language; a view state carries no language.
        /// </summary>
        public static List<string> GetDescs<T>(ViewState? view) where T : struct, Enum => GetDescs<T>((LanguageDef?)null);

        /// <summary>
        /// The member whose description in the given language is the text; the member named so when
        /// none is, and the default member for unknown text.
        /// </summary>
        public static T ParseFromDesc<T>(this string description, LanguageDef? lan = null) where T : struct, Enum
        {
            foreach (var v in Enum.GetValues<T>())
            {
                if (v.GetDescription(lan) == description) return v;
            }
            return Enum.TryParse<T>(description, out var named) ? named : default;
        }
    }
}
