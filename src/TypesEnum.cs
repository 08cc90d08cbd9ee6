namespace Pelbenor.Components.Core
{
    /// <summary>
    /// View modes for device status display.
    /// </summary>
    public enum DevViewStatus
    {
        /// <summary>
        /// 定制模式
        /// </summary>
        Full,
        /// <summary>
        /// 快速序列
        /// </summary>
        Fit,


    }

    /// <summary>
    /// The Description text names the bound property; Double and Int share "Value", so the
    /// description alone does not tell them apart.
    /// </summary>
    public enum BindingType
    {
        /// <summary>
        /// 绑定 复选框
        /// </summary> 
        [System.ComponentModel.Description("Checked")]
        Checked,
        /// <summary>
        /// 绑定 显示文本
        /// </summary> 
        [System.ComponentModel.Description("Text")]
        Text,
        /// <summary>
        /// 绑定 双精度数值 
        /// </summary>
        [System.ComponentModel.Description("Value")]
        Double,
        /// <summary>
        /// 绑定 整形数值 
        /// </summary>
        [System.ComponentModel.Description("Value")]
        Int,
        /// <summary>
        /// 绑定 表格 某列
        /// </summary>
        [System.ComponentModel.Description("Column")]
        Column,
        /// <summary>
        /// 绑定 隐藏或显示
        /// </summary>
        [System.ComponentModel.Description("Visible")]
        Visible,
        /// <summary>
        /// 绑定 有效性
        /// </summary> 
        [System.ComponentModel.Description("Enable")]
        Enable,
        /// <summary>
        /// 绑定 布尔数值
        /// </summary>
        [System.ComponentModel.Description("Value")]
        Bool,
    }
}
