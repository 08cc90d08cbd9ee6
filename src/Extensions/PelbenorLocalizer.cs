/*
 * Resolves display text by querying an ordered list of string localizers and using the first one
 * that has the key. When arguments are given, each argument is translated the same way before
 * being formatted into that localizer's string. The DisplayMsg indexer forwards to the
 * name-and-arguments indexer.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;
using PelbenorAdmin.Authentication;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core.Extensions
{
    /// <summary>
    /// 本地化处理类
    /// </summary>
    public class PelbenorLocalizer
    {
        List<IStringLocalizer> Localizers { get; } = null!;
        /// <summary>
        /// 复杂本地化实现构造函数
        /// </summary>
        /// <param name="localizer">controller的本地化描述</param>
        /// <param name="arguments">多个本地化描述 首个约定为控制器, 之后的定义为Action对应的数据定义</param>
        public PelbenorLocalizer(IStringLocalizer localizer, params IStringLocalizer[] arguments)
        {
            // The constructor's first localizer is placed at the front, so it wins when several
            // localizers share a key.
            Localizers = new List<IStringLocalizer>() { localizer };
            if (arguments.Length > 0)
            {
                Localizers.AddRange(arguments);
            }
        }

        /// <summary>
        /// 通过DisplayMsg获取紧凑格式文本
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public LocalizedString this[DisplayMsg msg] => this[msg.ID, msg.Params.ToArray()];

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                // If no localizer has the key, the result is the bare name marked not found, and
                // arguments are ignored.
                var value = new LocalizedString(name, name, true);
                var l = Localizers.FirstOrDefault(l => l[name].ResourceNotFound == false);
                if (l != null)
                {
                    value = l[name];
                    if (arguments.Length > 0)
                    {
                        // Each argument is looked up across all localizers, with its ToString text
                        // as the fallback; for example, 5 stays "5".
                        var p = arguments.Select(p => Localizers.FirstOrDefault(l => l[p.ToString()!].ResourceNotFound == false)?[p.ToString()!] ?? p.ToString()).ToArray();
                        value = l[name, p];
                    }
                }
                return value;
            }
        }
    }
}
