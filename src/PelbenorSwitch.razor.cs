/*
 * Renders a labeled switch whose checked state is kept in step with BindingService under CtrlName
 * and BindingType.Checked. OnCheckParameters pulls the bound value into Value and reports whether
 * it changed. A user toggle goes the other way through OnValueChanged, which writes to the service
 * before raising ValueChanged. Nothing is read or rendered while Visible is false.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// 系统模块中 model 一栏中的switch项
    /// </summary>
    public class PelbenorSwitch : PelbenorBindingComponentBase
    {
        #region 属性
        /// <summary>
        /// 属性赋值
        /// </summary>
        /// <returns>是否布局绑定相关操作</returns>
        protected override async Task<bool> OnCheckParameters()
        {
            var changed = false;

            if (Visible)
            {
                // Tries the read with the extra true argument first, falls back to the read
                // without it, and treats a null from both as false.
                var value = BindingService.GetValue<bool?>(CtrlName, BindingType.Checked, true) ?? BindingService.GetValue<bool?>(CtrlName, BindingType.Checked) ?? false;

                if (Value != value)
                {
                    Value = value;

                    // ValueChanged is raised only when a binding read actually changed Value, so a
                    // read that returns the current value causes no callback.
                    if(ValueChanged.HasDelegate)
                    {
                        await ValueChanged.InvokeAsync(Value);
                    }

                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Classes found in AdditionalAttributes are merged into this string. Because the class
        /// attribute is added after AddMultipleAttributes, Blazor keeps this merged value over the
        /// one from the attribute splat.
        /// </summary>
        private string ClassString => CssBuilder.Default("pelbenor-method-switch")
            .AddClassFromAttributes(AdditionalAttributes)
            .Build();
        /// <summary>
        /// 开关的值
        /// </summary>
        [Parameter]
        public bool Value { get; set; }

        /// <summary>
        /// Gets/Sets the Value Release Callback
        /// <para>当绑定的服务端变量的值发生变化时的回调函数</para>
        /// </summary>
        [Parameter] public EventCallback<bool> ValueChanged { get; set; }

        #endregion

        #region method

        private async Task OnValueChanged( bool val)
        {
            // Writes the toggled value to the binding first, then mirrors it into Value and raises
            // ValueChanged.
            BindingService.SetValue(CtrlName, val, type: BindingType.Checked);

            Value = val;
            await ValueChanged.InvokeAsync(Value);
        }

        #endregion

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                builder.OpenElement(0, "div");
                builder.AddMultipleAttributes(1, AdditionalAttributes);
                builder.AddAttribute(2, "class", ClassString);
                builder.OpenComponent<Switch>(3);
                builder.AddAttribute(4, "Value", Value);
                builder.AddAttribute(5, "OnValueChanged", new Func<bool, Task>(OnValueChanged));
                builder.CloseComponent();
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", "col-form-label");
                builder.AddContent(8, Text);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }
}
