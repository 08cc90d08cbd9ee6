using Microsoft.Extensions.Localization;
using System.Text.Json.Serialization;
using PelbenorAdmin.Authentication;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core.Extensions
{
    /// <summary>
    /// 语音控制数据解析
    /// </summary>
    public class SpeechCtrlItem
    {
        /// <summary>
        /// 界面对象类型，目前只支持画面（类型0），表格（类型1），语音给出来源E0000073
        /// </summary>
        public SpeechCtrlType CtrlType { get; set; }
        /// <summary>
        /// 操作类型，按钮操作（类型0），修改项目（类型1），语音给出来源E0000074
        /// </summary>
        public SpeechCtrlAction ActionType { get; set; }
        /// <summary>
        /// 界面对象信息序列化结果
        /// </summary>
        public MtdValue MtdValue { get; set; } = null!;
        /// <summary>
        /// 操作对象的名称,最小单位是form
        /// </summary>
        public string MtdName { get; set; } = "";
        /// <summary>
        /// 当前界面的序列化标识
        /// </summary>
        public string SeqName { get; set; } = "";
    }
}
