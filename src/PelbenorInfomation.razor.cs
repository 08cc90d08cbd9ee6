using Microsoft.AspNetCore.Components;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// 报告设置（数据源信息）組件
    /// </summary>
    public partial class PelbenorInfomation : PelbenorComponentBase
    {
        /// <summary>
        /// 数据源信息
        /// </summary>
        [Parameter, EditorRequired]
        [NotNull]
        public DataInfo? DataInfomation { get; set; }
    }
}
