/*
 * Maps a culture to the LanguageDef enum and turns a DisplayMsg into localized text through an
 * IStringLocalizer.
 */
using System.Globalization;
using PelteTor.Common;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core {
    public static class LanguageDefExtensions
    {
        public static LanguageDef ToLanguageDef(this CultureInfo culture)
        {
            LanguageDef lan = LanguageDef.en_US;
            // A name like "zh-CN" becomes "zh_CN" for the parse, and a name with no matching
            // member, such as the invariant culture's empty one, gives en_US.
            if (Enum.TryParse(culture.Name.Replace("-", "_"), out LanguageDef def))
            {
                lan = def;
            }		
            return lan;
        }

        //
        // 摘要:
        //     从显示信息中获取错误消息
        //
        public static string ToString(this DisplayMsg msg, Microsoft.Extensions.Localization.IStringLocalizer localizer)
        {
            string msgstr;
            if (msg.Params.Any())
            {
                List<object> paras = new List<object>();
                foreach (object p in msg.Params)
                {
                    Type type = p.GetType();
                    // String parameters are themselves looked up as localizer keys before being
                    // placed in the message format, while other values pass unchanged.
                    if ((Nullable.GetUnderlyingType(type) ?? type) == typeof(string))
                        paras.Add(localizer[p.ToString()]);
                    else
                        paras.Add(p);
                }
                msgstr = localizer[msg.ID, paras.ToArray()];
            }
            else
            {
                msgstr = localizer[msg.ID];
            }
            return msgstr;
        }//public static string ToString
    }//public static class LanguageDefExtensions
}
