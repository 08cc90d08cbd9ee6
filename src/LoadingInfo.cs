using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// A single startup progress message; being a struct it is copied on assignment, so changing a
    /// copy does not change the stored value.
    /// </summary>
    public struct LoadingInfo
    {
        /// <summary>
        /// 启动信息
        /// </summary>
        public string Info { get; set; }

        /// <summary>
        /// 信息类型
        /// </summary>
        public ErrorType Type { get; set; }

        /// <summary>
        /// 消息集合
        /// </summary>
        [NotNull]
        public DisplayMsg Message { get; set; }
    }
}
